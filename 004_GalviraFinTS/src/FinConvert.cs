using System;
using System.Text;

namespace Galvira.FinTS
{
	/// <summary>
	/// Conversion of texts to and from the DTA character set (format "dta"): digits, letters,
	/// space, the umlauts Ä Ö Ü, ß and the signs . , &amp; - / + * $ %.
	/// </summary>
	public sealed class FinConvert
	{
		private const string DtaSigns = " .,&-/+*$%\u00C4\u00D6\u00DC\u00DF";

		private FinConvert()
		{
		}

		/// <summary>
		/// Converts a text to the DTA character set: lower-case letters and umlauts become upper
		/// case if fUpperCase is set, every other character outside the set becomes a space.
		/// </summary>
		public static string ToDta(string sText, bool fUpperCase)
		{
			if (sText == null)
				throw new ArgumentNullException();

			StringBuilder aBuilder = new StringBuilder(sText.Length);
			foreach (char ch in sText)
			{
				char c = ch;
				if (fUpperCase && (c >= 'a' && c <= 'z' || c == '\u00E4' || c == '\u00F6' || c == '\u00FC'))
					c = char.ToUpperInvariant(c);
				if (!(c >= '0' && c <= '9' || c >= 'A' && c <= 'Z' || c >= 'a' && c <= 'z' ||
					  c == '\u00E4' || c == '\u00F6' || c == '\u00FC' || DtaSigns.IndexOf(c) >= 0))
					c = ' ';
				aBuilder.Append(c);
			}
			return aBuilder.ToString();
		}

		/// <summary>
		/// Converts a DTA text for display: the 7-bit DTAUS codes [ \ ] ~ stand for Ä Ö Ü ß.
		/// A null text stays null.
		/// </summary>
		public static string FromDta(string sText)
		{
			if (sText == null)
				return null;

			return sText.Replace('[', '\u00C4').Replace('\\', '\u00D6').Replace(']', '\u00DC').Replace('~', '\u00DF');
		}
	}
}
