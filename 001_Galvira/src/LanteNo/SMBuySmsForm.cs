/*
 * Runs a premium-SMS purchase as a small state machine: Explain, WaitForQuote, HaveQuote.
 * ShowDialog resets to Explain. The action button then sends a quote SMS through the owned
 * SMBuySms and waits. SMBuySms raises Quote when the reply arrives, and SetQuote accepts it only
 * while waiting, moving to HaveQuote. The user must then type the quoted order pin and confirm;
 * the order SMS is sent, the license is activated and the dialog closes with OK. _UpdateGui turns
 * each state into texts, enabled flags and the cursor.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using Galvira.Gosub;
using Galvira.BrinoFen;

namespace Galvira.LanteNo
{
	/*
	 * This dialog allows requesting price quotes via premium SMS and ordering
	 * a copy by sending an SMS order request.
	 */
	internal class SMBuySmsForm : LayoutForm
	{
		// Layout with SMS-Add-on
		private MainMenu								m_aDummyMainMenu;
		private GosubTextHeader							m_aTextHeader;
		private Label									m_aExplainLabel;
		private Label									m_aPriceLabel;
		private TextBox									m_aPriceTextBox;
		private Label									m_aOrderPinLabel;
		private TextBox									m_aOrderPinTextBox;
		private Button									m_aActionButton;

		private decimal									m_dPrice;
		private string									m_sLicenseKey;
		private string									m_sOrderPin;
		
		/// <summary>
		/// Null only between construction and the first ShowDialog; it decides which branch
		/// ActionButton_Click takes and whether SetQuote accepts data.
		/// </summary>
		private SMBuySmsForm.SMBuySmsState				m_nState;
		
		private SMBuySms								m_aSms;
		
		/* SMBuySmsState indicates the state of the dialog. */
		private enum SMBuySmsState
		{
			Null = 0,
			Explain = 1,
			WaitForQuote = 2,
			HaveQuote = 3,
		}
		
		/*
		 * C'tor
		 */
		internal SMBuySmsForm() : base(false)
		{
			m_nState = SMBuySmsState.Null;
			
			m_aSms = new SMBuySms();
			
			// Subscribed once for the form's lifetime, so quotes can arrive while the dialog is
			// shown repeatedly.
			m_aSms.Quote += new SMBuySmsQuoteEventHandler(SetQuote);
			
			_InitComponents();
		}
		
		/*
		 * Dispose resources when disposing
		 */
		protected override void Dispose(bool fDisposing)
		{
			// The SMS receiver is released only on explicit disposal; clearing the field makes a
			// second Dispose do nothing.
			if(fDisposing && (m_aSms != null))
			{
				m_aSms.Dispose();
				m_aSms = null;
			}

			base.Dispose(fDisposing);
		}
		
		/*
		 * SetQuote is called as SMS callback when quote response SMS arrives.
		 */
		internal void SetQuote(decimal dPrice, string sLicenseKey, string sOrderPin)
		{
			// Quotes that arrive before a request, or after one was already accepted, are dropped,
			// so a late SMS cannot overwrite the quote on screen.
			if(m_nState != SMBuySmsState.WaitForQuote)
			{
				return;
			}
			
			m_dPrice		= dPrice;
			m_sLicenseKey	= sLicenseKey;
			m_sOrderPin		= sOrderPin;
			
			// The state is set before _UpdateGui because that method renders from m_nState.
			m_nState		= SMBuySmsState.HaveQuote;
			
			_UpdateGui();
		}
		
		/*
		 * Hide ShowDialog() in order to reset the dialog state
		 */
		internal new DialogResult ShowDialog()
		{
			// Each showing starts over at Explain with empty boxes; values from an earlier quote
			// stay stored but are ignored until a new quote replaces them.
			m_nState						= SMBuySmsState.Explain;
			m_aPriceTextBox.Text			= null;
 			m_aOrderPinTextBox.Text			= null;
			
			_UpdateGui();
			
			return base.ShowDialog();
		}
		
		// Override close hook
		protected override void OnClosed(EventArgs e)
		{
			// _UpdateGui set a wait cursor for WaitForQuote; closing before a quote arrives would
			// otherwise leave it showing.
			if(m_nState == SMBuySmsState.WaitForQuote)
			{
				Cursor.Current = Cursors.Default;
			}

			base.OnClosed (e);
		}
		
		// OrderPinTextBox_TextChanged
		private void OrderPinTextBox_TextChanged(object sender, EventArgs e) 
		{
			if(m_nState == SMBuySmsState.HaveQuote)
			{
				// Only exactly 5 characters, the box's MaxLength, enable the buy button; whether
				// they match is checked on click.
				m_aActionButton.Enabled = (m_aOrderPinTextBox.Text.Length == 5);
			}
		}

		// Action button
		private void ActionButton_Click(object sender, EventArgs e) 
		{
			if(m_nState == SMBuySmsState.Explain)
			{
				// The state switches before sending so the wait text shows and the button is
				// disabled during the send; a failed send returns to Explain.
				m_nState = SMBuySmsState.WaitForQuote;
				_UpdateGui();
				
				bool fOk = m_aSms.SendQuoteSms(FinApplication.OEM.ProductCode);
				
				if(!fOk)
				{
					Cursor.Current = Cursors.Default;
					FinApplication.ShowErrorBox("SMS konnte nicht verschickt werden! Prüfen " +
						"Sie die Netzverfügbarkeit und versuchen Sie es gegebenenfalls " +
						"später noch einmal.");
					m_nState = SMBuySmsState.Explain;
					_UpdateGui();
					return;
				}
				
				/* SMBuySms.Quote() event gets called after received quote response SMS */
			}
			else if(m_nState == SMBuySmsState.HaveQuote)
			{
				// The typed text must equal the quoted pin exactly, e.g. quoted "12345" with typed
				// "12344" shows the error and stays in HaveQuote.
				if(m_aOrderPinTextBox.Text != m_sOrderPin)
				{
					FinApplication.ShowErrorBox("Für den Kauf per Premium-SMS ist es " +
						"erforderlich, dass Sie den angezeigten " +
						"Bestätigungscode in das dafür vorgesehene Feld eingeben.");
					return;
				}
				
				DialogResult nDlgResult = FinApplication.ShowMessageBox("Freischaltschlüssel " +
					"wird jetzt per Premium-SMS gekauft und BrinoFen Mobile freigeschalten. Die " +
					"Premium-SMS jetzt senden?");

				// Any answer other than Yes keeps the dialog in HaveQuote without sending.
				if(nDlgResult != DialogResult.Yes)
				{
					return;
				}
				
				bool fOk = m_aSms.SendOrderSms(m_sLicenseKey);
				
				if(!fOk)
				{
					FinApplication.ShowErrorBox("Premium-SMS konnte nicht gesendet werden! " +
						"Bitte versuchen Sie es später noch einmal.");
					return;
				}
				
				// Activation follows directly after a successful send, without waiting for any
				// reply SMS.
				FinApplication.License.DoLicense();

				FinApplication.ShowMessageBox("Die Premium-SMS wurde erfolgreich gesendet " +
					"und BrinoFen Mobile wurde freigeschaltet. Bitte notieren Sie " +
					"sich den Freischaltschlüssel für Ihre Unterlagen.");
				
				DialogResult = DialogResult.OK;
			}
		}
		
		// Layout hook
		internal override void OnLayout(int nWidth, int nHeight)
		{
			m_aTextHeader.Bounds		= new Rectangle(0, 0, nWidth, 24);
			m_aExplainLabel.Bounds		= new Rectangle(8, 32, nWidth - 16, 60);
			m_aPriceLabel.Bounds		= new Rectangle(8, 103, 104, 13);
			m_aPriceTextBox.Bounds		= new Rectangle(116, 100, nWidth - 124, 20);
			m_aOrderPinLabel.Bounds		= new Rectangle(8, 131, 104, 13);
			m_aOrderPinTextBox.Bounds	= new Rectangle(116, 128, nWidth - 124, 20);
			m_aActionButton.Bounds		= new Rectangle(nWidth - 88, 160, 80, 20);
		}

		// Layout with SMS add_on
		private void _InitComponents()
		{
			// Init controls
			m_aDummyMainMenu		= new MainMenu();
			m_aTextHeader			= new GosubTextHeader();
			m_aExplainLabel			= new Label();
			m_aPriceLabel			= new Label();
			m_aPriceTextBox			= new TextBox();
			m_aOrderPinLabel		= new Label();
			m_aOrderPinTextBox		= new TextBox();
			m_aActionButton			= new Button();

			Font norm				= new Font("Tahoma", 8, FontStyle.Regular);
			Font bold				= new Font("Tahoma", 8, FontStyle.Bold);

			// Configure controls
			Text					= FinApplication.Caption;
			Font					= norm;
			Menu					= m_aDummyMainMenu;

			m_aTextHeader.Text		= "Freischaltung per Premium-SMS";

			m_aExplainLabel.Font	= norm;

			m_aPriceLabel.Text		= "Preis (inkl. MwSt):";
			m_aPriceLabel.Font		= norm;

			m_aPriceTextBox.Font	= norm;
			m_aPriceTextBox.Enabled	= false;

			m_aOrderPinLabel.Text	= "Bestätigungscode:";
			m_aOrderPinLabel.Font	= norm;

			m_aOrderPinTextBox.Font			= norm;
			m_aOrderPinTextBox.MaxLength	= 5;

			m_aActionButton.Font	= bold;

			// Parent controls
			m_aTextHeader.Parent	= this;
			m_aExplainLabel.Parent	= this;
			m_aPriceLabel.Parent	= this;
			m_aPriceTextBox.Parent	= this;
			m_aOrderPinLabel.Parent	= this;
			m_aOrderPinTextBox.Parent	= this;
			m_aActionButton.Parent	= this;

			// Add event handler
			m_aOrderPinTextBox.TextChanged += new EventHandler(OrderPinTextBox_TextChanged);
			m_aActionButton.Click	+= new EventHandler(ActionButton_Click);
		}

		// Update GUI from state
		private void _UpdateGui()
		{
			// Null matches no case and leaves the controls unchanged.
			switch(m_nState)
			{
				default:
					break;

				case SMBuySmsState.Explain:
					m_aExplainLabel.Text	= "Bitte zuerst die Preisanfrage per " +
						"SMS-Nachricht abschicken. Es entstehen " +
						"Transportkosten von maximal 20 Cent.";
					m_aPriceTextBox.Text	= "bitte anfragen...";
					m_aOrderPinTextBox.Enabled	= false;
					m_aActionButton.Text	= "Anfragen";
					m_aActionButton.Enabled	= true;
					break;

				case SMBuySmsState.WaitForQuote:
					m_aExplainLabel.Text	= "Warten auf Eintreffen des Preisangebots. Bitte " +
						"haben Sie etwas Geduld...";
					m_aPriceTextBox.Text	= "wird angefragt...";
					m_aOrderPinTextBox.Enabled	= false;
					m_aActionButton.Enabled	= false;
					
					Cursor.Current			= Cursors.WaitCursor;
					break;

				case SMBuySmsState.HaveQuote:
					m_aExplainLabel.Text	= "Zur Freischaltung per Premium-SMS " +
						"unten den Bestätigungscode " + 
						m_sOrderPin + " eingeben und auf Kaufen tippen.";
					// N2 shows two decimals, e.g. a price of 4.5 is displayed as 4.50, with the
					// current culture's separators.
					m_aPriceTextBox.Text		= m_dPrice.ToString("N2") + " € inkl. MwSt.";
					m_aOrderPinTextBox.Enabled	= true;
					// Focus goes to the now enabled pin box so the user can type the code at once.
					m_aOrderPinTextBox.Focus();
					m_aActionButton.Text		= "Kaufen";
					m_aActionButton.Enabled		= true;
					
					Cursor.Current				= Cursors.Default;
					break;
			}
		}
	}
}
