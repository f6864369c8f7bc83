/*
 * Models a bank account as an account number, an optional sub-account characteristic, a
 * three-digit numeric country code and a bank code, with currency, IBAN, BIC and holder name
 * carried alongside. Setters check length and format, so a FinAcct never holds an over-long number
 * or a malformed country or currency code. Only the account number, country code and bank code
 * take part in equality and hashing. Persistence to XML goes through the FinPersist base under the
 * root tag "Acct" and covers the identifying fields only: currency, IBAN, BIC and holder name are
 * neither written nor read.
 */
using System;
using System.Xml;
using Galvira.Swift;

namespace Galvira.FinTS
{
	/// <summary>
	/// Null is accepted by every setter and means the field is absent; it is then left out of the
	/// XML.
	/// </summary>
	public class FinAcct : FinPersist
	{
		public string AcctNo
		{
			get { return m_sAcctNo; }
			set
			{ 
				if (value != null && value.Length > 30)
					throw new ArgumentOutOfRangeException();
				m_sAcctNo = value; 
			}
		}


		public string SubAcctCharacteristic
		{
			get { return m_sSubAcctCharacteristic; }
			set
			{
				if (value != null && value.Length > 30)
					throw new ArgumentOutOfRangeException();
				m_sSubAcctCharacteristic = value; 
			}
		}


		/// <summary>
		/// Must be exactly three numeric characters, or null.
		/// </summary>
		public string CountryCode
		{
			get { return m_sCountryCode; }
			set 
			{
				if (value != null)
				{
					if (value.Length != 3 || !SwiftCharset.IsNumeric(value))
						throw new ArgumentOutOfRangeException();
				}

				m_sCountryCode = value; 
			}
		}


		public string BankCode
		{
			get { return m_sBankCode; }
			set 
			{
				if (value != null && value.Length > 30)
					throw new ArgumentOutOfRangeException();
				m_sBankCode = value; 
			}
		}


		/// <summary>
		/// Must be exactly three alphabetic characters, or null. For example "EUR" passes, while
		/// "EU" or "E1R" throws.
		/// </summary>
		public string Currency
		{
			get { return m_sCurrency; }
			set 
			{
				if (value != null)
				{
					if (value.Length != 3 || !SwiftCharset.IsAlpha(value))
						throw new ArgumentOutOfRangeException();
				}

				m_sCurrency = value; 
			}
		}


		public string IBAN
		{
			get { return m_sIBAN; }
			set { m_sIBAN = value; }
		}


		public string BIC
		{
			get { return m_sBIC; }
			set { m_sBIC = value; }
		}


		public string HolderName
		{
			get { return m_sHolderName; }
			set { m_sHolderName = value; }
		}


		/// <summary>
		/// Runs each value through its property setter, so invalid arguments throw here just as
		/// they would on assignment.
		/// </summary>
		public FinAcct(string sAcctNo, string sCountryCode, string sBankCode)
			: base("Acct")
		{
			AcctNo = sAcctNo;
			CountryCode = sCountryCode;
			BankCode = sBankCode;
		}


		public FinAcct()
			: base("Acct")
		{
		}


		/// <summary>
		/// Sub-account characteristic, currency, IBAN, BIC and holder name are ignored, so two
		/// accounts that differ only in those fields are equal.
		/// </summary>
		public override bool Equals(object obj)
		{
			FinAcct aCompare = (FinAcct)obj;

			return FinUtil.CompareAcctNo(m_sAcctNo, aCompare.m_sAcctNo) == 0
				&& m_sCountryCode == aCompare.m_sCountryCode
				&& m_sBankCode == aCompare.m_sBankCode;
		}


		/// <summary>
		/// Leading zeros are trimmed before hashing, so "00123" and "123" give the same hash. This
		/// fits the account-number comparison used in Equals. Null fields add nothing to the XOR.
		/// </summary>
		public override int GetHashCode()
		{
			int nHash = 0;
			if (m_sAcctNo != null)
				nHash ^= m_sAcctNo.TrimStart('0').GetHashCode();
			if (m_sCountryCode != null)
				nHash ^= m_sCountryCode.GetHashCode();
			if (m_sBankCode != null)
				nHash ^= m_sBankCode.GetHashCode();
			
			return nHash;
		}


		/// <summary>
		/// Elements are written in a fixed order, AcctNo, SubAcctCharacteristic, then BankID.
		/// ReadXml depends on that order.
		/// </summary>
		public override void WriteXml(XmlWriter aXmlWriter)
		{
			if (aXmlWriter == null)
				throw new ArgumentNullException();

			if (m_sAcctNo != null)
				aXmlWriter.WriteElementString("AcctNo", m_sAcctNo);
			if (m_sSubAcctCharacteristic != null)
				aXmlWriter.WriteElementString("SubAcctCharacteristic", m_sSubAcctCharacteristic);
			// The BankID wrapper is written only when at least one of its two children exists, so
			// an account with neither code produces no empty BankID element.
			if (m_sCountryCode != null || m_sBankCode != null)
			{
				aXmlWriter.WriteStartElement("BankID");
				if (m_sCountryCode != null)
					aXmlWriter.WriteElementString("CountryCode", m_sCountryCode);
				if (m_sBankCode != null)
					aXmlWriter.WriteElementString("BankCode", m_sBankCode);
				aXmlWriter.WriteEndElement();
			}
		}


		/// <summary>
		/// Elements are checked strictly in write order. An element that appears out of order fails
		/// its IsStartElement test, and the rest of the read is skipped without an error.
		/// </summary>
		public override void ReadXml(XmlReader aXmlReader)
		{
			if (aXmlReader == null)
				throw new ArgumentNullException();

			if (aXmlReader.IsStartElement("AcctNo"))
				AcctNo = aXmlReader.ReadElementString();
			if (aXmlReader.IsStartElement("SubAcctCharacteristic"))
				SubAcctCharacteristic = aXmlReader.ReadElementString();
			if (aXmlReader.IsStartElement("BankID"))
			{
				aXmlReader.ReadStartElement();
				if (aXmlReader.IsStartElement("CountryCode"))
				{
					string sCountryCode = aXmlReader.ReadElementString();
					// A two-character code is mapped to its numeric form before assignment,
					// because the CountryCode setter throws on anything but three digits.
					if (sCountryCode.Length == 2)
						sCountryCode = FinIntRemitt.GetNumericCountryCode(sCountryCode);
					CountryCode = sCountryCode;
				}
				if (aXmlReader.IsStartElement("BankCode"))
					BankCode = aXmlReader.ReadElementString();
				aXmlReader.ReadEndElement();
			}
		}


		private string m_sAcctNo;
		private string m_sSubAcctCharacteristic;
		private string m_sCountryCode;
		private string m_sBankCode;
		private string m_sCurrency;
		private string m_sIBAN;
		private string m_sBIC;
		private string m_sHolderName;
	}
}
