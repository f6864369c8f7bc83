using System;
using Galvira.SmartCard;

namespace Galvira.FinTS
{
	public class FinSecurityMediaVRN : FinSecurityMediaSmartCard
	{
                //
                // Manufacturer defined constants..
                private const int MAXCONTACTCAPACITY = 5;
                private const int FID_EF_GDO = 0x2F02;
                private const int FID_EF_KEY_LOG = 0xA002;
                private const int FID_EF_SEQ = 0xA601;
                private const int FID_EF_BNK = 0xA603;
                private const int FID_EF_ZERT_SIG = 0xC001;
                private const int FID_EF_ZERT_CHIF = 0xC301;
                private const int FID_IPF = 0xB300;

                //
                // Data offset of BNK record..
                private const int BNK_COUNTRYCODE_OFFSET = 0;
                private const int BNK_COUNTRYCODE_LENGTH = 3;
                private const int BNK_BANKCODE_OFFSET = BNK_COUNTRYCODE_OFFSET + BNK_COUNTRYCODE_LENGTH;
                private const int BNK_BANKCODE_LENGTH = 30;
                private const int BNK_USERID_OFFSET = BNK_BANKCODE_OFFSET + BNK_BANKCODE_LENGTH;
                private const int BNK_USERID_LENGTH = 30;
                private const int BNK_COMMSERVICE_OFFSET = BNK_USERID_OFFSET + BNK_USERID_LENGTH;
                private const int BNK_COMMSERVICE_LENGTH = 1;
                private const int BNK_COMMADDRESS_OFFSET = BNK_COMMSERVICE_OFFSET + BNK_COMMSERVICE_LENGTH;
                private const int BNK_COMMADDRESS_LENGTH = 28;
                private const int BNK_COMMSUFFIX_OFFSET = BNK_COMMADDRESS_OFFSET + BNK_COMMADDRESS_LENGTH;
                private const int BNK_COMMSUFFIX_LENGTH = 2;
                private const int BNK_BANKUSERID_OFFSET = BNK_COMMSUFFIX_OFFSET + BNK_COMMSUFFIX_LENGTH;
                private const int BNK_BANKUSERID_LENGTH = 30;
                private const int BNK_CUSTSYSID_OFFSET = BNK_BANKUSERID_OFFSET + BNK_BANKUSERID_LENGTH;
                private const int BNK_CUSTSYSID_LENGTH = 30;
                private const int BNK_USERSIGKEYSTATUS_OFFSET = BNK_CUSTSYSID_OFFSET + BNK_CUSTSYSID_LENGTH;
                private const int BNK_USERSIGKEYSTATUS_LENGTH = 1;
                private const int BNK_BANKSIGKEYSTATUS_OFFSET = BNK_USERSIGKEYSTATUS_OFFSET + BNK_USERSIGKEYSTATUS_LENGTH;
                private const int BNK_BANKSIGKEYSTATUS_LENGTH = 1;
                private const int BNK_BANKSIGKEYNUM_OFFSET = BNK_BANKSIGKEYSTATUS_OFFSET + BNK_BANKSIGKEYSTATUS_LENGTH;
                private const int BNK_BANKSIGKEYNUM_LENGTH = 3;
                private const int BNK_BANKSIGKEYVER_OFFSET = BNK_BANKSIGKEYNUM_OFFSET + BNK_BANKSIGKEYNUM_LENGTH;
                private const int BNK_BANKSIGKEYVER_LENGTH = 3;
                private const int BNK_USERCIPKEYSTATUS_OFFSET = BNK_BANKSIGKEYVER_OFFSET + BNK_BANKSIGKEYVER_LENGTH;
                private const int BNK_USERCIPKEYSTATUS_LENGTH = 1;
                private const int BNK_BANKCIPKEYSTATUS_OFFSET = BNK_USERCIPKEYSTATUS_OFFSET + BNK_USERCIPKEYSTATUS_LENGTH;
                private const int BNK_BANKCIPKEYSTATUS_LENGTH = 1;
                private const int BNK_BANKCIPKEYNUM_OFFSET = BNK_BANKCIPKEYSTATUS_OFFSET + BNK_BANKCIPKEYSTATUS_LENGTH;
                private const int BNK_BANKCIPKEYNUM_LENGTH = 3;
                private const int BNK_BANKCIPKEYVER_OFFSET = BNK_BANKCIPKEYNUM_OFFSET + BNK_BANKCIPKEYNUM_LENGTH;
                private const int BNK_BANKCIPKEYVER_LENGTH = 3;

                private const int BNK_CUSTID_OFFSET = BNK_BANKCIPKEYVER_OFFSET + BNK_BANKCIPKEYVER_LENGTH;       // FinTS 3.0 extension
                private const int BNK_CUSTID_LENGTH = 30;                                                        // FinTS 3.0 extension

                private const int BNK_MAXLENGTH = BNK_CUSTID_OFFSET + BNK_CUSTID_LENGTH;                         // FinTS 3.0 modification

                //
                private byte[] m_vbUserKeyLog;
                private FinSecureKey m_aUserAuthenticationKey;
                private FinSecureKey m_aUserCipheringKey;

                //
                private byte[][] m_vvbBnkCache;

		public FinSecurityMediaVRN()
		{
                        this.m_vvbBnkCache = new byte[MAXCONTACTCAPACITY][];
		}

		/// <summary>
		/// Maximum contact capacity on security device
		/// </summary>
		protected override int OnGetContactCapacity()
		{
			return MAXCONTACTCAPACITY;
		}

