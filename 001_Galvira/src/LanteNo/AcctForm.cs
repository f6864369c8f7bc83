/*
 * Dialog for creating a bank account, or showing and editing an existing one. NewAcct and ShowAcct
 * set the mode before the base ShowForm runs: a null m_aAcct means a new account, and two auto
 * flags decide whether typing a bank code or account number may fill in the IBAN and the account
 * name. OnFillValues copies an existing account into the items. OnFormOK checks a new account's
 * IBAN, rejects duplicate IBANs or names, and creates the Acct. It then writes the editable fields
 * in both modes and records the typed numbers in the model memos that supply the drop-downs.
 */
using System;
using System.Windows.Forms;
using System.ComponentModel;
using Galvira.Gosub;
using Galvira.Swift;
using Galvira.FinModel;

namespace Galvira.LanteNo
{
	//
	// AcctForm
	//
	internal class AcctForm : BaseForm
	{
		internal AcctForm()
		: base(Txt.Get("AcctForm_Header"), "AcctForm", false)
		{
			// BankCode
			m_aBankCodeFormItem.Label = Txt.Get("AcctForm_BankCodeLabel");
			m_aBankCodeFormItem.ItemType = GosubFormItemType.Edit;
			m_aBankCodeFormItem.Mandatory = true;
			m_aBankCodeFormItem.MaxLength = 8;
			m_aBankCodeFormItem.ItemCase = GosubFormItemCase.Uppercase;
			// These drop-down suggestions come from the model memos that OnFormOK adds to after
			// each accepted dialog.
			m_aBankCodeFormItem.DropDownTexts = FinApplication.Model.Memos.BankCodeMemo;
			// AcctNo
			m_aAcctNoFormItem.Label = Txt.Get("AcctForm_AcctNoLabel");
			m_aAcctNoFormItem.ItemType = GosubFormItemType.Edit;
			m_aAcctNoFormItem.Mandatory = true;
			m_aAcctNoFormItem.MaxLength = 10;
			m_aAcctNoFormItem.ItemCase = GosubFormItemCase.Uppercase;
			m_aAcctNoFormItem.DropDownTexts = FinApplication.Model.Memos.AcctNoMemo;
			// AcctName
			m_aAcctNameFormItem.Label = Txt.Get("AcctForm_AcctNameLabel");
			m_aAcctNameFormItem.Mandatory = true;
			m_aAcctNameFormItem.MaxLength = 30;
			m_aAcctNameFormItem.ItemCase = GosubFormItemCase.ProperCase;
			// FinTSSubHeader
			m_aFinTSSubHeader.Label = Txt.Get("Contact");
			m_aFinTSSubHeader.ItemType = GosubFormItemType.SubHeader;
			// ContactName
			m_aContactNameFormItem.Label = Txt.Get("ContactName");
			m_aContactNameFormItem.ItemType = GosubFormItemType.Choice;
			// The set is created once and handed to the item; _FillContacts clears and refills
			// this same instance on each show.
			m_vsContactNames = new GosubStringSet();
			m_aContactNameFormItem.DropDownTexts = m_vsContactNames;
			m_aContactNameFormItem.Mandatory = true;
			// IntlSubHeader
			m_aIntlSubHeader.Label = Txt.Get("AcctForm_IntlSubHeader");
			m_aIntlSubHeader.ItemType = GosubFormItemType.SubHeader;
			// IBAN
			m_aIbanFormItem.Label = Txt.Get("AcctForm_IbanLabel");
			m_aIbanFormItem.Mandatory = false;
			m_aIbanFormItem.MaxLength = 34;
			m_aIbanFormItem.ItemCase = GosubFormItemCase.Uppercase;
			// BIC
			m_aBicFormItem.Label = Txt.Get("AcctForm_BicLabel");
			m_aBicFormItem.MinLength = 8;
			m_aBicFormItem.MaxLength = 11;
			m_aBicFormItem.ItemCase = GosubFormItemCase.Uppercase;
			// AddlSubHeader
			m_aAddlSubHeader.Label = Txt.Get("AcctForm_AddlSubHeader");
			m_aAddlSubHeader.ItemType = GosubFormItemType.SubHeader;
			// AcctHolderName
			m_aAcctHolderNameFormItem.Label = Txt.Get("AcctForm_AcctHolderNameLabel");
			m_aAcctHolderNameFormItem.MaxLength = 56;
			m_aAcctHolderNameFormItem.ItemCase = GosubFormItemCase.Exact;
			// AcctDescription
			m_aAcctDescriptionFormItem.Label = Txt.Get("AcctForm_AcctDescriptionLabel");
			m_aAcctDescriptionFormItem.MaxLength = 30;
			m_aAcctDescriptionFormItem.ItemCase = GosubFormItemCase.Exact;
			// Events
			m_aBankCodeFormItem.TextChanged += new EventHandler(BankCodeFormItem_TextChanged);
			m_aAcctNoFormItem.TextChanged += new EventHandler(AcctNoFormItem_TextChanged);
			m_aAcctNameFormItem.TextChanged += new EventHandler(AcctNameFormItem_TextChanged);
			m_aIbanFormItem.TextChanged += new EventHandler(IbanFormItem_TextChanged);
			// Add
			AddFormItem(m_aBankCodeFormItem);
			AddFormItem(m_aAcctNoFormItem);
			AddFormItem(m_aAcctNameFormItem);
			AddFormItem(m_aFinTSSubHeader);
			AddFormItem(m_aContactNameFormItem);
			AddFormItem(m_aIntlSubHeader);
			AddFormItem(m_aIbanFormItem);
			AddFormItem(m_aBicFormItem);
			AddFormItem(m_aAddlSubHeader);
			AddFormItem(m_aAcctHolderNameFormItem);
			AddFormItem(m_aAcctDescriptionFormItem);
		}

