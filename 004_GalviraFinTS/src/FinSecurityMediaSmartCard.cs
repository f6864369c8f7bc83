using System;
using System.Collections;
using System.Text;

using Galvira.SmartCard;
using Galvira.SmartCard.PcSc;
using Galvira.Swift;

namespace Galvira.FinTS
{
	/// <summary>
	/// Base class for smart card based security media.
	/// </summary>
	public abstract class FinSecurityMediaSmartCard: IFinSecurityMedia
	{
		/// <summary>
		/// Owned only between a successful Select and Release; Detect and a failed Select open
		/// their own manager and release its context in their finally blocks.
		/// </summary>
		private SCardResourceManager m_aCardResourceManager;
		/// <summary>
		/// Set by _SelectCard and cleared by _ReleaseCard; Detect, Select and Release rely on it
		/// being null whenever no card is held.
		/// </summary>
		private CardExpress m_aCard;
		/// <summary>
		/// Raw identifier returned by OnSelectCard; SecurityMediaID exposes it as hex, and it is
		/// null whenever no card is held.
		/// </summary>
		private byte[] m_vbID;
		private FinSecurityMediaState m_nState;
		/// <summary>
		/// Per-instance cache of keys read, stored, generated or activated; _FindKey searches it
		/// first, and Cancel and Release empty it.
		/// </summary>
		private ArrayList m_vKeys;
		/// <summary>
		/// Code page 1252 by default; subclasses may replace it through CardEncoding before fields
		/// are extracted or inserted.
		/// </summary>
		private Encoding m_aEncoding;

		/// <summary>
		/// Determines the number of available smart card readers.
		/// </summary>
		/// <returns>The number of smart card readers or -1, if the smart card subsystem is not available.</returns>
		public static int DetectSmartCardReaders()
		{
			// Stays empty if ListReaders adds nothing, so the method then returns 0, unlike -1
			// when no context could be established.
			ArrayList vReaders = new ArrayList();
			SCardResourceManager aCardResourceManager = _GetCardResourceManager();

			if (aCardResourceManager == null)
			{
				return -1;
			}

			try
			{
				aCardResourceManager.ListReaders(vReaders);
			}
			finally
			{
				// The context is always released, even when ListReaders throws, so no PC/SC
				// context is left open after a one-off count.
				aCardResourceManager.ReleaseContext();
				aCardResourceManager.Dispose();
				aCardResourceManager = null;
			}
			return vReaders.Count;
		}

		/// <summary>
		/// Detects a single smart card of any supported type.
		/// </summary>
		/// <param name="sSecMediaID">Receives the unique identifier of the detected security media.</param>
		/// <returns>The security media object, or null, if none or more than one smart card was detected.</returns>
		public static IFinSecurityMedia DetectSmartCard(out string sSecMediaID)
		{
			IFinSecurityMedia aMediaDDV;
			IFinSecurityMedia aMediaGDM;
			IFinSecurityMedia aMediaVRN;
			IFinSecurityMedia aMediaZKA;
			string[] vsDDV = null;
			string[] vsGDM = null;
			string[] vsVRN = null;
			string[] vsZKA = null;

			sSecMediaID = null;

			try
			{
				// A fresh instance of each card type is probed; each Detect requires its instance
				// to be in the Null state, which holds only for new objects.
				aMediaDDV = new FinSecurityMediaDDV();
				aMediaGDM = new FinSecurityMediaGDM();
				aMediaVRN = new FinSecurityMediaVRN();
				aMediaZKA = new FinSecurityMediaZKA();

				vsDDV = aMediaDDV.Detect();
				vsGDM = aMediaGDM.Detect();
				vsVRN = aMediaVRN.Detect();
				vsZKA = aMediaZKA.Detect();

				int nCount = 0;

				if (vsDDV != null)
				{
					nCount += vsDDV.Length;
				}
				if (vsGDM != null)
				{
					nCount += vsGDM.Length;
				}
				if (vsVRN != null)
				{
					nCount += vsVRN.Length;
				}
				if (vsZKA != null)
				{
					nCount += vsZKA.Length;
				}

				// Exactly one card across all types must be present. With two cards, even of
				// different types, null is returned rather than guessing which one the user means.
				if (nCount == 0 || nCount > 1)
				{
					return null;
				}

				// Only one array can be non-empty here because nCount is exactly 1, so the order
				// of these checks does not change the result.
				if (vsDDV != null && vsDDV.Length > 0)
				{
					sSecMediaID = vsDDV[0];
					return aMediaDDV;
				}
				if (vsGDM != null && vsGDM.Length > 0)
				{
					sSecMediaID = vsGDM[0];
					return aMediaGDM;
				}
				if (vsVRN != null && vsVRN.Length > 0)
				{
					sSecMediaID = vsVRN[0];
					return aMediaVRN;
				}
				if (vsZKA != null && vsZKA.Length > 0)
				{
					sSecMediaID = vsZKA[0];
					return aMediaZKA;
				}
			}
			catch {}
			return null;
		}

		public FinSecurityMediaSmartCard()
		{
			m_vKeys = new ArrayList();
			// Code page 1252 maps each character to one byte, so field lengths in characters and
			// in bytes agree in ExtractField and InsertField.
			m_aEncoding = Encoding.GetEncoding(1252);
		}

		// IFinSecurityMedia implementation

		/// <summary>
		/// Gets the type designator of the security media.
		/// </summary>
		public FinSecurityMediaType SecurityMediaType
		{
			get { return FinSecurityMediaType.SmartCard; }
		}

		/// <summary>
		/// Gets the security procedure procedure code.
		/// </summary>
		public string SecurityProcCode
		{
			get { return this.OnGetSecurityProcCode(); }
		}

		/// <summary>
		/// Gets a list of supported security procedure version numbers.
		/// </summary>
		public int[] SecurityProcVersions
		{
			get { return this.OnGetSecurityProcVersions(); }
		}

		/// <summary>
		/// Gets the current state of the security API.
		/// </summary>
		public FinSecurityMediaState State
		{
			get { return m_nState; }
		}

		/// <summary>
		/// Gets the physical identifier of the security media.
		/// </summary>
		public string SecurityMediaID
		{
			get
			{
				if (m_vbID == null) return null;
				return CardHex.FromByteArray(m_vbID);
			}
		}

		/// <summary>
		/// Gets the maximum number of contacts that can be stored.
		/// </summary>
		public int ContactCapacity
		{
			get { return this.OnGetContactCapacity(); }
		}

		/// <summary>
		/// Gets the capabilities of the selected security media.
		/// </summary>
		public FinSecurityMediaCaps Capabilities
		{
			get { return this.OnGetCapabilities(); }
		}

		/// <summary>
		/// Gets the minimum length of a passphrase.
		/// </summary>
		public int PassphraseMinLength
		{
			get { return this.OnGetPassphraseMinLength(); }
		}

		/// <summary>
		/// Gets the maximum length of a passphrase.
		/// </summary>
		public int PassphraseMaxLength
		{
			get { return this.OnGetPassphraseMaxLength(); }
		}

		/// <summary>
		/// Gets the passphrase flags.
		/// </summary>
		public FinSecurityMediaPassphraseFlags PassphraseFlags
		{
			get { return this.OnGetPassphraseFlags(); }
		}

