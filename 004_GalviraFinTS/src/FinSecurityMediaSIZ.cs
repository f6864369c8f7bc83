/*
 * Reads a key file made of nested tag-length records, with a one-byte tag and a two-byte
 * big-endian length, and turns its entries into contacts, user key pairs and bank keys.
 * OnSelectKeyFile must run first: it loads the payload into m_vbFileContent and checks the F2
 * header record, and every later helper indexes that buffer. OnLoadKeyFile then walks the F4
 * records, linking each to an F3 key-set record whose private keys are decrypted with a
 * passphrase-derived key, and finally adds the public keys from the F5 records.
 */
using System;
using System.IO;
using Galvira.Crypto;

namespace Galvira.FinTS
{
	public class FinSecurityMediaSIZ : FinSecurityMediaKeyFile
	{
		/// <summary>
		/// Payload that follows the outer F1 tag and its length word; all offsets below are
		/// relative to it, and OnRelease sets it back to null.
		/// </summary>
		private byte[]	m_vbFileContent;
		

		/// <summary>
		/// Finds the first F2 record, which must have a length of at least 2; its first two payload
		/// bytes at +3 and +4 must be 0x01 and 0x02, or the media is rejected.
		/// </summary>
		protected override FinAuthenticateResult OnSelectKeyFile(string sFileName)
		{
			// Read file
			m_vbFileContent = _ReadFile(sFileName);
			if (m_vbFileContent == null)
				return FinAuthenticateResult.WrongSecurityMedia;

			// Check header
			int	nOffsetResp = _FindObject(0xF2, 0, 2);
			if (nOffsetResp < 0
				||	m_vbFileContent[nOffsetResp + 3] != 0x01
				||	m_vbFileContent[nOffsetResp + 4] != 0x02)
				return FinAuthenticateResult.WrongSecurityMedia;

			return FinAuthenticateResult.Success;
		}

		/// <summary>
		/// Any failure from a contact aborts the load at once, so contacts and keys added before it
		/// stay in place; bank keys are read only after all F4 records succeed.
		/// </summary>
		protected override FinAuthenticateResult OnLoadKeyFile(string sUserName, string sPassphrase)
		{
			// Run through key file, adding contacts, users and keys.
			int	nObjectOffset = 0;
			for (;;)
			{
				nObjectOffset = _FindObject(0xF4, nObjectOffset, 125);
				if (nObjectOffset < 0)
					break;

				FinAuthenticateResult	aAuthenticateResult 
					= _AddContact(nObjectOffset, sPassphrase);
				if (aAuthenticateResult != FinAuthenticateResult.Success)
					return aAuthenticateResult;

				int	nLength = _ExtractWord(nObjectOffset + 1);
				// Skips the whole found record, for example from 0 past a 125-byte record to 128,
				// so the next search starts on a record boundary.
				nObjectOffset += 3 + nLength;
			}

			// Add bank keys
			nObjectOffset = 0;
			for (;;)
			{
				nObjectOffset = _FindObject(0xF5, nObjectOffset, 300);
				if (nObjectOffset < 0)
					break;

				_AddBankKey(nObjectOffset);

				int	nLength = _ExtractWord(nObjectOffset + 1);
				nObjectOffset += 3 + nLength;
			}

			return FinAuthenticateResult.Success;
		}

		protected override void OnRelease()
		{
			m_vbFileContent = null;
		}

