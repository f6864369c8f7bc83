using System;

namespace Galvira.Swift
{
	////////////////////////////////////////////////////////////////////////

	/// <summary>
	/// One field of a SWIFT text, :Tag:Value; lines of a value are joined by CR LF. SwiftReader
	/// gives the end of text "-" as a field with the tag EndOfTextTag and no value.
	/// </summary>
	public class SwiftField
	{
		public const string EndOfTextTag = "-";

		private string m_sTag;
		private string m_sValue;

		public SwiftField(string sTag, string sValue)
		{
			m_sTag = sTag;
			m_sValue = sValue;
		}

		public string Tag
		{
			get { return m_sTag; }
		}

		public string Value
		{
			get { return m_sValue; }
		}

		/// <summary>
		/// Reads a balance field (60F/60M/62F/62M): C or D, YYMMDD, currency, amount with a
		/// decimal comma. Throws SwiftException.
		/// </summary>
		public SwiftBalance ParseBalance()
		{
			try
			{
				string s = m_sValue.Trim();
				if (s.Length < 11)
					throw new FormatException("Balance too short");
				return new SwiftBalance(s[0], ParseAmount(s.Substring(10)), s.Substring(7, 3),
					SwiftDate.ParseYYMMDD(s.Substring(1, 6)));
			}
			catch (Exception x)
			{
				if (x is SwiftException)
					throw;
				throw new SwiftException("Bad balance :" + m_sTag + ":" + m_sValue, x);
			}
		}

		/// <summary>
		/// A SWIFT amount: digits with an optional decimal comma. Throws FormatException.
		/// </summary>
		internal static decimal ParseAmount(string sAmt)
		{
			if (sAmt.Length == 0 || sAmt[0] < '0' || sAmt[0] > '9')
				throw new FormatException("Bad amount: " + sAmt);
			return SwiftAmt.Parse(sAmt, -1);
		}
	}
}
