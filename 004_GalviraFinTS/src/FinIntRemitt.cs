using System;
using System.Xml;

using Galvira.Swift;

namespace Galvira.FinTS
{
	/// <summary>
	/// FinIntRemitt class.
	/// </summary>
	/// <threadsafety instance="true"/>
	public class FinIntRemitt : FinPersist
	{
		#region Constants

		/// <summary>
		/// The maximum number of text lines the 'payment purpose' can have.
		/// </summary>
		public const int MaxTextLines = 4;

		/// <summary>
		/// Maximum number of characters a line in the PayeeName or PaymtPurpose
		/// field may consist of.
		/// </summary>
		public const int MaxLineLength = 35;

		/// <summary>
		/// Maximum number of characters of a name or payment purpose text.
		/// </summary>
		/// <seealso cref="MaxTextLines"/>
		public const int MaxTextLength = 140;

		#endregion

		#region Protected members

		private FinAcct m_aOrderingCustAcct;
		private SwiftTextLines m_aOrderingCustName;
		private FinAcct m_aPayeeAcct;
		private SwiftTextLines m_aPayeeInstName;
		private SwiftTextLines m_aPayeeName;
		private FinIntRemittCostBearer m_nCostBearer;
		private SwiftAmt m_tAmount;
		private SwiftTextLines m_aPaymtPurpose;

		#endregion

		#region Class members

		/// <summary>
		/// ISO 3166-1 alpha-2 two-character country codes of the countries
		/// accepted for EU standard remittances.
		/// </summary>
		/// <seealso cref="NumericCountryCodes"/>
		/// <seealso cref="GetAlphaCountryCode"/>
		/// <seealso cref="GetNumericCountryCode"/>
		public static readonly string[] AlphaCountryCodes;

		/// <summary>
		/// ISO 3166-1 numeric three-character country codes of the countries
		/// accepted for EU standard remittances, in the same order as
		/// <see cref="AlphaCountryCodes"/>.
		/// </summary>
		/// <seealso cref="AlphaCountryCodes"/>
		/// <seealso cref="GetAlphaCountryCode"/>
		/// <seealso cref="GetNumericCountryCode"/>
		public static readonly string[] NumericCountryCodes;

		#endregion

		#region Construction

		static FinIntRemitt()
		{
			// Both tables are parallel: entry j of each names the same country, so add or remove
			// codes in both at the same position.
			AlphaCountryCodes = new string[] {
				"BE", "DK", "EE", "FI", "FR", "GF", "GI", "GR", "GP", "IE",
				"IS", "IT", "LV", "LI", "LT", "LU", "MT", "MQ", "NL", "NO",
				"AT", "PL", "PT", "RE", "SE", "SK", "SI", "ES", "CZ", "HU",
				"GB", "CY", "BG", "RO", "DE"};

			NumericCountryCodes = new string[] {
				"056", "208", "233", "246", "250", "254", "292", "300", "312", "372",
				"352", "380", "428", "438", "440", "442", "470", "474", "528", "578",
				"040", "616", "620", "638", "752", "703", "705", "724", "203", "348",
				"826", "196", "100", "642", "280"};
		}

