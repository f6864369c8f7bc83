using System;

namespace Galvira.Swift
{
	////////////////////////////////////////////////////////////////////////

	/// <summary>
	/// Bank identifier codes (ISO 9362): 4 letters bank, 2 letters country, 2 letters or digits
	/// location, optionally 3 letters or digits branch.
	/// </summary>
	public class SwiftBIC
	{
		private SwiftBIC()
		{
		}

		public static bool IsValid(string sBIC)
		{
			if (sBIC == null || (sBIC.Length != 8 && sBIC.Length != 11))
				return false;
			return SwiftCharset.IsAlpha(sBIC.Substring(0, 6))
				&& SwiftCharset.IsAlphaNumeric(sBIC.Substring(6));
		}

		/// <summary>
		/// The country code, characters 5 and 6.
		/// </summary>
		public static string GetCountryCode(string sBIC)
		{
			return sBIC.Substring(4, 2);
		}
	}
}
