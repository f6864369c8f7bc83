/*
 * Round-trips a password-protected store through its files. One test fills a new store with an
 * account, its statement entries, a queued remittance with its payment, a standing order, a payee
 * and a TAN list. It checks that each of their files starts with the encryption tag, then opens
 * the same folder as a second Model and compares what it reads back. A second test follows the
 * password attempt counter down to the lock. Each test instance gets its own temp folder from
 * NewDataPath, which Dispose deletes, and the online tests build their stores through the same
 * static helpers.
 */
using System;
using System.IO;
using System.Text;
using Galvira.FinModel;
using Galvira.FinTS;
using Galvira.Swift;
using Xunit;

namespace Galvira.Tests
{
	public class ModelTests : IDisposable
	{
		/// <summary>
		/// xUnit builds a new instance for each test, so every test gets a folder of its own.
		/// </summary>
		private readonly string m_sPath = NewDataPath();

		public void Dispose()
		{
			// The recursive delete also removes every store file the test wrote into the folder.
			Directory.Delete(m_sPath, true);
		}

		internal static string NewDataPath()
		{
			// The N format writes the GUID as 32 hex digits without hyphens, so each call names a
			// new folder.
			string sPath = Path.Combine(Path.GetTempPath(), "GalviraModel" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(sPath);
			return sPath;
		}

		// A new store with a password, set as the program's model as WelcomeForm does.
		internal static Model NewModel(string sPath, string sPassword)
		{
			Model aModel = new Model(sPath);
			// A folder without a store opens in Init, the state in which InitPassword may set the
			// first password.
			Assert.Equal(ModelState.Init, aModel.State);
			aModel.InitPassword(sPassword);
			// The model becomes the program's current one only after its password is set, as the
			// other classes reach it through FinApplication.
			FinApplication.SetModel(aModel);
			return aModel;
		}

		// An account "Giro" with two statement entries, dated within the storage period.
		internal static Acct NewAcct(Model aModel)
		{
			Acct aAcct = new Acct(aModel);
			aAcct.AcctName = "Giro";
			aAcct.CountryCode = "DE";
			aAcct.BankCode = "37040044";
			aAcct.AcctNo = "532013000";
			aAcct.Currency = "EUR";
			aAcct.IBAN = new SwiftIBAN("DE", "37040044", "532013000");
			aAcct.BIC = "COBADEFFXXX";
			// The assertion accepts any index from zero up as a successful add.
			Assert.True(aModel.Accts.AddAcct(aAcct) >= 0);

			AcctStmtEntry aEntry = new AcctStmtEntry();
			aEntry.EntryDate = new SwiftDate(DateTime.Today.AddDays(-10));
			aEntry.ValueDate = aEntry.EntryDate;
			aEntry.DecValue = -30.5m;
			aEntry.PayeePayerName = "Stadtwerke Müller Energie GmbH & Co. KG";
			aEntry.PayeePayerAcctNo = "4711";
			aEntry.PayeePayerBankCode = "10020030";
			aEntry.PaymtPurpose = new string[] { "Abschlag 12/2026 Strom", "KD 4711" };
			aEntry.Primanota = "9248";
			aEntry.Category = "Wohnen:Strom";
			aEntry.SetTransactionCode(AcctStmtEntryTranCode.Remittance, true);
			Assert.True(aAcct.Stmt.AddStmtEntry(aEntry, false));

			aEntry = new AcctStmtEntry();
			aEntry.EntryDate = new SwiftDate(DateTime.Today.AddDays(-5));
			aEntry.ValueDate = aEntry.EntryDate;
			aEntry.DecValue = 1000m;
			aEntry.PayeePayerName = "Arbeitgeber";
			aEntry.PaymtPurpose = new string[] { "GEHALT" };
			aEntry.SetTransactionCode(AcctStmtEntryTranCode.Remittance, false);
			Assert.True(aAcct.Stmt.AddStmtEntry(aEntry, false));
			// Adding the same entry object a second time is refused, so the statement keeps two
			// entries and not three.
			Assert.False(aAcct.Stmt.AddStmtEntry(aEntry, false));
			// The statement file is written here; the account, payment and standing-order files
			// come later from SaveAll.
			aAcct.Stmt.Save();
			return aAcct;
		}

		internal static AcctStmtEntry Entry(Acct aAcct, int nDay)
		{
			// nDay is a day index of the statement; the first entry of that day is returned, and
			// in NewAcct each day holds one entry.
			return aAcct.Stmt.GetDay(nDay).GetEntry(0);
		}

		private static bool IsEncrypted(string sFilename)
		{
			// Only the first eight bytes are read; a shorter file leaves the rest zero and cannot
			// match the tag.
			byte[] vbHeader = new byte[8];
			using (FileStream aStream = File.OpenRead(sFilename))
				aStream.Read(vbHeader, 0, 8);
			return Encoding.ASCII.GetString(vbHeader) == "CRYPT000";
		}

		[Fact]
		public void SavedModelOpensAgainWithPassword()
		{
			string sPath = m_sPath;
			Model aModel = NewModel(sPath, "geheim");
			Acct aAcct = NewAcct(aModel);
			aAcct.ContactName = "Bank";
			// Set before saving, so the loop after reopening checks that Unread survives the round
			// trip.
			aAcct.Stmt.GetDay(1).GetEntry(0).Unread = true;

			// A planned payment with its outbox order (LanteNoMainForm.Remitt).
			FinRemitt aRemitt = new FinRemitt(new FinAcct(aAcct.AcctNo, "280", aAcct.BankCode),
				new FinAcct("1234567", "280", "10020030"), "Meier", new SwiftAmt(12.34m, "EUR"), "51");
			aRemitt.PaymtPurpose = new string[] { "RECHNUNG 17" };
			// The returned outbox ID goes onto the payment so that the reopened payment still
			// names its order.
			string sOutboxID = aModel.Outbox.PostRemittOrder(aAcct, aRemitt, "SingRemitt", "Meier");
			AcctPaymt aPaymt = new AcctPaymt(aRemitt, true);
			aPaymt.State = AcctPaymtState.OutboxRemitt;
			aPaymt.OutboxID = sOutboxID;
			aAcct.Paymts.Add(aPaymt);

			// A standing order (StandingOrderForm, LanteNoMainForm.StandingOrder).
			AcctSto aSto = new AcctSto();
			aSto.OrderingAcctNo = aAcct.AcctNo;
			aSto.OrderingBankCode = aAcct.BankCode;
			aSto.PayeeName = "Hausverwaltung Muster und Partner KG";
			aSto.PayeeAcctNo = "7654321";
			aSto.PayeeBankCode = "10020030";
			aSto.Value = 650m;
			aSto.PaymtPurpose = new string[] { "MIETE" };
			aSto.Freq = AcctStoFreq.Monthly;
			aSto.ExecuteFirstTimeOn = DateTime.Today.AddDays(20);
			aSto.ExecDay = 1;
			aSto.Category = "Wohnen:Miete";
			aAcct.Stos.Add(aSto);
			// SaveAll writes the account with its payments and standing orders, the files checked
			// for the tag below.
			aAcct.SaveAll();

			Payee aPayee = new Payee();
			aPayee.Name = "Meier";
			aPayee.AcctNo = "1234567";
			aPayee.BankCode = "10020030";
			aPayee.Memo1 = "Kunde 17";
			aPayee.Memo2 = "Vertrag 9";
			aPayee.CountryCode = "DE";
			aPayee.IBAN = new SwiftIBAN("DE89370400440532013000");
			aPayee.BIC = "COBADEFFXXX";
			aModel.Payees.AddPayee(aPayee);
			aModel.Payees.Save();

			TanList aTanList = new TanList(aModel.TanLists);
			aTanList.Number = "42";
			aTanList.ContactName = "Bank";
			aTanList.TanLength = 6;
			aTanList.AddTan(1, "123456");
			aTanList.AddTan(2, "234567");
			aModel.TanLists.StoreTanList(aTanList);
			// ProcureTan takes the first unused TAN of the contact's list and marks it used; after
			// reopening, the second TAN comes next, which shows the used mark was stored.
			Assert.Equal("123456", aModel.TanLists.ProcureTan("Bank", -1).Tan);

			// Seven files, each of which must carry the tag; the assertion message names the file
			// that fails.
			foreach (string sFilename in new string[] { aAcct.Filename, aAcct.StmtFilename, aAcct.PaymtsFilename,
				aAcct.StosFilename, aModel.Payees.Filename, aModel.Outbox.Filename, aTanList.Filename })
				Assert.True(IsEncrypted(sFilename), sFilename);

			// A second Model on the same folder finds the store and waits in Verify until a
			// password is checked.
			Model aAgain = new Model(sPath);
			Assert.Equal(ModelState.Verify, aAgain.State);
			Assert.Equal(aModel.CreationDate, aAgain.CreationDate);
			Assert.True(aAgain.VerifyPassword("geheim"));
			Assert.Equal(ModelState.Ready, aAgain.State);
			FinApplication.SetModel(aAgain);

			Acct aLoaded = aAgain.Accts.GetAcctByName("Giro");
			Assert.Equal(aAcct.IBAN, aLoaded.IBAN);
			Assert.Equal("COBADEFFXXX", aLoaded.BIC);
			Assert.Equal("Bank", aLoaded.ContactName);
			Assert.Equal("532013000", aLoaded.AcctNo);
			// 969.50 is the sum of the two entries, -30.50 + 1000.00.
			Assert.Equal(969.5m, aLoaded.BalanceAmount);
			// The pending amount is the queued 12.34 remittance, counted as an outflow.
			Assert.Equal(-12.34m, aLoaded.PendingAmount);
			Assert.Equal(2, aLoaded.Stmt.DayCount);
			for (int i = 0; i < 2; i++)
			{
				AcctStmtEntry aSaved = Entry(aAcct, i), aRead = Entry(aLoaded, i);
				// Beyond IsOriginallyEqual, the fields the user can change after import are
				// compared one by one.
				Assert.True(aRead.IsOriginallyEqual(aSaved));
				Assert.Equal(aSaved.DecValue, aRead.DecValue);
				Assert.Equal(aSaved.PayeePayerName, aRead.PayeePayerName);
				Assert.Equal(aSaved.PaymtPurpose, aRead.PaymtPurpose);
				Assert.Equal(aSaved.Category, aRead.Category);
				Assert.Equal(aSaved.TransactionCode, aRead.TransactionCode);
				Assert.Equal(aSaved.Unread, aRead.Unread);
			}

			Assert.Equal(1, aLoaded.Paymts.Count);
			AcctPaymt aReadPaymt = aLoaded.Paymts[0];
			Assert.Equal(AcctPaymtState.OutboxRemitt, aReadPaymt.State);
			Assert.Equal(sOutboxID, aReadPaymt.OutboxID);
			Assert.Equal(-12.34m, aReadPaymt.DecValue);
			Assert.Equal("Meier", aReadPaymt.PayeePayerName);
			Assert.Equal("RECHNUNG 17", aReadPaymt.GetPaymtPurpose(0));

			Assert.Equal(1, aLoaded.Stos.Count);
			AcctSto aReadSto = aLoaded.Stos[0];
			Assert.Equal(aSto.PayeeName, aReadSto.PayeeName);
			Assert.Equal(650m, aReadSto.Value);
			Assert.Equal(AcctStoFreq.Monthly, aReadSto.Freq);
			Assert.Equal(1, aReadSto.ExecDay);
			Assert.Equal(DateTime.Today.AddDays(20), aReadSto.ExecuteFirstTimeOn);
			Assert.Equal("Wohnen:Miete", aReadSto.Category);
			Assert.Equal(new string[] { "MIETE" }, aReadSto.PaymtPurpose);

			// The lower-case name finds the payee stored with a capital letter, so this lookup
			// ignores case.
			Payee aReadPayee = aAgain.Payees.FindPayee("meier");
			Assert.Equal(new object[] { "Meier", "1234567", "10020030", "Kunde 17", "Vertrag 9", "DE", aPayee.IBAN, "COBADEFFXXX" },
				new object[] { aReadPayee.Name, aReadPayee.AcctNo, aReadPayee.BankCode, aReadPayee.Memo1, aReadPayee.Memo2,
					aReadPayee.CountryCode, aReadPayee.IBAN, aReadPayee.BIC });

			// FindTanList returns the list's index, which the indexer then uses.
			TanList aReadTans = aAgain.TanLists[aAgain.TanLists.FindTanList("42")];
			Assert.Equal("Bank", aReadTans.ContactName);
			Assert.Equal(2, aReadTans.Count);
			Assert.Equal(TanStatus.Used, aReadTans[0].Status);
			Assert.Equal("234567", aAgain.TanLists.ProcureTan("Bank", -1).Tan);

			Assert.Equal(1, aAgain.Outbox.Count);
			Order aOrder = aAgain.Outbox[0];
			Assert.Equal(sOutboxID, aOrder.OutboxID);
			Assert.Equal("SingRemitt", aOrder.OrderTag);
			Assert.Equal(12.34m, aOrder.OrderAmount);
			Assert.Equal(aAcct.IBAN, aOrder.OrderAcctIBAN);
			Assert.Equal(OrderState.Active, aOrder.State);
			// The order data written by the first model must come back as the same XML.
			Assert.Equal(aModel.Outbox[0].OrderData.OuterXml, aOrder.OrderData.OuterXml);
		}

		/// <summary>
		/// The store begins with 10 attempts, and each wrong password, including one that differs
		/// only in case, takes one. The count is kept in the store, as a fresh Model reads 8. The
		/// right password restores 10, and ten wrong ones in a row lock the model, a state that a
		/// fresh Model also reads.
		/// </summary>
		[Fact]
		public void WrongPasswordCountsDownAndLocks()
		{
			string sPath = m_sPath;
			NewModel(sPath, "geheim");

			Model aModel = new Model(sPath);
			Assert.Equal(10, aModel.Attempts);
			Assert.False(aModel.VerifyPassword("falsch"));
			Assert.False(aModel.VerifyPassword("Geheim"));
			Assert.Equal(8, aModel.Attempts);
			Assert.Equal(ModelState.Verify, aModel.State);
			Assert.Equal(8, new Model(sPath).Attempts);

			Assert.True(aModel.VerifyPassword("geheim"));
			Assert.Equal(10, new Model(sPath).Attempts);

			for (int i = 0; i < 10; i++)
				Assert.False(aModel.VerifyPassword("falsch"));
			Assert.Equal(ModelState.Locked, aModel.State);
			Assert.Equal(ModelState.Locked, new Model(sPath).State);
		}
	}
}