		/* "New" */

		internal Acct NewAcct()
		{
			// A null m_aAcct tells OnFormOK to build a new account. Both auto flags start true, so
			// the IBAN and name follow the bank code and account number until the user types those
			// fields directly.
			_FillContacts();
			m_aAcct = null;
			m_fAutoIBAN = true;
			m_fAutoAcctName = true;
			// Items
			m_aBankCodeFormItem.Enabled = true;
			m_aAcctNoFormItem.Enabled = true;
			m_aIbanFormItem.Enabled = true;
			// Show
			DialogResult aDialogResult = base.ShowForm(FormMode.New);
			if (aDialogResult != DialogResult.OK)
			{
				// On cancel the caller gets null; on OK it gets the account that OnFormOK created.
				return null;
			}
			// OK
			return m_aAcct;
		}

		/* "Open" / "Edit" */

		internal DialogResult ShowAcct(Acct aAcct, BaseForm.FormMode nFormMode)
		{
			_FillContacts();
			// The key fields are disabled because OnFormOK sets bank code, account number and IBAN
			// only for new accounts. Clearing the auto flags stops the change handlers from
			// overwriting the stored values while the items are filled.
			m_aAcct = aAcct;
			m_fAutoIBAN = false;
			m_fAutoAcctName = false;
			// Items
			m_aBankCodeFormItem.Enabled = false;
			m_aAcctNoFormItem.Enabled = false;
			m_aIbanFormItem.Enabled = false;
			// Show
			return base.ShowForm(nFormMode);
		}

		protected override void OnFillValues()
		{
			// Requires a non-null m_aAcct, which only ShowAcct provides.
			m_aBankCodeFormItem.Text = m_aAcct.BankCode;
			m_aAcctNoFormItem.Text = m_aAcct.AcctNo;
			m_aAcctNameFormItem.Text = m_aAcct.AcctName;
			m_aContactNameFormItem.Text = m_aAcct.ContactName;
			m_aIbanFormItem.Text = m_aAcct.IBAN.IBAN;
			m_aBicFormItem.Text = m_aAcct.BIC;
			m_aAcctHolderNameFormItem.Text = m_aAcct.AcctHolderName;
			m_aAcctDescriptionFormItem.Text = m_aAcct.AcctDescription;
		}

		private void BankCodeFormItem_TextChanged(object sender, EventArgs e)
		{
			// The IBAN is regenerated on every keystroke in either key field, as long as auto mode
			// is still on.
			_AutoIBAN();
		}

		private void AcctNoFormItem_TextChanged(object sender, EventArgs e)
		{
			_AutoIBAN();
			// AcctName
			if (m_fAutoAcctName)
			{
				// Setting the name text raises AcctNameFormItem_TextChanged, which clears the flag
				// for any non-null text. The next line turns it back on, so the name keeps
				// following the account number.
				m_aAcctNameFormItem.Text = m_aAcctNoFormItem.Text;
				m_fAutoAcctName = true;
			}
		}

		private void AcctNameFormItem_TextChanged(object sender, EventArgs e)
		{
			// Once the user types a name, auto naming stops. Only a null text turns it back on.
			m_fAutoAcctName = (m_aAcctNameFormItem.Text == null);
		}

		private void IbanFormItem_TextChanged(object sender, EventArgs e)
		{
			// Same rule as for the name: a typed IBAN stops auto generation, and a null text
			// restores it.
			m_fAutoIBAN = (m_aIbanFormItem.Text == null);
		}

