namespace Galvira.FinModel
{
	/////////////////////////////////////////////////////////////////////////////
	// enum TanStatus

	enum TanStatus
	{
		// valid values
		Available			= 0,		// not used yet
		/// <summary>
		/// A TAN is marked Used once it has been used.
		/// </summary>
		Used				= 1			// already used
	}
}
