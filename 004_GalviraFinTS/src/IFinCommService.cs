namespace Galvira.FinTS
{
	/// <summary>
	/// A transport that carries FinTS messages to the bank and brings back the replies.
	/// </summary>
	public interface IFinCommService
	{
		FinCommServiceState State { get; }

		/// <param name="aFilter">May be null.</param>
		void Connect(string sCommAddress, string sCommAddressSuffix, IFinFilter aFilter);
		void Disconnect();
		FinMessageBuffer SendReceive(FinMessageBuffer aReqBuf, int nTimeout);
	}
}