		/// <summary>
		/// Query device capabilities.
		/// </summary>
		/// <returns>Returns a mask of device capabilities.</returns>
		protected override FinSecurityMediaCaps OnGetCapabilities()
		{
			return	FinSecurityMediaCaps.CanStoreContact |
                                FinSecurityMediaCaps.CanStoreBankKeys |
				FinSecurityMediaCaps.CanUpdateUserKeys |
                                FinSecurityMediaCaps.CanVerifyEncrypt;
		}

		/// <summary>
		/// Maximum supported length of passphrase/pin
		/// </summary>
		protected override int OnGetPassphraseMaxLength()
		{
			// Together with the Numeric flag, the PIN is at most 6 digits.
			return 6;
		}
		
		/// <summary>
		/// Query passphrase capabilities.
		/// </summary>
		/// <returns>Returns a mask of device capabilities.</returns>
		protected override FinSecurityMediaPassphraseFlags OnGetPassphraseFlags()
		{
			return FinSecurityMediaPassphraseFlags.Numeric;
		}

		/// <summary>
		/// Called when the smart card was activated.
		/// </summary>
		/// <param name="aCard">Card object.</param>
                /// <returns>The ATR or null if the ATR is undetermined</returns>
		protected override byte[] OnSelectCard(CardExpress aCard)
		{
			CardCommandAPDU aCommandAPDU
				= null;

			CardResponseAPDU aResponseAPDU
				= null;

			byte[] vbATR
				= null;

			byte[] vbKeyLog
				= null;

			// The card data and the user key log are read before the banking application is
			// selected. m_vbUserKeyLog is set only after all three steps succeed, so a failed
			// selection leaves it unchanged.
			aCommandAPDU = new CardCommandAPDU (0x00, 0xB0, 0x90, 0x00, 0x00);
			aResponseAPDU = aCard.SendCommand (aCommandAPDU);
			if (aResponseAPDU.IsError)
				return null;
				
			vbATR = aResponseAPDU.GetData();

			// The key log holds the three-byte user key numbers and versions read in
			// OnVerifyPinOK. The ciphering key uses offsets 2 and 5, and the authentication key
			// uses offsets 10 and 13.
			aCommandAPDU = new CardCommandAPDU (0x00, 0xB0, 0x91, 0x01, 0x10);
			aResponseAPDU = aCard.SendCommand (aCommandAPDU);
			if (aResponseAPDU.IsError)
				return null;
				
			vbKeyLog = aResponseAPDU.GetData();

                        // select application D27600006748420100
			aResponseAPDU = aCard.SelectApplication (CardHex.ToByteArray ("D27600006748420100"));
			if (aResponseAPDU.IsError)
				return null;

                        m_vbUserKeyLog = vbKeyLog;

			return vbATR;
		}

		/// <summary>
		/// Called when the smart card is being idle.
		/// </summary>
		protected override void OnReleaseCard()
		{
                        m_vbUserKeyLog = null;
                        m_aUserAuthenticationKey = null;
                        m_aUserCipheringKey = null;

                        // Clearing the cache forces the next access to read the records again from
                        // whichever card is inserted next.
                        Array.Clear (this.m_vvbBnkCache, 0, this.m_vvbBnkCache.Length);
		}

		/// <summary>
		/// Called when a pin is verified by card-reader (internal PINpad) instead of security media.
		/// </summary>
		/// <param name="sPin">Pin code.</param>
		/// <returns>Returns the result of the pin verification on the media</returns>
		protected override FinAuthenticateResult OnVerifyPin(string sPin)
		{
			return VerifyPin (_GetPinControl(), sPin);
		}

                /// <summary>
		/// Called after the passphrase had been successfully verified on the medium.
		/// </summary>
                protected override void OnVerifyPinOK()
		{
			CardCommandAPDU aCommand = null;
			CardResponseAPDU aResponse = null;

                        // Key id 1 is the user authentication key and key id 6 the ciphering key.
                        // These are the same ids that OnSignHash and OnDecrypt pass to _SelectKID.
                        byte[] arg1 = new byte[]{1};
                        aCommand = new CardCommandAPDU (0x80, 0xF0, 0x9C, 0x00, arg1, 0x00);
                        aResponse = SendCommand (aCommand);

                        // This runs only after a successful PIN check. _ReadPublicUserKey clones
                        // these two keys, so it depends on this step having run for the current
                        // card.
                        m_aUserAuthenticationKey = _CreateKey (aResponse.GetData());
                        m_aUserAuthenticationKey.KeyType = FinSecureKeyType.UserAuthenticationKey;
                        m_aUserAuthenticationKey.KeyVersion = ExtractInteger (m_vbUserKeyLog, 13, 3);
                        m_aUserAuthenticationKey.KeyNumber = ExtractInteger (m_vbUserKeyLog, 10, 3);
                        m_aUserAuthenticationKey.OperationMode = FinOperationMode.ISO9796_1;

                        // The same command object is sent again after its data byte changes to 6.
                        arg1[0] = 6;
                        aResponse = SendCommand (aCommand);

                        m_aUserCipheringKey = _CreateKey (aResponse.GetData());
                        m_aUserCipheringKey.KeyType = FinSecureKeyType.UserCipheringKey;
                        m_aUserCipheringKey.KeyVersion = ExtractInteger (m_vbUserKeyLog, 5, 3);
                        m_aUserCipheringKey.KeyNumber = ExtractInteger (m_vbUserKeyLog, 2, 3);
                        m_aUserCipheringKey.OperationMode = FinOperationMode.ZeroPad;

                        // A missing certificate leaves the key without one instead of failing PIN
                        // completion.
                        byte[] vbCert = _ReadCert (FID_EF_ZERT_SIG);
                        if (vbCert != null) {
                                m_aUserAuthenticationKey.Certificate = vbCert;
                                m_aUserAuthenticationKey.CertificateType = 3;     // 3 = ISO/R 7742-S
                        }

                        vbCert = _ReadCert (FID_EF_ZERT_CHIF);
                        if (vbCert != null) {
                                m_aUserCipheringKey.Certificate = vbCert;
                                m_aUserCipheringKey.CertificateType = 3;     // 3 = ISO/R 7742-S
                        }
		}

