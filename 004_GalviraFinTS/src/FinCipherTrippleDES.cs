using System;

using Galvira.Crypto;

namespace Galvira.FinTS
{
    /// <summary>
    /// Triple-DES session encryption, done in place on 8-byte blocks, with a count byte as padding
    /// at the end.
    /// </summary>
    public class FinCipherTrippleDES : IFinCipherAlgorithm
    {
        private CryTrippleDES m_aTrippleDES;

        public FinCipherTrippleDES()
        {
            m_aTrippleDES = new CryTrippleDES();
        }

        /// <summary>
        /// Generate a session key.
        /// </summary>
        /// <returns>
        /// Session key as byte array.
        /// </returns>
        public byte[] GenerateSessionKey()
        {
            // A key made of two 8-byte parts, 16 bytes in all.
            byte[] vbSessionKey = CryTrippleDES.GenerateKeys(2); // 16 random bytes

            return vbSessionKey;
        }

        /// <summary>
        /// Pad length to DES block length (8 bytes)
        /// </summary>
        public int PaddedLength(int nLength)
        {
            if (nLength < 0) throw new ArgumentOutOfRangeException();
            // Rounds up to the next multiple of 8, always adding 1 to 8 bytes. For example, 8
            // gives 16 and 13 gives 16.
            return ((nLength + 8) & 0x7FFFFFF8); // 8 bytes DES block length, at least one padding byte
        }

        /// <summary>
        /// Decrypt encrypted data.
        /// </summary>
        /// <param name="vbSessionKey">
        /// Session key provided by a call to <c>GenerateSessionKey()</c>.
        /// </param>
        /// <param name="vbData">
        /// Byte array to be decrypted in place.
        /// </param>
        /// <param name="nOffset">
        /// Offset of start index for decryption in data.
        /// </param>
        /// <param name="nLength">
        /// Length of encrypted data in bytes.
        /// </param>
        /// <returns>
        /// Length of decrypted plain text data in bytes.
        /// </returns>
        public int Decrypt(byte[] vbSessionKey, byte[] vbData, int nOffset, int nLength)
        {
            if (vbSessionKey == null || vbData == null) throw new ArgumentNullException();
            if (nOffset < 0 || nLength < 0 || nOffset + nLength > vbData.Length) throw new ArgumentOutOfRangeException();
            if ((nLength & 0x07) != 0) throw new FinSecurityException(FinSecurityExceptionCode.DecryptFailure, "Length of encrypted data is not a multiple of eight!");

            byte[] vbKeys = _GetSessionKeys(vbSessionKey);

            m_aTrippleDES.Initialize(vbKeys, null, false);

            int n;
            for (n = 0; n < nLength; n += 8) m_aTrippleDES.CryptBlock(vbData, nOffset + n, vbData, nOffset + n);

            // scan last byte for padding start
            byte bCount = vbData[nOffset + nLength - 1];
            // The last byte should hold the padding count, 1 to 8. If it does not, the last 8
            // bytes are searched backwards for 0x27, and if none is found, 8 bytes are stripped.
            if (bCount == 0 || bCount > 8) // search little backwards for padding start marker (0x27)
            {
                bCount = 0;
                for (; bCount < 8; bCount++) if (vbData[nOffset + nLength - bCount - 1] == 0x27) break;
            }

            return (nLength - bCount);
        }

        /// <summary>
        /// Encrypt plain text data.
        /// </summary>
        /// <param name="vbSessionKey">
        /// Session key provided by a call to <c>GenerateSessionKey()</c>.
        /// </param>
        /// <param name="vbData">
        /// Byte array to be encrypted in place.
        /// </param>
        /// <param name="nOffset">
        /// Offset of start index for encryption in data.
        /// </param>
        /// <param name="nLength">
        /// Length of encrypted data in bytes.
        /// </param>
        /// <returns>
        /// Length of encrypted padded data in bytes.
        /// </returns>
        public int Encrypt(byte[] vbSessionKey, byte[] vbData, int nOffset, int nLength)
        {
            if (vbSessionKey == null || vbData == null) throw new ArgumentNullException();
            if (nOffset < 0 || nLength < 0) throw new ArgumentOutOfRangeException();
            int nPaddedLength = PaddedLength(nLength);
            // vbData has to have room for the padding past nLength.
            if (nOffset + nPaddedLength > vbData.Length) throw new ArgumentOutOfRangeException();

            // pad with zeros
            for (int i = nLength; i < nPaddedLength; i++) vbData[nOffset + i] = 0;

            // add padding start octet
            vbData[nOffset + nPaddedLength - 1] = (byte)(nPaddedLength - nLength);

            byte[] vbKeys = _GetSessionKeys(vbSessionKey);

            m_aTrippleDES.Initialize(vbKeys, null, true);

            for (int n = 0; n < nPaddedLength; n += 8) m_aTrippleDES.CryptBlock(vbData, nOffset + n, vbData, nOffset + n);

            return nPaddedLength;
        }

        #region Implementation

        /// <summary>
        /// get a supported key form of the session key
        /// </summary>
        private byte[] _GetSessionKeys(byte[] vbSessionKey)
        {
            if (vbSessionKey.Length < 16) throw new FinSecurityException(FinSecurityExceptionCode.BadSessionKey, "Session key is not at least 16 bytes!");
            // Longer keys are accepted only when the extra leading bytes are zero; the last 16
            // bytes are used.
            for (int i = 0; i < vbSessionKey.Length - 16; i++)
            {
                if (vbSessionKey[i] != 0) throw new FinSecurityException(FinSecurityExceptionCode.BadSessionKey, "Session key is longer than 16 bytes!");
            }
            byte[] vbKeys = new byte[16];
            for (int i = 0; i < 16; i++) vbKeys[i] = vbSessionKey[vbSessionKey.Length - 16 + i];
            // DES keys need odd parity in each byte, so parity is fixed on a copy and the caller's
            // key stays as it was.
            if (!CryTrippleDES.IsOddParity(vbKeys)) CryTrippleDES.MakeOddParity(vbKeys);

            return vbKeys;
        }

        #endregion Implementation
    }
}
