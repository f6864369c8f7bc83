using System;
using System.Xml;

using Galvira.Swift;

namespace Galvira.FinTS
{
   /// <summary>
   /// Represents a retrieved standing order.
   /// </summary>
   public class FinSto : FinRemitt
   {
      /// <summary>
      /// Both parts are optional. Null parts are left out of the XML and fail or skip validation as
      /// Validate shows.
      /// </summary>
      private FinStoDetails m_aDetails;
      private FinStoInterruption m_aInterruption;

      /// <summary>
      /// Contains basic details of a standing order.
      /// </summary>
      public FinStoDetails Details {
         get { return m_aDetails; }
         set { m_aDetails = value; }
      }

      /// <summary>
      /// Contains optional interruption information of a standing order.
      /// </summary>
      public FinStoInterruption Interruption {
         get { return m_aInterruption; }
         set { m_aInterruption = value; }
      }

      /// <summary>
      /// Validates this standing order if all required data is available.
      /// Returns true if this standing order contains all required data,
      /// otherwise returns false.
      /// </summary>
      /// <returns></returns>
      public bool Validate()
      {
         if (m_aDetails == null || !m_aDetails.Validate()) 
            return false;
         if (m_aInterruption != null && !m_aInterruption.Validate())
            return false;
         return true;
      }

      /// <summary>
      /// Writes the XML representation of this standing order, using the supplied XML writer.
      /// </summary>
      /// <param name="aXmlWriter">Open, writable XML writer</param>
      public override void WriteXml(XmlWriter aXmlWriter)
      {
         if (aXmlWriter == null) {
            throw new System.ArgumentNullException();
         }
         // The base element content is written first, and ReadXml reads in the same order. The
         // child elements must keep the order base, details, interruption, because the reader
         // checks each one only once, in sequence.
         base.WriteXml(aXmlWriter);

         if (m_aDetails != null) {
            aXmlWriter.WriteStartElement("StandingOrder_Details");
            m_aDetails.WriteXml(aXmlWriter);
            aXmlWriter.WriteEndElement();
         }
         if (m_aInterruption != null) {
            aXmlWriter.WriteStartElement("Interruption");
            m_aInterruption.WriteXml(aXmlWriter);
            aXmlWriter.WriteEndElement();
         }
      }

      public override void ReadXml(XmlReader aXmlReader)
      {
         if (aXmlReader == null) {
            throw new System.ArgumentNullException();
         }
         base.ReadXml(aXmlReader);

         // Elements are matched in a fixed order. An element that appears out of order is not
         // consumed here and stays in the reader.
         if (aXmlReader.IsStartElement("StandingOrder_Details")) {
            aXmlReader.ReadStartElement();
            m_aDetails = new FinStoDetails();
            m_aDetails.ReadXml(aXmlReader);
            aXmlReader.ReadEndElement();
         }
         if (aXmlReader.IsStartElement("Interruption")) {
            aXmlReader.ReadStartElement();
            m_aInterruption = new FinStoInterruption();
            m_aInterruption.ReadXml(aXmlReader);
            aXmlReader.ReadEndElement();
         }
      }
   }

   /// <summary>
   /// Describes the basic details of a standing order.
   /// </summary>   
   public class FinStoDetails : FinPersist
   {
      private SwiftDate m_tExecuteFirstTimeOn;
      private FinStoTimeUnit m_nTimeUnit;
      private int m_nPeriodLen;
      private int m_nExecDay;
      private SwiftDate m_tLastScheduledDate;

      public FinStoDetails() : base("StandingOrder_Details")
      {
      }

      /// <summary>
      /// First time a payment is scheduled.
      /// </summary>
      public SwiftDate ExecuteFirstTimeOn {
         get { return m_tExecuteFirstTimeOn; }
         set { m_tExecuteFirstTimeOn = value; }
      }

      /// <summary>
      /// Scheduling periodicity of standing order.
      /// </summary>
      public FinStoTimeUnit TimeUnit {
         get { return m_nTimeUnit; }
         set { m_nTimeUnit = value; }
      }

      /// <summary>
      /// Scheduling time interval in months (1-12) or weeks (1-52).
      /// </summary>
      public int PeriodLen {
         get { return m_nPeriodLen; }
         set {
            if (value < 0 || value > 99) {
               throw new System.ArgumentOutOfRangeException();
            }
            m_nPeriodLen = value;
         }
      }

      /// <summary>
      /// Scheduling day in week (1-7) or in month (1-28).
      /// </summary>
      public int ExecDay {
         get { return m_nExecDay; }
         set {
            if (value < 0 || value > 99) {
               throw new System.ArgumentOutOfRangeException();
            }
            m_nExecDay = value;
         }
      }

