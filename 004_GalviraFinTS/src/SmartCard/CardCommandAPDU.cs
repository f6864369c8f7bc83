using System;

namespace Galvira.SmartCard
{
	/// <summary>
	/// A command APDU (ISO/IEC 7816-4): header CLA INS P1 P2, optional command data and an
	/// optional Le field.
	/// </summary>
	/// <remarks>
	/// The data array given to a constructor or to SetData is kept by reference, not copied:
	/// changing its bytes changes what the next send of this object transmits. AppendData
	/// builds a new array of its own.
	/// </remarks>
	public class CardCommandAPDU
	{
		private byte m_nCla;
		private byte m_nIns;
		private byte m_nP1;
		private byte m_nP2;
		private byte[] m_vbData;
		private int m_nDataOffset;
		private int m_nDataLength;
		/// <summary>
		/// Expected response length; -1 means no Le field, 0 an Le field of 00 (the maximum).
		/// </summary>
		private int m_nLe;

		/// <summary>
		/// Case 1: header only.
		/// </summary>
		public CardCommandAPDU(byte nCla, byte nIns, byte nP1, byte nP2)
		{
			m_nCla = nCla;
			m_nIns = nIns;
			m_nP1 = nP1;
			m_nP2 = nP2;
			m_nLe = -1;
		}

		/// <summary>
		/// Case 2: header and Le.
		/// </summary>
		public CardCommandAPDU(byte nCla, byte nIns, byte nP1, byte nP2, int nLe) : this(nCla, nIns, nP1, nP2)
		{
			if (nLe < 0)
			{
				throw new ArgumentOutOfRangeException("nLe");
			}
			m_nLe = nLe;
		}

		/// <summary>
		/// Case 3: header and command data.
		/// </summary>
		public CardCommandAPDU(byte nCla, byte nIns, byte nP1, byte nP2, byte[] vbData) : this(nCla, nIns, nP1, nP2)
		{
			this.SetData(vbData);
		}

		/// <summary>
		/// Case 4: header, command data and Le.
		/// </summary>
		public CardCommandAPDU(byte nCla, byte nIns, byte nP1, byte nP2, byte[] vbData, int nLe) : this(nCla, nIns, nP1, nP2, nLe)
		{
			this.SetData(vbData);
		}

		/// <summary>
		/// Replaces the command data by the whole array (kept by reference).
		/// </summary>
		public void SetData(byte[] vbData)
		{
			this.SetData(vbData, 0, vbData == null ? 0 : vbData.Length);
		}

		/// <summary>
		/// Replaces the command data by a part of the array (kept by reference).
		/// </summary>
		public void SetData(byte[] vbData, int nOffset, int nLength)
		{
			if (vbData == null)
			{
				nOffset = nLength = 0;
			}
			else if (nOffset < 0 || nLength < 0 || nOffset + nLength > vbData.Length)
			{
				throw new ArgumentOutOfRangeException();
			}
			m_vbData = vbData;
			m_nDataOffset = nOffset;
			m_nDataLength = nLength;
		}

		/// <summary>
		/// Appends the whole array to the command data.
		/// </summary>
		public void AppendData(byte[] vbData)
		{
			this.AppendData(vbData, 0, vbData.Length);
		}

		/// <summary>
		/// Appends a part of the array to the command data.
		/// </summary>
		public void AppendData(byte[] vbData, int nOffset, int nLength)
		{
			if (nOffset < 0 || nLength < 0 || nOffset + nLength > vbData.Length)
			{
				throw new ArgumentOutOfRangeException();
			}
			byte[] vbNew = new byte[m_nDataLength + nLength];

			if (m_nDataLength > 0)
			{
				Buffer.BlockCopy(m_vbData, m_nDataOffset, vbNew, 0, m_nDataLength);
			}
			Buffer.BlockCopy(vbData, nOffset, vbNew, m_nDataLength, nLength);
			m_vbData = vbNew;
			m_nDataOffset = 0;
			m_nDataLength = vbNew.Length;
		}

		/// <summary>
		/// Encodes the command for transmission: short form, or extended form when the data
		/// exceed 255 bytes or Le exceeds 256.
		/// </summary>
		/// <returns>The APDU bytes.</returns>
		public byte[] GetBytes()
		{
			return this.GetBytes(m_nLe);
		}

		internal byte[] GetBytes(int nLe)
		{
			bool fExtended = m_nDataLength > 255 || nLe > 256;
			int nFieldSize = fExtended ? 2 : 1;
			int nLength = 4;

			if (m_nDataLength > 0)
			{
				nLength += (fExtended ? 3 : 1) + m_nDataLength;
			}
			if (nLe >= 0)
			{
				// The extended Le has three bytes (00 hi lo) only when no Lc field precedes it.
				nLength += (fExtended && m_nDataLength == 0) ? 3 : nFieldSize;
			}

			byte[] vbAPDU = new byte[nLength];
			int nPos = 4;

			vbAPDU[0] = m_nCla;
			vbAPDU[1] = m_nIns;
			vbAPDU[2] = m_nP1;
			vbAPDU[3] = m_nP2;

			if (fExtended)
			{
				// The leading 00 of the extended form.
				nPos++;
			}
			if (m_nDataLength > 0)
			{
				if (fExtended)
				{
					vbAPDU[nPos++] = (byte)(m_nDataLength >> 8);
				}
				vbAPDU[nPos++] = (byte)m_nDataLength;
				Buffer.BlockCopy(m_vbData, m_nDataOffset, vbAPDU, nPos, m_nDataLength);
				nPos += m_nDataLength;
			}
			if (nLe >= 0)
			{
				// Le 256 (short) and 65536 (extended) are both encoded as zeros.
				if (fExtended)
				{
					vbAPDU[nPos++] = (byte)(nLe >> 8);
				}
				vbAPDU[nPos++] = (byte)nLe;
			}
			return vbAPDU;
		}

		/// <summary>
		/// A copy of the command data with the same header and Le, for PIN blocks.
		/// </summary>
		internal CardCommandAPDU CloneWithDataCopy()
		{
			CardCommandAPDU aCopy = new CardCommandAPDU(m_nCla, m_nIns, m_nP1, m_nP2);
			byte[] vbData = new byte[m_nDataLength];

			if (m_nDataLength > 0)
			{
				Buffer.BlockCopy(m_vbData, m_nDataOffset, vbData, 0, m_nDataLength);
			}
			aCopy.SetData(vbData);
			aCopy.m_nLe = m_nLe;
			return aCopy;
		}

		internal byte[] Data
		{
			get { return m_vbData; }
		}

		internal bool HasLe
		{
			get { return m_nLe >= 0; }
		}
	}
}