		/// <summary>
		/// Initiates a <b>FinIntRemitt</b> object.
		/// </summary>
		/// <seealso cref="FinIntRemitt(FinAcct,string,SwiftIBAN,string,SwiftAmt,string)"/>
		public FinIntRemitt()
			: base("InternationalRemittNonNotify")
		{
			m_aOrderingCustName = new SwiftTextLines();
			m_aPayeeInstName = new SwiftTextLines();
			m_aPayeeName = new SwiftTextLines();
			m_aPaymtPurpose = new SwiftTextLines();
		}
			
			
		/// <summary>Initializes a <b>FinIntRemitt</b> object as an EU
		/// standard remittance in EUR with cost bearer SHA.
		/// </summary>
		/// <exception cref="System.ArgumentNullException">
		/// One or more arguments are null references.
		/// </exception>
		/// <param name="aOrderingCustAcct">The account of the ordering customer.</param>
		/// <param name="sPayeeBIC">The BIC of the payee bank. Its country code
		/// must be contained in <see cref="AlphaCountryCodes"/>.</param>
		/// <param name="tPayeeIBAN">The IBAN of the payee.</param>
		/// <param name="sPayeeName">The name of the payee.</param>
		/// <param name="tAmount">The amount in EUR.</param>
		/// <param name="sPaymtPurpose">The payment purpose text.</param>
		/// <seealso cref="FinIntRemitt()"/>
		/// <seealso cref="MaxTextLength"/>
		public FinIntRemitt(FinAcct aOrderingCustAcct, string sPayeeBIC, SwiftIBAN tPayeeIBAN, 
		string sPayeeName, SwiftAmt tAmount, string sPaymtPurpose) 
			: base("InternationalRemittNonNotify")
		{
			if(aOrderingCustAcct == null || sPayeeBIC == null || sPayeeName == null)
			{
				throw new ArgumentNullException();
			}

			if(!SwiftBIC.IsValid(sPayeeBIC) || !IsEuAlphaCountryCode(SwiftBIC.GetCountryCode(sPayeeBIC)))
			{
				throw new ArgumentException("BIC");
			}

			if(tPayeeIBAN == SwiftIBAN.NullIBAN)
			{
				throw new ArgumentException("IBAN");
			}

			// An empty payee name is rejected, while a null purpose is allowed; both are capped at
			// MaxTextLength, which equals MaxTextLines lines of MaxLineLength characters (4 × 35 =
			// 140).
			if(sPayeeName.Length == 0 || sPayeeName.Length > MaxTextLength 
				|| (sPaymtPurpose != null && sPaymtPurpose.Length > MaxTextLength))
			{
				throw new ArgumentException();
			}
			if(tAmount.Currency != "EUR")
			{
				throw new ArgumentException();
			}

			// Zero, negative and amounts above 50000 are rejected here. IsValidEuStdRemitt only
			// accepts amounts below 50000, so 50000 itself passes this check but fails that one.
			if(tAmount.Value <= 0 || tAmount.Value > 50000)
			{
				throw new ArgumentOutOfRangeException();
			}

			m_aOrderingCustName = new SwiftTextLines();
			m_aPayeeInstName = new SwiftTextLines();
			m_aPayeeName = new SwiftTextLines();
			m_aPaymtPurpose = new SwiftTextLines();

			m_aOrderingCustAcct = aOrderingCustAcct;

			string strOrderingCustName = aOrderingCustAcct.HolderName;

			// The ordering customer's name falls back to a fixed text, so this name field is never
			// empty.
			if(strOrderingCustName == null || strOrderingCustName == "")
			{
				strOrderingCustName = "Unbekannt";
			}
			
			m_aOrderingCustName.AddText(strOrderingCustName, "\r\n", 
				MaxLineLength, false);

			m_aPayeeAcct = new FinAcct();

			// The payee country comes from the IBAN, not the BIC; it becomes null if that country
			// is not in the table.
			m_aPayeeAcct.CountryCode = GetNumericCountryCode(tPayeeIBAN.CountryCode);

			// The BIC doubles as bank code because an IBAN transfer carries no national bank code.
			m_aPayeeAcct.BankCode = sPayeeBIC;
			m_aPayeeAcct.BIC = sPayeeBIC;

			string strPayeeIBAN = tPayeeIBAN.IBAN;

			// IBANs longer than 30 characters lose their first four characters (country code and
			// check digits) so the account number stays within 30; for example a 32-character IBAN
			// gives a 28-character number.
			if(strPayeeIBAN.Length > 30)
			{
				m_aPayeeAcct.AcctNo = strPayeeIBAN.Substring(4);
			}
			else
			{
				m_aPayeeAcct.AcctNo = strPayeeIBAN;
			}

			m_aPayeeAcct.IBAN = strPayeeIBAN;
			
			// The bank name is a fixed placeholder, since only the BIC identifies the payee bank.
			m_aPayeeInstName.AddLine("Bank");

			m_aPayeeName.AddText(sPayeeName, "\r\n",
				MaxLineLength, false);

			m_nCostBearer = FinIntRemittCostBearer.SHA;

			m_tAmount = tAmount;

			m_aPaymtPurpose.AddText(sPaymtPurpose, "\r\n",
				MaxLineLength, false);
		}

		#endregion

		#region Properties

