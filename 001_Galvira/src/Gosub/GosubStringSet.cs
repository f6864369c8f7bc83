using System;
using System.Collections;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("GalviraTests")]

namespace Galvira.Gosub
{
	/// <summary>
	/// A list of strings that completes a typed prefix (the drop-down lists of GosubFormItem).
	/// </summary>
	public interface IGosubStringSet
	{
		/// <summary>
		/// Returns the full string that starts with sStart, or null.
		/// </summary>
		string StartsWith(string sStart);
	}

	public class GosubStringSet : ArrayList, IGosubStringSet
	{
		public string StartsWith(string sStart)
		{
			if (sStart == null || sStart.Length == 0)
			{
				return null;
			}
			foreach (object aValue in this)
			{
				string sValue = aValue as string;
				if (sValue != null && sValue.StartsWith(sStart, StringComparison.CurrentCultureIgnoreCase))
				{
					return sValue;
				}
			}
			return null;
		}
	}
}
