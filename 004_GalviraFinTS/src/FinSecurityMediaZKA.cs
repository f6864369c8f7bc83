/*
 * Implements a smart-card security medium that keeps up to five FinTS banking contacts in the
 * card's notepad records and handles PINs, authentication signing and decryption through
 * m_aSigApi. A card must be selected first: OnSelectCard initialises the signature application,
 * and OnReleaseCard closes it and drops every cached record and key. Contacts are stored as TLV
 * trees rooted at tag 0xF0, with a bank group (0xE1), a communication group (0xE2) and a user
 * group (0xE3). _GenerateContactDataObject builds that tree for OnWriteContact, and
 * _ParseContactDataObject reads it back for OnReadContact. Public keys are read from the card on
 * demand, get their number, version and state from the contact's properties, and stay cached per
 * key type until release.
 */
using System;
using System.Text;

using Galvira.Crypto;
using Galvira.SmartCard;


namespace Galvira.FinTS
{
    /// <summary>
    /// Contact slot indexes 0..4 map to card notepad records 1..5, so every card call below adds
    /// one to the index.
    /// </summary>
    public class FinSecurityMediaZKA : FinSecurityMediaSmartCard
    {
        /// <summary>
        /// Sets both the size of the notepad cache and the value that OnGetContactCapacity reports.
        /// </summary>
        const int MAXCONTACTCAPACITY = 5;


    #region fields

        /// <summary>
        /// All card access goes through this object, which is created once in the constructor and
        /// reused across select and release cycles.
        /// </summary>
        private FinZkaSigApiFake    m_aSigApi;
        /// <summary>
        /// Holds the parsed TLV tree for each contact slot, filled lazily by OnReadContact and
        /// eagerly by OnWriteContact; a null entry means the card record must be read again.
        /// </summary>
        private CardDataObject[]    m_vaNotepadRecords;

        /// <summary>
        /// Public keys cached by OnReadKey for each key type, whatever contact is passed in;
        /// OnReleaseCard resets all three to null.
        /// </summary>
        private FinSecureKey    m_aUserAuthenticationKey;
        private FinSecureKey    m_aUserCipheringKey;
        private FinSecureKey    m_aUserSignatureKeyKey;

    #endregion fields

    #region constructors

        public FinSecurityMediaZKA()
        {
            m_aSigApi = new FinZkaSigApiFake();
            m_vaNotepadRecords = new CardDataObject[MAXCONTACTCAPACITY];
        }

    #endregion constructors

    #region overrides

        /// <summary>
        /// Of these versions, OnReadContact only ever sets 3 or 5, and _ReadPublicKey treats 3 and
        /// 4 differently from 5.
        /// </summary>
        protected override int[] OnGetSecurityProcVersions()
        {
            return new int[] { 3, 4, 5 };
        }

        protected override int OnGetContactCapacity()
        {
            return MAXCONTACTCAPACITY;
        }

        protected override FinSecurityMediaCaps OnGetCapabilities()
        {
            return FinSecurityMediaCaps.CanStoreContact
                | FinSecurityMediaCaps.CanUpdateUserKeys |
                FinSecurityMediaCaps.CanVerifyEncrypt;
        }

        protected override int OnGetPassphraseMinLength()
        {
            return 4;
        }

        protected override int OnGetPassphraseMaxLength()
        {
            return 8;
        }

        protected override FinSecurityMediaPassphraseFlags OnGetPassphraseFlags()
        {
            return FinSecurityMediaPassphraseFlags.CanChange;
        }

        /// <summary>
        /// On success returns the card's EFID, which _ReadPublicKey later copies into each key's
        /// CID; null means the signature application could not be initialised.
        /// </summary>
        protected override byte[] OnSelectCard(CardExpress aCard)
        {
            if (m_aSigApi.ZkaInitSignatureApplication(aCard))
            {
                return m_aSigApi.EFID;
            }
            else
                return null;
        }

        /// <summary>
        /// The caches must be cleared because they are served without asking the card again, so
        /// records or keys from this card would otherwise be returned for the next one.
        /// </summary>
        protected override void OnReleaseCard()
        {
            m_aSigApi.ZkaFiniSignatureApplication();
            for (int i = 0; i < MAXCONTACTCAPACITY; i++)
            {
                m_vaNotepadRecords[i] = null;
            }
            m_aUserAuthenticationKey = null;
            m_aUserCipheringKey = null;
            m_aUserSignatureKeyKey = null;
        }

