/*
 * Implements a banking smart card as a security medium: it selects the card application, handles
 * the user PIN and a second PIN_EG, and maps contacts and RSA keys onto card files. Contacts are
 * records in EF_BNK, cached per record; key state, number and version are 8-byte entries in
 * EF_KEY_LOG found by _FindOffsetInKeyLog; public key material sits in 121-byte IPF slots found by
 * _FindOffsetInIPF. _GetKID turns a contact index and key type into the KID that links these
 * stores. OnVerifyPinOK must run before any IPF lookup, since it sets the key count and contact
 * capacity, and most write paths first pass _EnsurePINEG. OnReleaseCard drops all per-card state.
 */
using System;
using System.Text;

using Galvira.SmartCard;

namespace Galvira.FinTS
{
	/// <summary>
	/// Security media implementation for GDM banking smart cards.
	/// </summary>
	public class FinSecurityMediaGDM : FinSecurityMediaSmartCard
	{
		// ctor

		public FinSecurityMediaGDM()
		{
			// Capacity starts at the maximum until OnVerifyPinOK derives the real value from the
			// IPF key count.
			m_nContactCapacity = MAXCONTACTCAPACITY;
			// One cache slot per EF_BNK record, indexed by record number minus one.
			m_vvbBnkCache = new byte[MAXCONTACTCAPACITY][];
		}

		// FinSecurityMediaSmartCard protected hooks

		protected override int OnGetContactCapacity() => m_nContactCapacity;

		protected override FinSecurityMediaCaps OnGetCapabilities() => FinSecurityMediaCaps.CanStoreContact
																	 | FinSecurityMediaCaps.CanStoreBankKeys
																	 | FinSecurityMediaCaps.CanGenerateUserKeys
																	 | FinSecurityMediaCaps.CanUpdateUserKeys
																	 | FinSecurityMediaCaps.CanVerifyEncrypt
																	 ;

		/// <summary>
		/// Eight matches the 8-byte, space-padded PIN fields built in the verify and change APDUs
		/// below.
		/// </summary>
		protected override int OnGetPassphraseMaxLength() => 8;

		protected override FinSecurityMediaPassphraseFlags OnGetPassphraseFlags() => FinSecurityMediaPassphraseFlags.CanChange;

		protected override byte[] OnSelectCard(CardExpress aCard)
		{
			byte[] vbCardVersion = null;

			CardResponseAPDU						aResponse;
			// The data read here, before the application is selected, is what this method returns
			// as the card version.
			aResponse = aCard.ReadBinary(1, 0, 0);
			if (aResponse.IsError)
			{
				// Null is returned if either the read or the application selection reports an
				// error.
				return null;
			}
			vbCardVersion = aResponse.GetData();

			// Open the application and get the version:
			aResponse = aCard.SelectApplication(CardHex.ToByteArray("D27600007448420110"));
			if (aResponse.IsError)
			{
				return null;
			}
			// _GetSpkVersion yields 0 when the card rejects its query or returns fewer than 3
			// bytes.
			m_nSpkVersion = _GetSpkVersion(aCard);

			return vbCardVersion;
		}

		protected override void OnReleaseCard()
		{
			// Resets everything tied to the released card, so the next card re-reads EF_BNK
			// records, the KD_ID header, the IPF KID map and key count, and verifies PIN_EG again.
			m_nContactCapacity = MAXCONTACTCAPACITY;
			Array.Clear(m_vvbBnkCache, 0, m_vvbBnkCache.Length);
			m_vbKdId = null;
			m_vIPFMap = null;
			m_nKeyCount = 0;
			m_fPinEG = false;
		}

		protected override FinAuthenticateResult OnVerifyPin(string sPin) => VerifyPin(_GetPinControl(), sPin);

		protected override FinAuthenticateResult OnInitPin(string sPin)
		{
			// Card serial, then 3x 0x20, then the new PIN padded to 8 bytes with 0x20.

			string					sSPK_serial = SecurityMediaID.Substring(12, 10);
			byte[]					bInit_PIN_EG = Encoding.GetEncoding(1252).GetBytes(sPin);
			byte[]					bSpaces = new byte[] { 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20 };
			CardCommandAPDU			aCommand;
			CardResponseAPDU		aResponse;

			// The 16-byte payload is 5 serial bytes (10 hex digits of SecurityMediaID from
			// position 12), 3 spaces, then the PIN in code page 1252 padded with spaces to 8
			// bytes; for PIN "1234" that is 4 PIN bytes plus 4 spaces.
			aCommand = new CardCommandAPDU(0x00, 0x24, 0, 0x90);
			aCommand.AppendData(CardHex.ToByteArray(sSPK_serial));
			aCommand.AppendData(bSpaces, 0, 3);
			aCommand.AppendData(bInit_PIN_EG);
			aCommand.AppendData(bSpaces, 0, 8 - bInit_PIN_EG.Length);
			aResponse = SendCommand(aCommand);

			if (!aResponse.IsSuccessful)
			{
				return FinAuthenticateResult.InitPassphraseFailed;
			}
			return FinAuthenticateResult.Success;
		}

