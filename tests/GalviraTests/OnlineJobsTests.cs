/*
 * Runs the main form's online scripts against a FinTS bank served on a local port by
 * FinTSBankTests, in a store that begins a new user's trial licence. Each test makes a store,
 * creates and synchronises a PIN/TAN contact, which adds the accounts the bank lists, then queues
 * orders in the outbox and runs OnlineSendReceiveScript with flags naming what to send and fetch.
 * The nested Docket hands out PINs and TANs from a queue, records each credential caption asked
 * for and every reported line, and blocks until the script reports it has finished. Asserted
 * amounts are the bank's balances after the orders sent.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Galvira.FinLicense;
using Galvira.FinModel;
using Galvira.FinTS;
using Galvira.Gosub;
using Galvira.LanteNo;
using Galvira.Swift;
using Xunit;

namespace Galvira.Tests
{
	/// <summary>
	/// The online jobs (JOBS.md 12, 15-24) as the main form runs them: OnlineContactFinTS and the
	/// OnlineSynchroniseScript / OnlineSendReceiveScript over the outbox, against the bank stand-in
	/// (FinTSBankTests starts it on a free port), behind the licence check of a new user's trial.
	/// </summary>
	public class OnlineJobsTests : IDisposable
	{
		/// <summary>
		/// A new bank for each test instance; Dispose stops it.
		/// </summary>
		private FinTSBankTests m_aBank = new FinTSBankTests();
		private Model m_aModel;
		/// <summary>
		/// Set by _NewContactAndSync; later steps use it to choose a TAN procedure.
		/// </summary>
		private OnlineContact m_aContact;

		/// <summary>
		/// The docket the scripts report to; PINs and TANs asked for come from a queue.
		/// </summary>
		private class Docket : IOnlineDocket
		{
			/// <summary>
			/// Answers for GetCredential in the order they are asked; once the queue is empty every
			/// further request is cancelled.
			/// </summary>
			internal Queue<string> Secrets = new Queue<string>();
			/// <summary>
			/// The caption of each credential request, including those answered with Cancel.
			/// </summary>
			internal List<string> Asked = new List<string>();
			/// <summary>
			/// Each line is the icon name, a space and the text, as WrongPinIsRefused matches it.
			/// </summary>
			internal List<string> Lines = new List<string>();
			/// <summary>
			/// Set by Finish and awaited by Run, so a test reads the results only after the script
			/// is done.
			/// </summary>
			private ManualResetEvent m_aDone = new ManualResetEvent(false);
			private bool m_fCancel;

			public void Cancel() { m_fCancel = true; }
			public void Append(OnlineDocketIcon nIcon, string sText) { lock (Lines) Lines.Add(nIcon + " " + sText); }
			public void Finish() { m_aDone.Set(); }
			public void TraceAppend(string sText) { }
			public void TraceAppendLine(string sText) { }
			/// <summary>
			/// Reports the connection as up without dialling.
			/// </summary>
			public bool ConnectToInternet() { return true; }
			public void DisconnectFromInternet() { }
			public bool CancelFlag { get { return m_fCancel; } }
			public DialogResult GetCredential(OnlineCredential aCredential)
			{
				Asked.Add(aCredential.Caption);
				if (Secrets.Count == 0)
					return DialogResult.Cancel;
				// The dequeued secret goes into the credential, which the script then reads.
				aCredential.SecretValue = Secrets.Dequeue();
				return DialogResult.OK;
			}

			internal void Run(OnlineScript aScript)
			{
				aScript.RunScript(this);
				// Waits at most 60000 ms, one minute, and fails the test with this message if
				// Finish never comes.
				Assert.True(m_aDone.WaitOne(60000), "script hangs");
			}
		}

		/// <summary>
		/// Starts as FinApplication._Run does up to the main form (branding, registry key, licence: a new
		/// user's first start begins the trial), with a new store as the welcome wizard makes it.
		/// </summary>
		public OnlineJobsTests()
		{
			// FinApplication keeps its instance in a private static field; the fields set below
			// are private instance fields of that object.
			FieldInfo aField = typeof(FinApplication).GetField("g_aSingleton", BindingFlags.NonPublic | BindingFlags.Static);
			object aApp = aField.GetValue(null);
			LanteNoOEM aOEM = new LanteNoOEM();
			// The key lies under Software, then the OEM's publisher, then its base name.
			string sRegKeyName = "Software" + @"\" + aOEM.AppPublisher + @"\" + aOEM.AppBaseName;
			// Create makes sure the key exists, and the returned handle is closed at once.
			GosubRegistryKey.Create(GosubRegistryKey.HKEY_CURRENT_USER, sRegKeyName).Close();
			_Set(aApp, "m_aOEM", aOEM);
			_Set(aApp, "m_sRegKeyName", sRegKeyName);
			_Set(aApp, "m_aLicense", new License(aOEM.OemName, aOEM.Brand));
			// The store lies in a fresh temp folder of its own.
			m_aModel = ModelTests.NewModel(ModelTests.NewDataPath(), "geheim");
		}

		private static void _Set(object aApp, string sName, object aValue)
		{
			typeof(FinApplication).GetField(sName, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(aApp, aValue);
		}

		public void Dispose()
		{
			m_aBank.Dispose();
		}

		/// <summary>
		/// A PIN/TAN contact as the contact form makes it, stored, then synchronised as MainForm.Sync does.
		/// </summary>
		private IList _NewContactAndSync(Docket aDocket)
		{
			m_aContact = m_aModel.Contacts.NewContact(OnlineContactProtocol.FinTSTAN1);
			m_aContact.ContactName = "Testbank";
			m_aContact.BankCode = "12030000";
			m_aContact.UserID = "erika";
			// The PIN is left empty, so the sync asks for it through the docket, which hands out
			// the queued secret.
			m_aContact.Pin = "";
			m_aContact.CustomerID = "";
			// The bank's port is chosen when it starts, so the address is built from m_nPort.
			m_aContact.Internet = "127.0.0.1:" + m_aBank.m_nPort;
			// No TAN procedure yet; SendOutboxWithOneStepAndTwoStepTans picks one from those the
			// sync reports.
			m_aContact.TanProcedure = null;
			m_aContact.Version = 300;
			Assert.True(m_aModel.Contacts.StoreContact(m_aContact));

			ArrayList vaAccts = new ArrayList();
			// The script fills vaAccts with the accounts the bank lists; a refused PIN leaves it
			// empty.
			aDocket.Run(new OnlineSynchroniseScript(m_aModel, m_aContact, vaAccts));
			// AddNewSyncAccts asks a question, which the timer answers with Yes while the box is
			// open.
			using (_Answer(DialogResult.Yes))
				m_aModel.AddNewSyncAccts(m_aContact, vaAccts);
			return vaAccts;
		}

		/// <summary>
		/// Answers the next message box the program shows on this thread, until disposed.
		/// </summary>
		private static IDisposable _Answer(DialogResult nResult)
		{
			// A Windows Forms timer ticks on this thread only while messages are pumped, as they
			// are while a modal box is shown.
			System.Windows.Forms.Timer aTimer = new System.Windows.Forms.Timer();
			aTimer.Interval = 100;
			aTimer.Tick += delegate
			{
				// The first open form found gets the result; the timer stops so that no later form
				// is answered.
				foreach (Form aForm in Application.OpenForms)
				{
					aTimer.Stop();
					aForm.DialogResult = nResult;
					return;
				}
			};
			aTimer.Start();
			// Disposing the returned timer stops it, even if no form has appeared.
			return aTimer;
		}

		/// <summary>
		/// MainForm.SendReceive: the licence first, then the script.
		/// </summary>
		private Docket _SendReceive(Acct aAcct, OnlineSendReceiveFlags nFlags, params string[] vsSecrets)
		{
			// The trial begun in the constructor must let the licence pass before any script runs.
			Assert.True(FinApplication.License.EnforceLicense(m_aModel.CreationDate));
			Docket aDocket = new Docket();
			foreach (string sSecret in vsSecrets)
				aDocket.Secrets.Enqueue(sSecret);
			aDocket.Run(new OnlineSendReceiveScript(m_aModel, aAcct, nFlags));
			return aDocket;
		}

		private Acct _Giro()
		{
			Docket aDocket = new Docket();
			aDocket.Secrets.Enqueue("12345");
			_NewContactAndSync(aDocket);
			// Girokonto is one of the two accounts the bank lists for the user.
			return m_aModel.Accts.GetAcctByName("Girokonto");
		}

		private string _Post(Acct aAcct, FinRemitt aRemitt, string sOrderTag)
		{
			// At 12:00:00.300, for example, it sleeps 700 ms, so each post starts a new second.
			Thread.Sleep(1000 - DateTime.Now.Millisecond);	// outbox ids count seconds, as a user's orders do
			return m_aModel.Outbox.PostRemittOrder(aAcct, aRemitt, sOrderTag, sOrderTag);
		}

		/// <summary>
		/// Queues an order as MainForm.Remitt / Reclass do.
		/// </summary>
		private AcctPaymt _PostRemitt(Acct aAcct, FinRemitt aRemitt, string sOrderTag, AcctPaymtState nState)
		{
			// The payment is created from the same remittance as the order, and OutboxID ties the
			// two together.
			AcctPaymt aPaymt = new AcctPaymt(aRemitt, true);
			aPaymt.State = nState;
			aPaymt.OutboxID = _Post(aAcct, aRemitt, sOrderTag);
			aAcct.Paymts.Add(aPaymt);
			aAcct.SaveAll();
			return aPaymt;
		}

		/// <summary>
		/// Queues a standing order job as MainForm.StandingOrder / ModifyStandingOrder / CancelStandingOrder do.
		/// </summary>
		private Order _PostSto(Acct aAcct, AcctSto aSto, string sOrderTag, AcctStoState nState)
		{
			aSto.OutboxID = _Post(aAcct, aSto.Sto, sOrderTag);
			aSto.State = nState;
			// Stos is null only while the standing order is in no account list, so setup adds it,
			// while modify and cancel reuse the one already listed.
			if (aSto.Stos == null)
				aAcct.Stos.Add(aSto);
			aAcct.SaveAll();
			// The order is looked up by the ID just posted, so tests can follow its state after a
			// run.
			return m_aModel.Outbox.FindOrder(aSto.OutboxID);
		}

		private static FinRemitt _Remitt(Acct aAcct, string sAcctNo, string sName, decimal dAmount)
		{
			// The payee bank code is the contact's own; the purpose is "Test " followed by the
			// amount, such as "Test 1".
			FinRemitt aRemitt = new FinRemitt(new FinAcct(aAcct.AcctNo, "280", aAcct.BankCode),
				new FinAcct(sAcctNo, "280", "12030000"), sName, new SwiftAmt(dAmount, "EUR"), "51");
			aRemitt.PaymtPurpose = new string[] { "Test " + dAmount };
			return aRemitt;
		}

		[Fact]
		public void SyncAddsTheContactsAccounts()
		{
			Docket aDocket = new Docket();
			aDocket.Secrets.Enqueue("12345");
			IList vaAccts = _NewContactAndSync(aDocket);
			Assert.Equal(OnlineContactState.Ready, m_aContact.State);
			Assert.Equal(2, vaAccts.Count);
			Assert.Equal(2, m_aModel.Accts.AcctsList.Count);
			Acct aAcct = m_aModel.Accts.GetAcctByName("Girokonto");
			Assert.Equal("Testbank", aAcct.ContactName);
		}

		[Fact]
		public void FetchBalanceAndStatements()
		{
			Acct aAcct = _Giro();
			_SendReceive(aAcct, OnlineSendReceiveFlags.Balances);
			// The bank reports this balance for the giro account.
			Assert.Equal(1737.45m, aAcct.BalanceAmount);
			_SendReceive(null, OnlineSendReceiveFlags.Statements);
			// Fetching statements leaves the balance unchanged and brings four statement days.
			Assert.Equal(1737.45m, aAcct.BalanceAmount);
			Assert.Equal(4, aAcct.Stmt.DayCount);
		}

		[Fact]
		public void FetchStandingOrders()
		{
			Acct aAcct = _Giro();
			_SendReceive(aAcct, OnlineSendReceiveFlags.StandingOrders);
			Assert.Equal(1, aAcct.Stos.Count);
			AcctSto aSto = aAcct.Stos[0];
			Assert.Equal(AcctStoState.Bank, aSto.State);
			// DA1 is the ID under which the bank lists its own standing order.
			Assert.Equal("DA1", aSto.Sto.OrderID);
			Assert.Equal(850m, aSto.Value);
		}

		[Fact]
		public void FetchPostdatedRemittances()
		{
			Acct aAcct = _Giro();
			_SendReceive(aAcct, OnlineSendReceiveFlags.PostdatedRemitts);
			Assert.Equal(1, aAcct.Paymts.Count);
			AcctPaymt aPaymt = aAcct.Paymts[0];
			Assert.Equal(AcctPaymtState.BankPostdatedRemitt, aPaymt.State);
			Assert.Equal("TU1", aPaymt.Remitt.OrderID);
			Assert.Equal(new DateTime(2030, 6, 1), aPaymt.Date);
		}

		[Fact]
		public void SendOutboxWithOneStepAndTwoStepTans()
		{
			Acct aAcct = _Giro();
			TanList aTanList = new TanList(m_aModel.TanLists);
			aTanList.Number = "1";
			aTanList.ContactName = "Testbank";
			aTanList.TanLength = 6;
			aTanList.AddTan(1, "100101");
			aTanList.AddTan(2, "100202");
			m_aModel.TanLists.StoreTanList(aTanList);

			// One-step: the next TAN of the list.
			_PostRemitt(aAcct, _Remitt(aAcct, "7654321", "Erika Mustermann", 1m), "SingRemitt", AcctPaymtState.OutboxRemitt);
			// With no procedure chosen, the order takes the next TAN of the list, 100101.
			_SendReceive(null, OnlineSendReceiveFlags.Orders);
			Assert.Equal(OrderState.Succeeded, m_aModel.Outbox[0].State);
			Assert.Equal(TanStatus.Used, aTanList[0].Status);

			// Two-step (the procedure the contact form offers after the sync): the TAN the challenge
			// names, from the list, then asked when the list lacks it.
			ArrayList vIDs = new ArrayList(), vNames = new ArrayList();
			// The sync reports exactly one two-step procedure, which becomes the contact's choice.
			Assert.Equal(1, m_aContact.GetSupportedTanProcedures(vIDs, vNames));
			m_aContact.TanProcedure = (string) vIDs[0];
			_PostRemitt(aAcct, _Remitt(aAcct, "7654321", "Erika Mustermann", 2m), "SingRemitt", AcctPaymtState.OutboxRemitt);
			_PostRemitt(aAcct, _Remitt(aAcct, "7654321", "Erika Mustermann", 3m), "SingRemitt", AcctPaymtState.OutboxRemitt);
			// The second order takes 100202 from the list; the third is not covered by the list,
			// so the docket is asked once and gives 100303.
			Docket aDocket = _SendReceive(null, OnlineSendReceiveFlags.Orders | OnlineSendReceiveFlags.Balances, "100303");
			Assert.Equal(new string[] { (string) vNames[0] }, aDocket.Asked.ToArray());
			Assert.Equal(TanStatus.Used, aTanList[1].Status);
			for (int i = 0; i < 3; i++)
				Assert.Equal(OrderState.Succeeded, m_aModel.Outbox[i].State);
			// 1737.45 − 1 − 2 − 3 = 1731.45, the fetched balance less the three remittances.
			Assert.Equal(1731.45m, aAcct.BalanceAmount);
		}

		[Fact]
		public void RemittanceNowAndPostdatedAndTransfer()
		{
			Acct aAcct = _Giro();
			Acct aSaving = m_aModel.Accts.GetAcctByName("Sparkonto");
			_PostRemitt(aAcct, _Remitt(aAcct, "4443332", "Stadtwerke", 70m), "SingRemitt", AcctPaymtState.OutboxRemitt);
			FinRemitt aRemitt = _Remitt(aAcct, "4443332", "Stadtwerke", 80m);
			aRemitt.ScheduledDate = new SwiftDate(2030, 2, 1);
			_PostRemitt(aAcct, aRemitt, "SubmitPostdatedSingRemitt", AcctPaymtState.OutboxPostdatedRemitt);
			_PostRemitt(aAcct, _Remitt(aAcct, aSaving.AcctNo, "Erika Mustermann", 100m), "Reclassification", AcctPaymtState.OutboxRemitt);

			// A wrong TAN fails the order; retried, it goes.
			_SendReceive(null, OnlineSendReceiveFlags.Orders, "1", "100202", "100303");
			Assert.Equal(OrderState.Failed, m_aModel.Outbox[0].State);
			// RetryOrder makes the failed order active again, and the next run sends it with
			// 100404.
			m_aModel.Outbox.RetryOrder(m_aModel.Outbox[0]);
			_SendReceive(null, OnlineSendReceiveFlags.Orders | OnlineSendReceiveFlags.Statements
				| OnlineSendReceiveFlags.PostdatedRemitts, "100404");
			for (int i = 0; i < 3; i++)
				Assert.Equal(OrderState.Succeeded, m_aModel.Outbox[i].State);

			// The next fetch shows the bookings of today, and the postdated one waiting at the bank
			// beside the bank's own; the sent remittance is matched with its booking.
			Assert.Equal(1567.45m, aAcct.BalanceAmount);
			Assert.Equal(-170m, aAcct.Stmt.GetDay(aAcct.Stmt.FindDay(SwiftDate.Now)).ChangeAmount);
			// The savings account's balance includes the 100 transfer.
			Assert.Equal(5100m, aSaving.BalanceAmount);
			Assert.Equal(2, aAcct.Paymts.Count);
			// Masking with All leaves only the state bits. Both payments are postdated at the
			// bank: the one sent here and the bank's own.
			Assert.Equal(AcctPaymtState.BankPostdatedRemitt, aAcct.Paymts[0].State & AcctPaymtState.All);
			Assert.Equal(AcctPaymtState.BankPostdatedRemitt, aAcct.Paymts[1].State & AcctPaymtState.All);
		}

		[Fact]
		public void SetUpModifyAndCancelAStandingOrder()
		{
			Acct aAcct = _Giro();
			m_aContact.TanProcedure = OnlineContact.TANPROC_ITAN;
			AcctSto aSto = new AcctSto();
			aSto.OrderingAcctNo = aAcct.AcctNo;
			aSto.OrderingBankCode = aAcct.BankCode;
			aSto.PayeeName = "Sportverein";
			aSto.PayeeAcctNo = "5556667";
			aSto.PayeeBankCode = "10020030";
			aSto.Value = 15m;
			aSto.PaymtPurpose = new string[] { "Beitrag" };
			aSto.Freq = AcctStoFreq.Monthly;
			aSto.ExecuteFirstTimeOn = new DateTime(2027, 1, 15);
			aSto.ExecDay = 15;
			Order aOrder = _PostSto(aAcct, aSto, "SetupStandingOrder", AcctStoState.OutboxSetupSto);
			_SendReceive(aAcct, OnlineSendReceiveFlags.Orders, "100101");
			Assert.Equal(OrderState.Succeeded, aOrder.State);
			Assert.Equal(AcctStoState.Bank, aSto.State);
			// The bank's new ID for the standing order comes from the order's response XML.
			string sId = aOrder.ResponseData.SelectSingleNode("//OrderID").InnerText;

			_SendReceive(aAcct, OnlineSendReceiveFlags.StandingOrders);
			Assert.Equal(2, aAcct.Stos.Count);
			// The list order after a fetch is not relied on, so the order is picked by its ID.
			aSto = aAcct.Stos[0].Sto.OrderID == sId ? aAcct.Stos[0] : aAcct.Stos[1];
			Assert.Equal(sId, aSto.Sto.OrderID);
			// Reschedule comes before the change of value, as the modify order is built from the
			// listed standing order.
			aSto.Reschedule();
			aSto.Value = 20m;
			aOrder = _PostSto(aAcct, aSto, "ModifyStandingOrder", AcctStoState.OutboxModifySto);
			_SendReceive(aAcct, OnlineSendReceiveFlags.Orders | OnlineSendReceiveFlags.StandingOrders, "100202");
			Assert.Equal(OrderState.Succeeded, aOrder.State);
			aSto = aAcct.Stos[0].Sto.OrderID == sId ? aAcct.Stos[0] : aAcct.Stos[1];
			Assert.Equal(20m, aSto.Value);

			aOrder = _PostSto(aAcct, aSto, "CancelStandingOrder", AcctStoState.OutboxCancelSto);
			_SendReceive(aAcct, OnlineSendReceiveFlags.Orders, "100303");
			Assert.Equal(OrderState.Succeeded, aOrder.State);
			// Once the cancel order succeeds, the standing order leaves the account's list, and a
			// fresh fetch shows only the bank's DA1.
			Assert.Equal(1, aAcct.Stos.Count);
			_SendReceive(aAcct, OnlineSendReceiveFlags.StandingOrders);
			Assert.Equal("DA1", aAcct.Stos[0].Sto.OrderID);
		}

		[Fact]
		public void CancelAPostdatedRemittance()
		{
			Acct aAcct = _Giro();
			_SendReceive(aAcct, OnlineSendReceiveFlags.PostdatedRemitts);
			AcctPaymt aPaymt = aAcct.Paymts[0];
			// The account's contact must offer the cancel order, and the payment must carry the
			// bank's order ID that the cancel names.
			Assert.True(m_aModel.AcctSupptsOrder(aAcct, "CancelPostdatedSingRemitt") && aPaymt.HaveOrderID);
			// MainForm.CancelPostdatedSingRemitt
			aPaymt.OutboxID = _Post(aAcct, aPaymt.Remitt, "CancelPostdatedSingRemitt");
			aPaymt.State = AcctPaymtState.OutboxCancelPostdatedRemitt;
			aAcct.SaveAll();
			_SendReceive(aAcct, OnlineSendReceiveFlags.Orders, "100101");
			// A successful cancel removes the payment, and the next fetch no longer lists it
			// either.
			Assert.Equal(0, aAcct.Paymts.Count);
			_SendReceive(aAcct, OnlineSendReceiveFlags.PostdatedRemitts);
			Assert.Equal(0, aAcct.Paymts.Count);
		}

		[Fact]
		public void WrongPinIsRefused()
		{
			Docket aDocket = new Docket();
			aDocket.Secrets.Enqueue("54321");
			// A refused PIN adds no accounts, leaves the contact needing synchronisation, and
			// reports the bank's message as a Critical line. The stored PIN is cleared to null.
			Assert.Empty(_NewContactAndSync(aDocket));
			Assert.Equal(OnlineContactState.NeedSynchronisation, m_aContact.State);
			Assert.Contains("Critical 9931 Benutzerkennung oder PIN falsch. (4,1)", aDocket.Lines);
			Assert.Null(m_aContact.Pin);
		}
	}
}
