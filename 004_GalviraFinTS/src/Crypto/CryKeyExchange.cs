using System;
using System.Security.Cryptography;

namespace Galvira.Crypto
{
	////////////////////////////////////////////////////////////////////////

	/// <summary>
	/// Session key transport with RSA: EncodeKey, then Encrypt (public key); Decrypt (private
	/// key), then DecodeKey. Encrypted and decrypted blocks are as long as the modulus.
	/// </summary>
	public abstract class CryKeyExchange
	{
		// protected member variables
		protected CryRSA m_aRSA;

		////////////////

		protected CryKeyExchange(CryRSA aRSA)
		{
			if (aRSA == null)
				throw new ArgumentNullException();
			m_aRSA = aRSA;
		}

		public abstract byte[] EncodeKey(byte[] vbKey);

		public abstract byte[] DecodeKey(byte[] vbEncodedKey);

		public byte[] Encrypt(byte[] vbEncodedKey)
		{
			return _Encode(m_aRSA.PublicOperation(CryNN.Decode(vbEncodedKey)));
		}

		public byte[] Decrypt(byte[] vbCrypt)
		{
			return _Encode(m_aRSA.PrivateOperation(CryNN.Decode(vbCrypt)));
		}

		protected byte[] _Encode(CryNN aValue)
		{
			byte[] vb = new byte[m_aRSA.ModulusBytes];
			aValue.Encode(vb, 0, vb.Length);
			return vb;
		}
	}

	////////////////////////////////////////////////////////////////////////

	/// <summary>
	/// The key padded with zeros on the left; decoding strips all leading zeros (odd-parity DES
	/// keys never start with one).
	/// </summary>
	public class CryKeyExchangeZeroPad : CryKeyExchange
	{
		public CryKeyExchangeZeroPad(CryRSA aRSA) : base(aRSA)
		{
		}

		public override byte[] EncodeKey(byte[] vbKey)
		{
			int nBytes = m_aRSA.ModulusBytes;
			if (vbKey.Length >= nBytes)
				throw new ArgumentException();
			byte[] vb = new byte[nBytes];
			Buffer.BlockCopy(vbKey, 0, vb, nBytes - vbKey.Length, vbKey.Length);
			return vb;
		}

		public override byte[] DecodeKey(byte[] vbEncodedKey)
		{
			int n = 0;
			while (n < vbEncodedKey.Length && vbEncodedKey[n] == 0)
				n++;
			byte[] vb = new byte[vbEncodedKey.Length - n];
			Buffer.BlockCopy(vbEncodedKey, n, vb, 0, vb.Length);
			return vb;
		}
	}

	////////////////////////////////////////////////////////////////////////

	/// <summary>
	/// RSAES-PKCS1-v1_5: 00 02, at least 8 random non-zero bytes, 00, the key.
	/// </summary>
	public class CryKeyExchangePKCS : CryKeyExchange
	{
		public CryKeyExchangePKCS(CryRSA aRSA) : base(aRSA)
		{
		}

		public override byte[] EncodeKey(byte[] vbKey)
		{
			int nBytes = m_aRSA.ModulusBytes;
			if (vbKey.Length + 11 > nBytes)
				throw new ArgumentException();
			byte[] vb = new byte[nBytes];
			byte[] vbPad = new byte[nBytes - vbKey.Length - 3];
			new RNGCryptoServiceProvider().GetNonZeroBytes(vbPad);
			vb[1] = 0x02;
			Buffer.BlockCopy(vbPad, 0, vb, 2, vbPad.Length);
			Buffer.BlockCopy(vbKey, 0, vb, nBytes - vbKey.Length, vbKey.Length);
			return vb;
		}

		public override byte[] DecodeKey(byte[] vbEncodedKey)
		{
			// the leading 00 may be missing
			int n = vbEncodedKey.Length > 0 && vbEncodedKey[0] == 0 ? 1 : 0;
			int nPad = n + 1;
			if (vbEncodedKey.Length <= nPad || vbEncodedKey[n] != 0x02)
				throw new CryptographicException("CryKeyExchangePKCS: bad block type");
			while (nPad < vbEncodedKey.Length && vbEncodedKey[nPad] != 0)
				nPad++;
			if (nPad == vbEncodedKey.Length || nPad - n - 1 < 8)
				throw new CryptographicException("CryKeyExchangePKCS: bad padding");
			byte[] vb = new byte[vbEncodedKey.Length - nPad - 1];
			Buffer.BlockCopy(vbEncodedKey, nPad + 1, vb, 0, vb.Length);
			return vb;
		}
	}
}
