/*
 * Wraps a Certgate smart card as an RDH security medium that holds up to eight banking contacts,
 * their key records and their RSA key pairs. A session first calls Detect or Select to open the
 * card, then Authenticate or AuthenticateAdmin to verify a PIN, then the contact and key methods,
 * and finally Cancel or Release to step back. Most public methods check m_nState and throw
 * InvalidOperationException when called out of that order. Contact index n maps to card slot n +
 * 1. That slot's INI tag holds a '|'-separated contact record, and its MEM tag holds the contact's
 * key records as serialized INKEY segments. Keys read from MEM stay cached in four fields until
 * the next PIN check, Cancel or Release, and methods that change a key rewrite the whole MEM
 * record from that cache.
 */
using System;
using System.IO;
using System.Globalization;
using System.Text;
using IICS.Certgate;
using Galvira.Crypto;
using Galvira.Swift;

namespace Galvira.FinTS {
//+ Represents a Certgate-Plus security media.

public class FinSecurityMediaCertgate : IFinSecurityMedia {

#region MEMBER VARIABLES...

	/// <summary>
	/// Null until Select succeeds, Selected while the card is open, and Authenticated after a
	/// successful PIN check; Cancel returns to Selected and Release returns to Null.
	/// </summary>
	private FinSecurityMediaState m_nState;

	// security media
	private Certgate m_aCertgate;
	/// <summary>
	/// Hex card ID accepted by Select; null whenever no card is selected.
	/// </summary>
	private string m_sSecurityMediaID;

	// state
	private bool m_fAdmin;
	/// <summary>
	/// Set once a slot's MEM record has been loaded into the key fields, and cleared only by
	/// _CancelSecureState; m_fAdmin is set only by AuthenticateAdmin. The flag does not record
	/// which slot was read, so the cache serves the first contact used after authentication.
	/// </summary>
	private bool m_fDidReadKeys;

	// secure keys
	private FinSecureKey m_aUserCipheringKey;
	/// <summary>
	/// Cached keys of the current slot, filled by _ReadKeys, StoreKey, GenerateKey or ObtainKey and
	/// written back by _WriteKeys; null means the key is absent from the record.
	/// </summary>
	private FinSecureKey m_aUserAuthenticationKey;
	private FinSecureKey m_aBankCipheringKey;
	private FinSecureKey m_aBankAuthenticationKey;

#endregion // MEMBER VARIABLES...

#region CONSTANTS...

	//+ The maximum number of contacts that can be stored.

	public const int MAXCONTACTCAPACITY = 8;

	//+ The minimum length of the user PIN.

	public const int USERPINMINLENGTH = 4;

	//+ The maximum length of the user PIN.

	public const int USERPINMAXLENGTH = 8;

	//+ The minimum length of the admin PIN.

	public const int ADMINPINMINLENGTH = 4;

	//+ The maximum length of the admin PIN.

	public const int ADMINPINMAXLENGTH = 8;

#endregion // CONSTANTS...

#region STATIC PROPERTIES...

	//+ The version of the Certgate library.

	public static Version CertgateVersion {
		// Creates and disposes its own Certgate instance on each read, so no medium object is
		// needed.
		get {
			using (Certgate aCertgate = new Certgate()) {
				return aCertgate.LibraryVersion;
			}
		}
	}

	//+ The number of Certgate cards available.

	public static int CardsAvailable {
		get {
			using (Certgate aCertgate = new Certgate()) {
				int[] vaCards = aCertgate.EnumerateCards();

				// EnumerateCards may return null, which is counted as zero cards.
				if (vaCards == null) return 0;

				return vaCards.Length;
			}
		}
	}

#endregion // STATIC PROPERTIES...

#region PROPERTIES...

	//+ Gets the security media type.

	public FinSecurityMediaType SecurityMediaType {
		get { return FinSecurityMediaType.Certgate; }
	}

	//+ Gets the procedure designator.

	public string SecurityProcCode {
		get { return "RDH"; }
	}

	//+ Gets the supported procedure versions.

	public int[] SecurityProcVersions {
		// Returns a new array on each call. Versions 1, 2 and 5 are the cases _CreateKey turns
		// into ISO 9796-1, ISO 9796-2 and PKCS#1 signature modes.
		get { return new int[]{ 1, 2, 5 }; }
	}

	//+ Gets the state of the security media.

	public FinSecurityMediaState State {
		get { return m_nState; }
	}

	//+ Gets the security media ID.

	public string SecurityMediaID {
		get { return m_sSecurityMediaID; }
	}

	//+ Gets the contact capacity.

	public int ContactCapacity {
		get { return MAXCONTACTCAPACITY; }
	}

	//+ Gets the security media capabilities.

	public FinSecurityMediaCaps Capabilities {
		get {
			return FinSecurityMediaCaps.CanStoreContact |
				FinSecurityMediaCaps.CanStoreBankKeys |
				FinSecurityMediaCaps.CanGenerateUserKeys |
				FinSecurityMediaCaps.CanUpdateUserKeys |
				FinSecurityMediaCaps.CanVerifyEncrypt;
		}
	}

	//+ Gets the minimum passphrase length.

	public int PassphraseMinLength {
		// The passphrase limits report the user PIN range of 4 to 8 characters; the admin PIN is
		// checked against its own constants.
		get { return USERPINMINLENGTH; }
	}

	//+ Gets the maximum passphrase length.

	public int PassphraseMaxLength {
		get { return USERPINMAXLENGTH; }
	}

