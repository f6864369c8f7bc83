namespace Galvira.FinModel
{
	/////////////////////////////////////////////////////////////////////////////
	// enum TanListStatus

	enum TanListStatus
	{
		// valid values
		Active				= 0,			// last used, allow use of one TAN only
		Inactive			= 1,			// unused, storage place for next active list
		Blocked				= 2,			// avoid misuse, all TANs marked as used
		Superseded			= 3				// old and unused, or old and exhausted
	}
}
