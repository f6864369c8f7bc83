/*
 * Opens a key file, checks that it is intact, and unlocks the RSA keys stored in it with a user
 * name and passphrase. OnSelectKeyFile reads the whole file, checks a marker and a RIPEMD-160
 * checksum, then splits it into selector/value entries that all point into the same file buffer.
 * OnLoadKeyFile must run after that: from the passphrase, user name and the B~ entries it derives
 * a secret T and checks it. It then decrypts every RSAKEY entry with T and passes each result to
 * _AddKey. OnRelease empties the entry list and user name again.
 */
using System;
using System.Text;
using System.IO;
using Galvira.Crypto;

namespace Galvira.FinTS
{
	public class FinSecurityMediaFST : FinSecurityMediaKeyFile
	{
		/// <summary>
		/// One parsed record; Data is the whole file buffer, and Offset and Length mark this
		/// entry's value inside it.
		/// </summary>
		private class FstDataEntry
		{
			public string	Selector;
			public byte[]	Data;
			public int		Offset;
			public int		Length;
		}

		public FinSecurityMediaFST()
		{
			m_vFstDataEntries = new System.Collections.ArrayList();
			// The base class is told that a user name is needed along with the passphrase, because
			// OnLoadKeyFile hashes it into the key material.
			SetPassphraseFlags(FinSecurityMediaPassphraseFlags.UserNameRequired);
		}

		#region Properties
		public string UserName
		{
			get { return m_sUserName; }
		}
		#endregion // Properties

		/// <summary>
		/// Path.GetFileNameWithoutExtension drops folder and extension first, so "keys/HBCIabc.dat"
		/// gives "abc". Any casing of "dialog" gives "dialog". A bare "HBCI" (length 4) or any
		/// other name gives null.
		/// </summary>
		public static string GuessUserName(string sFileName)
		{
			if (sFileName == null)
				throw new ArgumentNullException();

			sFileName = Path.GetFileNameWithoutExtension(sFileName);

			if (sFileName.Length > 4 &&
				String.Compare(sFileName.Substring(0, 4), "HBCI", true) == 0)
			{
				return sFileName.Substring(4);
			}
			if (String.Compare(sFileName, "dialog", true) == 0)
				return "dialog";
			return null;
		}

		#region FinSecurityMedia Overrides
		/// <summary>
		/// Layout: bytes 0..19 hold a RIPEMD-160 hash of bytes 20..end, and entries start at byte
		/// 20. The first entry's 12-byte length field fills 20..31, so bytes 32..36 are the start
		/// of its selector, which must read "PSID~". Parse errors after the hash check throw
		/// FinSecurityException instead of returning a result.
		/// </summary>
		protected override FinAuthenticateResult OnSelectKeyFile(string sFileName)
		{
			byte[]	vbFST;

			vbFST = _ReadFile(sFileName);

			// At least 37 bytes are needed so that indexes 32 to 36 exist.
			if (vbFST.Length < 37)
				return FinAuthenticateResult.WrongSecurityMedia;

			if (vbFST[32] != (byte)'P' ||
				vbFST[33] != (byte)'S' ||
				vbFST[34] != (byte)'I' ||
				vbFST[35] != (byte)'D' ||
				vbFST[36] != (byte)'~')
			{
				return FinAuthenticateResult.WrongSecurityMedia;
			}

			// Calculate hash H(SK)
			CryRipeMD160	aHasher;

			aHasher = new CryRipeMD160();
			aHasher.Initialize();
			aHasher.HashCore(vbFST, 20, vbFST.Length - 20);

			byte[]	vbHash;

			vbHash = aHasher.HashFinal();	// Hash of the rest of the file is stored in first 20 bytes

			int	nIdx;

			for (nIdx = 0; nIdx < 20; nIdx++)
			{
				if (vbHash[nIdx] != vbFST[nIdx])
					return FinAuthenticateResult.WrongSecurityMedia;	// Hashes not matching -> Broken file
			}

			int				nOffset;
			FstDataEntry	aEntry;

			nOffset = 20;
			// Each call moves nOffset past one whole entry, so the loop ends exactly at the end of
			// the file or throws on a truncated entry.
			while (nOffset < vbFST.Length)
			{
				aEntry = _ParseDataEntry(vbFST, ref nOffset);
				
				m_vFstDataEntries.Add(aEntry);
			}

			return FinAuthenticateResult.Success;
		}

