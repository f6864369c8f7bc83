/*
 * Checks the Galvira.Crypto primitives against published test vectors and against .NET's own
 * implementations: RIPEMD-160 and SHA-1 digests, Triple DES in CBC mode with its key parity
 * helpers, MDC-2, RSA signatures in three schemes, RSA key exchange, and the encrypting file
 * streams. Expected values are written as hex and turned into bytes by Hex, so each assert
 * compares whole byte arrays. Several tests feed data in pieces or reuse an object after finishing
 * it. They therefore also fix that state starts over after HashFinal, Finalise or a new
 * Initialize.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Galvira.Crypto;
using Galvira.FinTS;
using Xunit;

namespace Galvira.Tests
{
	public class CryptoTests
	{
		/// <summary>
		/// Turns hex text into bytes, two characters per byte; the length is halved with integer
		/// division, so an odd trailing character is dropped.
		/// </summary>
		private static byte[] Hex(string sHex)
		{
			byte[] vb = new byte[sHex.Length / 2];
			for (int i = 0; i < vb.Length; i++)
				vb[i] = Convert.ToByte(sHex.Substring(2 * i, 2), 16);
			return vb;
		}

		private static byte[] RipeMD160(string sText)
		{
			// Hashes ASCII text with RIPEMD-160 without calling Initialize first, which
			// RipeMD160PublishedVector shows is allowed.
			CryRipeMD160 aHash = new CryRipeMD160();
			aHash.HashCore(Encoding.ASCII.GetBytes(sText));
			return aHash.HashFinal();
		}

		[Fact]
		public void RipeMD160PublishedVector()
		{
			// "abc"; used without Initialize(), fed in pieces, and ready again after HashFinal
			CryDigest aHash = new CryRipeMD160();
			aHash.HashCore(Encoding.ASCII.GetBytes("a"));
			// Offset 1 and count 2 take "bc" out of "xbcx", so together with the "a" before it the
			// digest covers "abc".
			aHash.HashCore(Encoding.ASCII.GetBytes("xbcx"), 1, 2);
			Assert.Equal(Hex("8eb208f7e05d987a9b044a8e98c6b087f15a0bfc"), aHash.HashFinal());
			// Hashing "abc" again on the same object after HashFinal must give the same digest, so
			// HashFinal has to leave the state ready for a new message.
			aHash.HashCore(Encoding.ASCII.GetBytes("abc"));
			Assert.Equal(Hex("8eb208f7e05d987a9b044a8e98c6b087f15a0bfc"), aHash.HashFinal());
		}

		[Fact]
		public void FinHashAlgorithmsPublishedVectors()
		{
			// SHA-1 and RIPEMD-160 of "abc" through the factory; Initialise starts a new digest
			FinByteBuffer aBuffer = new FinByteBuffer(Encoding.ASCII.GetBytes("xabcx"), 1, 3);
			// The buffer covers offset 1, length 3 of "xabcx", which is "abc", and each algorithm
			// hashes it twice.
			foreach (FinHash nHash in new FinHash[] { FinHash.Sha1, FinHash.RipeMD160 })
			{
				IFinHashAlgorithm aHash = FinHashAlgorithmFactory.CreateHashAlgorithm(nHash);
				aHash.Initialise();
				aHash.Hash(aBuffer);
				byte[] vbFirst = aHash.Finalise();
				// The second Initialise must discard the finished digest; if it did not, vbFirst
				// and the second result would differ.
				aHash.Initialise();
				aHash.Hash(aBuffer);
				Assert.Equal(vbFirst, aHash.Finalise());
				Assert.Equal(Hex(nHash == FinHash.Sha1 ? "a9993e364706816aba3e25717850c26c9cd0d89d" : "8eb208f7e05d987a9b044a8e98c6b087f15a0bfc"), vbFirst);
			}
		}

		[Fact]
		public void TrippleDESPublishedVectorWithChaining()
		{
			// FIPS 81 DES-CBC example; K1 = K2 = K3 makes 3DES single DES. Decryption is in place.
			byte[] vbKey = Hex("0123456789abcdef0123456789abcdef0123456789abcdef");
			// The 24 bytes are three 8-byte blocks, each encrypted in place; in CBC each block is
			// chained to the previous ciphertext, so the calls must go in this order.
			byte[] vbData = Encoding.ASCII.GetBytes("Now is the time for all ");
			CryTrippleDES aDes = new CryTrippleDES();
			aDes.Initialize(vbKey, Hex("1234567890abcdef"), true);
			for (int i = 0; i < 24; i += 8)
				aDes.CryptBlock(vbData, i, vbData, i);
			Assert.Equal(Hex("e5c7cdde872bf27c43e934008c389c0f683788499a7c05f6"), vbData);

			// Initializing again with false for decryption also restarts the chain from the same
			// IV, which is what lets the in-place ciphertext decrypt back.
			aDes.Initialize(vbKey, Hex("1234567890abcdef"), false);
			for (int i = 0; i < 24; i += 8)
				aDes.CryptBlock(vbData, i, vbData, i);
			Assert.Equal("Now is the time for all ", Encoding.ASCII.GetString(vbData));
		}

		[Fact]
		public void TrippleDESTwoKeysMatchDotNetAndParity()
		{
			// 16-byte key = K1 K2 K1, no IV = zero IV, CBC: the same as .NET's TripleDES
			byte[] vbKey = CryTrippleDES.GenerateKeys(2);
			// Two 8-byte keys give 16 bytes, and GenerateKeys sets odd parity on each byte.
			Assert.Equal(16, vbKey.Length);
			Assert.True(CryTrippleDES.IsOddParity(vbKey));
			byte[] vbPlain = Encoding.ASCII.GetBytes("sixteen bytes!!!");
			byte[] vbCrypt = new byte[16];
			CryTrippleDES aDes = new CryTrippleDES();
			// A null IV acts as eight zero bytes, matching the new byte[8] IV given to .NET below.
			aDes.Initialize(vbKey, null, true);
			aDes.CryptBlock(vbPlain, 0, vbCrypt, 0);
			aDes.CryptBlock(vbPlain, 8, vbCrypt, 8);

			TripleDES aNet = TripleDES.Create();
			aNet.Mode = CipherMode.CBC;
			aNet.Padding = PaddingMode.None;
			// .NET also takes a 16-byte key as K1 K2 K1, and PaddingMode.None keeps its output at
			// exactly the two blocks.
			Assert.Equal(aNet.CreateEncryptor(vbKey, new byte[8]).TransformFinalBlock(vbPlain, 0, 16), vbCrypt);

			// Parity is per byte: 0x00 has no set bits and 0x03 and 0xFF an even count, so their
			// lowest bit is flipped, giving 0x01, 0x02 and 0xFE; 0x80 has one bit and stays.
			byte[] vb = { 0x00, 0x03, 0xFF, 0x80 };
			Assert.False(CryTrippleDES.IsOddParity(vb));
			CryTrippleDES.MakeOddParity(vb);
			Assert.Equal(new byte[] { 0x01, 0x02, 0xFE, 0x80 }, vb);
		}

		[Fact]
		public void MDC2PublishedVectors()
		{
			// whole blocks (OpenSSL's test) and a zero-padded partial last block, fed in two parts
			CryMDC2 aMDC2 = new CryMDC2();
			aMDC2.Initialize();
			// 24 bytes are three whole 8-byte blocks, so the padding type has nothing to add here.
			aMDC2.HashCore(Encoding.ASCII.GetBytes("Now is the time for all "));
			Assert.Equal(Hex("42e50cd224baceba760bdd2bd409281a"), aMDC2.HashFinal(CryHashPadType.ZeroPadding));

			// No Initialize comes before this message, so it relies on HashFinal having reset the
			// state. The 20 and 23 bytes give 43: five whole blocks and three bytes that
			// ZeroPadding fills out.
			aMDC2.HashCore(Encoding.ASCII.GetBytes("The quick brown fox "));
			aMDC2.HashCore(Encoding.ASCII.GetBytes("jumps over the lazy dog"));
			Assert.Equal(Hex("000ed54e093d61679aefbeae05bfe33a"), aMDC2.HashFinal(CryHashPadType.ZeroPadding));
		}

		[Fact]
		public void ISO9796PublishedVector()
		{
			// ISO 9796-1 example (as in Bouncy Castle's ISO9796Test, test 2): 513-bit modulus, e = 3
			CryRSA aKey = new CryRSA(
				CryNN.Decode(Hex("0100000000000000000000000000000000bba2d15dbb303c8a21c5ebbcbae52b7125087920dd7cdf358ea119fd66fb064012ec8ce692f0a0b8e8321b041acd40b7")),
				CryNN.Decode(new byte[] { 3 }),
				CryNN.Decode(Hex("2aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaac9f0783a49dd5f6c5af651f4c9d0dc9281c96a3f16a85f9572d7cc3f2d0f25a9dbf1149e4cdc32273faadd3fda5dcda7")));
			// The 32-byte message is passed to EncodeHash in place of a digest, with RIPEMD-160
			// named as its algorithm.
			byte[] vbMessage = Hex("fedcba9876543210fedcba9876543210fedcba9876543210fedcba9876543210");
			CrySignature aSig = new CrySignatureISO9796(aKey);
			byte[] vbEncoded = aSig.EncodeHash(vbMessage, CryDigestAlgorithm.RipeMD160);
			byte[] vbSignature = aSig.Sign(vbEncoded);
			// A fixed expected signature holds only because encoding and signing give the same
			// bytes on every run; Verify then checks that the same key accepts it.
			Assert.Equal(Hex("00319bb9becb49f3ed1bca26d0fcf09b0b0a508e4d0bd43b350f959b72cd25b3af47d608fdcd248eada74fbe19990dbeb9bf0da4b4e1200243a14e5cab3f7e610c"), vbSignature);
			Assert.True(aSig.Verify(vbEncoded, vbSignature));
		}

		[Fact]
		public void GeneratedKeySignsAndVerifiesWithEachScheme()
		{
			// 768 bits make a 96-byte modulus, the length each signature and key exchange block is
			// checked against.
			CryRSA aKey = CryRSA.Generate(768, CryNN.NNFERMAT4);
			// A copy with only the modulus and public exponent and a null private part, used to
			// verify and to show that signing needs the private key.
			CryRSA aPublic = new CryRSA(aKey.Modulus, aKey.PublicExponent, null);
			Assert.Equal(96, aKey.ModulusBytes);
			byte[] vbHash = RipeMD160("abc");
			byte[] vbOther = RipeMD160("abd");
			Func<CryRSA, CrySignature>[] vaSchemes = {
				k => new CrySignatureISO9796(k), k => new CrySignatureDINSIG(k), k => new CrySignaturePKCS(k) };
			// Each scheme signs with the full key and verifies with the public one. It must reject
			// the hash of "abd" and throw InvalidOperationException when asked to sign without a
			// private part.
			foreach (Func<CryRSA, CrySignature> aScheme in vaSchemes)
			{
				CrySignature aSig = aScheme(aKey);
				byte[] vbSignature = aSig.Sign(aSig.EncodeHash(vbHash, CryDigestAlgorithm.RipeMD160));
				Assert.Equal(96, vbSignature.Length);
				CrySignature aVerifier = aScheme(aPublic);
				Assert.True(aVerifier.Verify(aVerifier.EncodeHash(vbHash, CryDigestAlgorithm.RipeMD160), vbSignature));
				Assert.False(aVerifier.Verify(aVerifier.EncodeHash(vbOther, CryDigestAlgorithm.RipeMD160), vbSignature));
				Assert.Throws<InvalidOperationException>(() => aVerifier.Sign(aVerifier.EncodeHash(vbHash, CryDigestAlgorithm.RipeMD160)));
			}
		}

		[Fact]
		public void PKCSSignatureVerifiesWithDotNet()
		{
			// SHA-1 DigestInfo and EMSA-PKCS1-v1_5 as .NET checks them
			CryRSA aKey = CryRSA.Generate(1024, CryNN.NNFERMAT4);
			byte[] vbHash = new SHA1Managed().ComputeHash(Encoding.ASCII.GetBytes("abc"));
			CrySignature aSig = new CrySignaturePKCS(aKey);
			byte[] vbSignature = aSig.Sign(aSig.EncodeHash(vbHash, CryDigestAlgorithm.Sha1));
			RSAParameters aParams = new RSAParameters();
			aParams.Modulus = aKey.Modulus.ToBytes();
			aParams.Exponent = aKey.PublicExponent.ToBytes();
			// Importing only modulus and exponent gives .NET a public key, which is enough to
			// verify; VerifyHash builds the SHA-1 DigestInfo itself, so a match means
			// CrySignaturePKCS encoded it the same way.
			RSACryptoServiceProvider aRSA = new RSACryptoServiceProvider();
			aRSA.ImportParameters(aParams);
			Assert.True(aRSA.VerifyHash(vbHash, CryptoConfig.MapNameToOID("SHA1"), vbSignature));
		}

		[Fact]
		public void KeyExchangeDecryptsToTheSameKey()
		{
			CryRSA aKey = CryRSA.Generate(768, CryNN.NNFERMAT4);
			byte[] vbSessionKey = CryTrippleDES.GenerateKeys(2);
			// Each scheme must encrypt to a 96-byte block and decode back to the 16-byte session
			// key.
			foreach (CryKeyExchange aKex in new CryKeyExchange[] { new CryKeyExchangeZeroPad(aKey), new CryKeyExchangePKCS(aKey) })
			{
				byte[] vbCrypt = aKex.Encrypt(aKex.EncodeKey(vbSessionKey));
				Assert.Equal(96, vbCrypt.Length);
				Assert.Equal(vbSessionKey, aKex.DecodeKey(aKex.Decrypt(vbCrypt)));
			}
			// a PKCS block that is not type 2 is refused
			Assert.Throws<CryptographicException>(() => new CryKeyExchangePKCS(aKey).DecodeKey(new CryKeyExchangeZeroPad(aKey).EncodeKey(vbSessionKey)));
		}

		[Fact]
		public void StreamsRoundTrip()
		{
			byte[] vbKey = CryTrippleDES.GenerateKeys(3);
			// The lengths 0, 7, 8 and 1000 give 8, 8, 16 and 1008 encrypted bytes by (n / 8 + 1) *
			// 8, so a length that is already a multiple of 8 gains a whole block of padding.
			foreach (int nLength in new int[] { 0, 7, 8, 1000 })
			{
				byte[] vbData = new byte[nLength];
				// Seeding Random with the length makes each case's data the same on every run.
				new Random(nLength).NextBytes(vbData);
				MemoryStream aFile = new MemoryStream();
				Stream aOut = new CryOutputStream(aFile, vbKey);
				aOut.Write(vbData, 0, nLength);
				aOut.Flush();		// as XmlTextWriter does before Close: no padding yet
				aOut.Close();
				aOut.Close();		// the second Close (using) does nothing
				byte[] vbCrypt = aFile.ToArray();
				Assert.Equal((nLength / 8 + 1) * 8, vbCrypt.Length);

				MemoryStream aRead = new MemoryStream();
				using (Stream aIn = new CryInputStream(new MemoryStream(vbCrypt), vbKey))
				{
					// A 5-byte buffer does not line up with the 8-byte blocks, so reads must carry
					// partial blocks over between calls.
					byte[] vb = new byte[5];
					int n;
					while ((n = aIn.Read(vb, 0, vb.Length)) > 0)
						aRead.Write(vb, 0, n);
				}
				Assert.Equal(vbData, aRead.ToArray());
			}
		}
	}
}