		/// <summary>
		/// Detects security media.
		/// </summary>
		/// <returns>An <see langword="array"/> containing the unique identifiers of all detected media of the particular type, or null, if no media detected.</returns>
		public string[] Detect()
		{
			// Detect temporarily sets m_aCard and m_vbID through _SelectCard, so it must not run
			// while a card is held by this instance.
			if (this.State != FinSecurityMediaState.Null)
			{
				throw new InvalidOperationException();
			}
			ArrayList vMediaIDs = new ArrayList();
			// A private context is used and always released below, so Detect never leaves this
			// object holding a card or a context.
			SCardResourceManager aCardResourceManager = _GetCardResourceManager();

			if (aCardResourceManager == null)
			{
				// Null, not an empty array, signals that the smart card subsystem could not be
				// reached.
				return null;
			}

			try
			{
				ArrayList vReaders = new ArrayList();

				aCardResourceManager.ListReaders(vReaders);

				// No readers also gives null; a reader with no matching card gives an empty array
				// further down.
				if (vReaders.Count == 0)
				{
					return null;
				}

				foreach (string sReaderName in vReaders)
				{
					// Each reader is connected exclusively in turn; a card this subclass
					// recognises is released at once so the next reader can be probed.
					string sMediaID = _SelectCard(aCardResourceManager, sReaderName);

					if (sMediaID != null)
					{
						vMediaIDs.Add(sMediaID);
						_ReleaseCard();
					}
				}
			}
			finally
			{
				aCardResourceManager.ReleaseContext();
				aCardResourceManager.Dispose();
				aCardResourceManager = null;
			}
			// Empty array when readers exist but none holds a card of this type.
			return (string[])vMediaIDs.ToArray(typeof(string));
		}

		/// <summary>
		/// Creates security media.
		/// </summary>
		/// <param name="sSecurityMediaID">The unique identifier of the security media.</param>
		/// <param name="sUserName">The name or unique identifier of the user.</param>
		/// <param name="sPassphrase">The passphrase to decrypt the secret data stored on the security media.</param>
		public void Create(string sSecurityMediaID, string sUserName, string sPassphrase)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Selects a security media.
		/// </summary>
		/// <param name="sSecurityMediaID">The security media identifier.</param>
		/// <returns>One of the <see cref="FinAuthenticateResult"/> constants.</returns>
		public FinAuthenticateResult Select(string sSecurityMediaID)
		{
			// A null identifier would never match, because sMediaID == null for unrecognised
			// readers would succeed otherwise.
			if (sSecurityMediaID == null)
			{
				throw new ArgumentNullException();
			}

			if (this.State != FinSecurityMediaState.Null)
			{
				throw new InvalidOperationException();
			}

			SCardResourceManager aCardResourceManager = _GetCardResourceManager();

			if (aCardResourceManager == null)
			{
				return FinAuthenticateResult.NoSecurityMedia;
			}

			try
			{
				ArrayList vReaders = new ArrayList();

				aCardResourceManager.ListReaders(vReaders);

				// If ListReaders throws, the finally block still releases the context, and the
				// exception reaches the caller.
				foreach (string sReaderName in vReaders)
				{
					string sMediaID = _SelectCard(aCardResourceManager, sReaderName);

					// String comparison of the hex identifier; the first reader whose card matches
					// wins, and the card stays connected.
					if (sMediaID == sSecurityMediaID)
					{
						// Ownership of the context moves to this object; nulling the local stops
						// the finally block from releasing the context the held card needs.
						m_aCardResourceManager = aCardResourceManager;
						m_nState = FinSecurityMediaState.Selected;
						aCardResourceManager = null;

						return FinAuthenticateResult.Success;
					}

					// A recognised but different card was connected by _SelectCard, so it must be
					// released before the next reader is tried.
					if (sMediaID != null)
					{
						_ReleaseCard();
					}
				}
			}
			finally
			{
				if (aCardResourceManager != null)
				{
					aCardResourceManager.ReleaseContext();
					aCardResourceManager.Dispose();
					aCardResourceManager = null;
				}
			}
			// Reached when no reader holds the requested card; the context has already been
			// released in the finally block.
			return FinAuthenticateResult.NoSecurityMedia;
		}

		/// <summary>
		/// Authenticates the user against a selected security media.
		/// </summary>
		/// <param name="sUserName">The name or unique identifier of the user.</param>
		/// <param name="sPassphrase">The passphrase to decrypt the secret data stored on the security media.</param>
		/// <returns>One of the <see cref="FinAuthenticateResult"/> constants.</returns>
		public FinAuthenticateResult Authenticate(string sUserName, string sPassphrase)
		{
			if (sPassphrase == null)
			{
				throw new ArgumentNullException();
			}

			// Repeating the check after authentication is allowed; the state only moves forward on
			// the first success.
			if (this.State != FinSecurityMediaState.Selected && this.State != FinSecurityMediaState.Authenticated)
			{
				throw new InvalidOperationException();
			}

			// Length and character checks run before the card is touched, so a malformed
			// passphrase never uses up a card retry.
			if (!_CheckPin(sPassphrase))
			{
				return FinAuthenticateResult.BadPassphrase;
			}

			// Unlike InitPassphrase and ChangePassphrase, exceptions from the card reach the
			// caller here.
			FinAuthenticateResult nResult = this.OnVerifyPin(sPassphrase);

			// OnVerifyPinOK runs only on the Selected to Authenticated move, not on repeated
			// verification.
			if (this.State == FinSecurityMediaState.Selected && nResult == FinAuthenticateResult.Success)
			{
				m_nState = FinSecurityMediaState.Authenticated;
				this.OnVerifyPinOK();
			}
			return nResult;
		}

		/// <summary>
		/// Administratively authenticates the user against a selected security media.
		/// </summary>
		/// <param name="sUserName">The name or unique identifier of the user.</param>
		/// <param name="sAdminPassphrase">The administrative passphrase to access unused contact records on the security media.</param>
		/// <returns>One of the <see cref="FinAuthenticateResult"/> constants.</returns>
		public FinAuthenticateResult AuthenticateAdmin(string sUserName, string sAdminPassphrase)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Initializes the passphrase of a selected security media.
		/// </summary>
		/// <param name="sUserName">The name or unique identifier of the user.</param>
		/// <param name="sPassphrase">The passphrase to decrypt the secret data stored on the security media.</param>
		/// <returns>One of the <see cref="FinAuthenticateResult"/> constants.</returns>
		public FinAuthenticateResult InitPassphrase(string sUserName, string sPassphrase)
		{
			if (sPassphrase == null)
			{
				throw new ArgumentNullException();
			}

			if (this.State != FinSecurityMediaState.Selected)
			{
				throw new InvalidOperationException();
			}

			// InitPassphrase needs Selected only; an already authenticated medium is rejected by
			// the state check above.
			if (!_CheckPin(sPassphrase))
			{
				return FinAuthenticateResult.BadPassphrase;
			}

			FinAuthenticateResult nResult = FinAuthenticateResult.NoSecurityMedia;

			try
			{
				nResult = this.OnInitPin(sPassphrase);
			}
			catch {}

			if (this.State == FinSecurityMediaState.Selected && nResult == FinAuthenticateResult.Success)
			{
				m_nState = FinSecurityMediaState.Authenticated;
				this.OnVerifyPinOK();
			}
			return nResult;
		}

		/// <summary>
		/// Changes the passphrase of a selected security media.
		/// </summary>
		/// <param name="sUserName">The name or unique identifier of the user.</param>
		/// <param name="sOldPassphrase">The old passphrase to decrypt the data stored on the security media.</param>
		/// <param name="sNewPassphrase">The new passphrase to encrypt the data stored on the security media.</param>
		/// <returns>One of the <see cref="FinAuthenticateResult"/> constants.</returns>
		public FinAuthenticateResult ChangePassphrase(string sUserName, string sOldPassphrase, string sNewPassphrase)
		{
			if (sOldPassphrase == null || sNewPassphrase == null)
			{
				throw new ArgumentNullException();
			}

			if (this.State != FinSecurityMediaState.Selected && this.State != FinSecurityMediaState.Authenticated)
			{
				throw new InvalidOperationException();
			}

			// Both passphrases must meet the medium's length and character rules; a bad old one is
			// reported as BadPassphrase without asking the card.
			if (!_CheckPin(sOldPassphrase) || !_CheckPin(sNewPassphrase))
			{
				return FinAuthenticateResult.BadPassphrase;
			}

			FinAuthenticateResult nResult = FinAuthenticateResult.NoSecurityMedia;

			try
			{
				nResult = this.OnChangePin(sOldPassphrase, sNewPassphrase);
			}
			catch {}

			// A successful change also proves the old passphrase, so a Selected medium becomes
			// Authenticated.
			if (this.State == FinSecurityMediaState.Selected && nResult == FinAuthenticateResult.Success)
			{
				m_nState = FinSecurityMediaState.Authenticated;
				this.OnVerifyPinOK();
			}
			return nResult;
		}

