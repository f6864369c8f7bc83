/*
 * Runs the start, password, account and contact flows through the program's real forms. The
 * constructor removes and recreates the registry key, resets the application singleton's fields by
 * reflection, clears the model and creates a main form, with XDG_CONFIG_HOME pointing at a
 * temporary home. Each test first builds a Driver from Steps with _Drive and then triggers the
 * code that opens modal forms. A 50 ms timer on the UI thread finds the top visible form other
 * than the main form and runs the next step once that step's When accepts the form. AssertDone
 * stops the timer and checks that every step ran without failure. _Field, _Get, _Set and _Call
 * walk up the base classes to reach non-public members.
 */
using System;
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

namespace Galvira.Tests
{
	/// <summary>
	/// The start, security, account and contact jobs (JOBS.md 1-9, 13, 14) through the program's own
	/// forms, as the main form joins them: a new user (the program's registry key removed) with the
	/// application data folder in a temporary directory.
	/// </summary>
	public class StartJobsTests : IDisposable
	{
		/// <summary>
		/// Used together with DeclaredOnly, so each level of the class hierarchy is searched on its
		/// own. Private members of a base class are not returned when searching a derived type.
		/// </summary>
		private const BindingFlags Any = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static;

		private readonly string m_sHome = ModelTests.NewDataPath();
		private readonly string m_sRegKeyName;
		private readonly string m_sDataPath;
		private readonly LanteNoMainForm m_aMainForm;
		/// <summary>
		/// Kept so that Dispose can dispose every timer, even when a test fails before AssertDone
		/// stops it.
		/// </summary>
		private readonly System.Collections.ArrayList m_vaTimers = new System.Collections.ArrayList();

		/// <summary>
		/// Starts as FinApplication._Run does up to the main form (branding, registry key, licence).
		/// </summary>
		public StartJobsTests()
		{
			// Set before anything else; m_sDataPath assumes the program's folder is named
			// AppBaseName under this home.
			Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", m_sHome);
			object aApp = _Get(typeof(FinApplication), "g_aSingleton");
			LanteNoOEM aOEM = new LanteNoOEM();
			m_sRegKeyName = "Software" + @"\" + aOEM.AppPublisher + @"\" + aOEM.AppBaseName;
			m_sDataPath = Path.Combine(m_sHome, aOEM.AppBaseName);
			// false means a missing key is not an error. The key is removed and then recreated
			// empty.
			Registry.CurrentUser.DeleteSubKeyTree(m_sRegKeyName, false);
			GosubRegistryKey.Create(GosubRegistryKey.HKEY_CURRENT_USER, m_sRegKeyName).Close();
			_Set(aApp, "m_aOEM", aOEM);
			_Set(aApp, "m_sRegKeyName", m_sRegKeyName);
			// The singleton is static and outlives each test, so the data path and views are
			// cleared here to keep one test's state from reaching the next.
			_Set(aApp, "m_sDataPath", null);
			_Set(aApp, "m_aViews", null);
			_Set(aApp, "m_aLicense", new License(aOEM.OemName, aOEM.Brand));
			FinApplication.SetModel(null);
			m_aMainForm = new LanteNoMainForm();
			_Set(aApp, "m_aMainForm", m_aMainForm);
		}

		public void Dispose()
		{
			// Timers are disposed first so no tick runs against a disposed form. Then the main
			// form, the registry key, the variable and the home folder go, in that order.
			foreach (Timer aTimer in m_vaTimers)
				aTimer.Dispose();
			m_aMainForm.Dispose();
			Registry.CurrentUser.DeleteSubKeyTree(m_sRegKeyName, false);
			Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
			Directory.Delete(m_sHome, true);
		}

