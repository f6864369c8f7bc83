/*
 * Exercises FinContact and what it stores and creates: saving a contact in a FinContactFolder and
 * loading it back, its protocol defaults, the communication service and filter it builds, the XML
 * round trip of remittances and standing orders, DTAUS record layout, and a dialog init against a
 * small server thread over TCP and over HTTP. Round trips are judged by comparing the written form
 * of the original with that of the copy read back, as Latin-1 bytes or as UTF-8 XML text. Both
 * dialog tests go through _InitDialog, which starts their server thread, runs the init and checks
 * the request the thread captured.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Galvira.FinTS;
using Galvira.Swift;
using Xunit;

namespace GalviraTests
{
	public class FinContactTests
	{
		/// <summary>
		/// Returns the single contact found in the folder; the assert inside the loop fails if a
		/// second one is listed, and the one after it if none is.
		/// </summary>
		private static FinContact _LoadOnly(string sDir)
		{
			FinContact aLoaded = null;
			foreach (FinContact c in new FinContactFolder(sDir, ".xml"))
			{
				Assert.Null(aLoaded);
				aLoaded = c;
			}
			Assert.NotNull(aLoaded);
			return aLoaded;
		}

		/// <summary>
		/// Writes BPD and then UPD into one stream and reads it as Latin-1, which maps each byte to
		/// one char, so equal strings mean equal bytes.
		/// </summary>
		private static string _Bytes(FinBankParamData aBPD, FinUserParamData aUPD)
		{
			MemoryStream aStream = new MemoryStream();
			aBPD.Write(aStream);
			aUPD.Write(aStream);
			return g_aLatin1.GetString(aStream.ToArray());
		}

		[Fact]
		public void ContactStoredInFolderLoadsEqualAndKeepsLaterChanges()
		{
			string sDir = Path.Combine(Path.GetTempPath(), "FinContactTests_" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(sDir);
			try
			{
				FinSegment aHIBPA = new FinSegment("HIBPA", 3);
				aHIBPA.SetIntegerElement(2, 1, 7);
				aHIBPA.SetStringElement(3, 1, "280");
				aHIBPA.SetStringElement(3, 2, "12345678");
				aHIBPA.SetStringElement(4, 1, "Test Bank");
				FinSegment aHIUPA = new FinSegment("HIUPA", 4);
				aHIUPA.SetStringElement(2, 1, "user1");
				aHIUPA.SetIntegerElement(3, 1, 3);
				aHIUPA.SetIntegerElement(4, 1, 0);
				FinSegment aHIUPD = new FinSegment("HIUPD", 6);
				aHIUPD.SetAccount(2, true, new FinAcct("1234567", "280", "12345678"));
				// 0x27 is the ASCII ' that ends every segment in the segment texts of this file,
				// so the binary element has to survive saving and loading byte for byte.
				aHIUPD.SetBinaryElement(9, 1, new byte[] { 0x27, 0x3F, 0x00 });
				FinUserParamData aUPD = new FinUserParamData(aHIUPA);
				aUPD.Add(aHIUPD);

				FinContact aContact = new FinContact();
				aContact.ContactName = "Meine Bank";
				aContact.BankCode = "12345678";
				aContact.UserID = "user1";
				aContact.FinTSVersion = 300;
				aContact.SetCommService(FinCommService.TcpIp, "127.0.0.1:3000", null);
				aContact.BPD = new FinBankParamData(aHIBPA);
				aContact.UPD = aUPD;
				// The ? and + in CustSysID and the <&> in the custom value have meaning in segment
				// text and in XML, and both must come back exactly as set.
				aContact.CustSysID = "SYS?1+2";
				aContact.SignatureID = 42;
				aContact.AllowedSecurityFunctions = new string[] { "999", "900" };
				aContact["DefaultCustID"] = "cust<&>";
				aContact.SetInteger("ZKA_KeyStatus", 3);

				FinContactFolder aFolder = new FinContactFolder(sDir, ".xml");
				// Add writes the contact as a file in sDir; _LoadOnly then enumerates the folder
				// anew, so every check below is on a separately loaded copy.
				aFolder.Add(aContact);
				FinContact aLoaded = _LoadOnly(sDir);

				Assert.Equal("Meine Bank", aLoaded.ContactName);
				Assert.Equal("280", aLoaded.CountryCode);
				Assert.Equal("12345678", aLoaded.BankCode);
				Assert.Equal("user1", aLoaded.UserID);
				Assert.Equal(300, aLoaded.FinTSVersion);
				Assert.Equal(FinCommService.TcpIp, aLoaded.CommService);
				Assert.Equal("127.0.0.1:3000", aLoaded.CommAddress);
				Assert.Equal("SYS?1+2", aLoaded.CustSysID);
				Assert.Equal(42L, aLoaded.SignatureID);
				Assert.Equal(new string[] { "999", "900" }, aLoaded.AllowedSecurityFunctions);
				Assert.Equal("cust<&>", aLoaded["DefaultCustID"]);
				Assert.Equal(3, aLoaded.GetInteger("ZKA_KeyStatus", 0));
				Assert.Equal(7, aLoaded.BPDVersion);
				Assert.Equal(3, aLoaded.UPDVersion);
				// Comparing the written BPD and UPD bytes covers every segment element, not only
				// the versions checked above.
				Assert.Equal(_Bytes(aContact.BPD, aContact.UPD), _Bytes(aLoaded.BPD, aLoaded.UPD));
				Assert.True(aLoaded.IsSynchronised);

				// 001 never stores a contact again: changes must reach the file by themselves,
				// and a removed contact must not come back.
				aLoaded.CountSignature();
				aLoaded["DefaultCustID"] = null;
				// Clearing the synchronisation drops the BPD, so the reloaded copy has none and
				// reports itself unsynchronised.
				aLoaded.ResetSynchronisation();
				FinContact aReloaded = _LoadOnly(sDir);
				Assert.Equal(43L, aReloaded.SignatureID);
				Assert.Null(aReloaded["DefaultCustID"]);
				Assert.Null(aReloaded.BPD);
				Assert.False(aReloaded.IsSynchronised);

				// After Remove, a later change to the removed object must not write its file
				// again, so the folder stays empty.
				aFolder.Remove(aReloaded);
				aReloaded.CustSysID = "X";
				Assert.Empty(Directory.GetFiles(sDir));
			}
			finally
			{
				// Deleting recursively removes whatever the test left, also when an assert failed.
				Directory.Delete(sDir, true);
			}
		}

		[Fact]
		public void ProtocolDefaultsAndTransports()
		{
			FinContact aContact = new FinContact();
			// Version 0 as set by 001: PIN/TAN one-step goes out as PIN:1, FinTS 2.20 is used.
			aContact.SecurityProcCode = "PIN";
			aContact.SecurityProcVersion = 0;
			Assert.Equal(1, aContact.SecurityProcVersion);
			// 999 is reported with no security function set and 220 with no FinTS version set;
			// HaveFinTSVersion tells that fallback apart from a set version.
			Assert.Equal(999, aContact.SecurityFunction);
			Assert.Equal(220, aContact.FinTSVersion);
			Assert.False(aContact.HaveFinTSVersion);
			// With no list set, function 900 counts as allowed; once the list holds only "999", it
			// no longer does.
			Assert.True(aContact.IsAllowedSecurityFunction(900));
			aContact.AllowedSecurityFunctions = new string[] { "999" };
			Assert.False(aContact.IsAllowedSecurityFunction(900));

			aContact.SetCommService(FinCommService.Https, "https://bank.example/fints", null);
			// The filter name MIM makes CreateFilter return the Base64 filter, and null makes it
			// return no filter at all.
			aContact.SetFilterFunction("MIM");
			// The service type passed to SetCommService decides which class CreateCommService
			// builds: Https gives the HTTP service, TcpIp the TCP one.
			Assert.IsType<FinCommServiceHttp>(aContact.CreateCommService());
			Assert.IsType<FinFilterBase64>(aContact.CreateFilter());
			aContact.SetCommService(FinCommService.TcpIp, "127.0.0.1:3000", null);
			aContact.SetFilterFunction(null);
			Assert.IsType<FinCommServiceTcp>(aContact.CreateCommService());
			Assert.Null(aContact.CreateFilter());

			// A key file contact whose file is gone reports the missing medium.
			aContact.SecurityProcCode = "RDH";
			aContact.SecurityMediaType = FinSecurityMediaType.KeyFile;
			Assert.Equal(FinAuthenticateResult.BadSecurityMediaID, aContact.Authenticate("1234"));
		}

		[Fact]
		public void Base64FilterSkipsLineBreaksAndRejectsTruncatedData()
		{
			FinFilterBase64 aFilter = new FinFilterBase64();
			// The wire text is Base64 of a message header, with a line break inserted after eight
			// characters that the input filter must skip.
			string sWire = Convert.ToBase64String(Encoding.ASCII.GetBytes("HNHBK:1:3+000000000042'"));
			Stream aIn = aFilter.InputFilter(new MemoryStream(Encoding.ASCII.GetBytes(sWire.Insert(8, "\r\n"))));
			Assert.Equal("HNHBK:1:3+000000000042'", new StreamReader(aIn, Encoding.ASCII).ReadToEnd());
			// "QUJ" is three characters, not a whole four-character Base64 group, so the data
			// counts as truncated; the lambda also reads a byte, so the exception may come when
			// the filter is made or at the first read.
			Assert.Throws<FormatException>(() => aFilter.InputFilter(new MemoryStream(Encoding.ASCII.GetBytes("QUJ"))).ReadByte());
		}

		/// <summary>
		/// Writes the object as XML to memory and returns it as UTF-8 text, the form in which both
		/// sides of each round trip are compared.
		/// </summary>
		private static string _Xml(FinPersist aPersist)
		{
			MemoryStream aStream = new MemoryStream();
			aPersist.Write(aStream);
			return Encoding.UTF8.GetString(aStream.ToArray());
		}

		/// <summary>
		/// Writes the object, then reads that XML into a new T; the new() constraint is what lets
		/// it create the empty instance to read into.
		/// </summary>
		private static T _ReadBack<T>(FinPersist aPersist) where T : FinPersist, new()
		{
			T aRead = new T();
			aRead.Read(new MemoryStream(Encoding.UTF8.GetBytes(_Xml(aPersist))));
			return aRead;
		}

		[Fact]
		public void RemittAndStoReadBackEqual()
		{
			// Both text keys go through the same round trip, so the key with a leading zero must
			// come back with it.
			foreach (string sTextKey in new string[] { "51", "05" })
			{
				FinRemitt aRemitt = new FinRemitt(new FinAcct("1234567", "280", "12345678"),
					new FinAcct("7654321", "280", "87654321"), "Max Mustermann", new SwiftAmt(12.5m, "EUR"), sTextKey);
				aRemitt.PayeePayerName2 = "und Frau";
				aRemitt.TextKeyExt = "000";
				aRemitt.PaymtPurpose = new string[] { "Rechnung 4711", "Danke" };
				aRemitt.ScheduledDate = new SwiftDate(2026, 12, 24);
				aRemitt.OrderID = "ID-1";
				FinRemitt aRead = _ReadBack<FinRemitt>(aRemitt);
				// Equal XML from original and copy shows every field was read back; the two value
				// checks below look at a nested account and the decimal amount directly.
				Assert.Equal(_Xml(aRemitt), _Xml(aRead));
				Assert.Equal("87654321", aRead.PayeePayerAcct.BankCode);
				Assert.Equal(12.5m, aRead.Amount.Value);
			}

			FinSto aSto = new FinSto();
			aSto.OrderingCustAcct = new FinAcct("1234567", "280", "12345678");
			aSto.PayeePayerAcct = new FinAcct("7654321", "280", "87654321");
			aSto.PayeePayerName1 = "Vermieter";
			aSto.Amount = new SwiftAmt(500m, "EUR");
			aSto.TextKey = "52";
			aSto.PaymtPurpose = new string[] { "Miete" };
			aSto.Details = new FinStoDetails();
			aSto.Details.ExecuteFirstTimeOn = new SwiftDate(2026, 1, 1);
			aSto.Details.TimeUnit = FinStoTimeUnit.Month;
			aSto.Details.PeriodLen = 1;
			aSto.Details.ExecDay = 1;
			aSto.Interruption = new FinStoInterruption();
			aSto.Interruption.AnnualInterruption = true;
			aSto.Interruption.InterruptionFrom = new SwiftDate(2026, 7, 1);
			aSto.Interruption.PaymtSkippedNo = 2;
			aSto.Interruption.DifferingAmt = new SwiftAmt(250.75m, "EUR");
			// The standing order adds nested Details and Interruption objects, whose dates, counts
			// and second amount must round-trip as well.
			FinSto aStoRead = _ReadBack<FinSto>(aSto);
			Assert.Equal(_Xml(aSto), _Xml(aStoRead));
			Assert.Equal(250.75m, aStoRead.Interruption.DifferingAmt.Value);
			Assert.Equal(2, aStoRead.Interruption.PaymtSkippedNo);
		}

		[Fact]
		public void DtausRecordsFillWholeSections()
		{
			FinRemitt aRemitt = new FinRemitt(new FinAcct("1234567", "280", "12345678"),
				new FinAcct("7654321", "280", "87654321"), "J\u00F6rg M\u00FCller", new SwiftAmt(12.5m, "EUR"), "51");
			aRemitt.PayeePayerName2 = "und Sohn";
			aRemitt.PaymtPurpose = new string[] { "Rechnung 1", "Zeile 2", "Zeile 3" };
			byte[] vb = FinDtaBuilder.GenerateDTAUS(aRemitt, FinDtaBuilder.DtausType.CustomerCredit).ToBytes();
			string s = Encoding.ASCII.GetString(vb);

			// A 128, C 187 + 3 extensions in three 128-byte sections, E 128.
			Assert.Equal(128 + 3 * 128 + 128, vb.Length);
			// The first record opens with its length 0128 and the letter A; the C record at offset
			// 128 names 0274, which is 187 plus 87, 29 bytes for each of its three extensions.
			Assert.Equal("0128AGK12345678", s.Substring(0, 15));
			Assert.Equal("0274C", s.Substring(128, 5));
			Assert.Equal("J\\RG M]LLER", s.Substring(128 + 93, 11));
			// Extensions begin with a two-digit type: 01 holds the second name, 59 bytes into the
			// second section, and 02 a purpose line; "Zeile 3" opens the third section.
			Assert.Equal("01UND SOHN", s.Substring(256 + 59, 10));
			Assert.Equal("02ZEILE 3", s.Substring(384, 9));
			Assert.Equal("0128E", s.Substring(512, 5));
			// The E record holds the total amount in cents: 12.50 EUR is 1250, zero-filled to 13
			// digits.
			Assert.Equal("0000000001250", s.Substring(512 + 64, 13));
		}

		/// <summary>
		/// Code page 28591 is ISO-8859-1, one byte per char in both directions, used wherever raw
		/// message bytes become text.
		/// </summary>
		private static readonly Encoding g_aLatin1 = Encoding.GetEncoding(28591);

		/// <summary>
		/// The bank's answer to the dialog init: global and HKVVB status, dialog ID DLG-4711.
		/// </summary>
		private static byte[] _InitReply()
		{
			string sBody = "HIRMG:2:2+0010::Nachricht entgegengenommen.'" +
				"HIRMS:3:2:4+0020::Auftrag ausgefuehrt.'HNHBS:4:1+1'";
			// {0:D12} pads the size to twelve digits, so formatting with 0 already gives the
			// header its final length; header length plus body length is then the total the header
			// itself must name.
			string sHead = "HNHBK:1:3+{0:D12}+300+DLG-4711+1+0:1'";
			int nSize = string.Format(sHead, 0).Length + sBody.Length;
			return g_aLatin1.GetBytes(string.Format(sHead, nSize) + sBody);
		}

		/// <summary>
		/// Runs a dialog init of a PIN/TAN FinTS 3.0 contact against the server thread and checks
		/// what was sent and taken.
		/// </summary>
		private static void _InitDialog(FinCommService nCommService, string sAddress, string sFilter,
			Thread aServer, Func<string> aRequest)
		{
			// The server thread starts before the dialog so that it is already waiting when the
			// client connects.
			aServer.Start();
			FinContact aContact = new FinContact();
			aContact.BankCode = "12345678";
			aContact.UserID = "user1";
			aContact.FinTSVersion = 300;
			aContact.CustSysID = "SYS1";
			aContact.SetCommService(nCommService, sAddress, null);
			aContact.SetFilterFunction(sFilter);

			FinDialog aDialog = new FinDialog(aContact);
			// InitDialog returns once the reply is read, and Join then waits up to five seconds
			// for the thread to end, so the captured request is complete before it is checked.
			FinMessage aMessage = aDialog.InitDialog(FinDialogType.Standard, null, "12345", null);
			aServer.Join(5000);

			string sRequest = aRequest();
			// HKIDN must name country 280 although this contact sets only bank code, user and
			// system ID, and HNSHA must carry the PIN 12345 given to InitDialog.
			Assert.Contains("HKIDN:3:2+280:12345678+user1+SYS1+1'", sRequest);
			Assert.Contains("HKVVB:4:3+0+0+0+SubFinTS/", sRequest);
			Assert.Contains("HNSHK:2:4+PIN:1+999+", sRequest);
			Assert.Contains("HNSHA:5:2+1++12345'", sRequest);
			Assert.Equal("DLG-4711", aDialog.DialogID);
			Assert.Equal(FinDialogState.Online, aDialog.State);
			Assert.True(aMessage.StatusSegment.Success);
			// The one signed message of the init moves SignatureID to 2.
			Assert.Equal(2L, aContact.SignatureID);
			aDialog.CancelDialog();
		}

		[Fact]
		public void DialogInitOverTcpSendsHkidnHkvvbAndTakesDialogId()
		{
			// Port 0 lets the system pick a free loopback port, read back from LocalEndpoint to
			// build the address.
			TcpListener aListener = new TcpListener(IPAddress.Loopback, 0);
			aListener.Start();
			StringBuilder aRequest = new StringBuilder();
			Thread aServer = new Thread(() =>
			{
				// A client that never comes or hangs up early ends the thread quietly.
				try
				{
					TcpClient aClient = aListener.AcceptTcpClient();
					NetworkStream aStream = aClient.GetStream();
					int b;
					// Bytes are read one at a time until a ' arrives after HNHBS: has been seen,
					// the end of the closing segment; end of stream does not come while the client
					// keeps the connection open for the reply.
					while ((b = aStream.ReadByte()) >= 0)
					{
						aRequest.Append((char)b);
						if (b == '\'' && aRequest.ToString().Contains("HNHBS:"))
							break;
					}
					byte[] vb = _InitReply();
					aStream.Write(vb, 0, vb.Length);
				}
				catch (Exception)
				{
				}
			});
			try
			{
				_InitDialog(FinCommService.TcpIp, "127.0.0.1:" + ((IPEndPoint)aListener.LocalEndpoint).Port,
					null, aServer, () => aRequest.ToString());
			}
			finally
			{
				// Stopping the listener also ends an AcceptTcpClient still waiting, and the
				// thread's catch takes the exception.
				aListener.Stop();
			}
		}

		[Fact]
		public void DialogInitOverHttpPostsAndReadsBase64()
		{
			// An HttpListener prefix needs a real port, so a TcpListener on port 0 borrows a free
			// one and releases it again for the HttpListener.
			TcpListener aPortFinder = new TcpListener(IPAddress.Loopback, 0);
			aPortFinder.Start();
			string sAddress = "http://127.0.0.1:" + ((IPEndPoint)aPortFinder.LocalEndpoint).Port + "/fints/";
			aPortFinder.Stop();
			HttpListener aListener = new HttpListener();
			aListener.Prefixes.Add(sAddress);
			aListener.Start();
			string sRequest = null;
			Thread aServer = new Thread(() =>
			{
				try
				{
					HttpListenerContext aContext = aListener.GetContext();
					// With the MIM filter the request arrives as Base64 text; it is decoded and
					// kept as Latin-1 for the same checks as over TCP, and the reply goes back
					// Base64-encoded too.
					string sBody = new StreamReader(aContext.Request.InputStream, Encoding.ASCII).ReadToEnd();
					sRequest = g_aLatin1.GetString(Convert.FromBase64String(sBody));
					byte[] vb = Encoding.ASCII.GetBytes(Convert.ToBase64String(_InitReply()));
					aContext.Response.OutputStream.Write(vb, 0, vb.Length);
					aContext.Response.Close();
				}
				catch (Exception)
				{
				}
			});
			try
			{
				_InitDialog(FinCommService.Https, sAddress, "MIM", aServer, () => sRequest);
			}
			finally
			{
				// Stopping the listener ends a GetContext still waiting, so the thread leaves
				// through its catch.
				aListener.Stop();
			}
		}
	}
}
