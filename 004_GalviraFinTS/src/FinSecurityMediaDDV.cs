/*
 * Drives a DDV banking smart card through card commands so that it can serve as a FinTS security
 * medium. OnSelectCard finds the card's application, tries the newer type first, and stores the
 * card ID and the type. The type then decides which commands the key, cipher and MAC helpers send.
 * After a good PIN, OnVerifyPinOK loads the signature counter and the two key versions into
 * fields. OnReadKey copies those fields into each key it builds. Contacts live in 1-based card
 * records at fixed byte offsets: reading unpacks them, writing overwrites them in place, and
 * erasing zeroes the whole record.
 */
using System;

using Galvira.SmartCard;

namespace Galvira.FinTS
{
    /// <summary>
    /// Represents a DDV smart card.
    /// </summary>
    /// <remarks>
    ///	<para>This class implements the IFinSecurityMedia interface for a DDV smart card.</para>
    /// </remarks>
    public class FinSecurityMediaDDV: FinSecurityMediaSmartCard
    {
        /// <summary>
        /// Application ID selected for type-0 cards. It is tried only after the type-1 ID fails.
        /// </summary>
        private static readonly byte[] g_vbAidType0;
        /// <summary>
        /// Application ID selected first. When it succeeds, m_nDdvType is 1.
        /// </summary>
        private static readonly byte[] g_vbAidType1;

        /// <summary>
        /// Card generation, 0 or 1, set by OnSelectCard. It picks the command variants in
        /// _ReadKeyD, _ReadAutD, _Crypt and _Mac, and the key numbers in OnReadKey.
        /// </summary>
        private int m_nDdvType;
        /// <summary>
        /// Card ID read during selection. It is returned to the base class and attached to every
        /// key from OnReadKey.
        /// </summary>
        private byte[] m_vbCID;

        /// <summary>
        /// Signature counter read from the card after PIN verification. It seeds
        /// FinSecureKey.SignatureID.
        /// </summary>
        private int m_nSignatureID;
        /// <summary>
        /// Version of the key used for non-ciphering key types. It is read after PIN verification
        /// and is 0 until then.
        /// </summary>
        private int m_nKeyD;
        /// <summary>
        /// Version of the key used for ciphering key types. It is read after PIN verification and
        /// is 0 until then.
        /// </summary>
        private int m_nAutD;

        static FinSecurityMediaDDV()
        {
            g_vbAidType0 = new byte[] {0xD2, 0x76, 0x00, 0x00, 0x25, 0x48, 0x42, 0x01, 0x00};
            g_vbAidType1 = new byte[] {0xD2, 0x76, 0x00, 0x00, 0x25, 0x48, 0x42, 0x02, 0x00};
        }

        #region FinSecurityMediaSmartCard implementation

        /// <seealso cref="FinSecurityMediaSmartCard.OnGetSecurityProcCode"/>
        protected override string OnGetSecurityProcCode()
        {
            return "DDV";
        }

        /// <seealso cref="FinSecurityMediaSmartCard.OnGetContactCapacity"/>
        protected override int OnGetContactCapacity()
        {
            return 5;
        }

        /// <seealso cref="FinSecurityMediaSmartCard.OnGetCapabilities"/>
        protected override FinSecurityMediaCaps OnGetCapabilities()
        {
            return FinSecurityMediaCaps.CanStoreContact | FinSecurityMediaCaps.CanVerifyEncrypt;
        }

        /// <seealso cref="FinSecurityMediaSmartCard.OnGetPassphraseMinLength"/>
        protected override int OnGetPassphraseMinLength()
        {
            return 5;
        }

        /// <seealso cref="FinSecurityMediaSmartCard.OnGetPassphraseMaxLength"/>
        protected override int OnGetPassphraseMaxLength()
        {
            return 5;
        }

        /// <seealso cref="FinSecurityMediaSmartCard.OnGetPassphraseFlags"/>
        protected override FinSecurityMediaPassphraseFlags OnGetPassphraseFlags()
        {
            return FinSecurityMediaPassphraseFlags.Numeric;
        }