        protected override FinAuthenticateResult OnVerifyPin(string sPin)
        {
            return m_aSigApi.ZkaVerifyCsaPassword(sPin);
        }

        protected override FinAuthenticateResult OnChangePin(string sOldPin, string sNewPin)
        {
            // On success the new PIN is verified at once and that result is returned, so a failed
            // re-verification is reported even though the change itself went through.
            FinAuthenticateResult nResult = m_aSigApi.ZkaChangeCsaPassword(sOldPin, sNewPin);
            if (nResult == FinAuthenticateResult.Success)
            {
                // letzte verifizierte PIN ist damit ungültig geworden
                nResult = m_aSigApi.ZkaVerifyCsaPassword(sNewPin);
            }
            return nResult;
        }

        /// <summary>
        /// These defaults match what _GenerateContactDataObject and _ReadPublicKey fall back to for
        /// version 5: key status 1, which reads back as a new key, and number 5, version 1 for each
        /// of the three key types.
        /// </summary>
        protected override void OnInitContact(FinContact aContact)
        {
            aContact.FinTSVersion = 300;
            aContact.SecurityProcVersion = 5;
            aContact["ZKA_KeyStatus"] = "1";
            aContact["ZKA_AutKeyNumber"] = "5";
            aContact["ZKA_AutKeyVersion"] = "1";
            aContact["ZKA_CipKeyNumber"] = "5";
            aContact["ZKA_CipKeyVersion"] = "1";
            aContact["ZKA_SigKeyNumber"] = "5";
            aContact["ZKA_SigKeyVersion"] = "1";
        }

        /// <summary>
        /// Fills aContact from slot nContactIndex, using the cached tree when one exists; every
        /// read and parse failure ends silently, leaving only the fields set so far.
        /// </summary>
        protected override void OnReadContact(FinContact aContact, int nContactIndex)
        {
            aContact.FinTSVersion = 300;
            aContact.SecurityProcVersion = 5;

            // Only slot 0 checks the authentication certificate. A certificate longer than 128
            // bytes drops the contact to procedure version 3, which makes _ReadPublicKey attach
            // certificates.
            if (nContactIndex == 0)
            {
                // ist der zertifizierte öffentliche Schlüssel (v1.0 Zertifikat) noch vorhanden?
                byte[] vbCert = m_aSigApi.ZkaReadCertificate(FinSecureKeyType.UserAuthenticationKey);
                if (vbCert != null && vbCert.Length > 128)
                {
                    aContact.SecurityProcVersion = 3;
                }
            }

            CardDataObject aRootDO = m_vaNotepadRecords[nContactIndex];
            if (aRootDO == null)
            {
                // Datensatz aus SmartCard lesen
                byte[] vbRecord = m_aSigApi.ZkaReadNotepad(nContactIndex + 1);
                // A missing record, or one shorter than 3 bytes such as the single zero byte that
                // OnEraseContact writes, counts as empty and leaves aContact without bank or user
                // data.
                if (vbRecord == null)
                    return;
                if (vbRecord.Length < 3)
                    return;
                if (vbRecord[0] != 0xF0) // FinTS3-Banking-Benutzer-Daten
                {
                    // The slot is marked Unavailable and nothing is cached, so the record is read
                    // from the card again on each call.
                    aContact["Unavailable"] = "true";
                    return;
                }
                // TLV-Datenobjekt-Wurzel parsen
                try
                {
                    int iOffset = 0;
                    int iLimit = vbRecord.Length;
                    aRootDO = CardDataObject.Parse(vbRecord, ref iOffset, ref iLimit, CardDataObjectEncoding.Berlitz);
                }
                catch
                {
                    // A parse failure is not cached, so the next read tries the card again.
                    return;
                }
                // abgelegtes Datenobjekt merken
                m_vaNotepadRecords[nContactIndex] = aRootDO;
            }
            try
            {
                // Errors while mapping fields are swallowed, and the fields mapped before the
                // error stay set.
                _ParseContactDataObject(aRootDO, aContact);
            }
            catch { }
        }

