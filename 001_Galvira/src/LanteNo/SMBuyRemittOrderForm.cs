/*
 * Order form for buying a license key by online remittance. It shows the paying account and the
 * price read-only and collects a billing address. On OK it first posts the address and license key
 * to the HTTP service; only if that succeeds does it send the remittance and, on success, activate
 * the license. ShowForm must supply the account name, remittance template and key first, because
 * OnFillDefaults and OnFormOK read those fields.
 */
using System.Windows.Forms;
using System.ComponentModel;
using Galvira.Gosub;
using Galvira.Swift;
using Galvira.FinTS;
using Galvira.FinModel;
using Galvira.BrinoFen;

namespace Galvira.LanteNo
{
	internal class SMBuyRemittOrderForm : BaseForm
	{
		private GosubFormItem m_aQuoteSubHeader;
		private GosubFormItem m_aAcctNameFormItem;
		private GosubFormItem m_aPriceFormItem;
		
		private GosubFormItem m_aAddressSubHeader;
		private GosubFormItem m_aNameFormItem;
		private GosubFormItem m_aStreetFormItem;
		private GosubFormItem m_aZipCodeFormItem;
		private GosubFormItem m_aCityFormItem;
		private GosubFormItem m_aEMailFormItem;

		private string m_sAcctName;
		private FinRemitt m_aRemittTemplate;

		private string m_sLicenseKey;

		internal SMBuyRemittOrderForm() : base("Bestellung",
				"SMBuyRemittOrderForm", false)
		{
			m_aQuoteSubHeader = new GosubFormItem();
			m_aAcctNameFormItem = new GosubFormItem();
			m_aPriceFormItem = new GosubFormItem();
			
			m_aAddressSubHeader = new GosubFormItem();
			m_aNameFormItem = new GosubFormItem();
			m_aStreetFormItem = new GosubFormItem();
			m_aZipCodeFormItem = new GosubFormItem();
			m_aCityFormItem = new GosubFormItem();
			m_aEMailFormItem = new GosubFormItem();

			// Quote:

			m_aQuoteSubHeader.Label = "Zahlungsdetails";
			m_aQuoteSubHeader.ItemType = GosubFormItemType.SubHeader;

			m_aAcctNameFormItem.Label = "Konto:";
			// Account and price are display-only and are filled in OnFillDefaults from ShowForm's
			// arguments.
			m_aAcctNameFormItem.Enabled = false;

			m_aPriceFormItem.Label = "Preis:";
			m_aPriceFormItem.Enabled = false;

			// Address:

			m_aAddressSubHeader.Label = "Rechnungsempfänger";
			m_aAddressSubHeader.ItemType = GosubFormItemType.SubHeader;

			m_aNameFormItem.Label = "Name:";
			m_aNameFormItem.Mandatory = true;
			m_aNameFormItem.MaxLength = 60;
			m_aNameFormItem.ItemCase = GosubFormItemCase.CaseSensitive;

			m_aStreetFormItem.Label = "Straße:";
			m_aStreetFormItem.Mandatory = true;
			m_aStreetFormItem.MaxLength = 60;
			m_aStreetFormItem.ItemCase = GosubFormItemCase.NoCheck;

			m_aZipCodeFormItem.Label = "PLZ:";
			m_aZipCodeFormItem.Mandatory = true;
			// Min and max length of 5 on a numeric item limits the zip code to exactly five
			// digits.
			m_aZipCodeFormItem.MinLength = 5;
			m_aZipCodeFormItem.MaxLength = 5;
			m_aZipCodeFormItem.ItemType = GosubFormItemType.Numeric;

			m_aCityFormItem.Label = "Ort:";
			m_aCityFormItem.Mandatory = true;
			m_aCityFormItem.MaxLength = 60;
			m_aCityFormItem.ItemCase = GosubFormItemCase.NoCheck;

			m_aEMailFormItem.Label = "E-Mail:";
			m_aEMailFormItem.Mandatory = true;
			m_aEMailFormItem.MaxLength = 100;

			// Add Form Items:

			this.AddFormItem(m_aQuoteSubHeader);
			this.AddFormItem(m_aAcctNameFormItem);
			this.AddFormItem(m_aPriceFormItem);

			this.AddFormItem(m_aAddressSubHeader);
			this.AddFormItem(m_aNameFormItem);
			this.AddFormItem(m_aStreetFormItem);
			this.AddFormItem(m_aZipCodeFormItem);
			this.AddFormItem(m_aCityFormItem);
			this.AddFormItem(m_aEMailFormItem);
		}