		[Fact]
		public void Job1_FirstStartWizardSetsUpANewStoreWithPassword()
		{
			Assert.True(FinApplication.License.NewWelcome);
			// The Driver must exist before _Welcome, because ShowDialog blocks. A repeated
			// password that does not match brings up a message box, and after OK the wizard
			// returns to SetupPassword.
			Driver aDriver = _Drive(_Wizard("Welcome", null), _Wizard("SetupDataPath", null),
				_Wizard("SetupPassword", "geheim12"), _Wizard("RepeatPassword", "anders12"), _Box(DialogResult.OK),
				_Wizard("SetupPassword", "geheim12"), _Wizard("RepeatPassword", "geheim12"));
			Assert.Equal(DialogResult.OK, _Welcome());
			aDriver.AssertDone();

			Assert.Equal(ModelState.Ready, FinApplication.Model.State);
			Assert.True(FinApplication.Model.HasPassword);
			Assert.True(File.Exists(Path.Combine(m_sDataPath, "FinModel.crypt")));
			Assert.Equal(m_sDataPath, FinApplication.GetRegistryValue("DataPath"));
		}

		[Fact]
		public void Job2_ReopeningAsksThePasswordAndStartsInContacts()
		{
			_Store("geheim12");
			FinApplication.SetModel(null);
			// Show runs the main form's load, which asks for the password: first a wrong one and
			// its message box, then the right one.
			Driver aDriver = _Drive(_Wizard("EnterPassword", "falsch"), _Box(DialogResult.OK),
				_Wizard("EnterPassword", "geheim12"));
			m_aMainForm.Show();
			aDriver.AssertDone();
			Assert.Equal(ModelState.Ready, FinApplication.Model.State);
			// The field is read as an object and cast to ViewID for the comparison.
			Assert.Equal(ViewID.Contacts, (ViewID)_Get(m_aMainForm, "m_nCurrentViewID"));

			// Without a password the store opens with no prompt.
			FinApplication.Model.ChangePassword("");
			// No Driver is running from here on, so the wizard can only return OK if no page waits
			// for input.
			FinApplication.SetModel(null);
			Assert.Equal(DialogResult.OK, _Welcome());
			Assert.Equal(ModelState.Ready, FinApplication.Model.State);
		}

		[Fact]
		public void Job3_TenWrongPasswordsLockAndTheWizardWipesTheStore()
		{
			_Store("geheim12");
			FinApplication.SetModel(null);
			// Twenty-two steps: indices 0 to 19 hold ten pairs of a wrong password and its message
			// box, then the Locked page, then the abort.
			Step[] vSteps = new Step[22];
			for (int i = 0; i < 20; i += 2)
			{
				vSteps[i] = _Wizard("EnterPassword", "falsch");
				vSteps[i + 1] = _Box(DialogResult.OK);
			}
			vSteps[20] = _Wizard("Locked", null);
			// Matches the wizard by page name and presses Abort, which makes _Welcome return
			// Cancel.
			vSteps[21] = _On<WelcomeForm>(delegate(WelcomeForm f) { return _Get(f, "m_nStep").ToString() == "SetupDataPath"; },
				delegate(WelcomeForm f) { _Call(f, "AbortButton_Click", null, EventArgs.Empty); });
			Driver aDriver = _Drive(vSteps);
			Assert.Equal(DialogResult.Cancel, _Welcome());
			aDriver.AssertDone();

			Assert.False(Directory.Exists(m_sDataPath));
			Assert.Null(FinApplication.GetRegistryValue("DataPath"));
			// The store and the DataPath value are gone, but the Welcome value remains.
			Assert.NotNull(FinApplication.GetRegistryValue("Welcome"));
		}

		[Fact]
		public void Job4_PasswordIsAskedAgainAfterTheIdleTimeout()
		{
			Model aModel = _Store("geheim12");
			_Call(m_aMainForm, "OnDeactivate", EventArgs.Empty);
			// OnDeactivate records the time; this then moves it one second past the idle timeout.
			// For example, with a timeout of 300 the time is set 301 seconds back, so OnActivated
			// sees an expired session.
			_Set(m_aMainForm, "m_tDeactivateTime", DateTime.Now.AddSeconds(-aModel.Options.IdleTimeoutSeconds - 1));
			Driver aDriver = _Drive(_Verify("falsch"), _Box(DialogResult.OK), _Verify("geheim12"));
			_Call(m_aMainForm, "OnActivated", EventArgs.Empty);
			aDriver.AssertDone();
			Assert.False(m_aMainForm.IsDisposed);
			Assert.Equal(ModelState.Ready, aModel.State);
		}