        /// <summary>
        /// A contact that breaks these limits is skipped without error, and neither the card nor
        /// the cache is touched. The limits are a 3-character country code, a bank code and user ID
        /// of 1 to 30 characters, a communication address of 1 to 50 characters, and a
        /// communication service other than Null.
        /// </summary>
        protected override void OnWriteContact(FinContact aContact, int nContactIndex)
        {
            if (aContact.CountryCode == null || aContact.CountryCode.Length != 3 ||
                aContact.BankCode == null || aContact.BankCode.Length == 0 || aContact.BankCode.Length > 30 ||
                aContact.CommService == FinCommService.Null ||
                aContact.CommAddress == null || aContact.CommAddress.Length == 0 || aContact.CommAddress.Length > 50 ||
                aContact.UserID == null || aContact.UserID.Length == 0 || aContact.UserID.Length > 30)
            {
                return;
            }

            var aRootDO = _GenerateContactDataObject(aContact);
            // The cache is replaced before the card write, so later reads in this session return
            // the new tree without reading the card.
            m_vaNotepadRecords[nContactIndex] = aRootDO;
            byte[] vbRecord = aRootDO.Generate(CardDataObjectEncoding.Berlitz);
            m_aSigApi.ZkaWriteNotepad(nContactIndex + 1, vbRecord);
        }

        protected override void OnEraseContact(int nContactIndex)
        {
            m_vaNotepadRecords[nContactIndex] = null;
            // A one-byte record is shorter than the 3 bytes OnReadContact requires, so the slot
            // reads back as empty.
            byte[] vbEmptyRecord = new byte[] { 0 };
            m_aSigApi.ZkaWriteNotepad(nContactIndex + 1, vbEmptyRecord);
        }

        /// <summary>
        /// The key number and version arguments are not used. The first key read for a type is
        /// returned for every later request until OnReleaseCard, while a null from _ReadPublicKey
        /// is not cached and the card is asked again next time.
        /// </summary>
        protected override FinSecureKey OnReadKey(FinContact aContact, FinSecureKeyType nKeyType, int nKeyNumber, int nKeyVersion)
        {
            switch (nKeyType)
            {
                case FinSecureKeyType.UserAuthenticationKey:
                    if (m_aUserAuthenticationKey == null)
                    {
                        m_aUserAuthenticationKey = _ReadPublicKey(aContact, nKeyType);
                    }
                    return m_aUserAuthenticationKey;
                case FinSecureKeyType.UserSignatureKey:
                    if (m_aUserSignatureKeyKey == null)
                    {
                        m_aUserSignatureKeyKey = _ReadPublicKey(aContact, nKeyType);
                    }
                    return m_aUserSignatureKeyKey;
                case FinSecureKeyType.UserCipheringKey:
                    if (m_aUserCipheringKey == null)
                    {
                        m_aUserCipheringKey = _ReadPublicKey(aContact, nKeyType);
                    }
                    return m_aUserCipheringKey;
            }
            return null;
        }

        /// <summary>
        /// Only the authentication key's state is stored: New becomes ZKA_KeyStatus 1 and any other
        /// state becomes 0, and then the whole contact is rewritten to its slot. _ReadPublicKey
        /// maps the low bit of that status back to New or Revised.
        /// </summary>
        protected override void OnUpdateKeyState(FinContact aContact, FinSecureKey aKey)
        {
            if (aKey.KeyType == FinSecureKeyType.UserAuthenticationKey)
            {
                int nNewStatus = aKey.KeyState == FinSecureKeyState.New ? 1 : 0;
                aContact.SetInteger("ZKA_KeyStatus", nNewStatus);
                int nContactIndex = GetContactIndex(aContact);
                // OnWriteContact skips the write when the contact fails its checks, and then only
                // the in-memory property has changed.
                OnWriteContact(aContact, nContactIndex);
            }
        }

