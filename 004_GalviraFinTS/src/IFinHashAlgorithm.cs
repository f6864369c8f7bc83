namespace Galvira.FinTS
{
	/// <summary>
	/// Hash algorithm over FinTS buffers: Initialise, Hash any number of buffers, Finalise.
	/// </summary>
	public interface IFinHashAlgorithm
	{
		void Initialise();

		void Hash(FinByteBuffer aDataBuffer);

		byte[] Finalise();
	}
}
