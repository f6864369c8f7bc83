/*
 * Asks for the application password in a modal dialog. VerifyPassword returns true immediately
 * when the model has no password; otherwise it shows the form, reads PasswordOK and disposes of
 * it. Continue, or Enter in the text box, passes the typed text to Model.VerifyPassword: success
 * closes with OK, a locked model closes with Cancel, and any other failure shows the attempts
 * count and keeps the dialog open. Quit, or Escape, closes with Cancel, and PasswordOK stays
 * false.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

using Galvira.Gosub;
using Galvira.FinModel;
using Galvira.Sms;

namespace Galvira.LanteNo
{
    /// <summary>
    /// Form to Verify Password.
    /// This is a subclass of a typical OEM form for dialogs.
    /// </summary>

    internal class VerifyPasswordForm : OemForm
    {
        Label m_aExplainLabel;
        GosubTextBox m_aPasswordTextBox;

        Button m_aQuitButton;
        Button m_aContinueButton;

        MainMenu m_aSysMenu;     // Hack to suppress system menu.

        /// <summary>
        /// This flag is reset to false by ShowDialog and set only in ContinueButton_Click.
        /// </summary>
        bool m_fPasswordOK;

        //================================================================

        internal VerifyPasswordForm()
                : base(false)
        {
            _InitComponents();
        }

        //----------------------------------------------------------------
        // API
        //----------------------------------------------------------------

        internal static bool VerifyPassword()
        {
            if (! FinApplication.Model.HasPassword)
                return true;

            VerifyPasswordForm aForm = new VerifyPasswordForm();

            // The dialog result itself is ignored; only PasswordOK decides the return value, which
            // is read before Dispose.
            aForm.ShowDialog();
            bool fPasswordOK = aForm.PasswordOK;

            aForm.Dispose(); aForm = null;

            return fPasswordOK;
        }

        //----------------------------------------------------------------

        public new DialogResult ShowDialog()
        {
            // Because this method hides the base ShowDialog with new, the reset runs only when
            // ShowDialog is called through a VerifyPasswordForm reference, as VerifyPassword does.
            m_fPasswordOK = false;
            m_aPasswordTextBox.Text = null;

            return base.ShowDialog();
        }

        //----------------------------------------------------------------
        /// <summary>
        /// Get the Password OK flag.
        /// </summary>
        
        internal bool PasswordOK
        {
            get
            {
                return m_fPasswordOK;
            }
        }

        //--------------------------------------------------------------------
        // Event Handlers
        //--------------------------------------------------------------------
        
        private void PasswordTextBox_TextChanged(object sender, EventArgs e)
        {
            // An empty box disables Continue.
            m_aContinueButton.Enabled = (m_aPasswordTextBox.Text.Length > 0);
        }

        //----------------------------------------------------------------

        private void PasswordTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            switch (e.KeyCode)
            {
            case Keys.Enter:
                // The click handler is called directly, so Enter submits even while the Continue
                // button is disabled.
                ContinueButton_Click(sender, EventArgs.Empty);
                e.Handled = true;
                break;

            case Keys.Escape:
                QuitButton_Click(sender, EventArgs.Empty);
                e.Handled = true;
                break;
            }
        }

        //--------------------------------------------------------------------

        private void QuitButton_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
        }

        //----------------------------------------------------------------

        private void ContinueButton_Click(object sender, EventArgs e)
        {
            Model aModel = FinApplication.Model;
            string tmpPassword = m_aPasswordTextBox.Text;
            // The box is cleared before verification, so after a failed attempt it is empty for
            // the next try.
            m_aPasswordTextBox.Text = "";

            m_fPasswordOK = aModel.VerifyPassword(tmpPassword);

            if (m_fPasswordOK)
            {
                DialogResult = DialogResult.OK;
            }
            else if (aModel.State == ModelState.Locked)
            {
                // A locked model closes the dialog with Cancel and PasswordOK false.
                DialogResult = DialogResult.Cancel;
            }
            else
            {
                // The current attempts count from the model fills the message's format
                // placeholder.
                string sMessage = string.Format(
                    Txt.Get("VerifyPasswordForm_WrongPassword"),
                    aModel.Attempts);

                FinApplication.ShowErrorBox(sMessage);
            }
        }

        //--------------------------------------------------------------------

        protected override void OnActivated(System.EventArgs e)
        {
            // KeepAlive is called each time the form is activated, before the base handling.
            FinApplication.Controller.KeepAlive();
            base.OnActivated(e);
        }

        //--------------------------------------------------------------------

        protected override void OnGotFocus(EventArgs e)
        {
            // Focus is moved to the password box so typing can start at once.
            m_aPasswordTextBox.Focus();
            base.OnGotFocus (e);
        }

        //--------------------------------------------------------------------

        internal override void OnLayout (int nWidth, int nHeight)
        {
            // The positions are fixed offsets from the given width; for example, a width of 240
            // gives a label 224 wide, a text box 176 wide starting at x 32, and the Continue
            // button at x 160.
            m_aExplainLabel.Bounds = new Rectangle(8, 48, nWidth - 16, 26);

            m_aPasswordTextBox.Bounds = new Rectangle(32, 81, nWidth - 64, 20);

            m_aQuitButton.Bounds = new Rectangle(8, 160, 72, 20);
            m_aContinueButton.Bounds = new Rectangle(nWidth - 80, 160, 72, 20);
        }

        //----------------------------------------------------------------
        // Private Methods
        //----------------------------------------------------------------
        
        private void _InitComponents()
        {
            m_aExplainLabel = new Label();
            m_aPasswordTextBox = new GosubTextBox();
            m_aQuitButton = new Button();
            m_aContinueButton = new Button();
            m_aSysMenu = new MainMenu();

            Font aNormFont = new Font("Tahoma", 8.0f, FontStyle.Regular);
            Font aBoldFont = new Font("Tahoma", 8.0f, FontStyle.Bold);

            // Without the control box, Quit, Escape and a verification result are the only ways to
            // close the dialog.
            ControlBox = false;
            Font = aNormFont;
            Text = FinApplication.Caption;
            Menu = m_aSysMenu;

            SubTitle = Txt.Get("VerifyPasswordForm_SubTitle");

            m_aExplainLabel.Text = Txt.Get("VerifyPasswordForm_Explain");
            m_aExplainLabel.Font = aNormFont;

            m_aPasswordTextBox.PasswordChar = '*';
            m_aPasswordTextBox.Font = aNormFont;
            
            m_aQuitButton.Text = Txt.Get("Quit");
            m_aQuitButton.Font = aBoldFont;
            
            m_aContinueButton.Text = Txt.Get("Continue");
            m_aContinueButton.Font = aBoldFont;
            
            m_aExplainLabel.Parent = this;
            m_aPasswordTextBox.Parent = this;
            m_aQuitButton.Parent = this;
            m_aContinueButton.Parent = this;

            m_aPasswordTextBox.TextChanged +=
                new EventHandler(PasswordTextBox_TextChanged);

            m_aPasswordTextBox.KeyDown +=
                new KeyEventHandler(this.PasswordTextBox_KeyDown);
                
            m_aQuitButton.Click +=
                new EventHandler (this.QuitButton_Click);

            m_aContinueButton.Click +=
                new EventHandler (this.ContinueButton_Click);
        }
    }
}