		/// <summary>
		/// Returns null when the F1 tag is missing, the length word is cut off, or fewer bytes than
		/// announced follow; with 0x01 0x2C it reads 300 bytes. Errors from opening the file are
		/// not caught here.
		/// </summary>
		private byte[] _ReadFile(string sFilename)
		{
			byte[]	vbResult = null;
			using (FileStream aInpFile = File.OpenRead(sFilename))
			{
				// Check tag '0xF1'
				int	nInpByte = aInpFile.ReadByte();
				if (nInpByte != 0xF1)
					return null;

				// Read length word
				int	nLength0 = aInpFile.ReadByte();
				int	nLength1 = aInpFile.ReadByte();
				if (nLength0 < 0  ||  nLength1 < 0)
					return null;
				int	nDataLength = (nLength0 << 8) + nLength1;

				// Read file
				vbResult = new byte[nDataLength];
				int	nBytesRead = aInpFile.Read(vbResult, 0, nDataLength);
				if (nBytesRead != nDataLength)
					return null;

				aInpFile.Close();
			}
			return vbResult;
		}
		
		/// <summary>
		/// Hashes the passphrase and then the user name as code page 1252 bytes with MDC-2 and zero
		/// padding, then applies DES odd parity so the result can serve as the triple-DES key.
		/// </summary>
		private byte[] _DeriveKey(string sPassphrase, string sUsername)
		{
			CryMDC2	aMDC2 = new CryMDC2();
			byte[]	vbPassphrase = g_aEncoding.GetBytes(sPassphrase);
			byte[]	vbUsername   = g_aEncoding.GetBytes(sUsername);

			aMDC2.Initialize();
			aMDC2.HashCore(vbPassphrase);
			aMDC2.HashCore(vbUsername);

			byte[]	vbMdcHash = aMDC2.HashFinal(CryHashPadType.ZeroPadding);
			CryTrippleDES.MakeOddParity(vbMdcHash);

			return vbMdcHash;
		}

		private void _Decrypt(byte[] vbKey, int nFileOffset, byte[] vbBuffer, int nLength)
		{
			CryTrippleDES	aDes = new CryTrippleDES();
			aDes.Initialize(vbKey, null, false);

			// Works in 8-byte blocks, so for a length of 336 it processes 42 blocks read from the
			// file buffer at nFileOffset.
			for (int nByteOffset = 0; nByteOffset < nLength; nByteOffset += 8)
				aDes.CryptBlock(m_vbFileContent, nFileOffset + nByteOffset, 
					vbBuffer, nByteOffset);
		}

		/// <summary>
		/// The key record's type byte sits at +14 and its data begins at +15; from there the BIC is
		/// at +136, a length word is at +264, and the encrypted block is at +272, that word plus 16
		/// bytes long.
		/// </summary>
		private FinSecureKey _CreateSecureKey(int nOffsetKeyData, byte[] vbFileKey)
		{
			// Calculate offset of the crpyted data
			int		nOffsetKeyData0 = nOffsetKeyData + 15;		// 'F3' etc.
			int		nOffsetBic = nOffsetKeyData0 + 136;
			
			// Get BIC
			byte[]	vbBic = new byte[128];
			Buffer.BlockCopy(m_vbFileContent, nOffsetBic, vbBic, 0, 128);

			int		nOffsetCryptedData = nOffsetKeyData0 + 272;
			int		nCryptedDataLength 
						= _ExtractWord(nOffsetKeyData0 + 264)
						+ 16;

			// Decrypt byte stream
			byte[]	vbPrivateKey = new byte[nCryptedDataLength];
			_Decrypt(vbFileKey, nOffsetCryptedData, vbPrivateKey, nCryptedDataLength);

			// Check header
			if (vbPrivateKey[10] != 0x01  
				||	vbPrivateKey[11] != 0x03
				||	vbPrivateKey[12] != 0x00	// Length: 320
				||	vbPrivateKey[13] != 0x28)
				return null;

			int		nOffsetP = _ExtractWord(vbPrivateKey, 16);
			// Bit lengths are rounded up to whole bytes: 384 or 383 bits both give 48.
			int		nLengthP = (_ExtractWord(vbPrivateKey, 18) + 7) >> 3;
			int		nOffsetQ = _ExtractWord(vbPrivateKey, 20);
			int		nLengthQ = (_ExtractWord(vbPrivateKey, 22) + 7) >> 3;

			// Extract P and Q
			CryNN	aP = CryNN.Decode(vbPrivateKey, nOffsetP, nLengthP);
			CryNN	aQ = CryNN.Decode(vbPrivateKey, nOffsetQ, nLengthQ);

			// Subtracting one from P and Q and multiplying gives (P-1)(Q-1); D is the ModInv of
			// NNFERMAT4 against that product, not against P·Q.
			aP = CryNN.Sub(aP, CryNN.NNONE);
			aQ = CryNN.Sub(aQ, CryNN.NNONE);
			CryNN	aN = CryNN.Mult(aP, aQ);

			// Calculate private key D
			CryNN	aD  = CryNN.ModInv(CryNN.NNFERMAT4, aN);
			byte[]	vbD = aD.ToBytes();

			// Create FinSecureKey
			FinSecureKey	aSecureKey = new FinSecureKey(vbBic, vbD, 96);
			aSecureKey.KeyType = m_vbFileContent[nOffsetKeyData + 14] == 0 
									? FinSecureKeyType.UserAuthenticationKey
									: FinSecureKeyType.UserCipheringKey;

			return aSecureKey;
		}

