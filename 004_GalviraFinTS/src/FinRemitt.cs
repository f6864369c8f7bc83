/*
 * Holds one domestic transfer or debit order and moves it between three forms: property setters, a
 * parsed FinTS segment (FromSegment) and an XML fragment (WriteXml and ReadXml). Most setters
 * enforce the limits given by the constants, so values from a segment or from XML pass the same
 * length and digit checks as values set directly. The text key decides debit versus credit, and
 * WriteXml names the counterparty elements Payer or Payee from it, while ReadXml accepts either
 * name. ReadXml expects the elements in the order WriteXml writes them and treats each one as
 * optional.
 */
using System;
using System.Xml;

using Galvira.Swift;

namespace Galvira.FinTS
{
	////////////////////////////////////////////////////////////////////////

	/// <summary>
	/// Details of a domestic payment order or direct debit
	/// </summary>
	public class FinRemitt : FinPersist
	{
		// constants
		public const int MaxLineLength = 27;
		/// <summary>
		/// Purpose text holds at most 14 lines of up to MaxLineLength characters each; the
		/// PaymtPurpose setter checks both limits.
		/// </summary>
		public const int MaxPaymtPurposeLines = 14;

		// private member variables
		private FinAcct m_aOrderingCustAcct;
		private FinAcct m_aPayeePayerAcct;

		/// <summary>
		/// Each name line holds at most MaxLineLength (27) characters; PayeePayerName splits a
		/// longer name over both lines.
		/// </summary>
		private string m_sPayeePayerName1;
		private string m_sPayeePayerName2;

		private SwiftAmt m_tAmount;

		private string m_sTextKey;
		private string m_sTextKeyExt;

		/// <summary>
		/// Null means no purpose; the array may contain null lines, which WriteXml skips.
		/// </summary>
		private string[] m_vsPaymtPurpose;

		private SwiftDate m_tScheduledDate;

		private string m_sOrderID;

		////////////////

		/// <summary>
		/// Ordering customer of the payment order (the ordering party)
		/// </summary>
		public FinAcct OrderingCustAcct
		{
			get { return m_aOrderingCustAcct; }
			set
			{
				if (value == null)
					throw new ArgumentNullException();
				m_aOrderingCustAcct = value;
			}
		}

		/// <summary>
		/// The beneficiary of a payment order (the payee)
		/// </summary>
		public FinAcct PayeePayerAcct
		{
			get { return m_aPayeePayerAcct; }
			set
			{
				if (value == null)
					throw new ArgumentNullException();
				m_aPayeePayerAcct = value;
			}
		}

		/// <summary>
		/// Beneficiary's name
		/// </summary>
		public string PayeePayerName
		{
			get
			{
				string sName;
				// A first line of exactly 27 characters is treated as a name split by the setter,
				// so the halves are joined without a space; otherwise a space separates them and
				// Trim removes it when a line is null, e.g. "Anna" and null give "Anna".
				if (m_sPayeePayerName1 != null && m_sPayeePayerName1.Length == MaxLineLength)
					sName = m_sPayeePayerName1 + m_sPayeePayerName2;
				else
					sName = m_sPayeePayerName1 + ' ' + m_sPayeePayerName2;
				return sName.Trim();
			}
			set
			{
				if (value != null)
				{
					// Names of up to 54 characters are accepted; e.g. a 30-character name is
					// stored as its first 27 characters plus the remaining 3, and anything longer
					// than 54 throws.
					if (value.Length > MaxLineLength + MaxLineLength)
						throw new ArgumentException();
					else if (value.Length > MaxLineLength)
					{
						m_sPayeePayerName1 = value.Substring(0, MaxLineLength);
						m_sPayeePayerName2 = value.Substring(MaxLineLength);
					}
					else
					{
						m_sPayeePayerName1 = value;
						m_sPayeePayerName2 = null;
					}
				}
				else
				{
					m_sPayeePayerName1 = null;
					m_sPayeePayerName2 = null;
				}
			}
		}

