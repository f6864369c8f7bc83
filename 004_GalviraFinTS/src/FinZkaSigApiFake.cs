/*
 * Drives a smart card's signature application through APDUs sent via CardExpress: reading the
 * card's EF.ID, verifying and changing the cardholder password, reading and writing notepad
 * records, reading public keys, certificates and key usage counters, and running internal
 * authentication and deciphering. ZkaInitSignatureApplication must succeed first; it stores the
 * card and EF.ID, and the password, notepad and key-reading methods throw
 * InvalidOperationException before that and after ZkaFiniSignatureApplication. Notepad access
 * selects the notepad application and then reselects the signature application, so later key and
 * crypto commands run with the signature application selected. Private helpers build SELECT
 * commands, read length-prefixed binary objects and map password status words to
 * FinAuthenticateResult.
 */
using System;
using Galvira.SmartCard;


namespace Galvira.FinTS
{
#region Class FinZkaSigApiFake

	/// <summary>
	/// Summary description for FinZkaSigApiFake.
	/// </summary>
	public class FinZkaSigApiFake
	{
		#region File and Directory IDs

		/// <summary>
		/// FID values are two-byte file identifiers passed to _SelectFile; AID strings are hex
		/// application identifiers passed to _SelectApplication.
		/// </summary>
		const int FID_EF_ID						= 0x0003;
		const int FID_EF_PWDD					= 0x0015;

		const string AID_DF_SIG					= "D27600006601";
		 
		const int FID_EF_PK_CH_DS			= 0x0e04;
		const int FID_EF_PK_CH_AUT		= 0x0e02;
		const int FID_EF_PK_CH_KE			= 0x0e03;
		const int FID_EF_C_X509_CH_DS	= 0xc000;
		const int FID_EF_C_X509_CH_AUT= 0xc500;
		const int FID_EF_C_X509_CH_KE	= 0xc200;
		const int FID_EF_KEYD					= 0x0013;
		const int FID_EF_SSD					= 0x1f00;

		const string AID_DF_NOTEPAD		= "D2760000254E500100";
		const int FID_EF_NOTEPAD			= 0xa611;

		#endregion // File and Directory IDs

		#region Initialization and Finalization

		private CardExpress m_aCard;
		/// <summary>
		/// Holds the EF.ID record read during initialisation; null before a successful init and
		/// after fini.
		/// </summary>
		private byte[] m_vbEFID;

		public byte[] EFID
		{
			get { return m_vbEFID; }
		}

		public bool ZkaInitSignatureApplication(CardExpress aCard)
		{
			if (aCard == null)
				throw new ArgumentNullException("aCard", "ZkaInitSignatureApplication");
			// The instance serves one card at a time; a second init without
			// ZkaFiniSignatureApplication throws.
			if (m_aCard != null)
				throw new InvalidOperationException("ZkaInitSignatureApplication");

			// fetch and save EF.ID

			if (!_SelectFile(aCard, FID_EF_ID))
				return false;

			// READ RECORD of record 1 from the EF.ID just selected; an error status makes init
			// return false.
			CardCommandAPDU aCmd = new CardCommandAPDU(0x00, 0xb2, 0x01, 0x04, 0);
			CardResponseAPDU aRsp = aCard.SendCommand(aCmd);
			if (aRsp.IsError)
				return false;

			byte[] vbEFID = aRsp.GetData();

			// select SPA application

			if (!_SelectApplication(aCard, AID_DF_SIG))
				return false;

			// Card and EF.ID are stored only after both selections and the read succeed, so a
			// failed init leaves the object uninitialised and it can be retried.
			m_aCard = aCard;
			m_vbEFID = vbEFID;

			return true;
		}

		public void ZkaFiniSignatureApplication()
		{
			if (m_aCard == null)
				throw new InvalidOperationException("ZkaSigFiniSignatureApplication");

			m_aCard = null;
			m_vbEFID = null;
		}

		#endregion // Initialization and Finalization

		#region Csa Password Management

