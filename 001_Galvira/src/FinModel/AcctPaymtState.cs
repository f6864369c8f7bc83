/*
 * States of an account payment; each value from Local through BankRemittSent is a separate bit.
 */
namespace Galvira.FinModel
{
	/////////////////////////////////////////////////////////////////////////////
	// enum AcctPaymtState

	enum AcctPaymtState
	{
		Null				    = 0x0000,
		Local				    = 0x0001,
		OutboxRemitt			    = 0x0002,
		OutboxPostdatedRemitt		    = 0x0004,
		OutboxCancelPostdatedRemitt	= 0x0008,
		BankRemitt			    = 0x0010,
		BankPostdatedRemitt		= 0x0020,
		BankRemittSent		    = 0x0040,
		/// <summary>
		/// Warning and Delete lie above bit 15, so All (0xffff) does not include them.
		/// </summary>
		Warning					= 0x10000,
		Delete				    = 0x20000,
		All					    = 0xffff
	}
}