		/// <summary>
		/// nStartOffset must lie on a record boundary, because each step reads the length word at
		/// +1 and jumps length+3 bytes. A length that overruns the rest of the buffer, or a
		/// matching record shorter than nMinObjectLength, throws BrokenKeyFile. It returns -1 once
		/// fewer than four bytes remain.
		/// </summary>
		private int _FindObject(byte bObjectTag, int nStartOffset, int nMinObjectLength)
		{
			int nOffset = nStartOffset;
			int	nRemaining = m_vbFileContent.Length - nStartOffset;

			while (nRemaining > 3)
			{
				int	nObjectLength = _ExtractWord(nOffset + 1);
				if (nObjectLength + 3 > nRemaining)
					throw new FinSecurityException(FinSecurityExceptionCode.BrokenKeyFile, 
						"Nested object length exceeds total length.");

				if (m_vbFileContent[nOffset] == bObjectTag)
				{
					if (nObjectLength < nMinObjectLength)
						throw new FinSecurityException(FinSecurityExceptionCode.BrokenKeyFile, 
							"Data object too short.");
					return nOffset;
				}

				nRemaining -= (nObjectLength + 3);
				nOffset += (nObjectLength + 3);
			}

			return -1;
		}

		/// <summary>
		/// Trailing spaces and NULs are trimmed, so "DE " gives "DE" and an all-blank field gives
		/// null instead of an empty string.
		/// </summary>
		private string _ExtractField(int nOffset, int nLength)
		{
			string	sValue = g_aEncoding.GetString(m_vbFileContent, nOffset, nLength);
			string	sTrimmed = sValue.TrimEnd(new char[]{	' ', '\0' });

			return sTrimmed.Length > 0 ? sTrimmed : null;
		}

		/// <summary>
		/// Reads a big-endian unsigned 16-bit value in the range 0 to 65535; the bytes 0x01 0x2C
		/// give 300.
		/// </summary>
		private int _ExtractWord(int nOffset)
		{
			return (m_vbFileContent[nOffset] << 8) 
				 + (m_vbFileContent[nOffset + 1]);
		}

		private int _ExtractWord(byte[] vb, int nOffset)
		{
			return (vb[nOffset] << 8) 
				 + (vb[nOffset + 1]);
		}