        /// <seealso cref="FinSecurityMediaSmartCard.OnSelectCard"/>
        protected override byte[] OnSelectCard(CardExpress aCard)
        {
            // The type is set before each select attempt, so it matches whichever application
            // answered. If both selects fail, null is returned and the type is left at 0.
            m_nDdvType = 1;
            CardResponseAPDU aResp = aCard.SelectApplication(g_vbAidType1);
            if (aResp.IsError)
            {
                m_nDdvType = 0;
                aResp = aCard.SelectApplication(g_vbAidType0);
            }
            if (aResp.IsError)
                return null;

            CardCommandAPDU aCmd;
            // Reads one record from the card. Its data becomes the card ID and the return value,
            // and an error response makes selection fail with null.
            aCmd = new CardCommandAPDU(0x00, 0xB2, 0x01, 0xCC, 0x00);
            aResp = aCard.SendCommandEx(aCmd);
            if (aResp.IsError)
                return null;

            m_vbCID = aResp.GetData();
            return m_vbCID;
        }

        /// <seealso cref="FinSecurityMediaSmartCard.OnReleaseCard"/>
        protected override void OnReleaseCard()
        {
            // Every per-card value goes back to zero or null, so a later card starts from a clean
            // state until it is selected and verified again.
            m_nDdvType = 0;
            m_vbCID = null;
            m_nSignatureID = 0;
            m_nKeyD = 0;
            m_nAutD = 0;
        }

        /// <seealso cref="FinSecurityMediaSmartCard.OnVerifyPin"/>
        protected override FinAuthenticateResult OnVerifyPin(string sPin)
        {
            return VerifyPin(_GetPinControl(), sPin);
        }

        /// <seealso cref="FinSecurityMediaSmartCard.OnVerifyPinOK"/>
        protected override void OnVerifyPinOK()
        {
            // All three reads need the card to be past PIN verification and rely on m_nDdvType
            // from OnSelectCard. _ReadSeq and _ReadKeyD/_ReadAutD do not depend on each other's
            // order.
            m_nSignatureID = _ReadSeq();
            m_nKeyD = _ReadKeyD();
            m_nAutD = _ReadAutD();
        }

        /// <seealso cref="FinSecurityMediaSmartCard.OnReadContact"/>
        protected override void OnReadContact(FinContact aContact, int nContactIndex)
        {
            // Card records are numbered from 1, so contact index 0 maps to record 1. A read error
            // or a blank record leaves aContact untouched.
            byte[] vbT = _ReadBnk(nContactIndex+1);
            if (vbT == null)
                return;
        
            if (IsBlank(vbT))
                return;
        
            string sT;
            // Record layout used here and in OnWriteContact: bank name 0–19, bank code 20–23, comm
            // service 24, address 25–52, suffix 53–54, country 55–57, user ID 58–87.
            sT = ExtractField(vbT, 55, 3);
            if (sT != null)
            {
                // Each setter is wrapped on its own, so a value the contact rejects is skipped and
                // the remaining fields are still read.
                try
                {
                    aContact.CountryCode = sT;
                }
                catch {}
            }
        
            // The bank code is stored as 4 raw bytes and read as 8 hex digits. Three filler
            // patterns count as an empty bank code.
            sT = CardHex.FromByteArray(vbT, 20, 4);
            if (sT == "00000000" || sT == "FFFFFFFF" || sT == "20202020")
                sT = null;
            if (sT != null)
            {
                try
                {
                    aContact.BankCode = sT;
                }
                catch {}
            }
        
            sT = ExtractField(vbT, 58, 30);
            if (sT != null)
            {
                try
                {
                    aContact.UserID = sT;
                }
                catch {}
            }
        
            aContact["BankName"] = ExtractField(vbT, 0, 20);
        
            FinCommService nCS;
            // Only the low nibble of byte 24 picks the comm service. For example, 0x12 gives
            // service 2.
            nCS = (FinCommService)(vbT[24] & 0x0F);

            string sCA;
            sCA = ExtractField(vbT, 25, 28);
        
            string sSuffix;
            sSuffix = ExtractField(vbT, 53, 2);
        
            // Without an address the comm service is not set at all, even when the service nibble
            // and suffix are present.
            if (sCA != null)
            {
                try
                {
                    aContact.SetCommService(nCS, sCA, sSuffix);
                }
                catch {}
            }
        }

