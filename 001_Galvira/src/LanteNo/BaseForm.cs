/*
 * Base dialog for viewing or editing one record: a text header above a GosubForm field editor, a
 * mode-dependent menu and an optional Prev/Next toolbar. A subclass adds items and overrides the
 * hooks, then calls ShowForm. ShowForm sets the mode, clears and refills the items, then shows the
 * form modally. The Done and Cancel menu items record a result and close the form. OnClosing then
 * decides the final outcome: view modes always report Cancel, while edit modes must pass item
 * validation, OnValidate and OnFormOK, or the close is cancelled. ShowForm returns that recorded
 * result rather than ShowDialog's own return value.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing;
using Galvira.Gosub;

namespace Galvira.LanteNo
{
    internal abstract class BaseForm : LayoutForm
    {
        #region Declarations

        private GosubTextHeader m_aTextHeader;
        private GosubForm m_aForm;

        private MainMenu m_aMainMenu;
        private MenuItem m_aEditMenuItem, m_aDoneMenuItem, m_aCancelMenuItem;
        
        private ToolBar m_aToolBar;
        private ToolBarButton m_aPrevToolBarButton;
        private ToolBarButton m_aNextToolBarButton;
        private ImageList m_aToolBarImageList;

        internal enum FormMode
        {
            Show,
            ShowMayEdit,
            Edit,
            New
        }

        /// <summary>
        /// Holds the current mode. It is set only through _SetFormMode, which keeps the read-only
        /// state, menu and toolbar buttons consistent with it.
        /// </summary>
        private FormMode m_nFormMode;

        /// <summary>
        /// This is the result that ShowForm returns. The menu handlers set it, and OnClosing may
        /// turn it from OK into Cancel.
        /// </summary>
        private DialogResult m_nRealDialogResult;

        private string m_sHelpLink;

        #endregion

        #region Constructor

        /// <summary>
        /// Passing true makes LayoutForm follow the input panel, so when that panel is enabled the
        /// layout uses its visible desktop area.
        /// </summary>
        internal BaseForm(string sHeader, string sHelpLink,
            bool fToolBar) : base(true)
        {
            _InitComponents(fToolBar);

            GosubEditMenu.UndoText = Txt.Get("Undo");
            GosubEditMenu.CutText = Txt.Get("Cut");
            GosubEditMenu.CopyText = Txt.Get("Copy");
            GosubEditMenu.PasteText = Txt.Get("Paste");
            GosubEditMenu.ClearText = Txt.Get("Clear");
            GosubEditMenu.SelectAllText = Txt.Get("SelectAll");

            m_sHelpLink = sHelpLink;

            m_aTextHeader.Text = sHeader;
            m_aTextHeader.HelpButton = (m_sHelpLink != null);

            // A null link hides the header's help button and leaves the Help event unsubscribed.
            if (m_sHelpLink != null)
            {
                m_aTextHeader.RightMargin = 3;
                m_aTextHeader.Help += new EventHandler(TextHeader_Help);
            }
        }

        #endregion

        #region Internal properties

        /// <summary>
        /// This has no effect when the form was built without a toolbar. NextButtonEnabled behaves
        /// the same way.
        /// </summary>
        internal bool PrevButtonEnabled
        {
            set
            {
                if (m_aPrevToolBarButton != null)
                    m_aPrevToolBarButton.Enabled = value;
            }
        }

        internal bool NextButtonEnabled
        {
            set
            {
                if (m_aNextToolBarButton != null)
                    m_aNextToolBarButton.Enabled = value;
            }
        }

        #endregion

        #region Protected properties

        protected GosubForm Form
        {
            get
            {
                return (m_aForm);
            }
        }

        protected string Header
        {
            get
            {
                return (m_aTextHeader.Text);
            }
            set
            {
                m_aTextHeader.Text = value;
            }
        }

        #endregion

        #region Protected methods

        protected void AddFormItem(GosubFormItem aFormItem)
        {
            m_aForm.AddItem(aFormItem);
        }

        /// <summary>
        /// The mode must be set before filling, because the mode chooses which fill hook runs. New
        /// calls OnFillDefaults, and every other mode calls OnFillValues.
        /// </summary>
        protected DialogResult ShowForm(FormMode nFormMode)
        {
            _SetFormMode(nFormMode);

            m_aForm.ClearAllItems();
            if (m_nFormMode == FormMode.New)
            {
                OnFillDefaults();
            }
            else
            {
                OnFillValues();
            }

            // The fonts are re-read from the options on each call, so changes made since
            // construction take effect.
            m_aForm.SubHeaderFont = FinApplication.Model.Options.BoldFont;
            m_aForm.LabelFont = FinApplication.Model.Options.SmallFont;
            m_aForm.ValueFont = FinApplication.Model.Options.RegularFont;

            // Starting at OK means a close that uses neither menu item still goes through
            // edit-mode validation and saving in OnClosing.
            m_nRealDialogResult = DialogResult.OK;
            ShowDialog();

            return (m_nRealDialogResult);
        }

        #endregion

        #region Private event handlers

        private void EditMenuItem_Click(object sender, EventArgs e)
        {
            // Edit is only reachable from ShowMayEdit. Switching swaps the menu to Done/Cancel,
            // makes the fields writable and removes the toolbar buttons.
            if (m_nFormMode == FormMode.ShowMayEdit)
            {
                _SetFormMode(FormMode.Edit);
            }
        }

        private void DoneMenuItem_Click(object sender, EventArgs e)
        {
            m_nRealDialogResult = DialogResult.OK;
            // Setting DialogResult closes the modal form, and that runs OnClosing.
            DialogResult = DialogResult.OK;
        }

        private void CancelMenuItem_Click(object sender, EventArgs e)
        {
            m_nRealDialogResult = DialogResult.Cancel;
            DialogResult = DialogResult.Cancel;
        }

        private void TextHeader_Help(object sender, EventArgs e)
        {
            if (m_sHelpLink != null)
            {
                // The help target is the application's base name plus ".htm#" plus the link. For
                // example, the link "edit" opens "<AppBaseName>.htm#edit".
                GosubShell.ShowHelp(FinApplication.OEM.AppBaseName +
                    ".htm#" + m_sHelpLink);
            }
        }

        private void ToolBar_ButtonClick(object sender, ToolBarButtonClickEventArgs e)
        {
            // Navigation is ignored while editing. In those modes _SetFormMode also removes the
            // buttons from the toolbar.
            if (m_nFormMode == FormMode.Show ||
                m_nFormMode == FormMode.ShowMayEdit)
            {
                if (e.Button == m_aPrevToolBarButton)
                {
                    // The item selection is cleared before the subclass moves to another record.
                    m_aForm.SelectedItem = -1;
                    OnFormPrevious();
                }
                else if (e.Button == m_aNextToolBarButton)
                {
                    m_aForm.SelectedItem = -1;
                    OnFormNext();
                }
            }
        }

        #endregion

        #region Protected overridden methods

        protected override void OnActivated(EventArgs e)
        {
            FinApplication.Controller.KeepAlive();
            base.OnActivated(e);
        }

        protected override void OnGotFocus(EventArgs e)
        {
            // Focus that reaches the dialog is passed on to the field editor.
            m_aForm.Focus();
            base.OnGotFocus(e);
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            Cursor.Current = Cursors.WaitCursor;

            m_aForm.Finish();

            // In view modes nothing is validated or saved. The caller gets Cancel even when the
            // form is closed with Done.
            if (m_nFormMode == FormMode.Show ||
                m_nFormMode == FormMode.ShowMayEdit)
            {
                if (m_nRealDialogResult == DialogResult.OK)
                    m_nRealDialogResult = DialogResult.Cancel;
            }
            else if (m_nRealDialogResult != DialogResult.Cancel)
            {
                // Item-level checks run first. OnValidate runs only if every item passes, and
                // OnFormOK runs only if OnValidate returns true.
                GosubFormItem aInvalidItem = m_aForm.Validate();

                if (aInvalidItem != null)
                {
                    // Trailing colons are removed from the label for the message. For example,
                    // "Amount:" becomes "Amount". The offending item is then selected, and the
                    // dialog stays open.
                    string sLabel = aInvalidItem.Label.TrimEnd(':');
                    string sMessage = Txt.Format("BaseForm_Invalid", sLabel);
                    FinApplication.ShowErrorBox(sMessage);
                    aInvalidItem.Select();
                    e.Cancel = true;
                }
                else if (!OnValidate())
                {
                    e.Cancel = true;
                }
                else
                {
                    try
                    {
                        // If the subclass's save throws, the exception is traced and reported, and
                        // the close is cancelled. The user stays in the dialog, and ShowForm does
                        // not return.
                        OnFormOK(e);
                    }
                    catch (Exception aException)
                    {
                        FinApplication.TraceException(aException,
                            "BaseForm.OnClosing");
                        FinApplication.ShowError("BaseForm_Exception");
                        e.Cancel = true;
                    }
                }
            }

            base.OnClosing(e);

            Cursor.Current = Cursors.Default;
        }

        protected virtual void OnFillDefaults()
        {
        }

        protected virtual void OnFillValues()
        {
        }

        protected virtual bool OnValidate()
        {
            return (true);
        }

        protected virtual void OnFormNext()
        {
        }

        protected virtual void OnFormPrevious()
        {
        }

        protected virtual void OnFormOK(CancelEventArgs e)
        {
        }

        #endregion

        #region Private methods

        private void _InitComponents(bool fToolBar)
        {
            m_aTextHeader = new GosubTextHeader();
            m_aForm = new GosubForm();

            m_aMainMenu = new MainMenu();
            m_aEditMenuItem = new MenuItem();
            m_aDoneMenuItem = new MenuItem();
            m_aCancelMenuItem = new MenuItem();

            MinimizeBox = false;
            Text = FinApplication.Caption;
            Font = new Font("Tahoma", 8F, FontStyle.Regular);

            m_aEditMenuItem.Text = Txt.Get("Edit");
            m_aDoneMenuItem.Text = Txt.Get("Done");
            m_aCancelMenuItem.Text = Txt.Get("Cancel");

            Menu = m_aMainMenu;

            m_aTextHeader.Parent = this;

            m_aForm.SuspendLayout();

            // These fonts are applied again in ShowForm.
            m_aForm.SubHeaderFont = FinApplication.Model.Options.BoldFont;
            m_aForm.LabelFont = FinApplication.Model.Options.SmallFont;
            m_aForm.ValueFont = FinApplication.Model.Options.RegularFont;

            m_aForm.Style = GosubFormStyle.Color;

            m_aForm.LabelAlign = ContentAlignment.TopLeft;
            // The underline uses the OEM contrast color. The back color is a washed-out version of
            // that color: saturation is capped at 2 and brightness raised to at least 95. For
            // example, saturation 60 and value 40 become 2 and 95.
            Color aViewColor = FinApplication.OEM.AppContrastColor;
            m_aForm.ValueUnderlineColor = aViewColor;
            GosubColorHSB aHSB = GosubColorHSB.FromRgb(aViewColor);
            aHSB.Saturation = Math.Min(aHSB.Saturation, (byte)2);
            aHSB.Value = Math.Max(aHSB.Value, (byte)95);
            m_aForm.ValueBackColor = aHSB.ToRgb();

            m_aForm.Parent = this;

            m_aForm.ResumeLayout();

            m_aEditMenuItem.Click += new EventHandler(EditMenuItem_Click);
            m_aDoneMenuItem.Click += new EventHandler(DoneMenuItem_Click);
            m_aCancelMenuItem.Click += new EventHandler(CancelMenuItem_Click);

            // The toolbar is created only on request, and every toolbar field stays null without
            // it. When the toolbar is added as a child, LayoutForm docks it at the bottom, and its
            // height is taken out of the layout height.
            if (fToolBar)
            {
                m_aToolBar = new ToolBar();
                m_aPrevToolBarButton = new ToolBarButton();
                m_aNextToolBarButton = new ToolBarButton();
                m_aToolBarImageList = new ImageList();

                m_aToolBarImageList.Images.Add(FinApplication.OEM.PrevIcon);
                m_aToolBarImageList.Images.Add(FinApplication.OEM.NextIcon);
                
                m_aPrevToolBarButton.Style = ToolBarButtonStyle.PushButton;
                m_aNextToolBarButton.Style = ToolBarButtonStyle.PushButton;

                m_aToolBar.Parent = this;
                m_aToolBar.ImageList = m_aToolBarImageList;

                // These indexes match the order in which the prev and next icons were added to the
                // image list.
                m_aPrevToolBarButton.ImageIndex = 0;
                m_aNextToolBarButton.ImageIndex = 1;

                m_aToolBar.ButtonClick += new ToolBarButtonClickEventHandler(ToolBar_ButtonClick);
            }
        }

        internal override void OnLayout(int nWidth, int nHeight)
        {
            // The header is a fixed 24-pixel strip, and the field editor takes the rest. For
            // example, a height of 268 gives the editor 244 pixels starting at y 24.
            m_aTextHeader.Bounds = new Rectangle(0, 0, nWidth, 24);
            m_aForm.Bounds = new Rectangle(0, 24, nWidth,
                nHeight - 24);
        }

        private void _SetFormMode(FormMode nFormMode)
        {
            m_nFormMode = nFormMode;
            // The fields are read-only exactly in the two view modes, Show and ShowMayEdit.
            m_aForm.ReadOnly = (m_nFormMode == FormMode.Show ||
                m_nFormMode == FormMode.ShowMayEdit);

            // The menu is cleared before items are added, so repeated mode changes do not
            // duplicate entries. Each mode gets a fixed set: Edit and New get Done and Cancel,
            // ShowMayEdit gets Edit and Cancel, and Show gets only Done.
            m_aMainMenu.MenuItems.Clear();

            switch (m_nFormMode)
            {
                case FormMode.Edit:
                case FormMode.New:
                    m_aMainMenu.MenuItems.Add(m_aDoneMenuItem);
                    m_aMainMenu.MenuItems.Add(m_aCancelMenuItem);
                    break;
                case FormMode.ShowMayEdit:
                    m_aMainMenu.MenuItems.Add(m_aEditMenuItem);
                    m_aMainMenu.MenuItems.Add(m_aCancelMenuItem);
                    break;
                case FormMode.Show:
                    m_aMainMenu.MenuItems.Add(m_aDoneMenuItem);
                    break;
            }

            // When the toolbar exists, the Prev and Next buttons appear only in view modes. In
            // other modes the toolbar is left empty.
            if (m_aToolBar != null)
            {
                m_aToolBar.Buttons.Clear();

                if (m_nFormMode == FormMode.Show ||
                    m_nFormMode == FormMode.ShowMayEdit)
                {
                    m_aToolBar.Buttons.Add(m_aPrevToolBarButton);
                    m_aToolBar.Buttons.Add(m_aNextToolBarButton);
                }
            }
        }

        #endregion
    }
}