		/// <summary>
		/// Cancels modifying changes.
		/// </summary>
		public void Cancel()
		{
			if (this.State != FinSecurityMediaState.Selected && this.State != FinSecurityMediaState.Authenticated)
			{
				throw new InvalidOperationException();
			}
			// Dropping cached keys forces ObtainKey to read from the card again; the card stays
			// selected and connected.
			m_vKeys.Clear();
			m_nState = FinSecurityMediaState.Selected;
		}

		/// <summary>
		/// Closes the security media.
		/// </summary>
		public void Release()
		{
			// _ReleaseCard is skipped in the Null state, where m_aCard is null after Detect or a
			// failed Select.
			if (this.State == FinSecurityMediaState.Selected || this.State == FinSecurityMediaState.Authenticated)
			{
				_ReleaseCard();
			}

			// The context is disposed here without ReleaseContext, unlike the paths in Detect and
			// Select.
			if (m_aCardResourceManager != null)
			{
				m_aCardResourceManager.Dispose();
				m_aCardResourceManager = null;
			}
			m_vKeys.Clear();
			m_nState = FinSecurityMediaState.Null;
		}

		/// <summary>
		/// Creates an empty contact record.
		/// </summary>
		/// <returns>The newly created <see cref="FinContact"/>.</returns>
		public FinContact CreateContact()
		{
			FinContact aContact = new FinContact(this);
			
			this.OnInitContact(aContact);
			return aContact;
		}

		/// <summary>
		/// Reads the contact record at the specified index from the security media.
		/// </summary>
		/// <param name="nContactIndex">The index of the contact record.</param>
		/// <returns>The <see cref="FinContact"/> object.</returns>
		public FinContact ObtainContact(int nContactIndex)
		{
			// Bounds come from OnGetContactCapacity; reading needs no particular state, unlike
			// storing and erasing.
			if (nContactIndex < 0 || nContactIndex >= this.OnGetContactCapacity())
			{
				throw new ArgumentOutOfRangeException();
			}

			FinContact aContact = new FinContact(this);

			// The index is stored in the contact before reading so OnReadContact and later
			// GetContactIndex can find it.
			_SetContactIndex(aContact, nContactIndex);
			
			try
			{
				this.OnReadContact(aContact, nContactIndex);
			}
			catch {}
			return aContact;
		}

		/// <summary>
		/// Stores the contact record at the specified index on the security media.
		/// </summary>
		/// <param name="nContactIndex">The index of the contact record.</param>
		/// <param name="aContact">The <see cref="FinContact"/> object containing the contact data.</param>
		public void StoreContact(int nContactIndex, FinContact aContact)
		{
			if (nContactIndex < 0 || nContactIndex >= this.OnGetContactCapacity())
			{
				throw new ArgumentOutOfRangeException();
			}

			if (aContact == null)
			{
				throw new ArgumentNullException();
			}

			if (this.State != FinSecurityMediaState.Authenticated)
			{
				throw new InvalidOperationException();
			}

			// Writing the index first binds the contact to this slot for later key operations
			// through GetContactIndex.
			_SetContactIndex(aContact, nContactIndex);

			this.OnWriteContact(aContact, nContactIndex);
		}

		/// <summary>
		/// Deleted the contact record at the specified index on the security media.
		/// </summary>
		/// <param name="nContactIndex">The index of the contact record.</param>
		public void EraseContact(int nContactIndex)
		{
			if (nContactIndex < 0 || nContactIndex >= this.OnGetContactCapacity())
			{
				throw new ArgumentOutOfRangeException();
			}

			if (this.State != FinSecurityMediaState.Authenticated)
			{
				throw new InvalidOperationException();
			}
			this.OnEraseContact(nContactIndex);
		}

		/// <summary>
		/// Obtains the specified secure key.
		/// </summary>
		/// <param name="aContact">The <see cref="FinContact"/> object.</param>
		/// <param name="nKeyType">The type of the requested key.</param>
		/// <param name="nKeyNumber">The key number of the requested key or 999 in order to retrieve the key with the highest number independent of the version number.</param>
		/// <param name="nKeyVersion">The key version of the requested key or 999 in order to retrieve the key with the highest version independent of the key number.</param>
		/// <returns>The <see cref="FinSecureKey"/> object or <see langword="null"/>, if the specified key was not found.</returns>
		public FinSecureKey ObtainKey(FinContact aContact, FinSecureKeyType nKeyType, int nKeyNumber, int nKeyVersion)
		{
			if (aContact == null)
			{
				throw new ArgumentNullException();
			}

			// 999 is the wildcard for highest number or version, as _FindKey treats it;
			// GenerateKey caps real values at 998.
			if (nKeyNumber < 0 || nKeyNumber > 999 || nKeyVersion < 0 || nKeyVersion > 999)
			{
				throw new ArgumentOutOfRangeException();
			}

			if (this.State != FinSecurityMediaState.Authenticated)
			{
				throw new InvalidOperationException();
			}

			// The cache is searched first; a hit skips the card even if the card's contents
			// changed since.
			FinSecureKey aKey = _FindKey(aContact.CountryCode, aContact.BankCode, aContact.UserID, nKeyType, nKeyNumber, nKeyVersion);

			if (aKey == null)
			{
				try
				{
					aKey = this.OnReadKey(aContact, nKeyType, nKeyNumber, nKeyVersion);
				}
				catch {}

				if (aKey != null)
				{
					// Only keys actually found are cached, so a later miss tries the card again.
					m_vKeys.Add(aKey);
				}
			}
			return aKey;
		}

		/// <summary>
		/// Stores the specified secure key.
		/// </summary>
		/// <param name="aContact">The <see cref="FinContact"/> object.</param>
		/// <param name="aKey">The <see cref="FinSecureKey"/> object.</param>
		public void StoreKey(FinContact aContact, FinSecureKey aKey)
		{
			if (aContact == null || aKey == null)
			{
				throw new ArgumentNullException();
			}

			// Only bank keys can be stored; user and temporary keys come from GenerateKey.
			if (aKey.KeyType != FinSecureKeyType.BankAuthenticationKey && aKey.KeyType != FinSecureKeyType.BankCipheringKey)
			{
				throw new ArgumentException();
			}

			// A key must have moved past New before it can be stored.
			if (aKey.KeyState == FinSecureKeyState.Null || aKey.KeyState == FinSecureKeyState.New)
			{
				throw new ArgumentException();
			}

			if (this.State != FinSecurityMediaState.Authenticated)
			{
				throw new InvalidOperationException();
			}
			
			// Any cached bank key of this type for the same country and bank is dropped, so the
			// cache holds at most one after the write.
			_RemoveKey(aContact.CountryCode, aContact.BankCode, aContact.UserID, aKey.KeyType);
			// If the write throws, the old key is already gone from the cache and the new one is
			// not added, so the next ObtainKey reads the card.
			this.OnWriteKey(aContact, aKey);
			m_vKeys.Add(aKey);
		}
		
