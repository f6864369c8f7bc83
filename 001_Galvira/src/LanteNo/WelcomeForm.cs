/*
 * Runs the startup dialog that chooses a storage folder and then creates or checks its password,
 * as a step machine over WelcomeStep. ShowDialog first advances from None with _NextStep; if that
 * already gives Done or Abort, no window appears, otherwise _SetupStep draws the current step and
 * the modal form runs. Each Continue press calls _AcceptStep to copy the combo box choice or typed
 * text into fields, then _NextStep to pick the following step, then _SetupStep to redraw, until
 * Done or Abort closes the form. _FillDataPaths and _AddAppDataFolder build the candidate storage
 * lists, and _NextStepFromModelState opens a Model on the chosen path and maps its state to a
 * step. The step, the path lists, the selected path, the model and the password strings are fields
 * shared by these methods, and ShowDialog resets some of them.
 */
using System;
using System.Collections;
using System.IO;
using System.Drawing;
using System.Resources;
using System.Windows.Forms;

using Microsoft.WindowsCE.Forms;

using Galvira.Gosub;
using Galvira.FinLicense;
using Galvira.FinModel;
using Galvira.LanteNo;
using Galvira.FinTS;
using Galvira.FinTS.Banks;

namespace Galvira.LanteNo
{
	/////////////////////////////////////////////////////////////////////////////
	// class WelcomeForm

	class WelcomeForm: OemForm
	{
		//////////
		// controls

		Label m_aAboveLabel;
		GosubTextBox m_aPasswordTextBox;
		ComboBox m_aStorageComboBox;
		Label m_aBelowLabel;
		Button m_aCancelButton;
		Button m_aContinueButton;
		MainMenu m_aDummyMainMenu;

		//////////

		WelcomeStep m_nStep;
		/// <summary>
		/// Both lists are rebuilt by _FillDataPaths: the first holds every candidate, including
		/// folders not yet on disk, and the second only folders found on disk; combo box indices
		/// map straight onto whichever list was shown.
		/// </summary>
		ArrayList m_vAllDataPaths;
		ArrayList m_vExistingDataPaths;
		/// <summary>
		/// Set either by _NextStep when exactly one existing folder is found or by _AcceptStep from
		/// the combo box; cleared in the Locked step.
		/// </summary>
		WelcomeDataPath m_aSelectedDataPath;
		Model m_aModel;
		/// <summary>
		/// Text captured by _AcceptStep in SetupPassword or EnterPassword; _NextStep compares it
		/// with m_sRepeatPassword from the RepeatPassword step.
		/// </summary>
		string m_sPassword;
		string m_sRepeatPassword;

		//////////
		// public constructor

		internal WelcomeForm()
			: base(false)
		{
			// Every control is created here, and both input controls start hidden; _SetupStep
			// shows only the input that the current step needs.
			_InitComponents();
		}

		//////////
		// public ShowDialog

		internal new DialogResult ShowDialog()
		{
			// do all Storage & Password initialisation, or quit

			m_nStep = WelcomeStep.None;
			m_vAllDataPaths = null;
			m_vExistingDataPaths = null;
			m_aModel = null;
			m_sPassword = null;

			try
			{
				Cursor.Current = Cursors.WaitCursor;
				// A first advance may finish without any UI: for a returning user with one
				// writable existing folder whose model is Ready, None falls into the Welcome case
				// and returns Done.
				m_nStep = _NextStep(m_nStep);
				if (m_nStep == WelcomeStep.Done)
					return DialogResult.OK;
				if (m_nStep == WelcomeStep.Abort)
					return DialogResult.Cancel;
			}
			finally
			{
				// The finally block restores the cursor even if path scanning or model creation
				// throws.
				Cursor.Current = Cursors.Default;
			}

			// show setup UI steps as required

			_SetupStep();
			// The return value is ignored and the result comes from m_nStep, so any close that
			// does not reach Done yields Cancel.
			base.ShowDialog();
			if (m_nStep == WelcomeStep.Done)
				return DialogResult.OK;
			return DialogResult.Cancel;
		}