        /// <summary>
        /// Only the authentication key can sign. The hash is wrapped into a PKCS DigestInfo for the
        /// key's algorithm before the card computes the signature, and afterwards the key's
        /// SignatureID is re-read from the card's usage counter.
        /// </summary>
        protected override byte[] OnSignHash(FinContact aContact, FinSecureKey aKey, byte[] vbHash)
        {
            byte[] vbSignature = null;
            if (aKey.KeyType == FinSecureKeyType.UserAuthenticationKey)
            {
                var nAlgo = aKey.GetHashAlgorithm();
                CryDigestAlgorithm nDigestAlgo;
                switch (nAlgo)
                {
                    case FinHash.RipeMD160:
                        nDigestAlgo = CryDigestAlgorithm.RipeMD160;
                        break;
                    case FinHash.Sha1:
                        nDigestAlgo = CryDigestAlgorithm.Sha1;
                        break;
                    // Any hash other than RIPEMD-160 or SHA-1 is rejected before the card is used.
                    default:
                        throw new ArgumentException();
                }
                var vbHashValue = CrySignaturePKCS.GetDigestInfo(vbHash, nDigestAlgo);
                vbSignature = m_aSigApi.ZkaCsAuthentication(vbHashValue);
            }
            else if (aKey.KeyType == FinSecureKeyType.UserSignatureKey)
            {
                throw new NotSupportedException();
            }
            else
            {
                throw new InvalidOperationException();
            }
            _UpdateSignatureID(aKey);
            return vbSignature;
        }

        /// <summary>
        /// aContact and aKey are not used; the ciphertext goes to the card as it is, and the card's
        /// result is returned unchanged.
        /// </summary>
        protected override byte[] OnDecrypt(FinContact aContact, FinSecureKey aKey, byte[] vbCrypt)
        {
            var vbClear = m_aSigApi.ZkaDecrypt(vbCrypt);
            return vbClear;
        }

    #endregion overrides

