using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Galvira.FinTS;
using Galvira.SmartCard;
using Xunit;

namespace Galvira.Tests
{
	public class SmartCardTests
	{
		private static string Hex(byte[] vbData)
		{
			return CardHex.FromByteArray(vbData);
		}

		[Fact]
		public void CommandApduFourCases()
		{
			// Case 1, case 2 (Le 0 means an Le byte 00), case 3, case 4.
			Assert.Equal("0022F301", Hex(new CardCommandAPDU(0x00, 0x22, 0xF3, 0x01).GetBytes()));
			Assert.Equal("00B201CC00", Hex(new CardCommandAPDU(0x00, 0xB2, 0x01, 0xCC, 0).GetBytes()));
			Assert.Equal("00A4020C020013", Hex(new CardCommandAPDU(0x00, 0xA4, 0x02, 0x0C, new byte[] { 0x00, 0x13 }).GetBytes()));

			// The data array is kept by reference: VRN changes it and sends the same command again.
			byte[] vbArg = new byte[] { 1 };
			CardCommandAPDU aCmd = new CardCommandAPDU(0x80, 0xF0, 0x9C, 0x00, vbArg, 0x00);
			Assert.Equal("80F09C00010100", Hex(aCmd.GetBytes()));
			vbArg[0] = 6;
			Assert.Equal("80F09C00010600", Hex(aCmd.GetBytes()));
		}

		[Fact]
		public void CommandApduDataChanges()
		{
			// Data appended to a case 2 command makes it case 4 (Lc before the data, Le last).
			CardCommandAPDU aCmd = new CardCommandAPDU(0x00, 0x2A, 0x80, 0x86, 0x00);
			aCmd.AppendData(new byte[1]);
			aCmd.AppendData(new byte[] { 0xAA, 0xBB, 0xCC }, 1, 2);
			Assert.Equal("002A808603" + "00BBCC" + "00", Hex(aCmd.GetBytes()));

			// SetData with a range, as DDV sends the two halves of a block.
			byte[] vbBlock = CardHex.ToByteArray("11223344");
			aCmd = new CardCommandAPDU(0x00, 0x88, 0x00, 0x80, 0);
			aCmd.SetData(vbBlock, 2, 2);
			Assert.Equal("00880080023344" + "00", Hex(aCmd.GetBytes()));

			// More than 255 data bytes need the extended form: 00 Lc(2) data Le(2).
			aCmd = new CardCommandAPDU(0x00, 0x2A, 0x80, 0x86, new byte[] { 0x81 }, 0x00);
			aCmd.AppendData(new byte[256]);
			byte[] vbAPDU = aCmd.GetBytes();
			Assert.Equal(4 + 3 + 257 + 2, vbAPDU.Length);
			Assert.Equal("002A8086000101" + "81", Hex(vbAPDU).Substring(0, 16));
			Assert.Equal("0000", Hex(vbAPDU).Substring(2 * vbAPDU.Length - 4));
		}

		[Fact]
		public void BerTlvNestedParseAndGenerate()
		{
			// F0 { E1 { C1 "Bank", C2 "280" }, E3 { C8 "kunde1" } }
			byte[] vbRecord = CardHex.ToByteArray("F017" + "E10B" + "C10442616E6B" + "C203323830" + "E308" + "C8066B756E646531");
			int nOffset = 0;
			int nLimit = vbRecord.Length;
			CardDataObject aRoot = CardDataObject.Parse(vbRecord, ref nOffset, ref nLimit, CardDataObjectEncoding.Berlitz);

			Assert.Equal(vbRecord.Length, nOffset);
			Assert.Equal("Bank", aRoot.Find(0xE1, false).Find(0xC1, false).GetStringValue(Encoding.ASCII));
			Assert.Null(aRoot.Find(0xC8, false));
			Assert.Equal("kunde1", aRoot.Find(0xC8, true).GetStringValue(Encoding.ASCII));
			Assert.Equal(Hex(vbRecord), Hex(aRoot.Generate(CardDataObjectEncoding.Berlitz)));

			// Built the way ZKA writes a record, with a value long enough for the 81 xx length form.
			CardDataObject aBuilt = new CardDataObject(0xF0);
			CardDataObject aUser = new CardDataObject(0xE3);
			aBuilt.List.Add(aUser);
			aUser.List.Add(0xCA, new byte[200]);
			Assert.Equal("F081CE" + "E381CB" + "CA81C8" + "0000", Hex(aBuilt.Generate(CardDataObjectEncoding.Berlitz)).Substring(0, 22));
		}

		[Fact]
		public void BerTlvListPaddingAndErrors()
		{
			// Public key data: 81 82 len(2) modulus, 82 exponent; 00/FF padding is skipped.
			CardDataObjectList aList = new CardDataObjectList();
			aList.Parse(CardHex.ToByteArray("00" + "818200020102" + "FF" + "8203010001" + "0000"));
			Assert.Equal("0102", Hex(aList.Find(0x81, false).Value));
			Assert.Equal(3, aList.Find(0x82, false).Length);

			// A length beyond the data or the limit is refused.
			Assert.Throws<FormatException>(() => new CardDataObjectList().Parse(CardHex.ToByteArray("C105414243")));
			byte[] vbData = CardHex.ToByteArray("C103414243");
			int nOffset = 0;
			int nLimit = 4;
			Assert.Throws<FormatException>(() => CardDataObject.Parse(vbData, ref nOffset, ref nLimit, CardDataObjectEncoding.Berlitz));
		}