		//////////
		// private event code

		private void AbortButton_Click(object sender, EventArgs e)
		{
			// Setting DialogResult closes the modal form; ShowDialog then sees a step other than
			// Done and returns Cancel.
			DialogResult = DialogResult.Cancel;
		}

		/// <summary>
		/// _AcceptStep must run before _NextStep, because _NextStep reads only the fields that
		/// _AcceptStep copies from the controls.
		/// </summary>
		private void ContinueButton_Click(object sender, EventArgs e)
		{
			try
			{
				Cursor.Current = Cursors.WaitCursor;
				_AcceptStep();
				m_nStep = _NextStep(m_nStep);
				// Done and Abort close the form, and any other step keeps it open and redraws it.
				if (m_nStep == WelcomeStep.Done)
					DialogResult = DialogResult.OK;
				else if (m_nStep == WelcomeStep.Abort)
					DialogResult = DialogResult.Cancel;
				else
					_SetupStep();
			}
			finally
			{
				Cursor.Current = Cursors.Default;
			}
		}

		/// <summary>
		/// Enter acts as Continue and Escape as Cancel; Handled is set so the key gets no further
		/// default processing.
		/// </summary>
		private void PasswordTextBox_KeyDown(object sender, KeyEventArgs e)
		{
			switch (e.KeyCode)
			{
			case Keys.Enter:
				ContinueButton_Click(sender, EventArgs.Empty);
				e.Handled = true;
				return;

			case Keys.Escape:
				AbortButton_Click(sender, EventArgs.Empty);
				e.Handled = true;
				return;
			}
		}

		/// <summary>
		/// Continue is enabled per step by password length. If PasswordMinLength were 6,
		/// SetupPassword would accept 0 or 6+ characters and disable 1 to 5, RepeatPassword would
		/// need 6+, and EnterPassword would need at least 1.
		/// </summary>
		private void PasswordTextBox_TextChanged(object sender, EventArgs e)
		{
			int nPassLen = m_aPasswordTextBox.Text.Length;
			bool fAllowContinue = true;

			// Steps not listed leave Continue enabled.
			switch (m_nStep)
			{
			case WelcomeStep.EnterPassword:
				// allow any non-empty password
				fAllowContinue = (nPassLen > 0);
				break;

			case WelcomeStep.SetupPassword:
				// allow empty or a minimum length password
				fAllowContinue = (nPassLen == 0) || (nPassLen >= FinApplication.OEM.PasswordMinLength);
				break;

			case WelcomeStep.RepeatPassword:
				// allow a minimum length password
				fAllowContinue = (nPassLen >= FinApplication.OEM.PasswordMinLength);
				break;
			}

			m_aContinueButton.Enabled = fAllowContinue;
		}

		//////////
		// protected form event handling methods

		protected override void OnActivated(EventArgs e)
		{
			FinApplication.Controller.KeepAlive();
			base.OnActivated(e);
		}

		protected override void OnGotFocus(EventArgs e)
		{
			// Focus goes to whichever input is visible, and the password box wins if both are.
			if (m_aPasswordTextBox.Visible)
				m_aPasswordTextBox.Focus();
			else if (m_aStorageComboBox.Visible)
				m_aStorageComboBox.Focus();
			base.OnGotFocus(e);
		}

		//////////
		// private Windows Forms designer-generated code

