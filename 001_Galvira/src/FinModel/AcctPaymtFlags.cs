using System;

namespace Galvira.FinModel
{
	/////////////////////////////////////////////////////////////////////////////
	// enum AcctPaymtFlags

	[Flags]
	enum AcctPaymtFlags
	{
		/////////
		// no flags
		None		    = 0x0000,

		/////////
		// set if this payment is a reminder about an outstanding paymt at SMS to Self
		Reminder			    = 0x0001,

		/////////
		// set if we were notified about the transaction by email or SMS
		Notify			    = 0x0002
	}
}