        /// <summary>
        /// Copies fields from the three TLV groups into aContact. Every group and every tag is
        /// optional, and an absent tag leaves the contact's current value in place.
        /// </summary>
        private void _ParseContactDataObject(CardDataObject aRootDO, FinContact aContact)
        {
            CardDataObject aDO;

            // All strings are decoded with the card's character encoding, the same one
            // _GenerateContactDataObject uses to write them.
            var aEncoding = this.CardEncoding;

            // aDO== Bank-Daten
            CardDataObject aDataDO = aRootDO.Find((int)0xE1, false);  // 0xE1==SK_NO_BK
            if (aDataDO != null)
            {
                aDO = aDataDO.Find((int)0xC1, false);  // 0xC1==ID_NO_BK
                if (aDO != null)
                {
                    aContact["BankName"] = aDO.GetStringValue(aEncoding);
                }

                aDO = aDataDO.Find((int)0xC2, false); // 0xC2==ID_NO_CNTR
                if (aDO != null)
                {
                    aContact.CountryCode = aDO.GetStringValue(aEncoding);
                }

                aDO = aDataDO.Find((int)0xC3, false);  //  0xC3==ID_NO_BLZ
                if (aDO != null)
                {
                    aContact.BankCode = aDO.GetStringValue(aEncoding);
                }

                // A 27-byte value holds a 3-byte key number, a 3-byte version, one classification
                // byte and a 20-byte hash at offset 7. The 21-byte form keeps the hash at offset
                // 1, and values of any other length are ignored.
                aDO = aDataDO.Find((int)0xC4, false);  //0xC4==ID_D_SIG_BNK
                if (aDO != null)
                {
                    // digitaler-Signatur-Schlüssel Kennung mit Schlüsselversion
                    if (aDO.Length == 27)
                    {
                        // Längenformat mit Schlüsselnummer, Schlüsselversion und Hashwert
                        aContact.SetInteger("ZKA_BankKeyNumber", ExtractInteger(aDO.Value, 0, 3));
                        aContact.SetInteger("ZKA_BankKeyVersion", ExtractInteger(aDO.Value, 3, 3));
                        // aDO.Value[6] == Klassifikations-Byte
                        aContact["BankKeyHash"] = Convert.ToBase64String(aDO.Value, 7, 20);
                    }
                    else if (aDO.Length == 21)
                    {
                        // Längenformat nur mit Hashwert
                        aContact["BankKeyHash"] = Convert.ToBase64String(aDO.Value, 1, 20);
                    }
                }

                aDO = aDataDO.Find((int)0xC5, false);  // 0xC5	ID_SE_SR_KY
                if (aDO != null)
                {
                    // Schlüsselstatus
                    if (aDO.Length > 0)
                    {
                        var vsTemp = aDO.Value;
                        // Only the first byte is used, stored as its unsigned value, so a byte of
                        // 1 gives ZKA_KeyStatus 1.
                        aContact.SetInteger("ZKA_KeyStatus", vsTemp[0]);
                    }
                }
            } // if( aDataDO != null ) // 0xE1==SK_NO_BK

            aDataDO = aRootDO.Find((int)0xE2, false); // E2 == SK_KM_ANG
            if (aDataDO != null)
            {
                CardDataObject aTypeDO = aDataDO.Find((int)0xC6, false);// C6 == ID_KM_PROT_TYP
                aDO = aDataDO.Find((int)0xC7, false);  // C7 == ID_KM_PROT_ADR
                if (aTypeDO != null && aTypeDO.Length > 0 && aDO != null && aDO.Length > 0)
                {
                    // The low four bits of the type byte select the FinCommService value, so a
                    // type byte of 0x12 would give 2; _GenerateContactDataObject writes the enum
                    // value as the whole byte.
                    var vsTemp = aTypeDO.Value;
                    // 1 == EMAIL
                    // 2 == SMS
                    FinCommService nCommService = (FinCommService)(vsTemp[0] & 0x0F);
                    aContact.SetCommService(nCommService, aDO.GetStringValue(aEncoding), null);
                }
            } // if( aDataDO != null ) // E2 == SK_KM_ANG

            aDataDO = aRootDO.Find((int)0xE3, false);  // E3 == SK_KU_DAT
            if (aDataDO != null)
            {
                // KunID
                aDO = aDataDO.Find((int)0xC8, false);  //	C8 == ID_KU_KEY
                if (aDO != null)
                {
                    aContact.UserID = aDO.GetStringValue(aEncoding);
                }

                // KundenSatz (CustID)
                aDO = aDataDO.Find((int)0xC9, false);  //	C9 == ID_KU_CID
                if (aDO != null)
                {
                    aContact["DefaultCustID"] = aDO.GetStringValue(aEncoding);
                }

                // Schlüsselnummern und -versionen
                aDO = aDataDO.Find((int)0xCA, false);  // CA == ID_KU_PRIV_KEY
                // Needs at least 12 bytes: the authentication key's number and version at offsets
                // 0 and 3, and the ciphering key's at offsets 6 and 9, 3 bytes each. Shorter
                // values are ignored entirely.
                if (aDO != null && aDO.Length >= 6 * 2) // Byte-Länge von 3+3 + 3+3
                {
                    var vsTemp = aDO.Value;
                    aContact.SetInteger("ZKA_AutKeyNumber", ExtractInteger(vsTemp, 0, 3));
                    aContact.SetInteger("ZKA_AutKeyVersion", ExtractInteger(vsTemp, 3, 3));

                    aContact.SetInteger("ZKA_CipKeyNumber", ExtractInteger(vsTemp, 6, 3));
                    aContact.SetInteger("ZKA_CipKeyVersion", ExtractInteger(vsTemp, 9, 3));

                    // Signierschlüssel optional
                    if (vsTemp.Length >= 9 * 2)
                    {
                        // Only values of 18 or more bytes carry the signature key number and
                        // version, at offsets 12 and 15.
                        aContact.SetInteger("ZKA_SigKeyNumber", ExtractInteger(vsTemp, 12, 3));
                        aContact.SetInteger("ZKA_SigKeyVersion", ExtractInteger(vsTemp, 15, 3));
                    }
                }
            } // if( aDataDO != null ) // E3 == SK_KU_DAT
        }

