/*
 * Declares what a security medium offers: properties that describe it and its passphrase rules;
 * detection, selection and authentication calls that report a FinAuthenticateResult; contact slots
 * addressed by an integer index; storage and state changes of keys per contact; and signing,
 * verification, encryption and decryption with one key of a contact.
 */
namespace Galvira.FinTS
{
	/// <summary>
	/// A security medium (key file, smart card, certgate card) that holds contacts and keys and signs,
	/// verifies, encrypts and decrypts with them.
	/// </summary>
	public interface IFinSecurityMedia
	{
		FinSecurityMediaType SecurityMediaType { get; }
		string SecurityProcCode { get; }
		int[] SecurityProcVersions { get; }
		FinSecurityMediaState State { get; }
		string SecurityMediaID { get; }
		int ContactCapacity { get; }
		FinSecurityMediaCaps Capabilities { get; }
		int PassphraseMinLength { get; }
		int PassphraseMaxLength { get; }
		FinSecurityMediaPassphraseFlags PassphraseFlags { get; }

		string[] Detect();
		void Create(string sSecurityMediaID, string sUserName, string sPassphrase);
		FinAuthenticateResult Select(string sSecurityMediaID);
		FinAuthenticateResult Authenticate(string sUserName, string sPassphrase);
		FinAuthenticateResult AuthenticateAdmin(string sUserName, string sAdminPassphrase);
		FinAuthenticateResult InitPassphrase(string sUserName, string sPassphrase);
		FinAuthenticateResult ChangePassphrase(string sUserName, string sOldPassphrase, string sNewPassphrase);
		void Cancel();
		void Release();

		/// <summary>
		/// CreateContact takes no index, whereas obtaining, storing and erasing a contact each go
		/// through an integer slot index.
		/// </summary>
		FinContact CreateContact();
		FinContact ObtainContact(int nContactIndex);
		void StoreContact(int nContactIndex, FinContact aContact);
		void EraseContact(int nContactIndex);

		/// <summary>
		/// 999 as key number or version matches any.
		/// </summary>
		FinSecureKey ObtainKey(FinContact aContact, FinSecureKeyType nKeyType, int nKeyNumber, int nKeyVersion);
		void StoreKey(FinContact aContact, FinSecureKey aKey);
		FinSecureKey GenerateKey(FinContact aContact, FinSecureKeyType nKeyType, int nKeyLength, int nKeyNumber, int nKeyVersion);
		void EraseKey(FinContact aContact, FinSecureKey aKey);
		/// <summary>
		/// Unlike ResetKey and ActivateKey, ElevateKey takes the target key state from the caller.
		/// </summary>
		void ElevateKey(FinContact aContact, FinSecureKey aKey, FinSecureKeyState nNewKeyState);
		void ResetKey(FinContact aContact, FinSecureKey aKey);
		void ActivateKey(FinContact aContact, FinSecureKey aKey);

		/// <summary>
		/// SignHash and Verify take a hash that was already computed and is passed as bytes, not
		/// the message data. Verify reports its outcome as a bool.
		/// </summary>
		byte[] SignHash(FinContact aContact, FinSecureKey aKey, byte[] vbHash);
		bool Verify(FinContact aContact, FinSecureKey aKey, byte[] vbHash, byte[] vbSignature);
		byte[] Encrypt(FinContact aContact, FinSecureKey aKey, byte[] vbData);
		byte[] Decrypt(FinContact aContact, FinSecureKey aKey, byte[] vbCrypt);
	}
}