		[Fact]
		public void Job5_PasswordIsChangedThenRemoved()
		{
			Model aModel = _Store("geheim12");
			// A pair that does not match brings up a message box; after OK a matching pair is
			// entered.
			Driver aDriver = _Drive(_Password("neu1", "neu2"), _Box(DialogResult.OK), _Password("neu12345", "neu12345"));
			_Call(m_aMainForm, "PasswordMenuItem_Click", null, EventArgs.Empty);
			aDriver.AssertDone();
			Assert.True(aModel.VerifyPassword("neu12345"));

			// An empty password asks first, then erases stored PINs and TAN lists.
			aDriver = _Drive(_Password("", ""), _Box(DialogResult.OK));
			_Call(m_aMainForm, "PasswordMenuItem_Click", null, EventArgs.Empty);
			aDriver.AssertDone();
			Assert.False(aModel.HasPassword);
		}

		[Fact]
		public void Job6_ViewsNavigateAccountIsPickedAndHomeShowsTheTotal()
		{
			Model aModel = _Store("");
			_Acct(aModel, "Giro", "1234567890", 1000.25m);
			Acct aSpar = _Acct(aModel, "Spar", "1234567891", 234.25m);
			// Each view is selected once in turn before Home is checked.
			foreach (ViewBase aView in FinApplication.Views.Views)
			{
				m_aMainForm.SelectView(aView.ViewID);
			}
			m_aMainForm.SelectView(ViewID.Home);
			// 1000.25 + 234.25 = 1234.50, formatted N2 in the current culture, after the label and
			// two tabs.
			Assert.Equal(Txt.Get("ViewHome_TotalAmount") + "\t\t" + 1234.50m.ToString("N2") + " €",
				((Control)_Get(m_aMainForm, "m_aStatusBar")).Text);

			m_aMainForm.SelectView(ViewID.Acct);
			ContextMenu aAcctMenu = (ContextMenu)_Get(m_aMainForm, "m_aAccountMenu");
			// Popup is invoked to fill the menu with one item per account, and the second item is
			// then clicked.
			_Call(m_aMainForm, "AccountMenu_Popup", aAcctMenu, EventArgs.Empty);
			Assert.Equal(2, aAcctMenu.MenuItems.Count);
			_Call(m_aMainForm, "AccountMenu_Click", aAcctMenu.MenuItems[1], EventArgs.Empty);
			Assert.Same(aSpar, m_aMainForm.CurrentAcct);
			Assert.Equal("Spar", ((GosubHeaderItem)_Get(m_aMainForm, "m_aRightHeaderItem")).Text);
		}

		[Fact]
		public void Job7_NewAccountGetsItsIbanFromBankCodeAndAccountNumber()
		{
			Model aModel = _Store("");
			m_aMainForm.SelectView(ViewID.Home);
			ViewBase aHome = FinApplication.Views.GetView(ViewID.Home);

			// Refused until a contact exists.
			Driver aDriver = _Drive(_Box(DialogResult.OK));
			aHome.New();
			aDriver.AssertDone();
			Assert.Equal(0, aModel.Accts.Count);

			_Contact(aModel, "Testbank");
			aDriver = _Drive(_Form<AcctForm>(delegate(AcctForm f)
			{
				_Item(f, "m_aBankCodeFormItem").Text = "12030000";
				_Item(f, "m_aAcctNoFormItem").Text = "1234567890";
				_Item(f, "m_aContactNameFormItem").Text = "Testbank";
			}));
			aHome.New();
			aDriver.AssertDone();

			Acct aAcct = (Acct)aModel.Accts.AcctsList[0];
			// DE, the check digits 45, the bank code 12030000 and the account number 1234567890
			// make this IBAN.
			Assert.Equal("DE45120300001234567890", aAcct.IBAN.IBAN);
			// The name field was left empty, and the name ends up as the account number.
			Assert.Equal("1234567890", aAcct.AcctName);
			Assert.Equal("Testbank", aAcct.ContactName);
			Assert.Same(aAcct, m_aMainForm.CurrentAcct);
			Assert.True(File.Exists(Path.Combine(m_sDataPath, "Accounts/DE45120300001234567890.xml")));
		}