		protected override FinAuthenticateResult OnChangePin(string sOldPin, string sNewPin)
		{
			// Template of spaces sized for two 8-byte PIN fields; ChangePin fills them using the
			// GnuG2 encoding set up below.
			byte[]					bData = new byte[] { 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20,
																  0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20 };

			CardCommandAPDU				aCommand = new CardCommandAPDU(0x00, 0x24, 0, 0x90, bData);
			CardPinControl				aPinControl = new CardPinControl(aCommand, CardPinEncoding.GnuG2, 0x00, 8);
			
			aPinControl.MinLength = 0;
			aPinControl.MaxLength = 8;

			return ChangePin(aPinControl, sOldPin, sNewPin);
		}

		protected override void OnVerifyPinOK()
		{
			// This is where we read some required data after verifying the PIN:

			// The IPF holds the number of keys.
			SelectFile(FID_IPF);
			// The first IPF byte is the number of key slots.
			m_nKeyCount = ReadByte(0);
			// Each contact owns four keys (user and bank, authentication and ciphering), plus two
			// temporary keys overall; e.g. 22 keys gives (22 - 2) / 4 = 5 contacts.
			m_nContactCapacity = (m_nKeyCount - 2) / 4;
		}

		protected override void OnReadContact(FinContact aContact, int nContactIndex)
		{
			byte[]				vbBnk;
			// Record numbers are 1-based, so contact index 0 reads record 1.
			vbBnk = _ReadBnk((byte)(nContactIndex + 1));
			if (IsBlank(vbBnk))
			{
				// A blank record leaves the contact unchanged.
				return;
			}

			string				sTmp;
			sTmp = ExtractField(vbBnk, BNK_COUNTRYCODE_OFFSET, BNK_COUNTRYCODE_LENGTH);
			if (sTmp != null)
			{
				// Each field is assigned on its own, so a value the contact rejects skips only
				// that field.
				try { aContact.CountryCode = sTmp; } catch {}
			}
			sTmp = ExtractField(vbBnk, BNK_BANKCODE_OFFSET, BNK_BANKCODE_LENGTH);
			if (sTmp != null)
			{
				try { aContact.BankCode = sTmp; } catch {}
			}
			sTmp = ExtractField(vbBnk, BNK_USERID_OFFSET, BNK_USERID_LENGTH);
			if (sTmp != null)
			{
				try { aContact.UserID = sTmp; } catch {}
			}
			sTmp = ExtractField(vbBnk, BNK_COMMADDRESS_OFFSET, BNK_COMMADDRESS_LENGTH);
			if (sTmp != null)
			{
				try { aContact.SetCommService(FinCommService.TcpIp, sTmp, null); } catch {}
			}

			// Only records at least 124 bytes long carry the bank-assigned user ID field.
			if (vbBnk.Length >= BNK_CUSTSYSID_OFFSET)
			{
				// read bank-assigned user ID:
				string			sBankUserID = ExtractField(vbBnk, BNK_BANKUSERID_OFFSET, BNK_BANKUSERID_LENGTH);
				aContact["BankUserID"] = sBankUserID;
			}

			// Retrieve default Customer ID:

			aContact["DefaultCustID"] = _ReadCustID(nContactIndex);
		}

		protected override void OnWriteContact(FinContact aContact, int nContactIndex)
		{
			// Without PIN_EG the write is skipped silently rather than throwing.
			if (!_EnsurePINEG())
			{
				return;
			}

			byte[]				vbBnk;
			// The existing record is read first so bytes not set below, such as the customer
			// system ID area, are written back unchanged.
			vbBnk = _ReadBnk((byte)(nContactIndex + 1));

			InsertField(vbBnk, BNK_COUNTRYCODE_OFFSET, BNK_COUNTRYCODE_LENGTH, aContact.CountryCode);
			InsertField(vbBnk, BNK_BANKCODE_OFFSET, BNK_BANKCODE_LENGTH, aContact.BankCode);
			InsertField(vbBnk, BNK_USERID_OFFSET, BNK_USERID_LENGTH, aContact.UserID);
			// Stored as an ASCII digit, e.g. enum value 2 becomes '2' (0x32).
			vbBnk[BNK_COMMSERVICE_OFFSET] = (byte)((int)'0' + (int)aContact.CommService);
			InsertField(vbBnk, BNK_COMMADDRESS_OFFSET, BNK_COMMADDRESS_LENGTH, aContact.CommAddress);
			InsertField(vbBnk, BNK_COMMSUFFIX_OFFSET, BNK_COMMSUFFIX_LENGTH, aContact.CommAddressSuffix);

			string				sBankUserID = aContact["BankUserID"];
			if (sBankUserID != null && vbBnk.Length >= BNK_CUSTSYSID_OFFSET)
			{
				InsertField(vbBnk, BNK_BANKUSERID_OFFSET, BNK_BANKUSERID_LENGTH, sBankUserID);
			}

			_WriteBnk((byte)(nContactIndex + 1), vbBnk);
		}

		protected override void OnEraseContact(int nContactIndex)
		{
			if (!_EnsurePINEG())
			{
				return;
			}

			// The record is overwritten with 0xFF in every byte.
			byte[]				vbBnk = _ReadBnk((byte)(nContactIndex + 1));
			for (int i=0; i < vbBnk.Length; i++)
			{
				vbBnk[i] = 0xFF;
			}
			_WriteBnk((byte)(nContactIndex + 1), vbBnk);

			// Also nuke the other keys:
			_SetKeyStatus(_GetKID(nContactIndex, FinSecureKeyType.BankAuthenticationKey), 
				(byte)GdmKeyState.Null);
			// Bank keys become Null, while the contact's user keys are reset to New rather than
			// Null.
			_SetKeyStatus(_GetKID(nContactIndex, FinSecureKeyType.BankCipheringKey), 
				(byte)GdmKeyState.Null);
			_SetKeyStatus(_GetKID(nContactIndex, FinSecureKeyType.UserAuthenticationKey), 
				(byte)GdmKeyState.New);
			_SetKeyStatus(_GetKID(nContactIndex, FinSecureKeyType.UserCipheringKey), 
				(byte)GdmKeyState.New);
		}

