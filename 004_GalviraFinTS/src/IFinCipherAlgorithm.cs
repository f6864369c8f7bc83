namespace Galvira.FinTS
{
	/// <summary>
	/// Session cipher that works in place on a slice of a byte array.
	/// </summary>
	public interface IFinCipherAlgorithm
	{
		byte[] GenerateSessionKey();

		int PaddedLength(int nLength);

		/// <returns>Length of the encrypted, padded data.</returns>
		int Encrypt(byte[] vbSessionKey, byte[] vbData, int nOffset, int nLength);

		/// <returns>Length of the decrypted plain data.</returns>
		int Decrypt(byte[] vbSessionKey, byte[] vbData, int nOffset, int nLength);
	}
}