		[Fact]
		public void Job8_AccountIsEditedAndDeleted()
		{
			Model aModel = _Store("");
			_Contact(aModel, "Testbank");
			Acct aAcct = _Acct(aModel, "Giro", "1234567890", 10m);
			string sFile = Path.Combine(m_sDataPath, "Accounts/" + aAcct.IBAN.IBAN + ".xml");
			m_aMainForm.SelectView(ViewID.Home);
			ViewBase aHome = FinApplication.Views.GetView(ViewID.Home);
			// Selects the first row, so Edit and Delete act on that account.
			aHome.SelectedIndex = 0;

			Driver aDriver = _Drive(_Form<AcctForm>(delegate(AcctForm f) { _Item(f, "m_aAcctNameFormItem").Text = "Haushalt"; }));
			_Call(aHome, "EditMenuItem_Click", null, EventArgs.Empty);
			aDriver.AssertDone();
			// The same object is found under its new name, and the file keeps its IBAN-based name.
			Assert.Same(aAcct, aModel.Accts.GetAcctByName("Haushalt"));
			Assert.True(File.Exists(sFile));

			aDriver = _Drive(_Box(DialogResult.OK));
			_Call(aHome, "DeleteMenuItem_Click", null, EventArgs.Empty);
			aDriver.AssertDone();
			Assert.Equal(0, aModel.Accts.Count);
			// Deleting the current account also clears CurrentAcct.
			Assert.Null(m_aMainForm.CurrentAcct);
			Assert.False(File.Exists(sFile));
		}

		[Fact]
		public void Job9_PinTanContactIsCreatedWithoutTheOnlineLookup()
		{
			Model aModel = _Store("geheim12");
			m_aMainForm.SelectView(ViewID.Contacts);
			// The first step only types the bank code and presses nothing. The message box that
			// follows is answered No, the same form then gets its remaining fields and Done, and
			// the last box is cancelled.
			Driver aDriver = _Drive(
				_Form<OnlineContactFinTSForm>(delegate(OnlineContactFinTSForm f) { _Item(f, "m_aBankCodeFormItem").Text = "12030000"; }, false),
				_Box(DialogResult.No),
				_Form<OnlineContactFinTSForm>(delegate(OnlineContactFinTSForm f)
				{
					_Item(f, "m_aUserIDFormItem").Text = "kunde1";
					_Item(f, "m_aPinFormItem").Text = "12345";
					_Item(f, "m_aCommAddressFormItem").Text = "127.0.0.1:3000";
				}),
				_Box(DialogResult.Cancel));
			FinApplication.Views.GetView(ViewID.Contacts).New();
			aDriver.AssertDone();

			OnlineContact aContact = aModel.Contacts[0];
			Assert.Equal("12030000", aContact.BankCode);
			Assert.Equal("127.0.0.1:3000", aContact.Internet);
			Assert.Equal("12345", aContact.Pin);
			string[] vsFiles = Directory.GetFiles(Path.Combine(m_sDataPath, "Contacts"), "*.xml");
			Assert.Contains("127.0.0.1:3000", File.ReadAllText(vsFiles[0]));
		}

		[Fact]
		public void Job13_ContactIsRenamedWithItsAccountsThenDeleted()
		{
			Model aModel = _Store("geheim12");
			_Contact(aModel, "Testbank");
			Acct aAcct = _Acct(aModel, "Giro", "1234567890", 0m);
			m_aMainForm.SelectView(ViewID.Contacts);
			ViewBase aView = FinApplication.Views.GetView(ViewID.Contacts);
			aView.SelectedIndex = 0;

			Driver aDriver = _Drive(_Form<OnlineContactFinTSForm>(delegate(OnlineContactFinTSForm f) { _Item(f, "m_aContactNameFormItem").Text = "Hausbank"; }));
			_Call(aView, "EditMenuItem_Click", null, EventArgs.Empty);
			aDriver.AssertDone();
			Assert.NotNull(aModel.Contacts.FindContact("Hausbank"));
			// Renaming the contact also changes the contact name stored on its account.
			Assert.Equal("Hausbank", aAcct.ContactName);
			string sContactsPath = Path.Combine(m_sDataPath, "Contacts");
			Assert.Contains("Hausbank", File.ReadAllText(Directory.GetFiles(sContactsPath, "*.xml")[0]));

			aDriver = _Drive(_Box(DialogResult.OK));
			_Call(aView, "DeleteMenuItem_Click", null, EventArgs.Empty);
			aDriver.AssertDone();
			Assert.Equal(0, aModel.Contacts.Count);
			Assert.Empty(Directory.GetFiles(sContactsPath, "*.xml"));
		}

