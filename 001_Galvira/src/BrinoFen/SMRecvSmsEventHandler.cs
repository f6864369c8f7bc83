namespace Galvira.BrinoFen
{
	///////////////////////////////////////////////////////////////////////////
	// delegate SMRecvSmsEventHandler

	delegate bool SMRecvSmsEventHandler(string sSmsSourceAddress, string sSmsBody);
}