		private void _InitComponents()
		{
			// font
			Font aNormal = new Font("Tahoma", 8, FontStyle.Regular);
			Font aBold = new Font("Tahoma", 8, FontStyle.Bold);

			// create controls
			m_aAboveLabel = new Label();
			m_aPasswordTextBox = new GosubTextBox();
			m_aStorageComboBox = new ComboBox();
			m_aBelowLabel = new Label();

			m_aCancelButton = new Button();
			m_aContinueButton = new Button();

			m_aDummyMainMenu = new MainMenu();

			// initialize main form
			this.ControlBox = false;
			this.Font = aNormal;
			this.Text = FinApplication.Caption;
			// An empty MainMenu is attached as the form's menu; no items are ever added to it.
			this.Menu = m_aDummyMainMenu;

			// initialize label 1
			m_aAboveLabel.Font = aNormal;

			// initialize edit box 1
			m_aPasswordTextBox.Font = aNormal;
			// Typed characters are shown masked.
			m_aPasswordTextBox.PasswordChar = '*';
			m_aPasswordTextBox.Visible = false;

			// initialize combobox 1
			m_aStorageComboBox.Font = aNormal;
			m_aStorageComboBox.Visible = false;

			// initialize label 2
			m_aBelowLabel.Font = aNormal;

			// initialize buttons
			m_aCancelButton.Text = Txt.Get("Cancel");
			m_aCancelButton.Font = aBold;

			m_aContinueButton.Text = Txt.Get("Continue");
			m_aContinueButton.Font = aBold;

			// parent controls
			m_aAboveLabel.Parent = this;
			m_aPasswordTextBox.Parent = this;
			m_aStorageComboBox.Parent = this;
			m_aBelowLabel.Parent = this;

			m_aCancelButton.Parent = this;
			m_aContinueButton.Parent = this;

			// define event handlers
			m_aPasswordTextBox.TextChanged += new EventHandler(PasswordTextBox_TextChanged);
			m_aPasswordTextBox.KeyDown += new KeyEventHandler(PasswordTextBox_KeyDown);

			m_aCancelButton.Click += new EventHandler(AbortButton_Click);
			m_aContinueButton.Click += new EventHandler(ContinueButton_Click);
		}

		//////////
		// private display member functions

		private void _SetupStep()
		{
			GosubSIP.Hide();

			// default action & buttons

			m_aPasswordTextBox.Visible = false;
			// Each step starts from the same base, with both inputs hidden and Continue enabled;
			// the case below then shows at most one input.
			m_aStorageComboBox.Visible = false;
			m_aContinueButton.Enabled = true;

			// display text

			switch (m_nStep)
			{
				case WelcomeStep.Welcome:
					SubTitle = Txt.Get("WelcomeForm_WelcomeSubTitle");
					m_aAboveLabel.Text = string.Format(Txt.Get("WelcomeForm_WelcomeAbove"), FinApplication.OEM.AppFullName);
					m_aBelowLabel.Text = Txt.Get("WelcomeForm_WelcomeBelow");
					break;

				case WelcomeStep.SetupDataPath:
					SubTitle = Txt.Get("WelcomeForm_DataPathSubTitle");
					m_aAboveLabel.Text = Txt.Get("WelcomeForm_SetupDataPathAbove");
					m_aBelowLabel.Text = null;
					// With a null default, nothing matches, so the first candidate is preselected.
					_ShowStorageComboBox(m_vAllDataPaths, null);
					break;

				case WelcomeStep.MissingDataPath:
					SubTitle = Txt.Get("WelcomeForm_DataPathSubTitle");
					m_aAboveLabel.Text = Txt.Get("WelcomeForm_MissingDataPathAbove");
					m_aBelowLabel.Text = Txt.Get("WelcomeForm_MissingDataPathBelow");
					_ShowStorageComboBox(m_vAllDataPaths, null);
					break;

				case WelcomeStep.MultipleDataPaths:
					SubTitle = Txt.Get("WelcomeForm_DataPathSubTitle");
					m_aAboveLabel.Text = Txt.Get("WelcomeForm_MultipleDataPathsAbove");
					m_aBelowLabel.Text = Txt.Get("WelcomeForm_MultipleDataPathsBelow");
					// Only folders already on disk are offered, and the one matching the stored
					// DataPath is preselected.
					_ShowStorageComboBox(m_vExistingDataPaths, Model.Trim(FinApplication.DataPath));
					break;

				case WelcomeStep.ReadOnlyDataPath:
					SubTitle = Txt.Get("WelcomeForm_DataPathSubTitle");
					m_aAboveLabel.Text = Txt.Get("WelcomeForm_ReadOnlyAbove");
					m_aBelowLabel.Text = Txt.Get("WelcomeForm_ReadOnlyBelow");
					// The full list is offered again so another folder can be picked after a
					// read-only one.
					_ShowStorageComboBox(m_vAllDataPaths, null);
					break;

				case WelcomeStep.SetupPassword:
					SubTitle = Txt.Get("WelcomeForm_PasswordSubTitle");
					m_aAboveLabel.Text = Txt.Get("WelcomeForm_SetupPwdAbove");
					m_aBelowLabel.Text = Txt.Get("WelcomeForm_SetupPwdBelow");
					// Passing true applies the OEM maximum length for a new password;
					// EnterPassword passes false and allows up to 256 characters.
					_ShowPasswordTextBox(true);
					break;

				case WelcomeStep.RepeatPassword:
					SubTitle = Txt.Get("WelcomeForm_PasswordSubTitle");
					m_aAboveLabel.Text = Txt.Get("WelcomeForm_RepeatPwdAbove");
					m_aBelowLabel.Text = null;
					_ShowPasswordTextBox(true);
					break;

				case WelcomeStep.EnterPassword:
					SubTitle = Txt.Get("WelcomeForm_PasswordSubTitle");
					m_aAboveLabel.Text = Txt.Get("WelcomeForm_EnterPwdAbove");
					_ShowPasswordTextBox(false);
					// At fewer than 9 attempts the count is shown in the lower text; at 9 or more
					// that text is left empty.
					if (m_aModel.Attempts < 9)
						m_aBelowLabel.Text = string.Format(Txt.Get("WelcomeForm_EnterPwdBelow"), m_aModel.Attempts);
					else
						m_aBelowLabel.Text = "";
					break;

				// No input is shown here; Continue then runs the Locked case in _NextStep.
				case WelcomeStep.Locked:
					SubTitle = Txt.Get("WelcomeForm_PasswordSubTitle");
					m_aAboveLabel.Text = Txt.Get("WelcomeForm_LockedAbove");
					m_aBelowLabel.Text = Txt.Get("WelcomeForm_LockedBelow");
					break;
			}
		}

