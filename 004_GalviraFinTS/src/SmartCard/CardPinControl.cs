using System;
using System.Text;

namespace Galvira.SmartCard
{
	/// <summary>
	/// Describes a PIN command: a template APDU whose data are the filler bytes, the encoding
	/// and where the PIN (and for a change the new PIN) goes in the data.
	/// </summary>
	public class CardPinControl
	{
		private CardCommandAPDU m_aTemplate;
		private CardPinEncoding m_nEncoding;
		private int m_nPinOffset;
		private int m_nNewPinOffset;
		private int m_nMinLength;
		private int m_nMaxLength;
		private bool m_fMustConfirm;

		/// <summary>
		/// A PIN control for VERIFY; changing a PIN needs the constructor with a new-PIN offset.
		/// </summary>
		public CardPinControl(CardCommandAPDU aTemplate, CardPinEncoding nEncoding, int nPinOffset) : this(aTemplate, nEncoding, nPinOffset, -1)
		{
		}

		public CardPinControl(CardCommandAPDU aTemplate, CardPinEncoding nEncoding, int nPinOffset, int nNewPinOffset)
		{
			if (aTemplate == null)
			{
				throw new ArgumentNullException("aTemplate");
			}
			m_aTemplate = aTemplate;
			m_nEncoding = nEncoding;
			m_nPinOffset = nPinOffset;
			m_nNewPinOffset = nNewPinOffset;
			// 12 digits is the longest PIN of a format 2 PIN block.
			m_nMaxLength = 12;
		}

		public int MinLength
		{
			get { return m_nMinLength; }
			set { m_nMinLength = value; }
		}

		public int MaxLength
		{
			get { return m_nMaxLength; }
			set { m_nMaxLength = value; }
		}

		/// <summary>
		/// Gets or sets whether a PIN pad must ask for the new PIN twice.
		/// </summary>
		public bool MustConfirm
		{
			get { return m_fMustConfirm; }
			set { m_fMustConfirm = value; }
		}

		/// <summary>
		/// Builds the command to send: a copy of the template with the PIN (and the new PIN, if
		/// given) written in; the template itself is not changed.
		/// </summary>
		internal CardCommandAPDU CreateCommand(string sPin, string sNewPin)
		{
			CardCommandAPDU aCommand = m_aTemplate.CloneWithDataCopy();

			_Encode(aCommand.Data, m_nPinOffset, sPin);
			if (sNewPin != null)
			{
				if (m_nNewPinOffset < 0)
				{
					throw new InvalidOperationException();
				}
				_Encode(aCommand.Data, m_nNewPinOffset, sNewPin);
			}
			return aCommand;
		}

		private void _Encode(byte[] vbData, int nOffset, string sPin)
		{
			if (sPin == null)
			{
				throw new ArgumentNullException("sPin");
			}
			if (sPin.Length < m_nMinLength || sPin.Length > m_nMaxLength)
			{
				throw new ArgumentException("PIN length", "sPin");
			}

			if (m_nEncoding == CardPinEncoding.GnuG2)
			{
				byte[] vbPin = Encoding.ASCII.GetBytes(sPin);

				Buffer.BlockCopy(vbPin, 0, vbData, nOffset, vbPin.Length);
				return;
			}

			if (m_nEncoding == CardPinEncoding.Fpin2)
			{
				vbData[nOffset++] = (byte)(0x20 | sPin.Length);
			}
			for (int nPos = 0; nPos < sPin.Length; nPos++)
			{
				int nDigit = sPin[nPos] - '0';

				if (nDigit < 0 || nDigit > 9)
				{
					throw new ArgumentException("PIN digit", "sPin");
				}

				int nIndex = nOffset + nPos / 2;

				if ((nPos & 1) == 0)
				{
					vbData[nIndex] = (byte)((nDigit << 4) | (vbData[nIndex] & 0x0F));
				}
				else
				{
					vbData[nIndex] = (byte)((vbData[nIndex] & 0xF0) | nDigit);
				}
			}
		}
	}
}