		/// <summary>
		/// Beneficiary's name (first line)
		/// </summary>
		public string PayeePayerName1
		{
			get { return m_sPayeePayerName1; }
			set
			{
				if (value != null && value.Length > MaxLineLength)
					throw new ArgumentOutOfRangeException();
				m_sPayeePayerName1 = value;
			}
		}

		/// <summary>
		/// Beneficiary's name (second line)
		/// </summary>
		public string PayeePayerName2
		{
			get { return m_sPayeePayerName2; }
			set
			{
				if (value != null && value.Length > MaxLineLength)
					throw new ArgumentOutOfRangeException();
				m_sPayeePayerName2 = value;
			}
		}

		/// <summary>
		/// Transaction amount
		/// </summary>
		public SwiftAmt Amount
		{
			get { return m_tAmount; }
			set { m_tAmount = value; }
		}

		/// <summary>
		/// Transaction type (SWIFT code), used to distinguish between debits and credits
		/// </summary>
		public string TextKey
		{
			get { return m_sTextKey; }
			set
			{
				if (value == null)
					throw new ArgumentNullException();
				// The key must be exactly two characters that SwiftCharset.IsNumeric accepts, e.g.
				// "05"; null throws, so the key cannot be cleared once set.
				if (value.Length != 2 || !SwiftCharset.IsNumeric(value))
					throw new ArgumentOutOfRangeException();
				m_sTextKey = value;
			}
		}

		/// <summary>
		/// Transaction type (German extension to standard SWIFT code)
		/// </summary>
		public string TextKeyExt
		{
			get { return m_sTextKeyExt; }
			set
			{
				// Unlike TextKey, null is allowed and clears the extension; otherwise exactly
				// three numeric characters are required.
				if (value != null)
				{
					if (value.Length != 3 || !SwiftCharset.IsNumeric(value))
						throw new ArgumentOutOfRangeException();
				}
				m_sTextKeyExt = value;
			}
		}

		/// <summary>
		/// Indicates whether this is a debit (payment) or a credit (collection)
		/// </summary>
		public bool IsDebit
		{
			// Two-digit keys compare in numeric order, so keys below "50" such as "05" count as
			// debit and "51" does not; an unset key gives false.
			get { return m_sTextKey != null && m_sTextKey.CompareTo("50") < 0; }
		}

		/// <summary>
		/// Payment purpose
		/// </summary>
		public string[] PaymtPurpose
		{
			get { return m_vsPaymtPurpose; }
			set
			{
				if (value != null)
				{
					int nLines = value.Length;
					// Both the line count and each line's length are checked before anything is
					// stored; the array reference itself is kept.
					if (nLines > MaxPaymtPurposeLines)
						throw new ArgumentOutOfRangeException();
					for (int i = 0; i < nLines; i++)
					{
						string s = value[i];
						if (s != null && s.Length > MaxLineLength)
							throw new ArgumentOutOfRangeException();
					}
				}
				m_vsPaymtPurpose = value;
			}
		}

		/// <summary>
		/// Specifies an execution date for a prepared payment order
		/// </summary>
		public SwiftDate ScheduledDate
		{
			get { return m_tScheduledDate; }
			set { m_tScheduledDate = value; }
		}

		/// <summary>
		/// Used to uniquely identify a particular order
		/// </summary>
		public string OrderID
		{
			get { return m_sOrderID; }
			set { m_sOrderID = value; }
		}

		////////////////////////////////////////////////////////////////

		public FinRemitt(FinAcct aOrderingCustAcct, FinAcct aPayeePayerAcct, string sPayeePayerName, SwiftAmt aAmount, string sTextKey) : base("Remitt")
		{
			// Assigning through the properties applies their checks: null accounts throw, and the
			// name goes to PayeePayerName1, so a name longer than 27 characters throws here
			// instead of being split over two lines.
			OrderingCustAcct = aOrderingCustAcct;
			PayeePayerAcct = aPayeePayerAcct;
			PayeePayerName1 = sPayeePayerName;
			Amount = aAmount;
			TextKey = sTextKey;
		}