		//////////
		// private operation member functions

		private WelcomeStep _NextStep(WelcomeStep nLastStep)
		{
			// Maps the last step to the next one using fields set by _AcceptStep. Along the way it
			// fills the path lists, creates the model, sets or checks the password and deletes
			// registry values, so each call has side effects.
			WelcomeStep nStep = nLastStep;
			switch (nStep)
			{
				// New customers stop on the Welcome screen; everyone else jumps straight into the
				// Welcome case and never sees it.
				case WelcomeStep.None:
					// the Welcome form is shown for new customers only
					if (FinApplication.License.NewWelcome)
						nStep = WelcomeStep.Welcome;
					else
						goto case WelcomeStep.Welcome;
					break;

				case WelcomeStep.Welcome:
					// fill Storages list & get Data Path and old Crypt Path from Registry
					_FillDataPaths();
					// When a data path or an old CryptPath was recorded, the count of existing
					// folders picks the branch: 0 gives MissingDataPath, 1 selects that folder and
					// checks it, 2 or more gives MultipleDataPaths. With neither recorded,
					// SetupDataPath lists all candidates.
					int nExistingDataPaths = m_vExistingDataPaths.Count;
					string sDataPath = Model.Trim(FinApplication.DataPath);
					string sCryptPath = Model.Trim(FinApplication.GetRegistryValue("CryptPath"));
					// The CryptPath value is deleted as soon as it is read, but it still counts as
					// existing data for this pass.
					if (sCryptPath != null)
					{
						// very old setting (3.3) - delete
						FinApplication.DeleteRegistryValue("CryptPath");
					}

					// existing data or old (3.3) data
					if (sDataPath != null || sCryptPath != null)
					{
						// always show missing Storages tip
						if (nExistingDataPaths == 0)
							nStep = WelcomeStep.MissingDataPath;
						else
						{
							// exactly one existing path?
							if (nExistingDataPaths == 1)
							{
								// can we write to it?
								m_aSelectedDataPath = (WelcomeDataPath)m_vExistingDataPaths[0];
								// A single existing folder is taken without asking; if it is
								// read-only, the user must pick another.
								if (!m_aSelectedDataPath.IsWritable)
									nStep = WelcomeStep.ReadOnlyDataPath;
								else
									// yes - determine next step from Model state
									nStep = _NextStepFromModelState();
							}

							// multiple existing paths
							else
							{
								// ask the user to choose
								nStep = WelcomeStep.MultipleDataPaths;
							}
						}
					}
					else
					{
						// show all storages tip
						nStep = WelcomeStep.SetupDataPath;
					}
					break;

				// m_aSelectedDataPath was set from the combo box just before; ReadOnlyDataPath
				// repeats until a writable folder is chosen.
				case WelcomeStep.SetupDataPath:
				case WelcomeStep.MissingDataPath:
				case WelcomeStep.MultipleDataPaths:
				case WelcomeStep.ReadOnlyDataPath:
					// can we write to it?
					if (!m_aSelectedDataPath.IsWritable)
						nStep = WelcomeStep.ReadOnlyDataPath;
					else
					{
						// yes - determine next step from Model state
						nStep = _NextStepFromModelState();
					}
					break;

				case WelcomeStep.SetupPassword:
					// An empty new password is accepted at once with no repeat step.
					if (m_sPassword == "")
					{
						m_aModel.InitPassword("");
						nStep = WelcomeStep.Done;
					}
					else
						nStep = WelcomeStep.RepeatPassword;
					break;

				case WelcomeStep.RepeatPassword:
					// On a mismatch both entries are cleared, and the user starts again at
					// SetupPassword.
					if (m_sPassword != m_sRepeatPassword)
					{
						m_sPassword = null;
						m_sRepeatPassword = null;
						FinApplication.ShowError("WelcomeForm_PwdMismatch");
						nStep = WelcomeStep.SetupPassword;
					}
					else
					{
						m_aModel.InitPassword(m_sPassword);
						nStep = WelcomeStep.Done;
					}
					break;

				case WelcomeStep.EnterPassword:
					bool fPasswordOkay;
					// An empty entry counts as wrong without asking the model.
					if (m_sPassword == "")
					{
						fPasswordOkay = false;
					}
					else if (m_aModel.State == ModelState.Migrate)
					{
						// In the Migrate state the password goes through MigratePassword, and
						// after success the old registry values are removed.
						fPasswordOkay = FinApplication.Model.MigratePassword(m_sPassword);
						if (fPasswordOkay)
						{
							// clear old registry settings - no longer needed
							FinApplication.DeleteRegistryValue("Crypt");
							FinApplication.DeleteRegistryValue("PassHash");
							FinApplication.DeleteRegistryValue("Attempts");
						}
					}
					else
					{
						fPasswordOkay = FinApplication.Model.VerifyPassword(m_sPassword);
					}

					// After a wrong password, the model's state decides whether the user gets
					// another try, with the attempt count redrawn, or the Locked step.
					if (!fPasswordOkay)
					{
						FinApplication.ShowError("WelcomeForm_PwdWrong");
						if (m_aModel.State == ModelState.Locked)
							nStep = WelcomeStep.Locked;
						else
							nStep = WelcomeStep.EnterPassword;
					}
					else
					{
						nStep = WelcomeStep.Done;
					}
					break;

				// Drops the selection and the model and calls SelfDestruct, then offers a new
				// storage through SetupDataPath.
				case WelcomeStep.Locked:
					// self destruct
					m_aSelectedDataPath = null;
					m_aModel = null;
					FinApplication.SelfDestruct();

					// offer to create a new Storage
					nStep = WelcomeStep.SetupDataPath;
					break;

				// Done, Abort and any step not listed above all map to Abort.
				default:
					// from Cancel or UI step 'Done'
					nStep = WelcomeStep.Abort;
					break;
			}

			return nStep;
		}

