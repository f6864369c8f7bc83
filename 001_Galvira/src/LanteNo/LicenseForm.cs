using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;

using Galvira.Gosub;
using Galvira.FinLicense;
using Galvira.BrinoFen;

namespace Galvira.LanteNo
{
   internal class LicenseForm : LayoutForm
   {
   //**************************************************************
   //  Private variables
   //**************************************************************

      private MainMenu  m_aDummyMainMenu;
      private MenuItem  m_aBuyRemittMenuItem;

      private GosubTextHeader m_aTextHeader;
      private Label     m_aSubHeaderLabel;
      private Label     m_aExplainLabel;
      private GosubTextBox m_aLicenseTextBox;

      private Label     m_aOwnerNameLabel;

      private Label     m_aCheckSubHeaderLabel;
      private GosubIconBox m_aCheckIconBox;
      private Label     m_aCheckLabel;

      private Label     m_aBrandingLabel;

      private Icon      m_aCheckSuccessIcon;
      private Icon      m_aCheckWarnIcon;
      private Icon      m_aCheckFailIcon;

      //  Current license status
      private License   m_aLicense;

      /// <summary>
      /// Last key that was checked; compared in LicenseTextBox_TextChanged to skip repeated checks.
      /// </summary>
      private string    m_sLicenseKey;


   //**************************************************************
   //  Constructor: LicenseForm
   //**************************************************************

      internal LicenseForm()
         : base (false)
      {
         //  Get the current license status
         m_aLicense = FinApplication.License;

         //  Load the check mark images
         m_aCheckSuccessIcon = new Icon(FinApplication.GetResourceStream("Images.Success.ico"));
         m_aCheckWarnIcon    = new Icon(FinApplication.GetResourceStream("Images.Warning.ico"));
         m_aCheckFailIcon    = new Icon(FinApplication.GetResourceStream("Images.Critical.ico"));

         _InitComponents();
      }


   //**************************************************************
   //  Method: Dispose
   //--------------------------------------------------------------

      protected override void Dispose(bool fDisposing)
      {
         // Only the three icons are freed here; controls are parented to the form and are released
         // by the base class.
         if (fDisposing)
         {
            //  Free images
            if (m_aCheckSuccessIcon != null)
            {  m_aCheckSuccessIcon.Dispose();
               m_aCheckSuccessIcon = null;
            }

            if (m_aCheckWarnIcon != null)
            {  m_aCheckWarnIcon.Dispose();
               m_aCheckWarnIcon = null;
            }

            if (m_aCheckFailIcon != null)
            {  m_aCheckFailIcon.Dispose();
               m_aCheckFailIcon = null;
            }
         }

         base.Dispose (fDisposing);
      }


   //**************************************************************
   //  Method: ShowLicense
   //--------------------------------------------------------------

      internal DialogResult ShowLicense()
      {
      //  Set the owner name
         string sOwnerName = m_aLicense.OwnerName;
         if (sOwnerName == null || sOwnerName.Length == 0)
            sOwnerName = Txt.Get("LicenseForm_MissingOwnerName");
         m_aOwnerNameLabel.Text = sOwnerName;

      //  Set the license key
         m_sLicenseKey = m_aLicense.LicenseKey;

      //  Update UI according to license key
         _CheckLicenseKey (m_sLicenseKey);

         m_aLicenseTextBox.Text = m_sLicenseKey;
         return ShowDialog();
      }

   //**************************************************************
   //  Method: OnActivated
   //--------------------------------------------------------------

      protected override void OnActivated(EventArgs e)
      {
         //  Keep the controller alive in case we're in that mode
         FinApplication.Controller.KeepAlive();

         base.OnActivated(e);
      }

   //**************************************************************
   //  Method: OnGotFocus
   //--------------------------------------------------------------

      protected override void OnGotFocus(EventArgs e)
      {
         //  SmartPhone won't let us select the text box, so do
         //  it by hand at this time.
         m_aLicenseTextBox.Focus();

         base.OnGotFocus(e);
      }