		public FinAuthenticateResult ZkaVerifyCsaPassword(string sCsaPassword)
		{
			if (sCsaPassword == null)
				throw new ArgumentNullException("sCsaPassword", "ZkaVerifyCsaPassword");
			if (m_aCard == null)
				throw new InvalidOperationException("ZkaVerifyCsaPassword");

			// Lengths 4 to 8 pass; 4 or 5 characters return MustChangePassphrase without
			// contacting the card, and 6 to 8 go to the card. For example "123" gives
			// BadPassphrase and "1234" gives MustChangePassphrase.
			if (sCsaPassword.Length < 4 || sCsaPassword.Length > 8)
				return FinAuthenticateResult.BadPassphrase;

			if (sCsaPassword.Length < 6)
				return FinAuthenticateResult.MustChangePassphrase;			// old bank pw.

			// _SelectSE1 throws FinSecurityException on failure, so VERIFY is never sent in that
			// case.
			_SelectSE1(m_aCard);

			// The password travels as its ASCII bytes; the card's status word is turned into the
			// result by _CheckSW.
			CardCommandAPDU aCmd = new CardCommandAPDU(0x00, 0x20, 0x00, 0x03);
			aCmd.SetData(System.Text.Encoding.ASCII.GetBytes(sCsaPassword));
			CardResponseAPDU aRsp = m_aCard.SendCommand(aCmd);

			return _CheckSW(aRsp.SW, "VERIFY");
		}

		public FinAuthenticateResult ZkaChangeCsaPassword(string sOldCsaPassword, string sNewCsaPassword)
		{
			if (sOldCsaPassword == null)
				throw new ArgumentNullException("sOldCsaPassword", "ZkaChangeCsaPassword");
			if (sNewCsaPassword == null)
				throw new ArgumentNullException("sNewCsaPassword", "ZkaChangeCsaPassword");
			if (m_aCard == null)
				throw new InvalidOperationException("ZkaChangeCsaPassword");

			// The old password may be 4 to 8 characters, so a 4- or 5-character one refused by
			// ZkaVerifyCsaPassword can still be replaced; the new one must be 6 to 8.
			if (sOldCsaPassword.Length < 4 || sOldCsaPassword.Length > 8 ||
				sNewCsaPassword.Length < 6 || sNewCsaPassword.Length > 8)
				return FinAuthenticateResult.BadPassphrase;

			_SelectSE1(m_aCard);

			CardCommandAPDU aCmd = new CardCommandAPDU(0x00, 0x24, 0x00, 0x03);
			aCmd.SetData(System.Text.Encoding.ASCII.GetBytes(sOldCsaPassword));
			// The data field is the old password followed directly by the new one, e.g. "1234" and
			// "567890" give ten bytes.
			aCmd.AppendData(System.Text.Encoding.ASCII.GetBytes(sNewCsaPassword));
			CardResponseAPDU aRsp = m_aCard.SendCommand(aCmd);

			return _CheckSW(aRsp.SW, "CHANGE RERERENCE DATA");
		}

		#endregion Csa Password Management

		#region Notepad Access

		public byte[] ZkaReadNotepad(int nRecNo)
		{
			// Record numbers are limited to 1 to 255 because they are cast into a single command
			// byte.
			if (nRecNo < 1 || nRecNo > 255)
				throw new ArgumentOutOfRangeException("ZkaReadNotepad");
			if (m_aCard == null)
				throw new InvalidOperationException("ZkaReadNotepad");

			// If the notepad application cannot be selected, null is returned without any read
			// being sent.
			if (!_SelectApplication(m_aCard, AID_DF_NOTEPAD))
				return null;

			CardCommandAPDU aCmd = new CardCommandAPDU(0x00, 0xb2, (byte)nRecNo, 0xd4, 0);
			CardResponseAPDU aRsp = m_aCard.SendCommand(aCmd);

			// Status 0x6a83 is let through here and handled below; any other error throws before
			// the signature application is reselected.
			if (aRsp.IsError && aRsp.SW != 0x6a83)
				throw new FinSecurityException(FinSecurityExceptionCode.SmartCardFailure, "READ RECORD");

			// The signature application is reselected before the result is looked at, and a failed
			// reselect throws even if the read itself worked.
			if (!_SelectApplication(m_aCard, AID_DF_SIG))
				throw new FinSecurityException(FinSecurityExceptionCode.SmartCardFailure, "SELECT");

			if (aRsp.SW == 0x6a83)			// empty record
				return null;

			return aRsp.GetData();
		}

