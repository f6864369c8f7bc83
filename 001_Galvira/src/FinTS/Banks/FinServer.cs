/*
 * Reads a binary bank-directory file into three lists (communication entries, server entries and
 * labels) and looks entries up by bank code or numeric ID. Load reads a 4-byte tag for each
 * element: a little-endian 16-bit ID whose top four bits give the element type, and a
 * little-endian 16-bit body length. It then reads the body according to that type. Server entries
 * hold the IDs of comm and label entries, which callers resolve with FindComm and FindLabel once
 * Load has filled the lists.
 */
using System;
using System.IO;
using System.Collections;
using System.Text;

namespace Galvira.FinTS.Banks
{
    /// <summary>
    /// FinBanks comm entry
    /// </summary>
    public class FinBanksComm
    {
        /// <summary>
        /// This is the full 16-bit tag ID, with the type bits still in its top four bits.
        /// </summary>
        public int ID;
        public int CommService;
        public FinBanksFilterFunction FilterFunction;
        public string CommAddress;
    }

    /// <summary>
    /// FinBanks file manager.
    /// </summary>
    public class FinBanksFile
    {
        /// <summary>
        /// These three lists are filled only by Load and emptied by Clear; the Find methods search
        /// them linearly.
        /// </summary>
        private ArrayList m_vComms;
        private ArrayList m_vServers;
        private ArrayList m_vLabels;

        /// <summary>
        /// Constructor
        /// </summary>
        public FinBanksFile()
        {
            m_vComms = new ArrayList();
            m_vServers = new ArrayList();
            m_vLabels = new ArrayList();
        }

        /// <summary>
        /// Get the count of comm entries.
        /// </summary>
        public int CommCount
        {
            get { return m_vComms.Count; }
        }

        /// <summary>
        /// Get the list of comm entries.
        /// </summary>
        public IList CommList
        {
            // This returns the internal list itself, so anything a caller adds or removes changes
            // this object's contents.
            get { return m_vComms; }
        }

        /// <summary>
        /// Get the count of server entries.
        /// </summary>
        public int ServerCount
        {
            get { return m_vServers.Count; }
        }

        /// <summary>
        /// Get the list of server entries.
        /// </summary>
        public IList ServerList
        {
            get { return m_vServers; }
        }

        /// <summary>
        /// Get the count of label entries.
        /// </summary>
        public int LabelCount
        {
            get { return m_vLabels.Count; }
        }

        /// <summary>
        /// Get the list of label entries.
        /// </summary>
        public IList LabelList
        {
            get { return m_vLabels; }
        }

        /// <summary>
        /// Clear the file.
        /// </summary>
        public void Clear()
        {
            m_vComms.Clear();
            m_vServers.Clear();
            m_vLabels.Clear();
        }

        /// <summary>
        /// Load the specified file.
        /// </summary>
        public void Load(string sFilename)
        {
            // If the open fails, Clear is never reached and the previously loaded entries stay. A
            // failure later in parsing leaves whatever entries were read up to that point.
            using(FileStream fs = new FileStream(sFilename, FileMode.Open, FileAccess.Read, FileShare.None))
            {
                Clear();
                // Code page 1252 is used only for label text; comm addresses are decoded as ASCII.
                Encoding aEncoding = Encoding.GetEncoding(1252);
                byte[] vbTag = new byte[4];
                // One buffer is reused for every element body, so _ReadBlock rejects any body
                // longer than 16000 bytes.
                byte[] vbBuf = new byte[16000];
                // The loop stops when fewer than 4 tag bytes remain, so 1 to 3 trailing bytes are
                // ignored without an error.
                while(fs.Read(vbTag, 0, 4) == 4)
                {
                    // For example, tag bytes 0x05 0x20 0x0A 0x00 give ID 0x2005 (type 2) and
                    // length 10.
                    int nID = vbTag[0] + (vbTag[1] << 8);
                    int nLength = vbTag[2] + (vbTag[3] << 8);
                    FinBankElementType nType = FromID(nID);
                    switch(nType)
                    {
                        case FinBankElementType.Comm:
                            FinBanksComm aComm = new FinBanksComm();
                            aComm.ID = nID;
                            aComm.CommService = _ReadWord(fs);
                            aComm.FilterFunction = (FinBanksFilterFunction)_ReadWord(fs);
                            // The length includes the two words just read, so the address takes
                            // nLength - 4 bytes. A length below 4 makes the count negative, and
                            // _ReadBlock throws.
                            _ReadBlock(fs, vbBuf, nLength - 4);
                            aComm.CommAddress = Encoding.ASCII.GetString(vbBuf, 0, nLength - 4);
                            m_vComms.Add(aComm);
                            break;
                        case FinBankElementType.Server:
                            FinBanksServer aServer = new FinBanksServer();
                            aServer.ID = nID;
                            aServer.Version = _ReadWord(fs);
                            int nFlags = _ReadWord(fs);
                            // Bits 0-11 of the flags word hold the protocols and bit 15 holds the
                            // customer-ID flag; bits 12-14 are not read.
                            aServer.Protocols = (FinBanksProtocols)(nFlags & 0x0FFF);
                            aServer.TanProcs = (FinBanksTanProcs)_ReadWord(fs);
                            aServer.CustomerID = ((nFlags & 0x8000) == 0) ? false: true;
                            aServer.Comm2ID = _ReadWord(fs);
                            aServer.Comm3ID = _ReadWord(fs);
                            aServer.UserLabelID = _ReadWord(fs);
                            aServer.AdviceID = _ReadWord(fs);
                            // 14 is the seven 2-byte words read above. The rest of the body is a
                            // run of 4-byte bank codes.
                            nLength -= 14;
                            _ReadBlock(fs, vbBuf, nLength);
                            // With 10 bytes left, this gives offsets 0 and 4 (two codes), and the
                            // last 2 bytes are skipped.
                            for(int nOffset = 0; nOffset + 4 <= nLength; nOffset += 4)
                            {
                                string sBankCode = _DecodeBLZ(vbBuf, nOffset);
                                aServer.BankCodes.Add(sBankCode);
                            }
                            m_vServers.Add(aServer);
                            break;
                        case FinBankElementType.Label:
                            FinBanksLabel aLabel = new FinBanksLabel();
                            aLabel.ID = nID;
                            _ReadBlock(fs, vbBuf, nLength);
                            aLabel.Label = aEncoding.GetString(vbBuf, 0, nLength);
                            m_vLabels.Add(aLabel);
                            break;
                        default:
                            // Any type other than the three handled here aborts the whole load.
                            throw new ApplicationException("Unknown Tag in FinBanks file!");
                    }
                }
            }
        }