		/// <summary>
		/// The stored values are read later by OnFillDefaults and OnFormOK; the form always opens
		/// in New mode.
		/// </summary>
		internal DialogResult ShowForm(string sAcctName,
				FinRemitt aRemittTemplate, string sLicenseKey)
		{
			this.m_sAcctName = sAcctName;
			this.m_aRemittTemplate = aRemittTemplate;
			this.m_sLicenseKey = sLicenseKey;

			return (this.ShowForm(FormMode.New));
		}

		protected override void OnFillDefaults()
		{
			m_aAcctNameFormItem.Text = m_sAcctName;
			// N2 uses the current culture, so 1234.5 shows as 1,234.50 or 1.234,50 depending on
			// the culture.
			m_aPriceFormItem.Text = m_aRemittTemplate.Amount.Value.ToString("N2") + " € inkl. MwSt.";
			
			// Name and e-mail start from the license owner's data but stay editable.
			m_aNameFormItem.Text = FinApplication.License.OwnerName;
			m_aEMailFormItem.Text = FinApplication.License.OwnerEMail;
		}

		protected override void OnFormOK(CancelEventArgs e)
		{
			// Confirm order:

			if(FinApplication.ShowMessageBox("Freischaltschlüssel wird jetzt per Online-Überweisung gekauft und" +
					" BrinoFen Mobile freigeschalten. Die Online-Überweisung jetzt durchführen?") != DialogResult.Yes)
			{
				// Declining the confirmation cancels before any network request is made.
				e.Cancel = true;
				return;
			}

			// Post ADR request:

			SMAdrRequest aAdrRequest = new SMAdrRequest(
					m_aNameFormItem.Text, m_sLicenseKey,
					m_aStreetFormItem.Text, m_aZipCodeFormItem.Text,
					m_aCityFormItem.Text, m_aEMailFormItem.Text);

			// The script runs the request while the docket dialog is shown. The dialog is disposed
			// in finally, even if Init, RunScript or ShowDialog throws.
			SMHttpServiceScript aServiceScript = new SMHttpServiceScript(aAdrRequest);

			OnlineDocketForm aDocketForm = new OnlineDocketForm();

			try
			{
				aDocketForm.Init(aAdrRequest.Title);
				aServiceScript.RunScript(aDocketForm);

				aDocketForm.ShowDialog();
			}
			finally
			{
				aDocketForm.Dispose();
			}
			
			// Any state other than Success stops here, so no remittance is sent when the order was
			// not transmitted.
			if(aAdrRequest.State != SMHttpServiceRequestState.Success)
			{
				FinApplication.ShowErrorBox("Die Bestellung konnte nicht übertragen werden. Die Online-Überweisung wurde nicht durchgeführt.");

				e.Cancel = true;
				return;
			}

			// Bestellung am HTTP-Service erfolgreich, daher Online-Überweisung durchführen:

			Acct aAcct = FinApplication.Model.Accts.GetAcctByName(m_sAcctName);

			// The remittance is built from the template passed to ShowForm and the account found
			// by the displayed name.
			Order aRemittOrder = Outbox.CreateRemittOrder(aAcct, m_aRemittTemplate,
					"SingRemitt", "Freischaltschlüssel kaufen");

			FinApplication.Controller.SendLicenseOrder(aRemittOrder, "Freischaltschlüssel kaufen");

			// All three succeeded variants count as success. e.Cancel is not set in either branch.
			if(aRemittOrder.State == OrderState.Succeeded ||
					aRemittOrder.State == OrderState.SucceededInfo ||
					aRemittOrder.State == OrderState.SucceededWarning)
			{
				// License OK, do activation:

				FinApplication.License.DoLicense();

				FinApplication.ShowMessageBox("Die Online-Überweisung war erfolgreich und BrinoFen" +
						" Mobile wurde freigeschaltet. Bitte notieren Sie sich den Freischaltschlüssel" +
						" für Ihre Unterlagen.");
			}
			else
			{
				// The address order has already been posted at this point; only a message is
				// shown.
				FinApplication.ShowMessageBox("Die Online-Überweisung ist fehlgeschlagen. Bitte prüfen" +
						" Sie Ihren Kontoauszug und wenden Sie sich ggfs. an den Support.");
			}
		}
	}
}