	//+ Gets the passphrase flags.

	public FinSecurityMediaPassphraseFlags PassphraseFlags {
		get {
			return FinSecurityMediaPassphraseFlags.CanChange |
				FinSecurityMediaPassphraseFlags.AdminPinRequired;
		}
	}

#endregion // PROPERTIES...

#region CONSTRUCTION / DESTRUCTION...

	//+ Constructs a new object of type FinSecurityMediaCertgate.

	public FinSecurityMediaCertgate() {
		// One Certgate per medium object: Select opens the card through it, and Release or a
		// failed Select closes it again.
		m_aCertgate = new Certgate();
	}

#endregion // CONSTRUCTION / DESTRUCTION...

#region PUBLIC METHODS...

	//+ Detect the available security media.

	public string[] Detect() {
		// Allowed only before Select, and it uses a temporary Certgate, so m_aCertgate stays
		// unopened. The result is empty when no card opens, otherwise it holds one ID in the form
		// Select compares against.
		if (m_nState != FinSecurityMediaState.Null) throw new InvalidOperationException();

		string[] vaMedia = null;

		using (Certgate aCertgate = new Certgate()) {
			string sSecurityMediaID = _OpenCard(aCertgate);
			if (sSecurityMediaID == null) {
				vaMedia = new string[0];
			} else {
				vaMedia = new string[1];
				vaMedia[0] = sSecurityMediaID;
			}
		}

		return vaMedia;
	}

	//+ Create a new security media with the specified details.
	//+ Not supported.

	public void Create(string sSecurityMediaID, string sUserName, string sPassphrase) {
		throw new NotSupportedException();
	}

	//+ Select the security media with the specified ID.

	public FinAuthenticateResult Select(string sSecurityMediaID) {
		if (sSecurityMediaID == null) throw new ArgumentNullException();
		if (m_nState != FinSecurityMediaState.Null) throw new InvalidOperationException();

		// _OpenCard opens card 0 and returns its ID as uppercase hex. On failure it closes the
		// card and returns null, so no Close is needed on this path.
		string sOpen = _OpenCard(m_aCertgate);

		if (sOpen == null) return FinAuthenticateResult.NoSecurityMedia;
		// Exact, case-sensitive string comparison, so the ID is expected to come from Detect; on a
		// mismatch the card opened above is closed.
		if (sOpen != sSecurityMediaID) {
			m_aCertgate.Close();
			return FinAuthenticateResult.WrongSecurityMedia;
		}

		m_sSecurityMediaID = sSecurityMediaID;
		m_nState = FinSecurityMediaState.Selected;

		return FinAuthenticateResult.Success;
	}

	//+ Authenticate that the user has access by means of the passphrase.

	public FinAuthenticateResult Authenticate(string sUserName, string sPassphrase) {

		if (sPassphrase == null) throw new ArgumentNullException();
		if (m_nState != FinSecurityMediaState.Selected &&
			m_nState != FinSecurityMediaState.Authenticated) throw new InvalidOperationException();

		// Admin rights and cached keys are dropped before the PIN is checked. A failed attempt
		// therefore still loses them, while m_nState stays as it was.
		_CancelSecureState();

		// A PIN outside 4..8 characters returns BadPassphrase without calling Verify on the card.
		if (!_CheckUserPin(sPassphrase)) return FinAuthenticateResult.BadPassphrase;

		// _GetAuthRes maps the card result; for example AccessRejectedTwoTries becomes
		// WrongPassphraseTwoTriesLeft.
		CertgateResult nCertRes = m_aCertgate.Verify(CertgateTag.UserPin, sPassphrase);
		FinAuthenticateResult nAuthRes = _GetAuthRes(nCertRes);

		if (nAuthRes == FinAuthenticateResult.Success) {
			m_nState = FinSecurityMediaState.Authenticated;
		}

		return nAuthRes;
	}

	//+ Authenticate that the user has access by means of the passphrase,
	//+ with administrative privileges.

	public FinAuthenticateResult AuthenticateAdmin(string sUserName, string sPassphrase) {

		if (sPassphrase == null) throw new ArgumentNullException();
		if (m_nState != FinSecurityMediaState.Selected &&
			m_nState != FinSecurityMediaState.Authenticated) throw new InvalidOperationException();

		_CancelSecureState();

		if (!_CheckAdminPin(sPassphrase)) return FinAuthenticateResult.BadPassphrase;

		// Verifies against the admin PIN tag. Only this path sets m_fAdmin, which the storing,
		// erasing and key-generating methods need.
		CertgateResult nCertRes = m_aCertgate.Verify(CertgateTag.AdminPin, sPassphrase);
		FinAuthenticateResult nAuthRes = _GetAuthRes(nCertRes);

		if (nAuthRes == FinAuthenticateResult.Success) {
			m_nState = FinSecurityMediaState.Authenticated;
			m_fAdmin = true;
		}

		return nAuthRes;
	}

	//+ Initialize the passphrase for the user and set it to passphrase.
	//+ Not supported.

	public FinAuthenticateResult InitPassphrase(string sUserName, string sPassphrase) {
		throw new NotSupportedException();
	}

	//+ Change passphrase for the user from oldPassphrase to newPassphrase.