		/// <summary>
		/// Generates a new user secure key.
		/// </summary>
		/// <param name="aContact">The <see cref="FinContact"/> object.</param>
		/// <param name="nKeyType">The type of the requested key.</param>
		/// <param name="nKeyLength">The length of the key in bytes.</param>
		/// <param name="nKeyNumber">The key number of the key to generate.</param>
		/// <param name="nKeyVersion">The key version of the key to generate.</param>
		/// <returns>The newly created <see cref="FinSecureKey"/> object.</returns>
		public FinSecureKey GenerateKey(FinContact aContact, FinSecureKeyType nKeyType, int nKeyLength, int nKeyNumber, int nKeyVersion)
		{
			if (aContact == null)
			{
				throw new ArgumentNullException();
			}

			if (nKeyType != FinSecureKeyType.UserCipheringKey && nKeyType != FinSecureKeyType.UserAuthenticationKey && nKeyType != FinSecureKeyType.TempCipheringKey && nKeyType != FinSecureKeyType.TempAuthenticationKey)
			{
				throw new ArgumentException();
			}

			// Length in bytes: 32 to 512 is 256 to 4096 bits. Number and version stop at 998
			// because 999 is the lookup wildcard.
			if (nKeyLength < 32 || nKeyLength > 512 || nKeyNumber < 0 || nKeyNumber > 998 || nKeyVersion < 0 || nKeyVersion > 998)
			{
				throw new ArgumentOutOfRangeException();
			}

			if (this.State != FinSecurityMediaState.Authenticated)
			{
				throw new InvalidOperationException();
			}

			// The previous cached key of this type is removed before generation, so a failed
			// generation leaves no cached key of that type.
			_RemoveKey(aContact.CountryCode, aContact.BankCode, aContact.UserID, nKeyType);

			FinSecureKey aKey = this.OnGenerateKey(aContact, nKeyType, nKeyLength, nKeyNumber, nKeyVersion);

			if (aKey != null)
			{
				m_vKeys.Add(aKey);
			}
			return aKey;
		}

		/// <summary>
		/// Erases a secure key.
		/// </summary>
		/// <param name="aContact">The <see cref="FinContact"/> object.</param>
		/// <param name="aKey">The <see cref="FinSecureKey"/> object.</param>
		/// <remarks>Only bank keys can be erased.</remarks>
		public void EraseKey(FinContact aContact, FinSecureKey aKey)
		{
			if (aKey == null)
			{
				throw new ArgumentNullException();
			}
			if (aKey.KeyState == FinSecureKeyState.Null)
			{
				throw new ArgumentException();
			}
			if (this.State != FinSecurityMediaState.Authenticated)
			{
				throw new InvalidOperationException();
			}
			// State checks run before the type check, so a user key on an unauthenticated medium
			// gives InvalidOperationException, not NotSupportedException.
			if (aKey.KeyType != FinSecureKeyType.BankAuthenticationKey && aKey.KeyType != FinSecureKeyType.BankCipheringKey)
			{
				throw new NotSupportedException();
			}
			// The key leaves the cache before the card is asked; if OnEraseKey throws, the key
			// keeps its state but is no longer cached.
			_RemoveKey(aKey);
			this.OnEraseKey(aContact, aKey);
			// Marking the object Null stops it from being passed again to ElevateKey, ResetKey,
			// EraseKey or ActivateKey, which all reject that state.
			aKey.KeyState = FinSecureKeyState.Null;
		}

		/// <summary>
		/// Elevates the key state of a user secure key.
		/// </summary>
		/// <param name="aContact">The <see cref="FinContact"/> object.</param>
		/// <param name="aKey">The <see cref="FinSecureKey"/> object.</param>
		/// <param name="nNewKeyState">The new key state which is higher than the current state.</param>
		public void ElevateKey(FinContact aContact, FinSecureKey aKey, FinSecureKeyState nNewKeyState)
		{
			if (aKey == null)
			{
				throw new ArgumentNullException();
			}

			// New is the floor: a key cannot be elevated to Null or New.
			if (aKey.KeyState == FinSecureKeyState.Null || nNewKeyState <= FinSecureKeyState.New)
			{
				throw new ArgumentException();
			}

			// Lowering a state is refused here; ResetKey is the only way down.
			if (nNewKeyState < aKey.KeyState || this.State != FinSecurityMediaState.Authenticated)
			{
				throw new InvalidOperationException();
			}

			// Same state is a no-op so the card is not written needlessly.
			if (aKey.KeyState == nNewKeyState)
			{
				return;
			}
			// The object is changed before OnUpdateKeyState; if the card write throws, the object
			// and the card disagree.
			aKey.KeyState = nNewKeyState;
			this.OnUpdateKeyState(aContact, aKey);
		}

		/// <summary>
		/// Resets the key state of a user secure key.
		/// </summary>
		/// <param name="aContact">The <see cref="FinContact"/> object.</param>
		/// <param name="aKey">The <see cref="FinSecureKey"/> object.</param>
		public void ResetKey(FinContact aContact, FinSecureKey aKey)
		{
			if (aKey == null)
			{
				throw new ArgumentNullException();
			}

			if (aKey.KeyState == FinSecureKeyState.Null)
			{
				throw new ArgumentException();
			}

			if (this.State != FinSecurityMediaState.Authenticated)
			{
				throw new InvalidOperationException();
			}

			FinSecureKeyState nNewKeyState;

			// Bank keys fall back to Passive and user keys to New.
			if (aKey.KeyType == FinSecureKeyType.BankAuthenticationKey || aKey.KeyType == FinSecureKeyType.BankCipheringKey)
			{
				nNewKeyState = FinSecureKeyState.Passive;
			}
			else
			{
				nNewKeyState = FinSecureKeyState.New;
			}

			if (aKey.KeyState == nNewKeyState)
			{
				return;
			}
			aKey.KeyState = nNewKeyState;
			this.OnUpdateKeyState(aContact, aKey);
		}

		/// <summary>
		/// Activates a passive key.
		/// </summary>
		/// <param name="aContact">The <see cref="FinContact"/> object.</param>
		/// <param name="aKey">The <see cref="FinSecureKey"/> object.</param>
		public void ActivateKey(FinContact aContact, FinSecureKey aKey)
		{
			if (aKey == null)
			{
				throw new ArgumentNullException();
			}

			if (aKey.KeyState == FinSecureKeyState.Null)
			{
				throw new ArgumentException();
			}

			// Only temporary keys are activated; activation replaces the matching user key.
			if (aKey.KeyType != FinSecureKeyType.TempAuthenticationKey && aKey.KeyType != FinSecureKeyType.TempCipheringKey)
			{
				throw new ArgumentException();
			}

			if (aKey.KeyState != FinSecureKeyState.Passive)
			{
				throw new InvalidOperationException();
			}

			if (this.State != FinSecurityMediaState.Authenticated)
			{
				throw new InvalidOperationException();
			}

			// The temporary key and the user key of the matching kind leave the cache, then the
			// temporary key is re-added after the card accepts it.
			_RemoveKey(aKey);

			switch (aKey.KeyType)
			{
				case FinSecureKeyType.TempAuthenticationKey:
					_RemoveKey(aKey.CountryCode, aKey.BankCode, aKey.UserID, FinSecureKeyType.UserAuthenticationKey);
					break;

				case FinSecureKeyType.TempCipheringKey:
					_RemoveKey(aKey.CountryCode, aKey.BankCode, aKey.UserID, FinSecureKeyType.UserCipheringKey);
					break;
			}
			this.OnActivateKey(aContact, aKey);
			m_vKeys.Add(aKey);
		}

		/// <summary>
		/// Signs the provided hash with the specified host authentication key.
		/// </summary>
		/// <param name="aContact">The <see cref="FinContact"/> object.</param>
		/// <param name="aKey">The <see cref="FinSecureKey"/> object.</param>
		/// <param name="vbHash">The 20 bytes SHA1 hash to sign.</param>
		/// <returns>The digital signature of the provided hash.</returns>
		public byte[] SignHash(FinContact aContact, FinSecureKey aKey, byte[] vbHash)
		{
			if (aKey == null || vbHash == null)
			{
				throw new ArgumentNullException();
			}

			// Exactly 20 bytes, the size of a SHA-1 digest; other lengths are refused before the
			// card is used.
			if (vbHash.Length != 20)
			{
				throw new ArgumentException();
			}

			if (this.State != FinSecurityMediaState.Authenticated)
			{
				throw new InvalidOperationException();
			}
			return this.OnSignHash(aContact, aKey, vbHash);
		}