		protected override FinSecureKey OnReadKey(FinContact aContact, FinSecureKeyType nKeyType, int nKeyNumber, int nKeyVersion)
		{
			return _ReadPublicKey(aContact, nKeyType);
		}

		protected override void OnWriteKey(FinContact aContact, FinSecureKey aKey)
		{
			if (!_EnsurePINEG())
			{
				throw new NotSupportedException();
			}

			_WritePublicKey(aContact, aKey);
		}

		protected override FinSecureKey OnGenerateKey(FinContact aContact, FinSecureKeyType nKeyType, int nKeyLength, int nKeyNumber, int nKeyVersion)
		{
			// Only 96-byte (768-bit) keys are generated; the IPF layout below reserves 96 bytes
			// for the modulus.
			if (nKeyLength != 96)
			{
				throw new NotSupportedException();
			}
			if (!_EnsurePINEG())
			{
				throw new NotSupportedException();
			}

			int					nContactIndex = GetContactIndex(aContact);
			byte				bKeyID = _GetKID(nContactIndex, nKeyType);

			// For extra safety, set the key status for auth. and ciphering
			// keys to null (inactive) before generating new keys...
			if (nKeyType == FinSecureKeyType.UserAuthenticationKey
			 || nKeyType == FinSecureKeyType.UserCipheringKey)
			{
				_SetKeyStatus((byte)bKeyID, (byte)GdmKeyState.Null);
			}

			// Generate a RSA key pair.
			byte[]					bParams = new byte[2] { 0x03, 0x00 };
			// The key-pair generation command targets the KID in P2 and asks for nKeyLength
			// response bytes.
			CardCommandAPDU			aCommand = new CardCommandAPDU(0x00, 0x46, 0x00, bKeyID, bParams, nKeyLength);
			CardResponseAPDU		aResponse = SendCommand(aCommand);
			// Invalidate IPF cache:
			m_vIPFMap = null;
			// Build the FinSecureKey from the key material returned:
			FinSecureKey			aResultKey = new FinSecureKey(aResponse.GetData(), null, nKeyLength);
			aResultKey.KeyType = nKeyType;
			aResultKey.KeyID = bKeyID;
			aResultKey.KeyState = FinSecureKeyState.New;
			aResultKey.KeyVersion = nKeyVersion;
			aResultKey.KeyNumber = nKeyNumber;
			// send the info about the contact along:
			aResultKey.CountryCode = aContact.CountryCode;
			aResultKey.BankCode = aContact.BankCode;
			aResultKey.UserID = aContact.UserID;
			// operation mode depends on the key usage:
			switch (nKeyType)
			{
				case FinSecureKeyType.UserCipheringKey:
				case FinSecureKeyType.BankCipheringKey:
				case FinSecureKeyType.TempCipheringKey:
					aResultKey.OperationMode = FinOperationMode.ZeroPad; 
					break;
				default:
					aResultKey.OperationMode = FinOperationMode.ISO9796_1;
					break;
			}
			
			// get contemporary sequence number:
			_UpdateSeqInKey(aResultKey);
			// Records the new key in EF_KEY_LOG with state New and the given number and version.
			_UpdateKeyLog(aResultKey);
			return aResultKey;
		}

		protected override void OnEraseKey(FinContact aContact, FinSecureKey aKey)
		{
			if (!_EnsurePINEG())
			{
				throw new NotSupportedException();
			}
			_SetKeyStatus((byte)aKey.KeyID, (byte)GdmKeyState.Null);
		}

		protected override void OnUpdateKeyState(FinContact aContact, FinSecureKey aKey)
		{
			if (!_EnsurePINEG())
			{
				throw new NotSupportedException();
			}

			// States other than Null, New, Passive and Active are written as 0x00.
			byte					bGdmState = _GetKeyStatus(aKey.KeyState);
			_SetKeyStatus((byte)aKey.KeyID, bGdmState);
		}

		protected override byte[] OnSignHash(FinContact aContact, FinSecureKey aKey, byte[] vbHash)
		{
			// The key must be selected before the signing commands address it.
			_SelectKID((byte)aKey.KeyID);

			// Pass the message:
			CardCommandAPDU			aCommand;
			// 42 is decimal, the same instruction byte as the 0x2A below; this first step passes
			// the hash to the card.
			aCommand = new CardCommandAPDU(0x00, 42, 0x90, 0x81, vbHash);
			SendCommand(aCommand);

			// Retrieve the signature:
			aCommand = new CardCommandAPDU(0x00, 0x2A, 0x9E, 0x9A, 0x00);
			// The second step fetches the signature, retried up to 10 times.
			CardResponseAPDU		aResponse = _SendCommandWithRetries(aCommand, 10);

			// Refreshes the key's SignatureID from EF_SEQ after signing.
			_UpdateSeqInKey(aKey);
			return aResponse.GetData();
		}