                /// <summary>
		/// Called when the sessions list and passphrase both had been verified. The implementation should
                /// read the contact information from the smart card for the provided contact index.
		/// </summary>
                /// <param name="aContact">Output, the contact.</param>
                /// <param name="nContactIndex">Contact index, index of contact to read from.</param>
		protected override void OnReadContact (FinContact aContact, int nContactIndex)
		{
                        // Contact index n maps to BNK record n+1. The cache has MAXCONTACTCAPACITY
                        // slots, so only indexes 0 to 4 are usable.
                        byte[] vbBnk = _ReadBnk ((byte)(nContactIndex+1));
			if (vbBnk == null)
				return;

                        //
                        // Skip empty records ..
                        if (this.IsBlank (vbBnk))
                                return;

                        string sCountyCode = ExtractField (vbBnk, BNK_COUNTRYCODE_OFFSET, BNK_COUNTRYCODE_LENGTH);
                        string sBankCode = ExtractField (vbBnk, BNK_BANKCODE_OFFSET, BNK_BANKCODE_LENGTH);
                        string sKundenID = ExtractField (vbBnk, BNK_USERID_OFFSET, BNK_USERID_LENGTH);

			// Each setter is guarded separately, so a value the contact rejects does not stop the
			// remaining fields from being read.
			if (sCountyCode != null) {
                                try {
                                        aContact.CountryCode = sCountyCode;
                                }
                                catch {}
                        }

			if (sBankCode != null) {
                                try {
                                        aContact.BankCode = sBankCode;
                                }
                                catch {}
                        }

			if (sKundenID != null) {
                                try {
                                        aContact.UserID = sKundenID;
                                }
                                catch {}
                        }

                        string sCommAddress = ExtractField (vbBnk, BNK_COMMADDRESS_OFFSET, BNK_COMMADDRESS_LENGTH);

                        if (sCommAddress != null) {
                                try {
                                        aContact.SetCommService (FinCommService.TcpIp, sCommAddress, null);
                                }
                                catch {}
                        }

                        // ab FinTS 3.0
                        if (vbBnk.Length >= BNK_CUSTSYSID_OFFSET) {
                                string sBankUserID = ExtractField (vbBnk, BNK_BANKUSERID_OFFSET, BNK_BANKUSERID_LENGTH);
                                aContact["BankUserID"] = sBankUserID;
                        }

                        // ab FinTS 3.0 (extension)
                        if (vbBnk.Length >= BNK_MAXLENGTH) {
                                string sCustID = ExtractField (vbBnk, BNK_CUSTID_OFFSET, 30);
                                aContact["DefaultCustID"] = sCustID;
                        }
		}

		/// <summary>
		/// Called when the session list and passphrase both had been verified. The implementation
                /// should write the contact information provided into the smart card for the provided
                /// contact index.
		/// </summary>
		/// <param name="aContact">Contact information to write to smart card.</param>
                /// <param name="nContactIndex">Contact index, index of contact to write to.</param>
		protected override void OnWriteContact (FinContact aContact, int nContactIndex)
		{
                        // The existing record is read first so that bytes this method does not set
                        // survive the write. These include key statuses, key numbers and the
                        // customer system id.
                        byte[] vbBnk = _ReadBnk ((byte)(nContactIndex+1));
			if (vbBnk == null)
				return;

                        InsertField (vbBnk, BNK_COUNTRYCODE_OFFSET, BNK_COUNTRYCODE_LENGTH, aContact.CountryCode);
                        InsertField (vbBnk, BNK_BANKCODE_OFFSET, BNK_BANKCODE_LENGTH, aContact.BankCode);
                        InsertField (vbBnk, BNK_USERID_OFFSET, BNK_USERID_LENGTH, aContact.UserID);

                        // The communication service is stored as one ASCII digit, so enum value 3
                        // becomes '3'.
                        vbBnk[BNK_COMMSERVICE_OFFSET] = (byte)((int)'0' + (int)aContact.CommService);
                        InsertField (vbBnk, BNK_COMMADDRESS_OFFSET, BNK_COMMADDRESS_LENGTH, aContact.CommAddress);
                        InsertField (vbBnk, BNK_COMMSUFFIX_OFFSET, BNK_COMMSUFFIX_LENGTH, aContact.CommAddressSuffix);

                        string sBankUserID = aContact["BankUserID"];
                        if (sBankUserID != null && vbBnk.Length >= BNK_CUSTSYSID_OFFSET)
                                InsertField (vbBnk, BNK_BANKUSERID_OFFSET, BNK_BANKUSERID_LENGTH, sBankUserID);

                        // ab FinTS 3.0 (extension)
                        string sCustID = aContact["DefaultCustID"];
                        if (sCustID != null && vbBnk.Length >= BNK_MAXLENGTH)
                                InsertField (vbBnk, BNK_CUSTID_OFFSET, BNK_CUSTID_LENGTH, sCustID);

                        this._WriteBnk ((byte)(nContactIndex+1), vbBnk);
		}

