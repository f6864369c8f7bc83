using System;
using System.IO;

using Galvira.SmartCard.PcSc;

namespace Galvira.SmartCard
{
	/// <summary>
	/// A connection to the card in one reader, with the ISO/IEC 7816-4 commands the security
	/// media use. The commands return the card's response; they do not throw on an error
	/// status. A failed transmission gives a response without status (SW 0000, an error).
	/// </summary>
	public class CardExpress : IDisposable
	{
		private SCardResourceManager m_aResourceManager;
		private IntPtr m_hCard;
		private int m_nProtocol;
		private bool m_fConnected;

		public CardExpress(SCardResourceManager aResourceManager)
		{
			if (aResourceManager == null)
			{
				throw new ArgumentNullException("aResourceManager");
			}
			m_aResourceManager = aResourceManager;
		}

		/// <summary>
		/// Connects to the card in the reader.
		/// </summary>
		/// <returns>False if there is no card or it cannot be used.</returns>
		public bool Connect(string sReaderName, SCardAccessMode nAccessMode, SCardProtocolIdentifiers nProtocols)
		{
			if (m_fConnected)
			{
				throw new InvalidOperationException();
			}
			m_fConnected = m_aResourceManager.Connect(sReaderName, nAccessMode, nProtocols, out m_hCard, out m_nProtocol);
			return m_fConnected;
		}

		public void Disconnect(SCardDisposition nDisposition)
		{
			if (m_fConnected)
			{
				m_fConnected = false;
				m_aResourceManager.Disconnect(m_hCard, nDisposition);
			}
		}

		/// <summary>
		/// Leaves the card connected as it is, if Disconnect was not called.
		/// </summary>
		public void Dispose()
		{
			this.Disconnect(SCardDisposition.SCARD_LEAVE_CARD);
		}

		/// <summary>
		/// Sends the command as it is.
		/// </summary>
		public CardResponseAPDU SendCommand(CardCommandAPDU aCommand)
		{
			return _Transmit(aCommand.GetBytes());
		}

		/// <summary>
		/// Sends the command and completes the answer: after 6Cxx the command is sent again with
		/// Le = xx, and while the card answers 61xx the remaining data are fetched with GET
		/// RESPONSE and joined.
		/// </summary>
		public CardResponseAPDU SendCommandEx(CardCommandAPDU aCommand)
		{
			CardResponseAPDU aResponse = this.SendCommand(aCommand);

			if (aResponse.SW1 == 0x6C && aCommand.HasLe)
			{
				aResponse = _Transmit(aCommand.GetBytes(aResponse.SW & 0xFF));
			}

			if (aResponse.SW1 != 0x61)
			{
				return aResponse;
			}

			MemoryStream aData = new MemoryStream();

			do
			{
				aData.Write(aResponse.GetData(), 0, aResponse.Lr);
				aResponse = this.SendCommand(new CardCommandAPDU(0x00, 0xC0, 0x00, 0x00, aResponse.SW & 0xFF));
			}
			while (aResponse.SW1 == 0x61);

			aData.Write(aResponse.GetData(), 0, aResponse.Lr);
			aData.WriteByte((byte)(aResponse.SW >> 8));
			aData.WriteByte((byte)aResponse.SW);
			return new CardResponseAPDU(aData.ToArray(), (int)aData.Length);
		}

		/// <summary>
		/// SELECT of an elementary file under the current DF by its file identifier.
		/// </summary>
		public CardResponseAPDU SelectFile(int nFileID)
		{
			byte[] vbFileID = new byte[] { (byte)(nFileID >> 8), (byte)nFileID };

			return this.SendCommandEx(new CardCommandAPDU(0x00, 0xA4, 0x02, 0x0C, vbFileID));
		}

		/// <summary>
		/// SELECT of an application by its AID.
		/// </summary>
		public CardResponseAPDU SelectApplication(byte[] vbAID)
		{
			return this.SendCommandEx(new CardCommandAPDU(0x00, 0xA4, 0x04, 0x0C, vbAID));
		}

		/// <summary>
		/// READ BINARY from the current EF; Le 0 reads up to 256 bytes.
		/// </summary>
		public CardResponseAPDU ReadBinary(int nOffset, byte nLe)
		{
			return this.SendCommandEx(new CardCommandAPDU(0x00, 0xB0, (byte)(nOffset >> 8), (byte)nOffset, nLe));
		}

		/// <summary>
		/// READ BINARY from the EF with the short file identifier (1 to 30); the offset must be
		/// below 256.
		/// </summary>
		public CardResponseAPDU ReadBinary(int nShortFileID, int nOffset, int nLe)
		{
			return this.SendCommandEx(new CardCommandAPDU(0x00, 0xB0, (byte)(0x80 | nShortFileID), (byte)nOffset, nLe));
		}

		/// <summary>
		/// UPDATE BINARY of the current EF.
		/// </summary>
		public CardResponseAPDU UpdateBinary(int nOffset, byte[] vbData)
		{
			return this.SendCommandEx(new CardCommandAPDU(0x00, 0xD6, (byte)(nOffset >> 8), (byte)nOffset, vbData));
		}

		/// <summary>
		/// READ RECORD of the current EF by record number; Le 0 reads the whole record.
		/// </summary>
		public CardResponseAPDU ReadRecord(byte nRecNo, byte nLe)
		{
			return this.SendCommandEx(new CardCommandAPDU(0x00, 0xB2, nRecNo, 0x04, nLe));
		}

		/// <summary>
		/// UPDATE RECORD of the current EF by record number.
		/// </summary>
		public CardResponseAPDU UpdateRecord(byte nRecNo, byte[] vbData)
		{
			return this.SendCommandEx(new CardCommandAPDU(0x00, 0xDC, nRecNo, 0x04, vbData));
		}

		/// <summary>
		/// Sends the PIN control's command with the PIN written in.
		/// </summary>
		public CardResponseAPDU VerifyPin(CardPinControl aPinControl, string sPin)
		{
			return this.SendCommandEx(aPinControl.CreateCommand(sPin, null));
		}

		/// <summary>
		/// Sends the PIN control's command with the old and the new PIN written in.
		/// </summary>
		public CardResponseAPDU ChangePin(CardPinControl aPinControl, string sOldPin, string sNewPin)
		{
			if (sNewPin == null)
			{
				throw new ArgumentNullException("sNewPin");
			}
			return this.SendCommandEx(aPinControl.CreateCommand(sOldPin, sNewPin));
		}

		private CardResponseAPDU _Transmit(byte[] vbCommand)
		{
			if (!m_fConnected)
			{
				throw new InvalidOperationException();
			}

			// Room for the longest response plus SW1 SW2; an extended command (00 after the
			// header, then more bytes) may get up to 65536 bytes.
			bool fExtended = vbCommand.Length > 5 && vbCommand[4] == 0;
			byte[] vbResponse = new byte[(fExtended ? 65536 : 256) + 2];
			int nLength = m_aResourceManager.Transmit(m_hCard, m_nProtocol, vbCommand, vbResponse);

			return new CardResponseAPDU(vbResponse, nLength);
		}
	}
}
