/*
 * Bank protocol bits; ProtocolMask keeps the low 12 bits and leaves CustomerID (0x8000) outside
 * them.
 */
using System;

namespace Galvira.FinTS.Banks
{
	/////////////////////////////////////////////////////////////////////////////
	// enum FinBanksProtocols

	[Flags]
	public enum FinBanksProtocols
	{
		None						= 0x0000,
		TAN1						= 0x0001,
		RDH1						= 0x0002,
		DDV1						= 0x0008,
		ProtocolMask				= 0x0fff,
		CustomerID					= 0x8000
	}
}