		/// <summary>
		/// The account of the person or organisation that orders the
		/// remittance.
		/// </summary>
		public FinAcct OrderingCustAcct
		{
			get
			{
				return m_aOrderingCustAcct;
			}

			set
			{
				if(value == null)
				{
					throw new ArgumentNullException();
				}

				m_aOrderingCustAcct = value;
			}
		}


		/// <summary>
		/// Reference of an object holding the name of the person or
		/// organisation ordering the remittance.
		/// </summary>
		public SwiftTextLines OrderingCustName
		{
			get
			{
				return m_aOrderingCustName;
			}
		}

		/// <summary>
		/// The account in the receiving bank.
		/// </summary>
		public FinAcct PayeeAcct
		{
			get
			{
				return m_aPayeeAcct;
			}

			set
			{
				if(value == null)
				{
					throw new ArgumentNullException();
				}

				m_aPayeeAcct = value;
			}
		}

		/// <summary>
		/// Reference of an object holding the name(s) of the payee. This
		/// is the person or organisation in the receiving country.
		/// </summary>
		public SwiftTextLines PayeeName
		{
			get
			{
				return m_aPayeeName;
			}
		}

		/// <summary>
		/// Reference of an object holding the name(s) of the payee's bank.
		/// This is the bank in the receiving country.
		/// </summary>
		public SwiftTextLines PayeeInstName
		{
			get
			{
				return m_aPayeeInstName;
			}
		}

		/// <summary>
		/// The cost allocation for the transaction.
		/// </summary>
		/// <seealso cref="FinIntRemittCostBearer"/>
		public FinIntRemittCostBearer CostBearer
		{
			get
			{
				return m_nCostBearer;
			}

			set
			{
				m_nCostBearer = value;
			}
		}

		/// <summary>
		/// The <b>Amount</b> swift data structure.
		/// </summary>
		public SwiftAmt Amount
		{
			get
			{
				return m_tAmount;
			}

			set
			{
				m_tAmount = value;
			}
		}


		/// <summary>
		/// The payment purpose text.
		/// </summary>
		public SwiftTextLines PaymtPurpose
		{
			get
			{
				return m_aPaymtPurpose;
			}
		}
		
		#endregion

		#region Methods
		
		/// <summary>
		/// true if all required properties are set.
		/// </summary>
		public bool IsValid
		{
			get
			{
				// The ordering account must carry an 8-character bank code and a 2 to 10 character
				// account number; the payee needs an account number or an IBAN.
				bool fResult =
					(m_aOrderingCustAcct		!= null						&&
					 m_aOrderingCustAcct.BankCode	!= null						&&
					 m_aOrderingCustAcct.BankCode.Length == 8					&& 
					 m_aOrderingCustAcct.AcctNo			!= null					&&
					 m_aOrderingCustAcct.AcctNo.Length >= 2						&&
					 m_aOrderingCustAcct.AcctNo.Length <= 10					&&
					 m_aPayeeAcct					!= null						&&
					 (
					  (m_aPayeeAcct.AcctNo			!= null)	||
					  (m_aPayeeAcct.IBAN			!= null)
					 )												&&
					   m_tAmount.Value > 0							&&
					   m_tAmount.Currency != null					&&
					   m_tAmount.Currency.Length == 3				&&
					   (
					    m_nCostBearer == FinIntRemittCostBearer.OUR	||
					    m_nCostBearer == FinIntRemittCostBearer.SHA ||
					    m_nCostBearer == FinIntRemittCostBearer.BEN
					   ));
				return fResult;
			}
		}

		/// <summary>
		/// Indicates whether this remittance is a valid EU standard remittance,
		/// i.e. a valid BIC of an EU country, an IBAN, cost bearer SHA and an
		/// amount in EUR below 50000.
		/// </summary>
		public bool IsValidEuStdRemitt
		{
			get
			{
				bool fResult = (
					IsValid &&
					m_aPayeeAcct.BIC != null && SwiftBIC.IsValid(m_aPayeeAcct.BIC) 
					&& IsEuAlphaCountryCode(SwiftBIC.GetCountryCode(m_aPayeeAcct.BIC)) && m_aPayeeAcct.IBAN != null 
					&& m_aPayeeAcct.IBAN.Length >= 6 && m_aPayeeAcct.IBAN.Length <= 34
					&& m_nCostBearer == FinIntRemittCostBearer.SHA 
					&& m_tAmount.Value < 50000 && m_tAmount.Currency == "EUR");
				return fResult;
			}
		}

