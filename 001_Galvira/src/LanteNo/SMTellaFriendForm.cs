/*
 * A form for recommending the application by SMS. The user types a phone number and taps the send
 * button, which passes the number and the OEM product code to the SMBuySms instance created with
 * the form. The button stays disabled until the number field holds at least one character. The
 * outcome is shown in a message box or an error box. OnLayout places every control at fixed pixel
 * positions and stretches only the header, the explanation and the disclaimer with the form size.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using Galvira.BrinoFen;
using Galvira.Gosub;

namespace Galvira.LanteNo
{
	//------------------------------------------------------------------------
	/// <summary>
	/// GUI für Empfehlung.
	/// </summary>
	//------------------------------------------------------------------------
	internal class SMTellaFriendForm : LayoutForm
	{
		//--------------------------------------------------------------------
		// Elements
		//--------------------------------------------------------------------
		MainMenu	m_aDummyMainMenu;

		// TextHeader
		GosubTextHeader m_aTextHeader;
		System.Windows.Forms.Label m_aExplainLabel;
		System.Windows.Forms.Label m_aNumberLabel;
		GosubTextBox m_aNumberTextBox;
		System.Windows.Forms.Button m_aActionButton;
		System.Windows.Forms.Label m_aDisclaimerLabel;

		// SMS
		SMBuySms m_aSms;

		//--------------------------------------------------------------------
		//--------------------------------------------------------------------
		internal SMTellaFriendForm() : base(false)
		{
			// Background SMS
			m_aSms = new SMBuySms();

			// Elemente erzeugen:
			m_aDummyMainMenu = new MainMenu();
			m_aTextHeader = new GosubTextHeader();
			m_aExplainLabel = new System.Windows.Forms.Label();
			m_aNumberLabel = new System.Windows.Forms.Label();
			m_aNumberTextBox = new GosubTextBox();
			m_aActionButton = new System.Windows.Forms.Button();
			m_aDisclaimerLabel = new System.Windows.Forms.Label();

			// Both fonts are created once and shared by every control that is given them.
			Font aNormalFont = new Font("Tahoma", 8.0f, FontStyle.Regular);
			Font aBoldFont = new Font("Tahoma", 8.0f, FontStyle.Bold);

			// Form
			Text = FinApplication.Caption;
			Font = aNormalFont;
			Menu = m_aDummyMainMenu;

			// ServiceHeader
			m_aTextHeader.Text = "Empfehlen"; // #WM2003-FONT
			m_aExplainLabel.Font = aNormalFont; // #WM2003-FONT
			m_aExplainLabel.Text = "Sie sind von BrinoFen Mobile überzeugt, dann empfehlen Sie BrinoFen Mobile einem Freund! Geben Sie die Handynummer des Empfängers ein und tippen Sie auf Senden.";
			m_aNumberLabel.Text = "Nummer:"; // #WM2003-FONT
			m_aNumberLabel.Font = aNormalFont; // #WM2003-FONT
			m_aNumberTextBox.Font = aNormalFont; // #WM2003-FONT
			m_aActionButton.Font = aBoldFont; // #WM2003-FONT
			m_aActionButton.Text = "Senden";
			// Starts disabled because the number box is empty; NumberTextBox_TextChanged switches
			// it on and off afterwards.
			m_aActionButton.Enabled = false; // nur, wenn etwas eingegeben
			m_aDisclaimerLabel.Font = aNormalFont; // #WM2003-FONT
			m_aDisclaimerLabel.Text = "Es wird eine SMS mit dem Link zur kostenlosen Testversion verschickt. Es entstehen tarifgebundene SMS-Transportkosten." +
				"Der Empfänger muss den Dienst auf seinem Handy aktiviert haben.";

			// Referenzen eintragen:
			m_aTextHeader.Parent = this;
			m_aExplainLabel.Parent = this;
			m_aNumberLabel.Parent = this;
			m_aNumberTextBox.Parent = this;
			m_aActionButton.Parent = this;
			m_aDisclaimerLabel.Parent = this;

			// Ereignisse registrieren:
			m_aNumberTextBox.TextChanged += 
				new System.EventHandler(NumberTextBox_TextChanged);
			m_aActionButton.Click += 
				new System.EventHandler(ActionButton_Click);
		}

		//--------------------------------------------------------------------
		private void NumberTextBox_TextChanged(object sender, EventArgs e)
		{
			// Aktiv, wenn etwas eingegeben:
			m_aActionButton.Enabled = 
				(m_aNumberTextBox.TextLength > 0);
		}

		//--------------------------------------------------------------------
		private void ActionButton_Click(object sender, EventArgs e)
		{
			// SMS verschicken:
			Cursor.Current = Cursors.WaitCursor;
			// The wait cursor covers the whole synchronous send. The call returns only true or
			// false, so the reason for a failure never reaches the user.
			bool fOk = m_aSms.SendTellaFriendSms(
				FinApplication.OEM.ProductCode,
				m_aNumberTextBox.Text);
			Cursor.Current = Cursors.Default;

			// Message-Box erzeugen
			if (fOk)
			{
				FinApplication.ShowMessageBox(
					"Die SMS wurde erfolgreich gesendet.");
			}
			else
			{
				FinApplication.ShowErrorBox(
					"SMS konnte nicht verschickt werden! Prüfen Sie die Netzverfügbarkeit und versuchen Sie es gegebenenfalls später noch einmal.");
			}
		}

		//--------------------------------------------------------------------
		//--------------------------------------------------------------------
		// Layout
		//--------------------------------------------------------------------
		//--------------------------------------------------------------------

		//--------------------------------------------------------------------
		/// <summary>
		/// Einordnen der Kindelemente im Layoutzyklus.
		/// </summary>
		//--------------------------------------------------------------------
		internal override void OnLayout(int nWidth, int nHeight)
		{
			// The header always spans the full width at a height of 24 pixels, and the controls
			// below start at y 32.
			m_aTextHeader.Bounds = new Rectangle(0, 0, nWidth, 24);

			// Insert:
			m_aExplainLabel.Bounds =
				new Rectangle(8, 32, nWidth-16, 60);
			// The label sits 3 pixels lower than the 20-pixel text box at y 92. The box starts at
			// x 64 and the button at x 168, which leaves 8 pixels after the label's right edge at
			// 56 and 8 after the box's right edge at 160.
			m_aNumberLabel.Bounds =
				new Rectangle(8, 95, 48, 13);
			m_aNumberTextBox.Bounds =
				new Rectangle(64, 92, 96, 20);
			m_aActionButton.Bounds =
				new Rectangle(168, 92, 64, 20);
			// The disclaimer starts at y 120 and takes the remaining height. In a 240 by 268
			// client area it is 222 wide and 268 - 136 = 132 high.
			m_aDisclaimerLabel.Bounds =
				new Rectangle(8, 120, nWidth-18, nHeight-12-112-12);
		}
	}
}
