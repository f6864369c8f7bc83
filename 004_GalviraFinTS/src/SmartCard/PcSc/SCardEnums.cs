using System;

namespace Galvira.SmartCard.PcSc
{
	/// <summary>
	/// Scope of a resource manager context (PC/SC dwScope).
	/// </summary>
	public enum SCardContextScope
	{
		SCARD_SCOPE_USER = 0
	}

	/// <summary>
	/// How a connection shares the card with other applications (PC/SC dwShareMode).
	/// </summary>
	public enum SCardAccessMode
	{
		SCARD_SHARE_EXCLUSIVE = 1
	}

	/// <summary>
	/// Card protocols (PC/SC dwPreferredProtocols, dwActiveProtocol).
	/// </summary>
	[Flags]
	public enum SCardProtocolIdentifiers
	{
		SCARD_PROTOCOL_T0 = 1,
		SCARD_PROTOCOL_T1 = 2,
		SCARD_PROTOCOL_Tx = SCARD_PROTOCOL_T0 | SCARD_PROTOCOL_T1
	}

	/// <summary>
	/// What happens to the card when the connection ends (PC/SC dwDisposition).
	/// </summary>
	public enum SCardDisposition
	{
		SCARD_LEAVE_CARD = 0,
		SCARD_RESET_CARD = 1,
		SCARD_EJECT_CARD = 3
	}
}