		public void ZkaWriteNotepad(int nRecNo, byte[] vbRecData)
		{
			if (nRecNo < 1 || nRecNo > 255)
				throw new ArgumentOutOfRangeException("ZkaWriteNotepad");
			if (m_aCard == null)
				throw new InvalidOperationException("ZkaWriteNotepad");

			if (!_SelectApplication(m_aCard, AID_DF_NOTEPAD))
				return;

			CardCommandAPDU aCmd = new CardCommandAPDU(0x00, 0xdc, (byte)nRecNo, 0xd4, vbRecData);
			CardResponseAPDU aRsp = m_aCard.SendCommand(aCmd);
			// Any error from the write throws before the signature application is reselected.
			if (aRsp.IsError)
				throw new FinSecurityException(FinSecurityExceptionCode.SmartCardFailure, "UPDATE RECORD");

			if (!_SelectApplication(m_aCard, AID_DF_SIG))
				throw new FinSecurityException(FinSecurityExceptionCode.SmartCardFailure, "SELECT");
		}

		#endregion // Notepad Access

		#region Key/Cert Management

		public byte[] ZkaReadPublicKey(FinSecureKeyType nKeyType)
		{
			if (m_aCard == null)
				throw new InvalidOperationException("ZkaReadPublicKey");

			// validate params:

			int nFileId;
			// Maps each user key type to its public-key file; any other key type throws
			// ArgumentException.
			switch (nKeyType)
			{
				case FinSecureKeyType.UserSignatureKey:
					nFileId = FID_EF_PK_CH_DS;
					break;
				case FinSecureKeyType.UserAuthenticationKey:
					nFileId = FID_EF_PK_CH_AUT;
					break;
				case FinSecureKeyType.UserCipheringKey:
					nFileId = FID_EF_PK_CH_KE;
					break;
				default:
					throw new ArgumentException("ZkaReadPublicKey", "nKeyType");
			}

			// select and read file:

			if (!_SelectFile(m_aCard, nFileId))
				return null;

			// The public-key file is read as two consecutive length-prefixed objects, whereas
			// certificates below are read as one.
			return _ReadBinaryFile(m_aCard, 2);
		}

		public byte[] ZkaReadCertificate(FinSecureKeyType nKeyType)
		{
			if (m_aCard == null)
				throw new InvalidOperationException("ZkaReadCertificate");

			// validate params:

			int nFileId;
			switch (nKeyType)
			{
				case FinSecureKeyType.UserCipheringKey:
					nFileId = FID_EF_C_X509_CH_KE;
					break;
				case FinSecureKeyType.UserAuthenticationKey:
					nFileId = FID_EF_C_X509_CH_AUT;
					break;
				case FinSecureKeyType.UserSignatureKey:
					nFileId = FID_EF_C_X509_CH_DS;
					break;
				default:
					throw new ArgumentException("ZkaReadCertificate", "nKeyType");
			}

			if (!_SelectFile(m_aCard, nFileId))
				return null;

			return _ReadBinaryFile(m_aCard, 1);
		}

