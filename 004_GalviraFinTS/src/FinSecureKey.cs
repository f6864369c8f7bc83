/*
 * Wraps an RSA key together with its FinTS key name (country code, bank code, user ID, key number
 * and version), key type and state, optional certificate and operation mode, and converts it to
 * and from HIISA and INKEY segments. A key is made by the public constructor from a modulus and
 * optional exponent, by Generate, or by parsing a segment into a blank key. The operation mode
 * chooses the signature scheme, digest and key-exchange padding behind SignHash, Verify, Encrypt
 * and Decrypt, which throw InvalidOperationException when no RSA object is present. Key lengths
 * are counted in bytes.
 */
using System;

using Galvira.Crypto;

namespace Galvira.FinTS
{
	////////////////////////////////////////////////////////////////////////

	public class FinSecureKey
	{
		/// <summary>
		/// Lengths are in bytes: Generate(96) asks for a 768-bit key, and _GetPublicKey never
		/// reports less than DEFAULTKEYLENGTH.
		/// </summary>
		public const int MINKEYLENGTH		=	 32;
		public const int DEFAULTKEYLENGTH	=	 96;
		public const int MAXKEYLENGTH		=	512;

		// private member variables
		private CryRSA m_aRSA;
		/// <summary>
		/// Byte length that the buffer-filling getters require as their minimum nLength; zero on a
		/// key made by the parameterless constructor until Generate or a parse sets it.
		/// </summary>
		private int m_nKeyLength;

		private FinSecureKeyType m_nKeyType;
		private FinSecureKeyState m_nKeyState;

		private int m_nKeyID;
		private int m_nKeyVersion;
		private int m_nKeyNumber;
		private string m_sCountryCode; // 280
		private string m_sBankCode; // BLZ
		private string m_sUserID;
		private int m_nCertificateType;
		private byte[] m_vbCertificate;
		/// <summary>
		/// Set to -1 by both constructors and by both parse methods; inside this class only the
		/// SignatureID setter changes it otherwise.
		/// </summary>
		private long m_nSignatureID; // signature counter
		private byte[] m_vbCID;

		private FinOperationMode m_nOperationMode;

		////

		public FinSecureKey(byte[] vbModulus, byte[] vbExponent, int nKeyLength)
		{
			if (vbModulus == null)
				throw new ArgumentNullException();
			// nKeyLength is a byte count from 32 to 512; both byte arrays must be non-empty and at
			// most 512 bytes, and vbExponent may be null.
			if (nKeyLength < FinSecureKey.MINKEYLENGTH || nKeyLength > FinSecureKey.MAXKEYLENGTH)
				throw new ArgumentOutOfRangeException();
			if (vbModulus.Length == 0 || vbModulus.Length > FinSecureKey.MAXKEYLENGTH)
				throw new ArgumentException();
			if (vbExponent != null)
			{
				if (vbExponent.Length == 0 || vbExponent.Length > FinSecureKey.MAXKEYLENGTH)
					throw new ArgumentException();
			}

			CryNN aModulus = null;
			CryNN aPublicExponent = null;

			aModulus = CryNN.Decode(vbModulus, 0, vbModulus.Length);
			// Each decoded number must fit in nKeyLength bytes, e.g. a modulus needing 128 bytes
			// with nKeyLength 96 throws; the stored length is the caller's value, not the modulus
			// size.
			if (aModulus.Bytes > nKeyLength)
				throw new ArgumentException("FinSecureKey.ctor", "vbModulus");

			if (vbExponent != null)
			{
				aPublicExponent = CryNN.Decode(vbExponent, 0, vbExponent.Length);
				if (aPublicExponent.Bytes > nKeyLength)
					throw new ArgumentException("FinSecureKey.ctor", "vbExponent");
			}

			// Create RSA object

			m_aRSA = new CryRSA(aModulus, CryNN.NNFERMAT4, aPublicExponent);

			m_nKeyLength = nKeyLength;
			m_nSignatureID = -1;
		}

		public FinSecureKey()
		{
			// A key made here has no RSA object and KeyLength 0; Generate and the parse methods
			// use it as a blank to fill.
			m_nSignatureID = -1;
		}