		protected override byte[] OnDecrypt(FinContact aContact, FinSecureKey aKey, byte[] vbCrypt)
		{
			_SelectKID((byte)aKey.KeyID);

			// Decrypt the session key encrypted with the bank's key:
			CardCommandAPDU			aCommand;
			aCommand = new CardCommandAPDU(0x00, 0x2A, 0x80, 0x86, 0x00);
			// A single zero byte precedes the ciphertext in the command data.
			aCommand.AppendData(new byte[1]);
			aCommand.AppendData(vbCrypt);
			CardResponseAPDU		aResponse = _SendCommandWithRetries(aCommand, 10);

			return aResponse.GetData();
		}

		private CardPinControl _GetPinControl()
		{
			CardCommandAPDU				aCommand = null;
			CardPinControl				aPinControl = null;
			byte[]						bBlankData = new byte[] { 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20 };

			// The verify command's 8 spaces are the template that CardPinControl fills with the
			// PIN.
			aCommand = new CardCommandAPDU(0x00, 0x20, 0, 0x90, bBlankData);

			aPinControl = new CardPinControl(aCommand, CardPinEncoding.GnuG2, 0);
			aPinControl.MinLength = 0;
			aPinControl.MaxLength = 8;
			return aPinControl;
		}

		private byte[]	_ReadBnk(byte nRecNo)
		{
			// On a cache miss the record is read once from EF_BNK and kept until OnReleaseCard.
			byte[]			vbBnk = m_vvbBnkCache[nRecNo - 1];
			if (vbBnk == null)
			{
				SelectFile(FID_EF_BNK);
				vbBnk = ReadRecord(nRecNo, 0);
				m_vvbBnkCache[nRecNo - 1] = vbBnk;
			}
			return vbBnk;
		}

		private void	_WriteBnk(byte nRecNo, byte[] vbBnk)
		{
			// The cache is updated before the card write, so it holds the new record even if
			// UpdateRecord throws.
			m_vvbBnkCache[nRecNo - 1] = vbBnk;

			SelectFile(FID_EF_BNK);
			UpdateRecord(nRecNo, vbBnk);
		}

		private string	_ReadCustID(int nContactIndex)
		{
			CardResponseAPDU	aResponse;

			// Read the header bytes with the ID counts per contact:
			if (m_vbKdId == null)
			{
				aResponse = Card.SelectFile(FID_EF_KD_ID);
				if (aResponse.IsError)
				{
					return null;
				}
				try
				{
					// The header is byte 0 plus one byte per contact, each contact's low nibble
					// counting its 30-byte IDs.
					m_vbKdId = ReadBinary(0, 1 + m_nContactCapacity);
				}
				catch
				{
					return null;
				}
			}
			if (m_vbKdId.Length < nContactIndex + 2)
			{
				return null;
			}
			// A contact with a zero ID count has no default customer ID.
			if ((m_vbKdId[nContactIndex+1] & 0x0F) == 0)
			{
				return null;
			}

			// Add up field counts from groups before the current contact with IDs:
			int				num = 0;
			// Sums the ID counts of all earlier contacts to find how many 30-byte IDs precede this
			// contact's first.
			while (nContactIndex > 0)
			{
				nContactIndex--;
				num += m_vbKdId[nContactIndex+1] & 0x0F;
			}

			// Skip the header and find the start offset:
			int				nOffset = 1 + (m_vbKdId[0]>>4) + num * 30;

			try
			{
				SelectFile(FID_EF_KD_ID);

				// Finally return the first ID.
				byte[]			vbID = ReadBinary(nOffset, 30);
				return ExtractField(vbID, 0, 30);
			}
			catch {}

			return null;
		}

