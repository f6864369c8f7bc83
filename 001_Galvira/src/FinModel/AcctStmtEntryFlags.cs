using System;

namespace Galvira.FinModel
{
	/////////////////////////////////////////////////////////////////////////////
	// enum AcctStmtEntryFlags

	[Flags]
	enum AcctStmtEntryFlags
	{
		/////////
		// no flags
		None				= 0x0000,

		/////////
		// mark recently received entries
		Unread			    = 0x0001,

		/////////
		// mark recently received 'entries collapsed' indicator
		Collapsed		    = 0x0002
	}
}