                /// <summary>
		/// Called when the session list and passphrase both had been verified. The implementation
                /// should delete the contact at the specified index from the smart card.
		/// </summary>
                /// <param name="nContactIndex">Contact index, index of contact to delete from.</param>
		protected override void OnEraseContact (int nContactIndex)
		{
                        byte[] vbBnk = _ReadBnk ((byte)(nContactIndex+1));
			if (vbBnk == null)
				return;

                        // The whole record is filled with 0xFF. Afterwards, bank key statuses read
                        // as absent and user key statuses read as New.
                        for (int i=0; i<vbBnk.Length; i++)
                                vbBnk[i] = (byte)0xFF;

                        this._WriteBnk ((byte)(nContactIndex+1), vbBnk);
		}

		/// <summary>
		/// Read publc key for specified user and key-type from security media
		/// </summary>
		/// <param name="aContact">Input, the contact</param>
		/// <param name="nKeyType">Input, keytype</param>
		/// <param name="nKeyVersion">Input, key version</param>
		/// <param name="nKeyNumber">Input, key number</param>
		/// <returns>Returns instance of key. You can either create a new key, modify the passed
		/// one or simply use the same instance passed as parameter. Return null when key does not
		/// exist</returns>
		protected override FinSecureKey OnReadKey (FinContact aContact, FinSecureKeyType nKeyType, int nKeyNumber, int nKeyVersion)
		{
                        // Temporary keys and unknown types are not stored on this card and are
                        // rejected.
                        switch (nKeyType) {
                        case FinSecureKeyType.UserCipheringKey:
                        case FinSecureKeyType.UserAuthenticationKey:
                        case FinSecureKeyType.UserSignatureKey:
                                return _ReadPublicUserKey (aContact, nKeyType);
                        case FinSecureKeyType.BankCipheringKey:
                        case FinSecureKeyType.BankAuthenticationKey:
                                return _ReadPublicBankKey (aContact, nKeyType);
                        case FinSecureKeyType.TempCipheringKey:
                        case FinSecureKeyType.TempAuthenticationKey:
                        default:
                                throw new InvalidOperationException(); // internal error
                        }
		}

		/// <summary>
		/// Write public key to security media
		/// </summary>
		/// <param name="aContact">Input, the contact</param>
		/// <param name="aKey">Input, the selected key.</param>
		protected override void OnWriteKey (FinContact aContact, FinSecureKey aKey)
		{
                        _WritePublicBankKey (aContact, aKey);
		}

                /// <summary>
		/// Erase the public key on the security media
		/// </summary>
		/// <param name="aContact">Input, the contact</param>
		/// <param name="aKey">Input, the selected key.</param>
		protected override void OnEraseKey (FinContact aContact, FinSecureKey aKey)
		{
                        // Erasing only sets the status byte to 0x08 and leaves the IPF key data in
                        // place. For bank keys, 0x08 reads back as no key.
                        _SetKeyStatus (aKey.KeyID, aKey.KeyType, 0x08);
		}

		/// <summary>
		/// Write updated key information to media
		/// </summary>
		/// <param name="aContact">Input, the contact</param>
		/// <param name="aKey">Input, key</param>
		protected override void OnUpdateKeyState (FinContact aContact, FinSecureKey aKey)
		{
                        byte nKeyStatus = 0;

                        // The status codes here must match the decoding in _ReadPublicUserKey and
                        // _ReadPublicBankKey. Bank keys use Passive=0x00 and Active=0x10. User
                        // keys use New=0x06, Passive=0x08 and Active=0x10.
                        if (aKey.KeyType == FinSecureKeyType.BankAuthenticationKey || aKey.KeyType == FinSecureKeyType.BankCipheringKey)
                                switch (aKey.KeyState) {
                                case FinSecureKeyState.Passive:         nKeyStatus = 0x00; break;
                                case FinSecureKeyState.Active:          nKeyStatus = 0x10; break;
                                default:                                throw new InvalidProgramException();
                                }
                        else if (aKey.KeyType == FinSecureKeyType.UserAuthenticationKey || aKey.KeyType == FinSecureKeyType.UserCipheringKey || aKey.KeyType == FinSecureKeyType.UserSignatureKey)
                                switch (aKey.KeyState) {
                                case FinSecureKeyState.New:             nKeyStatus = 0x06; break;
                                case FinSecureKeyState.Passive:         nKeyStatus = 0x08; break;
                                case FinSecureKeyState.Active:          nKeyStatus = 0x10; break;
                                default:                                throw new InvalidProgramException();
                                }
                        else
                                throw new NotSupportedException();

                        _SetKeyStatus (aKey.KeyID, aKey.KeyType, nKeyStatus);
		}