      /// <summary>
      /// Last scheduled time a payment is scheduled.
      /// </summary>
      public SwiftDate LastScheduledDate {
         get { return m_tLastScheduledDate; }
         set { m_tLastScheduledDate = value; }
      }

      /// <summary>
      /// Validates this standing order details if all required data is available.
      /// Returns true if the standing order details contain all required data,
      /// otherwise returns false.
      /// </summary>
      /// <returns></returns>
      public bool Validate()
      {
         if (m_tExecuteFirstTimeOn.IsNull)
            return false;

         switch (m_nTimeUnit) {
            case FinStoTimeUnit.Month:
               if (m_nPeriodLen == 0 || m_nPeriodLen > 12)
                  return false;
               // Monthly days 97 to 99 pass the check alongside 1 to 31; days 32 to 96 fail. The
               // setter caps all values at 99.
               if (m_nExecDay == 0 || (m_nExecDay > 31 && m_nExecDay < 97))
                  return false;
               break;
            case FinStoTimeUnit.Week :
               if (m_nPeriodLen == 0 || m_nPeriodLen > 52)
                  return false;
               // For weekly schedules, ExecDay 0 passes validation.
               if (m_nExecDay > 7)
                  return false;
               break;
            // TimeUnit None, or any unknown value, makes the details invalid.
            default:
               return false;
         }

         // The last date may equal the first date, but may not come before it.
         if (!m_tLastScheduledDate.IsNull && m_tLastScheduledDate < m_tExecuteFirstTimeOn)
            return false;

         return true;
      }

      public override void WriteXml(XmlWriter aXmlWriter)
      {
         if (aXmlWriter == null) {
            throw new System.ArgumentNullException();
         }
         if (!m_tExecuteFirstTimeOn.IsNull) {
            aXmlWriter.WriteElementString("Execute_FirstTimeOn", m_tExecuteFirstTimeOn.ToString(SwiftDateFormat.ISO8601WithZero));
         }
         if (m_nTimeUnit != FinStoTimeUnit.None) {
            // TimeUnit is saved as the single character equal to its enum value, and read back by
            // casting the first character.
            aXmlWriter.WriteElementString("TimeUnit", ((char)m_nTimeUnit).ToString());
         }
         if (m_nPeriodLen != 0) {
            aXmlWriter.WriteElementString("PeriodLen", XmlConvert.ToString(m_nPeriodLen));
         }
         if (m_nExecDay != 0) {
            aXmlWriter.WriteElementString("ExecDay", XmlConvert.ToString(m_nExecDay));
         }
         if (!m_tLastScheduledDate.IsNull) {
            aXmlWriter.WriteElementString("LastScheduledDate", m_tLastScheduledDate.ToString(SwiftDateFormat.ISO8601WithZero));
         }
      }

      public override void ReadXml(XmlReader aXmlReader)
      {
         if (aXmlReader == null) {
            throw new System.ArgumentNullException();
         }
         if (aXmlReader.IsStartElement("Execute_FirstTimeOn")) {
            this.ExecuteFirstTimeOn = SwiftDate.Parse(aXmlReader.ReadElementString(), SwiftDateFormat.ISO8601WithZero);
         }
         if (aXmlReader.IsStartElement("TimeUnit")) {
            string s = aXmlReader.ReadElementString();
            // An empty TimeUnit element leaves the current value unchanged.
            if (s.Length > 0) this.TimeUnit = (FinStoTimeUnit)s[0];
         }
         if (aXmlReader.IsStartElement("PeriodLen")) {
            // These go through the range-checked setters, so a stored value above 99 throws while
            // loading.
            this.PeriodLen = XmlConvert.ToInt32(aXmlReader.ReadElementString());
         }
         if (aXmlReader.IsStartElement("ExecDay")) {
            this.ExecDay = XmlConvert.ToInt32(aXmlReader.ReadElementString());
         }
         if (aXmlReader.IsStartElement("LastScheduledDate")) {
            this.LastScheduledDate = SwiftDate.Parse(aXmlReader.ReadElementString(), SwiftDateFormat.ISO8601WithZero);
         }
      }
   }

   /// <summary>
   /// Describes the optional interruption details of a standing order.
   /// </summary>
   public class FinStoInterruption : FinPersist
   {
      private bool m_fAnnualInterruption;
      private SwiftDate m_tInterruptionFrom;
      private SwiftDate m_tInterruptionTo;
      private int m_nPaymtSkippedNo;
      private SwiftAmt m_tDifferingAmt;

      public FinStoInterruption() : base("Interruption")
      {
      }

      /// <summary>
      /// Indicates if the standing order is cyclically interrupted on an annual basis.
      /// </summary>
      public bool AnnualInterruption {
         get { return m_fAnnualInterruption; }
         set { m_fAnnualInterruption = value; }
      }