        /// <summary>
        /// Builds the TLV tree that OnWriteContact stores, using the tags and byte layouts that
        /// _ParseContactDataObject reads. Country code, bank code, communication address and user
        /// ID must already be set, as OnWriteContact checks.
        /// </summary>
        private CardDataObject _GenerateContactDataObject(FinContact aContact)
        {
            byte[] vbValue;

            CardDataObject aRootDO = new CardDataObject(0xF0); // FinTS3-Banking-Benutzer-Daten

            // Bank-Daten
            CardDataObject aBankDataDO = new CardDataObject((int)0xE1);  // E1 == SK_NO_BK
            aRootDO.List.Add(aBankDataDO);

            var sBanknName = aContact["BankName"];
            if (sBanknName != null && sBanknName != "")
            {
                vbValue = this.CardEncoding.GetBytes(sBanknName);
                // The bank name is cut to its first 20 encoded bytes, so a 25-byte name keeps
                // bytes 0 to 19.
                if (vbValue.Length > 20)
                {
                    var vbTemp = new byte[20];
                    Buffer.BlockCopy(vbValue, 0, vbTemp, 0, 20);
                    vbValue = vbTemp;
                }
                aBankDataDO.List.Add(0xC1, vbValue);
            }

            vbValue = this.CardEncoding.GetBytes(aContact.CountryCode);
            aBankDataDO.List.Add(0xC2, vbValue);

            vbValue = this.CardEncoding.GetBytes(aContact.BankCode);
            aBankDataDO.List.Add(0xC3, vbValue);

            // Only the 27-byte long form is written here. The Base64 hash must decode to at least
            // 20 bytes or Buffer.BlockCopy throws, and any bytes beyond 20 are dropped.
            var sHashValue = aContact["BankKeyHash"];
            if (sHashValue != null && sHashValue != "")
            {
                // Schlüsselkennung, Schlüsselversion
                vbValue = new byte[27];
                // A missing key number falls back to the contact's procedure version, for example
                // 5 for a contact set up by OnInitContact.
                InsertInteger(vbValue, 0, 3, aContact.GetInteger("ZKA_BankKeyNumber", aContact.SecurityProcVersion));
                InsertInteger(vbValue, 3, 3, aContact.GetInteger("ZKA_BankKeyVersion", aContact.SecurityProcVersion));
                vbValue[6] = 2; // classification bits
                var vbHashValue = Convert.FromBase64String(sHashValue);
                Buffer.BlockCopy(vbHashValue, 0, vbValue, 7, 20);
                aBankDataDO.List.Add(0xC4, vbValue);
            }

            vbValue = new byte[1];
            // The status is written as a single byte, so only its low 8 bits are kept.
            vbValue[0] = (byte)aContact.GetInteger("ZKA_KeyStatus", 1);
            aBankDataDO.List.Add(0xC5, vbValue);

            CardDataObject aCommDataDO = new CardDataObject((int)0xE2);  // E2 == SK_KM_ANG
            aRootDO.List.Add(aCommDataDO);
            vbValue = new byte[1];
            vbValue[0] = (byte)aContact.CommService; // 1=E-Mail, 2=SMS
            aCommDataDO.List.Add(0xC6, vbValue);
            vbValue = this.CardEncoding.GetBytes(aContact.CommAddress);
            aCommDataDO.List.Add(0xC7, vbValue);

            CardDataObject aUserDataDO = new CardDataObject((int)0xE3);  // E3 == SK_KU_DAT
            aRootDO.List.Add(aUserDataDO);
            vbValue = this.CardEncoding.GetBytes(aContact.UserID);
            aUserDataDO.List.Add(0xC8, vbValue);
            var sCustID = aContact["DefaultCustID"];
            if (sCustID != null && sCustID != "")
            {
                vbValue = this.CardEncoding.GetBytes(sCustID);
                aUserDataDO.List.Add(0xC9, vbValue);
            }
            // Authentifikationsschlüssel-Nummer und -Version, Chiffrierschlüssel-Nummer und -Version
            vbValue = new byte[12];
            // Only the 12-byte form is written, so the signature key's number and version are
            // never stored on the card, and reading back leaves them at their current values.
            InsertInteger(vbValue, 0, 3, aContact.GetInteger("ZKA_AutKeyNumber", aContact.SecurityProcVersion));
            InsertInteger(vbValue, 3, 3, aContact.GetInteger("ZKA_AutKeyVersion", 1));
            InsertInteger(vbValue, 6, 3, aContact.GetInteger("ZKA_CipKeyNumber", aContact.SecurityProcVersion));
            InsertInteger(vbValue, 9, 3, aContact.GetInteger("ZKA_CipKeyVersion", 1));
            aUserDataDO.List.Add(0xCA, vbValue);

            return aRootDO;
        }