        /// <seealso cref="FinSecurityMediaSmartCard.OnWriteContact"/>
        protected override void OnWriteContact(FinContact aContact, int nContactIndex)
        {
            // The existing record is read first, so any bytes past the written fields keep their
            // values. If the read fails, nothing is written.
            byte[] vbT = _ReadBnk(nContactIndex+1);
            if (vbT == null)
                return;
        
            // country code, bank code, user id, bank name
            InsertField(vbT, 55, 3, aContact.CountryCode);
            // A bank code that is not exactly 8 hex characters is written as all zeros.
            // OnReadContact later reads that back as no bank code.
            string sT = "00000000";
            if (aContact.BankCode != null && aContact.BankCode.Length == 8 && CardHex.IsHex(aContact.BankCode))
                sT = aContact.BankCode;
            CardHex.ToByteArray(sT, vbT, 20);
            
            InsertField(vbT, 58, 30, aContact.UserID);
        
            InsertField(vbT, 0, 20, aContact["BankName"]);
        
            // FinTS comm service
            vbT[24] = (byte)aContact.CommService;
        
            // communication address and suffix
            InsertField(vbT, 25, 28, aContact.CommAddress);
            InsertField(vbT, 53, 2, aContact.CommAddressSuffix);
        
            // Writes the record back to the same record number (index + 1) that was read.
            _UpdateBnk(vbT, nContactIndex+1);
        }

        /// <seealso cref="FinSecurityMediaSmartCard.OnEraseContact"/>
        protected override void OnEraseContact(int nContactIndex)
        {
            // The record is read only to learn its length, so the zeros written back match its
            // size exactly.
            byte[] vbT = _ReadBnk(nContactIndex+1);
            if (vbT == null)
                return;
            
            for (int i = 0; i < vbT.Length; i++)
                vbT[i] = (byte)0x00;
        
            _UpdateBnk(vbT, nContactIndex+1);
        }

        /// <seealso cref="FinSecurityMediaSmartCard.OnReadKey"/>
        protected override FinSecureKey OnReadKey(FinContact aContact, FinSecureKeyType nKeyType, int nKeyNumber, int nKeyVersion)
        {
            FinSecureKey aKey = new FinSecureKey();

            // Ciphering key types take the version from m_nAutD. Type-1 cards use key number 3 and
            // type-0 cards use 0. All other types take m_nKeyD and key number 2 or 0.
            bool fAUT = (nKeyType == FinSecureKeyType.UserCipheringKey ||
                         nKeyType == FinSecureKeyType.BankCipheringKey ||
                         nKeyType == FinSecureKeyType.TempCipheringKey);
            aKey.KeyType = nKeyType;
            // KeyID is the numeric value of the key type enum. The nKeyNumber and nKeyVersion
            // arguments are not used.
            aKey.KeyID = (int)nKeyType;
            if (fAUT)
            {
                aKey.KeyVersion = m_nAutD;
                aKey.KeyNumber = (m_nDdvType == 1) ? 3 : 0;
                aKey.OperationMode = FinOperationMode.ZeroPad;
            }
            else
            {
                aKey.KeyVersion = m_nKeyD;
                aKey.KeyNumber = (m_nDdvType == 1) ? 2 : 0;
                aKey.OperationMode = FinOperationMode.DDV;
            }

            aKey.CountryCode = aContact.CountryCode;
            aKey.BankCode = aContact.BankCode;
            aKey.UserID = aContact.UserID;

            aKey.SignatureID = m_nSignatureID;
            aKey.CID = m_vbCID;

            return aKey;
        }

        /// <seealso cref="FinSecurityMediaSmartCard.OnSignHash"/>
        protected override byte[] OnSignHash(FinContact aContact, FinSecureKey aKey, byte[] vbHash)
        {
            // The MAC is computed on the card before the counter moves on. The new counter value
            // is then written to the card so it lasts beyond this session.
            byte[] vbSig = _Mac(vbHash);

            aKey.SignatureID++;
            _WriteSeq((int)aKey.SignatureID);

            return vbSig;
        }

        /// <seealso cref="FinSecurityMediaSmartCard.OnVerify"/>
        protected override bool OnVerify(FinContact aContact, FinSecureKey aKey, byte[] vbHash, byte[] vbSignature)
        {
            return true;
        }

