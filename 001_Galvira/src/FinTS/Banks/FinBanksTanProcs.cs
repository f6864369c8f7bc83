using System;

namespace Galvira.FinTS.Banks
{
	/////////////////////////////////////////////////////////////////////////////
	// enum FinBanksTanProcs

	[Flags]
	public enum FinBanksTanProcs
	{
		/// <summary>
		/// Bit flags; None means no TAN is needed.
		/// </summary>
		None						= 0x0000,							// no TAN transactions required
		iTAN						= 0x0001,							// iTANs required
		CR01						= 0x0002							// mTAN on mobile device required
	}
}