		/// <summary>
		/// Clone FinSecureKey object
		/// </summary>
		/// <returns>Clone</returns>	
		public FinSecureKey Clone()
		{
			// get a shallow field copy
			FinSecureKey o = (FinSecureKey)base.MemberwiseClone();

			// separately clone reference types
			////
			if (m_aRSA != null)
				o.m_aRSA = m_aRSA.Clone();
			// The arrays are copied so that changes to the clone's certificate or CID bytes do not
			// reach the original; strings and value fields come from the memberwise copy.
			if (m_vbCertificate != null)
				o.m_vbCertificate = (byte[])m_vbCertificate.Clone();
			if (m_vbCID != null)
				o.m_vbCID = (byte[])m_vbCID.Clone();

			return o;
		}

		public static FinSecureKey Generate(int nKeyLength)
		{
			// Same 32 to 512 byte range as the constructor; the shift turns bytes into bits, e.g.
			// 128 becomes 1024.
			if (nKeyLength < FinSecureKey.MINKEYLENGTH || nKeyLength > FinSecureKey.MAXKEYLENGTH)
				throw new ArgumentOutOfRangeException();
			FinSecureKey aKey = new FinSecureKey();
			aKey.m_aRSA = CryRSA.Generate(nKeyLength << 3, CryNN.NNFERMAT4);
			aKey.m_nKeyLength = nKeyLength;
			return aKey;
		}

		public static FinSecureKey ParseHIISA(FinSegment aHIISA)
		{
			if (aHIISA == null)
				throw new ArgumentNullException();
			// _ParseHIISA resets state, ID, signature counter and CID, so only segment content and
			// defaults end up in the key.
			FinSecureKey aKey = new FinSecureKey();
			aKey._ParseHIISA(aHIISA);
			return aKey;
		}

		public FinSegment GenerateHIISA(int nSegmentVersion)
		{
			if (nSegmentVersion < 2)
				throw new ArgumentOutOfRangeException();

			FinSegment aSeg = new FinSegment("HIISA", nSegmentVersion);
			// Groups 2 to 5 get fixed values; groups 6 to 8 come from the key, in the positions
			// _ParseHIISA reads back.
			aSeg.SetStringElement(2, 1, "1");
			aSeg.SetStringElement(3, 1, "0");
			aSeg.SetStringElement(4, 1, "1");
			aSeg.SetStringElement(5, 1, "224");
			this._SetKeyName(6, aSeg);
			this._SetPublicKey(7, aSeg);
			this._SetCertificate(8, aSeg);
			return aSeg;
		}

		////////////////

		public bool					IsRSA						{ get {	return m_aRSA != null; } }

		public int					KeyLength					{ get { return m_nKeyLength; } }

		/// <summary>
		/// Get public modulus
		/// </summary>
		public byte[] GetPublicModulus()
		{
			// Returns null rather than throwing when there is no key, which lets _SetPublicKey
			// leave the element out.
			if (m_aRSA == null)
				return null;
			return m_aRSA.Modulus.ToBytes();
		}

		/// <summary>
		/// Get public modulus
		/// </summary>
		/// <param name="vbBuffer">Where modulus is copied</param>
		/// <param name="nOffset">Where copy begins</param>
		/// <param name="nLength">Length to which modulus is padded/truncated</param>
		public void GetPublicModulus(byte[] vbBuffer, int nOffset, int nLength)
		{
			if (vbBuffer == null)
				throw new ArgumentNullException();
			// nLength must be at least KeyLength bytes and the range must fit the buffer; without
			// a key the range is zero-filled instead of throwing, as in the other two buffer
			// getters.
			if (nOffset < 0 || nLength < m_nKeyLength || nOffset + nLength > vbBuffer.Length)
				throw new ArgumentOutOfRangeException();

			if (m_aRSA != null)
				m_aRSA.Modulus.Encode(vbBuffer, nOffset, nLength);
			else
				Array.Clear(vbBuffer, nOffset, nLength);
		}