                /// <summary>
		/// Sign the contact specific hash with the key provided and return the signature.
		/// </summary>
		/// <param name="vbHash">Hash of serialized message, which should be signed with the key.</param>
		/// <param name="aContact">User which wants to sign this message.</param>
		/// <param name="aKey">Users signature key.</param>
		/// <returns>Returns byte[] with hash signed by key.</returns>
		protected override byte[] OnSignHash (FinContact aContact, FinSecureKey aKey, byte[] vbHash)
		{
                        // 00 22 41 B6(mode)
                        _SelectKID (0x01, 0xB6);

                        // 00 2A 90 81(cmd)+hash
                        CardCommandAPDU aCommand = new CardCommandAPDU (0x00, 0x2A, 0x90, 0x81, vbHash);
                        SendCommand (aCommand);

                        // 00 2A 9E 9A
                        aCommand = new CardCommandAPDU (0x00, 0x2A, 0x9E, 0x9A, 0x00);
                        CardResponseAPDU aResponse = SendCommand (aCommand);

                        // The counter is raised and written to the card only after the signature
                        // response has been received. The next _ReadPublicUserKey call then
                        // reports the new value. Only the low 32 bits of SignatureID reach the
                        // card.
                        aKey.SignatureID++;
                        this._WriteSeq ((int)aKey.SignatureID);

                        return aResponse.GetData();
		}


		/// <summary>
		/// Decrypt a user specific message using a-priorily exchanged key.
		/// </summary>
		/// <param name="vbCrypt">Input, encrypted data.</param>
		/// <param name="aContact">Input, the communication partner for this session.</param>
		/// <param name="aKey">Input, the key used to decrypt the data.</param>
		/// <returns>Returns decrypted data.</returns>
		protected override byte[] OnDecrypt (FinContact aContact, FinSecureKey aKey, byte[] vbCrypt)
		{
                        // 00 22 41 B8(mode)
                        _SelectKID (0x06, 0xB8);

                        // 00 2A 80 86
                        CardCommandAPDU aCommand = new CardCommandAPDU (0x00, 0x2A, 0x80, (byte)0x86, 0x00);
                        // A single 00 byte is placed in front of the ciphertext in the command
                        // data.
                        byte[] arg1 = new byte[]{0x00};
                        aCommand.AppendData (arg1);
                        aCommand.AppendData (vbCrypt);
                        CardResponseAPDU aResponse = SendCommand (aCommand);

			return aResponse.GetData();
		}

                /// <summary>
                /// Create a pin control
                /// </summary>
                private CardPinControl _GetPinControl ()
                {
			CardCommandAPDU aCommand
				= null;

			CardPinControl aPinControl
				= null;

			// The verify command carries an 8-byte PIN block template. It starts with 0x20 and is
			// filled with 0xFF, and CardPinControl fills it using the Fpin2 encoding.
			aCommand = new CardCommandAPDU (0x00, 0x20, 0x00, 0x10, new byte[] {0x20, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF});

			// Pin 5.2 Korrektur, p.11
			aPinControl		= new CardPinControl (aCommand, CardPinEncoding.Fpin2, 0);

			return aPinControl;
                }

                /// <summary>
                /// Private context - Read BNK record with caching
                /// </summary>
                private byte[] _ReadBnk (byte nRecNo)
                {
                        // The cache slot is filled on first read, and later reads return the same
                        // array. Callers edit that array in place and then pass it to _WriteBnk.
                        byte[] vbBnk = this.m_vvbBnkCache[nRecNo-1];
                        if (vbBnk == null) {
                                this.SelectFile (FID_EF_BNK);
                                vbBnk = this.ReadRecord (nRecNo, 0);
                                this.m_vvbBnkCache[nRecNo-1] = vbBnk;
                        }

                        return vbBnk;
                }

                /// <summary>
                /// Private context - Write BNK record with caching
                /// </summary>
                private void _WriteBnk (byte nRecNo, byte[] vbBnk)
                {
                        // The cache is updated before the card write, so a failed write still
                        // leaves the cached record changed.
                        this.m_vvbBnkCache[nRecNo-1] = vbBnk;

                        this.SelectFile (FID_EF_BNK);
                        this.UpdateRecord (nRecNo, vbBnk);
                }


                /// <summary>
		/// Read public key for specified user-key
		/// </summary>
		/// <param name="aContact">Input, the selected contact</param>
                /// <param name="nKeyType">Input, the selected key type</param>
		/// <returns>Returns instance of key. Return null when key does not exist</returns>
                private FinSecureKey _ReadPublicUserKey (FinContact aContact, FinSecureKeyType nKeyType)
		{
                        FinSecureKey aKey;

                        long nSignatureID = -1;

                        switch (nKeyType) {
                        case FinSecureKeyType.UserCipheringKey:
                                // The stored keys are cloned, so the per-contact fields set below
                                // do not change the keys kept for later calls.
                                aKey = m_aUserCipheringKey.Clone();
                                break;
                        case FinSecureKeyType.UserAuthenticationKey:
                        case FinSecureKeyType.UserSignatureKey:
                                aKey = m_aUserAuthenticationKey.Clone();
                                // Only the authentication or signature key carries the signature
                                // counter. The ciphering key keeps -1.
                                nSignatureID = _ReadSeq();
                                break;
                        default:
                                return null;
                        }

			aKey.CountryCode = aContact.CountryCode;
			aKey.BankCode = aContact.BankCode;
			aKey.UserID = aContact.UserID;
			// KeyID holds the contact index. _SetKeyStatus uses it to find the BNK record.
			aKey.KeyID = GetContactIndex (aContact);
			aKey.SignatureID = nSignatureID;

                        int nContactIndex = GetContactIndex (aContact);
                        byte[] vbBnk = _ReadBnk ((byte)(nContactIndex+1));
			byte nKeyStatus = 0x00;

                        switch (nKeyType) {
                        case FinSecureKeyType.UserCipheringKey:
	                        nKeyStatus = vbBnk[BNK_USERCIPKEYSTATUS_OFFSET];
                                break;
                        case FinSecureKeyType.UserAuthenticationKey:
                        case FinSecureKeyType.UserSignatureKey:
	                        nKeyStatus = vbBnk[BNK_USERSIGKEYSTATUS_OFFSET];
                                break;
                        }

			// decode key status
			switch (nKeyStatus) {
			// Both 0x06 and an erased 0xFF byte read as New, 0x10 reads as Active, and every other
			// value reads as Passive.
			case 0x06:
			case 0xFF:
				aKey.KeyState = FinSecureKeyState.New;
				break;
			case 0x10:
				aKey.KeyState = FinSecureKeyState.Active;
				break;
			default:
				aKey.KeyState = FinSecureKeyState.Passive;
				break;
			}

			return aKey;
                }

