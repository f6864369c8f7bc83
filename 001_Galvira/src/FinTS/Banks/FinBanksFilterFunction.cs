namespace Galvira.FinTS.Banks
{
	/////////////////////////////////////////////////////////////////////////////
	// enum FinBanksFilterFunction

	public enum FinBanksFilterFunction
	{
		None,						// none (used in initialisation)
		/// <summary>
		/// Only one filter function is supported.
		/// </summary>
		Base64,					    // Base64 filter function (5.1.1.7 DE 1585)
	}
}
