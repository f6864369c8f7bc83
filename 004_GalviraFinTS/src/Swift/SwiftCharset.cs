using System;

namespace Galvira.Swift
{
	////////////////////////////////////////////////////////////////////////

	/// <summary>
	/// Character class checks on ASCII letters (either case) and digits. A null or empty text
	/// passes none of them.
	/// </summary>
	public class SwiftCharset
	{
		private SwiftCharset()
		{
		}

		public static bool IsNumeric(string s)
		{
			return _Check(s, false, true);
		}

		public static bool IsAlpha(string s)
		{
			return _Check(s, true, false);
		}

		public static bool IsAlphaNumeric(string s)
		{
			return _Check(s, true, true);
		}

		private static bool _Check(string s, bool fLetters, bool fDigits)
		{
			if (s == null || s.Length == 0)
				return false;
			foreach (char c in s)
			{
				bool fLetter = (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z');
				bool fDigit = (c >= '0' && c <= '9');
				if (!(fLetters && fLetter) && !(fDigits && fDigit))
					return false;
			}
			return true;
		}
	}
}