		private FinSecureKey _ReadPublicKey(FinContact aContact, FinSecureKeyType nKeyType)
		{
			int				nContactIndex = GetContactIndex(aContact);
			byte			nKID = _GetKID(nContactIndex, nKeyType);

			// Find the current key state in the KeyLog.
			SelectFile(FID_EF_KEY_LOG);
			int				nLogOffset = _FindOffsetInKeyLog(nKID);
			// An 8-byte log entry: state byte, type byte, then 3-byte key number at 2 and 3-byte
			// key version at 5.
			byte[]			vbLog = ReadBinary((ushort)nLogOffset, 8);
			int				nKeyNumber = ExtractInteger(vbLog, 2, 3);
			int				nKeyVersion = ExtractInteger(vbLog, 5, 3);
			FinSecureKeyState	nState;
			switch (vbLog[0])
			{
				case (byte)GdmKeyState.Null:
					nState = FinSecureKeyState.Null;
					break;
				case (byte)GdmKeyState.New:
				case (byte)GdmKeyState.Sent:
				case (byte)GdmKeyState.Locked:
					// Sent and Locked card states are reported as New.
					nState = FinSecureKeyState.New;
					break;
				case (byte)GdmKeyState.Active:
					nState = FinSecureKeyState.Active;
					break;
				default:
					nState = FinSecureKeyState.Passive;
					break;
			}
			if (nState == FinSecureKeyState.Null)
			{
				// A Null key has no usable material, so callers receive null.
				return null;
			}

			// Find key material in IPF. The IPF may have moved around positions...
			SelectFile(FID_IPF);
			int				nIPFOffset = _FindOffsetInIPF(nKID);
			// Reads the 120 data bytes after the slot's leading KID byte.
			byte[]			vbIPF = ReadBinary((ushort)(nIPFOffset + 1), 120);

			// Byte 13 holds the modulus length and the modulus starts at byte 19, matching the
			// layout _WritePublicKey builds.
			byte			nKeyOctets = vbIPF[13];
			byte[]			vbKeyMaterial = new byte[nKeyOctets];
			Buffer.BlockCopy(vbIPF, 19, vbKeyMaterial, 0, nKeyOctets);

			// Byte order for the key modulus:
			if ((vbIPF[5] & 0x08) != 0)
			{
				Array.Reverse(vbKeyMaterial, 0, vbKeyMaterial.Length);
			}

			// Build and return the public FinSecureKey we have obtained.
			FinSecureKey			aResultKey = new FinSecureKey(vbKeyMaterial, null, 96);
			aResultKey.KeyType = nKeyType;
			aResultKey.KeyID = nKID;
			aResultKey.KeyState = nState;
			aResultKey.KeyVersion = nKeyVersion;
			aResultKey.KeyNumber = nKeyNumber;
			aResultKey.CountryCode = aContact.CountryCode;
			aResultKey.BankCode = aContact.BankCode;
			if (nKeyType == FinSecureKeyType.BankAuthenticationKey
			 || nKeyType == FinSecureKeyType.BankCipheringKey)
			{
				// Bank keys carry the bank-assigned user ID; user keys carry the contact's own ID
				// plus the current sequence number.
				aResultKey.UserID = _GetBankUserID(aContact);
			}
			else
			{
				aResultKey.UserID = aContact.UserID;
				_UpdateSeqInKey(aResultKey);
			}
			// operation mode depends on the key usage:
			switch (nKeyType)
			{
				case FinSecureKeyType.UserCipheringKey:
				case FinSecureKeyType.BankCipheringKey:
				case FinSecureKeyType.TempCipheringKey:
					aResultKey.OperationMode = FinOperationMode.ZeroPad; 
					break;
				default:
					aResultKey.OperationMode = FinOperationMode.ISO9796_1;
					break;
			}
			
			return aResultKey;
		}

		private void	_WritePublicKey(FinContact aContact, FinSecureKey aKey)
		{
			int				nContactIndex = GetContactIndex(aContact);
			byte			nKID = _GetKID(nContactIndex, aKey.KeyType);
			aKey.KeyID = nKID;

			byte[]			vbModulus = aKey.GetPublicModulus();
			byte[]			vbExponent = aKey.GetPublicExponent();
			int				nMLen = vbModulus.Length;
			int				nELen = vbExponent.Length;
			// The modulus must fit the 96-byte area and the exponent must be exactly 3 bytes.
			if (nMLen > 96 || nELen != 3)
			{
				throw new InvalidOperationException();
			}

			bool			fForBankAuth = (aKey.KeyType == FinSecureKeyType.BankAuthenticationKey);
			byte[]			vbKD = new byte[120];

			vbKD[ 0] = 0x00;
			vbKD[ 1] = (byte)'m';
			vbKD[ 2] = 154;
			vbKD[ 3] = 0x0F;
			vbKD[ 4] = 0x80;
			vbKD[ 5] = 0x01;
			vbKD[ 6] = fForBankAuth ? (byte)0x08 : (byte)0x02;	// operating mode
			vbKD[ 7] = 0x80;
			vbKD[ 8] = (byte)'m';
			vbKD[ 9] = 8;
			vbKD[10] = 0x01;
			vbKD[11] = 0x01;
			vbKD[12] = 0x10;
			vbKD[13] = (byte)nMLen;					// key material length
			vbKD[14] = 0x13;
			vbKD[15] = 0x03;
			vbKD[16] = 0x00;
			// Byte 17 is the unused modulus space; a 96-byte modulus gives 0 and puts the exponent
			// at bytes 115 to 117.
			vbKD[17] = (byte)(96 - nMLen);
			vbKD[18] = nKID;

			Buffer.BlockCopy(vbModulus, 0, vbKD, 19, nMLen);
			Buffer.BlockCopy(vbExponent, 0, vbKD, 19+nMLen, nELen);

			SelectFile(FID_IPF);
			int				nOffset = _FindOffsetInIPF(nKID);
			// The slot is written after its KID byte, at the same offset _ReadPublicKey reads
			// from.
			UpdateBinary((ushort)(nOffset + 1), vbKD);

			_UpdateKeyLog(aKey);

			// update contact with bank user id if given:
			string			sBankUserID = aKey.UserID;
			// Whatever UserID the key carries, even null, becomes the contact's cached BankUserID.
			aContact["BankUserID"] = sBankUserID;
			byte[]			vbBnk = _ReadBnk((byte)(nContactIndex+1));
			if (vbBnk.Length >= BNK_CUSTSYSID_OFFSET)
			{
				InsertField(vbBnk, BNK_BANKUSERID_OFFSET, BNK_BANKUSERID_LENGTH, sBankUserID);
				_WriteBnk((byte)(nContactIndex+1), vbBnk);
			}
		}