		/// <summary>
		/// Read public key for specified bank key
		/// </summary>
		/// <param name="aContact">Input, the selected contact</param>
                /// <param name="nKeyType">Input, the selected key type</param>
		/// <returns>Returns instance of key. Return null when key does not exist</returns>
                private FinSecureKey _ReadPublicBankKey (FinContact aContact, FinSecureKeyType nKeyType)
                {
			int nKeyIndex = GetContactIndex (aContact);

                        byte[] vbBnk = _ReadBnk ((byte)(nKeyIndex+1));

			// determine key status
			int nKeyNo, nKeyVersion;
			byte nKeyStatus;
			FinOperationMode nOperationMode;
			switch (nKeyType) {
			case FinSecureKeyType.BankAuthenticationKey:
				nKeyStatus = vbBnk [BNK_BANKSIGKEYSTATUS_OFFSET];
				nKeyNo = ExtractInteger (vbBnk, BNK_BANKSIGKEYNUM_OFFSET, 3);
				nKeyVersion = ExtractInteger (vbBnk, BNK_BANKSIGKEYVER_OFFSET, 3);
				nOperationMode = FinOperationMode.ISO9796_1;
				break;
			case FinSecureKeyType.BankCipheringKey:
				nKeyStatus = vbBnk[BNK_BANKCIPKEYSTATUS_OFFSET];
				nKeyNo = ExtractInteger (vbBnk, BNK_BANKCIPKEYNUM_OFFSET, 3);
				nKeyVersion = ExtractInteger (vbBnk, BNK_BANKCIPKEYVER_OFFSET, 3);
				nOperationMode = FinOperationMode.ZeroPad;
				break;
			default:
				throw new InvalidProgramException();
			}

			FinSecureKeyState nKeyState;
			switch (nKeyStatus) {
			case 0x10:
				nKeyState = FinSecureKeyState.Active;
				break;
			// Both 0x08 (erased through OnEraseKey) and 0xFF (blank record) mean the key is
			// absent, and null is returned without reading the IPF file.
			case 0x08:
			case 0xFF:
				nKeyState = FinSecureKeyState.Null;
				break;
			default:
				// in VerifyFinTS30, a key status of 0x00 is used for the new key announcements.
				// This is not a scenario defined by FinTS 3.0, in fact only Active keys are allowed.
				// The offline test suite uses 0x00 during key announcements to indicate
				// that the key has not been activated yet.
				nKeyState = FinSecureKeyState.Passive;
				break;
			}

			if (nKeyState == FinSecureKeyState.Null)
				return null;

			// IPF-Index
			int nIPFOffset = this._FindOffsetInIPF (nKeyIndex, nKeyType);

			// Key off KPF
			byte[] vbResponse = _ReadKeyIPF (nIPFOffset);

			// Create new key
			FinSecureKey aKey = _CreateKey (vbResponse);
			aKey.KeyType = nKeyType;
			aKey.KeyID = nKeyIndex;
			aKey.KeyState = nKeyState;
			aKey.KeyVersion = nKeyVersion;
			aKey.KeyNumber = nKeyNo;
			aKey.OperationMode = nOperationMode;

			aKey.CountryCode = aContact.CountryCode;
			aKey.BankCode = aContact.BankCode;
			// A bank key carries the BankUserID instead of the contact's UserID.
			aKey.UserID = this._GetBankUserID (aContact);

			return aKey;
                }

                /// <summary>
                /// Read BankUserID, which is part of the key
                /// </summary>
                private string _GetBankUserID (FinContact aContact)
                {
                        string s = aContact["BankUserID"];

                        // A value already on the contact takes priority. Otherwise it is read from
                        // the record and stored on the contact. Records shorter than 124 bytes
                        // give null.
                        if (s == null) {
                                int nKeyIndex = GetContactIndex (aContact);
                                byte[] vbBnk = _ReadBnk ((byte)(nKeyIndex+1));
                                if (vbBnk.Length >= BNK_CUSTSYSID_OFFSET) {
                                        s = ExtractField (vbBnk, BNK_BANKUSERID_OFFSET, BNK_BANKUSERID_LENGTH);
                                        aContact["BankUserID"] = s;
                                }
                        }

                        return s;
                }

