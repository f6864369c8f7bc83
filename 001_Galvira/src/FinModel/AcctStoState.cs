/*
 * States of a standing order, each given as a single bit.
 */
namespace Galvira.FinModel
{
	/////////////////////////////////////////////////////////////////////////////
	// enum AcctStoState

	enum AcctStoState
	{
		Null					= 0x0000,
		Local					= 0x0001,
		OutboxSetupSto			= 0x0002,
		OutboxModifySto		    = 0x0004,
		OutboxCancelSto		    = 0x0008,
		Bank					= 0x0010,
		/// <summary>
		/// Warning lies outside the low 16 bits, so All does not cover it.
		/// </summary>
		Warning					= 0x10000,
		All					    = 0xffff
	}
}
