using System;
using System.Numerics;

namespace Galvira.Crypto
{
	////////////////////////////////////////////////////////////////////////

	/// <summary>
	/// RSA signature scheme: EncodeHash formats a hash for the private-key operation, Sign does
	/// that operation, EncodeSignature post-processes a raw result (e.g. from a card), Verify
	/// checks a signature against an encoded hash.
	/// </summary>
	public abstract class CrySignature
	{
		// protected member variables
		protected CryRSA m_aRSA;
		// ISO 9796 signs with the smaller of s and n - s
		protected bool m_fMinimum;

		////////////////

		protected CrySignature(CryRSA aRSA, bool fMinimum)
		{
			if (aRSA == null)
				throw new ArgumentNullException();
			m_aRSA = aRSA;
			m_fMinimum = fMinimum;
		}

		public abstract byte[] EncodeHash(byte[] vbHash, CryDigestAlgorithm nAlgorithm);

		public byte[] EncodeSignature(CryNN aSignature)
		{
			BigInteger aValue = aSignature.Value;
			if (m_fMinimum && m_aRSA.Modulus.Value - aValue < aValue)
				aValue = m_aRSA.Modulus.Value - aValue;
			return _Encode(new CryNN(aValue));
		}

		public byte[] Sign(byte[] vbEncoded)
		{
			return EncodeSignature(m_aRSA.PrivateOperation(CryNN.Decode(vbEncoded)));
		}

		public bool Verify(byte[] vbEncoded, byte[] vbSignature)
		{
			CryNN aSignature = CryNN.Decode(vbSignature);
			if (aSignature.Value >= m_aRSA.Modulus.Value)
				return false;
			BigInteger aValue = m_aRSA.PublicOperation(aSignature).Value;
			if (_Matches(vbEncoded, _Encode(new CryNN(aValue))))
				return true;
			return m_fMinimum && _Matches(vbEncoded, _Encode(new CryNN(m_aRSA.Modulus.Value - aValue)));
		}

		////////////////

		protected virtual bool _Matches(byte[] vbEncoded, byte[] vbRecovered)
		{
			return _Equal(vbEncoded, vbRecovered);
		}

		protected byte[] _Encode(CryNN aValue)
		{
			byte[] vb = new byte[m_aRSA.ModulusBytes];
			aValue.Encode(vb, 0, vb.Length);
			return vb;
		}

		protected static bool _Equal(byte[] vbA, byte[] vbB)
		{
			if (vbA.Length != vbB.Length)
				return false;
			for (int i = 0; i < vbA.Length; i++)
				if (vbA[i] != vbB[i])
					return false;
			return true;
		}
	}

	////////////////////////////////////////////////////////////////////////

	/// <summary>
	/// ISO 9796-1 (RDH-1): the hash is repeated, interleaved with its shadow bytes, marked with
	/// the redundancy value r = 1 and forced to ks = k - 1 bits ending in the nibble 6.
	/// </summary>
	public class CrySignatureISO9796 : CrySignature
	{
		private static readonly byte[] g_vbShadow = { 0xE, 0x3, 0x5, 0x8, 0x9, 0x4, 0x2, 0xF, 0x0, 0xD, 0xB, 0x6, 0x7, 0xA, 0xC, 0x1 };

		public CrySignatureISO9796(CryRSA aRSA) : base(aRSA, true)
		{
		}

		public override byte[] EncodeHash(byte[] vbHash, CryDigestAlgorithm nAlgorithm)
		{
			byte[] vbModulus = m_aRSA.Modulus.ToBytes();
			int nKs = vbModulus.Length * 8 - 1;
			for (int b = vbModulus[0]; b < 0x80; b <<= 1)
				nKs--;
			int t = (nKs + 14) / 16;	// smallest t with 16t >= ks - 1
			int z = vbHash.Length;
			if (z == 0 || 16 * z > nKs + 3)
				throw new ArgumentException();

			byte[] vbMR = new byte[2 * t];
			for (int i = 0; i < t; i++)
			{
				byte b = vbHash[z - 1 - i % z];
				vbMR[2 * t - 1 - 2 * i] = b;
				vbMR[2 * t - 2 - 2 * i] = (byte)((g_vbShadow[b >> 4] << 4) | g_vbShadow[b & 15]);
			}
			vbMR[2 * (t - z)] ^= 1;

			BigInteger aTop = BigInteger.One << (nKs - 1);
			BigInteger aIR = (CryNN.Decode(vbMR).Value & (aTop - 1)) | aTop;
			aIR = aIR - (aIR & 0xFF) + (((vbMR[2 * t - 1] & 0x0F) << 4) | 0x06);
			return _Encode(new CryNN(aIR));
		}
	}