		/// <summary>
		/// Writes the value of this object into the specified
		/// XML stream. 
		/// </summary>
		/// <seealso cref="FinPersist.WriteXml"/>
		public override void WriteXml(XmlWriter aXmlWriter)
		{
			if(aXmlWriter == null)
			{
				throw new ArgumentNullException();
			}
            if (m_aOrderingCustAcct != null)
            {
                aXmlWriter.WriteStartElement("OrderingCustAcct");
                m_aOrderingCustAcct.WriteXml(aXmlWriter);
                aXmlWriter.WriteEndElement();
            }

			if(m_aOrderingCustName.Count > 0)
			{
				aXmlWriter.WriteElementString
					("OrderingCustName_AZV", m_aOrderingCustName.Pack());
			}
				
			if(m_aPayeeAcct != null)
			{
				aXmlWriter.WriteStartElement("PayeeAcct");
				m_aPayeeAcct.WriteXml(aXmlWriter);
				aXmlWriter.WriteEndElement();
			
				if(m_aPayeeAcct.IBAN != null)
				{
					aXmlWriter.WriteElementString("Payee_IBAN", m_aPayeeAcct.IBAN);
				}
			}

			if(m_aPayeeInstName.Count > 0)
			{
				aXmlWriter.WriteElementString
					("Payee_InstName_AZV", m_aPayeeInstName.Pack());
			}

			if(m_aPayeeName.Count > 0)
			{
				aXmlWriter.WriteElementString
					("PayeeName_AZV", m_aPayeeName.Pack());
			}

			// Optional fields are written only when set, so an object read back leaves unset
			// fields at their defaults.
			if(!m_tAmount.IsNull)
			{
				aXmlWriter.WriteStartElement("Amount");
				aXmlWriter.WriteElementString("Value", SwiftAmt.Format(m_tAmount.Value, ',', 2));
				aXmlWriter.WriteElementString("Currency", m_tAmount.Currency);
				aXmlWriter.WriteEndElement();
			}

			// A cost bearer of zero means unset, the value _Clear gives it.
			if(m_nCostBearer != 0)
			{
				aXmlWriter.WriteElementString("CostBearer", ((int)m_nCostBearer).ToString());
			}

			if(m_aPaymtPurpose.Count > 0)
			{
				aXmlWriter.WriteElementString
					("PaymtPurpose_AZV", m_aPaymtPurpose.Pack());
			}
		}

		/// <summary>
		/// Reads what <see cref="WriteXml"/> writes, in the same order.
		/// </summary>
		/// <seealso cref="FinPersist.ReadXml"/>
		public override void ReadXml(XmlReader aXmlReader)
		{
			if(aXmlReader == null)
			{
				throw new ArgumentNullException();
			}

			_Clear();

			if(aXmlReader.IsStartElement("OrderingCustAcct"))
			{
				m_aOrderingCustAcct = new FinAcct();
				aXmlReader.ReadStartElement();
				m_aOrderingCustAcct.ReadXml(aXmlReader);
				aXmlReader.ReadEndElement();
			}

			_ReadText(aXmlReader, "OrderingCustName_AZV", m_aOrderingCustName);

			if(aXmlReader.IsStartElement("PayeeAcct"))
			{
				m_aPayeeAcct = new FinAcct();
				aXmlReader.ReadStartElement();
				m_aPayeeAcct.ReadXml(aXmlReader);
				aXmlReader.ReadEndElement();

				if(aXmlReader.IsStartElement("Payee_IBAN"))
				{
					m_aPayeeAcct.IBAN = aXmlReader.ReadElementString();
				}
			}

			_ReadText(aXmlReader, "Payee_InstName_AZV", m_aPayeeInstName);
			_ReadText(aXmlReader, "PayeeName_AZV", m_aPayeeName);

			if(aXmlReader.IsStartElement("Amount"))
			{
				aXmlReader.ReadStartElement();
				decimal dValue = SwiftAmt.Parse(aXmlReader.ReadElementString("Value"));
				m_tAmount = new SwiftAmt(dValue, aXmlReader.ReadElementString("Currency"));
				aXmlReader.ReadEndElement();
			}

			if(aXmlReader.IsStartElement("CostBearer"))
			{
				m_nCostBearer = (FinIntRemittCostBearer)XmlConvert.ToInt32(aXmlReader.ReadElementString());
			}

			_ReadText(aXmlReader, "PaymtPurpose_AZV", m_aPaymtPurpose);
		}

