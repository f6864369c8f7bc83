using System;

namespace Galvira.Crypto
{
	////////////////////////////////////////////////////////////////////////

	public enum CryHashPadType
	{
		/// <summary>
		/// A partial last block is filled up with zeros; nothing is added to whole blocks.
		/// </summary>
		ZeroPadding,
	}

	////////////////////////////////////////////////////////////////////////

	/// <summary>
	/// MDC-2 over DES (ISO/IEC 10118-2), 16-byte digest.
	/// </summary>
	public class CryMDC2
	{
		// private member variables
		private byte[] m_vbA = new byte[8];
		private byte[] m_vbB = new byte[8];
		private byte[] m_vbBlock = new byte[8];
		private int m_nCount;

		////////////////

		public CryMDC2()
		{
			Initialize();
		}

		public void Initialize()
		{
			for (int i = 0; i < 8; i++)
			{
				m_vbA[i] = 0x52;
				m_vbB[i] = 0x25;
			}
			m_nCount = 0;
		}

		public void HashCore(byte[] vbData)
		{
			for (int i = 0; i < vbData.Length; i++)
			{
				m_vbBlock[m_nCount++] = vbData[i];
				if (m_nCount == 8)
				{
					_Compress();
					m_nCount = 0;
				}
			}
		}

		public byte[] HashFinal(CryHashPadType nPadType)
		{
			if (nPadType != CryHashPadType.ZeroPadding)
				throw new ArgumentException();
			if (m_nCount > 0)
			{
				for (int i = m_nCount; i < 8; i++)
					m_vbBlock[i] = 0;
				_Compress();
			}
			byte[] vbHash = new byte[16];
			Buffer.BlockCopy(m_vbA, 0, vbHash, 0, 8);
			Buffer.BlockCopy(m_vbB, 0, vbHash, 8, 8);
			Initialize();
			return vbHash;
		}

		private void _Compress()
		{
			// The second and third bit of each key are forced to 10 and 01 (no weak DES keys).
			m_vbA[0] = (byte)((m_vbA[0] & 0x9F) | 0x40);
			m_vbB[0] = (byte)((m_vbB[0] & 0x9F) | 0x20);

			ulong nX = CryTrippleDES._Load(m_vbBlock, 0);
			ulong nL = CryTrippleDES._Des(nX, CryTrippleDES._KeySchedule(m_vbA, 0), false) ^ nX;
			ulong nR = CryTrippleDES._Des(nX, CryTrippleDES._KeySchedule(m_vbB, 0), false) ^ nX;

			// swap the right halves
			CryTrippleDES._Store((nL & 0xFFFFFFFF00000000UL) | (nR & 0xFFFFFFFFUL), m_vbA, 0);
			CryTrippleDES._Store((nR & 0xFFFFFFFF00000000UL) | (nL & 0xFFFFFFFFUL), m_vbB, 0);
		}
	}
}