	public FinAuthenticateResult ChangePassphrase(string sUserName, string sOldPassphrase,
		string sNewPassphrase
	) {
		if (sOldPassphrase == null || sNewPassphrase == null) throw new ArgumentNullException();
		if (m_nState != FinSecurityMediaState.Selected &&
			m_nState != FinSecurityMediaState.Authenticated) throw new InvalidOperationException();

		_CancelSecureState();

		// Both the old and the new PIN must fit the user range of 4..8 characters.
		if (!_CheckUserPin(sOldPassphrase) || !_CheckUserPin(sNewPassphrase)) {
			return FinAuthenticateResult.BadPassphrase;
		}

		// The old PIN is verified first; if that fails, its result is returned and nothing is
		// written.
		CertgateResult nCertRes = m_aCertgate.Verify(CertgateTag.UserPin, sOldPassphrase);
		FinAuthenticateResult nAuthRes = _GetAuthRes(nCertRes);
		if (nAuthRes != FinAuthenticateResult.Success) return nAuthRes;

		byte[] vbPin = Certgate.EncodePin(sNewPassphrase);

		FinAuthenticateResult nRes = FinAuthenticateResult.Success;
		// Card errors during the write arrive as CertgateException and are mapped like Verify
		// results; other exceptions propagate. This method never sets m_nState to Authenticated,
		// even though the old PIN was verified.
		try {
			m_aCertgate.Write(CertgateTag.UserPin, vbPin);
		} catch (CertgateException aCertEx) {
			nRes = _GetAuthRes(aCertEx.Result);
		}

		return nRes;
	}

	//+ Cancel the operation in progress.

	public void Cancel() {
		if (m_nState != FinSecurityMediaState.Selected &&
			m_nState != FinSecurityMediaState.Authenticated) throw new InvalidOperationException();

		// Keeps the card open and only discards the secure session.
		_CancelSecureState();
		m_nState = FinSecurityMediaState.Selected;
	}

	//+ Release the security media.

	public void Release() {
		// Callable in any state; the card is closed only if Select had opened it.
		_CancelSecureState();

		if (m_nState == FinSecurityMediaState.Selected ||
			m_nState == FinSecurityMediaState.Authenticated) m_aCertgate.Close();

		m_sSecurityMediaID = null;
		m_nState = FinSecurityMediaState.Null;
	}

	//+ Create a new contact.

	public FinContact CreateContact() {
		// The new contact carries no ContactIndex, so the key methods reject it through
		// _GetContactIndex until an admin StoreContact assigns one.
		FinContact aContact = new FinContact(this);
		return aContact;
	}

	//+ Obtain contact from the security media.

	public FinContact ObtainContact(int nContactIndex) {
		if (nContactIndex < 0 || nContactIndex >= MAXCONTACTCAPACITY) throw new ArgumentOutOfRangeException();
		if (m_nState != FinSecurityMediaState.Authenticated) throw new InvalidOperationException();

		FinContact aContact = new FinContact(this);
		// The index is recorded on the contact so that later key calls can find its slot.
		_SetContactIndex(aContact, nContactIndex);

		// Contact n lives in the INI tag of slot n + 1, so index 0 reads INI + 1. A null read
		// returns a contact that carries only its index.
		byte[] vbContact = m_aCertgate.Read((CertgateTag)(CertgateTag.INI + nContactIndex + 1));

		if (vbContact != null) {
			string sContact = g_aEncoding.GetString(vbContact, 0, vbContact.Length);

			string[] vsContact = sContact.Split('|');
			// A record needs at least nine '|' fields and must start with SubFinTS. Anything else,
			// such as a crypt entry "SubCrypt|1024", becomes the UserID (cut to 30 characters) and
			// is flagged Unavailable.
			if (vsContact.Length < 9 || vsContact[0] != "SubFinTS") {
				aContact.UserID = sContact.Length > 30 ? sContact.Substring(0, 30) : sContact;
				aContact["Unavailable"] = "true";
			} else {
				// The record has no country field, so 280 is set on every parsed contact.
				aContact.CountryCode = "280";
				aContact.BankCode = vsContact[1];
				aContact.UserID = vsContact[2];
				// Numeric fields go through int.Parse, so a malformed number throws
				// FormatException here.
				FinCommService nCommService = (FinCommService)int.Parse(vsContact[3]);
				string sCommAddress = vsContact[4];
				aContact.SetCommService(nCommService, sCommAddress, null);
				aContact["DefaultCustID"] = vsContact[5];
				aContact["BankUserID"] = vsContact[6];
				aContact.FinTSVersion = int.Parse(vsContact[7]);
				aContact.SecurityProcVersion = int.Parse(vsContact[8]);
			}
		}

		return aContact;
	}

	//+ Store contact on the security media at the specified index.

	public void StoreContact(int nContactIndex, FinContact aContact) {
		if (nContactIndex < 0 || nContactIndex >= MAXCONTACTCAPACITY) throw new ArgumentOutOfRangeException();
		if (aContact == null) throw new ArgumentNullException();
		if (m_nState != FinSecurityMediaState.Authenticated) throw new InvalidOperationException();

		// In a non-admin session this returns silently, and neither the card nor the contact's
		// index is touched.
		if (!m_fAdmin) return;

		_SetContactIndex(aContact, nContactIndex);

		StringBuilder aBuilder = new StringBuilder(256);

		// The field order must match the indexes ObtainContact reads: tag, bank code, user ID,
		// comm service number, address, DefaultCustID, BankUserID, FinTS version and procedure
		// version. Null strings append as empty fields.
		aBuilder.Append("SubFinTS|");
		aBuilder.Append(aContact.BankCode);
		aBuilder.Append('|');
		aBuilder.Append(aContact.UserID);
		aBuilder.Append('|');
		aBuilder.Append(((int)aContact.CommService).ToString());
		aBuilder.Append('|');
		aBuilder.Append(aContact.CommAddress);
		aBuilder.Append('|');
		aBuilder.Append(aContact["DefaultCustID"]);
		aBuilder.Append('|');
		aBuilder.Append(aContact["BankUserID"]);
		aBuilder.Append('|');
		aBuilder.Append(aContact.FinTSVersion.ToString());
		aBuilder.Append('|');
		aBuilder.Append(aContact.SecurityProcVersion.ToString());

		// The text is stored in code page 1252 via g_aEncoding.
		m_aCertgate.Write((CertgateTag)(CertgateTag.INI + nContactIndex + 1),
			g_aEncoding.GetBytes(aBuilder.ToString()));
	}