		/// <summary>
		/// Get public exponent
		/// </summary>
		public byte[] GetPublicExponent()
		{
			if (m_aRSA == null)
				return null;
			return m_aRSA.PublicExponent.ToBytes();
		}

		/// <summary>
		/// Get public exponent
		/// </summary>
		/// <param name="vbBuffer">Where exponent is copied</param>
		/// <param name="nOffset">Where copy begins</param>
		/// <param name="nLength">Length to which exponent is padded/truncated</param>
		public void GetPublicExponent(byte[] vbBuffer, int nOffset, int nLength)
		{
			if (vbBuffer == null)
				throw new ArgumentNullException();
			if (nOffset < 0 || nLength < m_nKeyLength || nOffset + nLength > vbBuffer.Length)
				throw new ArgumentOutOfRangeException();

			if (m_aRSA != null)
				m_aRSA.PublicExponent.Encode(vbBuffer, nOffset, nLength);
			else
				Array.Clear(vbBuffer, nOffset, nLength);
		}

		/// <summary>
		/// Get private exponent
		/// </summary>
		/// <param name="vbBuffer">Where exponent is copied</param>
		/// <param name="nOffset">Where copy begins</param>
		/// <param name="nLength">Length to which exponent is padded/truncated</param>
		public void GetPrivateExponent(byte[] vbBuffer, int nOffset, int nLength)
		{
			if (vbBuffer == null)
				throw new ArgumentNullException();
			if (nOffset < 0 || nLength < m_nKeyLength || nOffset + nLength > vbBuffer.Length)
				throw new ArgumentOutOfRangeException();

			// Also zero-fills when the RSA object has no private exponent, so a public-only key
			// yields zeros, not an exception.
			if (m_aRSA != null && m_aRSA.PrivateExponent != null)
				m_aRSA.PrivateExponent.Encode(vbBuffer, nOffset, nLength);
			else
				Array.Clear(vbBuffer, nOffset, nLength);
		}

		////

		public FinSecureKeyType		KeyType						{ get { return m_nKeyType;	} set { m_nKeyType = value; } }
		public FinSecureKeyState	KeyState					{ get { return m_nKeyState;	} set { m_nKeyState = value; } }

		public string KeyTypeLetter
		{
			get
			{
				// Authentication types share "S" and ciphering types share "V"; any other type
				// gives null, which _SetKeyName still passes to element 4.
				switch (m_nKeyType)
				{
				case FinSecureKeyType.UserSignatureKey:			return "D";
				case FinSecureKeyType.UserAuthenticationKey:
				case FinSecureKeyType.TempAuthenticationKey:
				case FinSecureKeyType.BankAuthenticationKey:	return "S";
				case FinSecureKeyType.UserCipheringKey:
				case FinSecureKeyType.TempCipheringKey:
				case FinSecureKeyType.BankCipheringKey:			return "V";
				default:										return null;
				}
			}
		}

		public int					KeyID						{ get { return m_nKeyID; }
																  set { m_nKeyID = value; } }

		public int					KeyVersion					{ get { return m_nKeyVersion; }
																  set
																  {
																	// Key version and number share the range 0 to 998;
																	// these checks, like those of the other key-name
																	// setters, do not apply to values read by
																	// _GetKeyName, which assigns the fields directly.
																	if (value < 0 || value > 998)
																		throw new ArgumentOutOfRangeException();
																	m_nKeyVersion = value;
																  } }

		public int					KeyNumber					{ get { return m_nKeyNumber; }
																  set
																  {
																	if (value < 0 || value > 998)
																		throw new ArgumentOutOfRangeException();
																	m_nKeyNumber = value;
																  } }

		public string				CountryCode					{ get { return m_sCountryCode; }
																  set
																  {
																	if (value == null)
																		throw new ArgumentNullException();
																	// Exactly three ASCII digits.
																	if (value.Length != 3 || value[0] < '0' || value[0] > '9' || value[1] < '0' || value[1] > '9' || value[2] < '0' || value[2] > '9')
																		throw new ArgumentOutOfRangeException();
																	m_sCountryCode = value;
																  } }