		[Fact]
		public void Job14_OldPostbankContactIsMigratedWhenContactsLoad()
		{
			Model aModel = _Store("geheim12");
			string sContactsPath = Path.Combine(m_sDataPath, "Contacts");
			Directory.CreateDirectory(sContactsPath);
			// A contact is saved as a .pb file; when the Contacts view loads, it is converted
			// after one message box into a single .xml contact.
			OnlineContactData aOld = new OnlineContactData(aModel);
			aOld.ContactName = "Postbank";
			aOld.BankCode = "10010010";
			aOld.UserID = "1234567890";
			aOld.Pin = "12345";
			Assert.True(aOld.SaveAs(Path.Combine(sContactsPath, "Postbank.pb")));

			Driver aDriver = _Drive(_Box(DialogResult.OK));
			m_aMainForm.SelectView(ViewID.Contacts);
			aDriver.AssertDone();
			OnlineContact aContact = aModel.Contacts.FindContact("Postbank");
			Assert.Equal("1234567890", aContact.UserID);
			Assert.Equal("12345", aContact.Pin);
			Assert.Equal("https://hbci.postbank.de/banking/hbci.do", aContact.Internet);
			Assert.Empty(Directory.GetFiles(sContactsPath, "*.pb"));
			Assert.Single(Directory.GetFiles(sContactsPath, "*.xml"));
		}

		// The wizard as LanteNoMainForm.OnLoad runs it.
		private static DialogResult _Welcome()
		{
			// using disposes the wizard once ShowDialog returns.
			using (WelcomeForm aWelcomeForm = new WelcomeForm())
			{
				return aWelcomeForm.ShowDialog();
			}
		}

		// The store as the welcome wizard leaves it, in the application data folder; the program
		// starts again (no longer a new user).
		private Model _Store(string sPassword)
		{
			// Puts a fresh licence, built from the current OEM's names, on the singleton.
			_Set(_Get(typeof(FinApplication), "g_aSingleton"), "m_aLicense", new License(FinApplication.OEM.OemName, FinApplication.OEM.Brand));
			Directory.CreateDirectory(m_sDataPath);
			// The data path is set before the model is created in that folder.
			FinApplication.DataPath = m_sDataPath;
			return ModelTests.NewModel(m_sDataPath, sPassword);
		}

		private static Acct _Acct(Model aModel, string sName, string sAcctNo, decimal dBalance)
		{
			Acct aAcct = new Acct(aModel);
			aAcct.AcctName = sName;
			aAcct.CountryCode = "DE";
			aAcct.BankCode = "12030000";
			aAcct.AcctNo = sAcctNo;
			aAcct.Currency = "EUR";
			aAcct.IBAN = new SwiftIBAN("DE", "12030000", sAcctNo);
			aAcct.ContactName = "Testbank";
			aAcct.BalanceDate = new SwiftDate(DateTime.Today);
			aAcct.BalanceAmount = dBalance;
			// A negative result from AddAcct fails the test.
			Assert.True(aModel.Accts.AddAcct(aAcct) >= 0);
			return aAcct;
		}

		private static void _Contact(Model aModel, string sName)
		{
			OnlineContact aContact = aModel.Contacts.NewContact(OnlineContactProtocol.FinTSTAN1);
			aContact.ContactName = sName;
			aContact.BankCode = "12030000";
			aContact.UserID = "kunde1";
			aContact.Internet = "127.0.0.1:3000";
			// StoreContact must report success; tests that check the Contacts folder rely on this
			// write.
			Assert.True(aModel.Contacts.StoreContact(aContact));
		}

