/*
 * Runs the FinTS client end to end against a separate bank process. xUnit creates a new instance
 * for each test, so the constructor starts the process on a fresh copy of the data and reads its
 * port from its first output line, and Dispose kills it and deletes the copy. Helpers build the
 * contact, open a dialog the way the program does, build orders through the program's syntax file
 * and read balances. The tests chain these: synchronisation, balance and statement, queries and
 * changes of standing orders and postdated remittances, a wrong PIN, and orders signed with
 * one-step and two-step TANs. Balances are compared before and after bookings, so each test relies
 * on the data copy starting the same.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Galvira.FinTS;
using Galvira.Swift;
using Xunit;

namespace Galvira.Tests
{
	/// <summary>
	/// The FinTS client (FinContact, FinDialog, the order and TAN builders) against the bank stand-in
	/// stubs/FinTSBank, started per test as a process on a free loopback port with a fresh copy of its data
	/// (user erika, PIN 12345, TAN n = 100000 + 101 * n, accounts 1234567 and 7654321 at 12030000).
	/// </summary>
	public class FinTSBankTests : IDisposable
	{
		/// <summary>
		/// The bank process for this test, killed in Dispose.
		/// </summary>
		private Process m_aBank;
		/// <summary>
		/// A temp file that receives this test's copy of the bank data; overwriting it from the
		/// built data file gives every test the same starting balances and orders.
		/// </summary>
		private string m_sData = Path.GetTempFileName();
		/// <summary>
		/// The port the bank reported, used by _Contact for its TCP address.
		/// </summary>
		internal int m_nPort;

		public FinTSBankTests()
		{
			// tests/GalviraTests/bin/<config>/<framework> -> stubs/FinTSBank/bin/<config>/<framework>
			DirectoryInfo aBin = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\'));
			// Five Parent steps go from the framework folder up to the repository root; the last
			// two names reuse this build's configuration and framework for the bank's folder.
			string sDir = Path.Combine(aBin.Parent.Parent.Parent.Parent.Parent.FullName, "stubs", "FinTSBank", "bin",
				aBin.Parent.Name, aBin.Name);
			File.Copy(Path.Combine(sDir, "FinTSBank.xml"), m_sData, true);
			string sExe = Path.Combine(sDir, "FinTSBank.exe");
			// Under Mono the executable is run through the mono command with its path as first
			// argument; otherwise it is started directly.
			bool fMono = Type.GetType("Mono.Runtime") != null;
			ProcessStartInfo aStart = new ProcessStartInfo(fMono ? "mono" : sExe,
				(fMono ? "\"" + sExe + "\" " : "") + "0 \"" + m_sData + "\"");
			aStart.UseShellExecute = false;
			// Redirecting standard output lets the constructor read the line that names the port.
			aStart.RedirectStandardOutput = true;
			m_aBank = Process.Start(aStart);
			string sLine = m_aBank.StandardOutput.ReadLine();	// "FinTSBank listening on 127.0.0.1:<port>"
			m_nPort = Int32.Parse(sLine.Substring(sLine.LastIndexOf(':') + 1));
		}

		public void Dispose()
		{
			// Waiting for the exit before deleting means the process has let go of the data file.
			m_aBank.Kill();
			m_aBank.WaitForExit();
			File.Delete(m_sData);
		}

		/// <summary>
		/// A PIN/TAN contact for user erika at bank 12030000, connected over TCP to the started
		/// bank; each test picks the FinTS version.
		/// </summary>
		private FinContact _Contact(int nFinTSVersion)
		{
			FinContact aContact = new FinContact();
			aContact.CountryCode = "280";
			aContact.BankCode = "12030000";
			aContact.UserID = "erika";
			aContact.SecurityProcCode = "PIN";
			aContact.FinTSVersion = nFinTSVersion;
			aContact.SetCommService(FinCommService.TcpIp, "127.0.0.1:" + m_nPort, null);
			return aContact;
		}

		/// <summary>
		/// Synchronises the contact as the program does, then opens a standard dialog.
		/// </summary>
		private FinDialog _Connect(FinContact aContact)
		{
			// The first dialog syncs the customer system ID when CustSysStat is not zero and is
			// otherwise a standard dialog; it must end fully successful and be terminated before a
			// second standard dialog is opened and returned for orders.
			FinDialog aDialog = new FinDialog(aContact);
			FinMessage aMessage = aDialog.InitDialog(aContact.CustSysStat != 0 ? FinDialogType.SyncCustSysID
				: FinDialogType.Standard, null, "12345", null);
			Assert.Equal(FinMessageResult.Success, aMessage.EvaluateMessageResult());
			aDialog.TermDialog();
			aDialog = new FinDialog(aContact);
			Assert.True(aDialog.InitDialog(FinDialogType.Standard, null, "12345", null).Success);
			return aDialog;
		}

		private static FinAcct _Acct(string sAcctNo)
		{
			// Every account built here carries currency EUR, set after construction.
			FinAcct aAcct = new FinAcct(sAcctNo, "280", "12030000");
			aAcct.Currency = "EUR";
			return aAcct;
		}

		/// <summary>
		/// Builds an order as the program does: its XML through the program's syntax.xml.
		/// </summary>
		private static FinXmlOrder _XmlOrder(FinContact aContact, FinPersist aOrder, string sOrderTag)
		{
			// The path climbs five levels from the test's bin folder, as the constructor does, to
			// reach the program's syntax.xml.
			FinTransmogrifierRepository aRepository = new FinTransmogrifierRepository();
			aRepository.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
				"../../../../../001_Galvira/res/syntax.xml"));
			// The order is written as XML under the given tag, and the builder turns that element
			// into the order the dialog sends.
			return new FinXmlOrderBuilder(aContact, aRepository).Build(aOrder.ToXml(sOrderTag).DocumentElement);
		}

		private static FinRemitt _Remitt(decimal dAmount)
		{
			// A remittance with text key 51 from 1234567 to 7654321, both at 12030000.
			FinRemitt aRemitt = new FinRemitt(_Acct("1234567"), new FinAcct("7654321", "280", "12030000"),
				"Erika Mustermann", new SwiftAmt(dAmount, "EUR"), "51");
			aRemitt.PaymtPurpose = new string[] { "Sparen" };
			return aRemitt;
		}

		private static decimal _Balance(FinContact aContact, FinDialog aDialog, string sAcctNo)
		{
			// Only AcctBals[0] is read, so the bank is expected to answer with a single balance.
			FinAcctBal aBal = new FinAcctBalBuilder(aContact).Build(_Acct(sAcctNo), false);
			aDialog.ExecuteOrder(aBal, null);
			return aBal.AcctBals[0].CurrentBal.DecValue;
		}

		[Fact]
		public void SyncGetsParameterDataAccountsAndSystemId()
		{
			// For 300 the dialog syncs the customer system ID and receives one, while 220 runs a
			// standard dialog and ends with none; IBANs appear only with 300.
			foreach (int nVersion in new int[] { 300, 220 })
			{
				FinContact aContact = _Contact(nVersion);
				FinDialog aDialog = new FinDialog(aContact);
				FinMessage aMessage = aDialog.InitDialog(nVersion >= 300 ? FinDialogType.SyncCustSysID
					: FinDialogType.Standard, null, "12345", null);
				Assert.True(aMessage.Success, aMessage.BuildStatusText(true));
				Assert.True(aContact.IsSynchronised);
				Assert.Equal(nVersion >= 300, aContact.CustSysID != null);
				Assert.Equal(new string[] { "999", "900" }, aContact.AllowedSecurityFunctions);
				Assert.Equal(2, aContact.UPD.Count);
				Assert.Equal("Erika Mustermann", aContact.UPD[0].Acct.HolderName);
				Assert.Equal(nVersion >= 300 ? "DE64120300000001234567" : null, aContact.UPD[0].IBAN);
				Assert.True(aContact.UPD[1].IsAllowed("HKTUL"));
				Assert.True(new FinAcctBalBuilder(aContact).IsSupported && new FinAllStoBuilder(aContact).IsSupported
					&& new FinOutstandingPostdatedSingRemittBuilder(aContact).IsSupported);
				// The 90-day cutoff, the iTAN process for function 900 and the TAN requirement for
				// HKUEB all come from the parameter data just synchronised.
				Assert.Equal(90, new FinAcctMvmtsSpecifiedPeriodBuilder(aContact).AcctMvmtDataCutoff);
				Assert.Equal("iTAN", aContact.BPD.TanBuilder.FindTanProcessParameters(900).TechnicalIdentification);
				Assert.Equal(1, aContact.BPD.TanRequired("HKUEB"));
				// The end message must carry status 100, after which the dialog is idle.
				Assert.NotNull(aDialog.TermDialog().StatusSegment.FindStatus(100));
				Assert.Equal(FinDialogState.Idle, aDialog.State);

				// A known parameter version brings no BPD again.
				aDialog = new FinDialog(aContact);
				aMessage = aDialog.InitDialog(FinDialogType.Standard, null, "12345", null);
				Assert.Null(aMessage.FindStatusCode(3050, false, true));
				aDialog.TermDialog();
			}
		}

		[Fact]
		public void BalanceAndStatement()
		{
			FinContact aContact = _Contact(300);
			FinDialog aDialog = _Connect(aContact);
			FinAcctBal aBal = new FinAcctBalBuilder(aContact).Build(_Acct("1234567"), false);
			Assert.True(aDialog.ExecuteOrder(aBal, null).Success);
			Assert.Single(aBal.AcctBals);
			// 1737.45 is the starting balance of 1234567 in the data copy, the figure the later
			// tests count from.
			Assert.Equal(1737.45m, aBal.AcctBals[0].CurrentBal.DecValue);
			Assert.Equal("Girokonto", aBal.AcctBals[0].AcctName);

			// From December: two bookings, the opening balance worked back from the balance.
			FinAcctMvmtsSpecifiedPeriod aStmtOrder = new FinAcctMvmtsSpecifiedPeriodBuilder(aContact).Build(
				_Acct("1234567"), false, new SwiftDate(2026, 12, 1), SwiftDate.NullDate, 0, null);
			Assert.True(aDialog.ExecuteOrder(aStmtOrder, null).Success);
			SwiftStatement aStmt = SwiftStatement.ReadMT940(aStmtOrder.BookedTrans, true);
			Assert.Equal(2, aStmt.StatementLines.Count);
			// From 2650.00 to 1737.45 is -912.55 over two bookings; with the second at -62.55, the
			// first must be -850.00.
			Assert.Equal(2650.00m, aStmt.OpeningBalance.DecValue);
			Assert.Equal(1737.45m, aStmt.ClosingBalance.DecValue);
			SwiftStatementLine aLine = (SwiftStatementLine) aStmt.StatementLines[1];
			Assert.Equal(-62.55m, aLine.DecValue);
			Assert.Equal("Stadtwerke", aLine.PayeePayerName1);
			Assert.Equal(new string[] { "Strom", "Kundennr 4711" }, aLine.PaymtPurpose);

			// An account of someone else is refused.
			aBal = new FinAcctBalBuilder(aContact).Build(_Acct("999"), false);
			// 999 is not one of erika's accounts, so the bank refuses this balance order.
			Assert.False(aDialog.ExecuteOrder(aBal, null).Success);
			aDialog.TermDialog();
		}

		[Fact]
		public void StandingOrdersAndPostdatedRemittances()
		{
			FinContact aContact = _Contact(300);
			FinDialog aDialog = _Connect(aContact);
			FinAllSto aStos = new FinAllStoBuilder(aContact).Build(_Acct("1234567"), null);
			Assert.True(aDialog.ExecuteOrder(aStos, null).Success);
			// Assert.Single also returns the one entry, DA1, a monthly order of 850 on day 1.
			FinSto aSto = Assert.Single(aStos.AllStos);
			Assert.Equal("DA1", aSto.OrderID);
			Assert.Equal(850m, aSto.Amount.Value);
			Assert.Equal(FinStoTimeUnit.Month, aSto.Details.TimeUnit);
			Assert.Equal(1, aSto.Details.ExecDay);

			FinOutstandingPostdatedSingRemitt aRemitts = new FinOutstandingPostdatedSingRemittBuilder(aContact).Build(
				_Acct("1234567"), SwiftDate.NullDate, SwiftDate.NullDate, 0, null);
			Assert.True(aDialog.ExecuteOrder(aRemitts, null).Success);
			FinRemitt aRemitt = Assert.Single(aRemitts.Remitts);
			Assert.Equal("TU1", aRemitt.OrderID);
			Assert.Equal(new SwiftDate(2030, 6, 1), aRemitt.ScheduledDate);
			Assert.Equal("4443332", aRemitt.PayeePayerAcct.AcctNo);
			aDialog.TermDialog();
		}

		[Fact]
		public void WrongPinIsRefused()
		{
			FinContact aContact = _Contact(300);
			FinDialog aDialog = new FinDialog(aContact);
			FinMessage aMessage = aDialog.InitDialog(FinDialogType.SyncCustSysID, null, "54321", null);
			Assert.Equal(FinMessageResult.ErrorPin, aMessage.EvaluateMessageResult());
			Assert.Equal(FinDialogState.Idle, aDialog.State);
			Assert.False(aContact.IsSynchronised);
			Assert.True(aDialog.InitDialog(FinDialogType.SyncCustSysID, null, "12345", null).Success);
			aDialog.TermDialog();
		}

		[Fact]
		public void RemittanceWithOneStepAndTwoStepTan()
		{
			FinContact aContact = _Contact(300);
			FinDialog aDialog = _Connect(aContact);

			// One-step: a wrong TAN is refused, a TAN of the list books it, and it can't be used again.
			Assert.Equal(FinMessageResult.Error, aDialog.ExecuteOrder(_XmlOrder(aContact, _Remitt(100m), "SingRemitt"), "1").EvaluateMessageResult());
			// With TAN n = 100000 + 101 * n, 100505 is TAN 5; "1" is not on the list, and the
			// third order reuses TAN 5 and is refused.
			Assert.True(aDialog.ExecuteOrder(_XmlOrder(aContact, _Remitt(100m), "SingRemitt"), "100505").Success);
			Assert.False(aDialog.ExecuteOrder(_XmlOrder(aContact, _Remitt(100m), "SingRemitt"), "100505").Success);
			// Only the second order was booked: 1737.45 - 100 gives 1637.45, and the other account
			// ends at 5100.
			Assert.Equal(1637.45m, _Balance(aContact, aDialog, "1234567"));
			Assert.Equal(5100m, _Balance(aContact, aDialog, "7654321"));
			aDialog.TermDialog();

			// Two-step: the order waits for the TAN whose number the challenge names.
			aContact.TanProcedure = "iTAN";
			// Choosing the iTAN procedure switches the security function to 900.
			Assert.Equal(900, aContact.SecurityFunction);
			aDialog = _Connect(aContact);
			FinXmlOrder aOrder = _XmlOrder(aContact, _Remitt(37.55m), "SingRemitt");
			FinTanInfo aTanInfo = new FinTanInfo();
			FinChallengeInfo aChallenge;
			// The first step sends the order without a TAN and fills the TAN info and challenge;
			// the balance is still 1637.45, so nothing is booked yet.
			Assert.True(aDialog.ExecuteOrderWithTanInfo(aOrder, ref aTanInfo, out aChallenge).Success);
			Assert.Equal(1637.45m, _Balance(aContact, aDialog, "1234567"));
			// The challenge names TAN number 1, and 100000 + 101 * 1 gives the 100101 sent with
			// the second step.
			int nTanNo = Int32.Parse(Regex.Match(aChallenge.Challenge, "[0-9]+").Value);
			Assert.Equal(1, nTanNo);
			// The TAN order is built from the original order and the TAN info filled by the first
			// step.
			FinTan aTan = aContact.BPD.TanBuilder.Build(aOrder, 2, aTanInfo, false);
			Assert.True(aDialog.ExecuteOrder(aTan, "100101").Success);
			Assert.Equal(20, aOrder.StatusSegment.GetStatusCode(0));
			// Once the TAN is accepted, 1637.45 - 37.55 gives 1599.90.
			Assert.Equal(1599.90m, _Balance(aContact, aDialog, "1234567"));

			// The booking shows in the next statement.
			FinAcctMvmtsSpecifiedPeriod aStmtOrder = new FinAcctMvmtsSpecifiedPeriodBuilder(aContact).Build(
				_Acct("1234567"), false, SwiftDate.Now, SwiftDate.NullDate, 0, null);
			// Starting today, the statement holds this test's two bookings, the 100 and then the
			// 37.55 checked below.
			aDialog.ExecuteOrder(aStmtOrder, null);
			SwiftStatement aStmt = SwiftStatement.ReadMT940(aStmtOrder.BookedTrans, true);
			Assert.Equal(2, aStmt.StatementLines.Count);
			Assert.Equal(-37.55m, ((SwiftStatementLine) aStmt.StatementLines[1]).DecValue);
			Assert.Equal("7654321", ((SwiftStatementLine) aStmt.StatementLines[1]).PayeePayerAcctNo);
			aDialog.TermDialog();
		}

		[Fact]
		public void StandingOrderAndPostdatedRemittanceOrders()
		{
			FinContact aContact = _Contact(300);
			FinDialog aDialog = _Connect(aContact);
			FinSto aSto = new FinSto();
			aSto.OrderingCustAcct = _Acct("1234567");
			aSto.PayeePayerAcct = new FinAcct("5556667", "280", "10020030");
			aSto.PayeePayerName1 = "Sportverein";
			aSto.Amount = new SwiftAmt(15m, "EUR");
			aSto.TextKey = "52";
			aSto.Details = new FinStoDetails();
			aSto.Details.ExecuteFirstTimeOn = new SwiftDate(2027, 1, 15);
			aSto.Details.TimeUnit = FinStoTimeUnit.Month;
			aSto.Details.PeriodLen = 3;
			aSto.Details.ExecDay = 15;
			FinXmlOrder aOrder = _XmlOrder(aContact, aSto, "SetupStandingOrder");
			// 100101 is TAN 1; the later orders of this test use TANs 2 to 6 in turn, since a TAN
			// serves only once.
			Assert.True(aDialog.ExecuteOrder(aOrder, "100101").Success);
			// The bank's response XML gives the new order's ID, which the list must then show.
			string sId = aOrder.ResponseXml.SelectSingleNode("//OrderID").InnerText;

			FinAllSto aStos = new FinAllStoBuilder(aContact).Build(_Acct("1234567"), null);
			aDialog.ExecuteOrder(aStos, null);
			// Index 1, because DA1 from the data copy comes first in the list.
			aSto = aStos.AllStos[1];
			Assert.Equal(sId, aSto.OrderID);
			Assert.Equal(3, aSto.Details.PeriodLen);
			aSto.Amount = new SwiftAmt(20m, "EUR");
			Assert.True(aDialog.ExecuteOrder(_XmlOrder(aContact, aSto, "ModifyStandingOrder"), "100202").Success);
			aStos = new FinAllStoBuilder(aContact).Build(_Acct("1234567"), null);
			aDialog.ExecuteOrder(aStos, null);
			Assert.Equal(20m, aStos.AllStos[1].Amount.Value);
			Assert.True(aDialog.ExecuteOrder(_XmlOrder(aContact, aStos.AllStos[1], "CancelStandingOrder"), "100303").Success);
			aStos = new FinAllStoBuilder(aContact).Build(_Acct("1234567"), null);
			aDialog.ExecuteOrder(aStos, null);
			// After the cancellation only DA1 from the data copy is left.
			Assert.Equal("DA1", Assert.Single(aStos.AllStos).OrderID);

			// A postdated remittance waits until its date; cancelled, it is gone.
			FinRemitt aRemitt = _Remitt(50m);
			aRemitt.ScheduledDate = new SwiftDate(2030, 2, 1);
			Assert.True(aDialog.ExecuteOrder(_XmlOrder(aContact, aRemitt, "SubmitPostdatedSingRemitt"), "100404").Success);
			// The postdated remittance is not booked yet, so the balance stays at 1737.45.
			Assert.Equal(1737.45m, _Balance(aContact, aDialog, "1234567"));
			FinOutstandingPostdatedSingRemitt aRemitts = new FinOutstandingPostdatedSingRemittBuilder(aContact).Build(
				_Acct("1234567"), SwiftDate.NullDate, SwiftDate.NullDate, 0, null);
			aDialog.ExecuteOrder(aRemitts, null);
			// Two outstanding remittances: TU1 from the data copy and the new one at index 1.
			Assert.Equal(2, aRemitts.Remitts.Length);
			Assert.True(aDialog.ExecuteOrder(_XmlOrder(aContact, aRemitts.Remitts[1], "CancelPostdatedSingRemitt"), "100505").Success);
			// The cancelled remittance is gone, so cancelling it again fails even with a fresh
			// TAN.
			Assert.False(aDialog.ExecuteOrder(_XmlOrder(aContact, aRemitts.Remitts[1], "CancelPostdatedSingRemitt"), "100606").Success);
			aDialog.TermDialog();
		}
	}
}