                /// <summary>
		/// Write public key to security media
		/// </summary>
		/// <param name="aContact">Input, the selected contact</param>
                /// <param name="aKey">Input, the selected key.</param>
                private void _WritePublicBankKey (FinContact aContact, FinSecureKey aKey)
                {
			int nKeyIndex = GetContactIndex (aContact);

			aKey.KeyID = nKeyIndex;

			byte[] vbPubMod = aKey.GetPublicModulus();
			int nPubModLen = vbPubMod.Length;
			// The IPF slot holds at most 128 modulus bytes, so a longer modulus is refused before
			// anything on the card changes.
			if (nPubModLen > 128)
				throw new InvalidOperationException();

			int nIPFOffset = this._FindOffsetInIPF (nKeyIndex, aKey.KeyType);

			// read IPF record
                        byte[] vbKeyData = this._ReadKeyIPF (nIPFOffset);
			
			// update IPF record
			vbKeyData[5] = 1;										// key version
			vbKeyData[14] = (byte)nPubModLen;						// key length
			// Byte 18 records the unused room left in the 128-byte modulus area. For example, a
			// 96-byte modulus gives 32, and the four trailing bytes then land at 116 to 119.
			vbKeyData[18] = (byte)(128 - nPubModLen);				// space

			int i = 20;
			System.Buffer.BlockCopy (vbPubMod, 0, vbKeyData, i, nPubModLen);
			i += nPubModLen;

			// Four fixed bytes, 00 01 00 01, follow the modulus directly.
			vbKeyData[i++] = 0;
			vbKeyData[i++] = 1;
			vbKeyData[i++] = 0;
			vbKeyData[i++] = 1;

			// write back updated IPF record
                        _UpdateKeyIPF (nIPFOffset, vbKeyData);

			// update Bankuser ID, which is saved in IPF as well as
                        // modify key fields.
                        string sBankUserID = aKey.UserID;
                        // The BankUserID is stored on the contact as well as in the BNK record, so
                        // later _GetBankUserID calls see it without reading the card.
                        aContact["BankUserID"] = sBankUserID;
                        byte nRecNo = (byte)(nKeyIndex+1);
                        byte[] vbBnk = _ReadBnk (nRecNo);

                        if (vbBnk.Length >= BNK_CUSTSYSID_OFFSET)
                                this.InsertField (vbBnk, BNK_BANKUSERID_OFFSET, BNK_BANKUSERID_LENGTH, sBankUserID);

                        // Bank keys are written only as Active (0x10) or 0x00, and
                        // _ReadPublicBankKey reads 0x00 back as Passive.
                        byte nKeyStatus = (aKey.KeyState == FinSecureKeyState.Active) ? (byte)0x10 : (byte)0x00;

			switch (aKey.KeyType) {
			case FinSecureKeyType.BankAuthenticationKey:
				vbBnk[BNK_BANKSIGKEYSTATUS_OFFSET] = nKeyStatus;
                                this.InsertInteger (vbBnk, BNK_BANKSIGKEYNUM_OFFSET, BNK_BANKSIGKEYNUM_LENGTH, aKey.KeyNumber);
				this.InsertInteger (vbBnk, BNK_BANKSIGKEYVER_OFFSET, BNK_BANKSIGKEYVER_LENGTH, aKey.KeyVersion);
				break;
			case FinSecureKeyType.BankCipheringKey:
				vbBnk[BNK_BANKCIPKEYSTATUS_OFFSET] = nKeyStatus;
                                this.InsertInteger (vbBnk, BNK_BANKCIPKEYNUM_OFFSET, BNK_BANKCIPKEYNUM_LENGTH, aKey.KeyNumber);
				this.InsertInteger (vbBnk, BNK_BANKCIPKEYVER_OFFSET, BNK_BANKCIPKEYVER_LENGTH, aKey.KeyVersion);
				break;
			default:
				throw new InvalidProgramException();
			}

                        // The IPF key data is written before the BNK record. If the second write
                        // fails, the new key is on the card while the record still holds the old
                        // status, number and version.
                        this._WriteBnk (nRecNo, vbBnk);
		}

		/// <summary>
		/// Private context - Find index in IPF from contact/keynumber
		/// </summary>
                /// <param name="nContactIndex">Input, the contact index</param>
                /// <param name="nKeyType">Input, the key type</param>
		private int _FindOffsetInIPF (int nContactIndex, FinSecureKeyType nKeyType)
		{
			switch (nKeyType) {
			case FinSecureKeyType.BankCipheringKey:
				// Each contact owns a 308-byte stretch of the IPF file. The ciphering key starts
				// at BNK_BANKSIGKEYSTATUS_OFFSET (155) into it, and the authentication key starts
				// at 1. For contact index 1, that gives 463 for ciphering and 309 for
				// authentication.
				return BNK_BANKSIGKEYSTATUS_OFFSET + 308 * nContactIndex;
			case FinSecureKeyType.BankAuthenticationKey:
				return 1 + 308 * nContactIndex;
			default:
				throw new InvalidProgramException();

			}
		}

		/// <summary>
		/// Read key data from file
		/// </summary>
		/// <param name="nOffset">Offset to key data in file.</param>
		/// <returns>Returns key data.</returns>
                private byte[] _ReadKeyIPF (int nOffset)
		{
			this.SelectFile (FID_IPF);

			// The read length reuses BNK_USERSIGKEYSTATUS_OFFSET, which is 154 bytes. That holds
			// the 20-byte header, a modulus of up to 128 bytes and the 4 trailing bytes written by
			// _WritePublicBankKey, 152 bytes in all.
			return this.ReadBinary (nOffset, BNK_USERSIGKEYSTATUS_OFFSET);
		}

		/// <summary>
		/// Write new key data to file
		/// </summary>
		/// <param name="nOffset">Offset to key data in file.</param>
		/// <param name="vbKeyData">Key data.</param>
                private void _UpdateKeyIPF (int nOffset, byte[] vbKeyData)
		{
			this.SelectFile (FID_IPF);

			this.UpdateBinary (nOffset, vbKeyData);
		}