        /// <seealso cref="FinSecurityMediaSmartCard.OnEncrypt"/>
        protected override byte[] OnEncrypt(FinContact aContact, FinSecureKey aKey, byte[] vbData)
        {
            // The same card helper serves both directions, so OnDecrypt calls it too.
            byte[] vbCrypt = _Crypt(vbData);
            return vbCrypt;
        }

        /// <seealso cref="FinSecurityMediaSmartCard.OnDecrypt"/>
        protected override byte[] OnDecrypt(FinContact aContact, FinSecureKey aKey, byte[] vbCrypt)
        {
            byte[] vbData = _Crypt(vbCrypt);
            return vbData;
        }

        #endregion

        private CardPinControl _GetPinControl()
        {
            // Template sent with the PIN. CardPinControl fills in the BCD-encoded digits. Its
            // 5-digit limit matches OnGetPassphraseMinLength and OnGetPassphraseMaxLength.
            CardCommandAPDU aCmd = new CardCommandAPDU(0x00, 0x20, 0x00, 0x81, // verify card holder pin
                new byte[] {0x25, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF});

            CardPinControl aPinCtrl = new CardPinControl(aCmd, CardPinEncoding.Bcd, 1);
            aPinCtrl.MinLength = aPinCtrl.MaxLength = 5;
            aPinCtrl.MustConfirm = false;
            return aPinCtrl;
        }

        private byte[] _ReadBnk(int nRecNo)
        {
            // The record number goes in the third APDU byte. _UpdateBnk uses the same byte
            // positions, so reads and writes address the same record. Returns null on an error
            // response.
            CardCommandAPDU aCmd = new CardCommandAPDU(0x00, 0xB2, (byte)nRecNo, 0xD4, 0);
            CardResponseAPDU aResp = Card.SendCommandEx(aCmd);
            if (aResp.IsError)
                return null;
            else
                return aResp.GetData();
        }

        private void _UpdateBnk(byte[] vbBnk, int nRecNo)
        {
            CardCommandAPDU aCmd = new CardCommandAPDU(0x00, 0xDC, (byte)nRecNo, 0xD4, vbBnk);
            SendCommand(aCmd);
        }

        private int _ReadSeq()
        {
            // The two-byte counter is read big-endian. For example, {0x01, 0x2C} gives 300.
            CardCommandAPDU aCmd = new CardCommandAPDU(0x00, 0xB2, 0x01, 0xE4, 0);
            CardResponseAPDU aResp = SendCommand(aCmd);
            byte[] vbSeq = aResp.GetData();
            return (vbSeq[0] << 8) + vbSeq[1];
        }

        private void _WriteSeq(int nSeq)
        {
            byte[] vbSeq = new byte[2];
            // Big-endian split that undoes _ReadSeq. For example, 300 becomes {0x01, 0x2C}. Only
            // the low 16 bits are kept, so 65536 is written as {0x00, 0x00}.
            vbSeq[0] = (byte)((nSeq >> 8) & 0xFF);
            vbSeq[1] = (byte)(nSeq & 0xFF);
            CardCommandAPDU aCmd = new CardCommandAPDU(0x00, 0xDC, 0x01, 0xE4, vbSeq);
            SendCommand(aCmd);
        }

        private int _ReadKeyD()
        {
            CardResponseAPDU aResp;
            int nSTE = 0x00;
        
            byte[] vbResp;
            // Type-0 cards need a file select, then a record read that takes byte 4. Type-1 cards
            // answer one command and take byte 0.
            if (m_nDdvType == 0)
            {
                CardCommandAPDU aShowDFCmd = new CardCommandAPDU(0x00, 0xA4, 0x02, 0x0C,
                    new byte[] {0x00, 0x13});
                SendCommand(aShowDFCmd);
        
                CardCommandAPDU aOwArCmd = new CardCommandAPDU(0x00, 0xB2, 0x01, 0x04, 5);
                aResp = SendCommand(aOwArCmd);
                vbResp = aResp.GetData();
                nSTE = vbResp[4];
            }
            else
            {
                CardCommandAPDU aOwTeCmd = new CardCommandAPDU(0xB0, 0xEE, 0x80, 0x02, 0);
                aResp = SendCommand(aOwTeCmd);
                vbResp = aResp.GetData();
                nSTE = vbResp[0];
            }
        
            return nSTE;
        }