		private void _AcceptStep()
		{
			// The text is read once; only the password steps use it.
			string sStoragePassword = m_aPasswordTextBox.Text;
			switch (m_nStep)
			{
				case WelcomeStep.SetupDataPath:
				case WelcomeStep.MissingDataPath:
				case WelcomeStep.ReadOnlyDataPath:
					// These three steps filled the combo box from m_vAllDataPaths in list order,
					// so the selected index indexes that list.
					m_aSelectedDataPath = (WelcomeDataPath)m_vAllDataPaths[m_aStorageComboBox.SelectedIndex];
					break;

				case WelcomeStep.MultipleDataPaths:
					// This step showed m_vExistingDataPaths, so the index must be applied to that
					// list instead.
					m_aSelectedDataPath = (WelcomeDataPath)m_vExistingDataPaths[m_aStorageComboBox.SelectedIndex];
					break;

				case WelcomeStep.SetupPassword:
				case WelcomeStep.EnterPassword:
					m_sPassword = sStoragePassword;
					break;

				case WelcomeStep.RepeatPassword:
					m_sRepeatPassword = sStoragePassword;
					break;
			}
		}

		/// <summary>
		/// Items.Add returns each item's index, and an exact Path match with the default records
		/// it; a null default or no match leaves the first item selected.
		/// </summary>
		private void _ShowStorageComboBox(ArrayList vDataPaths, string sDefaultDataPath)
		{
			// build combobox items, save default data path selection (may be null)
			m_aStorageComboBox.Items.Clear();
			int nDefaultSelection = 0;
			int nIndex;
			foreach (WelcomeDataPath aWelcomeDataPath in vDataPaths)
			{
				nIndex = m_aStorageComboBox.Items.Add(aWelcomeDataPath.Name);
				if (aWelcomeDataPath.Path == sDefaultDataPath)
					nDefaultSelection = nIndex;
			}

			// select default combobox item (first item if there is no default)
			m_aStorageComboBox.SelectedIndex = nDefaultSelection;
			m_aStorageComboBox.Visible = true;
			m_aStorageComboBox.Focus();
		}