		/// <summary>
		/// Wrong passphrases are reported only through the B~2 comparison, and no keys are added in
		/// that case. A null passphrase makes Encoding.GetBytes throw ArgumentNullException.
		/// </summary>
		protected override FinAuthenticateResult OnLoadKeyFile(string sUserName, string sPassphrase)
		{
			if (sUserName == null)
				return FinAuthenticateResult.UserNameRequired;

			m_sUserName = sUserName;

			CryRipeMD160	aDecryptHasher;

			// Create hasher for decryptor
			aDecryptHasher = new CryRipeMD160();

			// Get decrypted data for 'B' entries
			FstDataEntry	aEntry1, aEntry2, aEntry3;

			byte[]		T_eas;
			byte[]		T;

			aEntry1 = _FindEntry("PSID~SSBD|B~1");
			if (aEntry1 == null)
				throw new FinSecurityException(FinSecurityExceptionCode.BrokenKeyFile,
					"FinSecurityMediaFST: B~1 not found!");
			
			aEntry2 = _FindEntry("PSID~SSBD|B~2");
			if (aEntry2 == null)
				throw new FinSecurityException(FinSecurityExceptionCode.BrokenKeyFile,
					"FinSecurityMediaFST: B~2 not found!");

			aEntry3 = _FindEntry("PSID~SSBD|B~3");
			if (aEntry3 == null)
				throw new FinSecurityException(FinSecurityExceptionCode.BrokenKeyFile,
					"FinSecurityMediaFST: B~3 not found!");

			Encoding	aEncoder;

			// Windows-1252 (code page 1252) turns passphrase and user name into bytes, so
			// non-ASCII characters hash as single bytes.
			aEncoder = Encoding.GetEncoding(1252);

			aDecryptHasher.Initialize();
			byte[]	vbPass = aEncoder.GetBytes(sPassphrase);
			aDecryptHasher.HashCore(vbPass);
			aDecryptHasher.HashCore(aEntry1.Data, aEntry1.Offset, aEntry1.Length);
			vbPass = aEncoder.GetBytes(m_sUserName);
			aDecryptHasher.HashCore(vbPass);

			// T_eas = H(passphrase || B~1 value || user name). B~3 decrypted under it yields the
			// secret T used for every later entry.
			T_eas = aDecryptHasher.HashFinal();
			T = _DecryptDataEntry(aEntry3, T_eas);

			// Get B1:
			aDecryptHasher.Initialize();
			aDecryptHasher.HashCore(aEntry1.Data, aEntry1.Offset, aEntry1.Length);
			aDecryptHasher.HashCore(aEncoder.GetBytes(m_sUserName));
			// B1 = H(B~1 value || user name) is the expected check value. It must match B~2
			// decrypted with T, which only happens when T, and so the passphrase, is right.
			byte[]	B1 = aDecryptHasher.HashFinal();

			byte[]	B2;

			B2 = _DecryptDataEntry(aEntry2, T);
			if (!FinUtil.CompareBytes(B1, B2))
			{
				return FinAuthenticateResult.WrongPassphrase;
			}

			FstDataEntry		aXirsak;
			byte[]				vbXirsak;
			FinSegment			aXirsakSegment;

			// Every entry whose selector starts with "PSID~RSAKEY" is decrypted with T and parsed
			// as a segment, so one file can give several keys.
			foreach (FstDataEntry aFSTDataEntry in m_vFstDataEntries)
			{
				if (!aFSTDataEntry.Selector.StartsWith("PSID~RSAKEY"))
					continue;

				aXirsak = aFSTDataEntry;
				vbXirsak = _DecryptDataEntry(aXirsak, T);

				aXirsakSegment = new FinSegment();
				aXirsakSegment.ParseBytes(vbXirsak, 0, vbXirsak.Length);

				_AddKey(aXirsak.Selector, aXirsakSegment, T);
			}

			return FinAuthenticateResult.Success;
		}

		protected override void OnRelease()
		{
			m_vFstDataEntries.Clear();
			m_vFstDataEntries.TrimToSize();
			m_sUserName = null;
		}
		#endregion // FinSecurityMedia Overrides

		#region Private Methods
		/// <summary>
		/// Read may return fewer bytes than asked, so the loop repeats until the buffer is full.
		/// The file length is cast to int.
		/// </summary>
		private static byte[] _ReadFile(string sFileName)
		{
			byte[]		vbData;
			int			nFileSize;
			int			nOffset;
			int			nBytesRead;

			using (FileStream aFile = File.OpenRead(sFileName))
			{
				nFileSize = (int)(aFile.Length);
				vbData = new byte[nFileSize];
				nOffset = 0;
				while (nOffset < nFileSize)
				{
					nBytesRead = aFile.Read(vbData, nOffset, nFileSize - nOffset);
					nOffset += nBytesRead;
				}
				aFile.Close();
				return vbData;
			}
		}

