/*
 * Holds an RSA key and applies it as plain modular exponentiation, with no padding of its own;
 * CryKeyExchange sizes its blocks by ModulusBytes. Generate takes the primes from the platform
 * provider and derives its own private exponent for the chosen public exponent.
 */
using System;
using System.Numerics;
using System.Security.Cryptography;

namespace Galvira.Crypto
{
	////////////////////////////////////////////////////////////////////////

	/// <summary>
	/// RSA key (modulus, public exponent, private exponent or null) with the raw operations.
	/// </summary>
	public class CryRSA
	{
		// private member variables
		private CryNN m_aModulus;
		private CryNN m_aPublicExponent;
		private CryNN m_aPrivateExponent;

		////////////////

		public CryNN Modulus
		{
			get { return m_aModulus; }
		}

		public CryNN PublicExponent
		{
			get { return m_aPublicExponent; }
		}

		public CryNN PrivateExponent
		{
			get { return m_aPrivateExponent; }
		}

		public int ModulusBytes
		{
			// Counts significant bytes, so a 1024-bit modulus gives 128.
			get { return m_aModulus.Bytes; }
		}

		////////////////////////////////////////////////////////////////

		public CryRSA(CryNN aModulus, CryNN aPublicExponent, CryNN aPrivateExponent)
		{
			if (aModulus == null || aPublicExponent == null)
				throw new ArgumentNullException();
			m_aModulus = aModulus;
			m_aPublicExponent = aPublicExponent;
			m_aPrivateExponent = aPrivateExponent;
		}

		public CryRSA Clone()
		{
			// CryNN objects are never changed, so they can be shared
			return (CryRSA)base.MemberwiseClone();
		}

		/// <summary>
		/// New key pair with a modulus of nBits bits and the given public exponent.
		/// </summary>
		public static CryRSA Generate(int nBits, CryNN aPublicExponent)
		{
			RSAParameters aParams;
			using (RSACryptoServiceProvider aRSA = new RSACryptoServiceProvider(nBits))
			{
				aRSA.PersistKeyInCsp = false;
				aParams = aRSA.ExportParameters(true);
			}
			CryNN aP = CryNN.Decode(aParams.P);
			CryNN aQ = CryNN.Decode(aParams.Q);
			// phi = (p-1)(q-1); ModInv throws when the public exponent shares a factor with phi,
			// so Generate fails instead of returning a key that cannot decrypt.
			CryNN aPhi = CryNN.Mult(CryNN.Sub(aP, CryNN.NNONE), CryNN.Sub(aQ, CryNN.NNONE));
			return new CryRSA(CryNN.Decode(aParams.Modulus), aPublicExponent, CryNN.ModInv(aPublicExponent, aPhi));
		}

		////////////////

		internal CryNN PublicOperation(CryNN aInput)
		{
			return _Power(aInput, m_aPublicExponent);
		}

		internal CryNN PrivateOperation(CryNN aInput)
		{
			// A key built with a null private exponent can only run PublicOperation.
			if (m_aPrivateExponent == null)
				throw new InvalidOperationException("CryRSA: no private key");
			return _Power(aInput, m_aPrivateExponent);
		}

		private CryNN _Power(CryNN aInput, CryNN aExponent)
		{
			// An input at or above the modulus is rejected rather than reduced.
			if (aInput.Value >= m_aModulus.Value)
				throw new ArgumentOutOfRangeException("CryRSA: input not below the modulus");
			return new CryNN(BigInteger.ModPow(aInput.Value, aExponent.Value, m_aModulus.Value));
		}
	}
}