	//+ Erase contact from the security media at the specified index.

	public void EraseContact(int nContactIndex) {
		if (nContactIndex < 0 || nContactIndex >= MAXCONTACTCAPACITY) throw new ArgumentOutOfRangeException();
		if (m_nState != FinSecurityMediaState.Authenticated) throw new InvalidOperationException();

		if (!m_fAdmin) return;

		// The slot is the index + 1, as in ObtainContact.
		int nSlot = nContactIndex + 1;

		// Removes the contact record and then the key record, and swallows any exception. If the
		// first delete throws, the second is skipped. The slot's KEY tag is left in place.
		try {
			m_aCertgate.Delete((CertgateTag)(CertgateTag.INI + nSlot));
			m_aCertgate.Delete((CertgateTag)(CertgateTag.MEM + nSlot));
		} catch {
		}
	}

	//+ Obtain the specified key for the specified contact from the security media.

	public FinSecureKey ObtainKey(FinContact aContact, FinSecureKeyType nKeyType,
		int nKeyNumber, int nKeyVersion
	) {
		if (aContact == null) throw new ArgumentNullException();
		// Key number and version are only range-checked here and do not select which key is
		// returned.
		if (nKeyNumber < 0 || nKeyNumber > 999 ||
			nKeyVersion < 0 || nKeyVersion > 999) throw new ArgumentOutOfRangeException();
		if (m_nState != FinSecurityMediaState.Authenticated) throw new InvalidOperationException();

		int nSlot = _GetContactIndex(aContact) + 1;
		// Key length in bytes: 128 (1024 bits) for procedure versions above 1, otherwise 96 (768
		// bits).
		int nKeyLength = aContact.SecurityProcVersion > 1 ? 128 : 96;

		// The MEM record is loaded only once per secure session; later calls reuse these fields
		// even for another contact.
		if (!m_fDidReadKeys) {
			_ReadKeys(nSlot);
			m_fDidReadKeys = true;
		}

		// If there is no user ciphering key on record, an admin session looks for the crypt slot
		// of this length. If that slot's KEY tag is empty, it generates a key pair there. It then
		// caches a Passive key with number 1 and version 1, which is not written to MEM. Non-admin
		// sessions get null.
		if (m_aUserCipheringKey == null) {
			if (m_fAdmin) {
				int nCrypt = _FindCrypt(nKeyLength);
				// _FindCrypt returns 0 when no matching crypt entry exists, and the key then stays
				// null.
				if (nCrypt > 0) {
					byte[] bKey = m_aCertgate.Read((CertgateTag)(CertgateTag.KEY + nCrypt));
					if (bKey == null || bKey.Length == 0) {
						m_aCertgate.Create((CertgateTag)(CertgateTag.KEYPAIR + nCrypt), nKeyLength);
					}
					m_aUserCipheringKey = _CreateKey(nCrypt, aContact, FinSecureKeyType.UserCipheringKey,
						nKeyLength, 1, 1);
					m_aUserCipheringKey.KeyState = FinSecureKeyState.Passive;
				}
			}
		}

		switch (nKeyType) {
			case FinSecureKeyType.UserCipheringKey: return m_aUserCipheringKey;
			case FinSecureKeyType.UserAuthenticationKey: return m_aUserAuthenticationKey;
			// Signature requests are served by the user authentication key.
			case FinSecureKeyType.UserSignatureKey: return m_aUserAuthenticationKey;
			case FinSecureKeyType.BankCipheringKey: return m_aBankCipheringKey;
			case FinSecureKeyType.BankAuthenticationKey: return m_aBankAuthenticationKey;
	 		// Any other type, including the temporary keys, yields null.
	 		default: return null;
		}
	}

	//+ Store the specified key for the specified contact on the security media.

	public void StoreKey(FinContact aContact, FinSecureKey aKey) {
		if (aContact == null || aKey == null) throw new ArgumentNullException();
		// Only bank keys are accepted, and only once they are past the Null and New states.
		if (aKey.KeyType != FinSecureKeyType.BankAuthenticationKey &&
			aKey.KeyType != FinSecureKeyType.BankCipheringKey) throw new ArgumentException();
		if (aKey.KeyState == FinSecureKeyState.Null ||
			aKey.KeyState == FinSecureKeyState.New) throw new ArgumentException();
		if (m_nState != FinSecurityMediaState.Authenticated) throw new InvalidOperationException();

		if (!m_fAdmin) return;

		int nSlot = _GetContactIndex(aContact) + 1;
		// The key's ID is set to the KEY tag of the contact's slot.
		aKey.KeyID = (int)CertgateTag.KEY + nSlot;

		// The existing record is read first so that _WriteKeys keeps the contact's other keys.
		if (!m_fDidReadKeys) {
			_ReadKeys(nSlot);
			m_fDidReadKeys = true;
		}

		switch (aKey.KeyType) {
			case FinSecureKeyType.BankAuthenticationKey: m_aBankAuthenticationKey = aKey; break;
			case FinSecureKeyType.BankCipheringKey: m_aBankCipheringKey = aKey; break;
		}

		_WriteKeys(nSlot);
	}