		/// <summary>
		/// Verifies the specified digital signature.
		/// </summary>
		/// <param name="aContact">The <see cref="FinContact"/> object.</param>
		/// <param name="aKey">The <see cref="FinSecureKey"/> object.</param>
		/// <param name="vbHash">The 20 bytes SHA1 hash to verify.</param>
		/// <param name="vbSignature">The digital signature of the hash.</param>
		/// <returns><see langword="True"/> if OK, <see langword="false"/> if the check failed.</returns>
		public bool Verify(FinContact aContact, FinSecureKey aKey, byte[] vbHash, byte[] vbSignature)
		{
			if (aKey == null || vbHash == null || vbSignature == null)
			{
				throw new ArgumentNullException();
			}

			if (vbHash.Length != 20)
			{
				throw new ArgumentException();
			}

			if (this.State != FinSecurityMediaState.Authenticated)
			{
				throw new InvalidOperationException();
			}

			bool vOK = false;

			try
			{
				// Any exception while verifying counts as a failed check, so callers see only true
				// or false.
				vOK = this.OnVerify(aContact, aKey, vbHash, vbSignature);
			}
			catch {}
			return vOK;
		}

		/// <summary>
		/// Encrypts the provided data with the selected encryption key.
		/// </summary>
		/// <param name="aContact">The <see cref="FinContact"/> object.</param>
		/// <param name="aKey">The <see cref="FinSecureKey"/> object.</param>
		/// <param name="vbData">The data to be encrypted.</param>
		/// <returns>The encrypted data.</returns>
		public byte[] Encrypt(FinContact aContact, FinSecureKey aKey, byte[] vbData)
		{
			if (aKey == null || vbData == null)
			{
				throw new ArgumentNullException();
			}

			if (this.State != FinSecurityMediaState.Authenticated)
			{
				throw new InvalidOperationException();
			}
			return this.OnEncrypt(aContact, aKey, vbData);
		}

		/// <summary>
		/// Decrypts the provided data with the selected decryption key.
		/// </summary>
		/// <param name="aContact">The contact which is specified in the <see cref="FinSegHeader"/> of the secured segment.</param>
		/// <param name="aKey">The <see cref="FinSecureKey"/> object.</param>
		/// <param name="vbCrypt">The data to be decrypted.</param>
		/// <returns>The decrypted data.</returns>
		public byte[] Decrypt(FinContact aContact, FinSecureKey aKey, byte[] vbCrypt)
		{
			if (aKey == null || vbCrypt == null)
			{
				throw new ArgumentNullException();
			}

			if (this.State != FinSecurityMediaState.Authenticated)
			{
				throw new InvalidOperationException();
			}
			return this.OnDecrypt(aContact, aKey, vbCrypt);
		}

		// Overridables

		/// <summary>
		/// Gets the security procedure procedure code.
		/// </summary>
		/// <remarks>The base implementation returns "RDH".</remarks>
		protected virtual string OnGetSecurityProcCode()
		{
			return "RDH";
		}

		/// <summary>
		/// Gets a list of supported security procedure version numbers.
		/// </summary>
		/// <remarks>The base implementation returns int[]{1}.</remarks>
		protected virtual int[] OnGetSecurityProcVersions()
		{
			int[] vProcVersions = new int[1];

			vProcVersions[0] = 1;
			return vProcVersions;
		}

		/// <summary>
		/// Gets the maximum number of contacts that can be stored.
		/// </summary>
		protected abstract int OnGetContactCapacity();

		/// <summary>
		/// Gets the capabilities of the selected security media.
		/// </summary>
		protected abstract FinSecurityMediaCaps OnGetCapabilities();

		/// <summary>
		/// Gets the minimum length of a passphrase.
		/// </summary>
		/// <remarks>The base implementation returns 0.</remarks>
		protected virtual int OnGetPassphraseMinLength()
		{
			return 0;
		}

		/// <summary>
		/// Gets the maximum length of a passphrase.
		/// </summary>
		protected abstract int OnGetPassphraseMaxLength();

		/// <summary>
		/// Gets the passphrase flags.
		/// </summary>
		protected abstract FinSecurityMediaPassphraseFlags OnGetPassphraseFlags();

		/// <summary>
		/// Called to select and identify the security media in the specified card reader.
		/// </summary>
		/// <param name="aCard">The <see cref="CardExpress"/> object.</param>
		/// <returns>The unique identifier of the security media or null, if the selection failed.</returns>
		protected abstract byte[] OnSelectCard(CardExpress aCard);

		/// <summary>
		/// Called to release the previously selected security media in the card reader.
		/// </summary>
		protected abstract void OnReleaseCard();

		/// <summary>
		/// Called to verify the passphrase.
		/// </summary>
		/// <param name="sPin">The passphrase to verify.</param>
		/// <returns>One of the <see cref="FinAuthenticateResult"/> constants.</returns>
		protected abstract FinAuthenticateResult OnVerifyPin(string sPin);

		/// <summary>
		/// Called to initialize the passphrase with verification.
		/// </summary>
		/// <param name="sPin">The passphrase to initialize.</param>
		/// <returns>One of the <see cref="FinAuthenticateResult"/> constants.</returns>
		protected virtual FinAuthenticateResult OnInitPin(string sPin)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Called to change the passphrase with verification.
		/// </summary>
		/// <param name="sOldPin">The old passphrase.</param>
		/// <param name="sNewPin">The new passphrase.</param>
		/// <returns>One of the <see cref="FinAuthenticateResult"/> constants.</returns>
		protected virtual FinAuthenticateResult OnChangePin(string sOldPin, string sNewPin)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Called when the passphrase was verified successfully.
		/// </summary>
		protected virtual void OnVerifyPinOK()
		{
		}

		/// <summary>
		/// Called to read a contact record from a security media.
		/// </summary>
		/// <param name="aContact">The <see cref="FinContact"/> object.</param>
		/// <param name="nContactIndex">The contact index.</param>
		protected abstract void OnReadContact(FinContact aContact, int nContactIndex);

		/// <summary>
		/// Called to initialize a newly created empty contact record.
		/// </summary>
		/// <param name="aContact">The <see cref="FinContact"/> object.</param>
		protected virtual void OnInitContact(FinContact aContact)
		{
		}

		/// <summary>
		/// Called to writes a contact record to the security media.
		/// </summary>
		/// <param name="aContact">The <see cref="FinContact"/> object.</param>
		/// <param name="nContactIndex">The index of the contact record to store the contact.</param>
		protected virtual void OnWriteContact(FinContact aContact, int nContactIndex)
		{
		}

		/// <summary>
		/// Called to erase the contact record at the specified index on the security media.
		/// </summary>
		/// <param name="nContactIndex">The index of the contact record to erase.</param>
		protected virtual void OnEraseContact(int nContactIndex)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Called to obtain the specified secure key from the security media.
		/// </summary>
		/// <param name="aContact">The <see cref="FinContact"/> object.</param>
		/// <param name="nKeyType">The type of the requested key.</param>
		/// <param name="nKeyNumber">The key number of the requested key or 999 in order to retrieve the key with the highest number independent of the version number.</param>
		/// <param name="nKeyVersion">The key version of the requested key or 999 in order to retrieve the key with the highest version independent of the key number.</param>
		/// <returns>The <see cref="FinSecureKey"/> object or <see langword="null"/>, if the specified key was not found.</returns>
		protected abstract FinSecureKey OnReadKey(FinContact aContact, FinSecureKeyType nKeyType, int nKeyNumber, int nKeyVersion);