   //**************************************************************
   //  Method: OnClosed
   //--------------------------------------------------------------

      protected override void OnClosed(EventArgs e)
      {
         //  Store new license key
         m_aLicense.LicenseKey = m_aLicenseTextBox.Text;
         base.OnClosed(e);
      }


   //**************************************************************
   //  Method: TextHeader_Help
   //--------------------------------------------------------------

      private void TextHeader_Help(Object sender, EventArgs e)
      {
         GosubShell.ShowHelp(FinApplication.OEM.AppBaseName + ".htm#LicenseForm");
      }


   //**************************************************************
   //  Method: LicenseTextBox_TextChanged
   //--------------------------------------------------------------

      private void LicenseTextBox_TextChanged(Object sender, EventArgs e)
      {
         string sLicenseKey = m_aLicenseTextBox.Text;
         // The early return matters: assigning the same key back to the text box (ShowLicense,
         // BuyRemittMenuItem_Click) raises TextChanged again, and this guard stops a second check
         // of a key already checked.
         if (sLicenseKey == m_sLicenseKey)
            return;

         m_sLicenseKey = sLicenseKey;

         //  Update UI according to license key
         _CheckLicenseKey (sLicenseKey);
      }

   //**************************************************************
   //  Method: BuyRemittMenuItem_Click
   //--------------------------------------------------------------

      private void BuyRemittMenuItem_Click(Object sender, EventArgs e)
      {
         //  Give user a chance to buy the online remittance, or the
         //  SMS service
         _BuyBrinoFen();

         //  Re-check the license key in case they just bought something
         m_sLicenseKey = m_aLicense.LicenseKey;
         _CheckLicenseKey (m_sLicenseKey);
         m_aLicenseTextBox.Text = m_sLicenseKey;
      }


   //**************************************************************
   //  Method: _InitComponents
   //--------------------------------------------------------------

      private void _InitComponents()
      {
         //  Create menu items
         m_aDummyMainMenu = new MainMenu();
         m_aBuyRemittMenuItem = new MenuItem();
         m_aBuyRemittMenuItem.Text = Txt.Get("LicenseForm_BuyRemitt");
         m_aBuyRemittMenuItem.Click += BuyRemittMenuItem_Click;

         //  Only show menu item if the OEM offers something to buy
         if (FinApplication.OEM.BuySms)
         {
            if (SMBuySms.IsSmsAvailable())
               m_aDummyMainMenu.MenuItems.Add (m_aBuyRemittMenuItem);
         }
         else
         {
            if (FinApplication.OEM.BuyRemitt)
               m_aDummyMainMenu.MenuItems.Add (m_aBuyRemittMenuItem);
         }

         //  Create fonts
         Font aPlainFont = new Font("Tahoma", 8, FontStyle.Regular);
         Font aBoldFont  = new Font("Tahoma", 8, FontStyle.Bold);

         //  Can't resize or minimize this dialog
         MinimizeBox = false;

         Text = FinApplication.Caption;
         Font = aPlainFont;
         // An empty menu is still assigned so the form always has a menu bar, even when the
         // edition offers nothing to buy.
         Menu = m_aDummyMainMenu;

         //  Create header
         m_aTextHeader = new GosubTextHeader();
         m_aTextHeader.Text = String.Format (Txt.Get("LicenseForm_Header"), 
                                             FinApplication.Caption);
         m_aTextHeader.HelpButton = true;

         m_aSubHeaderLabel = new Label();
         m_aSubHeaderLabel.Text = Txt.Get("LicenseForm_SubHeader");
         m_aSubHeaderLabel.Font = aBoldFont;

         //  Create explanation
         m_aExplainLabel = new Label();
         m_aExplainLabel.Text = Txt.Get("LicenseForm_Explain");
         m_aExplainLabel.Font = aPlainFont;

         //  Create license textbox
         m_aLicenseTextBox = new GosubTextBox();
         m_aLicenseTextBox.Font = aPlainFont;

         //  Create owner name
         m_aOwnerNameLabel = new Label();
         m_aOwnerNameLabel.Font = aPlainFont;
         m_aOwnerNameLabel.ForeColor = SystemColors.Highlight;

         //  Create sub-header and check icon
         m_aCheckSubHeaderLabel = new Label();
         m_aCheckSubHeaderLabel.Text = Txt.Get("LicenseForm_CheckSubHeader");
         m_aCheckSubHeaderLabel.Font = aBoldFont;

         m_aCheckIconBox = new GosubIconBox();

         m_aCheckLabel = new Label();
         m_aCheckLabel.Font = aPlainFont;

         //  Create branding labels
         m_aBrandingLabel = new Label();
         m_aBrandingLabel.Text = FinApplication.OEM.Brand + ", " + FinApplication.OEM.ProductCode;
         m_aBrandingLabel.Font = new Font("Tahoma", 7, FontStyle.Regular);
         m_aBrandingLabel.ForeColor = SystemColors.GrayText;

         //  Add controls to layout form
         m_aTextHeader.Parent           = this;
         m_aSubHeaderLabel.Parent       = this;
         m_aExplainLabel.Parent         = this;
         m_aLicenseTextBox.Parent       = this;

         m_aOwnerNameLabel.Parent       = this;

         m_aCheckSubHeaderLabel.Parent  = this;
         m_aCheckIconBox.Parent         = this;
         m_aCheckLabel.Parent           = this;

         m_aBrandingLabel.Parent        = this;

         //  Register events
         m_aTextHeader.Help += TextHeader_Help;
         m_aLicenseTextBox.TextChanged += LicenseTextBox_TextChanged;
      }