		/// <summary>
		/// The fields have a fixed width and follow the three header bytes. The contact is
		/// registered before its key set is looked up, so it stays even when no matching F3 record
		/// exists or the passphrase turns out to be wrong.
		/// </summary>
		private FinAuthenticateResult _AddContact(int nOffsetF4, string sPassphrase)
		{
			// Read F4 (Bankzugänge) entry
			nOffsetF4 += 3;		// Skip tag and length words
			string	sCountryCode		= _ExtractField(nOffsetF4, 3);
			string	sBankCode			= _ExtractField(nOffsetF4 + 3, 8);
			string	sBankName			= _ExtractField(nOffsetF4 + 11, 20);
			string	sUserID				= _ExtractField(nOffsetF4 + 31, 30);
			_ExtractField(nOffsetF4 + 61, 30);		// UserName - not used.
			int		nSupportedVersion	= m_vbFileContent[nOffsetF4 + 93];
			string	sServer				= _ExtractField(nOffsetF4 + 94, 28);
			_ExtractField(nOffsetF4 + 122, 2);		// ServerChannelCode - not used.
			byte	bFlags				= m_vbFileContent[nOffsetF4 + 124];

			// Add contact
			FinContact	aContact = this.CreateContact();
			aContact["BankName"]	= sBankName;
			aContact.CountryCode	= sCountryCode;
			aContact.BankCode		= sBankCode;
			aContact.UserID			= sUserID;

			// Set default connection parameters
			aContact.SetCommService(FinCommService.TcpIp, sServer, null);

			AddContact(aContact);

			// Find matching User-Key-Set (F3) entry.
			int	nUserKeySetID = _ExtractWord(nOffsetF4 + 91);
			int	nOffsetF3 = _FindUserKeySet(nUserKeySetID);
			if (nOffsetF3 < 0)
				return FinAuthenticateResult.Success;

			// Add user and key set
			return _AddUserKeySet(nOffsetF3, sPassphrase, aContact, bFlags);
		}

		/// <summary>
		/// Returns the offset of the first F3 record whose ID text parses to nUserKeySetID, or -1
		/// when the search runs out. Blank or unparsable IDs are skipped without an error.
		/// </summary>
		private int _FindUserKeySet(int nUserKeySetID)
		{
			int	nObjectOffset = 0;
			for (;;)
			{
				nObjectOffset = _FindObject(0xF3, nObjectOffset, 42);
				if (nObjectOffset < 0)
					break;

				// Check User Key Set ID
				string	sF3UserKeySetID = _ExtractField(nObjectOffset + 3 + 21, 12);
				if (sF3UserKeySetID != null)
				{
					try
					{
						int	nF3UserKeySetID = int.Parse(sF3UserKeySetID);
						if (nF3UserKeySetID == nUserKeySetID)
							break;
					}
					catch
					{
					}
				}

				int	nLength = _ExtractWord(nObjectOffset + 1);
				nObjectOffset += 3 + nLength;
			}
			return nObjectOffset;
		}