        /// <summary>
        /// Find the server element for the given BankCode.
        /// </summary>
        public FinBanksServer FindServer(string sBankCode)
        {
            // The first server whose list contains the code wins, even if later servers also
            // contain it. The method returns null if no server does.
            foreach (FinBanksServer aServer in m_vServers)
            {
                foreach (string sCode in aServer.BankCodes)
                {
                    if (sCode == sBankCode)
                    {
                        return aServer;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Find the comm element for the given ID.
        /// </summary>
        public FinBanksComm FindComm(int nCommID)
        {
            foreach(FinBanksComm aComm in m_vComms)
            {
                if (aComm.ID == nCommID)
                {
                    return aComm;
                }
            }
            return null;
        }

        /// <summary>
        /// Find the label element for the given ID.
        /// </summary>
        public FinBanksLabel FindLabel(int nLabelID)
        {
            foreach(FinBanksLabel aLabel in m_vLabels)
            {
                if (aLabel.ID == nLabelID)
                {
                    return aLabel;
                }
            }
            return null;
        }

        /// <summary>
        /// Given a type/ID, get the type.
        /// </summary>
        private static FinBankElementType FromID(int nID)
        {
            // The result is cast without checking, so a type value with no matching enum member
            // reaches the default branch in Load.
            FinBankElementType nType = (FinBankElementType)(nID >> 12);
            return nType;
        }

        /// <summary>
        /// Read a word from the stream.
        /// </summary>
        private int _ReadWord(Stream aStream)
        {
            // ReadByte returns -1 at end of stream, which the byte cast turns into 0xFF. A
            // truncated file therefore yields 0xFFFF here instead of an error.
            byte bLow = (byte)aStream.ReadByte();
            byte bHigh = (byte)aStream.ReadByte();
            return bLow + (bHigh << 8);
        }

        /// <summary>
        /// Read a block of the given length from the stream into the buffer.
        /// </summary>
        private void _ReadBlock(Stream aStream, byte[] vbBuf, int nCount)
        {
            // A negative count happens when an element's length is smaller than its fixed-size
            // fields.
            if (nCount < 0 || nCount > vbBuf.Length)
            {
                throw new ApplicationException("Bad element length in FinBanks file!");
            }
            int nRead = 0;
            while (nRead < nCount)
            {
                // Stream.Read may return fewer bytes than asked for, which is why this loops until
                // nCount bytes are read.
                int n = aStream.Read(vbBuf, nRead, nCount - nRead);
                if (n <= 0)
                {
                    throw new ApplicationException("Unexpected end of FinBanks file!");
                }
                nRead += n;
            }
        }

        private char _ToChar(int nBcdDigit)
        {
            // 48 is the character '0'; a nibble above 9 gives a character after '9' rather than a
            // digit.
            return (char)(48 + nBcdDigit);
        }

        
        /// <summary>
        /// Each byte gives two digits, high nibble first. For example, 0x12 0x34 0x56 0x78 decodes
        /// to "12345678".
        /// </summary>
        private string _DecodeBLZ(byte[] vbBuf, int nOffset)
        {
            byte b0 = vbBuf[nOffset + 0];
            byte b1 = vbBuf[nOffset + 1];
            byte b2 = vbBuf[nOffset + 2];
            byte b3 = vbBuf[nOffset + 3];
            char[] vcBuf = new char[8];
            vcBuf[0] = _ToChar(b0 >> 4); 
            vcBuf[1] = _ToChar(b0 & 0x0f);
            vcBuf[2] = _ToChar(b1 >> 4);
            vcBuf[3] = _ToChar(b1 & 0x0f);
            vcBuf[4] = _ToChar(b2 >> 4);
            vcBuf[5] = _ToChar(b2 & 0x0f);
            vcBuf[6] = _ToChar(b3 >> 4);
            vcBuf[7] = _ToChar(b3 & 0x0f);
            string sBLZ = new string(vcBuf);
            return sBLZ;
        }
    }

    /// <summary>
    /// FinBank label entry.
    /// </summary>
    public class FinBanksLabel
    {
        public int ID;
        public string Label;
    }

    /// <summary>
    /// FinBank server entry.
    /// </summary>
    public class FinBanksServer
    {

        /// <summary>
        /// This is the full tag ID, which FindServer does not use; it searches by bank code
        /// instead.
        /// </summary>
        public int ID;
        public int Version;
        public FinBanksProtocols Protocols;
        public FinBanksTanProcs TanProcs;
        public bool CustomerID;
        public int Comm2ID;
        public int Comm3ID;
        public int UserLabelID;
        public int AdviceID;
        /// <summary>
        /// Load fills this list in file order, and FindServer compares each string for exact
        /// equality.
        /// </summary>
        public ArrayList BankCodes = new ArrayList();
    }
}
