/*
 * Wraps a FinTS standing-order record (FinSto) with the bookkeeping an account keeps for it: a
 * state bitmask, an outbox order ID, a category name and a cached next execution date. Both
 * constructors make sure the record's accounts, amount, text key and details exist, so the
 * property accessors can dereference them without null checks. Each setter that changes a value
 * marks the owning AcctStos collection dirty through _SetDirty. Setters that affect timing also
 * clear the cached date, so ScheduledDate recomputes it lazily through _Schedule. ReadXml and
 * WriteXml put the local fields ahead of the FinSto record inside one Sto element, and CompareTo
 * orders instances by next scheduled date, which AcctStos uses when inserting and sorting.
 */
using System;
using System.Xml;
using Galvira.Swift;
using Galvira.FinTS;

namespace Galvira.FinModel
{
    // ==================================================================================
    //! --------‑ internal AcctSto ---------------------------------------------
    /// <summary>
    /// Represents a standing order of an account.
    /// </summary>
    internal class AcctSto: IComparable
    {
        // ---- interface ------------------------------------------------
        /// <summary>
        /// Creates a new AcctSto instance from the specified FinSto.
        /// </summary>
        internal AcctSto(AcctStoState nState, FinSto aFinSto)
        {
            m_nState         = nState;
            // DateTime.MinValue is the "not yet computed" marker for the cached date;
            // ScheduledDate fills it on first read.
            m_tScheduledDate = DateTime.MinValue;
            m_aFinSto        = aFinSto;

            // Only missing parts are filled in, so values already present in the supplied record
            // are kept.
            if (m_aFinSto.OrderingCustAcct == null)
            {
                m_aFinSto.OrderingCustAcct = new FinAcct();
                m_aFinSto.OrderingCustAcct.CountryCode = "280";
            }
            if (m_aFinSto.PayeePayerAcct == null)
            {
                m_aFinSto.PayeePayerAcct = new FinAcct();
                m_aFinSto.PayeePayerAcct.CountryCode = "280";
            }
            if (m_aFinSto.Amount.IsNull)
            {
                m_aFinSto.Amount = new SwiftAmt(0, "EUR");
            }
            if (m_aFinSto.TextKey == null)
            {
                m_aFinSto.TextKey = "52"; // credit transfer
            }
            // Any scheduled date carried in by the record is cleared; this object computes its own
            // next date from the details instead.
            m_aFinSto.ScheduledDate = SwiftDate.NullDate;
            if (m_aFinSto.Details == null)
            {
                m_aFinSto.Details = new FinStoDetails();
            }
        }

        /// <summary>
        /// Creates a new AcctSto instance for making a new sto.
        /// </summary>
        internal AcctSto()
        {
            // Used for a brand-new order and by AcctStos when loading, where ReadXml then fills
            // the fields.
            m_nState         = AcctStoState.Local;
            m_tScheduledDate = DateTime.MinValue;
            m_aFinSto        = new FinSto();

            m_aFinSto.OrderingCustAcct = new FinAcct();
            m_aFinSto.OrderingCustAcct.CountryCode = "280";
            m_aFinSto.PayeePayerAcct   = new FinAcct();
            m_aFinSto.PayeePayerAcct.CountryCode = "280";
            m_aFinSto.Amount           = new SwiftAmt(0, "EUR");
            m_aFinSto.TextKey          = "52"; // credit transfer
            m_aFinSto.Details          = new FinStoDetails();
        }

        /// <summary>
        /// Collection of AcctStos to which this instance belongs.
        /// </summary>
        internal AcctStos Stos
        {
            get
            {
                return m_aStos;
            }
            set
            {
                m_aStos = value;
            }
        }

        /// <summary>
        /// Returns the underlying FinSto.
        /// </summary>
        internal FinSto Sto
        {
            get
            {
                return m_aFinSto;
            }
        }

