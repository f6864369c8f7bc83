using System;

using Galvira.Swift;

namespace Galvira.FinTS
{
    /// <summary>
    /// Fills the common transfer fields into groups 3 to 11. Derived builders choose where the
    /// text-key and purpose-line parameters sit.
    /// </summary>
    public class FinSingOrderBuilder : FinOrderBuilder
    { // base class for single order builders
        private int m_nMaxNoPaymtPurposeLinesGD = 1;
        private int m_nSupportedTextKeysGD = 2;

        /// <summary>
        /// Positions of the two parameters within the bank's parameter group; the defaults are 1
        /// and 2.
        /// </summary>
        protected void SetParamsGD(int nMaxNoPaymtPurposeLinesGD, int nSupportedTextKeysGD)
        {
            m_nMaxNoPaymtPurposeLinesGD = nMaxNoPaymtPurposeLinesGD;
            m_nSupportedTextKeysGD = nSupportedTextKeysGD;
        }

        /// <summary>
        /// Get supported maximum number of purpose strings.
        /// </summary>
        /// <remarks>
        /// This property requires that the instance was constructed
        /// with a valid <c>FinContact</c> object and IBAN or KTO/BLZ pair.
        /// </remarks>
        public int MaxNoPaymtPurposeLines
        {
            get { return GetIntegerParameter(m_nMaxNoPaymtPurposeLinesGD); }
        }

        /// <summary>
        /// Get array of supported text keys.
        /// </summary>
        /// <remarks>
        /// This property requires that the instance was constructed with a valid
        /// <c>FinContact</c> object and IBAN or KTO/BLZ pair.
        /// </remarks>
        public string[] SupportedTextKeys
        {
            get
            {
                // Text keys fill every parameter from m_nSupportedTextKeysGD to the end. For
                // example, with 5 parameters starting at 2, there are 4 keys.
                int nMaxGD = ParameterCount - m_nSupportedTextKeysGD + 1;
                string[] vaSupportedTextKeys = new string[nMaxGD];
                for (int g = 0; g < nMaxGD; g++)
                    vaSupportedTextKeys[g] = GetStringParameter(g + m_nSupportedTextKeysGD);

                return vaSupportedTextKeys;
            }
        }

        public FinOrder Build(FinRemitt aRemitt)
        {
            FinSegment aOrderSegment = BuildSegment(aRemitt);
            return new FinOrder(aOrderSegment);
        }

        protected FinSegment BuildSegment(FinRemitt aRemitt)
        {
            FinSegment aOrderSegment = BuildOrderSegment(aRemitt.OrderingCustAcct);

            // From FinTS 2.20 on, the account is written in its international form.
            aOrderSegment.SetAccount(3, (FinTSVersion >= 220), aRemitt.PayeePayerAcct);

            // Names are converted to the DTA character set and trimmed. Name 1 is required,
            // because ToDta gets it even when it is null.
            string sName = FinConvert.ToDta(aRemitt.PayeePayerName1, true).Trim();
            aOrderSegment.SetStringElement(4, 1, sName);
            if (aRemitt.PayeePayerName2 != null)
            {
                sName = FinConvert.ToDta(aRemitt.PayeePayerName2, true).Trim();
                aOrderSegment.SetStringElement(5, 1, sName);
            }
            aOrderSegment.SetAmount(6, 1, aRemitt.Amount);
            aOrderSegment.SetStringElement(7, 1, aRemitt.TextKey);
            if (aRemitt.TextKeyExt != null) aOrderSegment.SetStringElement(8, 1, aRemitt.TextKeyExt);
            string[] vaPurpose = aRemitt.PaymtPurpose;
            if (vaPurpose != null)
            {
                for (int i = 0; i < vaPurpose.Length; i++)
                {
                    sName = FinConvert.ToDta(vaPurpose[i], true).Trim();
                    // One purpose line for each element of group 9. Nothing here limits them to
                    // MaxNoPaymtPurposeLines.
                    aOrderSegment.SetStringElement(9, 1 + i, sName);
                }
            }
            // Null dates and null IDs are left out rather than written as empty values.
            if (!aRemitt.ScheduledDate.IsNull) aOrderSegment.SetDateElement(10, 1, aRemitt.ScheduledDate);
            if (aRemitt.OrderID != null) aOrderSegment.SetStringElement(11, 1, aRemitt.OrderID);

            return aOrderSegment;
        }
    }
}