   //**************************************************************
   //  Method: OnLayout
   //--------------------------------------------------------------

      internal override void OnLayout(int nWidth, int nHeight)
      {
         // Fixed pixel rows from the top: header 0-24, key entry at 84, check result at 148-163,
         // branding at 172; widths follow the form with an 8-pixel margin each side.
         m_aTextHeader.Bounds       = new Rectangle(0, 0, nWidth, 24);
         m_aSubHeaderLabel.Bounds   = new Rectangle(8	,32	,nWidth-16	,16);
         m_aExplainLabel.Bounds     = new Rectangle(8	,52	,nWidth-16	,32);
         m_aLicenseTextBox.Bounds   = new Rectangle(8	,84	,nWidth-16	,19);

         m_aOwnerNameLabel.Bounds   = new Rectangle(8	,108,nWidth-16	,16);

         m_aCheckSubHeaderLabel.Bounds = new Rectangle(8,	128,nWidth-16	,16);
         m_aCheckIconBox.Bounds     = new Rectangle(8,	148,16		,16);
         // Offset 2 pixels down and starting at 32 so the 13-pixel text sits centred beside the
         // 16-pixel icon at x 8.
         m_aCheckLabel.Bounds       = new Rectangle(32,	150,nWidth-40	,13);

         m_aBrandingLabel.Bounds    = new Rectangle(8	,172,nWidth-16	,13);
      }


   //**************************************************************
   //  Method: _CheckLicenseKey
   //--------------------------------------------------------------
      //  Check the new license key. Since it could be invalid, or empty
      //  (reverting to evaluation). So update the form appropriately.

