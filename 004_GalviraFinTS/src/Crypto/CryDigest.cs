/*
 * Computes message digests through one abstract interface: callers feed data to HashCore in any
 * number of pieces and collect the result with HashFinal. CryRipeMD160 passes each piece to the
 * platform's RIPEMD-160 and resets it after every result, so one object can produce digest after
 * digest.
 */
using System;
using System.Security.Cryptography;

namespace Galvira.Crypto
{
	////////////////////////////////////////////////////////////////////////

	public enum CryDigestAlgorithm
	{
		RipeMD160,
		Sha1,
	}

	////////////////////////////////////////////////////////////////////////

	/// <summary>
	/// Message digest. A new object is ready to hash without Initialize(), and HashFinal starts
	/// the next digest afresh.
	/// </summary>
	public abstract class CryDigest
	{
		public abstract void Initialize();

		public void HashCore(byte[] vbData)
		{
			HashCore(vbData, 0, vbData.Length);
		}

		public abstract void HashCore(byte[] vbData, int nOffset, int nLength);

		public abstract byte[] HashFinal();
	}

	////////////////////////////////////////////////////////////////////////

	public class CryRipeMD160 : CryDigest
	{
		// private member variables
		private HashAlgorithm m_aHash;

		////////////////

		public CryRipeMD160()
		{
			m_aHash = new RIPEMD160Managed();
		}

		public override void Initialize()
		{
			m_aHash.Initialize();
		}

		public override void HashCore(byte[] vbData, int nOffset, int nLength)
		{
			// A null output buffer makes TransformBlock only add the bytes to the running hash.
			m_aHash.TransformBlock(vbData, nOffset, nLength, null, 0);
		}

		public override byte[] HashFinal()
		{
			m_aHash.TransformFinalBlock(new byte[0], 0, 0);
			byte[] vbHash = m_aHash.Hash;
			// Resetting after reading Hash lets the next HashCore start a new digest without
			// calling Initialize().
			m_aHash.Initialize();
			return vbHash;
		}
	}
}
