using System;
using System.Globalization;

namespace Galvira.Swift
{
	////////////////////////////////////////////////////////////////////////

	/// <summary>
	/// An amount with its currency. The default value is NullAmt (value 0, currency null).
	/// </summary>
	public struct SwiftAmt
	{
		private decimal m_dValue;
		private string m_sCurrency;

		public static readonly SwiftAmt NullAmt = new SwiftAmt();

		public SwiftAmt(decimal dValue, string sCurrency)
		{
			m_dValue = dValue;
			m_sCurrency = sCurrency;
		}

		public decimal Value
		{
			get { return m_dValue; }
		}

		public string Currency
		{
			get { return m_sCurrency; }
		}

		public bool IsNull
		{
			get { return m_sCurrency == null; }
		}

		/// <summary>
		/// Parses an amount with at most two decimals, see Parse(string, int).
		/// </summary>
		public static decimal Parse(string sAmt)
		{
			return Parse(sAmt, 2);
		}

		/// <summary>
		/// Parses an optional sign, digits and an optional decimal comma or point ("12,50",
		/// "-30,50", "100,", "0.5"); no grouping. An empty or null text is 0. More than
		/// nMaxDecimals decimals (unless nMaxDecimals is negative) or any other text throws
		/// FormatException.
		/// </summary>
		public static decimal Parse(string sAmt, int nMaxDecimals)
		{
			if (sAmt == null || sAmt.Trim().Length == 0)
				return 0;
			string s = sAmt.Trim();
			int nStart = (s[0] == '-' || s[0] == '+') ? 1 : 0;
			int nSep = s.IndexOfAny(new char[] { ',', '.' });
			string sInt = (nSep < 0) ? s.Substring(nStart) : s.Substring(nStart, nSep - nStart);
			string sDec = (nSep < 0) ? "" : s.Substring(nSep + 1);
			if ((sInt.Length == 0 && sDec.Length == 0)
				|| (sInt.Length > 0 && !SwiftCharset.IsNumeric(sInt))
				|| (sDec.Length > 0 && !SwiftCharset.IsNumeric(sDec))
				|| (nMaxDecimals >= 0 && sDec.Length > nMaxDecimals))
			{
				throw new FormatException("Bad amount: " + sAmt);
			}
			decimal dValue = Decimal.Parse((sInt.Length == 0 ? "0" : sInt) + "." + (sDec.Length == 0 ? "0" : sDec),
				NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture);
			return (s[0] == '-') ? -dValue : dValue;
		}

		/// <summary>
		/// The form of amounts in the program's own XML files: decimal comma, two decimals.
		/// </summary>
		public static string Format(decimal dValue)
		{
			return Format(dValue, ',', 2);
		}

		/// <summary>
		/// Formats without grouping, with cSeparator as the decimal sign and nDecimals decimals;
		/// a negative nDecimals gives as few decimals as the value needs.
		/// </summary>
		public static string Format(decimal dValue, char cSeparator, int nDecimals)
		{
			string s;
			if (nDecimals < 0)
				s = dValue.ToString("0.############################", CultureInfo.InvariantCulture);
			else
				s = Math.Round(dValue, nDecimals, MidpointRounding.AwayFromZero).ToString("F" + nDecimals, CultureInfo.InvariantCulture);
			return s.Replace('.', cSeparator);
		}
	}
}