	//+ Generate a new user key for the specified contact.

	public FinSecureKey GenerateKey(FinContact aContact, FinSecureKeyType nKeyType, int nKeyLength,
		int nKeyNumber, int nKeyVersion
	) {
		if (aContact == null) throw new ArgumentNullException();
		if (nKeyType != FinSecureKeyType.UserCipheringKey &&
			nKeyType != FinSecureKeyType.UserAuthenticationKey) throw new ArgumentException();
		// Length 32..512 bytes, number and version 0..998.
		if (nKeyLength < 32 || nKeyLength > 512 ||
			nKeyNumber < 0 || nKeyNumber > 998 ||
			nKeyVersion < 0 || nKeyVersion > 998) throw new ArgumentOutOfRangeException();
		// Unlike the other writes, this throws instead of returning silently when the session is
		// not admin.
		if (m_nState != FinSecurityMediaState.Authenticated ||
			!m_fAdmin) throw new InvalidOperationException();

		int nSlot = 0;
		int nMemId = 0;

		nSlot = _GetContactIndex(aContact) + 1;

		switch (nKeyType) {
			case FinSecureKeyType.UserAuthenticationKey:
				// Authentication key pairs live in the contact's own slot.
				nMemId = nSlot;
				break;
			case FinSecureKeyType.UserCipheringKey:
				// One crypt slot per key length holds the ciphering key pair for any contact using
				// that length. If none exists, _CreateCrypt claims the highest empty slot; it
				// returns 0 if every slot is occupied.
				nMemId = _FindCrypt(nKeyLength);
				if (nMemId == 0) {	//+ try to create it
					nMemId = _CreateCrypt(nKeyLength);
				}
				break;
		}

		// The key pair is generated on the card in the chosen slot before _CreateKey reads its
		// data back.
		m_aCertgate.Create((CertgateTag)(CertgateTag.KEYPAIR + nMemId), nKeyLength);

		FinSecureKey aKey = _CreateKey(nMemId, aContact, nKeyType, nKeyLength, nKeyNumber, nKeyVersion);

		switch (aKey.KeyType) {
			case FinSecureKeyType.UserAuthenticationKey: m_aUserAuthenticationKey = aKey; break;
			case FinSecureKeyType.UserCipheringKey: m_aUserCipheringKey = aKey; break;
		}

		// The record is rewritten for the contact's slot, even when the key pair went to a crypt
		// slot.
		_WriteKeys(nSlot);

		return aKey;
	}

	//+ Erase the specified key for the specified contact from the security media.

	public void EraseKey(FinContact aContact, FinSecureKey aKey) {
		if (aKey == null) throw new ArgumentNullException();
		if (aKey.KeyState == FinSecureKeyState.Null) throw new ArgumentException();
		if (m_nState != FinSecurityMediaState.Authenticated) throw new InvalidOperationException();

		if (!m_fAdmin) return;

		int nSlot = _GetContactIndex(aContact) + 1;

		// Only bank keys can be erased: the cache entry is set to null, so the rewritten record
		// omits it. A user key type throws NotSupportedException.
		switch (aKey.KeyType) {
			case FinSecureKeyType.BankCipheringKey: m_aBankCipheringKey = null; break;
			case FinSecureKeyType.BankAuthenticationKey: m_aBankAuthenticationKey = null; break;
			default:
				throw new NotSupportedException();
		}

		_WriteKeys(nSlot);
	}

	//+ Elevate the specified key for the specified contact on the security media
	//+ to the state provided.

	public void ElevateKey(FinContact aContact, FinSecureKey aKey, FinSecureKeyState nNewKeyState) {
		if (aKey == null) throw new ArgumentNullException();
		if (aKey.KeyState == FinSecureKeyState.Null) throw new ArgumentException();
		// States are compared by enum order: the target must be at least Passive and not below the
		// current state.
		if (nNewKeyState < FinSecureKeyState.Passive) throw new ArgumentException();
		if (nNewKeyState < aKey.KeyState) throw new InvalidOperationException();
		if (m_nState != FinSecurityMediaState.Authenticated) throw new InvalidOperationException();

		if (!m_fAdmin) return;

		int nSlot = _GetContactIndex(aContact) + 1;

		// Nothing is written when the state is unchanged.
		if (aKey.KeyState == nNewKeyState) return;

		aKey.KeyState = nNewKeyState;

		_WriteKeys(nSlot);
	}

	//+ Reset the specified key for the specified contact on the security media
	//+ to the initial state for the key type.

	public void ResetKey(FinContact aContact, FinSecureKey aKey) {
		if (aKey == null) throw new ArgumentNullException();
		if (aKey.KeyState == FinSecureKeyState.Null) throw new ArgumentException();
		if (m_nState != FinSecurityMediaState.Authenticated) throw new InvalidOperationException();

		if (!m_fAdmin) return;

		int nSlot = _GetContactIndex(aContact) + 1;

		FinSecureKeyState nInitState;

		// The initial state is Passive for bank keys and New for all other keys.
		if (aKey.KeyType == FinSecureKeyType.BankAuthenticationKey ||
			aKey.KeyType == FinSecureKeyType.BankCipheringKey) {
			nInitState = FinSecureKeyState.Passive;
		} else {
			nInitState = FinSecureKeyState.New;
		}

		if (aKey.KeyState == nInitState) return;

		aKey.KeyState = nInitState;

		_WriteKeys(nSlot);
	}