		/// <summary>
		/// Called to store the specified secure key on the security media.
		/// </summary>
		/// <param name="aContact">The <see cref="FinContact"/> object.</param>
		/// <param name="aKey">The <see cref="FinSecureKey"/> object.</param>
		protected virtual void OnWriteKey(FinContact aContact, FinSecureKey aKey)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Called to generate a new user secure key on the security media.
		/// </summary>
		/// <param name="aContact">The <see cref="FinContact"/> object.</param>
		/// <param name="nKeyType">The type of the requested key.</param>
		/// <param name="nKeyLength">The length of the key in bytes.</param>
		/// <param name="nKeyNumber">The key number of the key to generate.</param>
		/// <param name="nKeyVersion">The key version of the key to generate.</param>
		/// <returns>The newly created <see cref="FinSecureKey"/> object.</returns>
		protected virtual FinSecureKey OnGenerateKey(FinContact aContact, FinSecureKeyType nKeyType, int nKeyLength, int nKeyNumber, int nKeyVersion)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Called to erase the specified secure key from the security media.
		/// </summary>
		/// <param name="aContact">The <see cref="FinContact"/> object.</param>
		/// <param name="aKey">The <see cref="FinSecureKey"/> object.</param>
		protected virtual void OnEraseKey(FinContact aContact, FinSecureKey aKey)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Called to update the key state of the user secure key with the specified key number and version number on the security media.
		/// </summary>
		/// <param name="aContact">The <see cref="FinContact"/> object.</param>
		/// <param name="aKey">The <see cref="FinSecureKey"/> object.</param>
		protected virtual void OnUpdateKeyState(FinContact aContact, FinSecureKey aKey)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Called to activate a passive key on the security media.
		/// </summary>
		/// <param name="aContact">The <see cref="FinContact"/> object.</param>
		/// <param name="aKey">The <see cref="FinSecureKey"/> object.</param>
		protected virtual void OnActivateKey(FinContact aContact, FinSecureKey aKey)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Called to verify the specified hash and digital signature with the specified authentication key.
		/// </summary>
		/// <param name="aContact">The <see cref="FinContact"/> object.</param>
		/// <param name="aKey">The <see cref="FinSecureKey"/> object.</param>
		/// <param name="vbHash">The SHA1 hash to verify.</param>
		/// <param name="vbSignature">The digital signature of the hash.</param>
		/// <returns><see langword="True"/> if OK, <see langword="false"/> if the check failed.</returns>
		protected virtual bool OnVerify(FinContact aContact, FinSecureKey aKey, byte[] vbHash, byte[] vbSignature)
		{
			// The base implementation verifies in software with the key object; the card is not
			// involved.
			return aKey.Verify(vbHash, vbSignature);
		}

		/// <summary>
		/// Called to encrypt the provided data with the selected encryption key.
		/// </summary>
		/// <param name="aContact">The <see cref="FinContact"/> object.</param>
		/// <param name="aKey">The <see cref="FinSecureKey"/> object.</param>
		/// <param name="vbData">The data to encrypt.</param>
		/// <returns>The encrypted data.</returns>
		protected virtual byte[] OnEncrypt(FinContact aContact, FinSecureKey aKey, byte[] vbData)
		{
			// The base implementation encrypts in software with the key object.
			return aKey.Encrypt(vbData);
		}

		/// <summary>
		/// Called to sign the specified hash with the specified host authentication key.
		/// </summary>
		/// <param name="aContact">The <see cref="FinContact"/> object.</param>
		/// <param name="aKey">The <see cref="FinSecureKey"/> object.</param>
		/// <param name="vbHash">The 20 bytes SHA1 hash to sign.</param>
		/// <returns>The digital signature of the provided hash.</returns>
		protected abstract byte[] OnSignHash(FinContact aContact, FinSecureKey aKey, byte[] vbHash);

		/// <summary>
		/// Decrypts the provided data with the selected decryption key.
		/// </summary>
		/// <param name="aContact">The contact which is specified in the <see cref="FinSegHeader"/> of the secured segment.</param>
		/// <param name="aKey">The <see cref="FinSecureKey"/> object.</param>
		/// <param name="vbCrypt">The data to be decrypted.</param>
		/// <returns>The decrypted data.</returns>
		protected abstract byte[] OnDecrypt(FinContact aContact, FinSecureKey aKey, byte[] vbCrypt);

		// Helper methods

		/// <summary>
		/// Gets the unique identifier of the security media.
		/// </summary>
		protected byte[] CardID
		{
			get { return m_vbID; }
		}

		/// <summary>
		/// Gets the smart card object.
		/// </summary>
		protected CardExpress Card
		{
			get { return m_aCard; }
		}

		/// <summary>
		/// Gets the contact index from a contact record.
		/// </summary>
		/// <param name="aContact">The <see cref="FinContact"/> object.</param>
		/// <returns>The contact index.</returns>
		protected int GetContactIndex(FinContact aContact)
		{
			// Set by _SetContactIndex in ObtainContact and StoreContact; a contact from
			// CreateContact has none until stored.
			string sContactIndex = aContact["ContactIndex"];

			if (sContactIndex == null)
			{
				throw new InvalidOperationException();
			}

			// int.Parse throws FormatException for a non-numeric value rather than
			// InvalidOperationException.
			int nIndex = int.Parse(sContactIndex);

			// Checked against the current capacity in case the contact came from another medium.
			if (nIndex < 0 || nIndex >= this.ContactCapacity)
			{
				throw new InvalidOperationException();
			}
			return nIndex;
		}

		/// <summary>
		/// Sends a command APDU to the smart card.
		/// </summary>
		/// <param name="aCmdAPDU">The command <see cref="CardCommandAPDU"/>.</param>
		/// <returns>The <see cref="CardResponseAPDU"/>.</returns>
		protected CardResponseAPDU SendCommand(CardCommandAPDU aCmdAPDU)
		{
			CardResponseAPDU aRespAPDU = m_aCard.SendCommandEx(aCmdAPDU);

			if (aRespAPDU.IsError)
			{
				// The status word is passed on as four hex digits, for example 6A82, to help
				// diagnose the failure.
				throw new FinSecurityException(FinSecurityExceptionCode.SmartCardFailure, aRespAPDU.SW.ToString("X4"));
			}
			return aRespAPDU;
		}

		/// <summary>
		/// Performs a verification of the card holder's or administrator's PIN.
		/// </summary>
		/// <param name="aPinControl">A <see cref="CardPinControl"/> object specifying the PIN properties and the reference.</param>
		/// <param name="sPin">The PIN string.</param>
		/// <returns>One of the <see cref="FinAuthenticateResult"/> constants.</returns>
		protected FinAuthenticateResult VerifyPin(CardPinControl aPinControl, string sPin)
		{
			CardResponseAPDU aRespAPDU = m_aCard.VerifyPin(aPinControl, sPin);

			return _ProcessVerifyResult(aRespAPDU);
		}
		
		/// <summary>
		/// Changes a PIN that has previously been verified.
		/// </summary>
		/// <param name="aPinControl">A <see cref="CardPinControl"/> object specifying the PIN properties and the reference.</param>
		/// <param name="sOldPin">The old PIN string.</param>
		/// <param name="sNewPin">The new PIN string.</param>
		/// <returns>One of the <see cref="FinAuthenticateResult"/> constants.</returns>
		protected FinAuthenticateResult ChangePin(CardPinControl aPinControl, string sOldPin, string sNewPin)
		{
			CardResponseAPDU aRespAPDU = m_aCard.ChangePin(aPinControl, sOldPin, sNewPin);

			// The retry statuses 63C0 to 63C3 map to the remaining tries; other 63xx values,
			// unlike in _ProcessVerifyResult, fall through to an exception.
			switch (aRespAPDU.SW)
			{
				case 0x63C0:
					return FinAuthenticateResult.WrongPassphraseNoTriesLeft;

				case 0x63C1:
					return FinAuthenticateResult.WrongPassphraseOneTryLeft;

				case 0x63C2:
					return FinAuthenticateResult.WrongPassphraseTwoTriesLeft;

				case 0x63C3:
					return FinAuthenticateResult.WrongPassphraseThreeTriesLeft;

				case 0x6985:
					return FinAuthenticateResult.NoPassphrase;

				case 0x6983:
					return FinAuthenticateResult.MediaBlocked;

				// 6984 is treated as a card failure like any unlisted status.
				case 0x6984:
					break;

				default:
					if (aRespAPDU.SW == 0x9000)
					{
						return FinAuthenticateResult.Success;
					}
					break;
			}
			throw new FinSecurityException(FinSecurityExceptionCode.SmartCardFailure);
		}