		public string				BankCode					{ get { return m_sBankCode; }
																  set
																  {
																	if (value == null)
																		throw new ArgumentNullException();
																	// Bank code and user ID both take 1 to 30
																	// characters.
																	if (value.Length == 0 || value.Length > 30)
																		throw new ArgumentOutOfRangeException();
																	m_sBankCode = value;
																  } }

		public string				UserID						{ get { return m_sUserID; }
																  set
																  {
																	if (value == null)
																		throw new ArgumentNullException();
																	if (value.Length == 0 || value.Length > 30)
																		throw new ArgumentOutOfRangeException();
																	m_sUserID = value;
																  } }

		public int					CertificateType				{ get { return m_nCertificateType; }
																  set
																  {
																	if (value < 0 || value > 9)
																		throw new ArgumentOutOfRangeException();
																	m_nCertificateType = value;
																  } }

		public byte[]				Certificate					{ get { return m_vbCertificate; }
																  set
																  {
																	// Up to 2048 bytes; null clears the certificate, and
																	// _SetCertificate then writes no certificate group.
																	if (value != null && value.Length > 2048)
																		throw new ArgumentOutOfRangeException();
																	m_vbCertificate = value;
																  } }

		public long					SignatureID					{ get { return m_nSignatureID; }
																  set { m_nSignatureID = value; } }

		public byte[]				CID							{ get { return m_vbCID; }
																  set { m_vbCID = value; } }

		public FinOperationMode		OperationMode				{ get { return m_nOperationMode; }
																  set { m_nOperationMode = value; } }

		////

		/// <summary>
		/// Get hash algorithm
		/// </summary>
		public FinHash GetHashAlgorithm()
		{
			// Public mirror of _GetDigestAlgorithm: PKCS1 uses SHA-1, every other mode RIPEMD-160.
			if (m_nOperationMode == FinOperationMode.PKCS1)
				return FinHash.Sha1;
			else
				return FinHash.RipeMD160;
		}

		////

		/// <summary>
		/// Encode hash for encryption
		/// </summary>
		/// <param name="vbHash">Hash value</param>
		internal byte[] EncodeHash(byte[] vbHash)
		{
			// No RSA check here; scheme and digest follow OperationMode, and any mode other than
			// the two ISO 9796 modes and PKCS1 throws InvalidOperationException from
			// _GetSignatureScheme.
			CrySignature aSigScheme	= this._GetSignatureScheme();
			CryDigestAlgorithm nDigestAlgorithm = this._GetDigestAlgorithm();
			return aSigScheme.EncodeHash(vbHash, nDigestAlgorithm);
		}

		/// <summary>
		/// Encode signature for transport
		/// </summary>
		/// <param name="vbSignature">NN-decoded binary signature</param>
		internal byte[] EncodeSignature(byte[] vbSignature)
		{
			CrySignature aSigScheme	= this._GetSignatureScheme();
			CryNN aSignature = CryNN.Decode(vbSignature);
			return aSigScheme.EncodeSignature(aSignature);
		}

		/// <summary>
		/// Sign hash
		/// </summary>
		/// <param name="vbHash">Hash value</param>
		public byte[] SignHash(byte[] vbHash)
		{
			if (m_aRSA == null)
				throw new InvalidOperationException();
			// Encodes the hash with the mode's padding and digest, then signs the encoded block.
			CrySignature aSigScheme	= _GetSignatureScheme();
			CryDigestAlgorithm nDigestAlgorithm = _GetDigestAlgorithm();
			byte[] vb = aSigScheme.EncodeHash(vbHash, nDigestAlgorithm);
			return aSigScheme.Sign(vb);
		}