	//+ Activate the specified key for the specified contact on the security media.

	public void ActivateKey(FinContact aContact, FinSecureKey aKey) {
		if (aKey == null) throw new ArgumentNullException();
		if (aKey.KeyState == FinSecureKeyState.Null) throw new ArgumentException();
		// Only temporary keys in the Passive state can become Active.
		if (aKey.KeyType != FinSecureKeyType.TempAuthenticationKey &&
			aKey.KeyType != FinSecureKeyType.TempCipheringKey) throw new ArgumentException();
		if (aKey.KeyState != FinSecureKeyState.Passive) throw new InvalidOperationException();
		if (m_nState != FinSecurityMediaState.Authenticated) throw new InvalidOperationException();

		if (!m_fAdmin) return;

		int nSlot = _GetContactIndex(aContact) + 1;
		aKey.KeyState = FinSecureKeyState.Active;
		_WriteKeys(nSlot);
	}

	//+ Encode and sign cryptographic hash (digest) with the
	//+ specified key for the specified contact.

	public byte[] SignHash(FinContact aContact, FinSecureKey aKey, byte[] vbHash) {
		if (aKey == null || vbHash == null) throw new ArgumentNullException();
		// The digest must be exactly 20 bytes.
		if (vbHash.Length != 20) throw new ArgumentException();
		if (m_nState != FinSecurityMediaState.Authenticated) throw new InvalidOperationException();

		// The key object encodes the hash, the card's private-key operation on the key's tag
		// (Decrypt) produces the raw signature, and EncodeSignature formats the result.
		byte[] vbEncoded = aKey.EncodeHash(vbHash);
		byte[] vbSigned = m_aCertgate.Decrypt((CertgateTag)aKey.KeyID, vbEncoded);

		return aKey.EncodeSignature(vbSigned);
	}

	//+ Verify signature and decode cryptographic hash (digest) with the
	//+ specified key for the specified contact.

	public bool Verify(FinContact aContact, FinSecureKey aKey, byte[] vbHash, byte[] vbSignature) {
		if (aKey == null || vbHash == null || vbSignature == null) throw new ArgumentNullException();
		if (vbHash.Length != 20) throw new ArgumentException();
		if (m_nState != FinSecurityMediaState.Authenticated) throw new InvalidOperationException();

		// Checked entirely by the key object; the card is not accessed, and the same holds for
		// Encrypt.
		return aKey.Verify(vbHash, vbSignature);
	}

	//+ Encode and encrypt data with the specified key for the
	//+ specified contact.

	public byte[] Encrypt(FinContact aContact, FinSecureKey aKey, byte[] vbData) {
		if (aKey == null || vbData == null) throw new ArgumentNullException();
		if (m_nState != FinSecurityMediaState.Authenticated) throw new InvalidOperationException();

		return aKey.Encrypt(vbData);
	}

	//+ Decrypt and decode data with the specified key for the
	//+ specified contact.

	public byte[] Decrypt(FinContact aContact, FinSecureKey aKey, byte[] vbCrypt) {
		if (aKey == null || vbCrypt == null) throw new ArgumentNullException();
		if (m_nState != FinSecurityMediaState.Authenticated) throw new InvalidOperationException();

		// The card's private-key operation on the key's tag recovers the encoded block, and the
		// key object decodes it.
		byte[] vbEncoded = m_aCertgate.Decrypt((CertgateTag)aKey.KeyID, vbCrypt);

		return aKey.DecodeKey(vbEncoded);
	}

#endregion // PUBLIC METHODS...

#region PRIVATE METHODS...

	//+ Convert card ID to security media ID.

	private static string _CardToSecurityMediaID(int nCardID) {
		// Formats the ID as 8 uppercase hex digits, for example 255 becomes "000000FF".
		return nCardID.ToString("X8");
	}

	//+ Security media ID to card ID.

	private static int _SecurityMediaToCardID(string sSecurityMediaID) {
		// Inverse of _CardToSecurityMediaID. It accepts plain hex digits without a prefix and
		// throws FormatException on anything else.
		return int.Parse(sSecurityMediaID, NumberStyles.HexNumber);
	}

	//+ Open a Certgate card for communication.

	private static string _OpenCard(Certgate aCertgate) {

		string sCardID = null;

		try {
			// Only card number 0 is ever opened.
			aCertgate.Open(0);

			byte[] vbCardID = aCertgate.Read(CertgateTag.CARD_ID);
			StringBuilder aBuilder = new StringBuilder(8);
			// The ID bytes are appended in reverse order as two hex digits each, so {0x01, 0x02,
			// 0x03, 0x04} gives "04030201".
			for (int i = vbCardID.Length - 1; i >= 0; i--) {
				aBuilder.AppendFormat("{0:X2}", vbCardID[i]);
			}
			sCardID = aBuilder.ToString();

		} catch {
			// Any failure, including a missing card, closes the card and yields null.
			aCertgate.Close();
			sCardID = null;
		}

		return sCardID;
	}

	//+ Cancel secure operation in progress.