		/// <summary>
		/// Selects a file on the smart card's file system.
		/// </summary>
		/// <param name="nFileID">The file ID.</param>
		protected void SelectFile(int nFileID)
		{
			CardResponseAPDU aRespAPDU = m_aCard.SelectFile(nFileID);

			if (aRespAPDU.IsError)
			{
				throw new FinSecurityException(FinSecurityExceptionCode.SmartCardFailure);
			}
		}

		/// <summary>
		/// Reads binary data from the selected file.
		/// </summary>
		/// <param name="nOffset">The byte offset in the file.</param>
		/// <param name="nLength">The number of bytes to read.</param>
		/// <returns>The <see cref="byte"/> array containing the data.</returns>
		protected byte[] ReadBinary(int nOffset, int nLength)
		{
			// The length is cast to a byte, so callers must read at most 255 bytes per call; a
			// shorter answer than asked is a failure.
			CardResponseAPDU aRespAPDU = m_aCard.ReadBinary(nOffset, (byte)nLength);

			if (aRespAPDU.IsError || aRespAPDU.Lr < nLength)
			{
				throw new FinSecurityException(FinSecurityExceptionCode.SmartCardFailure);
			}
			return aRespAPDU.GetData();
		}

		/// <summary>
		/// Updates a file on the smart card with the specified data.
		/// </summary>
		/// <param name="nOffset">The byte offset in the file.</param>
		/// <param name="vbData">The data to write.</param>
		protected void UpdateBinary(int nOffset, byte[] vbData)
		{
			CardResponseAPDU aRespAPDU = m_aCard.UpdateBinary(nOffset, vbData);

			if (aRespAPDU.IsError)
			{
				throw new FinSecurityException(FinSecurityExceptionCode.SmartCardFailure);
			}
		}

		/// <summary>
		/// Reads a byte from the selected file.
		/// </summary>
		/// <param name="nOffset">The byte offset in the file.</param>
		/// <returns>The byte read from the file.</returns>
		protected byte ReadByte(int nOffset)
		{
			// Exactly one byte must come back; an empty answer would otherwise make vbData[0]
			// throw.
			CardResponseAPDU aRespAPDU = m_aCard.ReadBinary(nOffset, (byte)1);

			if (aRespAPDU.IsError || aRespAPDU.Lr != 1)
			{
				throw new FinSecurityException(FinSecurityExceptionCode.SmartCardFailure);
			}
			byte[] vbData = aRespAPDU.GetData();

			return vbData[0];
		}

		/// <summary>
		/// Updates a file on the smart card with the specified data.
		/// </summary>
		/// <param name="nOffset">The byte offset in the file.</param>
		/// <param name="nByte">The byte to write.</param>
		protected void UpdateByte(int nOffset, byte nByte)
		{
			byte[] vbData = new byte[1];
			vbData[0] = nByte;

			CardResponseAPDU aRespAPDU = m_aCard.UpdateBinary(nOffset, vbData);

			if (aRespAPDU.IsError)
			{
				throw new FinSecurityException(FinSecurityExceptionCode.SmartCardFailure);
			}
		}

		/// <summary>
		/// Reads record data from the selected file.
		/// </summary>
		/// <param name="nRecNo">The record number to read.</param>
		/// <param name="nLength">The number of bytes to read or 0 in order to read the entire record.</param>
		/// <returns>The <see cref="byte"/> array containing the data.</returns>
		protected byte[] ReadRecord(int nRecNo, int nLength)
		{
			// Length 0 asks for the whole record and skips the length check; record number and
			// length must both fit in a byte.
			CardResponseAPDU aRespAPDU = m_aCard.ReadRecord((byte)nRecNo, (byte)nLength);

			if (aRespAPDU.IsError || (nLength != 0 && aRespAPDU.Lr != nLength))
			{
				throw new FinSecurityException(FinSecurityExceptionCode.SmartCardFailure);
			}
			return aRespAPDU.GetData();
		}

		/// <summary>
		/// Updates record data in the selected file.
		/// </summary>
		/// <param name="nRecNo">The record number to write.</param>
		/// <param name="vbData">The data to write.</param>
		protected void UpdateRecord(int nRecNo, byte[] vbData)
		{
			CardResponseAPDU aRespAPDU = m_aCard.UpdateRecord((byte)nRecNo, vbData);

			if (aRespAPDU.IsError)
			{
				throw new FinSecurityException(FinSecurityExceptionCode.SmartCardFailure);
			}
		}

		/// <summary>
		/// Extracts a character based elementary data field.
		/// </summary>
		/// <param name="vbData">The <see cref="byte"/> array containing the field.</param>
		/// <param name="nOffset">The field offset.</param>
		/// <param name="nLength">The field length.</param>
		/// <returns>The field value.</returns>
		protected string ExtractField(byte[] vbData, int nOffset, int nLength)
		{
			string sField = m_aEncoding.GetString(vbData, nOffset, nLength);

			// Trailing spaces, zero bytes and 0xFF are treated as padding, so unwritten and blank
			// fields both read back as null.
			sField = sField.TrimEnd(new char[] {' ', '\0', '\xFF'});

			if (sField.Length <= 0)
			{
				return null;
			}
			return sField;
		}

		/// <summary>
		/// Inserts a character based elementary data field.
		/// </summary>
		/// <param name="vbData">The <see cref="byte"/> array containing the field.</param>
		/// <param name="nOffset">The field offset.</param>
		/// <param name="nLength">The field length.</param>
		/// <param name="sValue">The field value to write.</param>
		protected void InsertField(byte[] vbData, int nOffset, int nLength, string sValue)
		{
			// The field is space-filled first, so a shorter or null value leaves no old bytes
			// behind.
			for(int nPos = 0; nPos < nLength; nPos++)
			{
				vbData[nOffset + nPos] = (byte)' ';
			}

			if (sValue != null)
			{
				byte[] vbValue = m_aEncoding.GetBytes(sValue);

				// Longer values are cut to the field length without error, unlike InsertInteger.
				nLength = Math.Min(nLength, vbValue.Length);

				for(int nPos = 0; nPos < nLength; nPos++)
				{
					vbData[nOffset + nPos] = vbValue[nPos];
				}
			}
		}

		/// <summary>
		/// Extracts an integer elementary data field.
		/// </summary>
		/// <param name="vbData">The <see cref="byte"/> array containing the field.</param>
		/// <param name="nOffset">The field offset.</param>
		/// <param name="nLength">The field length.</param>
		/// <returns>The field value.</returns>
		protected int ExtractInteger(byte[] vbData, int nOffset, int nLength)
		{
			string sInteger = this.ExtractField(vbData, nOffset, nLength);

			if (sInteger == null)
			{
				// Empty and non-numeric fields both read as 0, so 0 cannot be told apart from a
				// missing value.
				return 0;
			}

			try
			{
				return int.Parse(sInteger);
			}
			catch
			{
				return 0;
			}
		}

