/*
 * Keeps one bank contact and six key slots in a fixed 2358-byte file and serves them through
 * IFinSecurityMedia. Select reads the file into the byte image m_vbFileContent, checks its marker
 * and caches the contact fields. Authenticate derives a 16-byte key from the passphrase and
 * decrypts the private exponents of the user and temp keys. Every change edits the byte image
 * first and then rewrites the whole file through _WriteFile. The state runs Null → Selected
 * (Select) → Authenticated (Authenticate); Create goes straight from Null to Authenticated, Cancel
 * drops back to Selected, and Release returns to Null.
 */
using System;

using System.IO;
using System.Text;

using Galvira.Crypto;


namespace Galvira.FinTS
{
    /// <summary>
    /// Most members that read or change keys or the contact require m_nState to be Authenticated.
    /// The sign, verify and crypt methods do not check the state at all.
    /// </summary>
    public class FinSecurityMediaRDH:
        IFinSecurityMedia
    {
        /// <summary>
        /// The file layout is an 8-byte marker, a 1150-byte contact block from 8 to 1157, then six
        /// 200-byte key slots. Those slots are user signature, user ciphering, temp signature, temp
        /// ciphering, bank signature and bank ciphering. 1158 + 6 × 200 = 2358 = RDHFILE_LENGTH.
        /// </summary>
        private const int RDHFILE_COOKIE_OFFSET = 0;
        private const int RDHFILE_COOKIE_LENGTH = 8;
        private const string RDHFILE_COOKIE = "DDRDH210";
        private const int RDHFILE_CONTACT_OFFSET = 8;
        private const int RDHFILE_CONTACT_LENGTH = 1150;
        private const int RDHFILE_USERSIGKEY_OFFSET = 1158;
        private const int RDHFILE_USERSIGKEY_LENGTH = 200;
        private const int RDHFILE_USERCIPKEY_OFFSET = 1358;
        private const int RDHFILE_USERCIPKEY_LENGTH = 200;
        private const int RDHFILE_TEMPSIGKEY_OFFSET = 1558;
        private const int RDHFILE_TEMPSIGKEY_LENGTH = 200;
        private const int RDHFILE_TEMPCIPKEY_OFFSET = 1758;
        private const int RDHFILE_TEMPCIPKEY_LENGTH = 200;
        private const int RDHFILE_BANKSIGKEY_OFFSET = 1958;
        private const int RDHFILE_BANKSIGKEY_LENGTH = 200;
        private const int RDHFILE_BANKCIPKEY_OFFSET = 2158;
        private const int RDHFILE_BANKCIPKEY_LENGTH = 200;
        private const int RDHFILE_LENGTH = 2358;
        
        /// <summary>
        /// These offsets are absolute file positions inside the contact block, not offsets relative
        /// to RDHFILE_CONTACT_OFFSET. The status byte sits at 8, the same byte that StoreContact
        /// sets, and the suffix field ends at 646 + 512 = 1158.
        /// </summary>
        private const int RDHFILE_STATUS_OFFSET = 8;
        private const int RDHFILE_STATUS_LENGTH = 1;
        private const int RDHFILE_COUNTRYCODE_OFFSET = 9;
        private const int RDHFILE_COUNTRYCODE_LENGTH = 3;
        private const int RDHFILE_BANKCODE_OFFSET = 12;
        private const int RDHFILE_BANKCODE_LENGTH = 30;
        private const int RDHFILE_USERID_OFFSET = 42;
        private const int RDHFILE_USERID_LENGTH = 30;
        private const int RDHFILE_CUSTOMERID_OFFSET = 72;
        private const int RDHFILE_CUSTOMERID_LENGTH = 30;
        private const int RDHFILE_BANKUSERID_OFFSET = 102;
        private const int RDHFILE_BANKUSERID_LENGTH = 30;
        private const int RDHFILE_COMMSERVICE_OFFSET = 132;
        private const int RDHFILE_COMMSERVICE_LENGTH = 2;
        private const int RDHFILE_COMMADDRESS_OFFSET = 134;
        private const int RDHFILE_COMMADDRESS_LENGTH = 512;
        private const int RDHFILE_COMMSUFFIX_OFFSET = 646;
        private const int RDHFILE_COMMSUFFIX_LENGTH = 512;
        
        /// <summary>
        /// These offsets are relative to the start of one key slot: status 0, type 1, number 2–4,
        /// version 5–7, modulus 8–103 and exponent 104–199. 104 + 96 = 200 = RDHFILE_KEY_LENGTH.
        /// </summary>
        private const int RDHFILE_KEYSTATUS_OFFSET = 0;
        private const int RDHFILE_KEYSTATUS_LENGTH = 1;
        private const int RDHFILE_KEYTYPE_OFFSET = 1;
        private const int RDHFILE_KEYTYPE_LENGTH = 1;
        private const int RDHFILE_KEYNUMBER_OFFSET = 2;
        private const int RDHFILE_KEYNUMBER_LENGTH = 3;
        private const int RDHFILE_KEYVERSION_OFFSET = 5;
        private const int RDHFILE_KEYVERSION_LENGTH = 3;
        private const int RDHFILE_KEYMODULUS_OFFSET = 8;
        private const int RDHFILE_KEYMODULUS_LENGTH = 96;
        private const int RDHFILE_KEYEXPONENT_OFFSET = 104;
        private const int RDHFILE_KEYEXPONENT_LENGTH = 96;
        private const int RDHFILE_KEY_LENGTH = 200;
        
        /// <summary>
        /// Gates almost every public member. Only Select, Release and Create move it from Null;
        /// Authenticate, ChangePassphrase and Create set Authenticated.
        /// </summary>
        private FinSecurityMediaState   m_nState;
        private string                  m_sFileName;
        /// <summary>
        /// This is the in-memory copy of the whole file, always RDHFILE_LENGTH bytes while a medium
        /// is open. All field and key helpers read and write this array, and _WriteFile persists it
        /// unchanged.
        /// </summary>
        private byte[]                  m_vbFileContent;
        private string                  m_sCountryCode;
        private string                  m_sBankCode;
        private string                  m_sUserID;
        private string                  m_sCustomerID;
        private string                  m_sBankUserID;
        private FinCommService          m_nCommService;
        private string                  m_sCommAddress;
        private string                  m_sCommAddressSuffix;
        private FinSecureKey            m_aUserSignatureKey;
        private FinSecureKey            m_aUserCipheringKey;
        private FinSecureKey            m_aTempSignatureKey;
        private FinSecureKey            m_aTempCipheringKey;
        private FinSecureKey            m_aBankSignatureKey;
        private FinSecureKey            m_aBankCipheringKey;
        /// <summary>
        /// Holds the 16-byte key from _DeriveKey. It encrypts exponents in _InsertKey and is set by
        /// Create, Authenticate and ChangePassphrase. It is null after Cancel or Release.
        /// </summary>
        private byte[]                  m_vbPassKey;


        // SecurityProcCode

        
        public FinSecurityMediaType SecurityMediaType
        {
            get { return FinSecurityMediaType.KeyFile; }
        }
        
        public string SecurityProcCode
        {
            get { return "RDH"; }
        }

        public int[] SecurityProcVersions
        {
            // Returns a new array on each call, so callers may modify it freely.
            get { return new int[] {1}; }
        }


        // Status
        
        public FinSecurityMediaState State 
        { 
            get { return m_nState; } 
        }


        // Kennung des Sicherungsmediums

        public string SecurityMediaID
        {
            get { return m_sFileName; }
        }


        // Länge der Banktabelle
        
        public int ContactCapacity 
        { 
            // Matches the index checks in ObtainContact, StoreContact and EraseContact, which
            // accept only index 0.
            get { return 1; } 
        }


        // Fähigkeiten
        
        public FinSecurityMediaCaps Capabilities  
        { 
            get 
            {
                return
                    FinSecurityMediaCaps.CanCreate |
                    FinSecurityMediaCaps.CanStoreContact |
                    FinSecurityMediaCaps.CanStoreBankKeys |
                    FinSecurityMediaCaps.CanGenerateUserKeys |
                    FinSecurityMediaCaps.CanUpdateUserKeys |
                    FinSecurityMediaCaps.CanChangeUserKeys |
                    FinSecurityMediaCaps.CanVerifyEncrypt;
            } 
        }


        // Passwort

        public int PassphraseMinLength
        {
            get { return 0; }
        }
        
        public int PassphraseMaxLength
        {
            get { return 256; }
        }
        
        public FinSecurityMediaPassphraseFlags PassphraseFlags
        {
            get { return FinSecurityMediaPassphraseFlags.CanChange; }
        }

        
        // Sicherungsmedien auf der Maschine finden
        
        public string[] Detect()
        {
            // This medium offers no discovery, so callers must supply a file path themselves.
            return null;
        }
        
        
        // Ein neues Medium anlegen
        
        public void Create(string sSecurityMediaID, string sUserName, string sPassphrase)
        {
            if (sSecurityMediaID == null || sPassphrase == null)
                throw new ArgumentNullException();

            if (sSecurityMediaID.Length == 0 ||
                sSecurityMediaID.IndexOfAny(Path.InvalidPathChars) >= 0)
                throw new ArgumentException();
        
            // Create works only on an unopened instance, so call Release first if a medium is
            // open.
            if (m_nState != FinSecurityMediaState.Null)
                throw new InvalidOperationException();

            
            // Datei anlegen
            
            Byte[] vbFileContent = new byte[RDHFILE_LENGTH];
            // The new file holds only the marker; the contact block and all key slots are zero.
            // _ExtractKey and _ExtractField later read zero bytes as "no key" and null.
            g_aEncoding.GetBytes(RDHFILE_COOKIE, 0, RDHFILE_COOKIE_LENGTH,
                                 vbFileContent, RDHFILE_COOKIE_OFFSET);

            // File.OpenWrite creates the file or opens an existing one without truncating it.
            // Bytes past RDHFILE_LENGTH in a longer existing file stay in place, and _ReadFile
            // ignores them.
            _WriteFile(sSecurityMediaID, vbFileContent);
            

            // Schlüssel aufbereiten

            Byte[] vbPassKey = _DeriveKey(sPassphrase);
            
            
            // Ergebnisse speichern
            
            m_sFileName = sSecurityMediaID;
            m_vbFileContent = vbFileContent;
            m_vbPassKey = vbPassKey;
            // This skips Authenticate: with no keys stored, the new passphrase key is kept
            // directly so GenerateKey can encrypt the first user keys under it.
            m_nState = FinSecurityMediaState.Authenticated;
        }
        
        
        // Ein vorhandenes Medium auswählen (und zugleich freigeben)

        public FinAuthenticateResult Select(string sSecurityMediaID)
        {
            if (sSecurityMediaID == null)
                throw new ArgumentNullException();


            // Release runs before validation, so a failed Select leaves the instance in state Null
            // with nothing open. A null argument throws first and keeps the previous medium.
            Release();

            
            // Status prüfen

            if (sSecurityMediaID.Length == 0 ||
                sSecurityMediaID.IndexOfAny(Path.InvalidPathChars) >= 0)
                return FinAuthenticateResult.BadSecurityMediaID;
               
            if (!File.Exists(sSecurityMediaID))
                return FinAuthenticateResult.NoSecurityMedia;

       
            // Datei lesen
            
            m_vbFileContent = _ReadFile(sSecurityMediaID);
            // _ReadFile returns null for a short file or a wrong marker. m_vbFileContent then
            // stays null and the state stays Null.
            if (m_vbFileContent == null)
                return FinAuthenticateResult.WrongSecurityMedia;

            
            // Ergebnisse speichern
            
            m_sCountryCode  = _ExtractField(RDHFILE_COUNTRYCODE_OFFSET, RDHFILE_COUNTRYCODE_LENGTH);
            m_sBankCode     = _ExtractField(RDHFILE_BANKCODE_OFFSET, RDHFILE_BANKCODE_LENGTH);
            m_sUserID       = _ExtractField(RDHFILE_USERID_OFFSET, RDHFILE_USERID_LENGTH);
            m_sCustomerID   = _ExtractField(RDHFILE_CUSTOMERID_OFFSET, RDHFILE_CUSTOMERID_LENGTH);
            m_sBankUserID   = _ExtractField(RDHFILE_BANKUSERID_OFFSET, RDHFILE_BANKUSERID_LENGTH);
            
            // An empty field gives null, and int.Parse(null) throws. That exception and any
            // non-numeric text fall into the bare catch, so the service stays TcpIp. A number that
            // parses is cast to FinCommService without a range check.
            string sCommService = _ExtractField(RDHFILE_COMMSERVICE_OFFSET, RDHFILE_COMMSERVICE_LENGTH);
            m_nCommService = FinCommService.TcpIp;
            try
            {
                m_nCommService = (FinCommService) int.Parse(sCommService);
            }
            catch
            {
            }
            
            m_sCommAddress      = _ExtractField(RDHFILE_COMMADDRESS_OFFSET, RDHFILE_COMMADDRESS_LENGTH);
            m_sCommAddressSuffix= _ExtractField(RDHFILE_COMMSUFFIX_OFFSET, RDHFILE_COMMSUFFIX_LENGTH);

            m_sFileName = sSecurityMediaID;
            // Keys are not read here. They stay null until Authenticate decrypts them with a
            // passphrase.
            m_nState = FinSecurityMediaState.Selected;
            
            return FinAuthenticateResult.Success;
        }
        
        
        // Auf dem aktuellen Medium authentisieren
        
        public FinAuthenticateResult Authenticate(string sUserName, string sPassphrase)
        {
            // A null passphrase raises NotSupportedException rather than ArgumentNullException.
            if (sPassphrase == null)
                throw new NotSupportedException();
            
            if (m_nState != FinSecurityMediaState.Selected &&
                m_nState != FinSecurityMediaState.Authenticated)
                throw new InvalidOperationException();


            // Schlüssel aufbereiten

            Byte[] vbPassKey = _DeriveKey(sPassphrase);


            // Schlüssel rausholen und entschlüsseln

            FinSecureKey aUserSigKey = _ExtractKey(RDHFILE_USERSIGKEY_OFFSET, vbPassKey);
            FinSecureKey aUserCipKey = _ExtractKey(RDHFILE_USERCIPKEY_OFFSET, vbPassKey);
            FinSecureKey aTempSigKey = _ExtractKey(RDHFILE_TEMPSIGKEY_OFFSET, vbPassKey);
            FinSecureKey aTempCipKey = _ExtractKey(RDHFILE_TEMPCIPKEY_OFFSET, vbPassKey);
            // Bank slots are read with a null pass key, so only their modulus is loaded and their
            // exponent stays null.
            FinSecureKey aBankSigKey = _ExtractKey(RDHFILE_BANKSIGKEY_OFFSET, null);
            FinSecureKey aBankCipKey = _ExtractKey(RDHFILE_BANKCIPKEY_OFFSET, null);
 
               
            // Betriebsart für Bank- und Benutzerschlüssel setzen

            if (aUserSigKey != null)
            {
                aUserSigKey.KeyType = FinSecureKeyType.UserAuthenticationKey;
                aUserSigKey.KeyID = 2;
                aUserSigKey.UserID = m_sUserID;
                aUserSigKey.OperationMode = FinOperationMode.ISO9796_1;
            }

            if (aUserCipKey != null)
            {            
                aUserCipKey.KeyType = FinSecureKeyType.UserCipheringKey;
                aUserCipKey.KeyID = 1;
                aUserCipKey.UserID = m_sUserID;
                aUserCipKey.OperationMode = FinOperationMode.ZeroPad;
            }

            if (aTempSigKey != null)
            {
                aTempSigKey.KeyType = FinSecureKeyType.TempAuthenticationKey;
                aTempSigKey.KeyID = 5;
                aTempSigKey.UserID = m_sUserID;
                aTempSigKey.OperationMode = FinOperationMode.ISO9796_1;
            }

            if (aTempCipKey != null)
            {          
                aTempCipKey.KeyType = FinSecureKeyType.TempCipheringKey;
                aTempCipKey.KeyID = 4;
                aTempCipKey.UserID = m_sUserID;
                aTempCipKey.OperationMode = FinOperationMode.ZeroPad;
            }

            if (aBankSigKey != null)
            {
                aBankSigKey.KeyType = FinSecureKeyType.BankAuthenticationKey;
                aBankSigKey.KeyID = 7;
                aBankSigKey.UserID = m_sBankUserID;
                aBankSigKey.OperationMode = FinOperationMode.ISO9796_1;
            }

            if (aBankCipKey != null)
            {          
                aBankCipKey.KeyType = FinSecureKeyType.BankCipheringKey;
                aBankCipKey.KeyID = 6;
                aBankCipKey.UserID = m_sBankUserID;
                aBankCipKey.OperationMode = FinOperationMode.ZeroPad;
            }




            // Schlüssel testen
            
            if (aUserCipKey != null)
            {
                byte[] vbTestData = { 0x12, 0x34, 0x56, 0x78, 0x90 };

                byte[] vbCrypt = aUserCipKey.Encrypt(vbTestData);
                byte[] vbDecrypt = aUserCipKey.Decrypt(vbCrypt);
            
                if (vbTestData.Length != vbDecrypt.Length)
                    return FinAuthenticateResult.WrongPassphrase;
                
                for (int n=0; n<vbTestData.Length; n++)
                    if (vbTestData[n] != vbDecrypt[n])
                        return FinAuthenticateResult.WrongPassphrase;
            }

            
            // Ergebnisse speichern
            
            m_aUserSignatureKey = aUserSigKey;
            m_aUserCipheringKey = aUserCipKey;

            m_aTempSignatureKey = aTempSigKey;
            m_aTempCipheringKey = aTempCipKey;

            m_aBankSignatureKey = aBankSigKey;
            m_aBankCipheringKey = aBankCipKey;

            m_vbPassKey = vbPassKey;
            m_nState = FinSecurityMediaState.Authenticated;

            return FinAuthenticateResult.Success;
        }
        
        
        // Als Administrator authentisieren
        
        public FinAuthenticateResult AuthenticateAdmin(string sUserName, string sAdminPassphrase)
        {
            throw new NotSupportedException();
        }
        
        
        // Passwort initial setzen

        public FinAuthenticateResult InitPassphrase(string sUserName, string sPassphrase)
        {
            throw new NotSupportedException();
        }
        
        
        // Passwort ändern

        public FinAuthenticateResult ChangePassphrase(string sUserName, string sOldPassphrase, string sNewPassphrase)
        {
            if (sOldPassphrase == null || sNewPassphrase == null) 
                throw new ArgumentNullException();
            
            // This requires Selected, not Authenticated, so an authenticated caller must call
            // Cancel first.
            if (m_nState != FinSecurityMediaState.Selected)
                throw new InvalidOperationException();


            // Authentisieren

            FinAuthenticateResult nResult = Authenticate(sUserName, sOldPassphrase);
            // On success, Authenticate has just filled the key fields and set the state to
            // Authenticated. The new pass key then replaces the one derived from the old
            // passphrase.
            if (nResult == FinAuthenticateResult.Success)
            {           
                // Schlüssel aufbereiten
    
                m_vbPassKey = _DeriveKey(sNewPassphrase);
                
                // Datei updaten
            
                _InsertKey(m_aUserCipheringKey, RDHFILE_USERCIPKEY_OFFSET, m_vbPassKey);
                _InsertKey(m_aUserSignatureKey, RDHFILE_USERSIGKEY_OFFSET, m_vbPassKey);
                _InsertKey(m_aTempCipheringKey, RDHFILE_TEMPCIPKEY_OFFSET, m_vbPassKey);
                _InsertKey(m_aTempSignatureKey, RDHFILE_TEMPSIGKEY_OFFSET, m_vbPassKey);
            
                _WriteFile(m_sFileName, m_vbFileContent);
            }
            
            return nResult;
        }
        
        
        // Operation abbrechen

        public void Cancel()
        {
            // Cancel keeps the file image and cached contact fields, so ObtainContact still works
            // afterwards. Only the decrypted keys and pass key are dropped.
            if (m_nState != FinSecurityMediaState.Selected && 
                m_nState != FinSecurityMediaState.Authenticated)
                throw new InvalidOperationException();
            
            
            // Ergebnisse speichern
            
            m_vbPassKey = null;

            m_aUserSignatureKey = null;
            m_aUserCipheringKey = null;
            m_aTempSignatureKey = null;
            m_aTempCipheringKey = null;

            m_aBankSignatureKey = null;
            m_aBankCipheringKey = null;
            
            m_nState = FinSecurityMediaState.Selected;
        }


        // Aktuelles Medium freigeben
        
        public void Release()
        {
            // Clears the medium without writing to the file, and leaves no decrypted key or pass
            // key in the fields. The file on disk is unchanged.
            m_vbPassKey = null;
            m_sFileName = null;
            m_vbFileContent = null;

            m_sCountryCode = null;
            m_sBankCode = null;
            m_sUserID = null;
            m_sCustomerID = null;
            m_sBankUserID = null;
            m_nCommService = FinCommService.Null;
            m_sCommAddress = null;
            m_sCommAddressSuffix = null;
            
            m_aUserSignatureKey = null;
            m_aUserCipheringKey = null;
            m_aTempSignatureKey = null;
            m_aTempCipheringKey = null;

            m_aBankSignatureKey = null;
            m_aBankCipheringKey = null;

            m_nState = FinSecurityMediaState.Null;
        }
        
        
        // Eine Bank anlegen

        public FinContact CreateContact()
        {
            return new FinContact(this);
        }
        
        
        // Bank i aus der Banktabelle lesen
        
        public FinContact ObtainContact(int nContactIndex)
        {
            // Index 0 is the only slot, matching ContactCapacity.
            if (nContactIndex != 0)
                throw new ArgumentOutOfRangeException();

            // This works in Selected or Authenticated because it reads only the fields that Select
            // cached.
            if (m_nState == FinSecurityMediaState.Null)
                throw new InvalidOperationException();


            // Rückgabe aufbauen
            
            FinContact aContact = CreateContact();

            aContact.CountryCode = m_sCountryCode;
            aContact.BankCode = m_sBankCode;
            aContact.UserID = m_sUserID;
            // The customer ID travels in the contact's named value "DefaultCustID", which
            // StoreContact reads back under the same name.
            aContact["DefaultCustID"] = m_sCustomerID;
            aContact.SetCommService(m_nCommService, m_sCommAddress, m_sCommAddressSuffix);

            return aContact;
        }


        // Bank i in der Banktabelle updaten
        
        public void StoreContact(int nContactIndex, FinContact aContact)
        {
            if (nContactIndex != 0)
                throw new ArgumentOutOfRangeException();

            if (aContact == null)
                throw new ArgumentNullException();

            if (m_nState != FinSecurityMediaState.Authenticated)
                throw new InvalidOperationException();

            
            // Ergebnisse speichern
            
            m_sCountryCode  = aContact.CountryCode;
            m_sBankCode = aContact.BankCode;
            m_sUserID = aContact.UserID;
            m_sCustomerID = aContact["DefaultCustID"];
            m_nCommService = aContact.CommService;
            m_sCommAddress = aContact.CommAddress;
            m_sCommAddressSuffix = aContact.CommAddressSuffix;
            
            _InsertField(RDHFILE_COUNTRYCODE_OFFSET, RDHFILE_COUNTRYCODE_LENGTH, m_sCountryCode);
            _InsertField(RDHFILE_BANKCODE_OFFSET, RDHFILE_BANKCODE_LENGTH, m_sBankCode);
            _InsertField(RDHFILE_USERID_OFFSET, RDHFILE_USERID_LENGTH, m_sUserID);
            _InsertField(RDHFILE_CUSTOMERID_OFFSET, RDHFILE_CUSTOMERID_LENGTH, m_sCustomerID);
            // The service is stored as its decimal integer text. Select parses it back with
            // int.Parse, so the value needs at most the 2 bytes of the field.
            _InsertField(RDHFILE_COMMSERVICE_OFFSET, RDHFILE_COMMSERVICE_LENGTH, ((int)(m_nCommService)).ToString());
            _InsertField(RDHFILE_COMMADDRESS_OFFSET, RDHFILE_COMMADDRESS_LENGTH, m_sCommAddress);
            _InsertField(RDHFILE_COMMSUFFIX_OFFSET, RDHFILE_COMMSUFFIX_LENGTH, m_sCommAddressSuffix);
            
            // This marks the contact block as filled and is written after the fields.
            // RDHFILE_CONTACT_OFFSET and RDHFILE_STATUS_OFFSET are both 8.
            m_vbFileContent[RDHFILE_CONTACT_OFFSET] = 0x02;
            
            
            // Datei updaten
            
            _WriteFile(m_sFileName, m_vbFileContent);
        }


        // Bank i aus der Banktabelle löschen
        
        public void EraseContact(int nContactIndex)
        {
            if (nContactIndex != 0)
                throw new ArgumentOutOfRangeException();
            
            if (m_nState != FinSecurityMediaState.Authenticated)
                throw new InvalidOperationException();


            // Ergebnisse speichern
            
            m_sCountryCode = null;
            m_sBankCode = null;
            m_sUserID = null;
            m_sCustomerID = null;
            m_nCommService = FinCommService.Null;
            m_sCommAddress = null;
            m_sCommAddressSuffix = null;
            
            // This zeroes all of bytes 8–1157, including the status byte and the bank user ID
            // field at 102–131. On the next Select every contact field reads as null.
            Array.Clear(m_vbFileContent, RDHFILE_CONTACT_OFFSET, RDHFILE_CONTACT_LENGTH);
            

            // Datei updaten
            
            _WriteFile(m_sFileName, m_vbFileContent);
        }


        // Einen Schlüssel holen

        public FinSecureKey ObtainKey(FinContact aContact, FinSecureKeyType nKeyType, int nKeyNumber, int nKeyVersion)
        {
            if (m_nState != FinSecurityMediaState.Authenticated)
                throw new InvalidOperationException();

            // The contact, key number and key version arguments do not affect the lookup; the type
            // alone picks the cached key. UserSignatureKey and UserAuthenticationKey share one
            // slot. The result is null when that slot was empty at Authenticate or was erased.
            switch (nKeyType)
            {
                case FinSecureKeyType.UserAuthenticationKey:
                case FinSecureKeyType.UserSignatureKey:
                    return m_aUserSignatureKey;
                    
                case FinSecureKeyType.UserCipheringKey:
                    return m_aUserCipheringKey;
                
                case FinSecureKeyType.TempAuthenticationKey:
                    return m_aTempSignatureKey;
                    
                case FinSecureKeyType.TempCipheringKey:
                    return m_aTempCipheringKey;
                
                case FinSecureKeyType.BankAuthenticationKey:
                    return m_aBankSignatureKey;
                    
                case FinSecureKeyType.BankCipheringKey:
                    return m_aBankCipheringKey;
 
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }



        // Bankschlüssel speichern (INI, IPK)

        public void StoreKey(FinContact aContact, FinSecureKey aKey)
        {
            if (aContact == null || aKey == null)
                throw new ArgumentNullException();

            // Only bank keys can be stored from outside. User and temp keys come only from
            // GenerateKey.
            if (aKey.KeyType != FinSecureKeyType.BankAuthenticationKey &&
                aKey.KeyType != FinSecureKeyType.BankCipheringKey)
                throw new ArgumentException();

            if (m_nState != FinSecurityMediaState.Authenticated)
                throw new InvalidOperationException();


            // Ergebnisse speichern
            
            m_sBankUserID = aKey.UserID;
            _InsertField(RDHFILE_BANKUSERID_OFFSET, RDHFILE_BANKUSERID_LENGTH, m_sBankUserID);
                
            switch (aKey.KeyType)
            {
                case FinSecureKeyType.BankAuthenticationKey:
                    m_aBankSignatureKey = aKey;
                    // A null pass key writes only status, type, number, version and modulus; the
                    // exponent area stays zero after _InsertKey clears the slot.
                    _InsertKey(aKey, RDHFILE_BANKSIGKEY_OFFSET, null);
                    break;
                
                case FinSecureKeyType.BankCipheringKey:
                    m_aBankCipheringKey = aKey;
                    _InsertKey(aKey, RDHFILE_BANKCIPKEY_OFFSET, null);
                    break;
            }
            
            
            // Datei updaten
            
            _WriteFile(m_sFileName, m_vbFileContent);
        }


        // Einen neuen Schlüssel erzeugen

        public FinSecureKey GenerateKey(FinContact aContact, FinSecureKeyType nKeyType, int nKeyLength, int nKeyNumber, int nKeyVersion)
        {
            if (aContact == null)
                throw new ArgumentNullException();

            // A length of 96 matches the 96-byte modulus and exponent fields of a slot. Numbers
            // and versions up to 998 fit the 3-character fields; for example 998 becomes "998".
            if (nKeyLength != 96 || 
                nKeyNumber < 0 || nKeyNumber > 998 ||
                nKeyVersion < 0 || nKeyVersion > 998)
                throw new ArgumentOutOfRangeException();
            
            if (nKeyType != FinSecureKeyType.UserCipheringKey &&
                nKeyType != FinSecureKeyType.UserAuthenticationKey &&
                nKeyType != FinSecureKeyType.TempCipheringKey &&
                nKeyType != FinSecureKeyType.TempAuthenticationKey)
                throw new ArgumentException();


            if (m_nState != FinSecurityMediaState.Authenticated)
                throw new InvalidOperationException();


            // Schlüssel erzeugen
            
            FinSecureKey aKey = FinSecureKey.Generate(nKeyLength);

            aKey.KeyType = nKeyType;
            aKey.KeyState = FinSecureKeyState.New;
            // KeyID here is the enum's integer value, while Authenticate assigns fixed numbers per
            // slot. A key read back later carries the Authenticate value.
            aKey.KeyID = (int)nKeyType;
            aKey.KeyVersion = nKeyVersion;
            aKey.KeyNumber = nKeyNumber;
            aKey.CountryCode= aContact.CountryCode;
            aKey.BankCode = aContact.BankCode;
            aKey.UserID = aContact.UserID;
            
            // Each case replaces both the cached key and its file slot. Any earlier key of that
            // type is overwritten and cannot be recovered from the file.
            switch (nKeyType)
            {
                case FinSecureKeyType.UserCipheringKey:
                    aKey.OperationMode = FinOperationMode.ZeroPad;
                    m_aUserCipheringKey = aKey;
                    // m_vbPassKey comes from Create, Authenticate or ChangePassphrase. It encrypts
                    // the private exponent before the exponent lands in the image.
                    _InsertKey(aKey, RDHFILE_USERCIPKEY_OFFSET, m_vbPassKey);
                    break;
                
                case FinSecureKeyType.UserAuthenticationKey:
                    aKey.OperationMode = FinOperationMode.ISO9796_1;
                    m_aUserSignatureKey = aKey;
                    _InsertKey(aKey, RDHFILE_USERSIGKEY_OFFSET, m_vbPassKey);
                    break;
                
                case FinSecureKeyType.TempCipheringKey:
                    aKey.OperationMode = FinOperationMode.ZeroPad;
                    m_aTempCipheringKey = aKey;
                    _InsertKey(aKey, RDHFILE_TEMPCIPKEY_OFFSET, m_vbPassKey);
                    break;
                
                case FinSecureKeyType.TempAuthenticationKey:
                    aKey.OperationMode = FinOperationMode.ISO9796_1;
                    m_aTempSignatureKey = aKey;
                    _InsertKey(aKey, RDHFILE_TEMPSIGKEY_OFFSET, m_vbPassKey);
                    break;
            }
            
            
            // Datei updaten

            _WriteFile(m_sFileName, m_vbFileContent);
            
            return aKey;
        }


        // Einen Schlüssel löschen

        public void EraseKey(FinContact aContact, FinSecureKey aKey)
        {
            if (aKey == null)
                throw new ArgumentNullException();

            if (m_nState != FinSecurityMediaState.Authenticated)
                throw new InvalidOperationException();


            // The slot is chosen by the key's type, not by comparing it with the cached key.
            // _SetKeyStatus with Null zeroes the full 200-byte slot, which later reads as absent.
            switch (aKey.KeyType)
            {
                case FinSecureKeyType.UserAuthenticationKey:
                case FinSecureKeyType.UserSignatureKey:
                    m_aUserSignatureKey = null;
                    _SetKeyStatus(RDHFILE_USERSIGKEY_OFFSET, FinSecureKeyState.Null);
                    break;

                case FinSecureKeyType.UserCipheringKey:
                    m_aUserCipheringKey = null;
                    _SetKeyStatus(RDHFILE_USERCIPKEY_OFFSET, FinSecureKeyState.Null);
                    break;
                
                case FinSecureKeyType.TempAuthenticationKey:
                    m_aTempSignatureKey = null;
                    _SetKeyStatus(RDHFILE_TEMPSIGKEY_OFFSET, FinSecureKeyState.Null);
                    break;

                case FinSecureKeyType.TempCipheringKey:
                    m_aTempCipheringKey = null;
                    _SetKeyStatus(RDHFILE_TEMPCIPKEY_OFFSET, FinSecureKeyState.Null);
                    break;
                
                case FinSecureKeyType.BankAuthenticationKey:
                    m_aBankSignatureKey = null;
                    _SetKeyStatus(RDHFILE_BANKSIGKEY_OFFSET, FinSecureKeyState.Null);
                    break;

                case FinSecureKeyType.BankCipheringKey:
                    m_aBankCipheringKey = null;
                    _SetKeyStatus(RDHFILE_BANKCIPKEY_OFFSET, FinSecureKeyState.Null);
                    break;
                    
                default:
                    // Any other key type throws before the file is touched.
                    throw new ArgumentException();
            }
        
            
            // Datei updaten
            
            _WriteFile(m_sFileName, m_vbFileContent);
        }
        
        
        // Einen aktuellen Schlüssel in den Status "passive" oder "active" bringen

        public void ElevateKey(FinContact aContact, FinSecureKey aKey, FinSecureKeyState nNewKeyState)
        {
            if (aKey == null)
                throw new ArgumentNullException();
            
            // States are compared by their underlying integer values. The target must be at least
            // Passive and not below the current state, so a state never goes back down. For
            // example Passive → Active passes, while Active → Passive raises
            // InvalidOperationException.
            if (aKey.KeyState == FinSecureKeyState.Null || (int) nNewKeyState < (int) FinSecureKeyState.Passive)
                throw new ArgumentException();
            
            if ((int) nNewKeyState < (int) aKey.KeyState || m_nState != FinSecurityMediaState.Authenticated)
                throw new InvalidOperationException();


            // schon fertig?
            
            if (aKey.KeyState == nNewKeyState)
                return;


            // Schlüssel updaten
            
            _SetKeyStatus(aKey, nNewKeyState);

            
            // Datei updaten
            
            _WriteFile(m_sFileName, m_vbFileContent);
        }
        
        
        // Einen aktuellen Schlüssel in einen initialen Status "new" zurücksetzen
        
        public void ResetKey(FinContact aContact, FinSecureKey aKey)
        {
            if (aKey == null)
                throw new ArgumentNullException();
            
            if (aKey.KeyState == FinSecureKeyState.Null)
                throw new ArgumentException();
            
            if (m_nState != FinSecurityMediaState.Authenticated)
                throw new InvalidOperationException();


            // Initialstatus muß erhalten bleiben!

            FinSecureKeyState nNewKeyState = FinSecureKeyState.New;
            if (aKey.KeyType == FinSecureKeyType.BankAuthenticationKey ||
                aKey.KeyType == FinSecureKeyType.BankCipheringKey)
                nNewKeyState = FinSecureKeyState.Passive;


            // schon fertig?
            
            if (aKey.KeyState == nNewKeyState)
                return;


            // Status setzen
            
            _SetKeyStatus(aKey, nNewKeyState);

            
            // Datei updaten
            
            _WriteFile(m_sFileName, m_vbFileContent);
        }
        
        public void ActivateKey(FinContact aContact, FinSecureKey aKey)
        {
            if (aKey == null)
                throw new ArgumentNullException();
            
            if (aKey.KeyState == FinSecureKeyState.Null) 
                throw new ArgumentException();            

            // Only a Passive temp key can be promoted. A temp key marked New must first be raised
            // with ElevateKey.
            if (aKey.KeyType != FinSecureKeyType.TempAuthenticationKey && 
                aKey.KeyType != FinSecureKeyType.TempCipheringKey)
                throw new ArgumentException();            
                
            if (aKey.KeyState != FinSecureKeyState.Passive) 
                throw new InvalidOperationException();            
            
            if (m_nState != FinSecurityMediaState.Authenticated)
                throw new InvalidOperationException();


            // Schlüssel aktualisieren

            aKey.KeyState = FinSecureKeyState.Active;
            
            switch (aKey.KeyType)
            {
                case FinSecureKeyType.TempAuthenticationKey:
                    aKey.KeyType = FinSecureKeyType.UserAuthenticationKey;
                    m_aUserSignatureKey = aKey;
                    m_aTempSignatureKey = null;
                    _InsertKey(aKey, RDHFILE_USERSIGKEY_OFFSET, m_vbPassKey);
                    _SetKeyStatus(RDHFILE_TEMPSIGKEY_OFFSET, FinSecureKeyState.Null);
                    break;
                
                case FinSecureKeyType.TempCipheringKey:
                    aKey.KeyType = FinSecureKeyType.UserCipheringKey;
                    m_aUserCipheringKey = aKey;
                    m_aTempCipheringKey = null;
                    _InsertKey(aKey, RDHFILE_USERCIPKEY_OFFSET, m_vbPassKey);
                    _SetKeyStatus(RDHFILE_TEMPCIPKEY_OFFSET, FinSecureKeyState.Null);
                    break;
            }


            // Datei updaten
        
            _WriteFile(m_sFileName, m_vbFileContent);
        }
        
        
        // Hash signieren

        public byte[] SignHash(FinContact aContact, FinSecureKey aKey, byte[] vbHash)
        {
            // The contact is not used and the state is not checked; the given key does all the
            // work. The same holds for Verify, Encrypt and Decrypt below.
            return aKey.SignHash(vbHash);
        }
                
        
        // Signatur verifizieren

        public bool Verify(FinContact aContact, FinSecureKey aKey, byte[] vbHash, byte[] vbSignature)
        {
            return aKey.Verify(vbHash, vbSignature);
        }
        
        
        // Daten verschlüsseln
        
        public byte[] Encrypt(FinContact aContact, FinSecureKey aKey, byte[] vbData)
        {
            return aKey.Encrypt(vbData);
        }
        
        
        // Daten entschlüsseln
        
        public byte[] Decrypt(FinContact aContact, FinSecureKey aKey, byte[] vbCrypt)
        {
            return aKey.Decrypt(vbCrypt);
        }


        // Datei lesen

        private byte[] _ReadFile(string sFilename)
        {
            // Datei lesen

            int nBytesRead;
            // The buffer is exactly RDHFILE_LENGTH bytes, and one Read fills it from the file
            // start.
            byte[] vbFileContent = new byte[RDHFILE_LENGTH];

            using (FileStream fs = File.OpenRead(sFilename))
            {
                nBytesRead = fs.Read(vbFileContent, 0, RDHFILE_LENGTH);
                fs.Close();
            }

            // A count other than 2358 from that single Read rejects the file. A shorter file
            // therefore counts as the wrong medium.
            if (nBytesRead != RDHFILE_LENGTH)
                return null;


            // Kennung prüfen
            
            string sCookie = g_aEncoding.GetString(vbFileContent, RDHFILE_COOKIE_OFFSET, 
                                                   RDHFILE_COOKIE_LENGTH);
            // The first 8 bytes must decode to RDHFILE_COOKIE exactly. Otherwise null tells Select
            // to return WrongSecurityMedia.
            if (sCookie != RDHFILE_COOKIE)
                return null;

            
            // alles in Ordnung

            return vbFileContent;
        }
 
 
        // Datei schreiben

        private void _WriteFile(string sFileName, byte[] vbFileContent)
        {
            // zurückschreiben
            
            using (FileStream fs = File.OpenWrite(sFileName))
            {
                // This always writes exactly RDHFILE_LENGTH bytes from offset 0, so the array must
                // hold at least that many bytes.
                fs.Write(vbFileContent, 0, RDHFILE_LENGTH);
                fs.Close();
            }
        }


        // Schlüssel aufbereiten

        private byte[] _DeriveKey(string sPassphrase)
        {
            // The passphrase bytes are hashed with CryRipeMD160 and the pass key is assembled from
            // slices of the digest.
            CryRipeMD160 aRipeMD160 = new CryRipeMD160();
            byte[] vbPassphrase = g_aEncoding.GetBytes(sPassphrase);

            aRipeMD160.Initialize();
            aRipeMD160.HashCore(vbPassphrase);
            byte[] vbHash = aRipeMD160.HashFinal();

            Byte[] vbPassKey = new byte[16];
            // This takes digest bytes 2–9 into key bytes 0–7 and bytes 11–18 into key bytes 8–15.
            // The digest therefore needs at least 19 bytes. The same passphrase always yields the
            // same 16-byte key.
            for (int n=0; n<8; n++)
            {
                vbPassKey[n] = vbHash[n+2];
                vbPassKey[n+8] = vbHash[n+11];
            }

            // The key bytes are adjusted in place by CryTrippleDES.MakeOddParity before the key is
            // returned.
            CryTrippleDES.MakeOddParity(vbPassKey);

            return vbPassKey;
        }

                
        // Schlüssel verschlüsseln/entschlüsseln 

        static private void _EncryptDecrypt(byte[] vbPassKey, byte[] vbData, bool fEncrypt)
        {
            CryTrippleDES aDES = new CryTrippleDES();
            // The IV argument is null, and fEncrypt picks the direction.
            aDES.Initialize(vbPassKey, null, fEncrypt);
            
            // This processes the first 96 bytes in place as twelve 8-byte blocks, one CryptBlock
            // call per block. The buffer must hold at least 96 bytes.
            for (int n=0; n<96; n+=8)
                aDES.CryptBlock(vbData, n, vbData, n);
        }
        
        
        // Einen Schlüssel rausholen
        
        private FinSecureKey _ExtractKey(int nKeyOffset, byte[] vbPassKey)
        {
            Byte[] vbKeyModulus = null;
            Byte[] vbKeyExponent = null;
            
            Int32 nKeyNumber = 0;
            Int32 nKeyVersion = 0;
            
            
            // Prüfen, ob Schlüssel vorhanden !
            
            byte bKeyStatus = m_vbFileContent[nKeyOffset];
            // Any non-zero status byte counts as a stored key; only 0x00 means the slot is empty.
            if (bKeyStatus == 0x00)         // 0x07 der Schlüssel liegt vor, ist aber nicht freigeschaltet, 
                                            // 0x10 der Schlüssel ist freigegeben
            {
                return null;
            }
            
            
            // Extrahieren
            
            vbKeyModulus = new byte[96];
            Buffer.BlockCopy(m_vbFileContent, nKeyOffset + RDHFILE_KEYMODULUS_OFFSET, 
                             vbKeyModulus, 0, 96);
                             
            // Only slots opened with a pass key get a decrypted exponent; bank slots pass null and
            // keep a null exponent.
            if (vbPassKey != null) 
            {                             
                vbKeyExponent = new byte[96];
                Buffer.BlockCopy(m_vbFileContent, nKeyOffset + RDHFILE_KEYEXPONENT_OFFSET, 
                                 vbKeyExponent, 0, 96);
                
                _EncryptDecrypt(vbPassKey, vbKeyExponent, false);
            }

            
            
            string sKeyNumber = _ExtractField(nKeyOffset + RDHFILE_KEYNUMBER_OFFSET, RDHFILE_KEYNUMBER_LENGTH);
            string sKeyVersion = _ExtractField(nKeyOffset + RDHFILE_KEYVERSION_OFFSET, RDHFILE_KEYVERSION_LENGTH);

            // Key number and version must be present. All-zero or all-space fields come back as
            // null and make the slot read as absent.
            if (sKeyNumber == null || sKeyVersion == null)
                return null;
            
            // Three characters cannot overflow an int, so only FormatException needs handling
            // here. Non-numeric text also makes the slot read as absent.
            try
            {
                nKeyNumber = int.Parse(sKeyNumber);
                nKeyVersion = int.Parse(sKeyVersion);
            }
            catch (FormatException)
            {
                return null;
            }
            
            
            // Schlüssel aufbauen
            
            FinSecureKey aKey = new FinSecureKey(vbKeyModulus, vbKeyExponent, 96);

            // Only 0x10 becomes Active; 0x07 or any other non-zero byte becomes Passive. A key
            // saved as New therefore reads back as Passive.
            aKey.KeyState = (bKeyStatus == 0x10 ?
                             FinSecureKeyState.Active : FinSecureKeyState.Passive);

            aKey.KeyNumber = nKeyNumber;
            aKey.KeyVersion = nKeyVersion;
            aKey.CountryCode = m_sCountryCode;
            aKey.BankCode = m_sBankCode;
            
            
            return aKey;
        }


        // Einen Schlüssel speichern

        private void _InsertKey(FinSecureKey aKey, int nKeyOffset, byte[] vbPassKey)
        {
            // The whole slot is zeroed first, so stale bytes never survive a shorter write. A null
            // key leaves the slot all zero, which _ExtractKey reads as absent.
            Array.Clear(m_vbFileContent, nKeyOffset, RDHFILE_KEY_LENGTH);
                
            if (aKey != null)
            {
                _SetKeyStatus(nKeyOffset, aKey.KeyState);

                // The type byte is the first character of KeyTypeLetter, cast straight to a byte.
                m_vbFileContent[nKeyOffset + RDHFILE_KEYTYPE_OFFSET] = (byte) (aKey.KeyTypeLetter[0]);
                _InsertField(nKeyOffset + RDHFILE_KEYNUMBER_OFFSET, RDHFILE_KEYNUMBER_LENGTH, aKey.KeyNumber.ToString());
                _InsertField(nKeyOffset + RDHFILE_KEYVERSION_OFFSET, RDHFILE_KEYVERSION_LENGTH, aKey.KeyVersion.ToString());

                // GetPublicModulus writes the modulus straight into the image at the modulus
                // offset of the slot.
                aKey.GetPublicModulus(m_vbFileContent, nKeyOffset + RDHFILE_KEYMODULUS_OFFSET, RDHFILE_KEYMODULUS_LENGTH);
                // A null pass key (bank keys) leaves the exponent area zero. Otherwise the
                // exponent is encrypted in a separate buffer and then copied into the image.
                if (vbPassKey != null) 
                {
                    byte[] vbKeyExponent = new byte[RDHFILE_KEYEXPONENT_LENGTH];
                    aKey.GetPrivateExponent(vbKeyExponent, 0, RDHFILE_KEYEXPONENT_LENGTH);
                    _EncryptDecrypt(vbPassKey, vbKeyExponent, true);
                    
                    Buffer.BlockCopy(vbKeyExponent, 0,
                                     m_vbFileContent, nKeyOffset + RDHFILE_KEYEXPONENT_OFFSET, 
                                     RDHFILE_KEYEXPONENT_LENGTH);
                    _EncryptDecrypt(vbPassKey, vbKeyExponent, false);
                }
            }
        }


        // Schlüsselstatus setzen

        private void _SetKeyStatus(int nKeyOffset, FinSecureKeyState nKeyState)
        {
            // Null clears the entire 200-byte slot, not just the status byte. New and Passive
            // share 0x07, and Active writes 0x10. Any other state leaves the byte unchanged.
            switch (nKeyState)
            {
                case FinSecureKeyState.Null:
                    Array.Clear(m_vbFileContent, nKeyOffset, RDHFILE_KEY_LENGTH);
                    break;
                
                case FinSecureKeyState.New:
                case FinSecureKeyState.Passive:
                    m_vbFileContent[nKeyOffset] = 0x07;
                    break;
                
                case FinSecureKeyState.Active:
                    m_vbFileContent[nKeyOffset] = 0x10;
                    break;
            }
        }
        
        
        // Schlüsselstatus setzen

        private void _SetKeyStatus(FinSecureKey aKey, FinSecureKeyState nNewKeyState)
        {
            // The key object is updated before the file byte, and the slot is chosen from the
            // key's type. A type outside these cases changes only the key object.
            aKey.KeyState = nNewKeyState;
 
            switch (aKey.KeyType)
            {
                case FinSecureKeyType.UserAuthenticationKey:
                case FinSecureKeyType.UserSignatureKey:
                    _SetKeyStatus(RDHFILE_USERSIGKEY_OFFSET, nNewKeyState);
                    break;
                    
                case FinSecureKeyType.UserCipheringKey:
                    _SetKeyStatus(RDHFILE_USERCIPKEY_OFFSET, nNewKeyState);
                    break;
                    
                case FinSecureKeyType.TempAuthenticationKey:
                    _SetKeyStatus(RDHFILE_TEMPSIGKEY_OFFSET, nNewKeyState);
                    break;
                    
                case FinSecureKeyType.TempCipheringKey:
                    _SetKeyStatus(RDHFILE_TEMPCIPKEY_OFFSET, nNewKeyState);
                    break;
                    
                case FinSecureKeyType.BankAuthenticationKey:
                    _SetKeyStatus(RDHFILE_BANKSIGKEY_OFFSET, nNewKeyState);
                    break;
                      
                case FinSecureKeyType.BankCipheringKey:
                    _SetKeyStatus(RDHFILE_BANKCIPKEY_OFFSET, nNewKeyState);
                    break;
            }
        }

    
        // Ein Feld extrahieren

        private string _ExtractField(int nOffset, int nLength)
        {
            // Code page 1252 gives one byte per character, so nLength bytes decode to nLength
            // characters.
            string sValue = g_aEncoding.GetString(m_vbFileContent, nOffset, nLength);
            
            // Trailing spaces and NUL padding are removed. For example the bytes 'A','B',0,0 give
            // "AB", and a field of only zeros or spaces gives null.
            sValue = sValue.TrimEnd(new char[] {' ', '\0'});
            if (sValue.Length <= 0)
                sValue = null;

            return sValue;
        }


        // Ein Feld einfügen

        void _InsertField(int nOffset, int nLength, string sValue)
        {
            // The field is zeroed first, so a shorter new value leaves zero padding rather than
            // leftovers of the old one. A null value leaves the field all zero.
            Array.Clear(m_vbFileContent, nOffset, nLength);
            
            if (sValue != null)
            {              
                // Nothing here limits sValue to nLength. The write stays inside the field only
                // when the string has at most nLength characters, one byte each in code page 1252.
                g_aEncoding.GetBytes(sValue, 0, sValue.Length, 
                                     m_vbFileContent, nOffset);
            }
        }


        // Daten
        
        static private Encoding    g_aEncoding = Encoding.GetEncoding(1252);
    }
}