		/// <summary>
		/// The OEM maximum is used only for setup, and only when it exceeds the minimum. With min 4
		/// and max 4, for example, the limit falls back to 256.
		/// </summary>
		private void _ShowPasswordTextBox(bool fSetup)
		{
			// Password Policy
			if (fSetup && FinApplication.OEM.PasswordMaxLength > FinApplication.OEM.PasswordMinLength)
				m_aPasswordTextBox.MaxLength = FinApplication.OEM.PasswordMaxLength;
			else
				// allow 256 characters
				m_aPasswordTextBox.MaxLength = 256;

			// password text box
			m_aPasswordTextBox.Text = null;
			// The box is cleared before it is shown, so each password step starts empty.
			m_aPasswordTextBox.Visible = true;
			m_aPasswordTextBox.Focus();
		}

		/// <summary>
		/// Fills both lists in order: the application data folder in main memory, always; My
		/// Documents only if it already holds matching folders; then each root entry that has both
		/// the Directory and the Temporary attribute.
		/// </summary>
		private void _FillDataPaths()
		{
			// all Data Paths
			m_vAllDataPaths = new ArrayList();
			m_vExistingDataPaths = new ArrayList();

			// get application data folder name
			string sAppDataFolderPath = GosubShell.GetSpecialFolderPath(GosubShellFolder.ApplicationData);
			string sAppDataFolderName = null;
			// If the shell returns no application data folder, a localized folder name under the
			// root is used instead.
			if (sAppDataFolderPath == null || sAppDataFolderPath == "")
			{
				sAppDataFolderName = Txt.Get("WelcomeForm_AppData");
				sAppDataFolderPath = "\\" + sAppDataFolderName;
			}
			else
			{
				// Only the folder name is kept, so it can be reused under each storage root below.
				sAppDataFolderName = Path.GetFileName(sAppDataFolderPath);
			}

			// main memory option (fixed name "Main Memory")
			_AddAppDataFolder(sAppDataFolderPath, Txt.Get("WelcomeForm_MainMemory"), true);

			// look for "My Documents" folder
			string sMyDocumentsPath = GosubShell.GetSpecialFolderPath(GosubShellFolder.Personal);
			// fAddAlways is false here, so My Documents appears only when matching folders already
			// exist there.
			if (sMyDocumentsPath != null && sMyDocumentsPath != "")
			{
				_AddAppDataFolder(sMyDocumentsPath, Path.GetFileName(sMyDocumentsPath), false);
			}

			// add storages - use root folder of other storages 
			try
			{
				// get root entries that are temporary directories (storage cards and mounted devices)
				FileAttributes aSpecialFolder = FileAttributes.Directory | FileAttributes.Temporary;
				DirectoryInfo aRootDirectory = new DirectoryInfo("\\");
				FileSystemInfo[] vRootEntries = aRootDirectory.GetFileSystemInfos();
				foreach (FileSystemInfo aFileSystemInfo in vRootEntries)
				{
					// special directory?
					if ((aFileSystemInfo.Attributes & aSpecialFolder) == aSpecialFolder)
					{
						try
						{
							// The storage path is the root entry plus the application data folder
							// name; for example, "\Card" and "AppData" give "\Card\AppData".
							string sPath = Path.Combine(aFileSystemInfo.FullName, sAppDataFolderName);
							string sName = aFileSystemInfo.Name;
							_AddAppDataFolder(sPath, sName, true);
						}
						catch (Exception eInner)
						{
							// trace exception
							FinApplication.TraceException(eInner, "_FillDataPaths: Add Storage Path");

							// trace directory info
							FinApplication.TraceMessage("sAppDataFolderName = " + sAppDataFolderName);
							// A failure on one root entry is traced and skipped, while the outer
							// catch ends the scan but keeps the entries already added.
							FinApplication.TraceMessage("fsi.FullName = " + aFileSystemInfo.FullName);
							FinApplication.TraceMessage("fsi.Name = " + aFileSystemInfo.Name);
							FinApplication.TraceMessage("fsi.Attributes = " + aFileSystemInfo.Attributes);
						}
					}
				}
			}
			catch (Exception ex)
			{
				FinApplication.TraceException(ex, "_FillDataPaths: Add all Storages");
			}
		}