		/// <summary>
		/// Create new key from key info as it is written in IPF record
		/// </summary>
		/// <param name="vbKeyInIPF">Input, constructed key information as stored in IPF record.</param>
		/// <returns>Returns instance of key.</returns>
                private FinSecureKey _CreateKey (byte[] vbKeyInIPF)
		{
			// Byte 14 holds the modulus length, and the modulus starts at byte 20.
			// _WritePublicBankKey writes the same layout.
			byte nKeyLen = vbKeyInIPF[14];

			byte[] vbModulus = new byte[nKeyLen];

			Array.Copy (vbKeyInIPF, 20, vbModulus, 0, nKeyLen);

                        // When bit 0x08 of byte 6 is set, the modulus is stored with its bytes in
                        // reverse order and is turned around here.
                        if ((vbKeyInIPF[6] & 0x08) != 0)
                                Array.Reverse (vbModulus, 0, vbModulus.Length);
                                
                        // A modulus longer than 96 bytes gets size 128, and anything up to 96 gets
                        // size 96.
                        int nModelSize = (nKeyLen > 96) ? 128 : 96;

			FinSecureKey aKey = new FinSecureKey (vbModulus, null, nModelSize);

			return aKey;
		}

                /// <summary>
                /// Reads the four-byte signature counter from record 1 of the sequence file, most
                /// significant byte first. For example, bytes 00 00 01 2C give 300.
                /// </summary>
                private int _ReadSeq ()
                {
                        this.SelectFile (FID_EF_SEQ);
                        byte[] vbSeq = this.ReadRecord (1, 4);
                        int nSeq = ((vbSeq[0] << 24) + (vbSeq[1] << 16) + (vbSeq[2] << 8) + vbSeq[3]);

                        return nSeq;
                }

                /// <summary>
                /// Writes the counter back as four bytes, most significant byte first, in the same
                /// layout _ReadSeq decodes. For example, 300 becomes 00 00 01 2C.
                /// </summary>
                private void _WriteSeq (int nSeq)
                {
                        byte[] vbSeq = new byte[4];
                        vbSeq[0] = (byte)((nSeq>>24) & 0xFF);
                        vbSeq[1] = (byte)((nSeq>>16) & 0xFF);
                        vbSeq[2] = (byte)((nSeq>>8) & 0xFF);
                        vbSeq[3] = (byte)(nSeq & 0xFF);

                        this.SelectFile (FID_EF_SEQ);
                        this.UpdateRecord (1, vbSeq);
                }

                private void _SelectKID (byte nKID, byte nP2)
                {
                        // 00 22 41 B6(mode)
                        byte[] vbData = new byte[]{0x84, 0x01, 0x00, 0x83, 0x01, 0x00};
                        // The key id goes into both data objects, tag 84 and tag 83, of the
                        // security environment command.
                        vbData[2] = nKID;
                        vbData[5] = nKID;

                        CardCommandAPDU aCommand = new CardCommandAPDU (0x00, 0x22, 0x41, nP2, vbData);
                        this.SendCommand (aCommand);
                }

                private byte[] _ReadCert (int nFID)
                {
                        this.SelectFile (nFID);

                        byte[] vbRes = this.ReadBinary (0, 4);
                        // A certificate must start with 30 82, a DER sequence with a two-byte
                        // length. Anything else is treated as no certificate and yields null.
                        if (vbRes[0] != 0x30 || vbRes[1] != 0x82)
                                return null;

                        int nOffset = 4;
                        // The returned buffer is the content length plus the 4 header bytes. The
                        // content is read in pieces of at most 255 bytes. For example, a length of
                        // 600 is read as 255, 255 and 90 bytes.
                        int nTotalLen = (vbRes[2]<<8) + vbRes[3];

                        byte[] vbCert = new byte[nTotalLen+4];
                        Buffer.BlockCopy (vbRes, 0, vbCert, 0, 4);

                        while (nTotalLen > 0) {
                                // chunks of 255 byte..
                                int nChunkLen = Math.Min (255, nTotalLen);
                                byte[] vbData = this.ReadBinary (nOffset, nChunkLen);
                                Buffer.BlockCopy (vbData, 0, vbCert, nOffset, nChunkLen);
                                nOffset += nChunkLen;
                                nTotalLen -= nChunkLen;
                        }

                        return vbCert;
                }

                private void _SetKeyStatus (int nContactIndex, FinSecureKeyType nKeyType, byte nKeyStatus)
                {
			// An unlisted key type still rewrites the record unchanged.
			byte nRecNo = (byte)(nContactIndex+1);
                        byte[] vbBnk = this._ReadBnk (nRecNo);

			switch (nKeyType) {
			case FinSecureKeyType.BankCipheringKey:
				vbBnk[BNK_BANKCIPKEYSTATUS_OFFSET] = nKeyStatus;
                                break;
			case FinSecureKeyType.BankAuthenticationKey:
				vbBnk[BNK_BANKSIGKEYSTATUS_OFFSET] = nKeyStatus;
				break;
			case FinSecureKeyType.UserCipheringKey:
                                vbBnk[BNK_USERCIPKEYSTATUS_OFFSET] = nKeyStatus;
				break;
			case FinSecureKeyType.UserAuthenticationKey:
			case FinSecureKeyType.UserSignatureKey:
                                vbBnk[BNK_USERSIGKEYSTATUS_OFFSET] = nKeyStatus;
				break;
			}

                        this._WriteBnk (nRecNo, vbBnk);
                }

	}
}
