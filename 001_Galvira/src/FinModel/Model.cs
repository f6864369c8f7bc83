/*
 * Keeps the user's data store: a 56-byte key file in the data folder holds a password hash, a
 * remaining-attempts counter, the creation time and a 24-byte master key encrypted under a key
 * derived from the password. The constructor loads that file and sets State. InitPassword,
 * MigrateRegistry with MigratePassword, or VerifyPassword then move it to Ready. After that,
 * Encrypt, Decrypt, OpenFile and CreateFile use the in-memory master key. Collections of accounts,
 * contacts, logs, payees, outbox, TAN lists, memos and options are built on first access below the
 * data folder, and static helpers normalise names and account numbers.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Galvira.Crypto;
using Galvira.Swift;

namespace Galvira.FinModel
{
	// Root of the data model. Holds the data paths, the password protected
	// master key and lazily creates the various data collections.
	internal partial class Model
	{
		private const int MAXPASSWORDATTEMPTS = 10;

		/// <summary>
		/// Without a readable key file, State stays Init, leaving setup to InitPassword or
		/// MigrateRegistry. A store whose hash matches the empty password opens straight to Ready.
		/// Otherwise it waits in Verify, or in Locked once the stored attempt counter has reached
		/// zero.
		/// </summary>
		internal Model(string sDataPath)
		{
			m_sDataPath = sDataPath;
			m_sCryptPath = Path.Combine(m_sDataPath, "FinModel.crypt");
			m_sEtcPath = Path.Combine(m_sDataPath, "Etc");
			// The Etc folder is created here because the XML-backed collections below load their
			// files from it without creating it themselves.
			Directory.CreateDirectory(m_sEtcPath);
			m_nState = ModelState.Init;
			m_tCreationDate = DateTime.Now;

			bool fLoaded = _LoadCrypt();
			if (fLoaded)
			{
				if (_VerifyPassHash(""))
				{
					m_sPassword = "";
					m_vbMyKey = _DecryptMyKey(m_vbCrypt, m_sPassword);
					m_nState = ModelState.Ready;
					return;
				}
				m_nState = (m_nAttempts > 0) ? ModelState.Verify : ModelState.Locked;
			}
		}

		// Properties ----------------------------------------

		internal string DataPath
		{
			get { return m_sDataPath; }
		}

		internal ModelState State
		{
			get { return m_nState; }
		}

		internal DateTime CreationDate
		{
			get { return m_tCreationDate; }
		}

		internal int Attempts
		{
			get { return m_nAttempts; }
		}

		/// <summary>
		/// OnlineContact uses this to decide whether a PIN may be saved and whether stored TAN
		/// lists are used.
		/// </summary>
		internal bool HasPassword
		{
			get { return m_sPassword != ""; }
		}

		internal string Password
		{
			get { return m_sPassword; }
		}

		// Password handling ----------------------------------------

		internal void MigrateRegistry(string sPassHashBase64, string sCryptBase64, string sOemName, DateTime tWelcomeDate)
		{
			// Imports a key held in the older format. The old wrapping key is a RIPEMD-160 digest
			// over a 16-byte salt, the given password hash, the welcome date's ticks and the
			// UTF-16 OEM name, widened to 24 bytes by _KeyFromHash.
			m_vbPassHash = Convert.FromBase64String(sPassHashBase64);
			byte[] vbOldCrypt = Convert.FromBase64String(sCryptBase64);
			byte[] vbMigrateSalt = new byte[16];
			byte[] vbWelcomeTicks = BitConverter.GetBytes(tWelcomeDate.Ticks);
			byte[] vbOemName = Encoding.Unicode.GetBytes(sOemName);

			CryDigest aDigest = new CryRipeMD160();
			aDigest.HashCore(vbMigrateSalt);
			aDigest.HashCore(m_vbPassHash);
			aDigest.HashCore(vbWelcomeTicks);
			aDigest.HashCore(vbOemName);
			byte[] vbHash = aDigest.HashFinal();
			byte[] vbOldKey = _KeyFromHash(vbHash);

			// The 24-byte master key is unwrapped as three separate 8-byte blocks. The welcome
			// date becomes the creation date, and the attempt counter starts full.
			m_vbMyKey = new byte[24];
			CryTrippleDES aDes = new CryTrippleDES();
			aDes.Initialize(vbOldKey, null, false);
			aDes.CryptBlock(vbOldCrypt, 0, m_vbMyKey, 0);
			aDes.CryptBlock(vbOldCrypt, 8, m_vbMyKey, 8);
			aDes.CryptBlock(vbOldCrypt, 16, m_vbMyKey, 16);

			m_nAttempts = MAXPASSWORDATTEMPTS;
			m_tCreationDate = tWelcomeDate;

			// If the imported hash matches the empty password, the key is rewrapped under it and
			// saved at once. Otherwise State becomes Migrate, and nothing is written until
			// MigratePassword succeeds.
			if (_VerifyPassHash(""))
			{
				m_sPassword = "";
				m_vbCrypt = _EncryptMyKey(m_vbMyKey, m_sPassword);
				_SaveCrypt();
				m_nState = ModelState.Ready;
				return;
			}
			m_nState = ModelState.Migrate;
		}

		internal bool MigratePassword(string sPassword)
		{
			// A wrong password only returns false here; unlike VerifyPassword, it does not reduce
			// the attempt counter.
			if (_VerifyPassHash(sPassword))
			{
				m_sPassword = sPassword;
				m_nAttempts = MAXPASSWORDATTEMPTS;
				m_vbCrypt = _EncryptMyKey(m_vbMyKey, m_sPassword);
				_SaveCrypt();
				m_nState = ModelState.Ready;
				return true;
			}
			return false;
		}

		internal void InitPassword(string sPassword)
		{
			// Starts a new store: sets the hash, a full attempt counter and a master key from
			// GenerateKeys, wraps that key under the password and writes the key file.
			m_sPassword = sPassword;
			m_vbPassHash = _ComputePassHash(m_sPassword);
			m_nAttempts = MAXPASSWORDATTEMPTS;
			m_vbMyKey = CryTrippleDES.GenerateKeys(3);
			m_vbCrypt = _EncryptMyKey(m_vbMyKey, m_sPassword);
			_SaveCrypt();
			m_nState = ModelState.Ready;
		}

		internal bool VerifyPassword(string sPassword)
		{
			// The master key is unwrapped only when coming from Verify; in Ready a correct
			// password just updates Password. The key file is rewritten only when the counter
			// actually changes.
			bool fVerified = _VerifyPassHash(sPassword);
			if (fVerified)
			{
				m_sPassword = sPassword;
				if (m_nState == ModelState.Verify)
				{
					m_vbMyKey = _DecryptMyKey(m_vbCrypt, m_sPassword);
					m_nState = ModelState.Ready;
				}
				if (m_nAttempts != MAXPASSWORDATTEMPTS)
				{
					m_nAttempts = MAXPASSWORDATTEMPTS;
					_SaveCrypt();
				}
			}
			else
			{
				// Each failure is written to the key file at once, so restarting does not restore
				// attempts. After ten failures without a success in between, State becomes Locked.
				m_nAttempts--;
				_SaveCrypt();
				if (m_nAttempts == 0)
					m_nState = ModelState.Locked;
			}
			return fVerified;
		}

		internal void ChangePassword(string sPassword)
		{
			// The master key itself is kept and only rewrapped, so strings and files already
			// encrypted with it stay readable.
			m_sPassword = sPassword;
			m_vbPassHash = _ComputePassHash(m_sPassword);
			m_nAttempts = MAXPASSWORDATTEMPTS;
			m_vbCrypt = _EncryptMyKey(m_vbMyKey, m_sPassword);
			_SaveCrypt();
		}

		// Encryption ----------------------------------------

		internal string Encrypt(string sPlainText)
		{
			// Text is UTF-16 encoded and padded to the next multiple of 8 with 1 to 8 extra bytes,
			// the last of which stores the pad count. For example, 2 characters give 4 bytes, (4 +
			// 8) & 0x7FFFFFF8 = 8, padding 4; 4 characters give 8 bytes, length 16, padding 8.
			int nPlainLength = Encoding.Unicode.GetByteCount(sPlainText);
			int nCryptLength = (nPlainLength + 8) & 0x7FFFFFF8;
			int nPadding = nCryptLength - nPlainLength;

			byte[] vbData = new byte[nCryptLength];
			Encoding.Unicode.GetBytes(sPlainText, 0, sPlainText.Length, vbData, 0);
			vbData[nCryptLength - 1] = (byte)nPadding;

			CryTrippleDES aDes = new CryTrippleDES();
			aDes.Initialize(m_vbMyKey, null, true);
			// Each 8-byte block goes through CryptBlock on its own, in place, with the master key,
			// and the whole buffer is returned as Base64.
			for (int i = 0; i < nCryptLength; i += 8)
				aDes.CryptBlock(vbData, i, vbData, i);

			return Convert.ToBase64String(vbData, 0, vbData.Length);
		}

		internal string Decrypt(string sCipherText)
		{
			// Returns null when the data is not a whole number of 8-byte blocks, or when the
			// decrypted last byte is not a pad count from 1 to 8. Text that is not valid Base64
			// makes Convert.FromBase64String throw instead.
			byte[] vbData = Convert.FromBase64String(sCipherText);
			if (vbData.Length % 8 != 0)
				return null;

			CryTrippleDES aDes = new CryTrippleDES();
			aDes.Initialize(m_vbMyKey, null, false);
			for (int i = 0; i < vbData.Length; i += 8)
				aDes.CryptBlock(vbData, i, vbData, i);

			int nPadding = vbData[vbData.Length - 1];
			if (nPadding > 8 || nPadding == 0)
				return null;

			return Encoding.Unicode.GetString(vbData, 0, vbData.Length - nPadding);
		}

		// Files ----------------------------------------

		internal Stream OpenFile(string sFilename)
		{
			Stream aStream = null;
			try
			{
				// Files are recognised by an 8-byte ASCII marker. With the marker, the rest is
				// read through a CryInputStream using the master key; without it, the stream is
				// rewound and returned as plain data. A file shorter than 8 bytes cannot match and
				// is returned plain.
				byte[] vbHeader = new byte[8];
				aStream = new FileStream(sFilename, FileMode.Open, FileAccess.Read);
				aStream.Read(vbHeader, 0, 8);
				if (Encoding.ASCII.GetString(vbHeader, 0, 8) == "CRYPT000")
					aStream = new CryInputStream(aStream, m_vbMyKey);
				else
					aStream.Seek(0L, SeekOrigin.Begin);
			}
			catch
			{
				// On any failure the underlying file is closed before the exception is rethrown,
				// so a failed call leaves no handle open.
				if (aStream != null)
				{
					aStream.Close();
					aStream = null;
				}
				throw;
			}
			return aStream;
		}

		internal Stream CreateFile(string sFilename, bool fEncrypt)
		{
			Stream aStream = null;
			try
			{
				// FileMode.Create truncates an existing file. With fEncrypt set, the marker that
				// OpenFile checks is written in clear before the CryOutputStream wraps the file,
				// so both methods must use the same marker.
				aStream = new FileStream(sFilename, FileMode.Create, FileAccess.Write);
				if (fEncrypt)
				{
					byte[] vbHeader = Encoding.ASCII.GetBytes("CRYPT000");
					aStream.Write(vbHeader, 0, 8);
					aStream = new CryOutputStream(aStream, m_vbMyKey);
				}
			}
			catch
			{
				if (aStream != null)
				{
					aStream.Close();
					aStream = null;
				}
				throw;
			}
			return aStream;
		}

		// Collections ----------------------------------------

		internal Accts Accts
		{
			get
			{
				// Each collection is created once per Model on first access. Folder-based ones get
				// their folder created; XML-based ones load their file from Etc.
				if (m_aAccts == null)
				{
					string sPath = Path.Combine(m_sDataPath, "Accounts");
					Directory.CreateDirectory(sPath);
					m_aAccts = new Accts(this, sPath);
				}
				return m_aAccts;
			}
		}

		internal OnlineContacts Contacts
		{
			get
			{
				if (m_aContacts == null)
				{
					string sPath = Path.Combine(m_sDataPath, "Contacts");
					Directory.CreateDirectory(sPath);
					m_aContacts = new OnlineContacts(this, sPath);
				}
				return m_aContacts;
			}
		}

		internal Logging Logging
		{
			get
			{
				if (m_aLogging == null)
				{
					string sPath = Path.Combine(m_sDataPath, "Traces");
					Directory.CreateDirectory(sPath);
					m_aLogging = new Logging(this, sPath);
				}
				return m_aLogging;
			}
		}

		internal Payees Payees
		{
			get
			{
				if (m_aPayees == null)
				{
					string sPath = Path.Combine(m_sEtcPath, "Payees.xml");
					m_aPayees = new Payees(this);
					m_aPayees.Load(sPath);
				}
				return m_aPayees;
			}
		}

		internal Outbox Outbox
		{
			get
			{
				if (m_aOutbox == null)
				{
					string sPath = Path.Combine(m_sEtcPath, "Outbox.xml");
					m_aOutbox = new Outbox(this);
					m_aOutbox.Load(sPath);
				}
				return m_aOutbox;
			}
		}

		internal TanLists TanLists
		{
			get
			{
				if (m_aTanLists == null)
				{
					string sPath = Path.Combine(m_sDataPath, "TanLists");
					Directory.CreateDirectory(sPath);
					m_aTanLists = new TanLists(this, sPath);
				}
				return m_aTanLists;
			}
		}

		internal Memos Memos
		{
			get
			{
				if (m_aMemos == null)
				{
					string sPath = Path.Combine(m_sEtcPath, "Memos.xml");
					m_aMemos = new Memos(this);
					m_aMemos.Load(sPath);
				}
				return m_aMemos;
			}
		}

		internal Options Options
		{
			get
			{
				if (m_aOptions == null)
				{
					string sPath = Path.Combine(m_sEtcPath, "Options.xml");
					m_aOptions = new Options(this);
					m_aOptions.Load(sPath);
				}
				return m_aOptions;
			}
		}

		// Methods ----------------------------------------

		internal void AddNewSyncAccts(OnlineContact aContact, IList vaNewAccts)
		{
			// Adds synchronised accounts whose IBAN is not yet known. Only EUR accounts are added,
			// and the user is asked once, before the first one. Answering No stops the loop, so
			// later accounts in the list are skipped too.
			Accts aAccts = this.Accts;
			bool fConfirmed = false;

			foreach (Acct aNewAcct in vaNewAccts)
			{
				if (aNewAcct.IBAN.IsNull)
				{
					try
					{
						// An account without an IBAN gets one built from its own fields; if that
						// constructor throws, the country code XX is used instead.
						aNewAcct.IBAN = new SwiftIBAN(aNewAcct.CountryCode, aNewAcct.BankCode, aNewAcct.AcctNo);
					}
					catch
					{
						aNewAcct.IBAN = new SwiftIBAN("XX", aNewAcct.BankCode, aNewAcct.AcctNo);
					}
				}

				if (aAccts.GetAcctByIBAN(aNewAcct.IBAN) == null)
				{
					// Make the account name unique, but keep it within 30 characters.
					string sBaseName = aNewAcct.AcctName;
					if (sBaseName == null || sBaseName.Length == 0)
						sBaseName = aNewAcct.AcctNo;

					// For example, with Giro and Giro 2 already present, the loop ends at Giro 3;
					// a 30-character base with suffix 2 keeps its first 28 characters.
					string sAcctName = sBaseName;
					int nSuffix = 2;
					while (aAccts.GetAcctByName(sAcctName) != null)
					{
						string sSuffix = " " + nSuffix.ToString();
						if (sBaseName.Length + sSuffix.Length > 30)
							sAcctName = sBaseName.Substring(0, 30 - sSuffix.Length) + sSuffix;
						else
							sAcctName = sBaseName + sSuffix;
						nSuffix++;
					}
					// The unique name is written back even for accounts that are then not added
					// because their currency is not EUR.
					aNewAcct.AcctName = sAcctName;

					if (aNewAcct.Currency == "EUR")
					{
						if (!fConfirmed)
						{
							DialogResult nResult = FinApplication.ShowMessage("Model_NewAccts");
							if (nResult == DialogResult.No)
								break;
							fConfirmed = true;
						}
						aAccts.AddAcct(aNewAcct);
					}
				}
			}
		}

		internal bool AcctSupptsOrder(Acct aAcct, string sOrderTag)
		{
			// An account with no contact name, or whose contact is not found, supports no orders.
			string sContactName = aAcct.ContactName;
			if (sContactName == null)
				return false;

			OnlineContact aContact = Contacts.FindContact(sContactName);
			if (aContact == null)
				return false;

			return aContact.SupportsOrder(aAcct, sOrderTag);
		}

		internal string[] GetOrderingCustAcctList(string[] vsOrderTags)
		{
			// Each account is listed at most once, in AcctsList order, if it supports any of the
			// tags. An empty result comes back as null, not as an empty array.
			ArrayList vsAcctNames = new ArrayList();
			IList vaAccts = this.Accts.AcctsList;
			for (int i = 0; i < vaAccts.Count; i++)
			{
				Acct aAcct = (Acct)vaAccts[i];
				for (int j = 0; j < vsOrderTags.Length; j++)
				{
					if (AcctSupptsOrder(aAcct, vsOrderTags[j]))
					{
						vsAcctNames.Add(aAcct.AcctName);
						break;
					}
				}
			}

			if (vsAcctNames.Count > 0)
				return (string[])vsAcctNames.ToArray(typeof(string));
			return null;
		}

		internal void EraseAllPinsTans()
		{
			// Clears the saved PIN of every contact and deletes every TAN list.
			foreach (OnlineContact aContact in Contacts.ContactsList)
				aContact.Pin = null;
			this.TanLists.DeleteAllTanLists();
		}

		internal void RenameContact(string sOldContactName, string sNewContactName)
		{
			// Only the references held by accounts and TAN lists are rewritten, each changed item
			// being saved at once; the contact object itself is not touched here.
			foreach (Acct aAcct in this.Accts.AcctsList)
			{
				if (aAcct.ContactName == sOldContactName)
				{
					aAcct.ContactName = sNewContactName;
					aAcct.Save();
				}
			}
			foreach (TanList aTanList in this.TanLists.TanListsList)
			{
				if (aTanList.ContactName == sOldContactName)
				{
					aTanList.ContactName = sNewContactName;
					aTanList.Save();
				}
			}
		}

		// String helpers ----------------------------------------

		internal static string Trim(string s)
		{
			// Returns null for null, empty or all-whitespace input, so callers test one value for
			// missing text.
			if (s != null)
			{
				s = s.Trim();
				if (s.Length == 0)
					s = null;
			}
			return s;
		}

		internal static string Trim(string s, int nMaxLength)
		{
			// Truncates before trimming, so the result can be shorter than nMaxLength: " abcd"
			// with 3 becomes " ab" and then "ab".
			if (s != null)
			{
				if (s.Length > nMaxLength)
					s = s.Substring(0, nMaxLength);
				s = s.Trim();
				if (s.Length == 0)
					s = null;
			}
			return s;
		}

		internal static bool SameAcctNo(string sAcctNo1, string sAcctNo2)
		{
			// Compares account numbers ignoring leading zeros, so 00123 equals 123; null on either
			// side never matches.
			if (sAcctNo1 == null || sAcctNo2 == null)
				return false;

			sAcctNo1 = sAcctNo1.TrimStart(new char[] { '0' });
			sAcctNo2 = sAcctNo2.TrimStart(new char[] { '0' });
			return sAcctNo1 == sAcctNo2;
		}

		internal static string ToTitleCaps(string sText)
		{
			sText = Trim(sText);
			if (sText == null)
				return null;

			// Runs of whitespace become one space, the ends being trimmed already. A letter after
			// any non-letter is upper-cased and later letters are lower-cased, so hELLO
			// wORLD-foo 3rd becomes Hello World-Foo 3Rd.
			StringBuilder sb = new StringBuilder(sText.Length);
			CapsState nState = CapsState.Null;
			for (int i = 0; i < sText.Length; i++)
			{
				char ch = sText[i];
				if (char.IsWhiteSpace(ch))
				{
					if (nState == CapsState.WhiteSpace)
						continue;
					nState = CapsState.WhiteSpace;
					ch = ' ';
				}
				else if (char.IsLetter(ch))
				{
					if (nState == CapsState.Letter)
						ch = char.ToLower(ch);
					else
						ch = char.ToUpper(ch);
					nState = CapsState.Letter;
				}
				else
				{
					nState = CapsState.Other;
				}
				sb.Append(ch);
			}
			return sb.ToString();
		}

		internal static string ToSentenceCaps(string sText)
		{
			sText = Trim(sText);
			if (sText == null)
				return null;

			StringBuilder sb = new StringBuilder(sText.Length);
			// Only a letter in the very first position is upper-cased, because the state leaves
			// Null after the first character; all other letters are lower-cased. So (hello World)
			// becomes (hello world), and hello World becomes Hello world.
			CapsState nState = CapsState.Null;
			for (int i = 0; i < sText.Length; i++)
			{
				char ch = sText[i];
				if (char.IsWhiteSpace(ch))
				{
					if (nState == CapsState.WhiteSpace)
						continue;
					nState = CapsState.WhiteSpace;
					ch = ' ';
				}
				else if (char.IsLetter(ch))
				{
					if (nState == CapsState.Null)
						ch = char.ToUpper(ch);
					else
						ch = char.ToLower(ch);
					nState = CapsState.Letter;
				}
				else
				{
					nState = CapsState.Other;
				}
				sb.Append(ch);
			}
			return sb.ToString();
		}

		// Key file ----------------------------------------

		private void _SaveCrypt()
		{
			// The 56-byte layout is: password hash at bytes 0 to 19, attempt counter as Int32 at
			// 20, wrapped master key at 24 to 47, and creation ticks XORed with a fixed constant
			// at 48. _LoadCrypt undoes the XOR with the same constant.
			byte[] vbData = new byte[56];
			Buffer.BlockCopy(m_vbPassHash, 0, vbData, 0, 20);
			Buffer.BlockCopy(BitConverter.GetBytes(m_nAttempts), 0, vbData, 20, 4);
			Buffer.BlockCopy(m_vbCrypt, 0, vbData, 24, 24);
			Buffer.BlockCopy(BitConverter.GetBytes(m_tCreationDate.Ticks ^ 3344425527670686609L), 0, vbData, 48, 8);
			using (FileStream aStream = File.Create(m_sCryptPath))
			{
				aStream.Write(vbData, 0, vbData.Length);
				aStream.Close();
			}
		}

		// Reads back what _SaveCrypt writes; no file (or not 56 bytes) means no store yet.
		private bool _LoadCrypt()
		{
			if (!File.Exists(m_sCryptPath))
				return false;

			byte[] vbData = File.ReadAllBytes(m_sCryptPath);
			if (vbData.Length != 56)
				return false;

			m_vbPassHash = new byte[20];
			Buffer.BlockCopy(vbData, 0, m_vbPassHash, 0, 20);
			m_nAttempts = BitConverter.ToInt32(vbData, 20);
			m_vbCrypt = new byte[24];
			Buffer.BlockCopy(vbData, 24, m_vbCrypt, 0, 24);
			m_tCreationDate = new DateTime(BitConverter.ToInt64(vbData, 48) ^ 3344425527670686609L);
			return true;
		}

		private static byte[] _DecryptMyKey(byte[] vbCrypt, string sPassword)
		{
			// Unwraps the three 8-byte blocks with the password-derived key and returns null when
			// the result fails the odd-parity check.
			byte[] vbCryptKey = _DeriveCryptKey(sPassword);
			byte[] vbMyKey = new byte[24];
			CryTrippleDES aDes = new CryTrippleDES();
			aDes.Initialize(vbCryptKey, null, false);
			aDes.CryptBlock(vbCrypt, 0, vbMyKey, 0);
			aDes.CryptBlock(vbCrypt, 8, vbMyKey, 8);
			aDes.CryptBlock(vbCrypt, 16, vbMyKey, 16);
			if (!CryTrippleDES.IsOddParity(vbMyKey))
				return null;
			return vbMyKey;
		}

		private static byte[] _EncryptMyKey(byte[] vbMyKey, string sPassword)
		{
			// Inverse of _DecryptMyKey; both derive the same key from the password, so what this
			// writes can be unwrapped by the constructor and VerifyPassword.
			byte[] vbCryptKey = _DeriveCryptKey(sPassword);
			byte[] vbCrypt = new byte[24];
			CryTrippleDES aDes = new CryTrippleDES();
			aDes.Initialize(vbCryptKey, null, true);
			aDes.CryptBlock(vbMyKey, 0, vbCrypt, 0);
			aDes.CryptBlock(vbMyKey, 8, vbCrypt, 8);
			aDes.CryptBlock(vbMyKey, 16, vbCrypt, 16);
			return vbCrypt;
		}

		private static byte[] _DeriveCryptKey(string sPassword)
		{
			// The wrapping key is a RIPEMD-160 digest over the salt and the UTF-16 password,
			// widened to 24 bytes.
			byte[] vbSalt = new byte[16];
			byte[] vbPassword = Encoding.Unicode.GetBytes(sPassword);
			CryDigest aDigest = new CryRipeMD160();
			aDigest.HashCore(vbSalt);
			aDigest.HashCore(vbPassword);
			byte[] vbHash = aDigest.HashFinal();
			return _KeyFromHash(vbHash);
		}

		private static byte[] _KeyFromHash(byte[] vbHash)
		{
			// The 20 digest bytes fill the key's first 20 bytes. Bytes 20 to 23 are each the XOR
			// of one group of five digest bytes (0-4, 5-9, 10-14, 15-19). MakeOddParity is then
			// applied to the whole 24-byte key.
			byte[] vbKey = new byte[24];
			for (int i = 0; i < 20; i++)
				vbKey[i] = vbHash[i];
			vbKey[20] = (byte)(vbHash[0] ^ vbHash[1] ^ vbHash[2] ^ vbHash[3] ^ vbHash[4]);
			vbKey[21] = (byte)(vbHash[5] ^ vbHash[6] ^ vbHash[7] ^ vbHash[8] ^ vbHash[9]);
			vbKey[22] = (byte)(vbHash[10] ^ vbHash[11] ^ vbHash[12] ^ vbHash[13] ^ vbHash[14]);
			vbKey[23] = (byte)(vbHash[15] ^ vbHash[16] ^ vbHash[17] ^ vbHash[18] ^ vbHash[19]);
			CryTrippleDES.MakeOddParity(vbKey);
			return vbKey;
		}

		private bool _VerifyPassHash(string sPassword)
		{
			// Returns false at the first of the 20 bytes that differs from the stored hash, so
			// m_vbPassHash must be loaded or set before any call.
			byte[] vbPassHash = _ComputePassHash(sPassword);
			for (int i = 0; i < 20; i++)
			{
				if (vbPassHash[i] != m_vbPassHash[i])
					return false;
			}
			return true;
		}

		private static byte[] _ComputePassHash(string sPassword)
		{
			// Digest of the salt and the UTF-16 password; the key file stores this digest, not the
			// password itself.
			byte[] vbSalt = new byte[16];
			byte[] vbPassword = Encoding.Unicode.GetBytes(sPassword);
			CryDigest aDigest = new CryRipeMD160();
			aDigest.Initialize();
			aDigest.HashCore(vbSalt);
			aDigest.HashCore(vbPassword);
			return aDigest.HashFinal();
		}

		// Member data ----------------------------------------

		private enum CapsState
		{
			/// <summary>
			/// Kind of the previous character seen by the caps helpers; Null means nothing has been
			/// read yet.
			/// </summary>
			Null = 0,
			Letter = 1,
			WhiteSpace = 2,
			Other = 3
		}

		private string m_sDataPath;
		private string m_sCryptPath;
		private string m_sEtcPath;
		private ModelState m_nState;
		/// <summary>
		/// 20-byte digest from _ComputePassHash, compared by _VerifyPassHash.
		/// </summary>
		private byte[] m_vbPassHash;
		private string m_sPassword;
		/// <summary>
		/// Remaining password attempts, persisted in the key file.
		/// </summary>
		private int m_nAttempts;
		/// <summary>
		/// Master key in clear, used by Encrypt, Decrypt and the file streams once it has been
		/// unwrapped, imported or generated.
		/// </summary>
		private byte[] m_vbMyKey;
		/// <summary>
		/// Master key as wrapped under the current password, the form written to the key file.
		/// </summary>
		private byte[] m_vbCrypt;
		private DateTime m_tCreationDate;
		private Accts m_aAccts;
		private OnlineContacts m_aContacts;
		private Logging m_aLogging;
		private Payees m_aPayees;
		private Outbox m_aOutbox;
		private TanLists m_aTanLists;
		private Memos m_aMemos;
		private Options m_aOptions;
	}
}