		public int ZkaReadKeyUsageCounter(FinSecureKeyType nKeyType)
		{
			if (m_aCard == null)
				throw new InvalidOperationException("ZkaReadKeyUsageCounter");

			// validate params:

			int nRecId;
			switch (nKeyType)
			{
				case FinSecureKeyType.UserSignatureKey:
					nRecId = 1;
					break;
				case FinSecureKeyType.UserAuthenticationKey:
					nRecId = 2;
					break;
				case FinSecureKeyType.UserCipheringKey:
					nRecId = 3;
					break;
				default:
					throw new ArgumentException("ZkaReadKeyUsageCounter", "nKeyType");
			}

			// select and read record:

			if (!_SelectFile(m_aCard, FID_EF_KEYD))
				throw new FinSecurityException(FinSecurityExceptionCode.SmartCardFailure, "SELECT FILE EF_KEYD");

			// Signature, authentication and ciphering keys use records 1, 2 and 3 of EF_KEYD.
			CardResponseAPDU aRsp = m_aCard.ReadRecord((byte)nRecId, 0);
			if (aRsp.IsError)
				throw new FinSecurityException(FinSecurityExceptionCode.SmartCardFailure, "READ RECORD EF_KEYD");

			byte[] vbData = aRsp.GetData();
			CardDataObjectList aDol = new CardDataObjectList();
			aDol.Parse(vbData);

			// The counter is taken from data object 0x91, which must be exactly two bytes, read
			// big-endian: bytes 0x01, 0x2C give 300.
			CardDataObject aCdoRecStruct = aDol.Find(0x91, false);
			if (aCdoRecStruct == null || aCdoRecStruct.Length != 2)
				throw new FinSecurityException(FinSecurityExceptionCode.SmartCardFailure, "EF_KEYD");

			byte[] vbRecStruct = aCdoRecStruct.Value;
			return (vbRecStruct[0] << 8) | vbRecStruct[1];
		}

		#endregion // Key/Cert Management

		#region Crypto Functions

		public byte[] ZkaCsAuthentication(byte[] vbAuthInput)
		{
			// Sets up the security environment with fixed data bytes and then sends INTERNAL
			// AUTHENTICATE with the caller's input; each failing step throws with that step's
			// name.
			CardCommandAPDU aCmd1 = new CardCommandAPDU(0x00, 0x22, 0x41, 0xA4,
					new byte[] { 0x84, 0x01, 0x82, 0x80, 0x01, 0x05 });
			CardResponseAPDU aRsp1 = m_aCard.SendCommand(aCmd1);
			if (aRsp1.IsError)
				throw new FinSecurityException(FinSecurityExceptionCode.SmartCardFailure, "MSE INTERNAL AUTHENTICATE");

			// The trailing 0x00 requests the card's response data, which is returned unchanged.
			aCmd1 = new CardCommandAPDU(0x00, 0x88, 0x00, 0x00, vbAuthInput, 0x00);
			aRsp1 = m_aCard.SendCommand(aCmd1);
			if (aRsp1.IsError)
				throw new FinSecurityException(FinSecurityExceptionCode.SmartCardFailure, "INTERNAL AUTHENTICATE");

			return aRsp1.GetData();
		}

		public byte[] ZkaDecrypt(byte[] vbCrypt)
		{
			// MSE SET DECIPHER:

			CardCommandAPDU aCmd1 = new CardCommandAPDU(0x00, 0x22, 0x41, 0xB8, new byte[]{ 0x84, 0x01, 0x83, 0x80, 0x01, 0x1A });
			CardResponseAPDU aRsp1 = m_aCard.SendCommand(aCmd1);
			if (aRsp1.IsError)
				throw new FinSecurityException(FinSecurityExceptionCode.SmartCardFailure, "MSE DECIPHER");

			// PSO DECIPHER:

			aCmd1 = new CardCommandAPDU(0x00, 0x2A, 0x80, 0x86, new byte[]{ 0x81 }, 0x00);
			aCmd1.AppendData(vbCrypt);

			aRsp1 = m_aCard.SendCommand(aCmd1);
			if (aRsp1.IsError)
				throw new FinSecurityException(FinSecurityExceptionCode.SmartCardFailure, "DECIPHER");

			return aRsp1.GetData();
		}

		#endregion // Crypto Functions

		#region Private API

		private static bool _SelectFile(CardExpress aCard, int nFileID)
		{
			byte[] vbFileID = new byte[2];
			// Splits the ID big-endian into two bytes, e.g. 0x0e04 becomes 0x0e, 0x04; any higher
			// bits are dropped.
			vbFileID[0] = (byte)(nFileID >> 8 & 0xFF);
			vbFileID[1] = (byte)(nFileID & 0xFF);

			CardCommandAPDU aCmd = new CardCommandAPDU(0x00, 0xa4, 0x02, 0x0c, vbFileID);
			CardResponseAPDU aRsp = aCard.SendCommand(aCmd);

			// Failure is reported as false rather than thrown, leaving the decision to the caller.
			return aRsp.IsSuccessful;
		}