		private string _GetBankUserID(FinContact aContact)
		{
			// First try to find it in the optional cache in the contact. 
			string			sBankUserID = aContact["BankUserID"];
			// The value is read from EF_BNK only if the contact has none cached; short records
			// leave it null.
			if (sBankUserID == null)
			{
				// Read and cache it in the optional contact.
				int			nContactIndex = GetContactIndex(aContact);
				byte[]		vbBnk = _ReadBnk((byte)(nContactIndex+1));
				if (vbBnk.Length >= BNK_CUSTSYSID_OFFSET)
				{
					sBankUserID = ExtractField(vbBnk, BNK_BANKUSERID_OFFSET, BNK_BANKUSERID_LENGTH);
					aContact["BankUserID"] = sBankUserID;
				}
			}
			return sBankUserID;
		}

		private byte _GetKID(int nContactIndex, FinSecureKeyType nKeyType)
		{
			// KIDs are a per-type base plus the contact index; e.g. contact 2 gives 0x83 user
			// auth, 0x88 user cipher, 0x93 bank auth, 0x98 bank cipher.
			byte			bKID = (byte)nContactIndex;
			switch (nKeyType)
			{
				case FinSecureKeyType.UserCipheringKey:
					bKID += 0x86;
					break;
				case FinSecureKeyType.UserAuthenticationKey:
				case FinSecureKeyType.UserSignatureKey:
					bKID += 0x81;
					break;
				case FinSecureKeyType.TempCipheringKey:
					// Temporary keys have fixed KIDs that do not depend on the contact.
					bKID = 0x8E;
					break;
				case FinSecureKeyType.TempAuthenticationKey:
					bKID = 0x8F;
					break;
				case FinSecureKeyType.BankCipheringKey:
					bKID += 0x96;
					break;
				case FinSecureKeyType.BankAuthenticationKey:
					bKID += 0x91;
					break;
				default:
					throw new InvalidProgramException();
			}
			return bKID;
		}

		private int _FindOffsetInIPF(byte nKID)
		{
			if (m_vIPFMap == null)
			{
				// A zero entry means the slot's KID has not been read yet; the map length depends
				// on m_nKeyCount from OnVerifyPinOK.
				m_vIPFMap = new byte[m_nKeyCount];	// assume 0x00 as empty KID
			}
			int				nIndex = 0,
							nOffset = 1;
			while (nIndex < m_nKeyCount)
			{
				// retrieve the KID from the IPF when not in cache:
				byte		b = m_vIPFMap[nIndex];
				if (b == 0)
				{
					// Slot KIDs are read one byte at a time and only up to the first match, so
					// later slots stay unread.
					b = ReadByte((ushort)nOffset);
					m_vIPFMap[nIndex] = b;
				}

				// check for a KID match otherwise:
				if (b == nKID)
				{
					return nOffset;
				}

				// step up to the next key
				nIndex++;
				// Slots are 121 bytes (1 KID byte plus 120 data bytes), so slot n starts at 1 + n
				// * 121.
				nOffset += 121;
			}
			// Should not happen:
			throw new FinSecurityException(FinSecurityExceptionCode.SmartCardFailure, "Requested KID not found in IPF!");
		}

		private int _FindOffsetInKeyLog(byte nKID)
		{
			int				nIndex, nOffset;
			if (nKID >= 0x81 && nKID < 0x86)
			{
				// User authentication keys [5]:
				nIndex = (int)(nKID - 0x81);
				// Each contact has a 32-byte group of four 8-byte entries: user ciphering at 1,
				// user auth at 9, bank ciphering at 17, bank auth at 25.
				nOffset = 9;
			}
			else if (nKID >= 0x86 && nKID < 0x8B)
			{
				// User ciphering keys [5]:
				nIndex = (int)(nKID - 0x86);
				nOffset = 1;
			}
			else if (nKID >= 0x91 && nKID < 0x96)
			{
				// Bank authentication keys [5]:
				nIndex = (int)(nKID - 0x91);
				nOffset = 25;
			}
			else if (nKID >= 0x96 && nKID < 0x9B)
			{
				// Bank ciphering keys [5]:
				nIndex = (int)(nKID - 0x96);
				nOffset = 17;
			}
			else if (nKID == 0x8E)
			{
				// temporary user ciphering key (at end of list)
				nIndex = m_nContactCapacity;
				nOffset = 1;
			}
			else if (nKID == 0x8F)
			{
				// temporary user authentication key (at end of list)
				nIndex = m_nContactCapacity;
				nOffset = 9;
			}
			else
			{
				throw new InvalidProgramException();
			}

			// E.g. KID 0x93 is bank auth for index 2, giving 25 + 2 * 32 = 89.
			return nOffset + (nIndex * 32);
		}

		private void _SetKeyStatus(byte nKID, byte nStatusByte)
		{
			SelectFile(FID_EF_KEY_LOG);
			int				nOffset = _FindOffsetInKeyLog(nKID);
			// Only the state byte at the start of the entry changes; number and version stay as
			// they were.
			UpdateByte((ushort)nOffset, nStatusByte);
		}

		private void _UpdateKeyLog(FinSecureKey aKey)
		{
			byte[]			vbKeylogEntry = new byte[8];

			bool			fIsAuth = (aKey.KeyType == FinSecureKeyType.BankAuthenticationKey
									|| aKey.KeyType == FinSecureKeyType.UserAuthenticationKey
									|| aKey.KeyType == FinSecureKeyType.UserSignatureKey);
			byte			bGdmKeyState = _GetKeyStatus(aKey.KeyState);

			vbKeylogEntry[0] = bGdmKeyState;										// key state
			// Authentication and signature keys are logged as 'S', all others as 'V'.
			vbKeylogEntry[1] = (byte)(fIsAuth ? 'S' : 'V');							// key type = 'S'ignature (=Auth.) or 'V'erschlüsselung (=Cipher)
			InsertInteger(vbKeylogEntry, 2, 3, aKey.KeyNumber);						// key number
			InsertInteger(vbKeylogEntry, 5, 3, aKey.KeyVersion);					// key version

			SelectFile(FID_EF_KEY_LOG);
			int				nOffset = _FindOffsetInKeyLog((byte)aKey.KeyID);
			UpdateBinary((ushort)nOffset, vbKeylogEntry);
		}