		/// <summary>
		/// Lists subfolders whose names start with AppBaseName. With AppBaseName "App" and folders
		/// "App" and "App2" in storage "Card", the names are "Card" and "Card: 2".
		/// </summary>
		private void _AddAppDataFolder(string sAppDataFolderPath, string sStorageName, bool fAddAlways)
		{
			string sAppBaseName = FinApplication.OEM.AppBaseName;
			int nAppBaseNameLen = sAppBaseName.Length;

			// Find all AppBaseName* folders
			DirectoryInfo aAppDataFolder = new DirectoryInfo(sAppDataFolderPath);
			DirectoryInfo[] vDataPathFolders = null;
			try
			{
				// Any exception, such as a missing folder, is swallowed and leaves null, which is
				// handled like no match.
				vDataPathFolders = aAppDataFolder.GetDirectories(sAppBaseName + "*");
			}
			catch
			{
				// DirectoryNotFoundException
			}

			if (vDataPathFolders == null || vDataPathFolders.Length == 0)
			{
				// create a new data path (or fAddAlways)?
				if (fAddAlways)
				{
					WelcomeDataPath aWelcomeDataPath = new WelcomeDataPath();
					aWelcomeDataPath.Name = sStorageName;
					// A candidate for a folder not yet on disk goes only into the all-paths list,
					// never into the existing list.
					aWelcomeDataPath.Path = Path.Combine(sAppDataFolderPath, sAppBaseName);
					m_vAllDataPaths.Add(aWelcomeDataPath);
				}
			}
			else
			{
				foreach (DirectoryInfo aDataPathFolder in vDataPathFolders)
				{
					string sPartName = aDataPathFolder.Name;
					WelcomeDataPath aWelcomeDataPath = new WelcomeDataPath();

					// The bare base name keeps the plain storage name; other matches get the text
					// after the base name as a suffix.
					if (sPartName == sAppBaseName)
					{
						// set Name and Path
						aWelcomeDataPath.Name = sStorageName;
						aWelcomeDataPath.Path = aDataPathFolder.FullName;
					}
					else
					{
						// set Name and Path
						aWelcomeDataPath.Name = sStorageName + ": " + sPartName.Substring(nAppBaseNameLen);
						aWelcomeDataPath.Path = aDataPathFolder.FullName;
					}
					m_vAllDataPaths.Add(aWelcomeDataPath);
					// Folders found on disk go into both lists, so they count as existing data.
					m_vExistingDataPaths.Add(aWelcomeDataPath);
				}
			}
		}