	private void _CancelSecureState() {
		// Resets admin rights and the key cache only; m_nState and the card connection are left
		// for the caller to adjust.
		m_fAdmin = false;

		m_fDidReadKeys = false;
		m_aUserCipheringKey = null;
		m_aUserAuthenticationKey = null;
		m_aBankCipheringKey = null;
		m_aBankAuthenticationKey = null;
	}

	//+ Check whether a valid user PIN.

	private static bool _CheckUserPin(string sPIN) {
		// Both bounds are inclusive, so 4 and 8 characters pass while 3 and 9 fail.
		return sPIN.Length >= USERPINMINLENGTH && sPIN.Length <= USERPINMAXLENGTH;
	}

	//+ Check whether a valid admin PIN.

	private static bool _CheckAdminPin(string sPIN) {
		return sPIN.Length >= ADMINPINMINLENGTH && sPIN.Length <= ADMINPINMAXLENGTH;
	}

	//+ Convert Certgate result to authentication result.

	private static FinAuthenticateResult _GetAuthRes(CertgateResult nCertRes) {
		switch (nCertRes) {
			case CertgateResult.Success: return FinAuthenticateResult.Success;
			case CertgateResult.AccessRejectedOneTry: return FinAuthenticateResult.WrongPassphraseOneTryLeft;
			case CertgateResult.AccessRejectedTwoTries: return FinAuthenticateResult.WrongPassphraseTwoTriesLeft;
			case CertgateResult.AccessRejectedThreeTries: return FinAuthenticateResult.WrongPassphraseThreeTriesLeft;
			case CertgateResult.AccessRejectedLifecycle: return FinAuthenticateResult.MediaBlocked;
			case CertgateResult.AccessRejectedCIEXB: return FinAuthenticateResult.MediaBlocked;
			// Both lifecycle and CIEXB rejections mean a blocked medium; any other result,
			// including unlisted ones, counts as a wrong passphrase.
			default: return FinAuthenticateResult.WrongPassphrase;
		}
	}

	//+ Set the contact index.

	private static void _SetContactIndex(FinContact aContact, int nContactIndex) {
		// Kept as a string property on the contact, read back by _GetContactIndex.
		aContact["ContactIndex"] = nContactIndex.ToString();
	}

	//+ Get the contact index.

	private static int _GetContactIndex(FinContact aContact) {
		string sIndex = aContact["ContactIndex"];
		// A contact never passed through ObtainContact or StoreContact has no index and is
		// rejected; a stored value such as "9" is rejected by the range check below.
		if (sIndex == null) throw new InvalidOperationException();
		int nIndex = int.Parse(sIndex);
		if (nIndex < 0 || nIndex >= MAXCONTACTCAPACITY) throw new InvalidOperationException();
		return nIndex;
	}

	//+ Read the secure keys for the contact at the specified slot.

	private void _ReadKeys(int nSlot) {
		// Cleared first, so a missing or partly unreadable record leaves the absent keys null.
		m_aUserCipheringKey = null;
		m_aUserAuthenticationKey = null;
		m_aBankCipheringKey = null;
		m_aBankAuthenticationKey = null;

		byte[] vbKeys = m_aCertgate.Read(CertgateTag.MEM + nSlot);

		if (vbKeys != null) {
			MemoryStream aStream = new MemoryStream(vbKeys);

			try {
				for (;;) {
					// Parses segments one after another until Read returns null. Any parse error
					// ends the loop silently and keeps the keys found so far. A later segment of
					// the same type replaces an earlier one.
					FinSegmentBuffer aBuffer = FinSegmentBuffer.Read(aStream, vbKeys.Length, false);
					if (aBuffer == null) break;

					FinSegment aSegment = new FinSegment();
					aSegment.ParseBytes(aBuffer);

					FinSecureKey aKey = FinSecureKey.ParseINKEY(aSegment);

					switch (aKey.KeyType) {
						case FinSecureKeyType.UserCipheringKey: m_aUserCipheringKey = aKey; break;
						case FinSecureKeyType.UserAuthenticationKey: m_aUserAuthenticationKey = aKey; break;
						case FinSecureKeyType.BankCipheringKey: m_aBankCipheringKey = aKey; break;
						case FinSecureKeyType.BankAuthenticationKey: m_aBankAuthenticationKey = aKey; break;
					}
				}
			} catch {
			}

			aStream.Close();
		}
	}

	//+ Write the secure keys for the contact at the specified slot.

	private void _WriteKeys(int nSlot) {
		// Segments are concatenated in a fixed order with null keys left out, so MEM ends up
		// holding exactly the current cache.
		FinByteBuffer aBuffer = new FinByteBuffer(4096);

		if (m_aUserCipheringKey != null) {
			FinSegment aSegment = m_aUserCipheringKey.GenerateINKEY();
			aBuffer.AppendByteBuffer(aSegment.GenerateBytes());
		}
		if (m_aUserAuthenticationKey != null) {
			FinSegment aSegment2 = m_aUserAuthenticationKey.GenerateINKEY();
			aBuffer.AppendByteBuffer(aSegment2.GenerateBytes());
		}
		if (m_aBankCipheringKey != null) {
			FinSegment aSegment3 = m_aBankCipheringKey.GenerateINKEY();
			aBuffer.AppendByteBuffer(aSegment3.GenerateBytes());
		}
		if (m_aBankAuthenticationKey != null) {
			FinSegment aSegment4 = m_aBankAuthenticationKey.GenerateINKEY();
			aBuffer.AppendByteBuffer(aSegment4.GenerateBytes());
		}

		m_aCertgate.Write(CertgateTag.MEM + nSlot, aBuffer.ToArray());
	}