		private void _UpdateSeqInKey(FinSecureKey aKey)
		{
			// Get the current signature ID ("Sequenznummer"):
			long			nSigID;
			if (aKey.KeyType == FinSecureKeyType.UserAuthenticationKey
			 || aKey.KeyType == FinSecureKeyType.UserSignatureKey)
			{
				byte			nKeyBase = (byte)aKey.KeyID;
				SelectFile(FID_EF_SEQ);
				// The EF_SEQ record number is the KID's low nibble, e.g. KID 0x83 reads record 3.
				byte[]			vbData = ReadRecord((byte)(nKeyBase & 0x0F), 4);
				// Big-endian 32-bit value; bytes 00 00 01 2C give 300.
				nSigID = (((long)vbData[0]) << 24) + (vbData[1] << 16) + (vbData[2] << 8) + vbData[3];
			}
			else
			{
				// Keys without a sequence counter get -1.
				nSigID = -1;
			}
			aKey.SignatureID = nSigID;
		}

		private void _SelectKID(byte nKID)
		{
			// Select a key for usage:
			byte						bSelCmd = (nKID < 0x86) ? (byte)0xB6 : (byte)0xB8;
			byte[]						bData = new byte[] { 0x84, 0x01, 0x00, 0x83, 0x01, 0x00 };
			bData[2] = nKID;
			// The KID goes into both tagged fields of the command data.
			bData[5] = nKID;
			CardCommandAPDU				aCommand = new CardCommandAPDU(0x00, 0x22, 0x41, bSelCmd, bData);

			SendCommand(aCommand);
		}

		private byte	_GetSpkVersion(CardExpress aCard)
		{
			byte							nSpkVersion = 0x00;

			CardCommandAPDU					aCommand;
			// Class 0x80 query whose third response byte is kept as the version.
			aCommand = new CardCommandAPDU(0x80, 0xF6, 0x00, 0x01, 0x00);
			CardResponseAPDU				aResponse = aCard.SendCommandEx(aCommand);
			if (!aResponse.IsError)
			{
				byte[]						vbData = aResponse.GetData();
				if (vbData != null && vbData.Length >= 3)
				{
					nSpkVersion = vbData[2];
				}
			}
			return nSpkVersion;
		}

		private bool	_EnsurePINEG()
		{
			if (m_fPinEG)
			{
				return true;
			}

			// A null guess means the card gives no PIN_EG, so writes are refused.
			string				sPINEG = _GuessPINEG();
			if (sPINEG == null)
			{
				return false;
			}
			CardCommandAPDU		aCommand;
			aCommand = new CardCommandAPDU(0x00, 0x20, 0x00, 0x91, CardHex.ToByteArray(sPINEG));
			CardResponseAPDU	aResponse;
			aResponse = Card.SendCommand(aCommand);
			switch (aResponse.SW)
			{
				// 0x6985 leads to an attempt to set PIN_EG with the guessed value; the result
				// decides success.
				case 0x6985:
					m_fPinEG = _InitPINEG(sPINEG);
					break;
				case 0x9000:
					m_fPinEG = true;
					break;
				default:
					// Any status word other than 0x9000 or 0x6985 is treated as card failure.
					throw new FinSecurityException(FinSecurityExceptionCode.SmartCardFailure, "Failed to verify PIN_EG!");
			}
			return m_fPinEG;
		}

		private string	_SerialPINEG()
		{
			// Ten serial hex digits plus "202020" make 16 hex digits, i.e. an 8-byte value.
			return SecurityMediaID.Substring(12, 10) + "202020";
		}

		private string	_DefaultPINEG()
		{
			string	s = SecurityMediaID.Substring(7, 5);
			// Five characters of SecurityMediaID from position 7 are looked up in this fixed list
			// to pick the fixed value instead of the serial-based one.
			if ("25825:28500:29230:28903:99999".IndexOf(s) >= 0)
			{
				return "3131313131313131";
			}
			return _SerialPINEG();
		}

		private string	_GuessPINEG()
		{
			string				sPINEG = _DefaultPINEG();

			CardResponseAPDU		aResponse = Card.SelectFile(0xA606);
			if (!aResponse.IsError)
			{
				byte[]					vbSmto = ReadBinary(0, 0);
				// Byte 4 of the file selects the source, and 13 bytes are needed to hold the 8
				// value bytes at offset 5.
				if (vbSmto != null && vbSmto.Length >= 13)
				{
					switch (vbSmto[4])
					{
						case 0x00:
							sPINEG = _SerialPINEG();
							break;
						case 0x01:
							sPINEG = null;
							break;
						case 0x02:
							// The 8 stored bytes are used as hex digits directly.
							sPINEG = CardHex.FromByteArray(vbSmto, 5, 8);
							break;
					}
				}
			}
			return sPINEG;
		}

