using System;
using System.Globalization;
using System.Text;

namespace Galvira.Swift
{
	////////////////////////////////////////////////////////////////////////

	/// <summary>
	/// An international bank account number (ISO 13616). The default value is NullIBAN, whose
	/// IBAN and CountryCode are null.
	/// </summary>
	public struct SwiftIBAN
	{
		private string m_sIBAN;

		public static readonly SwiftIBAN NullIBAN = new SwiftIBAN();

		/// <summary>
		/// Takes an IBAN in captured form; throws ArgumentException if IsValid refuses it.
		/// </summary>
		public SwiftIBAN(string sIBAN)
		{
			if (!IsValid(sIBAN))
				throw new ArgumentException("Invalid IBAN: " + sIBAN);
			m_sIBAN = sIBAN;
		}

		/// <summary>
		/// Builds the IBAN of an account and computes its check digits. For DE an 8-digit bank code
		/// and an account number of up to 10 digits give bank code + account number padded to 10
		/// digits; any other country (the fallback "XX" too) or input simply joins bank code and
		/// account number. Throws ArgumentException for a country that is not two letters, a bank
		/// code or account number that is not alphanumeric, or more than 30 characters in all.
		/// </summary>
		public SwiftIBAN(string sCountryCode, string sBankCode, string sAcctNo)
		{
			if (sCountryCode == null || sCountryCode.Length != 2 || !SwiftCharset.IsAlpha(sCountryCode)
				|| !SwiftCharset.IsAlphaNumeric(sBankCode) || !SwiftCharset.IsAlphaNumeric(sAcctNo))
			{
				throw new ArgumentException("Cannot build an IBAN from these values");
			}
			sCountryCode = sCountryCode.ToUpper(CultureInfo.InvariantCulture);
			string sBBAN;
			if (sCountryCode == "DE" && sBankCode.Length == 8 && SwiftCharset.IsNumeric(sBankCode)
				&& sAcctNo.Length <= 10 && SwiftCharset.IsNumeric(sAcctNo))
				sBBAN = sBankCode + sAcctNo.PadLeft(10, '0');
			else
				sBBAN = (sBankCode + sAcctNo).ToUpper(CultureInfo.InvariantCulture);
			if (sBBAN.Length > 30)
				throw new ArgumentException("Bank code and account number too long for an IBAN");
			int nCheck = 98 - _Mod97(sBBAN + sCountryCode + "00");
			m_sIBAN = sCountryCode + nCheck.ToString("00", CultureInfo.InvariantCulture) + sBBAN;
		}

		public string IBAN
		{
			get { return m_sIBAN; }
		}

		public string CountryCode
		{
			get { return (m_sIBAN == null) ? null : m_sIBAN.Substring(0, 2); }
		}

		public bool IsNull
		{
			get { return m_sIBAN == null; }
		}

		/// <summary>
		/// True for two capital letters, two check digits and up to 30 capital letters or digits
		/// whose ISO 7064 mod 97 check gives 1.
		/// </summary>
		public static bool IsValid(string sIBAN)
		{
			if (sIBAN == null || sIBAN.Length < 5 || sIBAN.Length > 34)
				return false;
			for (int i = 0; i < sIBAN.Length; i++)
			{
				char c = sIBAN[i];
				bool fLetter = (c >= 'A' && c <= 'Z');
				bool fDigit = (c >= '0' && c <= '9');
				if ((i < 2 && !fLetter) || (i >= 2 && i < 4 && !fDigit) || (!fLetter && !fDigit))
					return false;
			}
			return _Mod97(sIBAN.Substring(4) + sIBAN.Substring(0, 4)) == 1;
		}

		/// <summary>
		/// The form a user typed, without blanks and in capitals.
		/// </summary>
		public static string Capture(string sIBAN)
		{
			if (sIBAN == null)
				return null;
			StringBuilder aBuilder = new StringBuilder(sIBAN.Length);
			foreach (char c in sIBAN)
			{
				if (!Char.IsWhiteSpace(c))
					aBuilder.Append(Char.ToUpper(c, CultureInfo.InvariantCulture));
			}
			return aBuilder.ToString();
		}

		// Remainder mod 97 of the number that results from replacing A..Z by 10..35.
		private static int _Mod97(string s)
		{
			int nRest = 0;
			foreach (char c in s)
			{
				if (c >= '0' && c <= '9')
					nRest = (nRest * 10 + (c - '0')) % 97;
				else
					nRest = (nRest * 100 + (c - 'A' + 10)) % 97;
			}
			return nRest;
		}

		public override bool Equals(object aOther)
		{
			return (aOther is SwiftIBAN) && ((SwiftIBAN)aOther).m_sIBAN == m_sIBAN;
		}

		public override int GetHashCode()
		{
			return (m_sIBAN == null) ? 0 : m_sIBAN.GetHashCode();
		}

		public override string ToString()
		{
			return m_sIBAN;
		}

		public static bool operator ==(SwiftIBAN t1, SwiftIBAN t2) { return t1.m_sIBAN == t2.m_sIBAN; }
		public static bool operator !=(SwiftIBAN t1, SwiftIBAN t2) { return t1.m_sIBAN != t2.m_sIBAN; }
	}
}
