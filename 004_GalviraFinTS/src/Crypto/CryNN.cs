using System;
using System.Numerics;

namespace Galvira.Crypto
{
	////////////////////////////////////////////////////////////////////////

	/// <summary>
	/// Unsigned big integer; byte arrays are big-endian.
	/// </summary>
	public class CryNN
	{
		public static readonly CryNN NNONE = new CryNN(BigInteger.One);
		public static readonly CryNN NNFERMAT4 = new CryNN(new BigInteger(65537));

		// private member variables
		private BigInteger m_aValue;

		////////////////

		internal CryNN(BigInteger aValue)
		{
			if (aValue.Sign < 0)
				throw new ArgumentOutOfRangeException();
			m_aValue = aValue;
		}

		internal BigInteger Value
		{
			get { return m_aValue; }
		}

		/// <summary>
		/// Number of significant bytes (0 for zero).
		/// </summary>
		public int Bytes
		{
			get { return ToBytes().Length; }
		}

		////////////////

		public static CryNN Decode(byte[] vbData)
		{
			return Decode(vbData, 0, vbData.Length);
		}

		public static CryNN Decode(byte[] vbData, int nOffset, int nLength)
		{
			if (vbData == null)
				throw new ArgumentNullException();
			if (nOffset < 0 || nLength < 0 || nOffset + nLength > vbData.Length)
				throw new ArgumentOutOfRangeException();
			// little-endian with a zero sign byte on top
			byte[] vb = new byte[nLength + 1];
			for (int i = 0; i < nLength; i++)
				vb[i] = vbData[nOffset + nLength - 1 - i];
			return new CryNN(new BigInteger(vb));
		}

		public static CryNN Sub(CryNN a, CryNN b)
		{
			return new CryNN(a.m_aValue - b.m_aValue);
		}

		public static CryNN Mult(CryNN a, CryNN b)
		{
			return new CryNN(a.m_aValue * b.m_aValue);
		}

		/// <summary>
		/// Returns x with a*x = 1 (mod m).
		/// </summary>
		public static CryNN ModInv(CryNN a, CryNN m)
		{
			BigInteger r0 = m.m_aValue, r1 = a.m_aValue % m.m_aValue;
			BigInteger t0 = BigInteger.Zero, t1 = BigInteger.One;
			while (!r1.IsZero)
			{
				BigInteger q = r0 / r1;
				BigInteger r = r0 - q * r1; r0 = r1; r1 = r;
				BigInteger t = t0 - q * t1; t0 = t1; t1 = t;
			}
			if (!r0.IsOne)
				throw new ArgumentException("CryNN.ModInv: no inverse");
			if (t0.Sign < 0)
				t0 += m.m_aValue;
			return new CryNN(t0);
		}

		/// <summary>
		/// Minimal big-endian bytes (empty for zero).
		/// </summary>
		public byte[] ToBytes()
		{
			byte[] vb = m_aValue.ToByteArray();
			int n = vb.Length;
			while (n > 0 && vb[n - 1] == 0)
				n--;
			byte[] vbResult = new byte[n];
			for (int i = 0; i < n; i++)
				vbResult[i] = vb[n - 1 - i];
			return vbResult;
		}

		/// <summary>
		/// Writes exactly nLength bytes, zero-padded on the left.
		/// </summary>
		public void Encode(byte[] vbBuffer, int nOffset, int nLength)
		{
			byte[] vb = ToBytes();
			if (vb.Length > nLength)
				throw new ArgumentException("CryNN.Encode: number too long");
			Array.Clear(vbBuffer, nOffset, nLength - vb.Length);
			Buffer.BlockCopy(vb, 0, vbBuffer, nOffset + nLength - vb.Length, vb.Length);
		}
	}
}