		/// <summary>
		/// Verify signature
		/// </summary>
		/// <param name="vbHash">Hash</param>
		/// <param name="vbSignature">Signature</param>
		/// <returns>TRUE if signature is valid; FALSE if not</returns>
		public bool Verify(byte[] vbHash, byte[] vbSignature)
		{
			if (m_aRSA == null)
				throw new InvalidOperationException();
			CrySignature aSigScheme	= _GetSignatureScheme();
			CryDigestAlgorithm nDigestAlgorithm = _GetDigestAlgorithm();
			// Re-encodes the hash exactly as SignHash does, so signer and verifier must use the
			// same operation mode.
			byte[] vb = aSigScheme.EncodeHash(vbHash, nDigestAlgorithm);
			return aSigScheme.Verify(vb, vbSignature);
		}

		////

		/// <summary>
		/// Encrypt key
		/// </summary>
		/// <param name="vbData">Data</param>
		public byte[] Encrypt(byte[] vbData)
		{
			if (m_aRSA == null)
				throw new InvalidOperationException();
			// Key exchange exists only for ZeroPad and PKCS1, so other modes throw; encoding comes
			// before encryption, and Decrypt reverses the two steps.
			CryKeyExchange aKex = _GetKeyExchange();
			byte[] vb = aKex.EncodeKey(vbData);
			return aKex.Encrypt(vb);
		}

		/// <summary>
		/// Decode decrypted encoded key
		/// </summary>
		/// <param name="vbEncodedKey">Decrypted encoded key</param>
		internal byte[] DecodeKey(byte[] vbEncodedKey)
		{
			// Only the decoding half of Decrypt, for a block already decrypted elsewhere; it has
			// no RSA check.
			CryKeyExchange aKex = _GetKeyExchange();
			return aKex.DecodeKey(vbEncodedKey);
		}

		/// <summary>
		/// Decrypt key
		/// </summary>
		/// <param name="vbCrypt">Encrypted key</param>
		public byte[] Decrypt(byte[] vbCrypt)
		{
			if (m_aRSA == null)
				throw new InvalidOperationException();
			CryKeyExchange aKex = this._GetKeyExchange();
			byte[] vb = aKex.Decrypt(vbCrypt);
			return aKex.DecodeKey(vb);
		}

		public byte[] ComputeFingerprint()
		{
			if (m_aRSA == null)
				throw new InvalidOperationException();
			// Exponent and modulus are each encoded into nBytes, at least 128, and hashed together
			// with RIPEMD-160; e.g. a 96-byte key gives a 256-byte buffer with the exponent in the
			// first 128 bytes and the modulus in the rest, and a 20-byte fingerprint.
			int nBytes = Math.Max(m_aRSA.ModulusBytes, 128);
			byte[] vb = new byte[nBytes << 1];
			m_aRSA.PublicExponent.Encode(vb, 0, nBytes);
			m_aRSA.Modulus.Encode(vb, nBytes, nBytes);
			CryRipeMD160 aRipeMD160 = new CryRipeMD160();
			aRipeMD160.Initialize();
			aRipeMD160.HashCore(vb);
			return aRipeMD160.HashFinal();
		}

		////////////////

		internal FinSegment GenerateINKEY()
		{
			// INKEY version 1 stores type, state and ID in groups 2 to 4, so key name, public key
			// and certificate sit one group lower than in HIISA; _ParseINKEY reads the same
			// positions.
			FinSegment aINKEY = new FinSegment("INKEY", 1);
			aINKEY.SetIntegerElement(2, 1, (int)this.m_nKeyType);
			aINKEY.SetIntegerElement(3, 1, (int)this.m_nKeyState);
			aINKEY.SetIntegerElement(4, 1, this.m_nKeyID);
			this._SetKeyName(5, aINKEY);
			this._SetPublicKey(6, aINKEY);
			this._SetCertificate(7, aINKEY);
			return aINKEY;
		}

		internal static FinSecureKey ParseINKEY(FinSegment aINKEY)
		{
			if (aINKEY == null)
				throw new ArgumentNullException();
			FinSecureKey aKey = new FinSecureKey();
			aKey._ParseINKEY(aINKEY);
			return aKey;
		}