	//+ Find the Crypt EF of the specified length.
	//+ Returns the slot of the EF (0 when not found).

	private int _FindCrypt(int nKeyLength) {
		// Find lists the INI tags on the card; the low byte of each tag is its slot, so nTag &
		// 0xFF yields 1..255.
		int[] vnFound = m_aCertgate.Find(CertgateTag.INI, CertgateFilter.ExactDrive);
		if (vnFound == null) return 0;

		string sCrypt = _MakeCryptName(nKeyLength);

		for (int i = 0; i < vnFound.Length; i++) {
			int nTag = vnFound[i];
			int nSlot = nTag & 0xFF;
			byte[] vbInfo = m_aCertgate.Read((CertgateTag)nTag);
			if (vbInfo == null || vbInfo.Length == 0) continue;
			string sInfo = g_aEncoding.GetString(vbInfo, 0, vbInfo.Length);
			// Requires an exact text match; a 128-byte key looks for "SubCrypt|1024".
			if (sInfo == sCrypt) return nSlot;
		}

		return 0;
	}

	//+ Create a Crypt EF of the specified length.
	//+ Returns the slot of the EF (0 when not created).

	private int _CreateCrypt(int nKeyLength) {

		int nSlot;

		// Searches slot 8 down to 1 for a slot whose INI, MEM and KEY tags are all empty. If none
		// is empty, the loop ends at 0, nothing is written and 0 is returned.
		for (nSlot = MAXCONTACTCAPACITY; nSlot > 0; nSlot--) {
			if (_IsSlotEmpty(nSlot)) break;
		}

		if (nSlot > 0) {
			string sCrypt = _MakeCryptName(nKeyLength);
			byte[] vbInfo = g_aEncoding.GetBytes(sCrypt);
			// Writing the crypt name into INI claims the slot, and _FindCrypt will find it later.
			m_aCertgate.Write(CertgateTag.INI + nSlot, vbInfo);
		}

		return nSlot;
	}

	//+ Make the name for a Crypt EF.

	private static string _MakeCryptName(int nKeyLength) {
		// Converts the byte length to bits, so 96 gives "SubCrypt|768".
		return "SubCrypt|" + (nKeyLength * 8).ToString();
	}

	//+ Create a FinSecureKey object.

	private FinSecureKey _CreateKey(int nSlot, FinContact aContact, FinSecureKeyType nKeyType,
		int nKeyLength, int nKeyNumber, int nKeyVersion
	) {
		FinOperationMode nOpMode = FinOperationMode.None;

		// Ciphering keys use zero padding; the other keys take a signature mode from the contact's
		// procedure version.
		if (nKeyType == FinSecureKeyType.UserCipheringKey) {
			nOpMode = FinOperationMode.ZeroPad;
		} else {
			switch (aContact.SecurityProcVersion) {
				case 1: nOpMode = FinOperationMode.ISO9796_1; break;
				case 2: nOpMode = FinOperationMode.ISO9796_2; break;
				// Any other version leaves the mode as None.
				case 5: nOpMode = FinOperationMode.PKCS1; break;
			}
		}

		byte[] vbModulus = null;
		byte[] vbPublicExponent = null;
		// The first nKeyLength bytes read from the slot's KEY tag are passed to FinSecureKey as
		// the modulus. If the tag is missing or shorter, the modulus is null, and the public
		// exponent is always null here.
		byte[] vbPrivateExponent = m_aCertgate.Read(CertgateTag.KEY + nSlot);
		if (vbPrivateExponent != null && vbPrivateExponent.Length >= nKeyLength) {

			vbModulus = new byte[nKeyLength];
			Buffer.BlockCopy(vbPrivateExponent, 0, vbModulus, 0, nKeyLength);
		}

		FinSecureKey aKey = new FinSecureKey(vbModulus, vbPublicExponent, nKeyLength);
		aKey.KeyType = nKeyType;
		aKey.KeyState = FinSecureKeyState.New;
		// Combines the KEYPAIR tag and the slot with a bitwise OR; SignHash and Decrypt pass this
		// ID to the card as the tag.
		aKey.KeyID = (int)CertgateTag.KEYPAIR | nSlot;
		aKey.KeyVersion = nKeyVersion;
		aKey.KeyNumber = nKeyNumber;

		aKey.CountryCode = aContact.CountryCode;
		aKey.BankCode = aContact.BankCode;
		aKey.UserID = aContact.UserID;
		aKey.OperationMode = nOpMode;

		return aKey;
	}

	//+ Check whether the slot is empty.

	private bool _IsSlotEmpty(int nSlot) {
		// A slot counts as empty only if all three of its tags are missing or have zero length.
		byte[] vbContact = m_aCertgate.Read(CertgateTag.INI + nSlot);
		if (vbContact != null && vbContact.Length > 0) return false;

		byte[] vbKeys = m_aCertgate.Read(CertgateTag.MEM + nSlot);
		if (vbKeys != null && vbKeys.Length > 0) return false;

		byte[] vbCrypt = m_aCertgate.Read(CertgateTag.KEY + nSlot);
		if (vbCrypt != null && vbCrypt.Length > 0) return false;

		return true;
	}

	/// <summary>
	/// Code page 1252 is used for all text on the card: contact records and crypt names.
	/// </summary>
	private static Encoding g_aEncoding = Encoding.GetEncoding(1252);

#endregion // PRIVATE METHODS...

}

}
