/*
 * Lets the user pick an ordering account, asks an HTTP order service for a price quote and
 * prepares a remittance that pays for the license. ShowDialog first loads the accounts and builds
 * the remittance template from OEM payee data and the license owner's name; if either step fails
 * it returns Cancel and the form never appears. The quote button runs an SMSmfRequest through
 * SMHttpServiceScript behind a busy dialog. On success it stores the account name and license key,
 * completes the template with the ordering account, quoted price and license key, and closes with
 * OK. Callers then read RemittTemplate, AcctName and LicenseKey.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using Galvira.Gosub;
using Galvira.FinTS;
using Galvira.Swift;
using Galvira.BrinoFen;

namespace Galvira.LanteNo
{
	/*
	 * This dialog performs a quote request via HTTP service request.
	 */
	internal class SMBuyRemittQuoteForm : LayoutForm
	{
		private MainMenu			m_aDummyMainMenu;
		private GosubTextHeader		m_aTextHeader;
		private Label				m_aExplainLabel;
		private Label				m_aAcctLabel;
		private ComboBox			m_aAcctComboBox;
		private Label				m_aBlablaLabel;
		private Button				m_aQuoteButton;
		private Button				m_aCancelButton;
		private string				m_sAcctName;
		private string				m_sLicenseKey;
		private FinRemitt			m_aRemittTemplate;

		// C'tor
		internal SMBuyRemittQuoteForm() : base(false)
		{
			_InitComponents();
		}
		
		/*
		 * Show this dialog and ask for quote,
		 * returns DialogResult.Cancel if cancel or error,
		 */
		internal new DialogResult ShowDialog()
		{
 			// Without at least one account that can make a remittance, an error box has already
 			// been shown and the dialog ends as Cancel.
 			if(!_FillAcctComboBox())
 			{
 				return DialogResult.Cancel;
 			}
			
			// The template must exist before the quote, because _RequestQuote only fills in fields
			// of it.
			if(!_GetRemittTemplate())
			{
				return DialogResult.Cancel;
			}
			
			return base.ShowDialog();
		}
		
		/*
		 * Get RemittTemplate
		 */
		internal FinRemitt RemittTemplate
		{
			get
			{
				return(m_aRemittTemplate);
			}
		}
		
		/*
		 * Get AcctName
		 */
		internal string AcctName
		{
			get
			{
				return(m_sAcctName);
			}
		}
		
		/*
		 * Get LicenseKey
		 */
		internal string LicenseKey
		{
			get
			{
 				// Stays null unless a quote request has succeeded.
 				return(m_sLicenseKey);
			}
		}
	
		// Override activation hook
		protected override void OnActivated(EventArgs e)
		{
			FinApplication.Controller.KeepAlive();
			GosubSIP.Hide();
			base.OnActivated (e);
		}
		
		// Override focus hook
		protected override void OnGotFocus(EventArgs e) 
		{
			m_aAcctComboBox.Focus();
			base.OnGotFocus (e);
		}
		
		// Private methods
		
		// Button quote
		private void QuoteButton_Click(object sender, EventArgs e) 
		{
			// Perform quote request!
			if(_RequestQuote())
			{
				// Setting DialogResult closes the modal dialog; on failure the dialog stays open
				// so the user can retry or cancel.
				DialogResult = DialogResult.OK;
			}
		}
		
		// Button cancel
		private void CancelButton_Click(object sender, EventArgs e) 
		{
			DialogResult = DialogResult.Cancel;
		}
		
		// Init layout
		private void _InitComponents()
		{
			// Init controls
			m_aDummyMainMenu		= new MainMenu();
			m_aTextHeader			= new GosubTextHeader();
			m_aExplainLabel			= new Label();
			m_aAcctLabel			= new Label();
			m_aAcctComboBox			= new ComboBox();
			m_aBlablaLabel			= new Label();
			m_aQuoteButton			= new Button();
			m_aCancelButton			= new Button();

			Font norm				= new Font("Tahoma", 8, FontStyle.Regular);
			Font bold				= new Font("Tahoma", 8, FontStyle.Bold);

			// Configure controls
			ControlBox				= false;
			Text					= FinApplication.Caption;
			Font					= norm;
			Menu					= m_aDummyMainMenu;

			m_aTextHeader.Text		= "Preisanfrage Freischaltung";

			m_aExplainLabel.Text	= "Zur Anfrage des aktuellen Preises bitte Auftraggeber-Konto wählen.";
			m_aExplainLabel.Font	= norm;

			m_aAcctLabel.Text		= "Konto:";
			m_aAcctLabel.Font		= norm;

			m_aAcctComboBox.Font	= norm;

			m_aBlablaLabel.Text		= "Nach Preisanfrage kann Bestellung per " +
				"Online-Überweisung durchgeführt und " +
				"BrinoFen automatisch freigeschalten werden.";
			m_aBlablaLabel.Font		= norm;

			m_aQuoteButton.Text		= "Anfragen";
			m_aQuoteButton.Font		= bold;

			m_aCancelButton.Text	= Txt.Get("Cancel");
			m_aCancelButton.Font	= bold;

			// Parent controls
			m_aTextHeader.Parent	= this;
			m_aExplainLabel.Parent	= this;
			m_aAcctLabel.Parent		= this;
			m_aAcctComboBox.Parent	= this;
			m_aBlablaLabel.Parent	= this;
			m_aQuoteButton.Parent	= this;
			m_aCancelButton.Parent	= this;

			// Add event handler
			m_aQuoteButton.Click	+= new EventHandler(QuoteButton_Click);
			m_aCancelButton.Click	+= new EventHandler(CancelButton_Click);
		}
		
		// Layout hook
		internal override void OnLayout(int nWidth, int nHeight)
		{
			m_aTextHeader.Bounds	= new Rectangle(0, 0, nWidth, 24);
			m_aExplainLabel.Bounds	= new Rectangle(8, 32, nWidth - 16, 26);
			m_aAcctLabel.Bounds		= new Rectangle(8, 69, 64, 13);
			m_aAcctComboBox.Bounds	= new Rectangle(80, 66, nWidth - 88, 20);
			m_aBlablaLabel.Bounds	= new Rectangle(8, 94, nWidth - 16, 39);
			m_aQuoteButton.Bounds	= new Rectangle(nWidth - 88, 160, 80, 20);
			m_aCancelButton.Bounds	= new Rectangle(8, 160, 80, 20);
		}

		// Fill account combo box
		private bool _FillAcctComboBox()
		{
			string[] vsSepaAcct = null;
			// The wait cursor is reset in finally, so it is cleared even if fetching the account
			// list throws.
			Cursor.Current = Cursors.WaitCursor;
			
			try
			{
				// Only accounts that support the "SingRemitt" message code are listed.
				string[] vsMsgCodes = new string[] { "SingRemitt" };
				
				vsSepaAcct = FinApplication.Model.GetOrderingCustAcctList(vsMsgCodes);
			}
			finally
			{
				Cursor.Current = Cursors.Default;
			}
			
			// A null list means no usable account; the user gets an error box and the caller gets
			// Cancel.
			if(vsSepaAcct == null)
			{
				FinApplication.ShowErrorBox("Für den Online-Kauf muss zuerst ein Konto eingerichtet " +
					"werden, mit dem eine Online-Überweisung durchgeführt werden kann.");
				return false;
			}
			ComboBox.ObjectCollection aItems = m_aAcctComboBox.Items;
			
			aItems.Clear();
			
			for(int i = 0; i < vsSepaAcct.Length; i++)
			{
				aItems.Add(vsSepaAcct[i]);
			}
			
			// Preselecting the first entry makes m_aAcctComboBox.Text name a real account when the
			// quote is requested.
			m_aAcctComboBox.SelectedIndex = 0;
			
			return true;
		}

		// Get remittance transaction template
		private bool _GetRemittTemplate()
		{
			m_aRemittTemplate = new FinRemitt();
			
			// The owner name goes through FinModel.Model.Trim with a limit of 27; a null result
			// aborts the dialog.
			string sLicenseOwner = FinModel.Model.Trim(FinApplication.License.OwnerName, 27);
			
			if(sLicenseOwner == null)
			{
				return false;
			}
			
			LanteNoOEM aOEM = FinApplication.OEM;
			
			string[] asPaymtPurpose = new string[2];
			
			asPaymtPurpose[0] = aOEM.BuyRemittText;
			asPaymtPurpose[1] = sLicenseOwner;
			
			m_aRemittTemplate.PayeePayerAcct	= new FinAcct(aOEM.BuyRemittAcctNo, "280", aOEM.BuyRemittBankCode);
			m_aRemittTemplate.PayeePayerName1	= aOEM.BuyRemittPayee;
			// The OEM price is only an initial value; _RequestQuote overwrites it with the quoted
			// price.
			m_aRemittTemplate.Amount			= new SwiftAmt(aOEM.BuyRemittRRP, "EUR");
			m_aRemittTemplate.TextKey			= "51";
			m_aRemittTemplate.PaymtPurpose		= asPaymtPurpose;
			
			return true;
		}
		
		// Request Quote
		private bool _RequestQuote()
		{
			// Find BankCode and AcctNo for selected AcctName in Model
			string sAcctName = m_aAcctComboBox.Text;
			
			// The account is looked up by the name shown in the combo box, which was filled from
			// the model's account list.
			FinModel.Acct aFinModelAcct = FinApplication.Model.Accts.GetAcctByName(sAcctName);
			
			SMSmfRequest aSmsRequest = new SMSmfRequest(FinApplication.OEM.ProductCode, null,
				aFinModelAcct.BankCode, aFinModelAcct.AcctNo);

			SMHttpServiceScript aSmsScript = new SMHttpServiceScript(aSmsRequest);
			
			using(OnlineDocketForm aBusyForm = new OnlineDocketForm())
			{
				aBusyForm.Init(aSmsRequest.Title);
				aSmsScript.RunScript(aBusyForm);
				// The request's outcome is read only after the busy dialog returns.
				aBusyForm.ShowDialog();
			}

			// Any state other than Success leaves the stored name, key and template unchanged.
			if(aSmsRequest.State != SMHttpServiceRequestState.Success)
			{
				return false;
			}
			
			m_sAcctName = sAcctName;
			m_sLicenseKey = aSmsRequest.LicenseKey;

			// The ordering account comes from the selected account; the payee set in
			// _GetRemittTemplate stays.
			m_aRemittTemplate.OrderingCustAcct	= new FinAcct(aFinModelAcct.AcctNo, "280", aFinModelAcct.BankCode);
			m_aRemittTemplate.Amount			= new SwiftAmt(aSmsRequest.Price, "EUR");
			m_aRemittTemplate.PaymtPurpose[1]	= m_sLicenseKey + " " + FinApplication.OEM.ProductCode;
			
			return true;
		}
	}
}