		private void _ParseINKEY(FinSegment aINKEY)
		{
			m_nKeyType = (FinSecureKeyType)aINKEY.GetIntegerElement(2, 1);
			m_nKeyState = (FinSecureKeyState)aINKEY.GetIntegerElement(3, 1);
			m_nKeyID = aINKEY.GetIntegerElement(4, 1);
			this._GetKeyName(5, aINKEY);
			this._GetPublicKey(6, aINKEY);
			this._GetCertificate(7, aINKEY);
			// Signature counter and CID are not stored in INKEY, so a parsed key starts with -1
			// and no CID.
			m_nSignatureID = -1;
			m_vbCID = null;
		}

		private void _ParseHIISA(FinSegment aHIISA)
		{
			// The key type comes from the key-name letter: "S" and "V" map to the bank types, and
			// any other letter leaves KeyType as it was on the blank key.
			switch (aHIISA.GetStringElement(6, 4))
			{
			case "S":
				m_nKeyType = FinSecureKeyType.BankAuthenticationKey;
				break;
			case "V":
				m_nKeyType = FinSecureKeyType.BankCipheringKey;
				break;
			}
			// HIISA carries no state or ID, so a parsed bank key is marked New with ID 0.
			m_nKeyState = FinSecureKeyState.New;
			m_nKeyID = 0;
			this._GetKeyName(6, aHIISA);
			this._GetPublicKey(7, aHIISA);
			this._GetCertificate(8, aHIISA);
			m_nSignatureID = -1;
			m_vbCID = null;
		}

		////

		private void _SetKeyName(int nDEG, FinSegment aSeg)
		{
			aSeg.SetStringElement(nDEG, 1, this.m_sCountryCode); // country
			aSeg.SetStringElement(nDEG, 2, this.m_sBankCode); // BLZ
			aSeg.SetStringElement(nDEG, 3, this.m_sUserID); // user ID
			// The type letter is derived from KeyType; _GetKeyName does not read it back, so a
			// parsed type must come from elsewhere in the segment.
			aSeg.SetStringElement(nDEG, 4, this.KeyTypeLetter);
			aSeg.SetIntegerElement(nDEG, 5, this.m_nKeyNumber); // key number
			aSeg.SetIntegerElement(nDEG, 6, this.m_nKeyVersion); // key version
		}

		private void _GetKeyName(int nDEG, FinSegment aSeg)
		{
			this.m_sCountryCode = aSeg.GetStringElement(nDEG, 1);
			this.m_sBankCode = aSeg.GetStringElement(nDEG, 2);
			this.m_sUserID = aSeg.GetStringElement(nDEG, 3);
			this.m_nKeyNumber = aSeg.GetIntegerElement(nDEG, 5);
			this.m_nKeyVersion = aSeg.GetIntegerElement(nDEG, 6);
		}
		

		private void _SetPublicKey(int nDEG, FinSegment aSeg)
		{
			// Element 1 is "6" for the signature and authentication types and "5" for all others,
			// including ciphering keys.
			if (m_nKeyType == FinSecureKeyType.BankAuthenticationKey || m_nKeyType == FinSecureKeyType.UserAuthenticationKey || m_nKeyType == FinSecureKeyType.UserSignatureKey || m_nKeyType == FinSecureKeyType.TempAuthenticationKey)
 				aSeg.SetStringElement(nDEG, 1, "6"); // asymmetric key
			else
				aSeg.SetStringElement(nDEG, 1, "5"); // asymmetric key

			aSeg.SetIntegerElement(nDEG, 2, (int)m_nOperationMode);
			aSeg.SetStringElement(nDEG, 3, "10"); // RSA
			aSeg.SetStringElement(nDEG, 5, "12"); // modulus
			aSeg.SetStringElement(nDEG, 7, "13"); // exponent

			byte[] vb;
			// Modulus and exponent go to elements 4 and 6 only when a key exists; elements 5 and 7
			// are labelled regardless.
			vb = this.GetPublicModulus();
			if (vb != null)
				aSeg.SetBinaryElement(nDEG, 4, vb);
			vb = this.GetPublicExponent();
			if (vb != null)
				aSeg.SetBinaryElement(nDEG, 6, vb);
		}