        private int _ReadAutD()
        {
            CardResponseAPDU aResp;
            int nSTE = 0x00;
        
            byte[] vbResp;
            // Same pattern as _ReadKeyD but for a different file. Type 0 takes byte 3 of the first
            // record, and type 1 takes byte 0 of its reply.
            if (m_nDdvType == 0)
            {
                CardCommandAPDU aShowDFCmd = new CardCommandAPDU(0x00, 0xA4, 0x02, 0x0C,
                    new byte[] {0x00, 0x14});
                SendCommand(aShowDFCmd);
        
                vbResp = ReadRecord(1, 0);
                nSTE = vbResp[3];
            }
            else
            {
                CardCommandAPDU aOwAuCmd = new CardCommandAPDU(0xB0, 0xEE, 0x80, 0x03, 0);
                aResp = SendCommand(aOwAuCmd);
                vbResp = aResp.GetData();
                nSTE = vbResp[0];
            }
        
            return nSTE;
        }

        private byte[] _Crypt(byte[] vbData)
        {
            // vbData must hold at least 16 bytes. Only the first 16 are processed, as two 8-byte
            // halves with one card command each, and the replies are joined in order.
            byte[] vbCrypt = new byte[16];

            CardCommandAPDU aCmd = new CardCommandAPDU(0x00, 0x88, 0x00,
                (byte)((m_nDdvType == 0) ? 0x80 : 0x83), 0);
            aCmd.SetData(vbData, 0, 8);
            CardResponseAPDU aResp = SendCommand(aCmd);
            Buffer.BlockCopy(aResp.GetData(), 0, vbCrypt, 0, 8);
        
            aCmd.SetData(vbData, 8, 8);
            aResp = SendCommand(aCmd);
            Buffer.BlockCopy(aResp.GetData(), 0, vbCrypt, 8, 8);
        
            return vbCrypt;
        }

        private byte[] _Mac(byte[] vbHash)
        {
            byte[] vbSeq = new byte[8];

            // Hash bytes 8–19 are sent first, so vbHash needs at least 20 bytes. Bytes 0–7 follow
            // in a separate command.
            CardCommandAPDU aUseSequenceCmd = new CardCommandAPDU(0x00, 0xDC,
                0x01, 0xDC);
            aUseSequenceCmd.SetData(vbHash, 8, 12);
            SendCommand(aUseSequenceCmd);
        
            // Type 0 sends hash bytes 0–7 in their own command, then reads the record back and
            // takes bytes 12–19 as the 8-byte result. Type 1 wraps bytes 0–7 in a fixed header and
            // trailer, and the result is bytes 16–23 of the reply.
            if (m_nDdvType == 0)
            {
                CardCommandAPDU aMacCmd = new CardCommandAPDU(0x00, 0xDA,
                    0x01, 0x00);
                aMacCmd.SetData(vbHash, 0, 8);
                SendCommand(aMacCmd);
            
                CardCommandAPDU aSeqCmd = new CardCommandAPDU(0x04, 0xB2,
                    0x01, 0xDC, 0x00);
                CardResponseAPDU aResp = SendCommand(aSeqCmd);
                byte[] vbSig = aResp.GetData();
                Buffer.BlockCopy(vbSig, 12, vbSeq, 0, 8);
            }
            else
            {
                CardCommandAPDU aSeqCmd = new CardCommandAPDU(0x08, 0xB2,
                    0x01, 0xDC, 0);
                aSeqCmd.SetData(new byte[] 
                            {0xBA, 0x0C, 0xB4, 0x0A, 0x87, 0x08});
                aSeqCmd.AppendData(vbHash, 0, 8);
                aSeqCmd.AppendData(new byte [] {0x96, 0x01, 0x00});
                CardResponseAPDU aResp = SendCommand(aSeqCmd);
                byte[] vbSig = aResp.GetData();
                Buffer.BlockCopy(vbSig, 16, vbSeq, 0, 8);
            }

            return vbSeq;
        }
    }
}