		/// <summary>
		/// Entry format: length field, ASCII selector, a '+' byte, length field, value bytes. The
		/// value is not copied, only located by Offset and Length.
		/// </summary>
		private FstDataEntry _ParseDataEntry(byte[] vbData, ref int nOffset)
		{
			FstDataEntry	aEntry;

			aEntry = new FstDataEntry();
			aEntry.Selector = _ParseSelector(vbData, ref nOffset);

			// Parse next char if '+'
			if (nOffset >= vbData.Length)
				throw new FinSecurityException(FinSecurityExceptionCode.BrokenKeyFile,
					"FinSecurityMediaFST: No value part!");

			if (vbData[nOffset] != (byte)'+')
				throw new FinSecurityException(FinSecurityExceptionCode.BrokenKeyFile,
					"FinSecurityMediaFST: No plus delimiter!");

			nOffset++;

			// Parse length
			int	nDataLength;

			nDataLength = _ParseLength(vbData, ref nOffset);
			aEntry.Data = vbData;
			aEntry.Offset = nOffset;
			aEntry.Length = nDataLength;
			// Seek to end of data
			nOffset += nDataLength;
			
			return aEntry;
		}

		private static string _ParseSelector(byte[] vbData, ref int nOffset)
		{
			int	nLength;

			nLength = _ParseLength(vbData, ref nOffset);

			string sSelector = System.Text.Encoding.ASCII.GetString(vbData, nOffset, nLength);

			// Seek to end of string
			nOffset += nLength;
			
			return sSelector;
		}

		/// <summary>
		/// A length field is 12 bytes: one skipped byte, ten ASCII digits, one skipped byte. For
		/// nOffset 20 the digits are read from 21..30 and nOffset becomes 32. The parsed number is
		/// then checked to fit in what remains. Non-digit text throws FormatException from
		/// Int32.Parse.
		/// </summary>
		private static int _ParseLength(byte[] vbData, ref int nOffset)
		{
			if (nOffset + 1 + 10 + 1 > vbData.Length)
				throw new FinSecurityException(FinSecurityExceptionCode.BrokenKeyFile,
					"FinSecurityMediaFST: Length truncated!");

			string sLength = System.Text.Encoding.ASCII.GetString(vbData, nOffset + 1, 10);
			nOffset += (1 + 10 + 1);
			int nInt = Int32.Parse(sLength);
			if (nOffset + nInt > vbData.Length)
				throw new FinSecurityException(FinSecurityExceptionCode.BrokenKeyFile,
					"FinSecurityMediaFST: Data truncated!");

			return nInt;
		}

		/// <summary>
		/// Prefix match; the first matching entry in file order wins.
		/// </summary>
		private FstDataEntry _FindEntry(string sSelectorStartsWith)
		{
			foreach (FstDataEntry aEntry1 in m_vFstDataEntries)
			{
				if (aEntry1.Selector.StartsWith(sSelectorStartsWith))
				{
					return aEntry1;
				}
			}
			return null;
		}