		[Fact]
		public void PinBlocks()
		{
			// DDV: BCD after the fixed 25 byte, odd last nibble keeps the F filler.
			byte[] vbTemplate = new byte[] { 0x25, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };
			CardPinControl aPin = new CardPinControl(new CardCommandAPDU(0x00, 0x20, 0x00, 0x81, vbTemplate), CardPinEncoding.Bcd, 1);
			aPin.MinLength = aPin.MaxLength = 5;
			Assert.Equal("0020008108" + "2512345FFFFFFFFF", Hex(aPin.CreateCommand("12345", null).GetBytes()));
			Assert.Equal("25FFFFFFFFFFFFFF", Hex(vbTemplate));
			Assert.Throws<ArgumentException>(() => aPin.CreateCommand("1234", null));
			Assert.Throws<ArgumentException>(() => aPin.CreateCommand("1234a", null));

			// VRN: format 2 block, control byte 2N.
			aPin = new CardPinControl(new CardCommandAPDU(0x00, 0x20, 0x00, 0x10, new byte[] { 0x20, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF }), CardPinEncoding.Fpin2, 0);
			Assert.Equal("0020001008" + "241234FFFFFFFFFF", Hex(aPin.CreateCommand("1234", null).GetBytes()));

			// GDM change: old and new PIN as ASCII in a blank-filled 16-byte template.
			byte[] vbBlank = Encoding.ASCII.GetBytes(new string(' ', 16));
			aPin = new CardPinControl(new CardCommandAPDU(0x00, 0x24, 0, 0x90, vbBlank), CardPinEncoding.GnuG2, 0x00, 8);
			Assert.Equal("0024009010" + "3132333420202020" + "3938373635202020", Hex(aPin.CreateCommand("1234", "98765").GetBytes()));
		}

		[Fact]
		public void DdvCardInReaderStandIn()
		{
			// The reader stand-in: Debian's pcscd with its vpcd driver, and stubs/DdvCard as the card in it.
			string sRoot = AppDomain.CurrentDomain.BaseDirectory;
			while (!File.Exists(Path.Combine(sRoot, "Galvira.sln")))
				sRoot = Path.GetDirectoryName(sRoot);
			string sCardExe = Path.Combine(sRoot, "stubs/DdvCard/bin/Debug/net48/DdvCard.exe");
			Assert.True(File.Exists(sCardExe), sCardExe + " missing: build Galvira.sln");
			string sCardFile = Path.GetTempFileName();
			File.WriteAllText(sCardFile, "PIN=24680\nID=67250400001234\nBANK=Kartenbank;25040000;3;hbci.example.de;;280;karl\n");

			Process aPcscd = null;
			Process aCard = null;
			try
			{
				if (FinSecurityMediaSmartCard.DetectSmartCardReaders() < 0)
					aPcscd = Process.Start(new ProcessStartInfo("pcscd", "--foreground --critical") { UseShellExecute = false });
				aCard = Process.Start(new ProcessStartInfo("mono", "\"" + sCardExe + "\" \"" + sCardFile + "\"") { UseShellExecute = false, RedirectStandardOutput = true });

				string sID = null;
				IFinSecurityMedia aMedia = null;
				for (int nTry = 0; nTry < 50 && aMedia == null; nTry++)
				{
					Thread.Sleep(200);
					aMedia = FinSecurityMediaSmartCard.DetectSmartCard(out sID);
				}
				Assert.IsType<FinSecurityMediaDDV>(aMedia);
				Assert.Equal("67250400001234", sID);

				Assert.Equal(FinAuthenticateResult.Success, aMedia.Select(sID));
				Assert.Equal(FinAuthenticateResult.BadPassphrase, aMedia.Authenticate(null, "2468"));
				Assert.Equal(FinAuthenticateResult.WrongPassphraseTwoTriesLeft, aMedia.Authenticate(null, "13579"));
				Assert.Equal(FinSecurityMediaState.Selected, aMedia.State);
				Assert.Equal(FinAuthenticateResult.Success, aMedia.Authenticate(null, "24680"));

				FinContact aContact = aMedia.ObtainContact(0);
				Assert.Equal("25040000", aContact.BankCode);
				Assert.Equal("karl", aContact.UserID);
				Assert.Equal("280", aContact.CountryCode);
				Assert.Equal("Kartenbank", aContact["BankName"]);
				Assert.Equal(FinCommService.Https, aContact.CommService);
				Assert.Equal("hbci.example.de", aContact.CommAddress);
				Assert.Null(aMedia.ObtainContact(1).BankCode);
				aMedia.Release();
			}
			finally
			{
				if (aCard != null)
					aCard.Kill();
				// SIGTERM, so that pcscd removes its socket and can start again.
				if (aPcscd != null)
					Process.Start("kill", aPcscd.Id.ToString()).WaitForExit();
				File.Delete(sCardFile);
			}
		}
	}
}