        /// <summary>
        /// Gets and sets the state.
        /// </summary>
        internal AcctStoState State
        {
            get
            {
                return m_nState;
            }
            set
            {
                // Assigning the current value again does not mark the collection dirty; the same
                // guard is used by most setters below.
                if (value != m_nState)
                {
                    m_nState = value;
                    _SetDirty();
                }
            }
        }

        internal bool HaveOrderID
        {
            get
            {
                // True only for a non-null, non-empty OrderID.
                return m_aFinSto.OrderID != null && m_aFinSto.OrderID != "";
            }
        }

        /// <summary>
        /// ID of the corresponding outbox order record.
        /// </summary>
        internal string OutboxID
        {
            get
            {
                return m_sOutboxID;
            }
            set
            {
                if (value != m_sOutboxID)
                {
                    m_sOutboxID = value;
                    _SetDirty();
                }
            }
        }

        /// <summary>
        /// Category name.
        /// </summary>
        internal string Category
        {
            get
            {
                return m_sCategory;
            }
            set
            {
                if (value != m_sCategory)
                {
                    m_sCategory = value;
                    _SetDirty();
                }
            }
        }

        /// <summary>
        /// Value amount.
        /// </summary>
        internal decimal Value
        {
            get
            {
                 return m_aFinSto.Amount.Value;
            }
            set
            {
                if (m_aFinSto.Amount.Value != value)
                {
                    // The new amount is always built with the currency "EUR".
                    m_aFinSto.Amount = new SwiftAmt(value, "EUR");
                    _SetDirty();
                }
            }
        }

        /// <summary>
        /// IBAN or acctno of payer (debit account).
        /// </summary>
        internal string OrderingAcctNo
        {
            get
            {
                return m_aFinSto.OrderingCustAcct.AcctNo;
            }
            set
            {
                if (value != m_aFinSto.OrderingCustAcct.AcctNo)
                {
                    m_aFinSto.OrderingCustAcct.AcctNo = value;
                    _SetDirty();
                }
            }
        }

        /// <summary>
        /// BIC or bankcode of payer (debit account).
        /// </summary>
        internal string OrderingBankCode
        {
            get
            {
                return m_aFinSto.OrderingCustAcct.BankCode;
            }
            set
            {
                if (value != m_aFinSto.OrderingCustAcct.BankCode)
                {
                    m_aFinSto.OrderingCustAcct.BankCode = value;
                    _SetDirty();
                }
            }
        }

        /// <summary>
        /// Payee's full name.
        /// </summary>
        internal string PayeeName
        {
            get
            {
                // The two stored name parts are joined directly, with no separator, then trimmed.
                return Model.Trim(m_aFinSto.PayeePayerName1 + m_aFinSto.PayeePayerName2);
            }
            set
            {
                // Setting a name always marks the collection dirty, even if it is unchanged,
                // because there is no equality check here.
                string sFull = Model.Trim(value);
                if (sFull != null)
                {
                    // Names longer than 27 characters are split across the two fields; for
                    // example, a 40-character name puts characters 0 to 26 into PayeePayerName1
                    // and the remaining 13 into PayeePayerName2, each trimmed.
                    if (sFull.Length > 27)
                    {
                        m_aFinSto.PayeePayerName1 = Model.Trim(sFull.Substring(0, 27));
                        m_aFinSto.PayeePayerName2 = Model.Trim(sFull.Substring(27));
                    }
                    else
                    {
                        m_aFinSto.PayeePayerName1 = sFull;
                        m_aFinSto.PayeePayerName2 = null;
                    }
                }
                else
                {
                    m_aFinSto.PayeePayerName1 = null;
                    m_aFinSto.PayeePayerName2 = null;
                }
                _SetDirty();
            }
        }

        /// <summary>
        /// IBAN or acctno of payee (credit account).
        /// </summary>
        internal string PayeeAcctNo
        {
            get
            {
                return m_aFinSto.PayeePayerAcct.AcctNo;
            }
            set
            {
                if (value != m_aFinSto.PayeePayerAcct.AcctNo)
                {
                    m_aFinSto.PayeePayerAcct.AcctNo = value;
                    _SetDirty();
                }
            }
        }

