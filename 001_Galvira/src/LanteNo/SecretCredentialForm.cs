/*
 * Asks the user for a secret described by an OnlineCredential, optionally showing a read-only
 * challenge and a save checkbox. GetCredential copies caption, labels, values and flags into the
 * controls, shows the form modally and, on OK, writes the secret and the save choice back before
 * dropping its reference to the credential. The OK menu item is enabled only while the secret is
 * at least the credential's minimum length, rechecked on each text change; Enter accepts under the
 * same rule and Escape cancels. _InitComponents builds and wires the controls and OnLayout places
 * them by the available width.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Galvira.Gosub;
using Galvira.FinModel;

namespace Galvira.LanteNo
{
	/// <summary>
	///		SecretCredentialForm for LanteNo
	/// </summary>

	internal class SecretCredentialForm : LayoutForm
	{
		/// <summary>
		/// Loaded in the constructor and released in Dispose when disposing.
		/// </summary>
		private Icon					m_aHeaderIcon;
		private GosubTextHeader			m_aHeader;
		private Label					m_aPromptLabel;
		private Label					m_aChallengeLabel;
		private GosubTextBox			m_aChallengeTextBox;
		private Label					m_aSecretLabel;
		private GosubTextBox			m_aSecretTextBox;
		private CheckBox				m_aSaveSecretCheckBox;
		private MainMenu				m_aMainMenu;
		private MenuItem				m_aOKMenuItem;
		private MenuItem				m_aCancelMenuItem;

		/// <summary>
		/// Set only for the duration of GetCredential; _AcceptAble reads it, so the TextChanged
		/// handler depends on it being assigned before any text is set.
		/// </summary>
		private OnlineCredential		m_aCredential;

		//-------------------------------------------------------------------
		//	SecretCredentialForm Constructor
		//-------------------------------------------------------------------

		internal SecretCredentialForm() : base(false)
		{
			m_aHeaderIcon = new Icon(FinApplication.GetResourceStream("Images.Key.ico"));

			_InitComponents();
		}

		protected override void Dispose(bool disposing)
		{
            if (disposing && m_aHeaderIcon != null)
			{
				m_aHeaderIcon.Dispose();
				m_aHeaderIcon = null;
			}
			
			base.Dispose (disposing);
		}


		//-------------------------------------------------------------------
		//	GetCredential
		//-------------------------------------------------------------------

		internal DialogResult GetCredential(OnlineCredential aCredential)
		{
			m_aCredential = aCredential;

			m_aHeader.Text = m_aCredential.Caption;
			m_aHeader.BackColor = Color.FromArgb(240, 240, 240);
			m_aPromptLabel.Text = m_aCredential.Prompt;
			m_aChallengeLabel.Text = m_aCredential.ChallengeLabel;
			m_aChallengeTextBox.Text = m_aCredential.ChallengeValue;
			m_aSecretLabel.Text = m_aCredential.SecretLabel;
			m_aSecretTextBox.Text = m_aCredential.SecretValue;
			// SecretMaxLength is cast to int for the text box's MaxLength.
			m_aSecretTextBox.MaxLength = (int)m_aCredential.SecretMaxLength;
			m_aSaveSecretCheckBox.Text = m_aCredential.SaveOption;

			if ((m_aCredential.Flags & OnlineCredentialFlags.VisibleInput) != 0)
			{
				// A PasswordChar of '\0' shows the typed characters; otherwise each is shown as
				// '*'.
				m_aSecretTextBox.PasswordChar = '\0';
			}
			else
			{
				m_aSecretTextBox.PasswordChar = '*';
			}

			if ((m_aCredential.Flags & OnlineCredentialFlags.NumericInput) != 0)
			{
				m_aSecretTextBox.Style = GosubTextBoxStyle.NumericOnly;
			}
			else
			{
				m_aSecretTextBox.Style = GosubTextBoxStyle.None;
			}

			// The checkbox state comes from SaveOptionChecked, while its visibility below comes
			// from SaveOption.
			if ((m_aCredential.Flags & OnlineCredentialFlags.SaveOptionChecked) != 0)
			{
				m_aSaveSecretCheckBox.Checked = true;
			}
			else
			{
				m_aSaveSecretCheckBox.Checked = false;
			}

			if ((m_aCredential.Flags & OnlineCredentialFlags.SaveOption) != 0)
			{
				m_aSaveSecretCheckBox.Visible = true;
			}
			else
			{
				m_aSaveSecretCheckBox.Visible = false;
			}

			if ((m_aCredential.Flags & OnlineCredentialFlags.Challenge) != 0)
			{
				m_aChallengeLabel.Visible   = true;
				m_aChallengeTextBox.Visible = true;
			}
			else
			{
				m_aChallengeLabel.Visible   = false;
				m_aChallengeTextBox.Visible = false;
			}

			// Sets the OK item for the initial secret value before the form appears.
			_AcceptAble();

			DialogResult nResult = ShowDialog();

			if (nResult == DialogResult.OK)
			{
				// The secret is copied back and then removed from the text box.
				m_aCredential.SecretValue = m_aSecretTextBox.Text;
				m_aSecretTextBox.Text = null;

				if (m_aSaveSecretCheckBox.Checked)
				{
					// Only the SaveOptionChecked bit follows the checkbox; all other flags are
					// kept.
					m_aCredential.Flags |= (OnlineCredentialFlags.SaveOptionChecked);
				}
				else
				{
					m_aCredential.Flags &= ~(OnlineCredentialFlags.SaveOptionChecked);
				}
			}

			m_aCredential = null;

			return nResult;
		}

		//-------------------------------------------------------------------
		//	Event Handlers
		//-------------------------------------------------------------------
		
		private void SecretTextBox_TextChanged(object sender, EventArgs e)
		{
			_AcceptAble();
		}

		private void SecretTextBox_KeyDown(object sender, KeyEventArgs e)
		{
			switch (e.KeyCode)
			{
				case Keys.Enter:
					// Enter closes with OK only when the secret is long enough; otherwise the key
					// is left unhandled.
					if (_AcceptAble())
					{
						DialogResult = DialogResult.OK;
						e.Handled = true;
					}
					break;

				case Keys.Escape:
					DialogResult = DialogResult.Cancel;
					e.Handled = true;
					break;
			}
		}

		private void OKMenuItem_Click(object sender, EventArgs e)
		{
			DialogResult = DialogResult.OK;
		}

		private void CancelMenuItem_Click(object sender, EventArgs e)
		{
			DialogResult = DialogResult.Cancel;
		}

		protected override void OnGotFocus(EventArgs e)
		{
			// Focus is passed on to the secret text box so typing starts there.
			m_aSecretTextBox.Focus();

			base.OnGotFocus (e);
		}

		//-------------------------------------------------------------------
		//	Private Methods
		//-------------------------------------------------------------------

		private void _InitComponents()
		{
			m_aHeader = new GosubTextHeader();
			m_aPromptLabel = new Label();
			m_aChallengeLabel = new Label();
			m_aChallengeTextBox = new GosubTextBox();
			m_aSecretLabel = new Label();
			m_aSecretTextBox = new GosubTextBox();
			m_aSaveSecretCheckBox = new CheckBox();
			m_aMainMenu = new MainMenu();
			m_aOKMenuItem = new MenuItem();
			m_aCancelMenuItem = new MenuItem();

			m_aOKMenuItem.Text = Txt.Get("OK");
			m_aCancelMenuItem.Text = Txt.Get("Cancel");

			m_aMainMenu.MenuItems.Add(m_aOKMenuItem);
			m_aMainMenu.MenuItems.Add(m_aCancelMenuItem);

			MinimizeBox = false;

			Text = FinApplication.Caption;
			Font = GosubShell.RegularFont;
			Menu = m_aMainMenu;

			m_aHeader.IconAlign = ContentAlignment.MiddleLeft;
			m_aHeader.Icon = m_aHeaderIcon;

			m_aPromptLabel.Font = GosubShell.RegularFont;
			m_aChallengeLabel.Font = GosubShell.RegularFont;
			m_aChallengeTextBox.Font = GosubShell.RegularFont;
			// The challenge is shown for reading only.
			m_aChallengeTextBox.ReadOnly = true;
			m_aSecretLabel.Font = GosubShell.RegularFont;
			m_aSecretTextBox.Font = GosubShell.RegularFont;
			m_aSaveSecretCheckBox.Font = GosubShell.RegularFont;

			m_aHeader.Parent = this;
			m_aPromptLabel.Parent = this;
			m_aChallengeLabel.Parent = this;
			m_aChallengeTextBox.Parent = this;
			m_aSecretLabel.Parent = this;
			m_aSecretTextBox.Parent = this;
			m_aSaveSecretCheckBox.Parent = this;

			m_aSecretTextBox.TextChanged += new EventHandler(SecretTextBox_TextChanged);
			m_aSecretTextBox.KeyDown += new KeyEventHandler(SecretTextBox_KeyDown);
			m_aOKMenuItem.Click += new EventHandler(OKMenuItem_Click);
			m_aCancelMenuItem.Click += new EventHandler(CancelMenuItem_Click);
		}

		internal override void OnLayout(int nWidth, int nHeight)
		{
			// Example: a width of 240 gives labels of (240 - 24) / 3 = 72 pixels and inputs of 240
			// - 24 - 72 = 144 pixels starting at x = 88.
			int nLabelWidth = (nWidth - 24) / 3;
			int nInputWidth = nWidth - 24 - nLabelWidth;
			
			m_aHeader.Bounds = new Rectangle(0, 0, nWidth, 24);
			m_aPromptLabel.Bounds = new Rectangle(8, 32, nWidth - 16, 32);
			m_aChallengeLabel.Bounds = new Rectangle(8, 66, nLabelWidth, 16);
			m_aChallengeTextBox.Bounds = new Rectangle(16 + nLabelWidth, 64, nInputWidth, 20);
			m_aSecretLabel.Bounds = new Rectangle(8, 90, nLabelWidth, 16);
			m_aSecretTextBox.Bounds = new Rectangle(16 + nLabelWidth, 88, nInputWidth, 20);
			m_aSaveSecretCheckBox.Bounds = new Rectangle(8, 140, nWidth - 16, 15);
		}

		private bool _AcceptAble()
		{
			// Example: with a minimum length of 4, three characters keep OK disabled and a fourth
			// enables it.
			bool bAcceptAble = (m_aSecretTextBox.TextLength >= m_aCredential.SecretMinLength);

			m_aOKMenuItem.Enabled = bAcceptAble;

			return bAcceptAble;
		}
	}
}
