/*
 * Lets the user set, change or remove the application password by typing it twice. ShowDialog
 * fills both boxes with the current password, runs the modal dialog, and on OK hands the accepted
 * value to the model. The Done menu item closes the dialog with OK, and OnClosing then checks the
 * entries. The Cancel item first sets m_fCancel, so OnClosing skips every check. OnClosing copies
 * the typed text into m_sPassword only after all checks pass, and ShowDialog saves that field.
 * _InitComponents builds the controls once in the constructor, and OnLayout places them for the
 * current width.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Galvira.Gosub;

namespace Galvira.LanteNo
{
    internal class PasswordForm : LayoutForm
    {
        internal PasswordForm()
        : base(false)
        {
            this._InitComponents();
        }
        
        internal DialogResult ShowDialog()
        {
            // m_sPassword holds the old password until OnClosing accepts a new one. OnClosing also
            // compares against it to detect a request to erase the password.
            m_sPassword = FinApplication.Model.Password;
			this.m_aPassword1TextBox.Text = m_sPassword;
			this.m_aPassword2TextBox.Text = m_sPassword;
			// Reset on every showing; otherwise a Cancel from an earlier showing would leave
			// OnClosing skipping its checks.
			m_fCancel = false;

            DialogResult aDialogResult = base.ShowDialog();

			if (aDialogResult == DialogResult.OK)
			{
				// An empty password is still passed to ChangePassword, and in that case the stored
				// PINs and TANs are erased as well.
				FinApplication.Model.ChangePassword(m_sPassword);
				if (m_sPassword == "")
				{
					FinApplication.Model.EraseAllPinsTans();
				}
			}

            return aDialogResult;
        }


		protected override void OnActivated(EventArgs e)
		{
			FinApplication.Controller.KeepAlive();
			base.OnActivated(e);
		}


        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
			// On Cancel nothing is checked. ShowDialog ignores m_sPassword when the result is not
			// OK, so the old password stays in place.
			if (m_fCancel)
			{
				return;
			}

			string sPassword1 = this.m_aPassword1TextBox.Text;
			string sPassword2 = this.m_aPassword2TextBox.Text;

            // Check that both passwords match.

			if (sPassword1 != sPassword2)
			{
				FinApplication.ShowError("Password_Mismatch");
				// Setting Cancel keeps the dialog open, so the user can correct both entries.
				e.Cancel = true;
				return;
			}
			else
			{
				// Check if the user requested to erase the existing password.

				if (m_sPassword.Length > 0 && sPassword1.Length == 0)
				{
					DialogResult aResult 
					= FinApplication.ShowMessage("Password_Erase");
					if (aResult != DialogResult.OK)
					{
						e.Cancel = true;
						return;
					}
				}

				// Check that the minimum length is satisfied.

				if (sPassword1.Length > 0
				&& sPassword1.Length < FinApplication.OEM.PasswordMinLength)
				{
					string sMessage = Txt.Format("Password_Policy",
					FinApplication.OEM.PasswordMinLength,
					FinApplication.OEM.PasswordMaxLength);
					FinApplication.ShowErrorBox(sMessage);
					e.Cancel = true;
					return;
				}
			}

			// Reached only when every check has passed; this is the value ShowDialog later saves.
			m_sPassword = sPassword1;
        }


        private void DoneMenuItem_Click(object sender, EventArgs e)
		{
			this.DialogResult = DialogResult.OK;
		}
		

		private void CancelMenuItem_Click(object sender, EventArgs e)
		{
			m_fCancel = true;
			this.DialogResult = DialogResult.Cancel;
		}


        private void _InitComponents()
        {
            this.m_aPasswordTextHeader = new Galvira.Gosub.GosubTextHeader();
            this.m_aPasswordInfoLabel = new System.Windows.Forms.Label();
            this.m_aPassword1Label = new System.Windows.Forms.Label();
            this.m_aPassword1TextBox = new Galvira.Gosub.GosubTextBox();
            this.m_aPassword2Label = new System.Windows.Forms.Label();
            this.m_aPassword2TextBox = new Galvira.Gosub.GosubTextBox();
            this.m_aMainMenu = new System.Windows.Forms.MainMenu();
            this.m_aDoneMenuItem = new System.Windows.Forms.MenuItem();
            this.m_aCancelMenuItem = new System.Windows.Forms.MenuItem();

            this.m_aDoneMenuItem.Text = Txt.Get("Done");
            this.m_aCancelMenuItem.Text = Txt.Get("Cancel");

            this.m_aMainMenu.MenuItems.Add(this.m_aDoneMenuItem);
            this.m_aMainMenu.MenuItems.Add(this.m_aCancelMenuItem);

            // One font object is shared by the form and by all of its labels and boxes.
            Font aTinyFont = new Font("Tahoma", 8F, FontStyle.Regular);

            this.MinimizeBox = false;
            this.Text = FinApplication.Caption;
            this.Font = aTinyFont;
            this.Menu = this.m_aMainMenu;

            this.m_aPasswordTextHeader.Text = Txt.Get("PasswordForm_Header");

            this.m_aPasswordInfoLabel.Text = Txt.Get("PasswordForm_Info");
            this.m_aPasswordInfoLabel.Font = aTinyFont;

            this.m_aPassword1Label.Text = Txt.Get("PasswordForm_Password1Label");
            this.m_aPassword1Label.TextAlign = ContentAlignment.MiddleLeft;
            this.m_aPassword1Label.Font = aTinyFont;

            this.m_aPassword1TextBox.PasswordChar = '*';
            this.m_aPassword1TextBox.Font = aTinyFont;
			// Both boxes take the same maximum length that the policy message in OnClosing
			// reports.
			this.m_aPassword1TextBox.MaxLength = FinApplication.OEM.PasswordMaxLength;

            this.m_aPassword2Label.Text = Txt.Get("PasswordForm_Password2Label");
            this.m_aPassword2Label.TextAlign = ContentAlignment.MiddleLeft;
            this.m_aPassword2Label.Font = aTinyFont;

            this.m_aPassword2TextBox.PasswordChar = '*';
            this.m_aPassword2TextBox.Font = aTinyFont;
			this.m_aPassword2TextBox.MaxLength = FinApplication.OEM.PasswordMaxLength;

            this.m_aPasswordTextHeader.Parent = this;
            this.m_aPasswordInfoLabel.Parent = this;
            this.m_aPassword1Label.Parent = this;
            this.m_aPassword1TextBox.Parent = this;
            this.m_aPassword2Label.Parent = this;
            this.m_aPassword2TextBox.Parent = this;

            this.m_aDoneMenuItem.Click += new EventHandler(this.DoneMenuItem_Click);
            this.m_aCancelMenuItem.Click += new EventHandler(this.CancelMenuItem_Click);
        }


        internal override void OnLayout(int nWidth, int nHeight)
        {            
            // Vertical positions are fixed. Labels use a 72-pixel column at x 8, and each box
            // starts at x 88 with width nWidth - 96, which leaves an 8-pixel right margin; at
            // width 240 a box spans 88 to 232.
            this.m_aPasswordTextHeader.Bounds = new Rectangle(0, 0, nWidth, 24);
            this.m_aPasswordInfoLabel.Bounds = new Rectangle(8, 30, nWidth - 16, 26);

            // Each label sits 2 pixels below its 20-pixel box, so its 13-pixel text lines up
            // roughly with the box's middle.
            this.m_aPassword1Label.Bounds = new Rectangle(8, 66, 72, 13);
            this.m_aPassword1TextBox.Bounds = new Rectangle(88, 64, nWidth - 96, 20);

            this.m_aPassword2Label.Bounds = new Rectangle(8, 90, 72, 13);
            this.m_aPassword2TextBox.Bounds = new Rectangle(88, 88, nWidth - 96, 20);
        }
        
        
        private GosubTextHeader m_aPasswordTextHeader;
        private Label m_aPasswordInfoLabel;
        private Label m_aPassword1Label;
        private GosubTextBox m_aPassword1TextBox;
        private Label m_aPassword2Label;
        private GosubTextBox m_aPassword2TextBox;

        private MainMenu m_aMainMenu;
        private MenuItem m_aDoneMenuItem;
        private MenuItem m_aCancelMenuItem;
		private bool m_fCancel;
		private string m_sPassword;
    }
}