		/// <summary>
		/// Element (3,1) gives the key source and (2,4) the usage flag. Bank: S=authentication,
		/// V=ciphering. User: D=signature, S=authentication, V=ciphering. Ciphering keys use
		/// ZeroPad, the others ISO9796_1. Any other code throws BrokenKeyFile.
		/// </summary>
		private void _AddKey(string sSelector, FinSegment aXirsak, byte[] vbFileSC)
		{
			FinOperationMode	eOpMode;
			FinSecureKeyType	eKeyType;

			// Validity flag:
			string	sKeyFlagValidity;
			
			sKeyFlagValidity = aXirsak.GetStringElement(2, 4);

			// Key Source (Bank or User):
			string	sKeySource;

			sKeySource = aXirsak.GetStringElement(3, 1);
			switch (sKeySource)
			{
				case "S":	// Bank (Server)
				{
					switch (sKeyFlagValidity)
					{
						case "S":
							eKeyType = FinSecureKeyType.BankAuthenticationKey;
							eOpMode = FinOperationMode.ISO9796_1;
							break;

						case "V":
							eKeyType = FinSecureKeyType.BankCipheringKey;
							eOpMode = FinOperationMode.ZeroPad;
							break;

						default:
							throw new FinSecurityException(FinSecurityExceptionCode.BrokenKeyFile,
								"FinSecurityMediaFST: Bad server key type!");
					}
					break;
				}
				
				case "U":	// User
				{
					switch (sKeyFlagValidity)
					{
						case "D":
							eKeyType = FinSecureKeyType.UserSignatureKey;
							eOpMode = FinOperationMode.ISO9796_1;
							break;

						case "S":
							eKeyType = FinSecureKeyType.UserAuthenticationKey;
							eOpMode = FinOperationMode.ISO9796_1;
							break;

						case "V":
							eKeyType = FinSecureKeyType.UserCipheringKey;
							eOpMode = FinOperationMode.ZeroPad;
							break;

						default:
							throw new FinSecurityException(FinSecurityExceptionCode.BrokenKeyFile,
								"FinSecurityMediaFST: Bad user key type!");
					}
					break;
				}

				default:
					throw new FinSecurityException(FinSecurityExceptionCode.BrokenKeyFile,
						"FinSecurityMediaFST: Unknown key source!");
			}

			// Get decrypted data
			byte[]	vbEsc	= null;
			byte[]	vbEps	= null;
			byte[]	vbC;

			CryRipeMD160	aDecryptHasher;

			aDecryptHasher = new CryRipeMD160();
			aDecryptHasher.Initialize();
			aDecryptHasher.HashCore(vbFileSC);
			FinByteBuffer	aKeyStorageType = aXirsak.GetBinaryElement(4, 1);
			aDecryptHasher.HashCore(aKeyStorageType.Bytes, aKeyStorageType.Offset, aKeyStorageType.Length);
			// C = H(T || element (4,1)) is the key for both containers in element 4.
			vbC = aDecryptHasher.HashFinal();
			FinByteBuffer	aKSCHost = aXirsak.GetBinaryElement(4, 2);
			FinByteBuffer	aKSCUser = aXirsak.GetBinaryElement(4, 3);
			// If either container is missing, the method returns without adding a key or contact.
			if (aKSCHost == null || aKSCUser == null)
				return;	// No Key-Strength-Container available!

			_DecryptWithT(aKSCHost.Bytes, aKSCHost.Offset, aKSCHost.Length, vbC);
			vbEsc = _DecryptWithT(aKSCUser.Bytes, aKSCUser.Offset, aKSCUser.Length, vbC);

			if (sKeySource == "U")
			{
				// Get Key-Strength-Modulus-Multiplier
				FinByteBuffer	aKSMM = aXirsak.GetBinaryElement(5, 1);

				aDecryptHasher.Initialize();
				aDecryptHasher.HashCore(vbFileSC);
				aDecryptHasher.HashCore(aKSMM.Bytes, aKSMM.Offset, aKSMM.Length);
				byte[]	vbMC = aDecryptHasher.HashFinal();
				FinByteBuffer	aKSCMHost = aXirsak.GetBinaryElement(5, 2);

				if (aKSCMHost == null)
					return;	// No Key-Strength-Container-Modulus available!
				
				vbEps = _DecryptWithT(aKSCMHost.Bytes, aKSCMHost.Offset, aKSCMHost.Length, vbMC);
			}

			FinSecureKey	aKey;
			int				nKeySize;

			// The size is at least 96: a 64-byte vbEsc gives 96, a 128-byte one gives 128.
			nKeySize = (vbEsc.Length > 96) ? vbEsc.Length : 96;

			aKey = new FinSecureKey(vbEsc, vbEps, nKeySize);

			aKey.CountryCode	= aXirsak.GetStringElement(2, 1);
			aKey.BankCode		= aXirsak.GetStringElement(2, 2);
			aKey.UserID			= aXirsak.GetStringElement(2, 3);

			aKey.KeyType		= eKeyType;
			aKey.KeyNumber		= aXirsak.GetIntegerElement(2, 5);
			aKey.KeyVersion		= aXirsak.GetIntegerElement(2, 6);
			// The last selector character sets the state: 'A' is active, 'T' is passive.
			switch (sSelector[sSelector.Length - 1])
			{
				case 'A':	aKey.KeyState = FinSecureKeyState.Active; break;
				case 'T':	aKey.KeyState = FinSecureKeyState.Passive; break;
				default:
					throw new FinSecurityException(FinSecurityExceptionCode.BrokenKeyFile,
						"FinSecurityMediaFST: Unknown key status!");
			}
			aKey.OperationMode	= eOpMode;

			AddKey(aKey, false);

			// A user ciphering key also records a contact that carries the user name given to
			// OnLoadKeyFile.
			if (eKeyType == FinSecureKeyType.UserCipheringKey)
			{
				FinContact	aContact;

				aContact = CreateContact();
				aContact.CountryCode = aKey.CountryCode;
				aContact.BankCode = aKey.BankCode;
				aContact.UserID = aKey.UserID;
				aContact["UserName"] = this.m_sUserName;
				AddContact(aContact);
			}
		}

