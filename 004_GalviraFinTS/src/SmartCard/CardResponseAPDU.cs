using System;

namespace Galvira.SmartCard
{
	/// <summary>
	/// A response APDU (ISO/IEC 7816-4): response data followed by the status bytes SW1 SW2.
	/// </summary>
	public class CardResponseAPDU
	{
		private byte[] m_vbData;
		private int m_nSW;

		/// <summary>
		/// Splits a received response; fewer than two bytes give status 0000, which counts as an
		/// error.
		/// </summary>
		/// <param name="vbResponse">The bytes received from the card.</param>
		/// <param name="nLength">The number of bytes received.</param>
		internal CardResponseAPDU(byte[] vbResponse, int nLength)
		{
			if (vbResponse == null || nLength < 2)
			{
				m_vbData = new byte[0];
				return;
			}
			m_vbData = new byte[nLength - 2];
			Buffer.BlockCopy(vbResponse, 0, m_vbData, 0, nLength - 2);
			m_nSW = (vbResponse[nLength - 2] << 8) | vbResponse[nLength - 1];
		}

		/// <summary>
		/// Gets the status word, e.g. 0x9000.
		/// </summary>
		public int SW
		{
			get { return m_nSW; }
		}

		/// <summary>
		/// Gets the first status byte.
		/// </summary>
		public int SW1
		{
			get { return m_nSW >> 8; }
		}

		/// <summary>
		/// Gets the length of the response data.
		/// </summary>
		public int Lr
		{
			get { return m_vbData.Length; }
		}

		/// <summary>
		/// Gets whether the card answered 9000.
		/// </summary>
		public bool IsSuccessful
		{
			get { return m_nSW == 0x9000; }
		}

		/// <summary>
		/// Gets whether the status is neither normal processing (9000, 61xx) nor a warning
		/// (62xx, 63xx).
		/// </summary>
		public bool IsError
		{
			get
			{
				int nSW1 = this.SW1;

				return m_nSW != 0x9000 && nSW1 != 0x61 && nSW1 != 0x62 && nSW1 != 0x63;
			}
		}

		/// <summary>
		/// Gets the response data (without the status bytes); never null.
		/// </summary>
		public byte[] GetData()
		{
			return m_vbData;
		}
	}
}