		/// <summary>
		/// Sets the global DataPath, creates and registers a Model for the selected path, and only
		/// then reads its state to choose a step.
		/// </summary>
		private WelcomeStep _NextStepFromModelState()
		{
			// set Data Path, load Event Log, get model state
			FinApplication.DataPath = m_aSelectedDataPath.Path;
			m_aModel = new Model(m_aSelectedDataPath.Path);
			FinApplication.SetModel(m_aModel);
			switch (m_aModel.State)
			{
				// In the Init state, a stored old PassHash triggers migration: Ready afterwards
				// means an empty password, so the registry is cleared and the step is Done;
				// otherwise the password must be entered. Without a PassHash, a new password is
				// set up.
				case ModelState.Init:
					// 3.3 data: migrate to 3.5 separate Model Data Path
					string sPassHash33 = FinApplication.GetRegistryValue("PassHash");
					if (sPassHash33 != null && sPassHash33 != "")
					{
						// migrate 3.3 Registry data
						string sCrypt33 = FinApplication.GetRegistryValue("Crypt");
						string sOemName = FinApplication.OEM.OemName;
						DateTime tsWelcome = FinApplication.License.Welcome;
						m_aModel.MigrateRegistry(sPassHash33, sCrypt33, sOemName, tsWelcome);
						if (m_aModel.State == ModelState.Ready)
						{
							// empty Storage Password migrated - clear Registry
							FinApplication.DeleteRegistryValue("Crypt");
							FinApplication.DeleteRegistryValue("PassHash");
							FinApplication.DeleteRegistryValue("Attempts");

							// continue as password validated
							return WelcomeStep.Done;
						}
						else
						{
							// non-empty Storage Password migrated - wait for entry
							return WelcomeStep.EnterPassword;
						}
					}
					else
					{
						// setup Storage with its own password for the first time
						return WelcomeStep.SetupPassword;
					}

				case ModelState.Verify:
					// wait for password entry
					return WelcomeStep.EnterPassword;

				case ModelState.Ready:
					// continue startup
					return WelcomeStep.Done;

				case ModelState.Locked:
					// show tip, delete, create new
					return WelcomeStep.Locked;

				// Any other state, including Null and Migrate, aborts startup.
				default:
					// abort startup
					return WelcomeStep.Abort;
			}
		}

		/// <summary>
		/// Uses fixed rows at 48, 80, 104 and 160 pixels, and the password box and combo box share
		/// one rectangle since only one is visible. With a width of 240, the labels are 224 wide,
		/// the input is 176 wide and Continue starts at 160.
		/// </summary>
		internal override void OnLayout(int nWidth, int nHeight)
		{
			m_aAboveLabel.Bounds = new Rectangle(8, 48, nWidth - 16, 26);
			m_aPasswordTextBox.Bounds = new Rectangle(32, 80, nWidth - 64, 20);
			m_aStorageComboBox.Bounds = new Rectangle(32, 80, nWidth - 64, 20);
			m_aBelowLabel.Bounds = new Rectangle(8, 104, nWidth - 16, 52);
			m_aCancelButton.Bounds = new Rectangle(8, 160, 72, 20);
			m_aContinueButton.Bounds = new Rectangle(nWidth - 80, 160, 72, 20);
		}
	}
}