		/// <summary>
		/// The secret is hashed once more, so decrypting under T really uses H(T). The first 20
		/// plaintext bytes are dropped and only the rest is returned.
		/// </summary>
		private static byte[] _DecryptDataEntry(FstDataEntry aDataEntry, byte[] vbSC)
		{
			CryRipeMD160	aDecryptHasher;

			aDecryptHasher = new CryRipeMD160();
			aDecryptHasher.Initialize();
			aDecryptHasher.HashCore(vbSC);
			byte[]	vbT;
			vbT = aDecryptHasher.HashFinal();

			byte[]	vbPlain;
			vbPlain = _DecryptWithT(aDataEntry.Data, aDataEntry.Offset, aDataEntry.Length, vbT);

			if (vbPlain.Length < 20)
				throw new FinSecurityException(FinSecurityExceptionCode.BrokenKeyFile,
					"FinSecurityMediaFST: Plain data too short!");

			byte[]	vbRet;

			vbRet = new byte[vbPlain.Length - 20];
			Buffer.BlockCopy(vbPlain, 20, vbRet, 0, vbRet.Length);
			return vbRet;
		}

		/// <summary>
		/// Data is decrypted into a new buffer; the file buffer stays as read, so that a retry with
		/// another passphrase works on the stored data.
		/// </summary>
		private static byte[] _DecryptWithT(byte[] vbData, int nOffset, int nLength, byte[] vbT)
		{
			// Decryption works in 8-byte blocks, so the length must be a nonzero multiple of 8.
			if (nLength == 0 || (nLength & 0x07) != 0x00)
				throw new FinSecurityException(FinSecurityExceptionCode.BrokenKeyFile,
					"FinSecurityMediaFST: Bad encrypted length!");

			byte[]	vbK1 = new byte[16];
			int		nIdx;

			// K1 is bytes 2..9 and 11..18 of the 20-byte hash.
			for (nIdx = 0; nIdx < 8; nIdx++)
			{
				vbK1[nIdx]		= vbT[nIdx + 2];
				vbK1[nIdx + 8]	= vbT[nIdx + 11];
			}

			byte[]	vbK2 = new byte[8];

			// K2 uses hash bytes 19, 0, 10 and 1 plus XORs of neighbouring pairs. With
			// vbT[19]=0x12 and vbT[0]=0x34: K2[7]=0x12, K2[6]=0x12^0x34=0x26, K2[5]=0x34.
			vbK2[7] = vbT[ 19];
			vbK2[6] = (byte)(vbK2[7] ^ vbT[ 0]);
			vbK2[5] = vbT[ 0];
			vbK2[4] = (byte)(vbK2[5] ^ vbT[10]);
			vbK2[3] = vbT[10];
			vbK2[2] = (byte)(vbK2[3] ^ vbT[ 1]);
			vbK2[1] = vbT[ 1];
			vbK2[0] = (byte)(vbK2[1] ^ vbT[19]);

			CryTrippleDES		aDES;

			aDES = new CryTrippleDES();
			aDES.Initialize(vbK1, vbK2, false);

			byte[]	vbPlain = new byte[nLength];

			for (nIdx = 0; nIdx < nLength; nIdx += 8)
			{
				aDES.CryptBlock(vbData, nOffset + nIdx, vbPlain, nIdx);
			}

			byte	cLastByte;

			cLastByte = vbPlain[nLength - 1];

			// A last byte from 1 to 8 is taken as a pad count and that many bytes are cut. For 16
			// bytes ending in 0x03, 13 bytes are returned. Any other last byte leaves the length
			// unchanged.
			if (cLastByte >= 0x01 && cLastByte <= 0x08 &&
				nLength >= cLastByte)
			{
				nLength -= cLastByte;
			}
			byte[]	vbRet;

			vbRet = new byte[nLength];
			Buffer.BlockCopy(vbPlain, 0, vbRet, 0, nLength);
			return vbRet;
		}
		#endregion // Private Methods

		#region Private Members
		/// <summary>
		/// Filled by OnSelectKeyFile in file order; read by _FindEntry and OnLoadKeyFile; emptied
		/// by OnRelease.
		/// </summary>
		private System.Collections.ArrayList m_vFstDataEntries;
		/// <summary>
		/// Set by OnLoadKeyFile before any hashing, because _AddKey copies it into contacts.
		/// </summary>
		private string						 m_sUserName;
		#endregion // Private Members
	}
}