		/// <summary>
		/// Leaves every field unset for FromSegment or ReadXml to fill in; TextKey stays null, so
		/// IsDebit is false until then.
		/// </summary>
		public FinRemitt() : base("Remitt")
		{
		}

		public void FromSegment(FinSegment aSegment, bool fWithSubAcct)
		{
			if (aSegment == null)
				throw new ArgumentNullException();

			// Data element groups 2 to 11 are read in segment order and assigned through the
			// setters, so content that breaks a property's limits throws part-way, leaving the
			// properties assigned before it already changed.
			OrderingCustAcct		= aSegment.GetAccount(2, fWithSubAcct);
			PayeePayerAcct			= aSegment.GetAccount(3, fWithSubAcct);
			// Name lines are converted with FinConvert.FromDta and trimmed before the 27-character
			// check.
			PayeePayerName1			= FinUtil.Trim(FinConvert.FromDta(aSegment.GetStringElement(4, 1)));
			PayeePayerName2			= FinUtil.Trim(FinConvert.FromDta(aSegment.GetStringElement(5, 1)));
			Amount					= aSegment.GetAmount(6, 1);
			TextKey					= aSegment.GetStringElement(7, 1);
			TextKeyExt				= aSegment.GetStringElement(8, 1);
			int nMax				= aSegment.MaxGD(9);
			// Purpose is only replaced when group 9 has at least one element; otherwise an earlier
			// purpose stays, and more than 14 elements make the setter throw.
			if (nMax > 0)
			{
				string[] vsPaymtPurpose = new string[nMax];
				for (int i = 0; i < nMax; ++i)
					vsPaymtPurpose[i]	= FinUtil.Trim(FinConvert.FromDta(aSegment.GetStringElement(9, 1 + i)));
				PaymtPurpose			= vsPaymtPurpose;
			}
			ScheduledDate			= aSegment.GetDateElement(10, 1);
			OrderID					= aSegment.GetStringElement(11, 1);
		}

		public override void WriteXml(XmlWriter aXmlWriter)
		{
			if (aXmlWriter == null)
				throw new ArgumentNullException();

			// Computed once so the account and both name elements use the same Payer or Payee
			// choice.
			bool fDebit = this.IsDebit;
			////
			if (m_aOrderingCustAcct != null)
			{
				aXmlWriter.WriteStartElement("OrderingCustAcct");
				m_aOrderingCustAcct.WriteXml(aXmlWriter);
				aXmlWriter.WriteEndElement();
			}
			////
			if (m_aPayeePayerAcct != null)
			{
				aXmlWriter.WriteStartElement(fDebit ? "PayerAcct" : "PayeeAcct");
				m_aPayeePayerAcct.WriteXml(aXmlWriter);
				aXmlWriter.WriteEndElement();
			}
			////
			if (m_sPayeePayerName1 != null)
				aXmlWriter.WriteElementString(fDebit ? "PayerName_1" : "PayeeName_1", m_sPayeePayerName1);
			if (m_sPayeePayerName2 != null)
				aXmlWriter.WriteElementString(fDebit ? "PayerName_2" : "PayeeName_2", m_sPayeePayerName2);
			////
			if (!m_tAmount.IsNull)
			{
				aXmlWriter.WriteStartElement("Amount");
				// Written with a comma separator and two decimals, the form ReadXml later passes
				// to SwiftAmt.Parse.
				aXmlWriter.WriteElementString("Value", SwiftAmt.Format(m_tAmount.Value, ',', 2));
				aXmlWriter.WriteElementString("Currency", m_tAmount.Currency);
				aXmlWriter.WriteEndElement();
			}
			////
			if (m_sTextKey != null)
				aXmlWriter.WriteElementString("TextKey", m_sTextKey);
			if (m_sTextKeyExt != null)
				aXmlWriter.WriteElementString("TextKeyExt", m_sTextKeyExt);
			////
			if (m_vsPaymtPurpose != null)
			{
				aXmlWriter.WriteStartElement("PaymtPurpose");
				for (int i = 0; i < m_vsPaymtPurpose.Length; i++)
				{
					// Null lines are dropped, so a purpose of {"A", null, "B"} reads back as two
					// lines.
					if (m_vsPaymtPurpose[i] != null)
						aXmlWriter.WriteElementString("PaymtPurposeLine", m_vsPaymtPurpose[i]);
				}	
				aXmlWriter.WriteEndElement();
			}
			////
			if (!m_tScheduledDate.IsNull)
				aXmlWriter.WriteElementString("ScheduledDate", m_tScheduledDate.ToString(SwiftDateFormat.Date));
			if (m_sOrderID != null)
				aXmlWriter.WriteElementString("OrderID", m_sOrderID);
		}