		private static bool _SelectApplication(CardExpress aCard, string sHexAppID)
		{
			// Converts the hex AID string into bytes before sending SELECT with them.
			byte[] vbAppID = CardHex.ToByteArray(sHexAppID);

			CardCommandAPDU aCmd = new CardCommandAPDU(0x00, 0xa4, 0x04, 0x0c, vbAppID);
			CardResponseAPDU aRsp = aCard.SendCommand(aCmd);

			return aRsp.IsSuccessful;
		}

		private static void _SelectSE1(CardExpress aCard)
		{
			CardCommandAPDU aCmd = new CardCommandAPDU(0x00, 0x22, 0xF3, 0x01);
			CardResponseAPDU aRsp = aCard.SendCommand(aCmd);
			// Unlike the select helpers, a failed MSE throws instead of returning false.
			if (!aRsp.IsSuccessful)
				throw new FinSecurityException(FinSecurityExceptionCode.SmartCardFailure, "MSE");
		}

		/// <summary>
		/// Reads nObjectCount consecutive objects from offset 0 of the selected file. Each starts
		/// with a four-byte header whose second byte must be 0x82 and whose last two bytes give the
		/// value length big-endian. Headers and values are both appended, so the result holds
		/// complete objects. Example: a header ending 01 0A means 266 value bytes, read as 255 then
		/// 11, and the next object starts at offset 4 + 266 = 270.
		/// </summary>
		private static byte[] _ReadBinaryFile(CardExpress aCard, int nObjectCount)
		{
			FinByteBuffer buf = new FinByteBuffer();

			int nOffset = 0;
			while (nObjectCount-- > 0)
			{
				// read object tag and length:

				CardResponseAPDU aRsp = aCard.ReadBinary(nOffset, 4);
				if (aRsp.IsError)
					throw new FinSecurityException(FinSecurityExceptionCode.SmartCardFailure, "READ BINARY");

				byte[] vbObjData = aRsp.GetData();
				// A short header or a second byte other than 0x82 returns null, discarding
				// anything read so far.
				if (vbObjData.Length < 4 || vbObjData[1] != 0x82)
					return null;
					
				buf.AppendByteArray(vbObjData);
				nOffset += 4;

				int nObjLen = (vbObjData[2] << 8) + (vbObjData[3] << 0);

				// read object value:

				while (nObjLen > 0)
				{
					// Chunks are capped at 255 bytes so the length fits the byte cast in the
					// ReadBinary call.
					int nRead = Math.Min(0x100 - 1, nObjLen);
					aRsp = aCard.ReadBinary(nOffset, (byte)nRead);
					if (aRsp.IsError)
						throw new FinSecurityException(FinSecurityExceptionCode.SmartCardFailure, "READ BINARY");

					buf.AppendByteArray(aRsp.GetData());
					nOffset += nRead;
					nObjLen -= nRead;
				}
			}

			return buf.ToArray();
		}

		/// <summary>
		/// Maps the password-retry and blocked status words to their results and 0x9000 to Success;
		/// any other status word throws FinSecurityException naming the command.
		/// </summary>
		private static FinAuthenticateResult _CheckSW(int nSW, string sCmd)
		{
			switch (nSW)
			{
				case 0x63C0:	// passphrase wrong and no tries left
					return FinAuthenticateResult.WrongPassphraseNoTriesLeft;
				case 0x63C1:	// passphrase wrong and one try left
					return FinAuthenticateResult.WrongPassphraseOneTryLeft;
				case 0x63C2:	// passphrase wrong and two tries left
					return FinAuthenticateResult.WrongPassphraseTwoTriesLeft;
				case 0x63C3:	// passphrase wrong and three tries left
					return FinAuthenticateResult.WrongPassphraseThreeTriesLeft;
				case 0x6983:	// passphrase blocked
					return FinAuthenticateResult.MediaBlocked;
			}

			if (nSW == 0x9000)
				return FinAuthenticateResult.Success;

			throw new FinSecurityException(FinSecurityExceptionCode.SmartCardFailure, sCmd);
		}

		#endregion // Private API
	}

#endregion // Class FinZkaSigApiFake
}