		protected override void OnFormOK(CancelEventArgs e)
		{
			// The new-account branch; in edit mode these key values are left unchanged.
			if (m_aAcct == null)
			{
				// NewAcct
				AcctRegionInfo aAcctRegionInfo = AcctRegionInfo.GermanRegion;
				string sBankCode = m_aBankCodeFormItem.Text;
				string sAcctNo = m_aAcctNoFormItem.Text;
				string sIBAN = m_aIbanFormItem.Text;
				SwiftIBAN aSwiftIBAN = SwiftIBAN.NullIBAN;
				if (sIBAN != null)
				{
					// IBAN
					sIBAN = SwiftIBAN.Capture(sIBAN);
					if (!SwiftIBAN.IsValid(sIBAN))
					{
						FinApplication.ShowError("AcctForm_BadIban");
						e.Cancel = true;
						return;
					}
					aSwiftIBAN = new SwiftIBAN(sIBAN);
				}
				else
				{
					// AutoIBAN
					try
					{
						// With no IBAN text, the IBAN is built from the German country code, bank
						// code and account number. If that constructor throws, "XX" is used as the
						// country code instead.
						aSwiftIBAN = new SwiftIBAN(aAcctRegionInfo.TwoLetterISORegionName, sBankCode, sAcctNo);
					}
					catch
					{
						aSwiftIBAN = new SwiftIBAN("XX", sBankCode, sAcctNo);
					}
				}
				// Dupe
				Acct aAcct = FinApplication.Model.Accts.GetAcctByIBAN(aSwiftIBAN);
				if (aAcct != null)
				{
					// Dupe
					FinApplication.ShowError("AcctForm_DupeIban");
					e.Cancel = true;
					return;
				}
				// Dupe
				aAcct = FinApplication.Model.Accts.GetAcctByName(m_aAcctNameFormItem.Text);
				if (aAcct != null)
				{
					// Dupe
					FinApplication.ShowError("AcctForm_DupeAcctName");
					e.Cancel = true;
					return;
				}
				// New
				m_aAcct = new Acct(FinApplication.Model);
				m_aAcct.CountryCode = aAcctRegionInfo.TwoLetterISORegionName;
				m_aAcct.BankCode = sBankCode;
				m_aAcct.AcctNo = sAcctNo;
				m_aAcct.IBAN = aSwiftIBAN;
			}
			// Values
			m_aAcct.Currency = "EUR";
			m_aAcct.AcctName = m_aAcctNameFormItem.Text;
			m_aAcct.ContactName = m_aContactNameFormItem.Text;
			m_aAcct.BIC = m_aBicFormItem.Text;
			m_aAcct.AcctHolderName = m_aAcctHolderNameFormItem.Text;
			m_aAcct.AcctDescription = m_aAcctDescriptionFormItem.Text;
			// Memos
			Memos aMemos = FinApplication.Model.Memos;
			// The account number is always recorded, while the bank code is recorded only when it
			// is non-null.
			aMemos.AcctNoMemo.Add(m_aAcctNoFormItem.Text);
			if (m_aBankCodeFormItem.Text != null)
			{
				aMemos.BankCodeMemo.Add(m_aBankCodeFormItem.Text);
			}
		}

		private void _FillContacts()
		{
			// Cleared first so the choice list reflects the model's current contacts each time the
			// dialog opens.
			m_vsContactNames.Clear();
			foreach (OnlineContact aContact in FinApplication.Model.Contacts.ContactsList)
			{
				m_vsContactNames.Add(aContact.ContactName);
			}
		}

		private void _AutoIBAN()
		{
			if (m_fAutoIBAN)
			{
				// IBAN
				SwiftIBAN aIBAN = AcctRegionInfo.GermanRegion.GenerateIBAN(m_aAcctNoFormItem.Text, m_aBankCodeFormItem.Text);
				if (!aIBAN.IsNull)
				{
					m_aIbanFormItem.Text = aIBAN.IBAN;
					// Writing the text raises IbanFormItem_TextChanged, which clears the flag;
					// this restores it so generation continues.
					m_fAutoIBAN = true;
				}
			}
		}

		private GosubFormItem m_aBankCodeFormItem = new GosubFormItem();
		private GosubFormItem m_aAcctNoFormItem = new GosubFormItem();
		private GosubFormItem m_aAcctNameFormItem = new GosubFormItem();

		private GosubFormItem m_aFinTSSubHeader = new GosubFormItem();
		private GosubFormItem m_aContactNameFormItem = new GosubFormItem();

		private GosubFormItem m_aIntlSubHeader = new GosubFormItem();
		private GosubFormItem m_aIbanFormItem = new GosubFormItem();
		private GosubFormItem m_aBicFormItem = new GosubFormItem();

		private GosubFormItem m_aAddlSubHeader = new GosubFormItem();
		private GosubFormItem m_aAcctHolderNameFormItem = new GosubFormItem();
		private GosubFormItem m_aAcctDescriptionFormItem = new GosubFormItem();
		
		private GosubStringSet m_vsContactNames;

		private Acct m_aAcct;
		/// <summary>
		/// True while the IBAN shown was generated rather than typed by the user.
		/// </summary>
		private bool m_fAutoIBAN;
		private bool m_fAutoAcctName;
	}
}
