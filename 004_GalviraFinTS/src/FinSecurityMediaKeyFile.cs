using System;
using System.Collections;
using System.IO;

using Galvira.SmartCard;

namespace Galvira.FinTS
{
    /// <summary>
    /// Represents a FinTS key file.
    /// </summary>
    public abstract class FinSecurityMediaKeyFile: IFinSecurityMedia
    {
        private FinSecurityMediaState m_nState;
        private string m_sSecurityMediaID;
        private ArrayList m_vContacts;
        private ArrayList m_vKeys;
        private int[] m_vnSecurityProcVersions;
        private FinSecurityMediaCaps m_nCapabilities;
        private int m_nPassphraseMinLength;
        private int m_nPassphraseMaxLength;
        private FinSecurityMediaPassphraseFlags m_nPassphraseFlags;

        /// <summary>
        /// Selects the key file with the given name.
        /// </summary>
        /// <param name="sFilename">Key file name.</param>
        /// <returns>
        ///		If successful, a <see cref="IFinSecurityMedia"/> object will be returned that represents
        ///		the key file which is in the Selected state. Otherwise, the null reference will be returned.
        /// </returns>
        public static IFinSecurityMedia SelectKeyFile(string sFilename)
        {
            if (sFilename == null)
                throw new ArgumentNullException();
            if (sFilename == "")
                throw new ArgumentException();

            // Each format is tried on its own, so that one whose probe throws on the file does not
            // keep the next one from trying.
            IFinSecurityMedia[] vaMedia = { new FinSecurityMediaRDH(), new FinSecurityMediaSIZ(), new FinSecurityMediaFST() };
            foreach (IFinSecurityMedia aMedia in vaMedia)
            {
                try
                {
                    if (aMedia.Select(sFilename) == FinAuthenticateResult.Success)
                        return aMedia;
                }
                catch
                {
                }
            }
            return null;
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        protected FinSecurityMediaKeyFile()
        {
            m_vContacts = new ArrayList();
            m_vKeys = new ArrayList();
            m_vnSecurityProcVersions = new int[] { 1 };
            m_nCapabilities = FinSecurityMediaCaps.CanVerifyEncrypt;
            m_nPassphraseMinLength = 0;
            m_nPassphraseMaxLength = 256;
            m_nPassphraseFlags = FinSecurityMediaPassphraseFlags.None;
        }

        #region IFinSecurityMedia implementation

        /// <seealso cref="IFinSecurityMedia.SecurityMediaType"/>
        public FinSecurityMediaType SecurityMediaType
        {
            get { return FinSecurityMediaType.KeyFile; }
        }
        
        /// <seealso cref="IFinSecurityMedia.SecurityProcCode"/>
        public string SecurityProcCode
        {
            get { return "RDH"; }
        }

        /// <seealso cref="IFinSecurityMedia.SecurityProcVersions"/>
        public int[] SecurityProcVersions
        {
            get { return m_vnSecurityProcVersions; }
        }

        /// <seealso cref="IFinSecurityMedia.State"/>
        public FinSecurityMediaState State
        {
            get { return m_nState; }
        }

        /// <seealso cref="IFinSecurityMedia.SecurityMediaID"/>
        public string SecurityMediaID
        {
            get { return m_sSecurityMediaID; }
        }

        /// <seealso cref="IFinSecurityMedia.ContactCapacity"/>
        public int ContactCapacity
        {
            get { return m_vContacts.Count; }
        }

        /// <seealso cref="IFinSecurityMedia.Capabilities"/>
        public FinSecurityMediaCaps Capabilities
        {
            get { return m_nCapabilities; }
        }

        /// <seealso cref="IFinSecurityMedia.PassphraseMinLength"/>
        public int PassphraseMinLength
        {
            get { return m_nPassphraseMinLength; }
        }

        /// <seealso cref="IFinSecurityMedia.PassphraseMaxLength"/>
        public int PassphraseMaxLength
        {
            get { return m_nPassphraseMaxLength; }
        }

        /// <seealso cref="IFinSecurityMedia.PassphraseFlags"/>
        public FinSecurityMediaPassphraseFlags PassphraseFlags
        {
            get { return m_nPassphraseFlags; }
        }

        /// <seealso cref="IFinSecurityMedia.Detect"/>
        public string[] Detect()
        {
            return null;
        }

        /// <seealso cref="IFinSecurityMedia.Create"/>
        public void Create(string sSecurityMediaID, string sUserName, string sPassphrase)
        {
            if (sSecurityMediaID == null || sPassphrase == null)
                throw new ArgumentNullException();
            if (sSecurityMediaID.Length == 0 || sSecurityMediaID.IndexOfAny(Path.InvalidPathChars) >= 0)
                throw new ArgumentException();
            if (m_nState != FinSecurityMediaState.Null)
                throw new InvalidOperationException();
            if ((m_nPassphraseFlags & FinSecurityMediaPassphraseFlags.UserNameRequired) != 0 && sUserName == null)
                throw new InvalidOperationException();
        
            OnCreateKeyFile(sSecurityMediaID, sUserName, sPassphrase);
        
            m_nState = FinSecurityMediaState.Authenticated;
            m_sSecurityMediaID = sSecurityMediaID;
        }

        /// <seealso cref="IFinSecurityMedia.Select"/>
        public FinAuthenticateResult Select(string sSecurityMediaID)
        {
            if (sSecurityMediaID == null)
                throw new ArgumentNullException();
            if (sSecurityMediaID.Length == 0 || sSecurityMediaID.IndexOfAny(Path.InvalidPathChars) >= 0)
                throw new ArgumentException();
        
            Release();
        
            if (!File.Exists(sSecurityMediaID))
                return FinAuthenticateResult.NoSecurityMedia;
        
            FinAuthenticateResult eResult = OnSelectKeyFile(sSecurityMediaID);
            if (eResult == FinAuthenticateResult.Success)
            {
                m_nState = FinSecurityMediaState.Selected;
                m_sSecurityMediaID = sSecurityMediaID;
            }
            return eResult;
        }

        /// <seealso cref="IFinSecurityMedia.Authenticate"/>
        public FinAuthenticateResult Authenticate(string sUserName, string sPassphrase)
        {
            if (sPassphrase == null)
                throw new NotSupportedException();
        
            if (m_nState != FinSecurityMediaState.Selected && m_nState != FinSecurityMediaState.Authenticated)
                throw new InvalidOperationException();
        
            if (sPassphrase.Length < m_nPassphraseMinLength || sPassphrase.Length > m_nPassphraseMaxLength)
                return FinAuthenticateResult.BadPassphrase;
        
            if ((m_nPassphraseFlags & FinSecurityMediaPassphraseFlags.UserNameRequired) != 0 && sUserName == null)
                return FinAuthenticateResult.UserNameRequired;
        
            FinAuthenticateResult eResult = OnLoadKeyFile(sUserName, sPassphrase);
            
            if (eResult != FinAuthenticateResult.Success)
                eResult = OnLoadKeyFile(sUserName, "&&" + sPassphrase + "**");

            if (eResult == FinAuthenticateResult.Success)
            {
                m_nState = FinSecurityMediaState.Authenticated;
            }
            else
            {
                m_vContacts.Clear();
                m_vKeys.Clear();
            }
        
            return eResult;
        }

        /// <seealso cref="IFinSecurityMedia.AuthenticateAdmin"/>
        public FinAuthenticateResult AuthenticateAdmin(string sUserName, string sAdminPassphrase)
        {
            throw new NotSupportedException();
        }

        /// <seealso cref="IFinSecurityMedia.InitPassphrase"/>
        public FinAuthenticateResult InitPassphrase(string sUserName, string sPassphrase)
        {
            throw new NotSupportedException();
        }

        /// <seealso cref="IFinSecurityMedia.ChangePassphrase"/>
        public FinAuthenticateResult ChangePassphrase(string sUserName, string sOldPassphrase, string sNewPassphrase)
        {
            if (sOldPassphrase == null || sNewPassphrase == null)
                throw new ArgumentNullException();
        
            if (sOldPassphrase.Length < m_nPassphraseMinLength || sOldPassphrase.Length > m_nPassphraseMaxLength ||
                    sNewPassphrase.Length < m_nPassphraseMinLength || sNewPassphrase.Length > m_nPassphraseMaxLength)
                return FinAuthenticateResult.BadPassphrase;
            
            if (m_nState != FinSecurityMediaState.Selected)
                throw new InvalidOperationException();
            
            if ((m_nPassphraseFlags & FinSecurityMediaPassphraseFlags.CanChange) == 0)
                throw new NotSupportedException();
            
            if ((m_nPassphraseFlags & FinSecurityMediaPassphraseFlags.UserNameRequired) != 0 && sUserName == null)
                return FinAuthenticateResult.UserNameRequired;
        
            FinAuthenticateResult eResult = Authenticate(sUserName, sOldPassphrase);
            if (eResult == FinAuthenticateResult.Success)
                eResult = OnChangePassphrase(sNewPassphrase);
        
            return eResult;
        }

        /// <seealso cref="IFinSecurityMedia.Cancel"/>
        public void Cancel()
        {
            if (m_nState != FinSecurityMediaState.Selected && m_nState != FinSecurityMediaState.Authenticated)
                throw new InvalidOperationException();
        
            OnCancel();

            m_nState = FinSecurityMediaState.Selected;
            m_vContacts.Clear();
            m_vKeys.Clear();
        }

        /// <seealso cref="IFinSecurityMedia.Release"/>
        public void Release()
        {
            OnRelease();

            m_nState = FinSecurityMediaState.Null;
            m_sSecurityMediaID = null;
            m_vContacts.Clear();
            m_vKeys.Clear();
        }

        /// <seealso cref="IFinSecurityMedia.CreateContact"/>
        public FinContact CreateContact()
        {
            return new FinContact(this);
        }

        /// <seealso cref="IFinSecurityMedia.ObtainContact"/>
        public FinContact ObtainContact(int nContactIndex)
        {
            if (nContactIndex < 0 || nContactIndex >= m_vContacts.Count)
                throw new ArgumentOutOfRangeException();
            if (m_nState != FinSecurityMediaState.Authenticated)
                throw new InvalidOperationException();
        
            return (FinContact)m_vContacts[nContactIndex];
        }

        /// <seealso cref="IFinSecurityMedia.StoreContact"/>
        public void StoreContact(int nContactIndex, FinContact aContact)
        {
            if (nContactIndex < 0 || nContactIndex >= m_vContacts.Count)
                throw new ArgumentOutOfRangeException();
            if (aContact == null)
                throw new ArgumentNullException();
            if (m_nState != FinSecurityMediaState.Authenticated)
                throw new InvalidOperationException();
        
            if ((m_nCapabilities & FinSecurityMediaCaps.CanStoreContact) == 0)
                throw new NotSupportedException();
        
            m_vContacts[nContactIndex] = aContact;
        
            OnSaveKeyFile();
        }

        /// <seealso cref="IFinSecurityMedia.EraseContact"/>
        public void EraseContact(int nContactIndex)
        {
            if (nContactIndex < 0 || nContactIndex >= m_vContacts.Count)
                throw new ArgumentOutOfRangeException();
            if (m_nState != FinSecurityMediaState.Authenticated)
                throw new InvalidOperationException();
        
            if ((m_nCapabilities & FinSecurityMediaCaps.CanStoreContact) == 0)
                throw new NotSupportedException();
        
            m_vContacts[nContactIndex] = CreateContact();
        
            OnSaveKeyFile();
        }

        /// <seealso cref="IFinSecurityMedia.ObtainKey"/>
        public FinSecureKey ObtainKey(FinContact aContact, FinSecureKeyType nKeyType,
            int nKeyNumber, int nKeyVersion)
        {
            return _FindKey(nKeyType, aContact.CountryCode, aContact.BankCode, aContact.UserID);
        }

        /// <seealso cref="IFinSecurityMedia.StoreKey"/>
        public void StoreKey(FinContact aContact, FinSecureKey aKey)
        {
            if (aContact == null || aKey == null)
                throw new ArgumentNullException();
            if (aKey.KeyType != FinSecureKeyType.BankAuthenticationKey &&
                    aKey.KeyType != FinSecureKeyType.BankCipheringKey)
                throw new ArgumentException();
            if (m_nState != FinSecurityMediaState.Authenticated)
                throw new InvalidOperationException();
        
            if ((m_nCapabilities & FinSecurityMediaCaps.CanStoreBankKeys) == 0)
                throw new NotSupportedException();
        
            AddKey(aKey, true);
        
            OnSaveKeyFile();
        }

        /// <seealso cref="IFinSecurityMedia.GenerateKey"/>
        public FinSecureKey GenerateKey(FinContact aContact, FinSecureKeyType nKeyType,
            int nKeyLength, int nKeyNumber, int nKeyVersion)
        {
            if (aContact == null)
                throw new ArgumentNullException();
            if (nKeyNumber < 0 || nKeyNumber > 998 ||
                    nKeyVersion < 0 || nKeyVersion > 998)
                throw new ArgumentOutOfRangeException();
            if (nKeyType != FinSecureKeyType.UserCipheringKey &&
                nKeyType != FinSecureKeyType.UserAuthenticationKey &&
                nKeyType != FinSecureKeyType.TempCipheringKey &&
                nKeyType != FinSecureKeyType.TempAuthenticationKey)
                throw new ArgumentException();
            if (m_nState != FinSecurityMediaState.Authenticated)
                throw new InvalidOperationException();
        
            if ((m_nCapabilities & FinSecurityMediaCaps.CanGenerateUserKeys) == 0)
                throw new NotSupportedException();
        
            FinSecureKey aKey = FinSecureKey.Generate(nKeyLength);
            aKey.KeyType = nKeyType;
            aKey.KeyState = FinSecureKeyState.New;
            aKey.KeyVersion = nKeyVersion;
            aKey.KeyNumber = nKeyNumber;
            aKey.CountryCode = aContact.CountryCode;
            aKey.BankCode = aContact.BankCode;
            aKey.UserID = aContact.UserID;
            switch (nKeyType)
            {
                case FinSecureKeyType.UserCipheringKey:
                    aKey.OperationMode = FinOperationMode.ZeroPad;
                    break;
                case FinSecureKeyType.UserAuthenticationKey:
                    aKey.OperationMode = FinOperationMode.ISO9796_1;
                    break;
                case FinSecureKeyType.TempCipheringKey:
                    aKey.OperationMode = FinOperationMode.ZeroPad;
                    break;
                case FinSecureKeyType.TempAuthenticationKey:
                    aKey.OperationMode = FinOperationMode.ISO9796_1;
                    break;
            }
        
            StoreKey(aContact, aKey);
        
            return aKey;
        }

        /// <seealso cref="IFinSecurityMedia.EraseKey"/>
        public void EraseKey(FinContact aContact, FinSecureKey aKey)
        {
            if (aKey == null)
                throw new ArgumentNullException();
            if (m_nState != FinSecurityMediaState.Authenticated)
                throw new InvalidOperationException();
        
            FinSecureKey aExtKey = _FindKey(aKey.KeyType, aKey.CountryCode, aKey.BankCode, aKey.UserID);
            if (aExtKey != null)
            {
                m_vKeys.Remove(aExtKey);
                OnSaveKeyFile();
            }
        }

        /// <seealso cref="IFinSecurityMedia.ElevateKey"/>
        public void ElevateKey(FinContact aContact, FinSecureKey aKey, FinSecureKeyState nNewKeyState)
        {
            if (aKey == null)
                throw new ArgumentNullException();
            if (aKey.KeyState == FinSecureKeyState.Null || nNewKeyState < FinSecureKeyState.Passive)
                throw new ArgumentException();
            if (nNewKeyState < aKey.KeyState || m_nState != FinSecurityMediaState.Authenticated)
                throw new InvalidOperationException();
            if (aKey.KeyState == nNewKeyState)
                return;
        
            aKey.KeyState = nNewKeyState;
        
            OnSaveKeyFile();
        }

        /// <seealso cref="IFinSecurityMedia.ResetKey"/>
        public void ResetKey(FinContact aContact, FinSecureKey aKey)
        {
            if (aKey == null)
                throw new ArgumentNullException();
            if (aKey.KeyState == FinSecureKeyState.Null)
                throw new ArgumentException();
            if (m_nState != FinSecurityMediaState.Authenticated)
                throw new InvalidOperationException();
        
            FinSecureKeyState nNewKeyState;
            if (aKey.KeyType == FinSecureKeyType.BankAuthenticationKey ||
                    aKey.KeyType == FinSecureKeyType.BankCipheringKey)
                nNewKeyState = FinSecureKeyState.Passive;
            else
                nNewKeyState = FinSecureKeyState.New;
            if (aKey.KeyState == nNewKeyState)
                return;
        
            aKey.KeyState = nNewKeyState;
        
            OnSaveKeyFile();
        }

        /// <seealso cref="IFinSecurityMedia.ActivateKey"/>
        public void ActivateKey(FinContact aContact, FinSecureKey aKey)
        {
            if (aKey == null)
                throw new ArgumentNullException();
            if (aKey.KeyState == FinSecureKeyState.Null)
                throw new ArgumentException();
            if (aKey.KeyType != FinSecureKeyType.TempAuthenticationKey &&
                    aKey.KeyType != FinSecureKeyType.TempCipheringKey)
                throw new ArgumentException();
            if (aKey.KeyState != FinSecureKeyState.Passive)
                throw new InvalidOperationException();
            if (m_nState != FinSecurityMediaState.Authenticated)
                throw new InvalidOperationException();
        
            FinSecureKey aExtKey = _FindKey(aKey.KeyType, aKey.CountryCode, aKey.BankCode, aKey.UserID);
            if (aExtKey != null)
                m_vKeys.Remove(aExtKey);
        
            aKey.KeyState = FinSecureKeyState.Active;
            switch (aKey.KeyType)
            {
                case FinSecureKeyType.TempAuthenticationKey:
                    aKey.KeyType = FinSecureKeyType.UserAuthenticationKey;
                    break;
                case FinSecureKeyType.TempCipheringKey:
                    aKey.KeyType = FinSecureKeyType.UserCipheringKey;
                    break;
            }
            AddKey(aKey, true);
        
            OnSaveKeyFile();
        }

        /// <seealso cref="IFinSecurityMedia.SignHash"/>
        public byte[] SignHash(FinContact aContact, FinSecureKey aKey, byte[] vbHash)
        {
            return aKey.SignHash(vbHash);
        }

        /// <seealso cref="IFinSecurityMedia.Verify"/>
        public bool Verify(FinContact aContact, FinSecureKey aKey, byte[] vbHash, byte[] vbSignature)
        {
            return aKey.Verify(vbHash, vbSignature);
        }

        /// <seealso cref="IFinSecurityMedia.Encrypt"/>
        public byte[] Encrypt(FinContact aContact, FinSecureKey aKey, byte[] vbData)
        {
            return aKey.Encrypt(vbData);
        }

        /// <seealso cref="IFinSecurityMedia.Decrypt"/>
        public byte[] Decrypt(FinContact aContact, FinSecureKey aKey, byte[] vbCrypt)
        {
            return aKey.Decrypt(vbCrypt);
        }

        #endregion

        /// <summary>
        /// Sets the security procedure versions supported by this security device.
        /// </summary>
        /// <param name="vnSecurityProcVersions">Array of supported security procedure versions.</param>
        protected void SetSecurityProcVersions(int[] vnSecurityProcVersions)
        {
            m_vnSecurityProcVersions = vnSecurityProcVersions;
        }

        /// <summary>
        /// Sets the capabilities of this security device.
        /// </summary>
        /// <param name="nCapabilities">Value representing one or more capabilities OR'd together.</param>
        protected void SetCapabilities(FinSecurityMediaCaps nCapabilities)
        {
            m_nCapabilities = nCapabilities;
        }

        /// <summary>
        /// Sets the minimum passphrase length.
        /// </summary>
        /// <param name="nPassphraseMinLength">The new minimum passphrase length.</param>
        protected void SetPassphraseMinLength(int nPassphraseMinLength)
        {
            m_nPassphraseMinLength = nPassphraseMinLength;
        }

        /// <summary>
        /// Sets the maximum passphrase length.
        /// </summary>
        /// <param name="nPassphraseMaxLength">The new maximum passphrase length.</param>
        protected void SetPassphraseMaxLength(int nPassphraseMaxLength)
        {
            m_nPassphraseMaxLength = nPassphraseMaxLength;
        }

        /// <summary>
        /// Sets the passphrase flags.
        /// </summary>
        /// <param name="nPassphraseFlags">New passphrase flags.</param>
        protected void SetPassphraseFlags(FinSecurityMediaPassphraseFlags nPassphraseFlags)
        {
            m_nPassphraseFlags = nPassphraseFlags;
        }

        /// <summary>
        /// Adds a contact to a key file. The subclass should call this method after a
        /// successful key file authentication.
        /// </summary>
        /// <param name="aContact">Contact to add.</param>
        protected void AddContact(FinContact aContact)
        {
            m_vContacts.Add(aContact);
        }

        /// <summary>
        /// Adds a key to a key file. An existing key with the same key type, country code,
        /// bank code and user ID may be replaced.
        /// </summary>
        /// <param name="aKey">Key to add.</param>
        /// <param name="fForceReplace">If true, an existing key is always replaced. If false, an
        /// existing key is replaced only if the new key has a higher version number.</param>
        protected void AddKey(FinSecureKey aKey, bool fForceReplace)
        {
            FinSecureKey aExtKey = _FindKey(aKey.KeyType, aKey.CountryCode, aKey.BankCode, aKey.UserID);
        
            if (aExtKey != null)
            {
                if (fForceReplace || aKey.KeyVersion > aExtKey.KeyVersion)
                {
                    m_vKeys.Remove(aExtKey);
                    m_vKeys.Add(aKey);
                }
            }
            else
                m_vKeys.Add(aKey);
        }

        /// <summary>
        /// A subclass override of this method needs to create a key file
        /// with the specified file name, user name, and passphrase.
        /// </summary>
        /// <param name="sFileName">Key file name.</param>
        /// <param name="sUserName">User name.</param>
        /// <param name="sPassphrase">Passphrase.</param>
        protected virtual void OnCreateKeyFile(string sFileName, string sUserName, string sPassphrase)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// A subclass override of this method needs to select the key file
        /// with the specified file name and return the result.
        /// </summary>
        /// <param name="sFileName">Key file name.</param>
        /// <returns>Result of the select operation.</returns>
        protected abstract FinAuthenticateResult OnSelectKeyFile(string sFileName);

        /// <summary>
        /// A subclass override of this method needs to load the key file with the specified
        /// user name and passphrase and return the result.
        /// </summary>
        /// <param name="sUserName">User name.</param>
        /// <param name="sPassphrase">Passphrase.</param>
        /// <returns>Result of the authentication.</returns>
        protected abstract FinAuthenticateResult OnLoadKeyFile(string sUserName, string sPassphrase);

        /// <summary>
        /// A subclass override of this method needs to change the key file's passphrase to the
        /// specified new passphrase and return the result.
        /// </summary>
        /// <param name="sNewPassphrase">New passphrase.</param>
        /// <returns>Result of the change operation.</returns>
        protected virtual FinAuthenticateResult OnChangePassphrase(string sNewPassphrase)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// A subclass override of this method needs to transition from the
        /// Authenticated state to the Selected state.
        /// </summary>
        protected virtual void OnCancel()
        {
        }

        /// <summary>
        /// A subclass override of this method needs to release this security device.
        /// </summary>
        protected virtual void OnRelease()
        {
        }

        /// <summary>
        /// A subclass override of this method needs to save the contacts and keys in the key
        /// file.
        /// </summary>
        protected virtual void OnSaveKeyFile()
        {
            throw new NotSupportedException();
        }

        private FinSecureKey _FindKey(FinSecureKeyType nKeyType, string sCountryCode,
            string sBankCode, string sUserID)
        {
            foreach (FinSecureKey aExtKey in m_vKeys)
            {
                if (aExtKey.KeyType == nKeyType && aExtKey.CountryCode == sCountryCode &&
                    aExtKey.BankCode == sBankCode)
                {
                    if (aExtKey.UserID == sUserID ||
                        nKeyType == FinSecureKeyType.BankAuthenticationKey ||
                        nKeyType == FinSecureKeyType.BankCipheringKey)
                        return aExtKey;
                }
            }
            return null;
        }
    }
}