		private bool	_InitPINEG(string sPINEG)
		{
			// The data is the serial-based PIN_EG followed by the chosen one, 16 bytes in total.
			string				sInit_PIN_EG = _SerialPINEG() + sPINEG;
			CardCommandAPDU		aCommand;
			aCommand = new CardCommandAPDU(0x00, 0x24, 0, 0x91, CardHex.ToByteArray(sInit_PIN_EG));
			CardResponseAPDU	aResponse = Card.SendCommand(aCommand);

			return aResponse.IsSuccessful;
		}

		private static byte _GetKeyStatus(FinSecureKeyState nKeyState)
		{
			// Unmapped states fall back to 0x00, the same byte as Passive.
			byte				bGdmState = 0x00;

			switch (nKeyState)
			{
				case FinSecureKeyState.Null:
					bGdmState = (byte)GdmKeyState.Null;
					break;
				case FinSecureKeyState.New:
					bGdmState = (byte)GdmKeyState.New;
					break;
				case FinSecureKeyState.Passive:
					bGdmState = (byte)GdmKeyState.Passive;
					break;
				case FinSecureKeyState.Active:
					bGdmState = (byte)GdmKeyState.Active;
					break;
			}
			return bGdmState;
		}

		/// <remarks>
		/// Sends the command repeatedly until it does not fail; the last attempt
		/// uses the checked send.
		/// </remarks>
		private CardResponseAPDU _SendCommandWithRetries(CardCommandAPDU aCmdAPDU, int nTries)
		{
			CardResponseAPDU		aResponse = null;
			// With nTries 10, up to nine unchecked sends are tried and the tenth uses SendCommand;
			// nTries of 0 or less returns null.
			for (int r=0; r < nTries; r++)
			{
				if (r < nTries - 1)
				{
					aResponse = Card.SendCommandEx(aCmdAPDU);
					if (aResponse.IsError)
					{
						continue;	// without waiting...
					}
					break;
				}

				// final step
				aResponse = SendCommand(aCmdAPDU);
			}
			return aResponse;
		}


		// data

		private const int		MAXCONTACTCAPACITY = 5;
		/// <summary>
		/// Number of contacts on the current card, derived from the IPF key count after PIN
		/// verification.
		/// </summary>
		private int				m_nContactCapacity;

		// MF
		private const int		FID_EF_GDO		= 0x2F02;
		private const byte		SFI_EF_GDO		= 0x01;
		private const int		FID_EF_PROD		= 0x2F03;
		private const byte		SFI_EF_PROD		= 0x03;
		// GNU
		private const int		FID_EF_SEQ		= 0xA601;	// elementary file with the current signature ID
		/// <summary>
		/// Key status, type, number and version per KID, in 32-byte per-contact groups.
		/// </summary>
		private const int		FID_EF_KEY_LOG	= 0xA602;
		/// <summary>
		/// One record per contact, using the BNK_ layout below.
		/// </summary>
		private const int		FID_EF_BNK		= 0xA603;
		/// <summary>
		/// Header of per-contact ID counts followed by 30-byte customer IDs.
		/// </summary>
		private const int		FID_EF_KD_ID	= 0xA604;
		// ADF
		private const int		FID_IPF			= 0xB300;

		// EF_BNK constants
		private const int		BNK_COUNTRYCODE_OFFSET		= 0;
		private const int		BNK_COUNTRYCODE_LENGTH		= 3;
		private const int		BNK_BANKCODE_OFFSET			= 3;
		private const int		BNK_BANKCODE_LENGTH			= 30;
		private const int		BNK_USERID_OFFSET			= 33;
		private const int		BNK_USERID_LENGTH			= 30;
		private const int		BNK_COMMSERVICE_OFFSET		= 63;
		private const int		BNK_COMMSERVICE_LENGTH		= 1;
		private const int		BNK_COMMADDRESS_OFFSET		= 64;
		private const int		BNK_COMMADDRESS_LENGTH		= 28;
		private const int		BNK_COMMSUFFIX_OFFSET		= 92;
		private const int		BNK_COMMSUFFIX_LENGTH		= 2;
		private const int		BNK_BANKUSERID_OFFSET		= 94;
		private const int		BNK_BANKUSERID_LENGTH		= 30;
		private const int		BNK_CUSTSYSID_OFFSET		= 124;
		private const int		BNK_CUSTSYSID_LENGTH		= 30;
		private const int		BNK_MAXLENGTH				= BNK_CUSTSYSID_OFFSET + BNK_CUSTSYSID_LENGTH;	// 154

		// Key states in EF_KEY_LOG
		private enum GdmKeyState : byte
		{
			Passive	= 0x00,
			New		= 0x01,
			Sent	= 0x02,
			Locked	= 0x07,
			Null	= 0x08,
			Active	= 0x10
		}

		/// <summary>
		/// Per-record EF_BNK copies, filled on first read or write.
		/// </summary>
		private byte[][]		m_vvbBnkCache;
		/// <summary>
		/// KD_ID header bytes, read once per card.
		/// </summary>
		private byte[]			m_vbKdId;
		/// <summary>
		/// KID of each IPF slot, zero until read; cleared after key generation.
		/// </summary>
		private byte[]			m_vIPFMap;
		private byte			m_nKeyCount;
		private byte			m_nSpkVersion;
		/// <summary>
		/// Set once PIN_EG has been verified or set up for the current card.
		/// </summary>
		private bool			m_fPinEG;
	}
}
