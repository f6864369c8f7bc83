/*
 * Shows a tabbed options dialog for storage period, font size, account view order, send/receive
 * flags and update-check frequency. It is backed by the model's shared Options object and an
 * SMCheckUpdate instance. The constructor builds every control once through _InitComponents, and
 * OnLayout positions them from the width and height it is given. ShowOptions must be called to
 * open the dialog: it copies the current settings into the controls, clamping out-of-range
 * numbers, then runs ShowDialog. Unless Cancel was chosen, OnClosed writes the controls back and
 * calls Options.Save, and only a changed storage period triggers an account purge.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using Galvira.Gosub;
using Galvira.FinModel;

namespace Galvira.LanteNo
{
	internal class OptionsForm : LayoutForm
	{
		#region Private Variables

		private MainMenu m_aMainMenu;
		private MenuItem m_aDoneMenuItem;
		private MenuItem m_aCancelMenuItem;
		/// <summary>
		/// Set only by the Cancel menu item and reset by ShowOptions. When true, OnClosed returns
		/// before saving anything and before calling base.OnClosed.
		/// </summary>
		private bool m_fCancel;

		private TabControl m_aTabControl;
		private TabPage m_aStorageTabPage;
		private TabPage m_aFontSizeTabPage;
		private TabPage m_aAcctViewTabPage;
		private TabPage m_aSendRecvTabPage;
		private TabPage m_aUpdateTabPage;

		private GosubTextHeader m_aStorageTextHeader;
		private Label m_aStoragePeriodLabel;
		private Label m_aStoragePeriodInfoLabel;
		private NumericUpDown m_aStoragePeriodUpDown;
		private Label m_aStoragePeriodDaysLabel;
		
		private GosubTextHeader m_aFontSizeTextHeader;
		private Label m_aFontSizeLabel;
		private Label m_aFontSizeInfoLabel;
		private Label m_aFontSizeSmallLabel;
		private Label m_aFontSizeLargeLabel;
		private TrackBar m_aFontSizeTrackBar;
		private Label m_aFontSizeSampleLabel;
		
		private GosubTextHeader m_aAcctViewTextHeader;
		private Label m_aAcctViewLabel;
		private Label m_aAcctViewInfoLabel;
		private Label m_aAcctViewOrderLabel;
		private ComboBox m_aAcctViewOrderComboBox;
		
		private GosubTextHeader m_aSendRecvTextHeader;
		private Label m_aSendRecvLabel;
		private Label m_aSendRecvInfoLabel;
		private CheckBox m_aSendRecvBalanceCheckBox;
		private CheckBox m_aSendRecvStmtCheckBox;
		private CheckBox m_aSendRecvStoCheckBox;
		private CheckBox m_aSendRecvPaymtCheckBox;

		private GosubTextHeader m_aUpdateTextHeader;
		private Label m_aUpdateLabel;
		private Label m_aUpdateInfoLabel;
		private RadioButton m_aUpdateDailyRadioButton;
		private RadioButton m_aUpdateWeeklyRadioButton;
		private RadioButton m_aUpdateMonthlyRadioButton;
		private RadioButton m_aUpdateNeverRadioButton;
		
		private Options m_aOptions;
		private SMCheckUpdate m_aCheckUpdate;

		/// <summary>
		/// Storage period as clamped in ShowOptions. OnClosed compares the spinner against it, so
		/// accounts are purged only when the user changed the value.
		/// </summary>
		private int m_nStoragePeriod;
		/// <summary>
		/// Font size as clamped in ShowOptions, used only to set the track bar's starting position.
		/// </summary>
		private int m_nFontSize;
		/// <summary>
		/// The font currently on the sample label, owned by this form. _UpdateSampleText replaces
		/// and disposes it, and Dispose releases the last one.
		/// </summary>
		private Font m_aSampleFont;

		#endregion

		#region Constructor

		internal OptionsForm()
			: base(false)
		{
			// Options is shared model state that is read in ShowOptions and written back in
			// OnClosed. The update frequency instead lives on the SMCheckUpdate created next.
			m_aOptions = FinApplication.Model.Options;
			m_aCheckUpdate = new SMCheckUpdate();

			_InitComponents();
		}

		protected override void Dispose(bool fDisposing)
		{
			if (fDisposing)
			{
				if (m_aSampleFont != null)
				{
					// Only the sample font needs releasing here, because this form created it and
					// no other code holds it.
					m_aSampleFont.Dispose();
					m_aSampleFont = null;
				}
			}

			base.Dispose(fDisposing);
		}

		#endregion

		#region Methods
		
		/// <summary>
		/// Loads the current settings into the controls and shows the form modally. The result is
		/// whatever DialogResult the Done or Cancel menu item set, or whatever closing the form
		/// produced.
		/// </summary>
		internal DialogResult ShowOptions()
		{
			// Setup the form.

			m_nStoragePeriod = m_aOptions.StoragePeriod;
			m_nFontSize = m_aOptions.FontSize;

			// Reading the limits from the controls keeps these checks in step with
			// _InitComponents: 30 to 3660 days and sizes 6 to 10.
			int nMinStoragePeriod = (int)m_aStoragePeriodUpDown.Minimum;
			int nMaxStoragePeriod = (int)m_aStoragePeriodUpDown.Maximum;
			int nMinFontSize = m_aFontSizeTrackBar.Minimum;
			int nMaxFontSize = m_aFontSizeTrackBar.Maximum;

			// Ignore invalid values.

			if (m_nStoragePeriod < nMinStoragePeriod)
			{
				// A stored period of 10 becomes 30 here. Because m_nStoragePeriod also holds 30,
				// closing without touching the spinner saves nothing for it and triggers no purge,
				// so the stored 10 remains.
				m_nStoragePeriod = nMinStoragePeriod;
			}
			else if (m_nStoragePeriod > nMaxStoragePeriod)
			{
				m_nStoragePeriod = nMaxStoragePeriod;
			}

			if (m_nFontSize < nMinFontSize)
			{
				m_nFontSize = nMinFontSize;
			}
			else if (m_nFontSize > nMaxFontSize)
			{
				m_nFontSize = nMaxFontSize;
			}
			
			m_aStoragePeriodUpDown.Value = m_nStoragePeriod;
			m_aFontSizeTrackBar.Value = m_nFontSize;
			// This call is needed because assigning the track bar a value it already has raises no
			// ValueChanged. For example, a stored size of 6 on a bar already at its minimum of 6
			// would otherwise leave the sample label empty.
			_UpdateSampleText();

			// Index 0 is the increasing entry and 1 the decreasing one, matching the order in
			// which the items were added in _InitComponents.
			m_aAcctViewOrderComboBox.SelectedIndex = m_aOptions.ReverseOrder ? 1 : 0;

			OnlineSendReceiveFlags nFlags = m_aOptions.SendReceiveFlags;
			// Balances are always requested. The box is checked here and disabled in
			// _InitComponents, and OnClosed always starts from the Balances flag.
			m_aSendRecvBalanceCheckBox.Checked = true;
			m_aSendRecvStmtCheckBox.Checked = (nFlags & OnlineSendReceiveFlags.Statements) != 0;
			m_aSendRecvStoCheckBox.Checked = (nFlags & OnlineSendReceiveFlags.StandingOrders) != 0;
			m_aSendRecvPaymtCheckBox.Checked = (nFlags & OnlineSendReceiveFlags.PostdatedRemitts) != 0;
			
			// There is no default case. For any other frequency no radio button is checked, and
			// OnClosed then falls through to Never unless the user picks one.
			switch (m_aCheckUpdate.UpdateFreq)
			{
				case SMUpdateFreq.Never:
					m_aUpdateNeverRadioButton.Checked = true;
					break;
				case SMUpdateFreq.Daily:
					m_aUpdateDailyRadioButton.Checked = true;
					break;
				case SMUpdateFreq.Weekly:
					m_aUpdateWeeklyRadioButton.Checked = true;
					break;
				case SMUpdateFreq.FourWeekly:
					m_aUpdateMonthlyRadioButton.Checked = true;
					break;
			}

			// Show the form.

			m_fCancel = false;
			return ShowDialog();
		}

		#endregion

		#region Protected Methods

		protected override void OnActivated(EventArgs e)
		{
			// Runs on each activation of the form, before the base handler raises Activated.
			FinApplication.Controller.KeepAlive();
			GosubSIP.Hide();

			base.OnActivated(e);
		}

		protected override void OnClosed(EventArgs e)
		{
			// Any close without the Cancel menu item, including Done, saves every setting below.
			if (m_fCancel)
			{
				return;
			}
			
			// Save the storage period.

			int nStoragePeriod = (int)m_aStoragePeriodUpDown.Value;
			// Changing 90 to 120 stores 120, sets PurgeWarning and purges all accounts at once.
			// Leaving the value at 90 skips all three steps.
			if (nStoragePeriod != m_nStoragePeriod)
			{
				m_aOptions.StoragePeriod = nStoragePeriod;
				m_aOptions.PurgeWarning = true;
				FinApplication.Model.Accts.PurgeAllAccts();
			}

			// Save the font size.

			int nFontSize = m_aFontSizeTrackBar.Value;
			// Written even when unchanged, unlike the storage period.
			m_aOptions.FontSize = nFontSize;
			
			// Save the acct view order.

			m_aOptions.ReverseOrder = (m_aAcctViewOrderComboBox.SelectedIndex == 0) ? false : true;

			// Save the send/receive settings.
			
			OnlineSendReceiveFlags nFlags = OnlineSendReceiveFlags.Balances;
			// Each checked box ORs its flag into Balances. For example, checking Statements and
			// PostdatedRemitts gives Balances | Statements | PostdatedRemitts, and checking none
			// leaves Balances alone.
			if (m_aSendRecvStmtCheckBox.Checked)
			{
				nFlags |= OnlineSendReceiveFlags.Statements;
			}
			if (m_aSendRecvStoCheckBox.Checked)
			{
				nFlags |= OnlineSendReceiveFlags.StandingOrders;
			}
			if (m_aSendRecvPaymtCheckBox.Checked)
			{
				nFlags |= OnlineSendReceiveFlags.PostdatedRemitts;
			}
			m_aOptions.SendReceiveFlags = nFlags;

			// Save the update settings.
			
			if (m_aUpdateDailyRadioButton.Checked)
			{
				m_aCheckUpdate.UpdateFreq = SMUpdateFreq.Daily;
			}
			else if (m_aUpdateWeeklyRadioButton.Checked)
			{
				m_aCheckUpdate.UpdateFreq = SMUpdateFreq.Weekly;
			}
			else if (m_aUpdateMonthlyRadioButton.Checked)
			{
				m_aCheckUpdate.UpdateFreq = SMUpdateFreq.FourWeekly;
			}
			else
			{
				// Reached when Never is checked, and also when no radio button is checked at all.
				m_aCheckUpdate.UpdateFreq = SMUpdateFreq.Never;
			}

			// Saves once, after every Options property above has been assigned.
			m_aOptions.Save();
  
			base.OnClosed(e);
		}

		#endregion

		#region Private Methods

		/// <summary>
		/// Keeps the sample label in step with the track bar while the user drags it.
		/// </summary>
		private void FontSizeTrackBar_ValueChanged(object sender, EventArgs e)
		{
			_UpdateSampleText();
		}
		
		/// <summary>
		/// Leaves m_fCancel false, so OnClosed saves the settings.
		/// </summary>
		private void DoneMenuItem_Click(object sender, EventArgs e)
		{
			this.DialogResult = DialogResult.OK;
		}

		/// <summary>
		/// The flag is set before DialogResult, because setting DialogResult closes the modal form
		/// and OnClosed reads the flag.
		/// </summary>
		private void CancelMenuItem_Click(object sender, EventArgs e)
		{
			m_fCancel = true;
			this.DialogResult = DialogResult.Cancel;
		}
		
		/// <summary>
		/// Creates all controls, then for each tab sets texts and fonts and attaches each control
		/// by assigning its Parent. No bounds are set here; OnLayout does that.
		/// </summary>
		private void _InitComponents()
		{
			// Create the form.

			this.m_aMainMenu = new MainMenu();
			this.m_aDoneMenuItem = new MenuItem();
			this.m_aCancelMenuItem = new MenuItem();

			this.m_aTabControl = new TabControl();
			this.m_aStorageTabPage = new TabPage();
			this.m_aFontSizeTabPage = new TabPage();
			this.m_aAcctViewTabPage = new TabPage();
			this.m_aSendRecvTabPage = new TabPage();
			this.m_aUpdateTabPage = new TabPage();
			
			this.m_aStorageTextHeader = new GosubTextHeader();
			this.m_aStoragePeriodLabel = new Label();
			this.m_aStoragePeriodInfoLabel = new Label();
			this.m_aStoragePeriodUpDown = new NumericUpDown();
			this.m_aStoragePeriodDaysLabel = new Label();
			
			this.m_aFontSizeTextHeader = new GosubTextHeader();
			this.m_aFontSizeLabel = new Label();
			this.m_aFontSizeInfoLabel = new Label();
			this.m_aFontSizeSmallLabel = new Label();
			this.m_aFontSizeLargeLabel = new Label();
			this.m_aFontSizeTrackBar = new TrackBar();
			this.m_aFontSizeSampleLabel = new Label();
			
			this.m_aAcctViewTextHeader = new GosubTextHeader();
			this.m_aAcctViewLabel = new Label();
			this.m_aAcctViewInfoLabel = new Label();
			this.m_aAcctViewOrderLabel = new Label();
			this.m_aAcctViewOrderComboBox = new ComboBox();
			
			this.m_aSendRecvTextHeader = new GosubTextHeader();
			this.m_aSendRecvLabel = new Label();
			this.m_aSendRecvInfoLabel = new Label();
			this.m_aSendRecvBalanceCheckBox = new CheckBox();
			this.m_aSendRecvStmtCheckBox = new CheckBox();
			this.m_aSendRecvStoCheckBox = new CheckBox();
			this.m_aSendRecvPaymtCheckBox = new CheckBox();

			this.m_aUpdateTextHeader = new GosubTextHeader();
			this.m_aUpdateLabel = new Label();
			this.m_aUpdateInfoLabel = new Label();
			this.m_aUpdateDailyRadioButton = new RadioButton();
			this.m_aUpdateWeeklyRadioButton = new RadioButton();
			this.m_aUpdateMonthlyRadioButton = new RadioButton();
			this.m_aUpdateNeverRadioButton = new RadioButton();

			// Assign text.
			
			m_aDoneMenuItem.Text = Txt.Get("Done");
			m_aCancelMenuItem.Text = Txt.Get("Cancel");

			// Add controls to the form.
			
			m_aMainMenu.MenuItems.Add(m_aDoneMenuItem);
			m_aMainMenu.MenuItems.Add(m_aCancelMenuItem);

			// These two instances are shared by the form, the tab control and most labels.
			Font aNormalFont = new Font("Tahoma", 8, FontStyle.Regular);
			Font aBoldFont = new Font("Tahoma", 8, FontStyle.Bold);

			this.MinimizeBox = false;
			this.Text = FinApplication.Caption;
			this.Font = aNormalFont;
			this.Menu = m_aMainMenu;
			
			// Add the controls interleaved.

			m_aTabControl.Font = aNormalFont;
			// Tab pages appear in the order their Parent is set below: Storage, Font, Account
			// View, Send/Receive and Update.
			m_aTabControl.Parent = this;
			
			// Storage
			
			m_aStorageTabPage.Text = Txt.Get("OptionsForm_StorageTab");
			m_aStorageTabPage.Parent = m_aTabControl;
			
			m_aStorageTextHeader.Text = Txt.Get("OptionsForm_Header");
			m_aStorageTextHeader.Parent = m_aStorageTabPage;
			
			m_aStoragePeriodLabel.Text = Txt.Get("OptionsForm_StoragePeriodLabel");
			m_aStoragePeriodLabel.Font = aBoldFont;
			m_aStoragePeriodLabel.Parent = m_aStorageTabPage;
			
			m_aStoragePeriodInfoLabel.Text = Txt.Get("OptionsForm_StoragePeriodInfo");
			m_aStoragePeriodInfoLabel.Font = aNormalFont;
			m_aStoragePeriodInfoLabel.Parent = m_aStorageTabPage;
			
			// The spinner steps in 30-day increments from 30 to 3660, which is 122 steps.
			// ShowOptions clamps stored values into this range before assigning them.
			m_aStoragePeriodUpDown.Minimum = 30;
			m_aStoragePeriodUpDown.Maximum = 3660;
			m_aStoragePeriodUpDown.Increment = new decimal(30);
			m_aStoragePeriodUpDown.Parent = m_aStorageTabPage;
			
			m_aStoragePeriodDaysLabel.Text = Txt.Get("OptionsForm_StoragePeriodDaysLabel");
			m_aStoragePeriodDaysLabel.Font = aNormalFont;
			m_aStoragePeriodDaysLabel.Parent = m_aStorageTabPage;
			
			// Font size

			m_aFontSizeTabPage.Text = Txt.Get("OptionsForm_FontTab");
			m_aFontSizeTabPage.Parent = m_aTabControl;
			
			m_aFontSizeTextHeader.Text = Txt.Get("OptionsForm_Header");
			m_aFontSizeTextHeader.Parent = m_aFontSizeTabPage;
			
			m_aFontSizeLabel.Text = Txt.Get("OptionsForm_FontSizeLabel");
			m_aFontSizeLabel.Font = aBoldFont;
			m_aFontSizeLabel.Parent = m_aFontSizeTabPage;
			
			m_aFontSizeInfoLabel.Text = Txt.Get("OptionsForm_FontSizeInfo");
			m_aFontSizeInfoLabel.Font = aNormalFont;
			m_aFontSizeInfoLabel.Parent = m_aFontSizeTabPage;
			
			m_aFontSizeSmallLabel.Text = Txt.Get("OptionsForm_FontSizeSmaller");
			m_aFontSizeSmallLabel.Font = aBoldFont;
			m_aFontSizeSmallLabel.Parent = m_aFontSizeTabPage;
			
			m_aFontSizeLargeLabel.Text = Txt.Get("OptionsForm_FontSizeLarger");
			m_aFontSizeLargeLabel.Font = aBoldFont;
			m_aFontSizeLargeLabel.TextAlign = ContentAlignment.TopRight;
			m_aFontSizeLargeLabel.Parent = m_aFontSizeTabPage;
			
			// Sizes run from 6 to 10 in single steps. ShowOptions clamps the stored size into this
			// range, and _UpdateSampleText builds its font from the chosen value.
			m_aFontSizeTrackBar.Minimum = 6;
			m_aFontSizeTrackBar.Maximum = 10;
			m_aFontSizeTrackBar.SmallChange = 1;
			m_aFontSizeTrackBar.LargeChange = 1;
			m_aFontSizeTrackBar.Parent = m_aFontSizeTabPage;
			
			// Its text and font come from _UpdateSampleText.
			m_aFontSizeSampleLabel.Parent = m_aFontSizeTabPage;
		
			// Account View
	
			m_aAcctViewTabPage.Text = Txt.Get("OptionsForm_AcctViewTab");
			m_aAcctViewTabPage.Parent = m_aTabControl;
			
			m_aAcctViewTextHeader.Text = Txt.Get("OptionsForm_Header");
			m_aAcctViewTextHeader.Parent = m_aAcctViewTabPage;

			m_aAcctViewLabel.Text = Txt.Get("OptionsForm_AcctViewLabel");
			m_aAcctViewLabel.Font = aBoldFont;
			m_aAcctViewLabel.Parent = m_aAcctViewTabPage;
			
			m_aAcctViewInfoLabel.Text = Txt.Get("OptionsForm_AcctViewInfo");
			m_aAcctViewInfoLabel.Font = aNormalFont;
			m_aAcctViewInfoLabel.Parent = m_aAcctViewTabPage;
			
			m_aAcctViewOrderLabel.Text = Txt.Get("OptionsForm_AcctViewOrder");
			m_aAcctViewOrderLabel.TextAlign = ContentAlignment.TopRight;
			m_aAcctViewOrderLabel.Font = aNormalFont;
			m_aAcctViewOrderLabel.Parent = m_aAcctViewTabPage;
			
			// The order matters: ShowOptions and OnClosed map index 0 to ReverseOrder false and
			// index 1 to true.
			m_aAcctViewOrderComboBox.Items.Add(Txt.Get("OptionsForm_AcctViewInc"));
			m_aAcctViewOrderComboBox.Items.Add(Txt.Get("OptionsForm_AcctViewDec"));
			m_aAcctViewOrderComboBox.Font = aNormalFont;
			m_aAcctViewOrderComboBox.Parent = m_aAcctViewTabPage;

			// Send/Receive
	
			m_aSendRecvTabPage.Text = Txt.Get("OptionsForm_SendRecvTab");
			m_aSendRecvTabPage.Parent = m_aTabControl;
			
			m_aSendRecvTextHeader.Text = Txt.Get("OptionsForm_Header");
			m_aSendRecvTextHeader.Parent = m_aSendRecvTabPage;

			m_aSendRecvLabel.Text = Txt.Get("OptionsForm_SendRecvLabel");
			m_aSendRecvLabel.Font = aBoldFont;
			m_aSendRecvLabel.Parent = m_aSendRecvTabPage;
			
			m_aSendRecvInfoLabel.Text = Txt.Get("OptionsForm_SendRecvInfo");
			m_aSendRecvInfoLabel.Font = aNormalFont;
			m_aSendRecvInfoLabel.Parent = m_aSendRecvTabPage;

			m_aSendRecvBalanceCheckBox.Text = Txt.Get("OptionsForm_SendRecvBalance");
			// Disabled and always checked, matching the Balances flag that OnClosed always sets.
			m_aSendRecvBalanceCheckBox.Enabled = false;
			m_aSendRecvBalanceCheckBox.Font = aNormalFont;
			m_aSendRecvBalanceCheckBox.Parent = m_aSendRecvTabPage;

			m_aSendRecvStmtCheckBox.Text = Txt.Get("OptionsForm_SendRecvStmt");
			m_aSendRecvStmtCheckBox.Font = aNormalFont;
			m_aSendRecvStmtCheckBox.Parent = m_aSendRecvTabPage;

			m_aSendRecvStoCheckBox.Text = Txt.Get("OptionsForm_SendRecvSto");
			m_aSendRecvStoCheckBox.Font = aNormalFont;
			m_aSendRecvStoCheckBox.Parent = m_aSendRecvTabPage;

			m_aSendRecvPaymtCheckBox.Text = Txt.Get("OptionsForm_SendRecvPaymt");
			m_aSendRecvPaymtCheckBox.Font = aNormalFont;
			m_aSendRecvPaymtCheckBox.Parent = m_aSendRecvTabPage;

			//Update
	
			m_aUpdateTabPage.Text = "Update";
			m_aUpdateTabPage.Parent = m_aTabControl;

			m_aUpdateTextHeader.Text = Txt.Get("OptionsForm_Header");
			m_aUpdateTextHeader.Parent = m_aUpdateTabPage;

			m_aUpdateLabel.Text = "Updateprüfung";
			m_aUpdateLabel.Font = aBoldFont;
			m_aUpdateLabel.Parent = m_aUpdateTabPage;
			
			m_aUpdateInfoLabel.Text = "Bei Onlineaktionen kann die Verfügbarkeit von Updates automatisch geprüft werden.";
			m_aUpdateInfoLabel.Font = aNormalFont;
			m_aUpdateInfoLabel.Parent = m_aUpdateTabPage;

			m_aUpdateDailyRadioButton.Text = "täglich";
			m_aUpdateDailyRadioButton.Font = aNormalFont;
			m_aUpdateDailyRadioButton.Parent = m_aUpdateTabPage;
			
			m_aUpdateWeeklyRadioButton.Text = "wöchentlich";
			m_aUpdateWeeklyRadioButton.Font = aNormalFont;
			m_aUpdateWeeklyRadioButton.Parent = m_aUpdateTabPage;
			
			m_aUpdateMonthlyRadioButton.Text = "4-wöchentlich (empfohlen)";
			m_aUpdateMonthlyRadioButton.Font = aNormalFont;
			m_aUpdateMonthlyRadioButton.Parent = m_aUpdateTabPage;

			m_aUpdateNeverRadioButton.Text = "keine Updateprüfung";
			m_aUpdateNeverRadioButton.Font = aNormalFont;
			m_aUpdateNeverRadioButton.Parent = m_aUpdateTabPage;
	
			// Add the event handlers.
				
			m_aFontSizeTrackBar.ValueChanged += new EventHandler(FontSizeTrackBar_ValueChanged);
			m_aDoneMenuItem.Click += new EventHandler(DoneMenuItem_Click);
			m_aCancelMenuItem.Click += new EventHandler(CancelMenuItem_Click);
		}
		
		/// <summary>
		/// Places every control at fixed pixel offsets, and only the widths follow nWidth. Each tab
		/// reuses the same header, title and info rectangles, which works because Rectangle is a
		/// value type copied into each Bounds.
		/// </summary>
		internal override void OnLayout(int nWidth, int nHeight)
		{
			// Layout the form.
			
			m_aTabControl.Height = nHeight;
			
			// Storage
			
			Rectangle rcTextHeader = new Rectangle(0, 0, nWidth, 24);
			m_aStorageTextHeader.Bounds = rcTextHeader;
			
			// The title sits 8 pixels below the 24-pixel header, and the two-line info label
			// starts at 52, leaving each tab's own controls to begin around 86.
			Rectangle rcLbl = new Rectangle(8, 32, nWidth - 16, 13);
			m_aStoragePeriodLabel.Bounds = rcLbl;
			
			Rectangle rcLbl2 = new Rectangle(8, 52, nWidth - 16, 26);
			m_aStoragePeriodInfoLabel.Bounds = rcLbl2;
			
			m_aStoragePeriodUpDown.Bounds = new Rectangle(64, 86, 64, 20);
			
			m_aStoragePeriodDaysLabel.Bounds = new Rectangle(136, 90, 80, 13);

			// Font size
			
			m_aFontSizeTextHeader.Bounds = rcTextHeader;
			m_aFontSizeLabel.Bounds = rcLbl;
			m_aFontSizeInfoLabel.Bounds = rcLbl2;

			m_aFontSizeSmallLabel.Bounds = new Rectangle(8, 86, 112, 13);
			
			// With nWidth 240 this gives x 120, so the label ends at 232 and leaves the same
			// 8-pixel margin as the small label has on the left.
			m_aFontSizeLargeLabel.Bounds = new Rectangle(nWidth - 120, 86, 112, 13);
			
			m_aFontSizeTrackBar.Bounds = new Rectangle(8, 99, nWidth - 16, 26);
			
			m_aFontSizeSampleLabel.Bounds = new Rectangle(8, 132, nWidth - 16, 24);
		
			// Account View
	
			m_aAcctViewTextHeader.Bounds = rcTextHeader;
			m_aAcctViewLabel.Bounds = rcLbl;
			m_aAcctViewInfoLabel.Bounds = rcLbl2;
			
			m_aAcctViewOrderLabel.Bounds = new Rectangle(8, 88, 72, 13);
			
			m_aAcctViewOrderComboBox.Bounds = new Rectangle(88, 86, 96, 20);

			// Send/Receive
	
			m_aSendRecvTextHeader.Bounds = rcTextHeader;
			m_aSendRecvLabel.Bounds = rcLbl;
			m_aSendRecvInfoLabel.Bounds = rcLbl2;
			
			// Rows are 20 pixels apart at 86, 106, 126 and 146. The update radio buttons below use
			// the same rows.
			m_aSendRecvBalanceCheckBox.Bounds = new Rectangle(8, 86, nWidth - 16, 16);
			
			m_aSendRecvStmtCheckBox.Bounds = new Rectangle(8, 106, nWidth - 16, 16);
			
			m_aSendRecvStoCheckBox.Bounds = new Rectangle(8, 126, nWidth - 16, 16);
			
			m_aSendRecvPaymtCheckBox.Bounds = new Rectangle(8, 146, nWidth - 16, 16);

			// Update
	
			m_aUpdateTextHeader.Bounds = rcTextHeader;
			m_aUpdateLabel.Bounds = rcLbl;
			m_aUpdateInfoLabel.Bounds = rcLbl2;
			
			m_aUpdateDailyRadioButton.Bounds = new Rectangle(8, 86, nWidth - 16, 16);
			m_aUpdateWeeklyRadioButton.Bounds = new Rectangle(8, 106, nWidth - 16, 16);
			m_aUpdateMonthlyRadioButton.Bounds = new Rectangle(8, 126, nWidth - 16, 16);
			m_aUpdateNeverRadioButton.Bounds = new Rectangle(8, 146, nWidth - 16, 16);
		}
		
		/// <summary>
		/// Builds the sample text and a Regular font of the track bar's current size in the
		/// options' font name. For example, size 8 gives an 8-point font.
		/// </summary>
		private void _UpdateSampleText()
		{
			int nFontSize = m_aFontSizeTrackBar.Value;
			string sSampleText = Txt.Format("OptionsForm_SampleText", m_aOptions.FontName, nFontSize);
			
			Font aNewFont = new Font(m_aOptions.FontName, nFontSize, FontStyle.Regular);
			m_aFontSizeSampleLabel.Text = sSampleText;
			m_aFontSizeSampleLabel.Font = aNewFont;
			
			// The label is switched to the new font before the old one is disposed, so the label
			// never holds a disposed font.
			if (m_aSampleFont != null)
			{
				m_aSampleFont.Dispose();
			}
			m_aSampleFont = aNewFont;
		}
		#endregion
	}
}