		// Steps: each waits for its form to be on top, then acts on it.
		private class Step
		{
			/// <summary>
			/// When tests whether the top form is the one this step waits for; Do then acts on it.
			/// </summary>
			internal Func<Form, bool> When;
			internal Action<Form> Do;
		}

		private static Step _On<T>(Func<T, bool> fWhen, Action<T> aDo) where T : Form
		{
			Step aStep = new Step();
			// The type check guards the cast. Do casts without checking because it runs only after
			// When has accepted the form.
			aStep.When = delegate(Form f) { return f is T && fWhen((T)f); };
			aStep.Do = delegate(Form f) { aDo((T)f); };
			return aStep;
		}

		// A wizard page: type the password (if any) and press Continue.
		private static Step _Wizard(string sStep, string sPassword)
		{
			// m_nStep is compared through ToString, so an enum field matches by its member name.
			return _On<WelcomeForm>(delegate(WelcomeForm f) { return _Get(f, "m_nStep").ToString() == sStep; },
				delegate(WelcomeForm f)
				{
					if (sPassword != null)
						((Control)_Get(f, "m_aPasswordTextBox")).Text = sPassword;
					_Call(f, "ContinueButton_Click", null, EventArgs.Empty);
				});
		}

		private static Step _Verify(string sPassword)
		{
			// Accepts any VerifyPasswordForm that is on top.
			return _On<VerifyPasswordForm>(delegate { return true; }, delegate(VerifyPasswordForm f)
			{
				((Control)_Get(f, "m_aPasswordTextBox")).Text = sPassword;
				_Call(f, "ContinueButton_Click", null, EventArgs.Empty);
			});
		}

		private static Step _Password(string sPassword1, string sPassword2)
		{
			return _On<PasswordForm>(delegate { return true; }, delegate(PasswordForm f)
			{
				((Control)_Get(f, "m_aPassword1TextBox")).Text = sPassword1;
				((Control)_Get(f, "m_aPassword2TextBox")).Text = sPassword2;
				_Call(f, "DoneMenuItem_Click", null, EventArgs.Empty);
			});
		}

		// A data-entry form: set its values, then press Done (unless fDone is false).
		private static Step _Form<T>(Action<T> aFill, bool fDone = true) where T : BaseForm
		{
			return _On<T>(delegate { return true; }, delegate(T f)
			{
				aFill(f);
				if (fDone)
					_Call(f, "DoneMenuItem_Click", null, EventArgs.Empty);
			});
		}

		private static Step _Box(DialogResult nAnswer)
		{
			Step aStep = new Step();
			// Message boxes are recognised by their type name only.
			aStep.When = delegate(Form f) { return f.GetType().Name == "MessageBoxForm"; };
			// Setting DialogResult closes the modal box with that answer.
			aStep.Do = delegate(Form f) { f.DialogResult = nAnswer; };
			return aStep;
		}

		/// <summary>
		/// Takes the steps in turn on the UI thread while the program's modal forms and message boxes
		/// run their own loops; gives up (cancelling the forms on top) after 20 seconds without a step.
		/// </summary>
		private class Driver
		{
			/// <summary>
			/// Taken counts the steps already dispatched; Failure stays null unless the Driver
			/// gives up.
			/// </summary>
			internal int Taken;
			internal Step[] Steps;
			internal string Failure;
			internal Timer Timer;

			internal void AssertDone()
			{
				// Stops the timer before checking, so no later tick changes Taken or Failure.
				Timer.Stop();
				Assert.Null(Failure);
				Assert.Equal(Steps.Length, Taken);
			}
		}

