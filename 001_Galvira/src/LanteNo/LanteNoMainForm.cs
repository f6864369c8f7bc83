/*
 * Runs the application's main window. It builds the menus, header, view list, toolbar and status
 * bar, switches between the views that FinApplication.Views supplies, and turns menu and toolbar
 * commands into payment orders. Each order command opens a dialog and posts the result to
 * FinApplication.Model.Outbox. It then records a payment or standing order, with the returned
 * outbox ID, on an account, saves it, updates the toolbar and refreshes the current view. Send,
 * receive and sync commands run an online script inside one reused docket dialog. The shared state
 * is the current view, its ID and the current account, and most commands call into m_aCurrentView,
 * so OnLoad must select a view before they are used.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Galvira.FinModel;
using Galvira.Gosub;
using Galvira.FinTS;
using Galvira.Swift;

namespace Galvira.LanteNo
{
    #region Class LanteNoMainForm

    /// <summary>
    /// LanteNoMainForm.
    /// </summary>
    internal class LanteNoMainForm : LayoutForm
    {
        /// <summary>
        /// Starts as None, so the first SelectView call from OnLoad (Home or Contacts) always
        /// differs from it and activates a view.
        /// </summary>
        private ViewID m_nCurrentViewID = ViewID.None;
        /// <summary>
        /// Null until the first SelectView and again after OnClosing. Most commands and handlers
        /// below call into it without a null check, so they rely on a view having been selected.
        /// </summary>
        private ViewBase m_aCurrentView;
        /// <summary>
        /// Null until SelectAcct is first called. Remitt, Debit, StandingOrder and Reclass post
        /// their orders on this account, and the right header item shows its name.
        /// </summary>
        private Acct m_aCurrentAcct;

        /// <summary>
        /// Set by OnDeactivate and cleared by OnActivated or KeepAlive. Together with
        /// m_tDeactivateTime it decides whether reactivating the window asks for the password
        /// again.
        /// </summary>
        private bool m_fDeactivated = false;
        private DateTime m_tDeactivateTime;

        /// <summary>
        /// Taken from the OEM settings in the constructor and put into the toolbar image list.
        /// Their order there fixes the image indexes.
        /// </summary>
        private Icon m_aHomeIcon;
        private Icon m_aOutboxIcon;
        private Icon m_aFullOutboxIcon;
        private Icon m_aSendReceiveIcon;

        private GosubHeader m_aHeader;
        private GosubHeaderItem m_aLeftHeaderItem;
        private GosubHeaderItem m_aRightHeaderItem;
        private GosubListMenu m_aViewListMenu;
        /// <summary>
        /// Has no fixed items; AccountMenu_Popup rebuilds it from the account list every time it
        /// opens.
        /// </summary>
        private ContextMenu m_aAccountMenu;
        private GosubStatusBar m_aStatusBar;

        private MainMenu m_aMainMenu;
        private MenuItem m_aNewMenuItem;
        private MenuItem m_aOrderMenuItem;
        private MenuItem m_aInquiryMenuItem;
        private MenuItem m_aBarMenuItem;
        private MenuItem m_aRemittMenuItem;
        private MenuItem m_aTransferMenuItem;
        private MenuItem m_aStandingOrderMenuItem;
        private MenuItem m_aExtrasMenuItem;
        private MenuItem m_aQuitMenuItem;
        private MenuItem m_aExtraBar1MenuItem;
        private MenuItem m_aTracesMenuItem;
        private MenuItem m_aPasswordMenuItem;
        private MenuItem m_aOptionsMenuItem;
        private MenuItem m_aExtraBar2MenuItem;
        private MenuItem m_aImportMenuItem;
        private MenuItem m_aExportMenuItem;
        private MenuItem m_aExtraBar3MenuItem;
        private MenuItem m_aLicenseMenuItem;
        private MenuItem m_aAboutMenuItem;
        private MenuItem m_aTellaFriendMenuItem;
        private MenuItem m_aUpdateMenuItem;
        private MenuItem m_aHelpMenuItem;

        private ToolBar m_aToolBar;
        private ToolBarButton m_aHomeToolBarButton;
        private ToolBarButton m_aOutboxToolBarButton;
        private ToolBarButton m_aSendReceiveToolBarButton;
        private ImageList m_aToolBarImageList;

        /// <summary>
        /// Created on first use by _GetDocket and then reused for every online script run, so it is
        /// never disposed here.
        /// </summary>
        private OnlineDocketForm m_aOnlineDocketForm;

        /// <summary>
        /// Creates every control and menu item, sets texts and layout properties, fills the view
        /// list and registers all handlers. No view is selected here; that waits for OnLoad, after
        /// the welcome dialog.
        /// </summary>
        internal LanteNoMainForm() : base(false)
        {
            m_aHomeIcon = FinApplication.OEM.HomeIcon;
            m_aOutboxIcon = FinApplication.OEM.OutboxIcon;
            m_aFullOutboxIcon = FinApplication.OEM.FullOutboxIcon;
            m_aSendReceiveIcon = FinApplication.OEM.SendReceiveIcon;

            m_aHeader = new GosubHeader();
            m_aLeftHeaderItem = new GosubHeaderItem();
            m_aRightHeaderItem = new GosubHeaderItem();
            m_aViewListMenu = new GosubListMenu();
            m_aAccountMenu = new ContextMenu();
            m_aStatusBar = new GosubStatusBar();

            m_aMainMenu = new MainMenu();
            m_aNewMenuItem = new MenuItem();
            m_aOrderMenuItem = new MenuItem();
            m_aInquiryMenuItem = new MenuItem();
            m_aBarMenuItem = new MenuItem();
            m_aRemittMenuItem = new MenuItem();
            m_aTransferMenuItem = new MenuItem();
            m_aStandingOrderMenuItem = new MenuItem();
            m_aExtrasMenuItem = new MenuItem();
            m_aQuitMenuItem = new MenuItem();
            m_aExtraBar1MenuItem = new MenuItem();
            m_aTracesMenuItem = new MenuItem();
            m_aPasswordMenuItem = new MenuItem();
            m_aOptionsMenuItem = new MenuItem();
            m_aExtraBar2MenuItem = new MenuItem();
            m_aImportMenuItem = new MenuItem();
            m_aExportMenuItem = new MenuItem();
            m_aExtraBar3MenuItem = new MenuItem();
            m_aLicenseMenuItem = new MenuItem();
            m_aAboutMenuItem = new MenuItem();
            m_aTellaFriendMenuItem = new MenuItem();
            m_aUpdateMenuItem = new MenuItem();
            m_aHelpMenuItem = new MenuItem();

            m_aToolBar = new ToolBar();
            m_aHomeToolBarButton = new ToolBarButton();
            m_aOutboxToolBarButton = new ToolBarButton();
            m_aSendReceiveToolBarButton = new ToolBarButton();

            // The regular font is used by the form and status bar, and the bold one by the header
            // and the view list menu.
            Font aFont = new Font("Tahoma", 8, FontStyle.Regular);
            Font aBoldFont = new Font("Tahoma", 8, FontStyle.Bold);

            this.MinimizeBox = true;
            this.Text = FinApplication.Caption;
            this.Font = aFont;

            m_aNewMenuItem.Text = Txt.Get("New");
            m_aOrderMenuItem.Text = Txt.Get("Order");
            m_aInquiryMenuItem.Text = Txt.Get("Inquiry");
            // In Windows Forms a menu item whose text is "-" is drawn as a separator line, which
            // is how the Order and Extras menus get their dividers.
            m_aBarMenuItem.Text = "-";
            m_aRemittMenuItem.Text = Txt.Get("Remitt");
            m_aTransferMenuItem.Text = Txt.Get("Transfer");
            m_aStandingOrderMenuItem.Text = Txt.Get("StandingOrder");
            m_aExtrasMenuItem.Text = Txt.Get("Extras");
            m_aQuitMenuItem.Text = Txt.Get("Quit");
            m_aExtraBar1MenuItem.Text = "-";
            m_aTracesMenuItem.Text = Txt.Get("Traces");
            m_aPasswordMenuItem.Text = Txt.Get("Password");
            m_aOptionsMenuItem.Text = Txt.Get("Options");
            m_aExtraBar2MenuItem.Text = "-";
            m_aImportMenuItem.Text = Txt.Get("Import");
            m_aExportMenuItem.Text = Txt.Get("Export");
            m_aExtraBar3MenuItem.Text = "-";
            m_aLicenseMenuItem.Text = Txt.Get("License");
            m_aAboutMenuItem.Text = Txt.Get("About");
            // These two items use fixed text instead of a lookup through Txt.Get, unlike the other
            // items.
            m_aTellaFriendMenuItem.Text = "Empfehlen";
            m_aUpdateMenuItem.Text = "Update prüfen";
            m_aHelpMenuItem.Text = Txt.Get("Help");

            m_aMainMenu.MenuItems.Add(m_aNewMenuItem);
            m_aMainMenu.MenuItems.Add(m_aOrderMenuItem);
            m_aMainMenu.MenuItems.Add(m_aExtrasMenuItem);
            m_aOrderMenuItem.MenuItems.Add(m_aInquiryMenuItem);
            m_aOrderMenuItem.MenuItems.Add(m_aBarMenuItem);
            m_aOrderMenuItem.MenuItems.Add(m_aRemittMenuItem);
            // The debit item is created inline with its handler and kept in no field, so nothing
            // else in the form can enable, disable or retext it.
            m_aOrderMenuItem.MenuItems.Add(new MenuItem(Txt.Get("DebitForm_Header"), new EventHandler(DebitMenuItem_Click)));
            m_aOrderMenuItem.MenuItems.Add(m_aTransferMenuItem);
            m_aOrderMenuItem.MenuItems.Add(m_aStandingOrderMenuItem);
            m_aExtrasMenuItem.MenuItems.Add(m_aQuitMenuItem);
            m_aExtrasMenuItem.MenuItems.Add(m_aExtraBar1MenuItem);
            m_aExtrasMenuItem.MenuItems.Add(m_aTracesMenuItem);
            m_aExtrasMenuItem.MenuItems.Add(m_aPasswordMenuItem);
            m_aExtrasMenuItem.MenuItems.Add(m_aOptionsMenuItem);
            m_aExtrasMenuItem.MenuItems.Add(m_aExtraBar2MenuItem);
            m_aExtrasMenuItem.MenuItems.Add(m_aImportMenuItem);
            m_aExtrasMenuItem.MenuItems.Add(m_aExportMenuItem);
            m_aExtrasMenuItem.MenuItems.Add(m_aExtraBar3MenuItem);
            m_aExtrasMenuItem.MenuItems.Add(m_aLicenseMenuItem);
            m_aExtrasMenuItem.MenuItems.Add(m_aAboutMenuItem);
            // The tell-a-friend item is added only when the OEM product code differs from the one
            // tested here and SMBuySms.IsSmsAvailable returns true. Otherwise the Extras menu goes
            // straight from About to Update.
            if (FinApplication.OEM.ProductCode != "NET2T" && Galvira.BrinoFen.SMBuySms.IsSmsAvailable()) {
                m_aExtrasMenuItem.MenuItems.Add(m_aTellaFriendMenuItem);
            }
            m_aExtrasMenuItem.MenuItems.Add(m_aUpdateMenuItem);
            m_aExtrasMenuItem.MenuItems.Add(m_aHelpMenuItem);

            // Assigning the form's Menu property is what attaches the main menu to the window.
            Menu = m_aMainMenu;

            m_aHeader.Font = aBoldFont;

            // Both header items show a drop-down. Clicks reach the header's LeftClickEvent (view
            // list) and RightClickEvent (account menu), which are wired at the end of the
            // constructor.
            m_aLeftHeaderItem.DropDown = true;
            m_aHeader.LeftHeaderItem = m_aLeftHeaderItem;

            m_aRightHeaderItem.DropDown = true;
            m_aHeader.RightHeaderItem = m_aRightHeaderItem;

            m_aStatusBar.Font = aFont;
            m_aStatusBar.Text = FinApplication.OEM.AppFullName;

            // Hidden until the left header item is clicked. Item positions must match the order of
            // FinApplication.Views.Views, because a selected index is turned back into a view
            // through GetViewID.
            m_aViewListMenu.Visible = false;
            m_aViewListMenu.Font = aBoldFont;
            m_aViewListMenu.SelectedBackColor = FinApplication.OEM.ListBackColor;
            m_aViewListMenu.SelectedForeColor = Color.Black;
            m_aViewListMenu.SelectedBorderColor = FinApplication.OEM.AppContrastColor;
            m_aViewListMenu.IconMarginColor = Color.FromArgb(224, 224, 224);

            // Icons and items are added in the same order, so item i uses IconIndex i and shows
            // the i-th icon. For example, the third view gets IconIndex 2, and the icon added on
            // the third pass is at position 2.
            System.Collections.IList aViews = FinApplication.Views.Views;
            for (int i = 0; i < aViews.Count; ++i)
            {
                ViewBase aView = (ViewBase)aViews[i];
                GosubListMenuItem aMenuItem = new GosubListMenuItem();
                aMenuItem.IconIndex = i;
                aMenuItem.Text = aView.ViewName;
                m_aViewListMenu.AddIcon(aView.ViewIcon);
                m_aViewListMenu.AddItem(aMenuItem);
            }
            // Called once, after all items and icons are in the menu.
            m_aViewListMenu.Layout();

            // Images are added in this order: 0 empty outbox, 1 full outbox, 2 send/receive, 3
            // home. The ImageIndex values set below and in UpdateToolbar depend on this order.
            m_aToolBarImageList = new ImageList();
            m_aToolBarImageList.Images.Add(m_aOutboxIcon);
            m_aToolBarImageList.Images.Add(m_aFullOutboxIcon);
            m_aToolBarImageList.Images.Add(m_aSendReceiveIcon);
            m_aToolBarImageList.Images.Add(m_aHomeIcon);
            // The buttons appear as home, outbox, send/receive. Home and outbox are toggle buttons
            // so their pushed state can mirror the current view in UpdateToolbar.
            m_aToolBar.Buttons.Add(m_aHomeToolBarButton);
            m_aToolBar.Buttons.Add(m_aOutboxToolBarButton);
            m_aToolBar.Buttons.Add(m_aSendReceiveToolBarButton);
            m_aHomeToolBarButton.Style = ToolBarButtonStyle.ToggleButton;
            m_aOutboxToolBarButton.Style = ToolBarButtonStyle.ToggleButton;

            // Setting Parent adds each control to the form's control collection so it is shown and
            // laid out by OnLayout.
            m_aHeader.Parent = this;
            m_aStatusBar.Parent = this;
            m_aViewListMenu.Parent = this;
            m_aToolBar.Parent = this;

            m_aToolBar.ImageList = m_aToolBarImageList;
            m_aHomeToolBarButton.ImageIndex = 3;
            m_aOutboxToolBarButton.ImageIndex = 0;
            m_aSendReceiveToolBarButton.ImageIndex = 2;

            // Handlers are attached only after every control exists. The tell-a-friend handler is
            // attached even when its item is not in the menu.
            m_aHeader.LeftClickEvent += new EventHandler(LanteNoMainForm_HeaderLeftClick);
            m_aHeader.RightClickEvent += new EventHandler(LanteNoMainForm_HeaderRightClick);
            m_aAccountMenu.Popup += new EventHandler(AccountMenu_Popup);
            m_aNewMenuItem.Click += new EventHandler(NewMenuItem_Click);
            m_aInquiryMenuItem.Click += new EventHandler(InquiryMenuItem_Click);
            m_aRemittMenuItem.Click += new EventHandler(RemittMenuItem_Click);
            m_aTransferMenuItem.Click += new EventHandler(TransferMenuItem_Click);
            m_aStandingOrderMenuItem.Click += new EventHandler(StandingOrderMenuItem_Click);
            m_aExtrasMenuItem.Popup += new EventHandler(ExtrasMenuItem_Popup);
            m_aQuitMenuItem.Click += new EventHandler(QuitMenuItem_Click);
            m_aTracesMenuItem.Click += new EventHandler(TracesMenuItem_Click);
            m_aPasswordMenuItem.Click += new EventHandler(PasswordMenuItem_Click);
            m_aOptionsMenuItem.Click += new EventHandler(OptionsMenuItem_Click);
            m_aImportMenuItem.Click += new EventHandler(ImportMenuItem_Click);
            m_aExportMenuItem.Click += new EventHandler(ExportMenuItem_Click);
            m_aLicenseMenuItem.Click += new EventHandler(LicenseMenuItem_Click);
            m_aAboutMenuItem.Click += new EventHandler(AboutMenuItem_Click);
            m_aTellaFriendMenuItem.Click += new EventHandler(TellaFriendMenuItem_Click);
            m_aUpdateMenuItem.Click += new EventHandler(UpdateMenuItem_Click);
            m_aHelpMenuItem.Click += new EventHandler(HelpMenuItem_Click);
            m_aToolBar.ButtonClick += new ToolBarButtonClickEventHandler(ToolBar_ButtonClick);
        }

        /// <summary>
        /// Shows the welcome dialog first, and Cancel ends the application. Otherwise it picks the
        /// start view. It is Home by default, and Contacts when there are no accounts or when the
        /// Contacts folder under DataPath holds at least one *.pb file. For example, with two
        /// accounts and one .pb file the form opens on Contacts.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            WelcomeForm aWelcomeForm = new WelcomeForm();
            DialogResult nResult = aWelcomeForm.ShowDialog();
            // ShowDialog does not dispose a modal form when it closes, so the welcome form is
            // disposed right after it returns.
            aWelcomeForm.Dispose(); aWelcomeForm = null;

            // Returning here skips SelectView, so no view is ever activated on this path.
            if (nResult == DialogResult.Cancel) {
                Application.Exit();
                return;
            }

            ViewID nViewID = ViewID.Home;
            if (FinApplication.Model.Accts.Count == 0) {
                nViewID = ViewID.Contacts;
            }
            // Any exception from reading the folder, such as a missing Contacts directory, is
            // ignored. The choice made from the account count then stands.
            try {
                string sContactsPath = System.IO.Path.Combine(
                  FinApplication.Model.DataPath, "Contacts");
                string[] vsDummy = System.IO.Directory.GetFiles(
                  sContactsPath, "*.pb");
                if (vsDummy.Length > 0) {
                    nViewID = ViewID.Contacts;
                }
            } catch { }
            SelectView(nViewID);
        }

        /// <summary>
        /// Deactivates and drops the current view so that later focus or activation events find no
        /// view. It then saves memos and payees. e.Cancel is never set, so closing always goes
        /// ahead.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            if (m_aCurrentView != null) {
                m_aCurrentView.DeactivateView();
                m_nCurrentViewID = ViewID.None;
                m_aCurrentView = null;
            }
            FinApplication.Model.Memos.Save();
            FinApplication.Model.Payees.Save();
        }

        protected override void OnActivated(EventArgs e)
        {
            // The lock applies only when a deactivation was recorded and the timeout is at least
            // 10 seconds. With a smaller value the check is skipped and the flag stays set. For
            // example, with a 60-second timeout and the window left 90 seconds ago, 90 > 60, so
            // the password is asked and a failed check closes the form.
            if (m_fDeactivated && FinApplication.Model.Options.IdleTimeoutSeconds >= 10) {
                // Cleared before the time test, so the next activation needs a fresh deactivation
                // before it can ask again.
                m_fDeactivated = false;
                if ((DateTime.Now - m_tDeactivateTime).TotalSeconds >
                  FinApplication.Model.Options.IdleTimeoutSeconds) { 
                    if (!VerifyPasswordForm.VerifyPassword()) {
                        Close();
                        return;
                    }
                }
            }

            // Reached on every activation that is not ended by a failed password check.
            GosubSIP.Hide();
            base.OnActivated(e);
        }

        /// <summary>
        /// Records when the window lost activation; OnActivated measures the idle time from here.
        /// </summary>
        protected override void OnDeactivate(EventArgs e)
        {
            m_fDeactivated = true;
            m_tDeactivateTime = DateTime.Now;
            base.OnDeactivate(e);
        }

        /// <summary>
        /// Passes focus on to the view list while it is showing, otherwise to the current view.
        /// Before the first view is selected, nothing else receives focus.
        /// </summary>
        protected override void OnGotFocus(EventArgs e)
        {
            if (m_aViewListMenu.Visible) {
                m_aViewListMenu.Focus();
            } else if (m_aCurrentView != null) {
                m_aCurrentView.Focus();
            }
            base.OnGotFocus(e);
        }

        /// <summary>
        /// The header takes its own height at the top, and the status bar its MinHeight at the
        /// bottom. Every view gets the same rectangle in between, so switching views only toggles
        /// visibility. For example, with height 268, header 20 and status 16, the main area is 232
        /// high at y 20 and the status bar sits at y 252.
        /// </summary>
        internal override void OnLayout(int nWidth, int nHeight)
        {
            int nHeaderHeight = m_aHeader.Height;
            int nStatusHeight = m_aStatusBar.MinHeight;
            int nMainHeight = nHeight - nHeaderHeight - nStatusHeight;

            m_aHeader.Bounds = new Rectangle(0, 0, nWidth, nHeaderHeight);
            m_aStatusBar.Bounds = new Rectangle(0, nHeaderHeight + nMainHeight, nWidth, nStatusHeight);

            Rectangle aMainBounds = new Rectangle(0, nHeaderHeight, nWidth, nMainHeight);
            foreach (ViewBase aView in FinApplication.Views.Views)
            {
                aView.Bounds = aMainBounds;
            }
        }

        /// <summary>
        /// Clears the deactivation flag so the next activation skips the idle password check,
        /// however long the window was inactive.
        /// </summary>
        internal void KeepAlive()
        {
            m_fDeactivated = false;
        }

        /// <summary>
        /// Exposes the account chosen in the account menu; it is null until one is selected.
        /// </summary>
        internal Acct CurrentAcct
        {
            get { return m_aCurrentAcct; }
        }

        internal void SetStatusText(string sText)
        {
            m_aStatusBar.Text = sText;
        }

        /// <summary>
        /// Does nothing when the requested view is already current. Otherwise it deactivates and
        /// hides the old view, fetches the new one and updates the left header. It shows the
        /// account header item only for views with AcctMenu and sets the New item from NewMenu. It
        /// then activates, shows and focuses the view. UpdateToolbar comes last because it reads
        /// the new view's SendReceiveEnabled.
        /// </summary>
        internal void SelectView(ViewID nViewID)
        {
            if (m_nCurrentViewID != nViewID) {
                if (m_aCurrentView != null) {
                    m_aCurrentView.DeactivateView();
                    m_aCurrentView.Visible = false;
                }

                m_aCurrentView = FinApplication.Views.GetView(nViewID);
                m_nCurrentViewID = nViewID;
                m_aLeftHeaderItem.Icon = m_aCurrentView.ViewIcon;
                m_aLeftHeaderItem.Text = m_aCurrentView.ViewName;

                // Setting RightHeaderItem to null removes the account drop-down for views that do
                // not use accounts. Setting it again restores the same item object.
                if (m_aCurrentView.AcctMenu) {
                  m_aHeader.RightHeaderItem = m_aRightHeaderItem;
                  _UpdateRightHeaderText();
                } else {
                  m_aHeader.RightHeaderItem = null;
                }

                m_aNewMenuItem.Enabled = m_aCurrentView.NewMenu;
                m_aCurrentView.ActivateView(this);
                m_aCurrentView.Visible = true;
                m_aCurrentView.Focus();

                UpdateToolbar();
            }
        }

        /// <summary>
        /// Reference comparison: choosing the current account again does nothing. The old account
        /// is deselected on the view before the field changes, and the new one is selected after,
        /// so the view sees both. The first call passes null as the old account.
        /// </summary>
        internal void SelectAcct(Acct aAcct)
        {
            if (m_aCurrentAcct != aAcct) {
                m_aCurrentView.DeselectAcct(m_aCurrentAcct);
                m_aCurrentAcct = aAcct;
                m_aCurrentView.SelectAcct(m_aCurrentAcct);
                _UpdateRightHeaderText();
                UpdateToolbar();
            }
        }

        /// <summary>
        /// The outbox button uses image 1 (full) when any outbox order is active, else image 0. For
        /// example, ActiveCount 3 gives index 1. Home and outbox stay pushed only while their view
        /// is current, and send/receive follows the current view's setting.
        /// </summary>
        internal void UpdateToolbar()
        {
            bool fOutboxActive = FinApplication.Model.Outbox.ActiveCount > 0;
            m_aOutboxToolBarButton.ImageIndex = fOutboxActive ? 1 : 0;
            m_aHomeToolBarButton.Pushed = (m_nCurrentViewID == ViewID.Home);
            m_aOutboxToolBarButton.Pushed = (m_nCurrentViewID == ViewID.Outbox);
            m_aSendReceiveToolBarButton.Enabled = m_aCurrentView.SendReceiveEnabled;
        }

        internal void RefreshView()
        {
            m_aCurrentView.RefreshView();
        }

        /// <summary>
        /// Modal; the form is disposed as soon as the dialog closes.
        /// </summary>
        internal void ShowTraces()
        {
            OnlineTracesForm aOnlineTracesForm = new OnlineTracesForm();
            aOnlineTracesForm.ShowDialog();
            aOnlineTracesForm.Dispose(); aOnlineTracesForm = null;
        }

        /// <summary>
        /// Runs a send/receive script for the account with the given flags, with license
        /// enforcement. Any UpdateMessage set on the script is shown after the docket dialog has
        /// closed.
        /// </summary>
        internal void SendReceive(Acct aAcct, OnlineSendReceiveFlags nFlags, string sCaption)
        {
            OnlineSendReceiveScript aScript = new OnlineSendReceiveScript(FinApplication.Model, aAcct, nFlags);
            _RunScript(aScript, sCaption, true);
            if (aScript.UpdateMessage != null) {
                FinApplication.ShowMessageBox(aScript.UpdateMessage);
            }
        }

        /// <summary>
        /// Same as SendReceive, but the script is built for a single order instead of an account.
        /// </summary>
        internal void Send(Order aOrder, string sCaption)
        {
            OnlineSendReceiveScript aScript = new OnlineSendReceiveScript(FinApplication.Model, aOrder);
            _RunScript(aScript, sCaption, true);
            if (aScript.UpdateMessage != null) {
                FinApplication.ShowMessageBox(aScript.UpdateMessage);
            }
        }

        /// <summary>
        /// Same as Send except that _RunScript skips the license check, so this order still runs
        /// when EnforceLicense would refuse.
        /// </summary>
        internal void SendLicenseOrder(Order aOrder, string sCaption)
        {
            OnlineSendReceiveScript aScript = new OnlineSendReceiveScript(
              FinApplication.Model, aOrder);
            _RunScript(aScript, sCaption, false);
            if (aScript.UpdateMessage != null) {
                FinApplication.ShowMessageBox(aScript.UpdateMessage);
            }
        }

        /// <summary>
        /// The script fills the empty aSyncAccts list while it runs. The list is handed to the
        /// model only after the docket dialog closes. There is no license check.
        /// </summary>
        internal void Sync(OnlineContact aContact, string sCaption)
        {
            ArrayList aSyncAccts = new ArrayList();
            OnlineSynchroniseScript aScript = new OnlineSynchroniseScript(
              FinApplication.Model, aContact, aSyncAccts);
            _RunScript(aScript, sCaption, false);
            FinApplication.Model.AddNewSyncAccts(aContact, aSyncAccts);
        }

        /// <summary>
        /// When fEnforceLicense is true and EnforceLicense returns false, nothing runs and no
        /// docket appears. Otherwise the docket is initialised with the caption, given to the
        /// script, and only then shown modally. The script receives the docket before it is
        /// visible.
        /// </summary>
        private void _RunScript(OnlineScript aScript, string sCaption, bool fEnforceLicense)
        {
            if (fEnforceLicense && !FinApplication.License.EnforceLicense(
              FinApplication.Model.CreationDate)) {
                return;
            }
            OnlineDocketForm aDocketForm = _GetDocket();
            aDocketForm.Init(sCaption);
            aScript.RunScript(aDocketForm);
            aDocketForm.ShowDialog();
        }

        /// <summary>
        /// The first call creates the docket under a wait cursor, and later calls return the same
        /// instance. The finally block restores the default cursor even when construction throws.
        /// </summary>
        private OnlineDocketForm _GetDocket()
        {
            if (m_aOnlineDocketForm == null) {
                Cursor.Current = Cursors.WaitCursor;
                try {
                    OnlineContacts aList = FinApplication.Model.Contacts;
                    m_aOnlineDocketForm = new OnlineDocketForm();
                } finally {
                    Cursor.Current = Cursors.Default;
                }
            }
            return m_aOnlineDocketForm;
        }

        /// <summary>
        /// Returns null when no account supports the order (GetOrderingCustAcctList has already
        /// shown an error) or when the dialog is not closed with OK. Otherwise it returns the
        /// filled remittance with its text key set before the dialog opens.
        /// </summary>
        internal FinRemitt CreateRemittDialog()
        {
            string[] vsAccountNames = GetOrderingCustAcctList("SingRemitt");
            if (vsAccountNames == null) {
                return null;
            }

            FinRemitt aRemitt = new FinRemitt();
            aRemitt.TextKey = "51";

            RemittForm aRemittForm = new RemittForm(this, false);
            DialogResult nResult = aRemittForm.ShowRemitt(vsAccountNames, aRemitt, BaseForm.FormMode.New);
            aRemittForm.Dispose(); aRemittForm = null;

            if (nResult != DialogResult.OK) {
                return null;
            }
            return aRemitt;
        }

        /// <summary>
        /// Same flow as CreateRemittDialog, but for direct debits. It uses a different order tag
        /// and text key, and passes true instead of false to RemittForm.
        /// </summary>
        internal FinRemitt CreateDebitDialog()
        {
            string[] vsAccountNames = GetOrderingCustAcctList("SingDirDeb");
            if (vsAccountNames == null) {
                return null;
            }

            FinRemitt aRemitt = new FinRemitt();
            aRemitt.TextKey = "05";

            RemittForm aRemittForm = new RemittForm(this, true);
            DialogResult nResult = aRemittForm.ShowRemitt(vsAccountNames, aRemitt, BaseForm.FormMode.New);
            aRemittForm.Dispose(); aRemittForm = null;

            if (nResult != DialogResult.OK) {
                return null;
            }
            return aRemitt;
        }

        /// <summary>
        /// Finds the local account whose number and bank code match the remittance's ordering
        /// account, with "DE" passed as the country. The edit dialog opens only if that account
        /// exists and supports SingRemitt; otherwise an error is shown and false returned. In edit
        /// mode no account list is passed.
        /// </summary>
        internal bool EditRemittDialog(FinRemitt aRemitt)
        {
            bool fOrderAvail = false;
            Cursor.Current = Cursors.WaitCursor;
            try {
                Acct aAcct = FinApplication.Model.Accts.GetAcctByAcctNo("DE", 
                  aRemitt.OrderingCustAcct.AcctNo, aRemitt.OrderingCustAcct.BankCode);
                if (aAcct != null) {
                    fOrderAvail = FinApplication.Model.AcctSupptsOrder(aAcct, "SingRemitt");
                }
            } finally {
                Cursor.Current = Cursors.Default;
            }
            if (!fOrderAvail) {
                FinApplication.ShowError("MainForm_NoRemittAcct");
                return false;
            }

            RemittForm aRemittForm = new RemittForm(this, false);
            DialogResult nResult = aRemittForm.ShowRemitt(null, aRemitt, BaseForm.FormMode.Edit);
            aRemittForm.Dispose(); aRemittForm = null;

            return nResult == DialogResult.OK;
        }

        internal AcctSto CreateStandingOrderDialog()
        {
            // Created before the account check, so it is simply discarded when no account supports
            // the order.
            AcctSto aSto = new AcctSto();

            string[] vsAccountNames = GetOrderingCustAcctList("SetupStandingOrder");
            if (vsAccountNames == null) {
                return null;
            }

            StandingOrderForm aStoForm = new StandingOrderForm(this);
            DialogResult nResult = aStoForm.ShowSto(vsAccountNames, aSto, BaseForm.FormMode.New);
            aStoForm.Dispose(); aStoForm = null;

            if (nResult != DialogResult.OK) {
                return null;
            }
            return aSto;
        }

        /// <summary>
        /// Edits only when the given account supports ModifyStandingOrder; otherwise it shows an
        /// error and returns false. Returns true only when the dialog closes with OK.
        /// </summary>
        internal bool EditStandingOrderDialog(Acct aAcct, AcctSto aSto)
        {
            bool fOrderAvail = false;
            Cursor.Current = Cursors.WaitCursor;
            try {
                fOrderAvail = FinApplication.Model.AcctSupptsOrder(aAcct, "ModifyStandingOrder");
            } finally {
                Cursor.Current = Cursors.Default;
            }
            if (!fOrderAvail) {
                FinApplication.ShowError("MainForm_NoModifyStoAcct");
                return false;
            }

            StandingOrderForm aStoForm = new StandingOrderForm(this);
            DialogResult nResult = aStoForm.ShowSto(null, aSto, BaseForm.FormMode.Edit);
            aStoForm.Dispose(); aStoForm = null;

            return nResult == DialogResult.OK;
        }

        /// <summary>
        /// Creates a remittance and posts it on the current account. A non-null ScheduledDate
        /// selects the postdated order and outbox state, otherwise the immediate ones. The outbox
        /// ID is stored on the new payment entry so the entry and its outbox order are linked.
        /// </summary>
        internal void Remitt()
        {
            FinRemitt aRemitt = CreateRemittDialog();
            if (aRemitt == null) {
                return;
            }

            bool fPostdated = !aRemitt.ScheduledDate.IsNull;
            string sOutboxID;
            if (fPostdated) {
                sOutboxID = FinApplication.Model.Outbox.PostRemittOrder(
                  m_aCurrentAcct, aRemitt, "SubmitPostdatedSingRemitt",
                  Txt.Get("MainForm_PostdatedPrefix") + 
                  Model.ToTitleCaps(aRemitt.PayeePayerName1));
            } else {
                sOutboxID = FinApplication.Model.Outbox.PostRemittOrder(
                  m_aCurrentAcct, aRemitt, "SingRemitt",
                  Txt.Get("MainForm_SingRemittPrefix") + 
                  Model.ToTitleCaps(aRemitt.PayeePayerName1));
            }

            // The second constructor argument is true here and false in Debit and for the
            // destination entry in Reclass.
            AcctPaymt aPaymt = new AcctPaymt(aRemitt, true);
            aPaymt.State = fPostdated ? AcctPaymtState.OutboxPostdatedRemitt : 
              AcctPaymtState.OutboxRemitt;
            aPaymt.OutboxID = sOutboxID;
            m_aCurrentAcct.Paymts.Add(aPaymt);
            m_aCurrentAcct.SaveAll();

            FinApplication.PlaySound("cash");
            UpdateToolbar();
            m_aCurrentView.RefreshView();
        }

        /// <summary>
        /// Like Remitt, but with no postdated branch: every debit is posted as an immediate
        /// SingDirDeb order and gets the OutboxRemitt state.
        /// </summary>
        internal void Debit()
        {
            FinRemitt aRemitt = CreateDebitDialog();
            if (aRemitt == null) {
                return;
            }

            string sOutboxID = FinApplication.Model.Outbox.PostRemittOrder(
              m_aCurrentAcct, aRemitt, "SingDirDeb",
              Txt.Get("MainForm_SingDirDebPrefix") + 
              Model.ToTitleCaps(aRemitt.PayeePayerName1));

            AcctPaymt aPaymt = new AcctPaymt(aRemitt, false);
            aPaymt.State = AcctPaymtState.OutboxRemitt;
            aPaymt.OutboxID = sOutboxID;
            m_aCurrentAcct.Paymts.Add(aPaymt);
            m_aCurrentAcct.SaveAll();

            FinApplication.PlaySound("cash");
            UpdateToolbar();
            m_aCurrentView.RefreshView();
        }

        /// <summary>
        /// Turns an existing payment entry into a remittance order. The entry is already in the
        /// account's list, so it is updated and saved, not added. A payment dated after today is
        /// scheduled; one dated today or earlier is sent immediately. For example, a payment dated
        /// tomorrow gets that ScheduledDate and becomes a postdated order.
        /// </summary>
        internal void RemittPaymt(Acct aAcct, AcctPaymt aPaymt)
        {
            FinRemitt aRemitt = aPaymt.Remitt;

            aRemitt.OrderingCustAcct = new FinAcct(aAcct.AcctNo, "280", aAcct.BankCode);
            if (aPaymt.Date > DateTime.Today) {
                aRemitt.ScheduledDate = new SwiftDate(aPaymt.Date);
            } else {
                aRemitt.ScheduledDate = SwiftDate.NullDate;
            }
            aRemitt.TextKey = "51";

            // These remittance fields are set before the dialog. When it is cancelled, the method
            // returns without posting, saving or notifying the payment.
            if (!EditRemittDialog(aRemitt)) {
                return;
            }
            // Called only after the dialog returns OK, so the payment is told of the change before
            // its date and state are reset below.
            aPaymt.RemittChanged();

            // The edited schedule decides the payment's date. No ScheduledDate means today and an
            // immediate order, otherwise the scheduled date and a postdated order.
            bool fPostdated;
            if (aRemitt.ScheduledDate.IsNull) {
                aPaymt.Date = DateTime.Today;
                fPostdated = false;
            } else {
                aPaymt.Date = aRemitt.ScheduledDate.ToDateTime();
                fPostdated = true;
            }

            string sOutboxID;
            if (fPostdated) {
                sOutboxID = FinApplication.Model.Outbox.PostRemittOrder(
                  aAcct, aRemitt, "SubmitPostdatedSingRemitt",
                  Txt.Get("MainForm_PostdatedPrefix") + 
                  Model.ToTitleCaps(aPaymt.PayeePayerName));
            } else {
                sOutboxID = FinApplication.Model.Outbox.PostRemittOrder(
                  aAcct, aRemitt, "SingRemitt",
                  Txt.Get("MainForm_SingRemittPrefix") + 
                  Model.ToTitleCaps(aPaymt.PayeePayerName));
            }

            aPaymt.State = fPostdated ? AcctPaymtState.OutboxPostdatedRemitt : 
              AcctPaymtState.OutboxRemitt;
            aPaymt.OutboxID = sOutboxID;

            // Only payments carrying the Reminder flag complete their Outlook reminder.
            if ((aPaymt.Flags & AcctPaymtFlags.Reminder) != 0) {
                PocketOutlook.CompleteOutlookReminder(aPaymt);
            }

            aAcct.SaveAll();

            FinApplication.PlaySound("cash");
            UpdateToolbar();
            m_aCurrentView.RefreshView();
        }

        /// <summary>
        /// Three checks must pass before anything is posted: the account supports
        /// CancelPostdatedSingRemitt, the payment has an order ID, and the user answers OK. Any
        /// failure leaves the payment unchanged. The cancel order reuses the payment's existing
        /// remittance.
        /// </summary>
        internal void CancelPostdatedSingRemitt(Acct aAcct, AcctPaymt aPaymt)
        {
            if (!FinApplication.Model.AcctSupptsOrder(aAcct, "CancelPostdatedSingRemitt")) {
                FinApplication.ShowError("MainForm_CannotCancelRemitt");
                return;
            }
            if (!aPaymt.HaveOrderID) {
                FinApplication.ShowError("MainForm_NoPaymtOrderID");
                return;
            }

            if (FinApplication.ShowMessage("MainForm_ConfirmCancelRemitt") != DialogResult.OK) {
                return;
            }

            string sOutboxID = FinApplication.Model.Outbox.PostRemittOrder(
              aAcct, aPaymt.Remitt, "CancelPostdatedSingRemitt",
              Txt.Get("MainForm_CancelPostdatedSingRemittPrefix") + 
              Model.ToTitleCaps(aPaymt.PayeePayerName));

            aPaymt.State = AcctPaymtState.OutboxCancelPostdatedRemitt;
            aPaymt.OutboxID = sOutboxID;

            aAcct.SaveAll();

            FinApplication.PlaySound("cash");
            UpdateToolbar();
            m_aCurrentView.RefreshView();
        }

        /// <summary>
        /// Posts the new standing order on the current account and adds it to the account's
        /// standing orders. Only the Stos list is saved here, not the whole account.
        /// </summary>
        internal void StandingOrder()
        {
            AcctSto aSto = CreateStandingOrderDialog();
            if (aSto == null) {
                return;
            }

            string sOutboxID = FinApplication.Model.Outbox.PostRemittOrder(
              m_aCurrentAcct, aSto.Sto, "SetupStandingOrder",
              Txt.Get("MainForm_StoPrefix") + Model.ToTitleCaps(aSto.PayeeName));

            aSto.State = AcctStoState.OutboxSetupSto;
            aSto.OutboxID = sOutboxID;
            m_aCurrentAcct.Stos.Add(aSto);
            m_aCurrentAcct.Stos.Save();

            FinApplication.PlaySound("cash");
            UpdateToolbar();
            m_aCurrentView.RefreshView();
        }

        /// <summary>
        /// Requires an order ID and calls Reschedule before the edit dialog opens. After OK, when
        /// the account's contact has the order parameter First_ScheduledDate_Mod equal to exactly
        /// "true", the first execution date is set to the scheduled date. A missing contact or any
        /// other value skips this.
        /// </summary>
        internal void ModifyStandingOrder(Acct aAcct, AcctSto aSto)
        {
            if (!aSto.HaveOrderID) {
                FinApplication.ShowError("MainForm_NoStoOrderID");
                return;
            }

            aSto.Reschedule();
            if (!EditStandingOrderDialog(aAcct, aSto)) {
                return;
            }

            OnlineContact aContact = FinApplication.Model.Contacts.FindContact(
              aAcct.ContactName);
            if (aContact != null) {
                string sFirst = aContact.GetOrderParameter("ModifyStandingOrder",
                  "First_ScheduledDate_Mod");
                if (sFirst == "true") {
                    aSto.ExecuteFirstTimeOn = aSto.ScheduledDate;
                }
            }

            string sOutboxID = FinApplication.Model.Outbox.PostRemittOrder(
              aAcct, aSto.Sto, "ModifyStandingOrder",
              Txt.Get("MainForm_ModifyStoPrefix") + 
              Model.ToTitleCaps(aSto.PayeeName));

            aSto.State = AcctStoState.OutboxModifySto;
            aSto.OutboxID = sOutboxID;

            aAcct.SaveAll();

            FinApplication.PlaySound("cash");
            UpdateToolbar();
            m_aCurrentView.RefreshView();
        }

        /// <summary>
        /// Guarded like CancelPostdatedSingRemitt: the order must be supported, the standing order
        /// must have an ID and the user must confirm with OK. Only then is the cancel order posted
        /// and the state changed.
        /// </summary>
        internal void CancelStandingOrder(Acct aAcct, AcctSto aSto)
        {
            if (!FinApplication.Model.AcctSupptsOrder(aAcct, "CancelStandingOrder")) {
                FinApplication.ShowError("MainForm_CannotCancelStandingOrder");
                return;
            }
            if (!aSto.HaveOrderID) {
                FinApplication.ShowError("MainForm_NoStoOrderID");
                return;
            }

            if (FinApplication.ShowMessage("MainForm_ConfirmCancelStandingOrder") 
              != DialogResult.OK) {
                return;
            }

            string sOutboxID = FinApplication.Model.Outbox.PostRemittOrder(
              aAcct, aSto.Sto, "CancelStandingOrder",
              Txt.Get("MainForm_CancelStandingOrderPrefix") + 
              Model.ToTitleCaps(aSto.PayeeName));

            aSto.State = AcctStoState.OutboxCancelSto;
            aSto.OutboxID = sOutboxID;

            aAcct.SaveAll();

            FinApplication.PlaySound("cash");
            UpdateToolbar();
            m_aCurrentView.RefreshView();
        }

        /// <summary>
        /// Moves money between two local accounts, so at least two are required. The dialog gets
        /// every account name as a possible destination and the accounts that support SingRemitt or
        /// Reclassification as the source. A null remittance from the dialog means it was
        /// cancelled.
        /// </summary>
        internal void Reclass()
        {
            Accts aAccts = FinApplication.Model.Accts;
            int nAccts = aAccts.Count;
            if (nAccts < 2) {
                FinApplication.ShowError("MainForm_ReclassOneAcct");
                return;
            }

            string[] vsAccountNames = new string[nAccts];
            for (int i = 0; i < nAccts; ++i) {
                vsAccountNames[i] = aAccts.GetAcct(i).AcctName;
            }
          
            string[] vsOrderingCustAccounts = GetOrderingCustAcctList("SingRemitt", 
              "Reclassification");
            if (vsOrderingCustAccounts == null) {
                return;
            }

            ReclassForm aReclassForm = new ReclassForm(this);
            FinRemitt aRemitt = aReclassForm.NewReclass(vsOrderingCustAccounts, vsAccountNames);
            aReclassForm.Dispose(); aReclassForm = null;

            if (aRemitt == null) {
                return;
            }

            // The destination is found by the payee account the user chose in the dialog.
            Acct aDestAcct = FinApplication.Model.Accts.GetAcctByAcctNo("DE", 
              aRemitt.PayeePayerAcct.AcctNo, aRemitt.PayeePayerAcct.BankCode);
            // The holder name passes through Model.Trim with 27. When that returns null, a fixed
            // text is used as the payee name instead.
            string sDestName = Model.Trim(aDestAcct.AcctHolderName, 27);
            if (sDestName == null) {
                sDestName = Txt.Get("MainForm_ReclassPayeeName");
            }

            aRemitt.PayeePayerName1 = sDestName;
            aRemitt.TextKey = "51";

            string sOrderName;
            // The Reclassification order is used only when both accounts share a contact and the
            // current account supports it; otherwise an ordinary SingRemitt is posted. For
            // example, two accounts under the same contact with support give Reclassification.
            if (m_aCurrentAcct.ContactName == aDestAcct.ContactName && 
              FinApplication.Model.AcctSupptsOrder(m_aCurrentAcct, "Reclassification")) {
                sOrderName = "Reclassification";
            } else {
                sOrderName = "SingRemitt";
            }

            string sOutboxID = FinApplication.Model.Outbox.PostRemittOrder(
              m_aCurrentAcct, aRemitt, sOrderName, Txt.Get("MainForm_Reclass"));

            AcctPaymt aPaymt = new AcctPaymt(aRemitt, true);
            aPaymt.State = AcctPaymtState.OutboxRemitt;
            aPaymt.OutboxID = sOutboxID;

            // Mirror entry for the destination account: ordering and payee accounts are swapped,
            // and names, purpose and amount are copied. It stays Local and is never posted to the
            // outbox.
            FinRemitt aDestRemitt = new FinRemitt();
            aDestRemitt.OrderingCustAcct = aPaymt.Remitt.PayeePayerAcct;
            aDestRemitt.PayeePayerAcct = aPaymt.Remitt.OrderingCustAcct;
            aDestRemitt.PayeePayerName1 = aPaymt.Remitt.PayeePayerName1;
            aDestRemitt.PayeePayerName2 = aPaymt.Remitt.PayeePayerName2;
            aDestRemitt.PaymtPurpose = aPaymt.Remitt.PaymtPurpose;
            aDestRemitt.Amount = aPaymt.Remitt.Amount;
            aDestRemitt.TextKey = "20";

            AcctPaymt aDestPaymt = new AcctPaymt(aDestRemitt, false);
            aDestPaymt.State = AcctPaymtState.Local;

            // The source account is saved before the destination, each with its own new entry.
            m_aCurrentAcct.Paymts.Add(aPaymt);
            m_aCurrentAcct.SaveAll();
            aDestAcct.Paymts.Add(aDestPaymt);
            aDestAcct.SaveAll();

            FinApplication.PlaySound("cash");
            UpdateToolbar();
            m_aCurrentView.RefreshView();
        }

        /// <summary>
        /// The order tags are passed straight to the model under a wait cursor. When no account
        /// qualifies, the error is shown here and null returned, so callers only need to stop.
        /// </summary>
        internal string[] GetOrderingCustAcctList(params string[] vsOrderTags)
        {
            string[] vsOrderingCustAccounts = null;

            Cursor.Current = Cursors.WaitCursor;
            try {
                vsOrderingCustAccounts = FinApplication.Model.GetOrderingCustAcctList(vsOrderTags);
            } finally {
                Cursor.Current = Cursors.Default;
            }
            if (vsOrderingCustAccounts == null) {
                FinApplication.ShowError("MainForm_NoOrderAcct");
            }
            return vsOrderingCustAccounts;
        }

        /// <summary>
        /// The left header shows the view-menu caption while the list is open, and the current view
        /// is preselected. The menu opens at y 20 unless it would pass the form's bottom, in which
        /// case it is moved up. For example, with Height 300 and menu height 290, 20 + 290 &gt;
        /// 300, so the top becomes 10.
        /// </summary>
        private void LanteNoMainForm_HeaderLeftClick(object sender, EventArgs e)
        {
            m_aLeftHeaderItem.Icon = null;
            m_aLeftHeaderItem.Text = Txt.Get("MainForm_ViewMenu");
            int nInitialViewIndex = FinApplication.Views.GetViewIndex(m_nCurrentViewID);
            m_aViewListMenu.SelectedItem = nInitialViewIndex;
            int nMenuTop = 20;
            if (nMenuTop + m_aViewListMenu.Height > Height) {
                nMenuTop = Height - m_aViewListMenu.Height;
            }
            m_aViewListMenu.Location = new Point(1, nMenuTop);
            int nIndex = m_aViewListMenu.GetSelection();
            // A negative index or the view already shown only restores the header icon and text;
            // any other index switches view.
            if (nIndex < 0 || nIndex == nInitialViewIndex) { 
                if (m_aCurrentView != null) {
                    m_aLeftHeaderItem.Icon = m_aCurrentView.ViewIcon;
                    m_aLeftHeaderItem.Text = m_aCurrentView.ViewName;
                }
            } else {
                SelectView(FinApplication.Views.GetViewID(nIndex));
            }
        }

        /// <summary>
        /// Shows the account-menu caption while the menu is open at the top right. After Show
        /// returns, _UpdateRightHeaderText puts the account name back.
        /// </summary>
        private void LanteNoMainForm_HeaderRightClick(object sender, EventArgs e)
        {
            m_aRightHeaderItem.Text = Txt.Get("MainForm_AcctMenu");
            m_aAccountMenu.Show(this, new Point(Width - 1, 20));
            _UpdateRightHeaderText();
        }

        /// <summary>
        /// Rebuilds the items on every popup so added, removed or renamed accounts appear. The
        /// current account is found by reference and gets the check mark.
        /// </summary>
        private void AccountMenu_Popup(object sender, EventArgs e)
        {
            m_aAccountMenu.MenuItems.Clear();
            foreach (Acct aAcct in FinApplication.Model.Accts.AcctsList) {
                MenuItem aMenuItem = new MenuItem();
                aMenuItem.Text = aAcct.AcctName;
                aMenuItem.Checked = (aAcct == m_aCurrentAcct);
                aMenuItem.Click += new EventHandler(AccountMenu_Click);
                m_aAccountMenu.MenuItems.Add(aMenuItem);
            }
        }

        /// <summary>
        /// The account is looked up again by the menu item's displayed name, not kept as a
        /// reference on the item.
        /// </summary>
        private void AccountMenu_Click(object sender, EventArgs e)
        {
           MenuItem aMenuItem = (MenuItem)sender;
           Acct aSelAcct = FinApplication.Model.Accts.GetAcctByName(aMenuItem.Text);
           SelectAcct(aSelAcct);
        }

        private void NewMenuItem_Click(object sender, EventArgs e)
        {
            m_aCurrentView.New();
        }

        /// <summary>
        /// Always runs the Home view's send/receive, whichever view is shown, then refreshes the
        /// current view and toolbar.
        /// </summary>
        private void InquiryMenuItem_Click(object sender, EventArgs e)
        {
            ViewBase aHomeView = FinApplication.Views.GetView(ViewID.Home);
            aHomeView.SendReceive();
            m_aCurrentView.RefreshView();
            UpdateToolbar();
        }

        private void RemittMenuItem_Click(object sender, EventArgs e)
        {
            Remitt();
        }

        private void DebitMenuItem_Click(object sender, EventArgs e)
        {
            Debit();
        }

        private void TransferMenuItem_Click(object sender, EventArgs e)
        {
            Reclass();
        }

        private void StandingOrderMenuItem_Click(object sender, EventArgs e)
        {
            StandingOrder();
        }

        /// <summary>
        /// Recomputed each time the Extras menu opens, so Export is enabled only while at least one
        /// account exists.
        /// </summary>
        private void ExtrasMenuItem_Popup(object sender, EventArgs e)
        {
            m_aExportMenuItem.Enabled = FinApplication.Model.Accts.Count > 0;
        }

        /// <summary>
        /// Asks only when outbox orders are still active. Only a No answer cancels; any other
        /// result goes on to close the form.
        /// </summary>
        private void QuitMenuItem_Click(object sender, EventArgs e)
        {
            if (FinApplication.Model.Outbox.ActiveCount > 0) {
                DialogResult nMessageResult = FinApplication.ShowMessage("MainForm_QueryOutboxExit");
                if (nMessageResult == DialogResult.No) {
                    return;
                }
            }
            Close();
        }

        private void TracesMenuItem_Click(object sender, EventArgs e)
        {
            ShowTraces();
        }

        /// <summary>
        /// The TAN lists view is refreshed afterwards because it is the only view this method
        /// refreshes when the dialog closes.
        /// </summary>
        private void PasswordMenuItem_Click(object sender, EventArgs e)
        {
            PasswordForm aPasswordForm = new PasswordForm();
            aPasswordForm.ShowDialog();
            aPasswordForm.Dispose(); aPasswordForm = null;
            if (m_nCurrentViewID == ViewID.TanLists) {
                m_aCurrentView.RefreshView();
            }
        }

        /// <summary>
        /// On OK the current view is deactivated and activated again so it can pick up the new
        /// options. SelectView cannot do this because it ignores the current ID.
        /// </summary>
        private void OptionsMenuItem_Click(object sender, EventArgs e)
        {
            OptionsForm aOptionsForm = new OptionsForm();
            DialogResult nResult = aOptionsForm.ShowOptions();
            aOptionsForm.Dispose(); aOptionsForm = null;

            if (nResult == DialogResult.OK) {
                m_aCurrentView.DeactivateView();
                m_aCurrentView.ActivateView(this);
                m_aCurrentView.Focus();
            }
        }

        /// <summary>
        /// Import enforces the license first, and a refusal stops it. Export below has no such
        /// check.
        /// </summary>
        private void ImportMenuItem_Click(object sender, EventArgs e)
        {
            if (!FinApplication.License.EnforceLicense(FinApplication.Model.CreationDate)) {
                return;
            }
            
            ImportForm aImportForm = new ImportForm();
            aImportForm.Import(m_aCurrentAcct);
            m_aCurrentView.RefreshView();
        }

        /// <summary>
        /// Exports from the current account.
        /// </summary>
        private void ExportMenuItem_Click(object sender, EventArgs e)
        {
            ExportForm aExportForm = new ExportForm();
            aExportForm.Export(m_aCurrentAcct);
        }

        private void LicenseMenuItem_Click(object sender, EventArgs e)
        {
            LicenseForm aLicenseForm = new LicenseForm();
            aLicenseForm.ShowLicense();
            aLicenseForm.Dispose();
        }

        private void AboutMenuItem_Click(object sender, EventArgs e)
        {
            AboutForm aAboutForm = new AboutForm();
            aAboutForm.ShowDialog();
            aAboutForm.Dispose(); aAboutForm = null;
        }

        private void TellaFriendMenuItem_Click(object sender, EventArgs e)
        {
            SMTellaFriendForm aForm = new SMTellaFriendForm();
            aForm.ShowDialog();
            aForm.Dispose(); aForm = null;
        }

        private void UpdateMenuItem_Click(object sender, EventArgs e)
        {
            SMCheckUpdate aForm = new SMCheckUpdate();
            aForm.CheckUpdateNow();
        }

        /// <summary>
        /// The help target is the OEM base name plus ".htm#" plus the view's help name. For
        /// example, a base name "App" and help name "home" give "App.htm#home".
        /// </summary>
        private void HelpMenuItem_Click(object sender, EventArgs e)
        {
            GosubShell.ShowHelp(FinApplication.OEM.AppBaseName + ".htm#" + 
              m_aCurrentView.ViewHelpName);
        }

        /// <summary>
        /// Clicking a toggle button flips its pushed state. When its view is already current, the
        /// button is pushed again so it stays down. Send/receive runs on the current view and then
        /// refreshes the view and toolbar.
        /// </summary>
        private void ToolBar_ButtonClick(object sender, ToolBarButtonClickEventArgs e)
        {
            if (e.Button == m_aHomeToolBarButton) {
                if (m_nCurrentViewID != ViewID.Home) {
                    SelectView(ViewID.Home);
                } else {
                    m_aHomeToolBarButton.Pushed = true;
                }
            } else if (e.Button == m_aOutboxToolBarButton) {
                if (m_nCurrentViewID != ViewID.Outbox) {
                    SelectView(ViewID.Outbox);
                } else {
                    m_aOutboxToolBarButton.Pushed = true;
                }
            } else if (e.Button == m_aSendReceiveToolBarButton) {
                m_aCurrentView.SendReceive();
                m_aCurrentView.RefreshView();
                UpdateToolbar();
            }
        }

        /// <summary>
        /// Shows the account-menu caption while no account is selected, otherwise the current
        /// account's name.
        /// </summary>
        private void _UpdateRightHeaderText()
        {
            if (m_aCurrentAcct == null) {
                m_aRightHeaderItem.Text = Txt.Get("MainForm_AcctMenu");
            } else {
                m_aRightHeaderItem.Text = m_aCurrentAcct.AcctName;
            }
        }
    }
    #endregion
}