	////////////////////////////////////////////////////////////////////////

	/// <summary>
	/// ISO 9796-2 as DINSIG (RDH-2): 60 00..00 01, an 8-byte random field (zeros here), the hash
	/// and the trailer BC. The random field is not compared on verification.
	/// </summary>
	public class CrySignatureDINSIG : CrySignature
	{
		public CrySignatureDINSIG(CryRSA aRSA) : base(aRSA, true)
		{
		}

		public override byte[] EncodeHash(byte[] vbHash, CryDigestAlgorithm nAlgorithm)
		{
			int nBytes = m_aRSA.ModulusBytes;
			int nSeparator = nBytes - 1 - vbHash.Length - 8 - 1;
			if (nSeparator < 1)
				throw new ArgumentException();
			byte[] vb = new byte[nBytes];
			vb[0] = 0x60;
			vb[nSeparator] = 0x01;
			Buffer.BlockCopy(vbHash, 0, vb, nBytes - 1 - vbHash.Length, vbHash.Length);
			vb[nBytes - 1] = 0xBC;
			return vb;
		}

		protected override bool _Matches(byte[] vbEncoded, byte[] vbRecovered)
		{
			// the random field follows the separator 01; take it over from the encoded hash
			int nRandom = Array.IndexOf(vbEncoded, (byte)0x01, 1) + 1;
			if (nRandom < 2 || nRandom + 8 > vbRecovered.Length)
				return false;
			byte[] vb = (byte[])vbRecovered.Clone();
			Buffer.BlockCopy(vbEncoded, nRandom, vb, nRandom, 8);
			return _Equal(vbEncoded, vb);
		}
	}

	////////////////////////////////////////////////////////////////////////

	/// <summary>
	/// PKCS #1 v1.5 (EMSA-PKCS1-v1_5): 00 01 FF..FF 00 DigestInfo.
	/// </summary>
	public class CrySignaturePKCS : CrySignature
	{
		private static readonly byte[] g_vbSha1Prefix = { 0x30, 0x21, 0x30, 0x09, 0x06, 0x05, 0x2B, 0x0E, 0x03, 0x02, 0x1A, 0x05, 0x00, 0x04, 0x14 };
		private static readonly byte[] g_vbRipeMD160Prefix = { 0x30, 0x21, 0x30, 0x09, 0x06, 0x05, 0x2B, 0x24, 0x03, 0x02, 0x01, 0x05, 0x00, 0x04, 0x14 };

		public CrySignaturePKCS(CryRSA aRSA) : base(aRSA, false)
		{
		}

		/// <summary>
		/// DER DigestInfo of a 20-byte hash.
		/// </summary>
		public static byte[] GetDigestInfo(byte[] vbHash, CryDigestAlgorithm nAlgorithm)
		{
			if (vbHash == null)
				throw new ArgumentNullException();
			if (vbHash.Length != 20)
				throw new ArgumentException();
			byte[] vbPrefix = nAlgorithm == CryDigestAlgorithm.Sha1 ? g_vbSha1Prefix : g_vbRipeMD160Prefix;
			byte[] vb = new byte[vbPrefix.Length + 20];
			Buffer.BlockCopy(vbPrefix, 0, vb, 0, vbPrefix.Length);
			Buffer.BlockCopy(vbHash, 0, vb, vbPrefix.Length, 20);
			return vb;
		}

		public override byte[] EncodeHash(byte[] vbHash, CryDigestAlgorithm nAlgorithm)
		{
			byte[] vbInfo = GetDigestInfo(vbHash, nAlgorithm);
			int nBytes = m_aRSA.ModulusBytes;
			if (vbInfo.Length + 11 > nBytes)
				throw new ArgumentException();
			byte[] vb = new byte[nBytes];
			vb[1] = 0x01;
			for (int i = 2; i < nBytes - vbInfo.Length - 1; i++)
				vb[i] = 0xFF;
			Buffer.BlockCopy(vbInfo, 0, vb, nBytes - vbInfo.Length, vbInfo.Length);
			return vb;
		}
	}
}
