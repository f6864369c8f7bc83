/*
 * Builds RDH, FST and SIZ key files and checks that the program reads them. The RDH file comes
 * from the program's own writer; the FST and SIZ files are assembled byte by byte, using local
 * helpers for RIPEMD-160, MDC-2, 3DES-CBC and each format's length-prefixed framing. Imports go
 * through Contacts.AddContactsFromRDHFile, while an Application.Idle handler answers the modal
 * dialogs as a user would. Each test checks that a wrong passphrase is refused, the right one is
 * accepted, and the keys obtained work for encryption or signing. All tests share one 768-bit RSA
 * key pair.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Galvira.Crypto;
using Galvira.FinModel;
using Galvira.FinTS;
using Galvira.LanteNo;
using Xunit;

namespace Galvira.Tests
{
	public class KeyFileTests
	{
		/// <summary>
		/// Code page 1252 encodes the single-byte text fields and passphrases.
		/// </summary>
		private static readonly Encoding g_aAnsi = Encoding.GetEncoding(1252);
		/// <summary>
		/// The 768-bit key gives a 96-byte modulus and 48-byte P and Q, the sizes the SIZ layout
		/// below depends on.
		/// </summary>
		private static readonly RSAParameters g_aKey = new RSACryptoServiceProvider(768).ExportParameters(true);

		private static Model _NewModel(string sDir)
		{
			// The model gets a password and becomes the application model, so the import code
			// works against it.
			Model aModel = new Model(sDir);
			aModel.InitPassword("pw");
			FinApplication.SetModel(aModel);
			return aModel;
		}

		// Answers the passphrase dialog with sPass and closes any message box, as a user would.
		private static int _Import(Model aModel, string sFile, string sPass, out int nBoxes)
		{
			int nShown = 0;
			// Idle fires while a modal dialog pumps messages. OpenForms is copied because closing
			// forms changes the collection. A SecretCredentialForm gets sPass typed into its '*'
			// boxes; any other modal form counts as a message box. Every modal form is closed with
			// OK.
			EventHandler hIdle = delegate
			{
				foreach (Form aForm in new System.Collections.ArrayList(Application.OpenForms))
				{
					if (!aForm.Modal)
						continue;
					if (aForm is SecretCredentialForm)
						foreach (Control aCtl in aForm.Controls)
							if (aCtl is TextBox && ((TextBox)aCtl).PasswordChar == '*')
								aCtl.Text = sPass;
					if (!(aForm is SecretCredentialForm))
						nShown++;
					aForm.DialogResult = DialogResult.OK;
				}
			};
			Application.Idle += hIdle;
			try
			{
				return aModel.Contacts.AddContactsFromRDHFile(sFile);
			}
			finally
			{
				Application.Idle -= hIdle;
				// nBoxes is set in finally, so the count is reported even if the import throws.
				nBoxes = nShown;
			}
		}

		// A key file made by the program's own RDH code, imported as Contacts > "From file" does it; a later
		// dialog authenticates the contact against the same file.
		[Fact]
		public void RdhFileFromOwnCodeImportedAsContactsView()
		{
			// A unique directory keeps runs apart and is deleted at the end.
			string sDir = Path.Combine(Path.GetTempPath(), "GalviraKeyFile" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(sDir);
			string sFile = Path.Combine(sDir, "karl.rdh");

			FinSecurityMediaRDH aRDH = new FinSecurityMediaRDH();
			aRDH.Create(sFile, null, "Geheim1");
			FinContact aBank = aRDH.CreateContact();
			aBank.BankCode = "37040044";
			aBank.UserID = "karl";
			aBank["DefaultCustID"] = "4711";
			aBank.SetCommService(FinCommService.TcpIp, "hbci.example.de", null);
			aRDH.StoreContact(0, aBank);
			aRDH.GenerateKey(aBank, FinSecureKeyType.UserCipheringKey, 96, 1, 1);
			aRDH.GenerateKey(aBank, FinSecureKeyType.UserAuthenticationKey, 96, 1, 1);
			// Release lets go of the file so the import can open it.
			aRDH.Release();

			Model aModel = _NewModel(sDir);
			int nBoxes;
			// With the wrong passphrase nothing is imported and one message box is shown.
			Assert.Equal(0, _Import(aModel, sFile, "Geheim2", out nBoxes));
			Assert.Equal(1, nBoxes);
			// With the right passphrase one contact is imported and no box appears.
			Assert.Equal(1, _Import(aModel, sFile, "Geheim1", out nBoxes));
			Assert.Equal(0, nBoxes);

			// The contact is found by the key file's name.
			FinContact aContact = ((OnlineContactFinTS)aModel.Contacts.FindContact("karl.rdh")).FinContact;
			Assert.Equal("37040044", aContact.BankCode);
			Assert.Equal("karl", aContact.UserID);
			Assert.Equal("4711", aContact["DefaultCustID"]);
			Assert.Equal("hbci.example.de", aContact.CommAddress);
			Assert.Equal(FinSecurityMediaType.KeyFile, aContact.SecurityMediaType);
			Assert.Equal(sFile, aContact.SecurityMediaID);
			// On the imported contact, a wrong attempt must not spoil the next, correct one.
			Assert.Equal(FinAuthenticateResult.WrongPassphrase, aContact.Authenticate("Geheim2"));
			Assert.Equal(FinAuthenticateResult.Success, aContact.Authenticate("Geheim1"));
			Assert.NotNull(aContact.SecurityMedia.ObtainKey(aContact, FinSecureKeyType.UserAuthenticationKey, 999, 999));
			aContact.Release();
			Directory.Delete(sDir, true);
		}

		private static byte[] _Cat(params byte[][] vvb)
		{
			MemoryStream aStream = new MemoryStream();
			foreach (byte[] vb in vvb)
				aStream.Write(vb, 0, vb.Length);
			return aStream.ToArray();
		}

		/// <summary>
		/// All parts are hashed as one input, so _Rmd(a, b) equals the hash of a followed by b.
		/// </summary>
		private static byte[] _Rmd(params byte[][] vvb)
		{
			CryRipeMD160 aHash = new CryRipeMD160();
			aHash.HashCore(_Cat(vvb));
			return aHash.HashFinal();
		}

		/// <summary>
		/// Encrypts a copy in place in 8-byte blocks. The input length must be a multiple of 8,
		/// because any partial block at the end would not be processed.
		/// </summary>
		private static byte[] _Crypt(byte[] vbKey, byte[] vbIV, byte[] vbPlain)
		{
			byte[] vb = (byte[])vbPlain.Clone();
			CryTrippleDES aDES = new CryTrippleDES();
			aDES.Initialize(vbKey, vbIV, true);
			for (int n = 0; n < vb.Length; n += 8)
				aDES.CryptBlock(vb, n, vb, n);
			return vb;
		}

		// FST: 3DES-CBC with key and IV taken from the 20-byte hash vbT, padded with 1..8 bytes.
		private static byte[] _FstCrypt(byte[] vbPlain, byte[] vbT)
		{
			// Padding trace: 5 bytes give (0+1)*8 = 8 with a last byte of 3; 8 bytes give 16 with
			// a last byte of 8. There is always 1 to 8 bytes of padding, zeros except the count in
			// the last byte.
			byte[] vb = new byte[(vbPlain.Length / 8 + 1) * 8];
			Buffer.BlockCopy(vbPlain, 0, vb, 0, vbPlain.Length);
			vb[vb.Length - 1] = (byte)(vb.Length - vbPlain.Length);
			// The key comes from hash bytes 2–9 and 11–18; the IV mixes hash bytes 0, 1, 10 and
			// 19.
			byte[] vbKey = new byte[16];
			Buffer.BlockCopy(vbT, 2, vbKey, 0, 8);
			Buffer.BlockCopy(vbT, 11, vbKey, 8, 8);
			byte[] vbIV = { (byte)(vbT[1] ^ vbT[19]), vbT[1], (byte)(vbT[10] ^ vbT[1]), vbT[10],
				(byte)(vbT[0] ^ vbT[10]), vbT[0], (byte)(vbT[19] ^ vbT[0]), vbT[19] };
			return _Crypt(vbKey, vbIV, vb);
		}

		// FST entry: 12-byte length, selector, '+', 12-byte length, data
		private static byte[] _FstEntry(string sSelector, byte[] vbData)
		{
			// Example: selector "PSID~FILL" produces "(0000000009)PSID~FILL+(" followed by the
			// data length in the same ten-digit form and then the data.
			return _Cat(g_aAnsi.GetBytes("(" + sSelector.Length.ToString("D10") + ")" + sSelector + "+("
				+ vbData.Length.ToString("D10") + ")"), vbData);
		}

		private static byte[] _FstUserKey(byte[] vbT, string sUse, byte[] vbModulus, byte[] vbPrivate)
		{
			// Each key component is encrypted under the hash of vbT plus a one-byte tag, which is
			// also stored in front of it (4 or 5). The whole segment, behind 20 zero bytes, is
			// then encrypted under the hash of vbT.
			FinSegment aKey = new FinSegment("XIRSAK", 1);
			aKey.SetStringElement(2, 1, "280");
			aKey.SetStringElement(2, 2, "10020030");
			aKey.SetStringElement(2, 3, "hans01");
			aKey.SetStringElement(2, 4, sUse);
			aKey.SetIntegerElement(2, 5, 1);
			aKey.SetIntegerElement(2, 6, 2);
			aKey.SetStringElement(3, 1, "U");
			aKey.SetBinaryElement(4, 1, new byte[] { 4 });
			aKey.SetBinaryElement(4, 2, _FstCrypt(vbModulus, _Rmd(vbT, new byte[] { 4 })));
			aKey.SetBinaryElement(4, 3, _FstCrypt(vbModulus, _Rmd(vbT, new byte[] { 4 })));
			aKey.SetBinaryElement(5, 1, new byte[] { 5 });
			aKey.SetBinaryElement(5, 2, _FstCrypt(vbPrivate, _Rmd(vbT, new byte[] { 5 })));
			return _FstCrypt(_Cat(new byte[20], aKey.GenerateBytes().ToArray()), _Rmd(vbT));
		}

		[Fact]
		public void FstFileBuiltFromReaderFormat()
		{
			// vbT is the file key. vbTeas is derived from the passphrase, the salt and the user
			// name, so only "richtig" yields the key that unlocks the B~3 entry.
			byte[] vbSalt = g_aAnsi.GetBytes("B1-Salz-0123456789");
			byte[] vbT = _Rmd(g_aAnsi.GetBytes("Dateischluessel"));
			byte[] vbTeas = _Rmd(g_aAnsi.GetBytes("richtig"), vbSalt, g_aAnsi.GetBytes("hans"));
			// B~1 stores the salt in plain form; B~2 holds a hash of salt and user name under the
			// file key; B~3 holds vbT under the passphrase key; the two RSAKEY entries hold the
			// user keys.
			byte[] vbBody = _Cat(_FstEntry("PSID~SSBD|B~1", vbSalt),
				_FstEntry("PSID~SSBD|B~2", _FstCrypt(_Cat(new byte[20], _Rmd(vbSalt, g_aAnsi.GetBytes("hans"))), _Rmd(vbT))),
				_FstEntry("PSID~SSBD|B~3", _FstCrypt(_Cat(new byte[20], vbT), _Rmd(vbTeas))),
				_FstEntry("PSID~RSAKEY|V~A", _FstUserKey(vbT, "V", g_aKey.Modulus, g_aKey.D)),
				_FstEntry("PSID~RSAKEY|S~A", _FstUserKey(vbT, "S", g_aKey.Modulus, g_aKey.D)));

			// The filler is varied until the file starts with the SIZ tag F1 and the SIZ probe throws on it;
			// the import must still go on to FST.
			string sDir = Path.Combine(Path.GetTempPath(), "GalviraKeyFile" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(sDir);
			string sFile = Path.Combine(sDir, "HBCIhans.fst");
			byte[] vbFill = new byte[65536];
			// The counter in the filler's first four bytes changes the hash of the contents, which
			// is written in front of them. The loop leaves only once the hash starts with 0xF1 and
			// the SIZ probe throws FinSecurityException, so the file then looks like SIZ at first
			// sight.
			for (int n = 0; ; n++)
			{
				BitConverter.GetBytes(n).CopyTo(vbFill, 0);
				byte[] vbAll = _Cat(vbBody, _FstEntry("PSID~FILL", vbFill));
				byte[] vbHash = _Rmd(vbAll);
				if (vbHash[0] != 0xF1)
					continue;
				File.WriteAllBytes(sFile, _Cat(vbHash, vbAll));
				try
				{
					new FinSecurityMediaSIZ().Select(sFile);
				}
				catch (FinSecurityException)
				{
					break;
				}
			}

			// The user name comes from the file name.
			Model aModel = _NewModel(sDir);
			int nBoxes;
			Assert.Equal(0, _Import(aModel, sFile, "falsch", out nBoxes));
			Assert.Equal(1, _Import(aModel, sFile, "richtig", out nBoxes));
			FinContact aContact = ((OnlineContactFinTS)aModel.Contacts.FindContact("HBCIhans.fst")).FinContact;
			// The SIZ probe failed, so the file is opened as FST.
			Assert.IsType<FinSecurityMediaFST>(aContact.SecurityMedia);
			Assert.Equal("10020030", aContact.BankCode);
			Assert.Equal("hans01", aContact.UserID);
			Assert.Equal("hans", aContact["UserName"]);

			// A wrong passphrase must leave the file data as read for the next try.
			Assert.Equal(FinAuthenticateResult.WrongPassphrase, aContact.Authenticate("falsch"));
			Assert.Equal(FinAuthenticateResult.Success, aContact.Authenticate("richtig"));
			FinSecureKey aKey = aContact.SecurityMedia.ObtainKey(aContact, FinSecureKeyType.UserCipheringKey, 999, 999);
			// Encrypting and then decrypting three bytes must give them back.
			Assert.Equal(new byte[] { 1, 2, 3 }, aKey.Decrypt(aKey.Encrypt(new byte[] { 1, 2, 3 })));
			aContact.Release();
			Directory.Delete(sDir, true);
		}

		private static byte[] _Field(string s, int nLength)
		{
			// Fixed-width field padded with zeros. Text longer than nLength does not fit the
			// array, and GetBytes throws.
			byte[] vb = new byte[nLength];
			g_aAnsi.GetBytes(s, 0, s.Length, vb, 0);
			return vb;
		}

		private static byte[] _Obj(int nTag, params byte[][] vvb)
		{
			byte[] vb = _Cat(vvb);
			// One tag byte and a 16-bit big-endian length, then the body. The body must stay under
			// 65536 bytes for the two length bytes to hold its size.
			return _Cat(new byte[] { (byte)nTag, (byte)(vb.Length >> 8), (byte)vb.Length }, vb);
		}

		// SIZ private key: P and Q, 3DES-CBC under the MDC-2 hash of passphrase and user name.
		private static byte[] _SizKey(int nType, byte[] vbKey)
		{
			// Plain text is 10 + 14 + 48 + 48 = 120 bytes, a multiple of 8, so _Crypt needs no
			// padding.
			byte[] vbPlain = _Cat(new byte[10], new byte[] { 1, 3, 0, 0x28, 0, 0, 0, 24, 384 >> 8, 384 & 0xFF, 0, 72, 384 >> 8, 384 & 0xFF }, g_aKey.P, g_aKey.Q);
			byte[] vbCrypt = _Crypt(vbKey, null, vbPlain);
			// A 287-byte header whose first two bytes carry the big-endian total of 287 + 120 =
			// 407. Byte 14 holds the key type, the modulus sits at offset 183, and byte 280 holds
			// 120 - 16 = 104.
			byte[] vbHead = new byte[15 + 272];
			vbHead[0] = (byte)((vbHead.Length + vbCrypt.Length) >> 8);
			vbHead[1] = (byte)(vbHead.Length + vbCrypt.Length);
			vbHead[14] = (byte)nType;
			Buffer.BlockCopy(g_aKey.Modulus, 0, vbHead, 15 + 136 + 32, 96);
			vbHead[15 + 265] = (byte)(vbCrypt.Length - 16);
			return _Cat(vbHead, vbCrypt);
		}

		[Fact]
		public void SizFileBuiltFromReaderFormat()
		{
			CryMDC2 aMDC2 = new CryMDC2();
			aMDC2.HashCore(g_aAnsi.GetBytes("richtig"));
			aMDC2.HashCore(g_aAnsi.GetBytes("HANS"));
			// The key is the MDC-2 hash of the passphrase followed by the upper-case user name.
			// Odd parity is then set on each byte, as DES keys require.
			byte[] vbKey = aMDC2.HashFinal(CryHashPadType.ZeroPadding);
			CryTrippleDES.MakeOddParity(vbKey);

			// Fixed-width, zero-padded fields. The bank name and the address are read back below
			// as BankName and CommAddress.
			byte[] vbF4 = _Cat(_Field("280", 3), _Field("10020030", 8), _Field("Musterbank", 20), _Field("hans01", 30),
				_Field("Hans", 30), new byte[] { 0, 7, 3 }, _Field("hbci.musterbank.de", 28), new byte[3]);
			// The user name "HANS" matches the one hashed into the key, followed by two private
			// keys of types 0 and 1.
			byte[] vbF3 = _Cat(new byte[] { 0, 1, 1, 2, 3 }, new byte[8], _Field("HANS", 8), _Field("7", 12), new byte[] { 0, 2 }, new byte[18],
				_SizKey(0, vbKey), _SizKey(1, vbKey));
			string sFile = Path.GetTempFileName();
			// An outer F1 object holding F2, F4 and F3 in that order.
			File.WriteAllBytes(sFile, _Obj(0xF1, _Obj(0xF2, new byte[] { 1, 2 }), _Obj(0xF4, vbF4), _Obj(0xF3, vbF3)));

			// SelectKeyFile picks the media type from the file's content.
			IFinSecurityMedia aMedia = FinSecurityMediaKeyFile.SelectKeyFile(sFile);
			Assert.IsType<FinSecurityMediaSIZ>(aMedia);
			// Authentication is done before any contact is obtained, so no contact is passed.
			Assert.Equal(FinAuthenticateResult.WrongPassphrase, aMedia.Authenticate(null, "falsch"));
			Assert.Equal(FinAuthenticateResult.Success, aMedia.Authenticate(null, "richtig"));
			FinContact aContact = aMedia.ObtainContact(0);
			Assert.Equal("10020030", aContact.BankCode);
			Assert.Equal("hans01", aContact.UserID);
			Assert.Equal("Musterbank", aContact["BankName"]);
			Assert.Equal("hbci.musterbank.de", aContact.CommAddress);
			FinSecureKey aCip = aMedia.ObtainKey(aContact, FinSecureKeyType.UserCipheringKey, 999, 999);
			Assert.Equal(new byte[] { 1, 2, 3 }, aCip.Decrypt(aCip.Encrypt(new byte[] { 1, 2, 3 })));
			FinSecureKey aAuth = aMedia.ObtainKey(aContact, FinSecureKeyType.UserAuthenticationKey, 999, 999);
			// A round trip of signing and verifying a RIPEMD-160 hash checks the authentication
			// key.
			byte[] vbHash = _Rmd(new byte[] { 1, 2, 3 });
			Assert.True(aAuth.Verify(vbHash, aAuth.SignHash(vbHash)));
			aMedia.Release();
			File.Delete(sFile);
		}
	}
}