		private Driver _Drive(params Step[] vSteps)
		{
			Driver aDriver = new Driver();
			aDriver.Steps = vSteps;
			// tLast is reset at each step, so the 20 seconds count from the last step taken.
			DateTime tLast = DateTime.Now;
			// True while a BeginInvoke is queued but has not run yet; it keeps a second one from
			// being queued.
			bool fBusy = false;
			// Forms whose Do is still on the stack. Do may open a nested modal loop in which the
			// timer keeps ticking, and this keeps the same form from being acted on again.
			System.Collections.ArrayList vaActing = new System.Collections.ArrayList();
			Timer aTimer = new Timer();
			aDriver.Timer = aTimer;
			m_vaTimers.Add(aTimer);
			aTimer.Interval = 50;
			aTimer.Tick += delegate
			{
				Form aTop = null;
				// The last visible form in OpenForms other than the main form is taken as the top
				// one.
				foreach (Form aForm in Application.OpenForms)
				{
					if (aForm.Visible && aForm != m_aMainForm)
						aTop = aForm;
				}
				if (aTop == null || fBusy)
					return;
				if (aDriver.Failure != null)
				{
					// After a failure, one top form per tick is cancelled, so the modal loops
					// unwind, the test's call returns, and AssertDone can report the failure.
					fBusy = true;
					aTop.BeginInvoke((MethodInvoker)delegate
					{
						fBusy = false;
						if (aTop is BaseForm)
							_Call(aTop, "CancelMenuItem_Click", null, EventArgs.Empty);
						else
							aTop.DialogResult = DialogResult.Cancel;
					});
					return;
				}
				if (vaActing.Contains(aTop))
					return;
				// With no step left, or when the next step does not accept the top form, nothing
				// happens until 20 seconds pass without progress.
				if (aDriver.Taken == vSteps.Length || !vSteps[aDriver.Taken].When(aTop))
				{
					if ((DateTime.Now - tLast).TotalSeconds > 20)
						aDriver.Failure = "step " + aDriver.Taken + " not reached; on top: " + aTop.GetType().Name + " " + (aTop is WelcomeForm ? _Get(aTop, "m_nStep") : aTop is BaseForm ? aTop.Text : _Get(aTop, "msgbox_text"));
					return;
				}
				// Taken is incremented when the step is queued, before its Do runs.
				Step aStep = vSteps[aDriver.Taken++];
				tLast = DateTime.Now;
				fBusy = true;
				// Do is posted to the form's message queue instead of being run inside the tick
				// handler.
				aTop.BeginInvoke((MethodInvoker)delegate
				{
					fBusy = false;
					vaActing.Add(aTop);
					try
					{
						aStep.Do(aTop);
					}
					finally
					{
						vaActing.Remove(aTop);
					}
				});
			};
			aTimer.Start();
			return aDriver;
		}

		private static GosubFormItem _Item(object aForm, string sName)
		{
			return (GosubFormItem)_Get(aForm, sName);
		}

		private static FieldInfo _Field(Type aType, string sName)
		{
			// DeclaredOnly at each level finds private fields of base classes. If no level has the
			// field, MissingFieldException is thrown.
			for (; aType != null; aType = aType.BaseType)
			{
				FieldInfo aField = aType.GetField(sName, Any | BindingFlags.DeclaredOnly);
				if (aField != null)
					return aField;
			}
			throw new MissingFieldException(sName);
		}

		private static object _Get(object aObject, string sName)
		{
			// A Type argument means a static field of that type, read with a null target.
			Type aType = aObject as Type;
			return _Field(aType ?? aObject.GetType(), sName).GetValue(aType == null ? aObject : null);
		}

		private static void _Set(object aObject, string sName, object aValue)
		{
			_Field(aObject.GetType(), sName).SetValue(aObject, aValue);
		}

		private static void _Call(object aObject, string sName, params object[] vArgs)
		{
			for (Type aType = aObject.GetType(); aType != null; aType = aType.BaseType)
			{
				// The method is matched by the runtime types of the arguments, with null taken as
				// object. For example, (null, EventArgs.Empty) looks for a method taking (object,
				// EventArgs).
				MethodInfo aMethod = aType.GetMethod(sName, Any | BindingFlags.DeclaredOnly, null,
					Array.ConvertAll(vArgs, delegate(object a) { return a == null ? typeof(object) : a.GetType(); }), null);
				if (aMethod != null)
				{
					aMethod.Invoke(aObject, vArgs);
					return;
				}
			}
			// Thrown only after every base class has been searched without a match.
			throw new MissingMethodException(sName);
		}
	}
}