		/// <summary>
		/// Splits a packed text back into lines of at most MaxLineLength characters.
		/// </summary>
		private static void _ReadText(XmlReader aXmlReader, string sTag, SwiftTextLines aLines)
		{
			if(aXmlReader.IsStartElement(sTag))
			{
				aLines.AddText(aXmlReader.ReadElementString(), "\r\n", MaxLineLength, false);
			}
		}

		#endregion

		#region Class methods

		/// <summary>
		/// Returns the ISO 3166 three-character numeric code from
		/// alpha country code, or null if no match is found in the
		/// AlphaCountryCodes and NumericCountryCodes arrays.
		/// </summary>
		/// <exception cref="System.ArgumentNullException"><paramref name="sAlphaCountryCode"/> is a null reference.</exception>
		/// <exception cref="System.ArgumentException"><paramref name="sAlphaCountryCode"/> does not have a length of two or includes non-alpha characters.</exception>
		public static string GetNumericCountryCode(string sAlphaCountryCode)
		{
			if(sAlphaCountryCode == null)
			{
				throw new ArgumentNullException();
			}

			if(sAlphaCountryCode.Length != 2 || !SwiftCharset.IsAlpha(sAlphaCountryCode))
			{
				throw new ArgumentException();
			}

			string strResult = null;

			// Linear search through 35 entries; a matching code returns the entry at the same
			// position in the other table.
			for(int i = AlphaCountryCodes.Length, j = 0; j < i; j++)
			{
				if(AlphaCountryCodes[j] == sAlphaCountryCode)
				{
					strResult = NumericCountryCodes[j];
					break;
				}
			}

			return strResult;
		}


		/// <summary>
		/// Returns the ISO 3166 two-character alpha country code from
		/// an ISO 3166 three-character numeric code, or null if no
		/// match is found in the AlphaCountryCodes and NumericCountryCodes
		/// arrays.
		/// </summary>
		/// <exception cref="System.ArgumentNullException"><paramref name="sNumericCountryCode"/> is a null reference.</exception>
		/// <exception cref="System.ArgumentException"><paramref name="sNumericCountryCode"/> does not have a length of three or includes non-numeric characters.</exception>
		public static string GetAlphaCountryCode(string sNumericCountryCode)
			{
			if(sNumericCountryCode == null)
			{
				throw new ArgumentNullException();
			}

			if(sNumericCountryCode.Length != 3 || !SwiftCharset.IsNumeric(sNumericCountryCode))
			{
				throw new ArgumentException();
			}

			string strResult = null;

			for(int i = NumericCountryCodes.Length, j = 0; j < i; j++)
			{
				if(NumericCountryCodes[j] == sNumericCountryCode)
				{
					strResult = AlphaCountryCodes[j];
					break;
				}
			}

			return strResult;
		}


		/// <summary>
		/// Returns true if the alpha country code is contained in
		/// <see cref="AlphaCountryCodes"/>, else false. 
		/// </summary>
		/// <seealso cref="AlphaCountryCodes"/>
		/// <seealso cref="NumericCountryCodes"/>
		public static bool IsEuAlphaCountryCode(string sAlphaCountryCode)
		{
			// Comparison is exact and case-sensitive, so "de" does not match; a null code returns
			// false.
			for(int i = AlphaCountryCodes.Length, j = 0; j < i; j++)
			{
				if(AlphaCountryCodes[j] == sAlphaCountryCode)
				{
					return true;
				}
			}

			return false;
		}
		#endregion

		#region Private methods

		/// <summary>
		/// Collections are emptied rather than replaced, so references handed out by the name and
		/// purpose properties stay tied to this object.
		/// </summary>
		private void _Clear()
		{
			m_aOrderingCustAcct = null;
			m_aOrderingCustName.Clear();
			m_aPayeeAcct = null;
			m_aPayeeInstName.Clear();
			m_aPayeeName.Clear();
			m_nCostBearer = 0;
			m_tAmount = SwiftAmt.NullAmt;
			m_aPaymtPurpose.Clear();
		}
		#endregion
	}
}