        /// <summary>
        /// Reads the modulus (tag 0x81) and exponent (tag 0x82) for nKeyType from the card and
        /// builds a FinSecureKey from the modulus, passing the modulus length as the third
        /// argument. The contact supplies the key number, version, state and owner fields.
        /// </summary>
        private FinSecureKey _ReadPublicKey(FinContact aContact, FinSecureKeyType nKeyType)
        {
            // Schlüsselmaterial lesen
            byte[] vbPublicKeyData = m_aSigApi.ZkaReadPublicKey(nKeyType);
            if (vbPublicKeyData == null)
            {
                return null;
            }
            // Datenobjekt-Liste parsen
            CardDataObjectList aDataObjects = new CardDataObjectList();
            aDataObjects.Parse(vbPublicKeyData);
            // Modul- und Exponent-Bytestrings finden
            CardDataObject aDOModulus = aDataObjects.Find((int)0x81, false);
            CardDataObject aDOExponent = aDataObjects.Find((int)0x82, false);
            byte[] vbModulus = aDOModulus.Value;
            byte[] vbExponent = aDOExponent.Value;
            // An exponent longer than the modulus is reported as a smart-card failure.
            if (vbExponent.Length > vbModulus.Length)
            {
                throw new FinSecurityException(FinSecurityExceptionCode.SmartCardFailure, "Invalid public key data!");
            }

            // Schlüssel erzeugen
            FinSecureKey aPublicKey = new FinSecureKey(vbModulus, null, vbModulus.Length);
            aPublicKey.KeyType = nKeyType;
            // Schlüsselkennung initialisieren
            string sKeyNumField, sKeyVerField;
            switch (nKeyType)
            {
                case FinSecureKeyType.UserAuthenticationKey:
                    sKeyNumField = "ZKA_AutKeyNumber";
                    sKeyVerField = "ZKA_AutKeyVersion";
                    break;
                case FinSecureKeyType.UserCipheringKey:
                    sKeyNumField = "ZKA_CipKeyNumber";
                    sKeyVerField = "ZKA_CipKeyVersion";
                    break;
                case FinSecureKeyType.UserSignatureKey:
                    sKeyNumField = "ZKA_SigKeyNumber";
                    sKeyVerField = "ZKA_SigKeyVersion";
                    break;
                default:
                    // An unknown key type returns null before any contact fields are applied.
                    return null;
            }
            aPublicKey.KeyNumber = aContact.GetInteger(sKeyNumField, aContact.SecurityProcVersion);
            aPublicKey.KeyVersion = aContact.GetInteger(sKeyVerField, 1);
            // v1.0 Zertifikat einlesen
            if (aContact.SecurityProcVersion == 3 || aContact.SecurityProcVersion == 4)
            {
                // Certificates are attached only for procedure versions 3 and 4, and
                // CertificateType 3 is set only when the card returned a certificate.
                aPublicKey.Certificate = m_aSigApi.ZkaReadCertificate(nKeyType);
                if (aPublicKey.Certificate != null)
                {
                    aPublicKey.CertificateType = 3;
                }
            }
            // Only a version-3 signature key uses ISO9796_2; every other combination, the
            // authentication key included, uses PKCS1.
            if (aContact.SecurityProcVersion == 3 && nKeyType == FinSecureKeyType.UserSignatureKey)
            {
                // Private-Key-Betriebsmodus ändern
                aPublicKey.OperationMode = FinOperationMode.ISO9796_2;
            }
            else
            {
                aPublicKey.OperationMode = FinOperationMode.PKCS1;
            }
            int nKeyStatus = aContact.GetInteger("ZKA_KeyStatus", 1);
            // The low bit decides the state: 1 or 3 give New, and 0 or 2 give Revised. With no
            // stored status the default of 1 gives New.
            aPublicKey.KeyState = (nKeyStatus & 1) != 0 ? FinSecureKeyState.New : FinSecureKeyState.Revised;
            aPublicKey.CountryCode = aContact.CountryCode;
            aPublicKey.BankCode = aContact.BankCode;
            aPublicKey.UserID = aContact.UserID;
            if (nKeyType == FinSecureKeyType.UserAuthenticationKey ||
                nKeyType == FinSecureKeyType.UserSignatureKey)
            {
                // Signing keys get their SignatureID from the usage counter when they are read,
                // and OnSignHash refreshes it after each signature.
                _UpdateSignatureID(aPublicKey);
            }
            aPublicKey.CID = m_aSigApi.EFID;
            return aPublicKey;
        }

        /// <summary>
        /// SignatureID is the bitwise complement of the card's usage counter, masked to 16 bits: a
        /// counter of 5 gives ~5 &amp; 0xFFFF = 65530, and a counter of 0 gives 65535.
        /// </summary>
        private void _UpdateSignatureID(FinSecureKey aKey)
        {
            var nSigCtr = m_aSigApi.ZkaReadKeyUsageCounter(aKey.KeyType);
            aKey.SignatureID = ~nSigCtr & 65535;
        }
    }
}