        /// <summary>
        /// BIC or bankcode of payee (credit account).
        /// </summary>
        internal string PayeeBankCode
        {
            get
            {
                return m_aFinSto.PayeePayerAcct.BankCode;
            }
            set
            {
                if (value != m_aFinSto.PayeePayerAcct.BankCode)
                {
                    m_aFinSto.PayeePayerAcct.BankCode = value;
                    _SetDirty();
                }
            }
        }

        /// <summary>
        /// Text array for the remittance entry (Verwendungszweck).
        /// </summary>
        internal string[] PaymtPurpose
        {
            get
            {
                return m_aFinSto.PaymtPurpose;
            }
            set
            {
                m_aFinSto.PaymtPurpose = value;
                _SetDirty();
            }
        }

        /// <summary>
        /// Frequency of standing order.
        /// </summary>
        internal AcctStoFreq Freq
        {
            get
            {
                // Only the combinations the setter below can produce map to a named frequency; any
                // other unit or period length gives Unsupported.
                FinStoDetails aDetails = m_aFinSto.Details;
                if (aDetails.TimeUnit == FinStoTimeUnit.Month)
                {
                    switch (aDetails.PeriodLen)
                    {
                        case 1: return AcctStoFreq.Monthly;
                        case 2: return AcctStoFreq.BiMonthly;
                        case 3: return AcctStoFreq.Quarterly;
                        case 6: return AcctStoFreq.SemiAnnually;
                        case 12: return AcctStoFreq.Annually;
                    }
                }
                else if (aDetails.TimeUnit == FinStoTimeUnit.Week &&
                         aDetails.ExecDay != 0) // execute only on a specific day
                {
                    // Weekly orders count as Weekly or BiWeekly only with an ExecDay other than 0,
                    // because ExecDay 0 means every working day.
                    switch (aDetails.PeriodLen)
                    {
                        case 1: return AcctStoFreq.Weekly;
                        case 2: return AcctStoFreq.BiWeekly;
                    }
                }
                return AcctStoFreq.Unsupported;
            }
            set
            {
                FinStoTimeUnit nTimeUnit;
                int nPeriodLen;
                // Only unit and period length are set here; ExecDay is left unchanged, so after
                // setting Weekly while ExecDay is 0 the getter still returns Unsupported until
                // ExecDay is set to 1 to 7.
                switch (value)
                {
                    case AcctStoFreq.Weekly:
                        nTimeUnit = FinStoTimeUnit.Week;
                        nPeriodLen = 1;
                        break;

                    case AcctStoFreq.BiWeekly:
                        nTimeUnit = FinStoTimeUnit.Week;
                        nPeriodLen = 2;
                        break;

                    case AcctStoFreq.Monthly:
                        nTimeUnit = FinStoTimeUnit.Month;
                        nPeriodLen = 1;
                        break;

                    case AcctStoFreq.BiMonthly:
                        nTimeUnit = FinStoTimeUnit.Month;
                        nPeriodLen = 2;
                        break;

                    case AcctStoFreq.Quarterly:
                        nTimeUnit = FinStoTimeUnit.Month;
                        nPeriodLen = 3;
                        break;

                    case AcctStoFreq.SemiAnnually:
                        nTimeUnit = FinStoTimeUnit.Month;
                        nPeriodLen = 6;
                        break;

                    case AcctStoFreq.Annually:
                        nTimeUnit = FinStoTimeUnit.Month;
                        nPeriodLen = 12;
                        break;

                    // Unsupported or unknown values leave the details untouched and do not mark
                    // the collection dirty.
                    default:
                        return;
                }
                FinStoDetails aDetails = m_aFinSto.Details;
                // When nothing changed, the cached date is kept.
                if (nTimeUnit != aDetails.TimeUnit || nPeriodLen != aDetails.PeriodLen)
                {
                    aDetails.TimeUnit  = nTimeUnit;
                    aDetails.PeriodLen = nPeriodLen;
                    m_tScheduledDate   = DateTime.MinValue; // force resched
                    _SetDirty();
                }
            }
        }

