/*
 * Drives the program's real main form, views and dialogs through offline jobs and checks the
 * results in the store. Each test calls Open to build a store with a synchronised contact, two
 * accounts and the main form, queues answers with Steps, then taps menu items or keys. A 50 ms
 * timer finds each new modal dialog and runs the next queued step on it when the application is
 * idle; a dialog with no step waiting is recorded and cancelled. Most tests then call Reopen and
 * check what a later start would read. Dispose clears the program's fields and the test's folder
 * and registry key, then fails the test if any dialog was unexpected or any step was left over.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Galvira.FinLicense;
using Galvira.FinModel;
using Galvira.FinTS;
using Galvira.Gosub;
using Galvira.LanteNo;
using Galvira.Swift;
using Microsoft.Win32;
using Xunit;

namespace GalviraTests
{
	/// <summary>
	/// The offline jobs as the program joins them: a fresh store in a temp folder, the program's own main form,
	/// views and forms; every dialog that opens is answered by the next step queued with Steps.
	/// </summary>
	public class OrderJobsTests : IDisposable
	{
		/// <summary>
		/// A new folder per test instance, used as both the data path and the file dialog's folder.
		/// </summary>
		private readonly string m_sDir = Path.Combine(Path.GetTempPath(), "OrderJobs_" + Guid.NewGuid().ToString("N"));
		/// <summary>
		/// A registry key of its own per test, deleted in Dispose.
		/// </summary>
		private readonly string m_sRegKey = @"Software\GalviraTests\" + Guid.NewGuid().ToString("N");
		/// <summary>
		/// Actions of type Action&lt;Form&gt;, answered one per dialog in the order they appear.
		/// </summary>
		private readonly Queue m_qSteps = new Queue();
		/// <summary>
		/// Dialogs already given a step or cancelled, so a dialog that stays open across ticks is
		/// answered only once.
		/// </summary>
		private readonly ArrayList m_vSeen = new ArrayList();
		/// <summary>
		/// A text for each dialog that had no step and for each step that threw; Dispose fails the
		/// test if any were recorded.
		/// </summary>
		private readonly ArrayList m_vUnexpected = new ArrayList();
		private readonly Timer m_aTimer = new Timer();
		internal LanteNoMainForm Main;
		internal Acct Giro, Spar;

		/// <summary>
		/// FinApplication's private static instance, read once for all tests; SetApp writes its
		/// private fields.
		/// </summary>
		private static object g_aApp = typeof(FinApplication).GetField("g_aSingleton", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

		internal static void SetApp(string sField, object aValue)
		{
			typeof(FinApplication).GetField(sField, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(g_aApp, aValue);
		}

		public OrderJobsTests()
		{
			SetApp("m_aOEM", new LanteNoOEM());
			SetApp("m_sRegKeyName", m_sRegKey);
			GosubRegistryKey.Create(GosubRegistryKey.HKEY_CURRENT_USER, m_sRegKey).Close();
			SetApp("m_aLicense", new License(FinApplication.OEM.OemName, FinApplication.OEM.Brand));
			// Views are cleared before the main form is built in Open.
			SetApp("m_aViews", null);
			// Mono's file dialog opens in the folder it used last (kept in ~/.mono/mwf_config): the test's own.
			typeof(Form).Assembly.GetType("System.Windows.Forms.MWFConfig").GetMethod("SetValue").Invoke(null, new object[] { "FileDialog", "LastFolder", m_sDir });
			// Started here, before Open and before any tap, so that it catches the first dialog.
			m_aTimer.Interval = 50;
			m_aTimer.Tick += new EventHandler(_Tick);
			m_aTimer.Start();
		}

		public void Dispose()
		{
			// The timer goes first, so no step can run while the form and the program's fields are
			// torn down.
			m_aTimer.Dispose();
			if (Main != null)
				Main.Dispose();
			// Reset so that a later test starts without this test's form, views, model or data
			// path.
			foreach (string sField in new string[] { "m_aMainForm", "m_aViews", "m_aModel", "m_sDataPath" })
				SetApp(sField, null);
			Registry.CurrentUser.DeleteSubKeyTree(m_sRegKey, false);
			if (Directory.Exists(m_sDir))
				Directory.Delete(m_sDir, true);
			// The asserts come last, so a failing test still removes its folder and registry key.
			Assert.True(m_vUnexpected.Count == 0, String.Join("\n", (string[])m_vUnexpected.ToArray(typeof(string))));
			Assert.Empty(m_qSteps);
		}

		/// <summary>
		/// A store (as the welcome wizard leaves it) with a synchronised PIN/TAN contact whose bank offers the
		/// orders, two accounts of that contact, and the main form on the given view and the giro account.
		/// </summary>
		internal void Open(string sPassword, ViewID nViewID)
		{
			// The data path is set before the Model is built on the same folder.
			FinApplication.DataPath = m_sDir;
			Model aModel = new Model(m_sDir);
			aModel.InitPassword(sPassword);
			FinApplication.SetModel(aModel);

			FinContact aContact = new FinContact();
			aContact.ContactName = "Testbank";
			aContact.BankCode = "12030000";
			aContact.UserID = "erika";
			aContact.FinTSVersion = 300;
			aContact.SetCommService(FinCommService.TcpIp, "127.0.0.1:3000", null);
			aContact.CustSysID = "1";
			// Each bank parameter segment is parsed from its ASCII text by _Segment; together they
			// make the contact's bank offer the orders the jobs post.
			aContact.BPD = new FinBankParamData(_Segment("HIBPA:1:3+3+280:12030000+Testbank+0+1+300'"));
			foreach (string s in new string[] { "HIUEBS:2:5+1+1+1+14:51:53:54'", "HIUMBS:3:2+1+1+1+14:51'",
				"HILASS:4:5+1+1+1+14:04:05'", "HITUES:5:4+1+1+1+1:90:14:51'", "HITULS:6:3+1+1+1'",
				"HIDAES:7:5+1+1+1+14:1:90:0102030612:0102030405060708091011121314151617181920212223242526272829303199:01:1234567:52'",
				"HIDANS:8:5+1+1+1+J:1:90:J:J:J:J:J:J:J:J:J:J:14:0102030612:0102030405060708091011121314151617181920212223242526272829303199:01:1234567:52'",
				"HIDALS:9:4+1+1+1+1:90:N'" })
				aContact.BPD.Add(_Segment(s));
			aContact.UPD = new FinUserParamData(_Segment("HIUPA:10:4+erika+1+1'"));
			// The contact is written into the store's Contacts folder as an .xml file, where the
			// program's contact list reads it.
			new FinContactFolder(Path.Combine(m_sDir, "Contacts"), ".xml").Add(aContact);

			Giro = _Acct("Girokonto", "1234567");
			Spar = _Acct("Sparkonto", "7654321");
			// The main form is made only after the model and contact exist and is then registered
			// as the program's main form, so views and forms can find it.
			Main = new LanteNoMainForm();
			SetApp("m_aMainForm", Main);
			Main.SelectView(nViewID);
			Main.SelectAcct(Giro);
		}

		private static FinSegment _Segment(string s)
		{
			// ParseBytes reads the whole text from offset 0 up to its length.
			byte[] vb = System.Text.Encoding.ASCII.GetBytes(s);
			FinSegment aSegment = new FinSegment();
			aSegment.ParseBytes(vb, 0, vb.Length);
			return aSegment;
		}

		private static Acct _Acct(string sName, string sAcctNo)
		{
			Acct aAcct = new Acct(FinApplication.Model);
			aAcct.CountryCode = "DE";
			aAcct.BankCode = "12030000";
			aAcct.AcctNo = sAcctNo;
			aAcct.IBAN = new SwiftIBAN("DE", "12030000", sAcctNo);
			aAcct.Currency = "EUR";
			aAcct.AcctName = sName;
			// The contact name ties the account to the contact stored in Open.
			aAcct.ContactName = "Testbank";
			aAcct.AcctHolderName = "Erika Mustermann";
			FinApplication.Model.Accts.AddAcct(aAcct);
			return aAcct;
		}

		/// <summary>
		/// The model as the next start reads it from the store.
		/// </summary>
		internal Model Reopen(string sPassword)
		{
			// A new Model reads the store from disk, as a later start would, so only saved state
			// is checked.
			Model aModel = new Model(m_sDir);
			// An empty password skips VerifyPassword; any other one must be accepted.
			Assert.True(sPassword == "" || aModel.VerifyPassword(sPassword));
			return aModel;
		}

		// Answering dialogs --------------------------------------------------------------------

		/// <summary>
		/// Queues answers, one per dialog in the order they open (form or message box).
		/// </summary>
		internal void Steps(params Action<Form>[] vaSteps)
		{
			foreach (Action<Form> a in vaSteps)
				m_qSteps.Enqueue(a);
		}

		/// <summary>
		/// Handles at most one dialog per tick: the first modal, visible form not yet seen.
		/// </summary>
		private void _Tick(object sender, EventArgs e)
		{
			foreach (Form aForm in Application.OpenForms)
			{
				if (!aForm.Modal || !aForm.Visible || m_vSeen.Contains(aForm))
					continue;
				m_vSeen.Add(aForm);
				// An unexpected dialog is cancelled so the code that opened it continues and the
				// test can end.
				if (m_qSteps.Count == 0)
				{
					m_vUnexpected.Add(aForm.GetType().Name + ": " + aForm.Text + " " + _Texts(aForm));
					aForm.DialogResult = DialogResult.Cancel;
				}
				else
				{
					Action<Form> aStep = (Action<Form>)m_qSteps.Dequeue();
					// Run when idle, so that a step may wait in a dialog it opens while the next steps run.
					EventHandler aOnce = null;
					aOnce = delegate
					{
						// The handler removes itself first, so the step runs once even though Idle
						// fires again and again.
						Application.Idle -= aOnce;
						try { aStep(aForm); }
						catch (Exception x) { m_vUnexpected.Add(x.ToString()); aForm.DialogResult = DialogResult.Cancel; }
					};
					Application.Idle += aOnce;
				}
				return;
			}
		}

		/// <summary>
		/// Joins the Text of every control below aControl, depth first, each followed by a space.
		/// </summary>
		private static string _Texts(Control aControl)
		{
			string s = "";
			foreach (Control c in aControl.Controls)
				s += c.Text + " " + _Texts(c);
			return s;
		}

		/// <summary>
		/// A message box (or any dialog) answered with nResult; sName, if given, is the Text name it must show.
		/// </summary>
		internal static Action<Form> Box(DialogResult nResult, string sName)
		{
			return delegate(Form aForm)
			{
				// The result is set before the text is checked, so the box closes even when the
				// assertion throws.
				aForm.DialogResult = nResult;
				if (sName != null)
					Assert.Equal(Txt.Get(sName), aForm.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(aForm));
			};
		}

		/// <summary>
		/// A data-entry form: items found by their label's Text name get their values, then Done is tapped.
		/// </summary>
		internal static Action<Form> Fill(params string[] vsNameValue)
		{
			return delegate(Form aForm)
			{
				// Arguments come in pairs of label name and value; an odd count ends on a missing
				// value. With no arguments, Fill only taps Done.
				for (int i = 0; i < vsNameValue.Length; i += 2)
					Item(aForm, vsNameValue[i]).Text = vsNameValue[i + 1];
				Tap(aForm, "Done");
			};
		}

		internal static GosubFormItem Item(Form aForm, string sLabelName)
		{
			// The last GosubForm among the dialog's direct children is used; its items are not
			// public, so they are read from m_vItems.
			GosubForm aGosubForm = null;
			foreach (Control c in aForm.Controls)
				if (c is GosubForm)
					aGosubForm = (GosubForm)c;
			IList vItems = (IList)typeof(GosubForm).GetField("m_vItems", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(aGosubForm);
			foreach (GosubFormItem aItem in vItems)
				if (aItem.Label == Txt.Get(sLabelName))
					return aItem;
			// A label that no item shows throws, and the exception carries the name asked for.
			throw new ArgumentException(sLabelName);
		}

		/// <summary>
		/// Taps the menu item (main menu or a context menu) with the Text name.
		/// </summary>
		internal static void Tap(Menu aMenu, string sName)
		{
			// Only the menu's own items are searched, not their submenus; the first whose text
			// matches is clicked.
			foreach (MenuItem aItem in aMenu.MenuItems)
			{
				if (aItem.Text == Txt.Get(sName))
				{
					aItem.PerformClick();
					return;
				}
			}
			throw new ArgumentException(sName);
		}

		internal static void Tap(Form aForm, string sName)
		{
			Tap(aForm.Menu, sName);
		}

		internal ViewBase View
		{
			// This is the payments view in every test, whatever view the main form shows.
			get { return FinApplication.Views.GetView(ViewID.Payments); }
		}

		// The jobs -----------------------------------------------------------------------------

		[Fact]
		public void Job19_RemittanceNowAndPostdatedAreQueuedWithTheirPayments()
		{
			Open("", ViewID.Payments);
			DateTime tLater = DateTime.Today.AddDays(10);
			// A date ten days ahead, moved forward past any Saturday or Sunday.
			while (tLater.DayOfWeek == DayOfWeek.Saturday || tLater.DayOfWeek == DayOfWeek.Sunday)
				tLater = tLater.AddDays(1);
			Steps(Fill("RemittForm_PayeeNameLabel", "Stadtwerke Musterstadt", "RemittForm_PayeeAcctNoLabel", "4443332",
				"RemittForm_PayeeBankCodeLabel", "10020030", "RemittForm_AmountLabel", "62,55"),
				delegate(Form f) { Item(f, "RemittForm_DateLabel").SetDate(tLater); Fill("RemittForm_PayeeNameLabel", "Stadtwerke Musterstadt",
					"RemittForm_AmountLabel", "120,00")(f); });
			// MenuItems[1] is the main menu's second top-level menu, which holds the order items.
			Tap(Main.Menu.MenuItems[1], "Remitt");
			Tap(Main.Menu.MenuItems[1], "Remitt");

			Model aModel = Reopen("");
			Assert.Equal(2, aModel.Outbox.ActiveCount);
			Assert.Equal("SingRemitt", aModel.Outbox[0].OrderTag);
			Assert.Equal(62.55m, aModel.Outbox[0].OrderAmount);
			Assert.Equal("SubmitPostdatedSingRemitt", aModel.Outbox[1].OrderTag);
			AcctPaymts aPaymts = aModel.Accts.GetAcctByName("Girokonto").Paymts;
			Assert.Equal(2, aPaymts.Count);
			Assert.Equal(AcctPaymtState.OutboxPostdatedRemitt, aPaymts[1].State);
			Assert.Equal(tLater, aPaymts[1].Date);
			// Filling the remittance form also stored the payee with its bank code.
			Assert.Equal("10020030", FinApplication.Model.Payees.FindPayee("Stadtwerke Musterstadt").BankCode);
		}

		[Fact]
		public void Job20_TransferBetweenOwnAccountsQueuesAReclassificationAndMirrorsIt()
		{
			Open("", ViewID.Payments);
			Steps(Fill("ReclassForm_DestinationAcctLabel", "Sparkonto", "ReclassForm_AmountLabel", "250,00"));
			Tap(Main.Menu.MenuItems[1], "Transfer");

			Model aModel = Reopen("");
			Assert.Equal("Reclassification", aModel.Outbox[0].OrderTag);
			// The transfer queues an order on the giro account and adds a local mirror payment of
			// the same amount to the savings account.
			Assert.Equal(AcctPaymtState.OutboxRemitt, aModel.Accts.GetAcctByName("Girokonto").Paymts[0].State);
			AcctPaymt aMirror = aModel.Accts.GetAcctByName("Sparkonto").Paymts[0];
			Assert.Equal(AcctPaymtState.Local, aMirror.State);
			Assert.Equal(250m, aMirror.Remitt.Amount.Value);
		}

		[Fact]
		public void Job21_StandingOrderSetUpFromTheViewIsQueued()
		{
			Open("", ViewID.StandingOrders);
			// The first execution date is set before the other fields are filled and Done is
			// tapped.
			Steps(delegate(Form f) { Item(f, "StoForm_FirstDateLabel").SetDate(DateTime.Today.AddDays(20)); Fill("StoForm_PayeeNameLabel", "Hausverwaltung Kaiser",
				"StoForm_PayeeAcctNoLabel", "5556667", "StoForm_PayeeBankCodeLabel", "10020030", "StoForm_AmountLabel", "850,00")(f); });
			Tap(Main.Menu, "New");

			Model aModel = Reopen("");
			Assert.Equal("SetupStandingOrder", aModel.Outbox[0].OrderTag);
			AcctSto aSto = aModel.Accts.GetAcctByName("Girokonto").Stos[0];
			Assert.Equal(AcctStoState.OutboxSetupSto, aSto.State);
			Assert.Equal(AcctStoFreq.Monthly, aSto.Freq);
			// With a monthly frequency, the execution day is the day of the month of the first
			// date.
			Assert.Equal(DateTime.Today.AddDays(20).Day, aSto.ExecDay);
		}

		/// <summary>
		/// A standing order as the bank lists it, shown in the view and selected.
		/// </summary>
		private AcctSto _BankSto()
		{
			// Built as the bank would list it, in state Bank and with an order ID, without going
			// online.
			FinSto aFinSto = new FinSto();
			aFinSto.OrderID = "DA1";
			aFinSto.PayeePayerName1 = "Hausverwaltung Kaiser";
			aFinSto.PayeePayerAcct = new FinAcct("5556667", "280", "10020030");
			aFinSto.OrderingCustAcct = new FinAcct("1234567", "280", "12030000");
			aFinSto.Amount = new SwiftAmt(850m, "EUR");
			AcctSto aSto = new AcctSto(AcctStoState.Bank, aFinSto);
			aSto.Freq = AcctStoFreq.Monthly;
			aSto.ExecuteFirstTimeOn = new DateTime(2025, 1, 1);
			aSto.ExecDay = 1;
			Giro.Stos.Add(aSto);
			Giro.Stos.Save();
			// The view is refreshed so it shows the new standing order, then its first row is
			// selected for the context menu.
			Main.RefreshView();
			FinApplication.Views.GetView(ViewID.StandingOrders).SelectedIndex = 0;
			return aSto;
		}

		[Fact]
		public void Job22_BankStandingOrderModifiedIsQueued()
		{
			Open("", ViewID.StandingOrders);
			_BankSto();
			Steps(Fill("StoForm_AmountLabel", "900,00"));
			// Editing a standing order the bank holds queues a modify order for the new amount.
			Tap(FinApplication.Views.GetView(ViewID.StandingOrders).ContextMenu, "Edit");

			Model aModel = Reopen("");
			Assert.Equal("ModifyStandingOrder", aModel.Outbox[0].OrderTag);
			Assert.Equal(900m, aModel.Outbox[0].OrderAmount);
			Assert.Equal(AcctStoState.OutboxModifySto, aModel.Accts.GetAcctByName("Girokonto").Stos[0].State);
		}

		[Fact]
		public void Job23_BankStandingOrderIsCancelledAndAQueuedOneDeletedWithItsOrder()
		{
			Open("", ViewID.StandingOrders);
			ViewBase aView = FinApplication.Views.GetView(ViewID.StandingOrders);
			_BankSto();
			// Deleting a standing order held at the bank asks for confirmation and queues a cancel
			// order, leaving the standing order in the list.
			Steps(Box(DialogResult.OK, "MainForm_ConfirmCancelStandingOrder"));
			Tap(aView.ContextMenu, "Delete");
			Assert.Equal("CancelStandingOrder", FinApplication.Model.Outbox[0].OrderTag);
			Assert.Equal(AcctStoState.OutboxCancelSto, Giro.Stos[0].State);

			// A second delete of the same entry, now waiting in the outbox, asks a different
			// question and removes both the standing order and its queued order.
			Steps(Box(DialogResult.OK, "ViewStandingOrders_ConfirmDeleteLocal"));
			aView.SelectedIndex = 0;
			Tap(aView.ContextMenu, "Delete");
			Model aModel = Reopen("");
			Assert.Equal(0, aModel.Outbox.Count);
			Assert.Equal(0, aModel.Accts.GetAcctByName("Girokonto").Stos.Count);
		}

		[Fact]
		public void Job24_PostdatedRemittanceAtTheBankIsCancelled()
		{
			Open("", ViewID.Payments);
			FinRemitt aRemitt = new FinRemitt(new FinAcct("1234567", "280", "12030000"), new FinAcct("4443332", "280", "10020030"),
				"Stadtwerke", new SwiftAmt(120m, "EUR"), "51");
			// The order ID and the scheduled date make it a postdated remittance the bank already
			// holds.
			aRemitt.OrderID = "TU1";
			aRemitt.ScheduledDate = new SwiftDate(new DateTime(2030, 6, 1));
			AcctPaymt aPaymt = new AcctPaymt(aRemitt, true);
			aPaymt.State = AcctPaymtState.BankPostdatedRemitt;
			Giro.Paymts.Add(aPaymt);
			Main.RefreshView();
			// View is the payments view, where the new payment is the first row.
			View.SelectedIndex = 0;
			Steps(Box(DialogResult.OK, "MainForm_ConfirmCancelRemitt"));
			Tap(View.ContextMenu, "Delete");

			Model aModel = Reopen("");
			Assert.Equal("CancelPostdatedSingRemitt", aModel.Outbox[0].OrderTag);
			Assert.Equal(AcctPaymtState.OutboxCancelPostdatedRemitt, aModel.Accts.GetAcctByName("Girokonto").Paymts[0].State);
		}

		[Fact]
		public void Job25_DirectDebitFromTheOrderMenuIsQueued()
		{
			Open("", ViewID.Payments);
			Steps(Fill("RemittForm_PayeeNameLabel", "Max Mieter", "RemittForm_PayeeAcctNoLabel", "3216549",
				"RemittForm_PayeeBankCodeLabel", "10020030", "RemittForm_AmountLabel", "40,00"));
			// The direct debit is reached through its header text in the order menu; its form uses
			// the remittance form's labels.
			Tap(Main.Menu.MenuItems[1], "DebitForm_Header");

			Model aModel = Reopen("");
			Assert.Equal("SingDirDeb", aModel.Outbox[0].OrderTag);
			Assert.Equal(40m, aModel.Accts.GetAcctByName("Girokonto").Paymts[0].Remitt.Amount.Value);
		}

		/// <summary>
		/// A statement of three entries on two days, 40 and 11 days ago.
		/// </summary>
		internal static string Mt940
		{
			// An MT940 statement opening at 1000.00 with −850.00, −62.55 and +2450.00, which ends
			// at the closing 2537.45.
			get
			{
				string sOld = DateTime.Today.AddDays(-40).ToString("yyMMdd"), sNew = DateTime.Today.AddDays(-11).ToString("yyMMdd");
				// Each :61: line has the value date as yyMMdd, followed by the entry date as MMdd,
				// taken from the same string by Substring(2).
				return ":20:STARTUMS\r\n:25:12030000/1234567\r\n:28C:1\r\n:60F:C" + sOld + "EUR1000,00\r\n" +
					":61:" + sOld + sOld.Substring(2) + "DR850,00NTRFNONREF\r\n:86:116?00DAUERAUFTRAG?20Miete?32HAUSVERWALTUNG KAISER\r\n" +
					":61:" + sNew + sNew.Substring(2) + "DR62,55NDDTNONREF\r\n:86:105?00LASTSCHRIFT?20Strom?32STADTWERKE\r\n" +
					":61:" + sNew + sNew.Substring(2) + "CR2450,00NTRFNONREF\r\n:86:153?00GEHALT?20Gehalt?32MUSTER AG\r\n:62F:C" + sNew + "EUR2537,45\r\n-\r\n";
			}
		}

		/// <summary>
		/// The account view on a statement of three entries on two days, as an inquiry stores it.
		/// </summary>
		private ViewBase _Statement()
		{
			string sFile = Path.Combine(m_sDir, "in.mt940");
			File.WriteAllText(sFile, Mt940);
			int nRejected;
			// The import result is written into the giro account's statement; the count of
			// rejected entries is not checked.
			Giro.Stmt.Import(SwiftStatement.Load(sFile), false, true, out nRejected);
			Main.RefreshView();
			return FinApplication.Views.GetView(ViewID.Acct);
		}

		/// <summary>
		/// A tap on a control.
		/// </summary>
		internal static void Click(Control aControl)
		{
			// OnClick is protected, so it is called through reflection as a real click would raise
			// it.
			typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(aControl, new object[] { EventArgs.Empty });
		}

		internal static void Key(Control aControl, Keys nKey)
		{
			// OnKeyDown is called the same way with a KeyEventArgs for the given key.
			typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(aControl, new object[] { new KeyEventArgs(nKey) });
		}

		[Fact]
		public void Job26_StatementEntriesAreBrowsedMarkedAndDaysCollapsed()
		{
			Open("", ViewID.Acct);
			ViewBase aView = _Statement();
			// Expanded, the view shows one row per entry: three.
			Assert.Equal(3, aView.ItemCount);
			Tap(aView.ContextMenu, "ViewAcct_CollapseAll");
			// Collapsed, it shows one row per day: two.
			Assert.Equal(2, aView.ItemCount);
			Tap(aView.ContextMenu, "ViewAcct_ExpandAll");
			Assert.Equal(3, aView.ItemCount);

			aView.SelectedIndex = 0;
			// Enter on the first row opens the entry in a dialog, which the step closes with Done.
			Steps(delegate(Form f) { Tap(f, "Done"); });
			Key(aView, Keys.Enter);
			Application.DoEvents();
			// Row 2 is the second entry of the second day.
			aView.SelectedIndex = 2;
			Tap(aView.ContextMenu, "ViewAcct_MarkAsRead");
			Main.SelectView(ViewID.Home);

			AcctStmt aStmt = Reopen("").Accts.GetAcctByName("Girokonto").Stmt;
			// The entry opened with Enter and the one marked are read; the other entry of the
			// second day stays unread.
			Assert.False(aStmt.GetDay(0).GetEntry(0).Unread);
			Assert.True(aStmt.GetDay(1).GetEntry(0).Unread);
			Assert.False(aStmt.GetDay(1).GetEntry(1).Unread);
		}

		[Fact]
		public void Job27_StatementEntryAndDayAreDeleted()
		{
			Open("", ViewID.Acct);
			ViewBase aView = _Statement();
			aView.SelectedIndex = 0;
			Steps(Box(DialogResult.OK, "ViewAcct_DeleteEntry"));
			Tap(aView.ContextMenu, "Delete");
			// Row 0 is the only entry of the older day, so deleting it also removes that day.
			Assert.Equal(1, Giro.Stmt.DayCount);
			// After collapsing, row 0 is the remaining day, and deleting it empties the statement.
			Tap(aView.ContextMenu, "ViewAcct_CollapseAll");
			aView.SelectedIndex = 0;
			Steps(Box(DialogResult.OK, "ViewAcct_DeleteDay"));
			Tap(aView.ContextMenu, "Delete");
			Main.SelectView(ViewID.Home);

			Assert.Equal(0, Reopen("").Accts.GetAcctByName("Girokonto").Stmt.DayCount);
		}

		[Fact]
		public void Job28_ClosingBalanceCorrectedMovesOpeningBalanceAndAccountBalance()
		{
			Open("", ViewID.Acct);
			ViewBase aView = _Statement();
			// The closing balance is corrected from 2537.45 to 2600.00.
			Steps(Fill("BalanceForm_AmountLabel", "2600,00"));
			Tap(aView.ContextMenu, "ViewAcct_ClosingBalance");
			Main.SelectView(ViewID.Home);

			Acct aAcct = Reopen("").Accts.GetAcctByName("Girokonto");
			Assert.Equal(2600m, aAcct.Stmt.ClosingAmount);
			// The opening balance moves by the same 62.55: 1000.00 + 62.55 = 1062.55, and the
			// account's balance follows the closing one.
			Assert.Equal(1062.55m, aAcct.Stmt.OpeningAmount);
			Assert.Equal(2600m, aAcct.BalanceAmount);
		}

		/// <summary>
		/// The Pocket Outlook task with that id ("Complete" attribute), null if there is none.
		/// </summary>
		internal static System.Xml.XmlElement Task(int nOid)
		{
			// The tasks file lies in the user's application data, outside the test's folder.
			string sFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PocketOutlook", "Tasks.xml");
			System.Xml.XmlDocument aDoc = new System.Xml.XmlDocument();
			if (File.Exists(sFile))
				aDoc.Load(sFile);
			// An ID of 0 yields null without a lookup; a missing file leaves the document empty,
			// so the lookup finds nothing and returns null.
			return nOid == 0 ? null : (System.Xml.XmlElement)aDoc.SelectSingleNode("/Tasks/Task[@Oid='" + nOid + "']");
		}

		[Fact]
		public void Job29_PlannedPaymentWithReminderGetsAnOutlookTask()
		{
			Open("", ViewID.Payments);
			DateTime tDue = DateTime.Today.AddDays(14);
			Steps(delegate(Form f) { Item(f, "PaymtForm_DateLabel").SetDate(tDue); Fill("PaymtForm_AmountLabel", "75,00",
				"PaymtForm_FlagsLabel", Txt.Get("PaymtForm_ReminderFlag"), "PaymtForm_PayeePayerNameLabel", "Zahnarzt Dr. Weiss")(f); });
			Tap(Main.Menu, "New");

			AcctPaymt aPaymt = Reopen("").Accts.GetAcctByName("Girokonto").Paymts[0];
			// The task file outlives the test's folder, so the finally block deletes the reminder
			// even when an assertion fails.
			try
			{
				Assert.Equal(AcctPaymtState.Local, aPaymt.State);
				Assert.Equal(tDue, aPaymt.Date);
				Assert.True(aPaymt.IsExpense);
				System.Xml.XmlElement eTask = Task(aPaymt.OutlookOID);
				Assert.Equal(Txt.Format("ViewPayments_OutlookSubject", "Zahnarzt Dr. Weiss"), eTask.GetAttribute("Subject"));
				Assert.Equal("false", eTask.GetAttribute("Complete"));
			}
			finally
			{
				PocketOutlook.DeleteOutlookReminder(aPaymt);
			}
		}

		[Fact]
		public void Job30_PlannedPaymentsAreEditedPaidAndDeletedWithTheirTasks()
		{
			Open("", ViewID.Payments);
			AcctPaymt[] vaPaymts = new AcctPaymt[2];
			for (int i = 0; i < 2; i++)
			{
				vaPaymts[i] = new AcctPaymt();
				// Each payment gets a different amount, 30 and 31, and a reminder task before it
				// is added.
				vaPaymts[i].Remitt.Amount = new SwiftAmt(30m + i, "EUR");
				vaPaymts[i].PayeePayerName = "Verein " + i;
				vaPaymts[i].Flags = AcctPaymtFlags.Reminder;
				PocketOutlook.CreateOutlookRemider(vaPaymts[i], "Zahlung");
				Giro.Paymts.Add(vaPaymts[i]);
			}
			Main.RefreshView();
			Assert.Equal(2, View.ItemCount);

			// The edit renames the first payment and changes its bank details.
			View.SelectedIndex = 0;
			Steps(Fill("PaymtForm_PayeePayerNameLabel", "Turnverein", "PaymtForm_PayeePayerBankCodeLabel", "1112223",
				"PaymtForm_PayeePayerAcctNoLabel", "10020030"));
			Tap(View.ContextMenu, "Edit");
			AcctPaymt aPaid = Giro.Paymts[0];
			Assert.Equal("Turnverein", aPaid.PayeePayerName);
			View.SelectedIndex = 0;
			// Fill with no pairs only taps Done, which turns the payment into a queued remittance.
			Steps(Fill());
			Tap(View.ContextMenu, "ViewPayments_Remitt");
			// The payment that was not paid is found by reference, since the view's row order is
			// not relied on.
			AcctPaymt aDeleted = Giro.Paymts[0] == aPaid ? Giro.Paymts[1] : Giro.Paymts[0];
			View.SelectedIndex = Giro.Paymts[0] == aDeleted ? 0 : 1;
			Steps(Box(DialogResult.OK, "ViewPayments_ConfirmDelete"));
			Tap(View.ContextMenu, "Delete");

			Model aModel = Reopen("");
			Assert.Equal("SingRemitt", aModel.Outbox[0].OrderTag);
			Assert.Contains("1112223", aModel.Outbox[0].OrderData.OuterXml);
			AcctPaymts aPaymts = aModel.Accts.GetAcctByName("Girokonto").Paymts;
			Assert.Equal(1, aPaymts.Count);
			Assert.Equal(AcctPaymtState.OutboxRemitt, aPaymts[0].State);
			// A payment sent as a remittance keeps its task, marked complete; the deleted
			// payment's task is removed.
			Assert.Equal("true", Task(aPaid.OutlookOID).GetAttribute("Complete"));
			Assert.Null(Task(vaPaymts[aDeleted == vaPaymts[0] ? 0 : 1].OutlookOID));
			PocketOutlook.DeleteOutlookReminder(aPaid);
		}

		[Fact]
		public void Job31_PayeesAreCreatedEditedDeletedAndAllDeleted()
		{
			Open("", ViewID.Payees);
			ViewBase aView = FinApplication.Views.GetView(ViewID.Payees);
			foreach (string s in new string[] { "Anna Schmidt", "Bernd Meier" })
			{
				// Each pass queues the form's answer before tapping New, so the form finds its
				// step when it opens.
				Steps(Fill("PayeeForm_NameLabel", s, "PayeeForm_BankCodeLabel", "10020030", "PayeeForm_AcctNoLabel", "4443332"));
				Tap(Main.Menu, "New");
			}
			Assert.Equal(2, aView.ItemCount);
			aView.SelectedIndex = 0;
			Steps(Fill("PayeeForm_AcctNoLabel", "5556667"));
			Tap(aView.ContextMenu, "Edit");
			aView.SelectedIndex = 1;
			// The delete of a single payee runs with no step queued, so any dialog it opened would
			// be recorded as unexpected.
			Tap(aView.ContextMenu, "Delete");
			Main.SelectView(ViewID.Home);

			Payees aPayees = Reopen("").Payees;
			Assert.Equal("5556667", aPayees.FindPayee("Anna Schmidt").AcctNo);
			Assert.Null(aPayees.FindPayee("Bernd Meier"));

			// Back on the payees view, deleting all asks once and leaves the view empty.
			Main.SelectView(ViewID.Payees);
			Steps(Box(DialogResult.OK, "ViewPayees_ConfirmDeleteAll"));
			Tap(aView.ContextMenu, "DeleteAll");
			Assert.Equal(0, aView.ItemCount);
		}

		internal static T Find<T>(Control aParent) where T : Control
		{
			foreach (Control c in aParent.Controls)
			{
				// Depth first: a child that is a T wins, otherwise its own children are searched
				// before the next child.
				T aFound = (c as T) ?? Find<T>(c);
				if (aFound != null)
					return aFound;
			}
			return null;
		}

		[Fact]
		public void Job32_TanListIsCreatedOnlyWithAStorePasswordAndEdited()
		{
			Open("", ViewID.TanLists);
			ViewBase aView = FinApplication.Views.GetView(ViewID.TanLists);
			// Without a store password, New only shows a box and makes no list.
			Steps(Box(DialogResult.OK, "TanLists_New"));
			Tap(Main.Menu, "New");
			// With a password set, the second New opens the TAN list form.
			FinApplication.Model.ChangePassword("geheim1");

			Steps(Fill("TanListForm_NumberLabel", "4711", "TanListForm_ContactNameLabel", "Testbank",
				"TanListForm_SeqNoLengthLabel", "3", "TanListForm_TanLengthLabel", "6"));
			Tap(Main.Menu, "New");
			aView.SelectedIndex = 0;
			Steps(Fill("TanListForm_NumberLabel", "4712"));
			Tap(aView.ContextMenu, "Edit");

			// The store now has a password, so Reopen must verify it.
			TanList aList = Reopen("geheim1").TanLists[0];
			Assert.Equal("4712", aList.Number);
			Assert.Equal("Testbank", aList.ContactName);
			Assert.Equal(TanListStatus.Active, aList.Status);
			Assert.Equal(6, aList.TanLength);
		}

		[Fact]
		public void Job33_TansAreEnteredUsedAndDeletedAndTheListDeactivatedAndDeleted()
		{
			Open("geheim1", ViewID.TanLists);
			TanList aList = new TanList(FinApplication.Model.TanLists);
			aList.Number = "4711";
			FinApplication.Model.TanLists.StoreTanList(aList);
			Main.RefreshView();
			ViewBase aView = FinApplication.Views.GetView(ViewID.TanLists);
			aView.SelectedIndex = 0;
			Steps(delegate(Form f)
			{
				// Each pair is a sequence number and a TAN, typed into the form's two text boxes
				// in control order, then added with the icon button.
				foreach (string[] vs in new string[][] { new string[] { "1", "100101" }, new string[] { "2", "100202" } })
				{
					GosubTextBox[] va = new GosubTextBox[2];
					int i = 0;
					foreach (Control c in f.Controls)
						if (c is GosubTextBox)
							va[i++] = (GosubTextBox)c;
					va[0].Text = vs[0];
					va[1].Text = vs[1];
					Click(Find<GosubIconButton>(f));
				}
				ListView aTans = Find<ListView>(f);
				aTans.Items[0].Selected = true;
				// The first context item marks the selected TAN used, so deleting the used TANs
				// leaves only the second.
				aTans.ContextMenu.MenuItems[0].PerformClick();
				Tap(f.Menu.MenuItems[1], "EditTans_DeleteUsed");
				Tap(f, "Done");
			});
			Key(aView, Keys.Enter);
			Application.DoEvents();
			Assert.Equal(1, aList.Count);
			Assert.Equal("100202", aList[0].Tan);

			// Deactivation is stored at once, as the reopened store shows.
			Tap(aView.ContextMenu, "TanLists_Deactivate");
			Assert.Equal(TanListStatus.Inactive, Reopen("geheim1").TanLists[0].Status);
			aView.SelectedIndex = 0;
			Steps(Box(DialogResult.OK, "TanListForm_Delete"));
			Tap(aView.ContextMenu, "Delete");
			Assert.Equal(0, Reopen("geheim1").TanLists.Count);
		}

		/// <summary>
		/// The open or save file dialog: the file name typed in, then Open or Save.
		/// </summary>
		internal static Action<Form> FileName(string sPath)
		{
			// Used as a step for a file dialog: it types the path into the editable combo box and
			// clicks Open or Save.
			return delegate(Form f)
			{
				// Tap again until the dialog closes, and cancel after ten seconds, so that the test fails
				// instead of hanging.
				Timer aRetry = new Timer();
				int nTries = 0;
				EventHandler aTap = delegate
				{
					// 50 tries at 200 ms give ten seconds; when the dialog is closed or time runs
					// out, the timer is disposed.
					if (!f.Visible || ++nTries > 50)
					{
						aRetry.Dispose();
						if (f.Visible)
							f.DialogResult = DialogResult.Cancel;
						return;
					}
					foreach (Control c in f.Controls)
						if (c is ComboBox && ((ComboBox)c).DropDownStyle == ComboBoxStyle.DropDown)
							c.Text = sPath;
					foreach (Control c in f.Controls)
						if (c is Button && (c.Text.Replace("&", "") == "Open" || c.Text.Replace("&", "") == "Save"))
							((Button)c).PerformClick();
				};
				aRetry.Interval = 200;
				aRetry.Tick += aTap;
				aRetry.Start();
				// The first try runs at once, without waiting for a tick.
				aTap(null, null);
			};
		}

		internal static ComboBox Combo(Form f, int nIndex)
		{
			// ComboBoxes are counted among the dialog's direct children in control order.
			ArrayList v = new ArrayList();
			foreach (Control c in f.Controls)
				if (c is ComboBox)
					v.Add(c);
			return (ComboBox)v[nIndex];
		}

		[Fact]
		public void Job35_StatementImportedThroughTheFileDialog()
		{
			Open("", ViewID.Acct);
			string sFile = Path.Combine(m_sDir, "umsatz.mt940");
			File.WriteAllText(sFile, Mt940);
			// The third combo box picks the format; the import button opens the file dialog, and
			// the last box answers the message shown after the import.
			Steps(delegate(Form f) { Combo(f, 2).Text = "SWIFT MT-940"; Tap(f, "ImportForm_ImportButton"); Tap(f, "Done"); },
				FileName(sFile), Box(DialogResult.OK, null));
			Tap(Main.Menu.MenuItems[2], "Import");

			// Three entries over two days arrive in the account view and in the store, with the
			// closing balance of the file.
			Assert.Equal(3, FinApplication.Views.GetView(ViewID.Acct).ItemCount);
			AcctStmt aStmt = Reopen("").Accts.GetAcctByName("Girokonto").Stmt;
			Assert.Equal(2, aStmt.DayCount);
			Assert.Equal(2537.45m, aStmt.ClosingAmount);
		}

		[Fact]
		public void Job36_StatementExportedThroughTheFileDialog()
		{
			Open("", ViewID.Acct);
			_Statement();
			string sFile = Path.Combine(m_sDir, "export.mt940");
			Steps(delegate(Form f) { Combo(f, 2).Text = "SWIFT MT-940"; Tap(f, "ExportForm_ExportButton"); Tap(f, "Done"); },
				FileName(sFile), Box(DialogResult.OK, null));
			Tap(Main.Menu.MenuItems[2], "Export");

			// The exported text holds the opening and closing balances and a purpose line of the
			// statement.
			string sText = File.ReadAllText(sFile);
			Assert.Contains("EUR1000,00", sText);
			Assert.Contains("?20Miete", sText);
			Assert.Contains("EUR2537,45", sText);
		}

		internal static ArrayList All<T>(Control aParent) where T : Control
		{
			// Every descendant of type T, in depth-first pre-order.
			ArrayList v = new ArrayList();
			foreach (Control c in aParent.Controls)
			{
				if (c is T)
					v.Add(c);
				v.AddRange(All<T>(c));
			}
			return v;
		}

		[Fact]
		public void Job37_OptionsAreStoredAndAShorterStoragePeriodPurgesOldDays()
		{
			Open("", ViewID.Acct);
			_Statement();
			Steps(delegate(Form f)
			{
				Find<NumericUpDown>(f).Value = 30;
				// Which option each of these controls holds is shown by the checks after Reopen.
				Find<ComboBox>(f).SelectedIndex = 1;
				((CheckBox)All<CheckBox>(f)[1]).Checked = false;
				((RadioButton)All<RadioButton>(f)[1]).Checked = true;
				Tap(f, "Done");
			}, Box(DialogResult.OK, null));
			Tap(Main.Menu.MenuItems[2], "Options");

			Model aModel = Reopen("");
			Assert.Equal(30, aModel.Options.StoragePeriod);
			Assert.True(aModel.Options.ReverseOrder);
			Assert.Equal(OnlineSendReceiveFlags.Balances, aModel.Options.SendReceiveFlags);
			// The update frequency is read by SMCheckUpdate, not from the model's options.
			Assert.Equal(SMUpdateFreq.Weekly, new SMCheckUpdate().UpdateFreq);
			// With a 30-day storage period the day 40 days back is purged, leaving the day 11 days
			// back with two entries.
			Assert.Equal(1, aModel.Accts.GetAcctByName("Girokonto").Stmt.DayCount);
			Assert.Equal(2, FinApplication.Views.GetView(ViewID.Acct).ItemCount);
		}

		[Fact]
		public void Job38_TracesAreListedViewedSavedAndDeleted()
		{
			Open("", ViewID.Home);
			string sTraces = Path.Combine(m_sDir, "Traces");
			Directory.CreateDirectory(sTraces);
			File.WriteAllText(Path.Combine(sTraces, "20261201080000.txt"), "HNHBK:1:3+000000000123+300+0+1'");
			File.WriteAllText(Path.Combine(sTraces, "20261202080000.txt"), "HIRMG:2:2+0010::Nachricht entgegengenommen.'");
			string sSaved = Path.Combine(m_sDir, "trace.txt");
			Steps(delegate(Form f)
			{
				// Clicking the check box turns on LeaveTrace.
				Click(Find<CheckBox>(f));
				ListView aList = Find<ListView>(f);
				Assert.Equal(2, aList.Items.Count);
				aList.Items[0].Selected = true;
				// Activating the first row opens the trace in a second dialog, whose step runs
				// before this one continues; the shown text proves that row 0 is the file whose
				// name ends in 1202.
				typeof(ListView).GetMethod("OnItemActivate", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(aList, new object[] { EventArgs.Empty });
				aList.Items[0].Selected = true;
				// Row 0 is deleted after its viewer closes, so only the other file remains.
				Tap(aList.ContextMenu, "Delete");
				f.DialogResult = DialogResult.OK;
			}, delegate(Form f)
			{
				Assert.Equal("HIRMG:2:2+0010::Nachricht entgegengenommen.'", Find<TextBox>(f).Text);
				// Saving asks a question first, answered Yes; the file dialog then writes the
				// trace to sSaved.
				Tap(f, "OnlineTraceForm_SaveMenuItem");
				Tap(f, "Done");
			}, Box(DialogResult.Yes, "OnlineTraceForm_Warning"), FileName(sSaved));
			Tap(Main.Menu.MenuItems[2], "Traces");

			Assert.True(Reopen("").Options.LeaveTrace);
			Assert.Equal("HIRMG:2:2+0010::Nachricht entgegengenommen.'", File.ReadAllText(sSaved));
			Assert.Equal(new string[] { Path.Combine(sTraces, "20261201080000.txt") }, Directory.GetFiles(sTraces));
		}

		/// <summary>
		/// A step that checks a text the dialog shows (label or text box), then closes it.
		/// </summary>
		internal static Action<Form> Shows(string sText)
		{
			// The result is set before the check, so the dialog closes even when the text is
			// missing.
			return delegate(Form f)
			{
				f.DialogResult = DialogResult.OK;
				Assert.Contains(sText, _Texts(f));
			};
		}

		[Fact]
		public void Job39_LicenceFormCountsTheTrialDownAndAcceptsNoKeyWithoutOwnerAndRightKey()
		{
			Open("", ViewID.Home);
			RegistryKey aOwnerKey = Registry.CurrentUser.CreateSubKey(@"ControlPanel\Owner");
			// The owner value is saved here and restored in finally, because the key lies outside
			// the test's own registry key.
			object aOldOwner = aOwnerKey.GetValue("Owner");
			try
			{
				aOwnerKey.DeleteValue("Owner", false);
				// With no owner name, the licence form shows that message.
				Steps(Shows(Txt.Get("LicenseForm_NoOwnerName")));
				Tap(Main.Menu.MenuItems[2], "License");

				// The owner is written as UTF-16 bytes ending in a null character.
				aOwnerKey.SetValue("Owner", System.Text.Encoding.Unicode.GetBytes("Erika Mustermann\0"), RegistryValueKind.Binary);
				FinApplication.SetRegistryValue("Welcome", DateTime.Today.AddDays(-10).ToString("yyyy-MM-dd"));
				// A new License reads the Welcome date set above: ten days back leaves 20 days of
				// trial.
				SetApp("m_aLicense", new License(FinApplication.OEM.OemName, FinApplication.OEM.Brand));
				Steps(delegate(Form f)
				{
					Assert.Contains(String.Format(Txt.Get("LicenseForm_Trial"), 20), _Texts(f));
					Find<GosubTextBox>(f).Text = "ABCD-EFGH-JKLM-NPQR-STUV";
					Shows(Txt.Get("LicenseForm_KeyBad"))(f);
				});
				Tap(Main.Menu.MenuItems[2], "License");
				// A bad key is still stored in the registry, but the licence status does not gain
				// Licensed.
				Assert.Equal("ABCD-EFGH-JKLM-NPQR-STUV", FinApplication.GetRegistryValue("LicenseKey"));
				Assert.Equal(0, (int)(FinApplication.License.GetLicenseStatus() & LicenseStatus.Licensed));

				// At 31 days back the trial is over, so a menu item that needs the licence shows
				// the enforcement box first.
				FinApplication.SetRegistryValue("Welcome", DateTime.Today.AddDays(-31).ToString("yyyy-MM-dd"));
				SetApp("m_aLicense", new License(FinApplication.OEM.OemName, FinApplication.OEM.Brand));
				Steps(Box(DialogResult.OK, "License_Enforce"));
				Tap(Main.Menu.MenuItems[2], "Import");
			}
			finally
			{
				if (aOldOwner != null)
					aOwnerKey.SetValue("Owner", aOldOwner, RegistryValueKind.Binary);
				else
					aOwnerKey.DeleteValue("Owner", false);
				aOwnerKey.Close();
			}
		}

		[Fact]
		public void Job43_AboutHelpAndQuitWhichAsksWhileTheOutboxHoldsActiveOrders()
		{
			Open("", ViewID.Payees);
			Steps(Shows(FinApplication.OEM.AppTrialInfo));
			Tap(Main.Menu.MenuItems[2], "About");
			// The help file beside the program holds a named anchor for the payees view.
			Assert.Contains("name=\"ViewPayees\"", File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
				FinApplication.OEM.AppBaseName + ".htm")));

			FinApplication.Model.Payees.StorePayee("Anna Schmidt", "4443332", "10020030", null, null);
			// An active order in the outbox makes Quit ask before it closes.
			FinApplication.Model.Outbox.PostRemittOrder(Giro, new FinRemitt(new FinAcct("1234567", "280", "12030000"),
				new FinAcct("4443332", "280", "10020030"), "Anna Schmidt", new SwiftAmt(5m, "EUR"), "51"), "SingRemitt", "Anna");
			IntPtr hWnd = Main.Handle;
			Steps(Box(DialogResult.No, "MainForm_QueryOutboxExit"));
			Tap(Main.Menu.MenuItems[2], "Quit");
			// Answering No keeps the main form open; Yes closes and disposes it.
			Assert.False(Main.IsDisposed);
			Steps(Box(DialogResult.Yes, "MainForm_QueryOutboxExit"));
			Tap(Main.Menu.MenuItems[2], "Quit");
			Assert.True(Main.IsDisposed);
			// The payee stored before quitting is still there when the store is read again.
			Assert.NotNull(Reopen("").Payees.FindPayee("Anna Schmidt"));
		}
	}
}