		public override void ReadXml(XmlReader aXmlReader)
		{
			if (aXmlReader == null)
				throw new ArgumentNullException();

			// Elements come in the order WriteXml writes them; the counterparty is Payee or Payer.
			if (aXmlReader.IsStartElement("OrderingCustAcct"))
				m_aOrderingCustAcct = _ReadAcct(aXmlReader);
			// Accounts, amount, date and order ID are assigned to fields directly, while names,
			// text keys and purpose go through their setters and so can throw on bad content.
			if (aXmlReader.IsStartElement("PayeeAcct") || aXmlReader.IsStartElement("PayerAcct"))
				m_aPayeePayerAcct = _ReadAcct(aXmlReader);
			////
			if (aXmlReader.IsStartElement("PayeeName_1") || aXmlReader.IsStartElement("PayerName_1"))
				PayeePayerName1 = aXmlReader.ReadElementString();
			if (aXmlReader.IsStartElement("PayeeName_2") || aXmlReader.IsStartElement("PayerName_2"))
				PayeePayerName2 = aXmlReader.ReadElementString();
			////
			if (aXmlReader.IsStartElement("Amount"))
			{
				// Consumes the Amount start tag, then expects Value before Currency, matching
				// WriteXml.
				aXmlReader.ReadStartElement();
				decimal dValue = SwiftAmt.Parse(aXmlReader.ReadElementString("Value"));
				m_tAmount = new SwiftAmt(dValue, aXmlReader.ReadElementString("Currency"));
				aXmlReader.ReadEndElement();
			}
			////
			if (aXmlReader.IsStartElement("TextKey"))
				TextKey = aXmlReader.ReadElementString();
			if (aXmlReader.IsStartElement("TextKeyExt"))
				TextKeyExt = aXmlReader.ReadElementString();
			////
			if (aXmlReader.IsStartElement("PaymtPurpose"))
			{
				System.Collections.ArrayList vsLines = new System.Collections.ArrayList();
				// An empty PaymtPurpose element is stepped over with Read and yields an empty
				// array rather than null.
				if (aXmlReader.IsEmptyElement)
					aXmlReader.Read();
				else
				{
					aXmlReader.ReadStartElement();
					while (aXmlReader.IsStartElement("PaymtPurposeLine"))
						vsLines.Add(aXmlReader.ReadElementString());
					aXmlReader.ReadEndElement();
				}
				PaymtPurpose = (string[])vsLines.ToArray(typeof(string));
			}
			////
			if (aXmlReader.IsStartElement("ScheduledDate"))
				m_tScheduledDate = SwiftDate.Parse(aXmlReader.ReadElementString(), SwiftDateFormat.Date);
			if (aXmlReader.IsStartElement("OrderID"))
				m_sOrderID = aXmlReader.ReadElementString();
		}

		private static FinAcct _ReadAcct(XmlReader aXmlReader)
		{
			// Consumes the wrapper element's start tag, lets FinAcct.ReadXml read the account
			// content, then consumes the end tag, leaving the reader on the next sibling.
			FinAcct aAcct = new FinAcct();
			aXmlReader.ReadStartElement();
			aAcct.ReadXml(aXmlReader);
			aXmlReader.ReadEndElement();
			return aAcct;
		}
	}
}