        /// <summary>
        /// Builds a localized description of the frequency from Txt resource keys and, unlike Freq,
        /// also covers irregular period lengths.
        /// </summary>
        internal string GetFreqString()
        {
            FinStoDetails aDetails = m_aFinSto.Details;
            string sFreqName = "AcctSto_Unsupported";
            if (aDetails.TimeUnit == FinStoTimeUnit.Month)
            {
                switch (aDetails.PeriodLen)
                {
                    case 1:
                        sFreqName = "AcctSto_Monthly";
                        break;

                    case 2:
                        sFreqName = "AcctSto_BiMonthly";
                        break;

                    case 3:
                        sFreqName = "AcctSto_Quarterly";
                        break;

                    case 6:
                        sFreqName = "AcctSto_SemiAnnually";
                        break;

                    case 12:
                        sFreqName = "AcctSto_Annually";
                        break;

                    default:
                        // Other month counts from 1 to 12 are formatted with their number; for
                        // example, PeriodLen 4 gives Txt.Format("AcctSto_Months", 4).
                        if (aDetails.PeriodLen >= 1 && aDetails.PeriodLen <= 12)
                        {
                            // Print user-friendly format
                            return Txt.Format("AcctSto_Months", aDetails.PeriodLen);
                        }
                        break;
                }
            }
            else if (aDetails.TimeUnit == FinStoTimeUnit.Week)
            {
                // For weekly orders, ExecDay 0 produces the Daily text whatever PeriodLen is.
                if (aDetails.ExecDay == 0) // execute on every working day
                {
                    sFreqName = "AcctSto_Daily";
                }
                else
                {
                    // Period lengths from 2 to 52 weeks are formatted with their number; values
                    // outside 1 to 52 fall through to the Unsupported text.
                    if (aDetails.PeriodLen > 1 && aDetails.PeriodLen <= 52)
                    {
                        // Print user-friendly format
                        return Txt.Format("AcctSto_Weeks", aDetails.PeriodLen);
                    }
                    else if (aDetails.PeriodLen == 1)
                    {
                        sFreqName = "AcctSto_Weekly";
                    }
                }
            }
            return Txt.Get(sFreqName);
        }

        /// <summary>
        /// Day of execution (day of month for monthly stos, day of week for weekly stos).
        /// </summary>
        internal int ExecDay
        {
            get
            {
                return m_aFinSto.Details.ExecDay;
            }
            set
            {
                if (value != m_aFinSto.Details.ExecDay)
                {
                    m_aFinSto.Details.ExecDay = value;
                    m_tScheduledDate = DateTime.MinValue; // force resched
                    _SetDirty();
                }
            }
        }