      private void _CheckLicenseKey (string sLicenseKey)
      {
      //  First we must have the owner name in order to check the license key

         string sOwnerName = m_aLicense.OwnerName;
         // Only a null owner name blocks the check; an empty name gets through to CheckLicenseKey,
         // although ShowLicense displays it as missing.
         if (sOwnerName == null)
         {
            //  Since we don't have owner name, we can't check the license key
            m_aCheckIconBox.Icon = m_aCheckFailIcon;
            m_aCheckLabel.Text = Txt.Get("LicenseForm_NoOwnerName");

            m_aBuyRemittMenuItem.Enabled = false;
            return;
         }

      //  If the new license key is empty, then revert to evaluation mode

         if (sLicenseKey == null || sLicenseKey == "")
         {
               //  If we're in an evaluation, tell user days remaining
               int nEvalDays = m_aLicense.GetRemainingTrialDays();
               // Zero or negative remaining days count as expired; only a positive count shows the
               // trial warning.
               if (nEvalDays > 0)
               {
                  string sDaysLeft = String.Format (Txt.Get("LicenseForm_Trial"), nEvalDays);
                  m_aCheckIconBox.Icon = m_aCheckWarnIcon;
                  m_aCheckLabel.Text = sDaysLeft;

                  m_aBuyRemittMenuItem.Enabled = true;
               }
               else
               {
                  m_aCheckIconBox.Icon = m_aCheckFailIcon;
                  m_aCheckLabel.Text = Txt.Get("LicenseForm_Expired");

                  m_aBuyRemittMenuItem.Enabled = true;
               }
               return;
         }

      //  Do a real check on the license key

         bool fGoodKey = m_aLicense.CheckLicenseKey (sLicenseKey, sOwnerName);
         // The buy entry is disabled only for a good key or a missing owner name; any other
         // outcome leaves it enabled so the user can buy.
         if (fGoodKey == true)
         {
            m_aCheckIconBox.Icon = m_aCheckSuccessIcon;
            m_aCheckLabel.Text = Txt.Get("LicenseForm_KeyOK");

            m_aBuyRemittMenuItem.Enabled = false;
            return;
         }

         m_aCheckIconBox.Icon = m_aCheckFailIcon;
         m_aCheckLabel.Text = Txt.Get("LicenseForm_KeyBad");

         m_aBuyRemittMenuItem.Enabled = true;
      }


   //**************************************************************
   //  Method: _BuyBrinoFen
   //--------------------------------------------------------------
      //  Buy the remittance option or the SMS service

      private void _BuyBrinoFen()
      {
         SMBuySmsForm aBuySmsDlg = null;
         SMBuyRemittQuoteForm aBuyQuoteDlg = null;
         SMBuyRemittOrderForm aBuyDlg = null;
         try
         {
            DialogResult aResult;
            // This branch must mirror the menu rule in _InitComponents, or the entry would open a
            // purchase flow the edition doesn't offer.
            if (FinApplication.OEM.BuySms)
            {
               if (SMBuySms.IsSmsAvailable())
               {
                  aBuySmsDlg = new SMBuySmsForm();
                  aResult = aBuySmsDlg.ShowDialog();
               }
               // The SMS dialog's result is not used; the caller re-reads the license key whatever
               // happened.
               return;
            }

            //  First, get the information needed for a quote
            aBuyQuoteDlg = new SMBuyRemittQuoteForm();
            aResult = aBuyQuoteDlg.ShowDialog();
            // The order form needs the account name, template and key from the quote dialog, so it
            // is shown only after an OK quote.
            if (aResult != DialogResult.OK)
               return;

            //  Then show the user the actual remittance order form
            aBuyDlg = new SMBuyRemittOrderForm();
            aResult = aBuyDlg.ShowForm (aBuyQuoteDlg.AcctName, aBuyQuoteDlg.RemittTemplate,
                  aBuyQuoteDlg.LicenseKey);
            if (aResult != DialogResult.OK)
               return;
         }
         finally
         {
            // Each dialog is disposed in finally because an early return or an exception can leave
            // any of them created; null checks cover those never reached.
            if (aBuySmsDlg != null)
               aBuySmsDlg.Dispose();
            if (aBuyDlg != null)
               aBuyDlg.Dispose();
            if (aBuyQuoteDlg != null)
               aBuyQuoteDlg.Dispose();
         }
      }
   }
}