		private FinAuthenticateResult _AddUserKeySet(int nOffsetF3, string sPassphrase,
			FinContact aContact, byte bFlags)
		{
			// Read F3 (UserKeys/TAN scheme) entry
			nOffsetF3 += 3;		// Skip tag and length words

			// Check key count
			int		nKeyCount			= _ExtractWord(nOffsetF3 + 33);
			// Exactly two keys are expected, and the loop below relies on that count.
			if (nKeyCount != 2)
				throw new FinSecurityException(FinSecurityExceptionCode.BrokenKeyFile,
					"FinSecurityMediaSIZ: User key count is not 2.");

			string	sUserName			= _ExtractField(nOffsetF3 + 13, 8);
			if (sUserName == null)
				throw new FinSecurityException(FinSecurityExceptionCode.BrokenKeyFile,
					"FinSecurityMediaSIZ: Username is missing.");

			// Derive key for decrypting private keys
			byte[]	vbKey				= _DeriveKey(sPassphrase, sUserName);
			int		nKeyAlgorithm		= _ExtractWord(nOffsetF3);

			int		nKeyNumber			= m_vbFileContent[nOffsetF3 + 2];
			int		nKeyVersionCipher	= m_vbFileContent[nOffsetF3 + 3];
			int		nKeyVersionAuth		= m_vbFileContent[nOffsetF3 + 4];

			// Read PrivateKeys
			int		nOffsetF6 = nOffsetF3 + 53;		// First private key
			// Each key entry starts with its own length word, which moves the offset to the next
			// entry. A failed header check returns WrongPassphrase at once, even if the first key
			// has already been added.
			for (; nKeyCount > 0; nKeyCount--)
			{
				// Create a secure private key
				FinSecureKey	aSecureKey = _CreateSecureKey(nOffsetF6, vbKey);
				if (aSecureKey == null)
					return FinAuthenticateResult.WrongPassphrase;

				aSecureKey.CountryCode	= aContact.CountryCode;
				aSecureKey.BankCode		= aContact.BankCode;
				aSecureKey.UserID		= aContact.UserID;
				aSecureKey.KeyNumber	= nKeyNumber;

				if (aSecureKey.KeyType == FinSecureKeyType.UserAuthenticationKey)
				{
					aSecureKey.KeyVersion = nKeyVersionAuth;
					aSecureKey.OperationMode = FinOperationMode.ISO9796_1;
				}
				else
				{
					aSecureKey.KeyVersion = nKeyVersionCipher;
					aSecureKey.OperationMode = FinOperationMode.ZeroPad;
				}

				// Bit 0x01 (New) wins over bit 0x20 (Passive); if neither bit is set, the key is
				// Active.
				if ((bFlags & 0x01) != 0)
					aSecureKey.KeyState = FinSecureKeyState.New;
				else if ((bFlags & 0x20) != 0)
					aSecureKey.KeyState = FinSecureKeyState.Passive;
				else
					aSecureKey.KeyState = FinSecureKeyState.Active;
					
				AddKey(aSecureKey, false);

				// Move to next key
				nOffsetF6 += _ExtractWord(nOffsetF6);
			}

			return FinAuthenticateResult.Success;
		}

		/// <summary>
		/// Bank keys carry only the 128-byte BIC and no private part. The byte at +13 selects the
		/// type: zero means authentication with ISO9796_1, any other value means ciphering with
		/// ZeroPad.
		/// </summary>
		private void _AddBankKey(int nOffsetF5)
		{
			// Read F5 (Bank-Keys) entry
			nOffsetF5 += 3;			// Skip tag and length words

			// Read BIC
			byte[]		vbBic = new byte[128];
			Buffer.BlockCopy(m_vbFileContent, nOffsetF5 + 44, vbBic, 0, 128);

			// Create FinSecureKey
			FinSecureKey	aSecureKey = new FinSecureKey(vbBic, null, 96);

			aSecureKey.CountryCode		= _ExtractField(nOffsetF5, 3);
			aSecureKey.BankCode			= _ExtractField(nOffsetF5 + 3, 8);
			aSecureKey.UserID			= _ExtractField(nOffsetF5 + 14, 30);
			aSecureKey.KeyVersion		= m_vbFileContent[nOffsetF5 + 11];
			aSecureKey.KeyNumber		= m_vbFileContent[nOffsetF5 + 12];

			if (m_vbFileContent[nOffsetF5 + 13] == 0)
			{
				aSecureKey.KeyType		= FinSecureKeyType.BankAuthenticationKey;
				aSecureKey.OperationMode = FinOperationMode.ISO9796_1;
			}
			else
			{
				aSecureKey.KeyType		= FinSecureKeyType.BankCipheringKey;
				aSecureKey.OperationMode = FinOperationMode.ZeroPad;
			}

			aSecureKey.KeyState			= FinSecureKeyState.Active;

			AddKey(aSecureKey, false);
		}
		
		/// <summary>
		/// Code page 1252 is used both for the field text and for the passphrase bytes that are
		/// hashed, so changing it changes the derived keys.
		/// </summary>
		static readonly System.Text.Encoding	g_aEncoding = 
												System.Text.Encoding.GetEncoding(1252);
	}
}