        /// <summary>
        /// Returns null whenever no day text applies, such as a weekly order that runs every
        /// working day or an out-of-range ExecDay.
        /// </summary>
        internal string GetExecDayString()
        {
            FinStoDetails aDetails = m_aFinSto.Details;
            if (aDetails.TimeUnit == FinStoTimeUnit.Month)
            {
                // Monthly ExecDay is 1 to 31 for a fixed day of the month, while 97, 98 and 99
                // select the resources for the month's end shifted back by two, one or zero days;
                // _ScheduleForMonth applies the same rule.
                if (aDetails.ExecDay >= 1 && aDetails.ExecDay <= 31)
                {
                    return Txt.Format("AcctSto_MonthDay", aDetails.ExecDay);
                }
                else if (aDetails.ExecDay == 97)
                {
                    return Txt.Get("AcctSto_UltimoMinus2");
                }
                else if (aDetails.ExecDay == 98)
                {
                    return Txt.Get("AcctSto_UltimoMinus1");
                }
                else if (aDetails.ExecDay == 99)
                {
                    return Txt.Get("AcctSto_Ultimo");
                }
            }
            else if (aDetails.TimeUnit == FinStoTimeUnit.Week)
            {
                if (aDetails.ExecDay == 0)
                {
                    return null;
                }
                else if (aDetails.ExecDay >= 1 && aDetails.ExecDay <= 7)
                {
                    // DateTimeFormatInfo.DayNames starts with Sunday at index 0, so ExecDay 1
                    // gives Monday and ExecDay 7 wraps through % 7 to index 0, Sunday.
                    return System.Globalization.DateTimeFormatInfo.CurrentInfo.DayNames[aDetails.ExecDay % 7];
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the next scheduled date. May return DateTime.MinValue if the
        /// scheduled date cannot be determined, e.g. because the details are invalid.
        /// </summary>
        internal DateTime ScheduledDate
        {
            get
            {
                // If _Schedule returns MinValue because the details are invalid, the cache stays
                // empty and each later read calls _Schedule again.
                if (m_tScheduledDate == DateTime.MinValue)
                {
                    m_tScheduledDate = _Schedule();
                }
                return m_tScheduledDate;
            }
        }

        /// <summary>
        /// AcctStos.Reschedule calls this for every order and then sorts the list.
        /// </summary>
        internal void Reschedule()
        {
            // Only a date strictly before today is recomputed, and the empty marker MinValue also
            // counts as past; a date equal to today is kept until the next day.
            if (m_tScheduledDate < DateTime.Today)
            {
                m_tScheduledDate = _Schedule();
            }
        }

        /// <summary>
        /// Date of first execution.
        /// </summary>
        internal DateTime ExecuteFirstTimeOn
        {
            get
            {
                return m_aFinSto.Details.ExecuteFirstTimeOn.ToDateTime();
            }
            set
            {
                SwiftDate aDate = m_aFinSto.Details.ExecuteFirstTimeOn;
                // A null first-execution date is always replaced, even when the new value would
                // compare equal.
                if (aDate.IsNull || value != aDate.ToDateTime())
                {
                    m_aFinSto.Details.ExecuteFirstTimeOn = new SwiftDate(value);
                    _SetDirty();
                }
            }
        }

        /// <summary>
        /// Expects a Sto element holding State, then optional OutboxID and Category in that order,
        /// then the FinSto record, which is the layout WriteXml produces.
        /// </summary>
        internal void ReadXml(XmlReader aXmlReader)
        {
            aXmlReader.ReadStartElement("Sto");

            // Fields are assigned directly rather than through the setters, so loading does not
            // mark the collection dirty.
            m_nState = (AcctStoState) XmlConvert.ToInt32(aXmlReader.ReadElementString("State"));
            if (aXmlReader.IsStartElement("OutboxID"))
            {
                m_sOutboxID = aXmlReader.ReadElementString();
            }
            if (aXmlReader.IsStartElement("Category"))
            {
                m_sCategory = aXmlReader.ReadElementString();
            }

            // The FinSto record reads its own elements from the current position, so it must come
            // after the local fields.
            m_aFinSto.ReadXml(aXmlReader);

            // Reset the scheduled date of the loaded order
            m_aFinSto.ScheduledDate = SwiftDate.NullDate;

            aXmlReader.ReadEndElement();
        }

        internal void WriteXml(XmlWriter aXmlWriter)
        {
            aXmlWriter.WriteStartElement("Sto");

            aXmlWriter.WriteElementString("State", XmlConvert.ToString((int) m_nState));
            // Null fields are left out, and ReadXml then leaves them null because it only reads
            // elements that are present.
            if (m_sOutboxID != null)
            {
                aXmlWriter.WriteElementString("OutboxID", m_sOutboxID);
            }
            if (m_sCategory != null)
            {
                aXmlWriter.WriteElementString("Category", m_sCategory);
            }

            m_aFinSto.WriteXml(aXmlWriter);

            aXmlWriter.WriteEndElement();
        }

        // ---- implementation -------------------------------------------

        private void _SetDirty()
        {
            // Before the order is added to a collection (AcctStos._InternalAdd sets Stos), changes
            // are not tracked anywhere.
            if (m_aStos != null)
            {
                m_aStos.IsDirty = true;
            }
        }

        // Calculates and returns the next scheduled date after today, starting
        // from the date of first execution.
        private DateTime _Schedule()
        {
            // Produces the first execution date if that is already after today, otherwise steps
            // forward one period at a time until the date passes today.
            FinStoDetails aDetails = m_aFinSto.Details;
            // Invalid details yield MinValue, which CompareTo sorts ahead of every real date.
            if (!aDetails.Validate()) // make sure the values are valid
            {
                return DateTime.MinValue;
            }
            DateTime aScheduledDate = aDetails.ExecuteFirstTimeOn.ToDateTime();
            DateTime aToday = DateTime.Today;
            switch (aDetails.TimeUnit)
            {
                case FinStoTimeUnit.Month:
                    while (aScheduledDate <= aToday)
                    {
                        // After each month step the day is set again from ExecDay, so clamping in
                        // a short month does not carry over; for example, monthly on the 31st,
                        // first run Jan 31 and today Mar 10 goes Jan 31, Feb 28, Mar 31 in a
                        // non-leap year.
                        aScheduledDate = aScheduledDate.AddMonths(aDetails.PeriodLen);
                        aScheduledDate = _ScheduleForMonth(aScheduledDate.Year,
                            aScheduledDate.Month, aDetails.ExecDay);
                    }
                    break;

                case FinStoTimeUnit.Week:
                    // ExecDay 0 always yields tomorrow's date, with no check on the weekday.
                    if (aDetails.ExecDay == 0) // 0 means every work day
                    {
                        aScheduledDate = aToday.AddDays(1);
                    }
                    else
                    {
                        // Weekly steps keep the first date's weekday; for example, biweekly from
                        // Jan 1 with today Jan 20 goes Jan 15, then Jan 29.
                        int nWeekIntervalInDays = 7*aDetails.PeriodLen;
                        while (aScheduledDate <= aToday)
                        {
                            aScheduledDate = aScheduledDate.AddDays(nWeekIntervalInDays);
                        }
                    }
                    break;
            }
            return aScheduledDate;
        }

        /// <summary>
        /// Turns ExecDay into an actual day of the given month.
        /// </summary>
        private DateTime _ScheduleForMonth(int nYear, int nMonth, int nExecDay)
        {
            int nDaysInMonth = DateTime.DaysInMonth(nYear, nMonth);
            // Codes above 31 count back from the month's last day: 97 in a 31-day month gives 31 -
            // (99 - 97) = 29, and 99 gives the last day.
            if (nExecDay > 31)
            {
                nExecDay = nDaysInMonth - (99 - nExecDay);
            }
            else if (nExecDay > nDaysInMonth) // order for 30th/31st but month only has fewer days
            {
                // A fixed day past the month's end is clamped to the last day, so the 31st becomes
                // April 30.
                nExecDay = nDaysInMonth;
            }
            return new DateTime(nYear, nMonth, nExecDay);
        }

        // ---- IComparable ----------------------------------------------
        /// <summary>
        /// Implements the IComparable interface to allow sorting by date.
        /// </summary>
        public int CompareTo(object obj)
        {
            // obj must be a non-null AcctSto; any other type fails the cast, and null fails when
            // its ScheduledDate is read.
            AcctSto aOther = (AcctSto) obj;
            return ScheduledDate.CompareTo(aOther.ScheduledDate);
        }


        // ---- member data ----------------------------------------------
        private AcctStos       m_aStos;
        /// <summary>
        /// Used as a bitmask by AcctStos, which tests and combines it with AcctStoState flags such
        /// as Warning.
        /// </summary>
        private AcctStoState   m_nState;
        private string         m_sOutboxID;      // ID of outbox order record
        private string         m_sCategory;      // category name
        private FinSto         m_aFinSto;                // data record of the standing order (FinTS)
        /// <summary>
        /// MinValue means not yet computed and is set back to MinValue whenever the frequency or
        /// execution day changes.
        /// </summary>
        private DateTime       m_tScheduledDate; // date of next schedule

    } // AcctSto


} // Galvira.FinModel
