// Stands in for a card reader holding a DDV HBCI chip card, which these machines lack. With Debian's
// pcscd and vsmartcard-vpcd the reader is real PC/SC ("Virtual PCD 00 00"); this program is the card in
// it: it connects to the vpcd driver (127.0.0.1:35963; messages with a two-byte big-endian length,
// a one-byte message being 0 power off, 1 power on, 2 reset or 4 get ATR) and answers, as the
// application of a DDV card (type 1), the commands of the contact import: SELECT of the application,
// READ RECORD of EF_ID, EF_BNK and EF_SEQ, VERIFY of the PIN (BCD block, three tries) and the key
// versions (B0 EE). Everything else is refused. The PIN, the card's ID and its bank records come from
// a text file (DdvCard.txt beside the program, or the path given).
//
//   mono DdvCard.exe [card file]      (pcscd must be running; the card reconnects when vpcd restarts)
using System;
using System.Collections;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace DdvCard
{
	public class DdvCard
	{
		private static readonly byte[] g_vbAid = { 0xD2, 0x76, 0x00, 0x00, 0x25, 0x48, 0x42, 0x02, 0x00 };
		private static readonly byte[] g_vbAtr = { 0x3B, 0x80, 0x80, 0x01, 0x01 };

		private byte[] m_vbPinBlock = { 0x25, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };
		private byte[] m_vbID;
		private ArrayList m_vBanks = new ArrayList();
		private byte[] m_vbSeq = { 0x00, 0x01 };
		private int m_nTries = 3;
		private bool m_fSelected;
		private bool m_fVerified;

		public static void Main(string[] vsArgs)
		{
			DdvCard aCard = new DdvCard(vsArgs.Length > 0 ? vsArgs[0]
				: Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DdvCard.txt"));

			for (;;)
			{
				try
				{
					using (TcpClient aClient = new TcpClient("127.0.0.1", 35963))
					{
						Console.WriteLine("DdvCard inserted");
						aCard._Serve(aClient.GetStream());
					}
				}
				catch (IOException) {}
				catch (SocketException) {}
				Thread.Sleep(200);
			}
		}

		public DdvCard(string sFile)
		{
			Encoding aEncoding = Encoding.GetEncoding(1252);

			foreach (string sLine in File.ReadAllLines(sFile))
			{
				int nEq = sLine.IndexOf('=');

				if (sLine.StartsWith("#") || nEq < 0)
					continue;
				string sValue = sLine.Substring(nEq + 1).Trim();

				switch (sLine.Substring(0, nEq).Trim())
				{
					case "PIN":
						for (int i = 0; i < sValue.Length; i++)
						{
							int nByte = 1 + i / 2;
							int nDigit = sValue[i] - '0';

							m_vbPinBlock[nByte] = (byte)(i % 2 == 0 ? (nDigit << 4) | 0x0F : (m_vbPinBlock[nByte] & 0xF0) | nDigit);
						}
						break;

					case "ID":
						m_vbID = _FromHex(sValue);
						break;

					case "BANK":
						string[] vsField = sValue.Split(';');
						byte[] vbRecord = new byte[88];

						_Put(vbRecord, 0, 20, vsField[0], aEncoding);
						Buffer.BlockCopy(_FromHex(vsField[1]), 0, vbRecord, 20, 4);
						vbRecord[24] = byte.Parse(vsField[2]);
						_Put(vbRecord, 25, 28, vsField[3], aEncoding);
						_Put(vbRecord, 53, 2, vsField[4], aEncoding);
						_Put(vbRecord, 55, 3, vsField[5], aEncoding);
						_Put(vbRecord, 58, 30, vsField[6], aEncoding);
						m_vBanks.Add(vbRecord);
						break;
				}
			}
			while (m_vBanks.Count < 5)
			{
				m_vBanks.Add(new byte[88]);
			}
		}

		private void _Serve(Stream aStream)
		{
			byte[] vbHeader = new byte[2];

			while (_ReadFully(aStream, vbHeader))
			{
				byte[] vbMessage = new byte[(vbHeader[0] << 8) | vbHeader[1]];
				byte[] vbAnswer = null;

				if (!_ReadFully(aStream, vbMessage))
					break;
				if (vbMessage.Length == 1)
				{
					// Power off, power on and reset end the session; vpcd also asks for the ATR to
					// see whether the card is still there.
					if (vbMessage[0] == 4)
						vbAnswer = g_vbAtr;
					else
						m_fSelected = m_fVerified = false;
				}
				else
				{
					vbAnswer = this.Answer(vbMessage);
				}
				if (vbAnswer != null)
				{
					aStream.Write(new byte[] { (byte)(vbAnswer.Length >> 8), (byte)vbAnswer.Length }, 0, 2);
					aStream.Write(vbAnswer, 0, vbAnswer.Length);
				}
			}
		}

		/// <summary>
		/// The response (data and SW1 SW2) to a short command APDU.
		/// </summary>
		public byte[] Answer(byte[] vbCommand)
		{
			int nCla = vbCommand[0], nIns = vbCommand[1], nP1 = vbCommand[2], nP2 = vbCommand[3];
			byte[] vbData = new byte[vbCommand.Length > 5 ? vbCommand[4] : 0];

			Buffer.BlockCopy(vbCommand, 5, vbData, 0, vbData.Length);

			if (nCla == 0x00 && nIns == 0xA4 && nP1 == 0x04)
			{
				m_fSelected = _Equal(vbData, g_vbAid);
				m_fVerified = false;
				return _SW(m_fSelected ? 0x9000 : 0x6A82);
			}
			if (!m_fSelected)
				return _SW(0x6A82);

			if (nCla == 0x00 && nIns == 0x20 && nP1 == 0x00 && nP2 == 0x81)
			{
				if (m_nTries == 0)
					return _SW(0x6983);
				m_fVerified = _Equal(vbData, m_vbPinBlock);
				m_nTries = m_fVerified ? 3 : m_nTries - 1;
				return _SW(m_fVerified ? 0x9000 : 0x63C0 | m_nTries);
			}
			if (nCla == 0x00 && nIns == 0xB2 && (nP2 & 7) == 4)
			{
				int nSfi = nP2 >> 3;

				if (nSfi == 0x19 && nP1 == 1)
					return _SW(m_vbID, 0x9000);
				if (nSfi != 0x1A && nSfi != 0x1C)
					return _SW(0x6A82);
				if (!m_fVerified)
					return _SW(0x6982);
				if (nSfi == 0x1C && nP1 == 1)
					return _SW(m_vbSeq, 0x9000);
				if (nSfi == 0x1A && nP1 >= 1 && nP1 <= m_vBanks.Count)
					return _SW((byte[])m_vBanks[nP1 - 1], 0x9000);
				return _SW(0x6A83);
			}
			if (nCla == 0xB0 && nIns == 0xEE && nP1 == 0x80 && (nP2 == 2 || nP2 == 3))
			{
				// Version of the signature key (2) or of the ciphering key (3).
				return m_fVerified ? _SW(new byte[] { 1 }, 0x9000) : _SW(0x6982);
			}
			return _SW(0x6D00);
		}

		private static byte[] _SW(int nSW)
		{
			return _SW(new byte[0], nSW);
		}

		private static byte[] _SW(byte[] vbData, int nSW)
		{
			byte[] vbResponse = new byte[vbData.Length + 2];

			Buffer.BlockCopy(vbData, 0, vbResponse, 0, vbData.Length);
			vbResponse[vbData.Length] = (byte)(nSW >> 8);
			vbResponse[vbData.Length + 1] = (byte)nSW;
			return vbResponse;
		}

		private static bool _Equal(byte[] vbA, byte[] vbB)
		{
			if (vbA.Length != vbB.Length)
				return false;
			for (int i = 0; i < vbA.Length; i++)
			{
				if (vbA[i] != vbB[i])
					return false;
			}
			return true;
		}

		private static void _Put(byte[] vbRecord, int nOffset, int nLength, string sValue, Encoding aEncoding)
		{
			byte[] vbValue = aEncoding.GetBytes(sValue);

			for (int i = 0; i < nLength; i++)
			{
				vbRecord[nOffset + i] = i < vbValue.Length ? vbValue[i] : (byte)' ';
			}
		}

		private static byte[] _FromHex(string sHex)
		{
			byte[] vbResult = new byte[sHex.Length / 2];

			for (int i = 0; i < vbResult.Length; i++)
			{
				vbResult[i] = Convert.ToByte(sHex.Substring(2 * i, 2), 16);
			}
			return vbResult;
		}

		private static bool _ReadFully(Stream aStream, byte[] vbBuffer)
		{
			int nRead = 0;

			while (nRead < vbBuffer.Length)
			{
				int n = aStream.Read(vbBuffer, nRead, vbBuffer.Length - nRead);

				if (n <= 0)
					return false;
				nRead += n;
			}
			return true;
		}
	}
}