		/// <summary>
		/// Inserts an integer elementary data field.
		/// </summary>
		/// <param name="vbData">The <see cref="byte"/> array containing the field.</param>
		/// <param name="nOffset">The field offset.</param>
		/// <param name="nLength">The field length.</param>
		/// <param name="nValue">The field value to write.</param>
		protected void InsertInteger(byte[] vbData, int nOffset, int nLength, int nValue)
		{
			string sInteger = nValue.ToString();
			int nIntLength = sInteger.Length;

			// A value too wide for the field is refused rather than cut; a negative value's minus
			// sign counts toward the width.
			if (nIntLength > nLength)
			{
				throw new ArgumentException();
			}

			// Left-padded with zeros, for example 42 in a 5-byte field becomes 00042.
			if (nIntLength < nLength)
			{
				sInteger = new string('0', nLength - nIntLength) + sInteger;
			}

			for(int nPos = 0; nPos < nLength; nPos++)
			{
				// Digits are ASCII, so the direct char to byte cast matches code page 1252.
				vbData[nOffset + nPos] = (byte)sInteger[nPos];
			}
		}

		/// <summary>
		/// Returns <see langword="true"/> if all bytes of the byte pattern are equal.
		/// </summary>
		/// <param name="vbData">The byte pattern to examine.</param>
		/// <returns><see langword="True"/> if the byte pattern consists of a single repeated byte.</returns>
		protected bool IsBlank(byte[] vbData)
		{
			bool vBlank = true;
			// An empty array throws here; a one-byte array is always blank.
			byte nFirstByte = vbData[0];

			for (int nPos = 1; nPos < vbData.Length; nPos++)
			{
				if (vbData[nPos] != nFirstByte)
				{
					vBlank = false;
					break;
				}
			}
			return vBlank;
		}

		/// <summary>
		/// Gets or sets the <see cref="Encoding"/> of the card.
		/// </summary>
		protected Encoding CardEncoding
		{
			get { return m_aEncoding; }
			set { m_aEncoding = value; }
		}

		private static SCardResourceManager _GetCardResourceManager()
		{
			SCardResourceManager aCardResourceManager = new SCardResourceManager();
			
			try
			{
				// User scope; a false result or an exception both give null so callers can report
				// the subsystem as unavailable.
				if (!aCardResourceManager.EstablishContext(SCardContextScope.SCARD_SCOPE_USER))
				{
					aCardResourceManager.Dispose();
					aCardResourceManager = null;
				}
			}
			catch
			{
				aCardResourceManager.Dispose();
				aCardResourceManager = null;
			}
			return aCardResourceManager;
		}

		private string _SelectCard(SCardResourceManager aCardResourceManager, string sReaderName)
		{
			CardExpress aCard = new CardExpress(aCardResourceManager);
			bool vConnected = false;

			try
			{
				// Exclusive sharing keeps other applications off the card while it is held; any
				// connect failure means the reader is skipped.
				vConnected = aCard.Connect(sReaderName, SCardAccessMode.SCARD_SHARE_EXCLUSIVE, SCardProtocolIdentifiers.SCARD_PROTOCOL_Tx);
			}
			catch {}

			if (!vConnected)
			{
				aCard.Dispose();
				aCard = null;
				return null;
			}

			byte[] vbID = null;

			try
			{
				// An exception from the subclass counts as an unrecognised card.
				vbID = this.OnSelectCard(aCard);
			}
			catch {}

			if (vbID == null)
			{
				// The card is reset on rejection so a half-completed selection leaves no state on
				// it.
				aCard.Disconnect(SCardDisposition.SCARD_RESET_CARD);
				aCard.Dispose();
				aCard = null;
				return null;
			}
			// Only a recognised card is kept; the caller must later call _ReleaseCard or keep it
			// as the selected card.
			m_aCard = aCard;
			m_vbID = vbID;
			return CardHex.FromByteArray(m_vbID);
		}
		
		private void _ReleaseCard()
		{
			try
			{
				this.OnReleaseCard();
				// The card is ejected on release, unlike the reset used when a card is rejected in
				// _SelectCard.
				m_aCard.Disconnect(SCardDisposition.SCARD_EJECT_CARD);
				m_aCard.Dispose();
			}
			catch {}
			m_aCard = null;
			m_vbID = null;
		}
		
		private bool _CheckPin(string sPin)
		{
			// The limits come from the subclass; the base minimum of 0 lets an empty passphrase
			// through unless overridden.
			if (sPin.Length < this.OnGetPassphraseMinLength() || sPin.Length > this.OnGetPassphraseMaxLength())
			{
				return false;
			}

			if ((this.OnGetPassphraseFlags() & FinSecurityMediaPassphraseFlags.Numeric) != 0 && !SwiftCharset.IsNumeric(sPin))
			{
				return false;
			}
			return true;
		}

		private static FinAuthenticateResult _ProcessVerifyResult(CardResponseAPDU aRespAPDU)
		{
			// Success is decided by IsSuccessful before the status word is examined.
			if (aRespAPDU.IsSuccessful)
			{
				return FinAuthenticateResult.Success;
			}

			switch (aRespAPDU.SW)
			{
				case 0x63C0:
					return FinAuthenticateResult.WrongPassphraseNoTriesLeft;

				case 0x63C1:
					return FinAuthenticateResult.WrongPassphraseOneTryLeft;

				case 0x63C2:
					return FinAuthenticateResult.WrongPassphraseTwoTriesLeft;

				case 0x63C3:
					return FinAuthenticateResult.WrongPassphraseThreeTriesLeft;

				case 0x6985:
					return FinAuthenticateResult.NoPassphrase;

				case 0x6983:
					return FinAuthenticateResult.MediaBlocked;

				default:
					// Any other 63xx is a wrong passphrase with an unknown number of tries left.
					if (aRespAPDU.SW1 == 0x63)
					{
						return FinAuthenticateResult.WrongPassphrase;
					}
					break;
			}
			throw new FinSecurityException(FinSecurityExceptionCode.SmartCardFailure);
		}

		private FinSecureKey _FindKey(string sCountryCode, string sBankCode, string sUserID, FinSecureKeyType nKeyType, int nKeyNumber, int nKeyVersion)
		{
			foreach (FinSecureKey key in m_vKeys)
			{
				// The user ID is ignored for bank keys, which are shared by all users of one bank;
				// 999 matches any number or version.
				if (key.KeyType == nKeyType && key.CountryCode == sCountryCode && key.BankCode == sBankCode
						&& (nKeyNumber == 999 || nKeyNumber == key.KeyNumber)
						&& (nKeyVersion == 999 || nKeyVersion == key.KeyVersion)
						&& (nKeyType == FinSecureKeyType.BankAuthenticationKey || nKeyType == FinSecureKeyType.BankCipheringKey || key.UserID == sUserID))
				{
					// The first match in insertion order is returned, not necessarily the highest
					// number or version.
					return key;
				}
			}
			return null;
		}

		private void _RemoveKey(string sCountryCode, string sBankCode, string sUserID, FinSecureKeyType nKeyType)
		{
			// Wildcards remove the first cached key of this type regardless of number or version;
			// only one is removed per call.
			FinSecureKey aKey = this._FindKey(sCountryCode, sBankCode, sUserID, nKeyType, 999, 999);

			if (aKey != null)
			{
				m_vKeys.Remove(aKey);
			}
		}

		private void _RemoveKey(FinSecureKey aKey)
		{
			// Removes the cached entry equal by identity fields, which may be a different object
			// from aKey.
			FinSecureKey aCurrKey = this._FindKey(aKey.CountryCode, aKey.BankCode, aKey.UserID, aKey.KeyType, aKey.KeyNumber, aKey.KeyVersion);

			if (aCurrKey != null)
			{
				m_vKeys.Remove(aCurrKey);
			}
		}

		private void _SetContactIndex(FinContact aContact, int nContactIndex)
		{
			aContact["ContactIndex"] = nContactIndex.ToString();
		}
	}
}