      /// <summary>
      /// Date when the interruption begins.
      /// </summary>
      public SwiftDate InterruptionFrom {
         get { return m_tInterruptionFrom; }
         set { m_tInterruptionFrom = value; }
      }

      /// <summary>
      /// Date (inclusive) when the interruption ends.
      /// </summary>
      public SwiftDate InterruptionTo {
         get { return m_tInterruptionTo; }
         set { m_tInterruptionTo = value; }
      }

      /// <summary>
      /// Alternative to "Interruption To": Number of orders that are skipped.
      /// </summary>
      public int PaymtSkippedNo {
         get { return m_nPaymtSkippedNo; }
         set {
            // This check tests the stored value, not value, so the incoming number is never
            // range-checked.
            if (m_nPaymtSkippedNo < 0 || m_nPaymtSkippedNo > 99) {
               throw new System.ArgumentOutOfRangeException();
            }
            m_nPaymtSkippedNo = value;
         }
      }

      /// <summary>
      /// Differing amount to the regular remittance amount, for the
      /// time period defined by "Interruption To".
      /// </summary>
      public SwiftAmt DifferingAmt {
         get { return m_tDifferingAmt; }
         set { m_tDifferingAmt = value; }
      }

      /// <summary>
      /// Validates this standing order interruption if all required data is available.
      /// Returns true if the standing order interruption contains all required data,
      /// otherwise returns false.
      /// </summary>
      /// <returns></returns>
      public bool Validate()
      {
         if (!m_tInterruptionFrom.IsNull && !m_tInterruptionTo.IsNull &&
            m_tInterruptionTo < m_tInterruptionFrom) {
            return false;
         }
         // The end date and the number of skipped payments exclude each other; only one of them
         // may be set.
         if (!m_tInterruptionTo.IsNull && m_nPaymtSkippedNo != 0) {
            return false;
         }
         return true;
      }

      public override void WriteXml(XmlWriter aXmlWriter)
      {
         if (aXmlWriter == null) {
            throw new System.ArgumentNullException();
         }
         // Always written, even when false, unlike the other fields, which are written only when
         // set.
         aXmlWriter.WriteElementString("AnnualInterruption", XmlConvert.ToString(m_fAnnualInterruption));
         if (!m_tInterruptionFrom.IsNull) {
            aXmlWriter.WriteElementString("Interruption_From", m_tInterruptionFrom.ToString(SwiftDateFormat.ISO8601WithZero));
         }
         if (!m_tInterruptionTo.IsNull) {
            aXmlWriter.WriteElementString("Interruption_To", m_tInterruptionTo.ToString(SwiftDateFormat.ISO8601WithZero));
         }
         if (m_nPaymtSkippedNo > 0) {
            aXmlWriter.WriteElementString("PaymtSkipped_No", XmlConvert.ToString(m_nPaymtSkippedNo));
         }
         if (!m_tDifferingAmt.IsNull) {
            aXmlWriter.WriteStartElement("DifferingAmt");
            // Written with a decimal comma and 2 decimals.
            aXmlWriter.WriteElementString("Value", SwiftAmt.Format(m_tDifferingAmt.Value, ',', 2));
            aXmlWriter.WriteElementString("Currency", m_tDifferingAmt.Currency);
            aXmlWriter.WriteEndElement();
         }
      }

      public override void ReadXml(XmlReader aXmlReader)
      {
         if (aXmlReader == null) {
            throw new System.ArgumentNullException();
         }
         // Read in the order WriteXml writes; absent elements keep their defaults.
         if (aXmlReader.IsStartElement("AnnualInterruption")) {
            m_fAnnualInterruption = XmlConvert.ToBoolean(aXmlReader.ReadElementString());
         }
         if (aXmlReader.IsStartElement("Interruption_From")) {
            m_tInterruptionFrom = SwiftDate.Parse(aXmlReader.ReadElementString(), SwiftDateFormat.ISO8601WithZero);
         }
         if (aXmlReader.IsStartElement("Interruption_To")) {
            m_tInterruptionTo = SwiftDate.Parse(aXmlReader.ReadElementString(), SwiftDateFormat.ISO8601WithZero);
         }
         if (aXmlReader.IsStartElement("PaymtSkipped_No")) {
            m_nPaymtSkippedNo = XmlConvert.ToInt32(aXmlReader.ReadElementString());
         }
         if (aXmlReader.IsStartElement("DifferingAmt")) {
            aXmlReader.ReadStartElement();
            decimal dValue = SwiftAmt.Parse(aXmlReader.ReadElementString("Value"));
            m_tDifferingAmt = new SwiftAmt(dValue, aXmlReader.ReadElementString("Currency"));
            aXmlReader.ReadEndElement();
         }
      }
   }
}
