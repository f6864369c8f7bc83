/*
 * Computes a SHA-1 digest incrementally: Initialise resets, Hash feeds each buffer slice, and
 * Finalise closes the data and returns the 20-byte digest.
 */
using System;
using System.Security.Cryptography;

namespace Galvira.FinTS
{
	#region FinHashSha1 class

	/// <summary>
	/// FinHashSha1 class: the SHA-1 twin of FinHashRipeMD160.
	/// </summary>
	public class FinHashSha1 : IFinHashAlgorithm
	{
		#region Fields

		private SHA1 m_aSha1;

		#endregion

		#region Methods

		public void Initialise()
		{
			m_aSha1.Initialize();
		}

		public void Hash(FinByteBuffer aDataBuffer)
		{
			if((object)aDataBuffer == null)
			{
				throw new ArgumentNullException();
			}

			m_aSha1.TransformBlock(aDataBuffer.Bytes, aDataBuffer.Offset, aDataBuffer.Length, null, 0);
		}

		public byte[] Finalise()
		{
			// An empty final block ends the input without adding data, so the digest covers only
			// what Hash fed.
			m_aSha1.TransformFinalBlock(new byte[0], 0, 0);
			return m_aSha1.Hash;
		}

		#endregion

		#region Construction

		public FinHashSha1()
		{
			m_aSha1 = new SHA1Managed();
		}

		#endregion
	}

	#endregion
}