		private void _GetPublicKey(int nDEG, FinSegment aSeg)
		{
			// Reset first so a segment without a modulus leaves no RSA object and KeyLength at the
			// default 96.
			m_aRSA = null;
			m_nKeyLength = FinSecureKey.DEFAULTKEYLENGTH;

			FinByteBuffer aPubMod = aSeg.GetBinaryElement(nDEG, 4);
			FinByteBuffer aPubExp = aSeg.GetBinaryElement(nDEG, 6);
			if (aPubMod != null)
			{
				CryNN PubMod = null;
				CryNN PubExp = null;
				PubMod = CryNN.Decode(aPubMod.Bytes, aPubMod.Offset, aPubMod.Length);
				if (aPubExp != null)
					PubExp = CryNN.Decode(aPubExp.Bytes, aPubExp.Offset, aPubExp.Length);
				else
					PubExp = CryNN.NNFERMAT4;
				// KeyLength follows the modulus size but never drops below 96, e.g. a 64-byte
				// modulus gives 96 and a 128-byte modulus 128.
				m_nKeyLength = PubMod.Bytes;
				if (m_nKeyLength < FinSecureKey.DEFAULTKEYLENGTH)
					m_nKeyLength = FinSecureKey.DEFAULTKEYLENGTH;
				m_aRSA = new CryRSA(PubMod, PubExp, null);
			}

			// The operation mode is read even when there is no modulus, as _SetPublicKey always
			// writes it.
			m_nOperationMode = (FinOperationMode)aSeg.GetIntegerElement(nDEG, 2);
		}

		private void _SetCertificate(int nDEG, FinSegment aSeg)
		{
			// Without a certificate the whole group is left out, including the type.
			if (m_vbCertificate != null)
			{
				aSeg.SetIntegerElement(nDEG, 1, m_nCertificateType);
				aSeg.SetBinaryElement(nDEG, 2, m_vbCertificate);
			}
		}

		private void _GetCertificate(int nDEG, FinSegment aSeg)
		{
			// Presence is judged by element 2; without it the type resets to 0 and the certificate
			// to null, so nothing from before the parse is kept.
			FinByteBuffer aCert = aSeg.GetBinaryElement(nDEG, 2);
			if (aCert != null)
			{
				m_nCertificateType = aSeg.GetIntegerElement(nDEG, 1);
				m_vbCertificate = aCert.ToArray();
			}
			else
			{
				m_nCertificateType = 0;
				m_vbCertificate = null;
			}
		}

		////

		/// <summary>
		/// Get signature scheme CRY object based on operation mode
		/// </summary>
		private CrySignature _GetSignatureScheme()
		{
			// ISO9796_2 maps to the DINSIG class; ZeroPad and any other mode throw, so a key in a
			// key-exchange-only mode cannot sign.
			switch (m_nOperationMode)
			{
			case FinOperationMode.ISO9796_1:
				return new CrySignatureISO9796(m_aRSA);
			case FinOperationMode.ISO9796_2:
				return new CrySignatureDINSIG(m_aRSA);
			case FinOperationMode.PKCS1:
				return new CrySignaturePKCS(m_aRSA);
			default:
				throw new InvalidOperationException();
			}
		}

		/// <summary>
		/// Get digest algorithm CRY enumerator based on operation mode
		/// </summary>
		private CryDigestAlgorithm _GetDigestAlgorithm()
		{
			if (m_nOperationMode == FinOperationMode.PKCS1) // PKCS1_5
				return CryDigestAlgorithm.Sha1;
			else
				return CryDigestAlgorithm.RipeMD160;
		}

		/// <summary>
		/// Get key exchange CRY object based on operation mode
		/// </summary>
		private CryKeyExchange _GetKeyExchange()
		{
			// Only ZeroPad and PKCS1 have key-exchange objects, so PKCS1 is the one mode valid for
			// both signing and key exchange.
			switch (m_nOperationMode)
			{
			case FinOperationMode.ZeroPad:
				return new CryKeyExchangeZeroPad(m_aRSA);
			case FinOperationMode.PKCS1:
				return new CryKeyExchangePKCS(m_aRSA);
			default:
				throw new InvalidOperationException();
			}
		}
	}
}
