/*
 * Creates or edits a payee: name, country, domestic bank code and account number, two memo lines,
 * IBAN and BIC. NewPayee and ShowPayee set the payee being edited and the m_fAutoIBAN flag, then
 * show the form. OnFillDefaults and OnFillValues supply the starting values, and OnFormOK
 * validates the entries and writes them into the payee. While m_fAutoIBAN is on, edits to the bank
 * code or account number regenerate the IBAN through _AutoIBAN; typing into the IBAN item turns
 * the flag off. Accepted bank codes and account numbers go into memo lists that supply suggestions
 * for those same items.
 */
using System;
using Galvira.FinModel;
using Galvira.Gosub;
using Galvira.Swift;

namespace Galvira.LanteNo
{
    internal class PayeeForm : BaseForm
    {
        internal PayeeForm()
        : base(Txt.Get("PayeeForm_Header"), null, false)
        {
            m_aNameFormItem = new GosubFormItem();
            m_aCountryFormItem = new GosubFormItem();
            m_aBankCodeFormItem = new GosubFormItem();
            m_aAcctNoFormItem = new GosubFormItem();
            m_aMemoSubHeader = new GosubFormItem();
            m_aMemo1FormItem = new GosubFormItem();
            m_aMemo2FormItem = new GosubFormItem();
            m_aIntlSubHeader = new GosubFormItem();
            m_aIbanFormItem = new GosubFormItem();
            m_aBicFormItem = new GosubFormItem();

            m_aNameFormItem.Label = Txt.Get("PayeeForm_NameLabel");
            // The name is the only mandatory item, and OnFormOK also uses it as the key for its
            // duplicate check.
            m_aNameFormItem.Mandatory = true;
            m_aNameFormItem.MaxLength = 54;
            m_aNameFormItem.ItemCase = GosubFormItemCase.Upper;

            m_aCountryFormItem.Label = Txt.Get("PayeeForm_CountryLabel");
            m_aCountryFormItem.ItemType = GosubFormItemType.DropDown;
            // Choices come from AcctRegionInfo.DisplayNameSet. OnFormOK and _AutoIBAN map the
            // chosen display name back to a region.
            m_aCountryFormItem.DropDownTexts = AcctRegionInfo.DisplayNameSet;

            m_aBankCodeFormItem.Label = Txt.Get("PayeeForm_BankCodeLabel");
            m_aBankCodeFormItem.ItemType = GosubFormItemType.Text;
            m_aBankCodeFormItem.MaxLength = 30;
            m_aBankCodeFormItem.ItemCase = GosubFormItemCase.Lower;
            // Suggestions come from the memo list that OnFormOK extends with each accepted bank
            // code. The account number item below works the same way.
            m_aBankCodeFormItem.DropDownTexts = FinApplication.Model.Memos.BankCodeMemo;

            m_aAcctNoFormItem.Label = Txt.Get("PayeeForm_AcctNoLabel");
            m_aAcctNoFormItem.ItemType = GosubFormItemType.Text;
            m_aAcctNoFormItem.MaxLength = 30;
            m_aAcctNoFormItem.ItemCase = GosubFormItemCase.Lower;
            m_aAcctNoFormItem.DropDownTexts = FinApplication.Model.Memos.AcctNoMemo;

            m_aMemoSubHeader.Label = Txt.Get("PayeeForm_MemoSubHeader");
            m_aMemoSubHeader.ItemType = GosubFormItemType.SubHeader;

            m_aMemo1FormItem.ItemType = GosubFormItemType.Text;
            m_aMemo1FormItem.MaxLength = 27;
            m_aMemo1FormItem.ItemCase = GosubFormItemCase.Caps;

            m_aMemo2FormItem.ItemType = GosubFormItemType.Text;
            m_aMemo2FormItem.MaxLength = 27;
            m_aMemo2FormItem.ItemCase = GosubFormItemCase.Caps;

            m_aIntlSubHeader.Label = Txt.Get("PayeeForm_IntlSubHeader");
            m_aIntlSubHeader.ItemType = GosubFormItemType.SubHeader;

            m_aIbanFormItem.Label = Txt.Get("PayeeForm_IbanLabel");
            m_aIbanFormItem.MaxLength = 34;
            m_aIbanFormItem.ItemCase = GosubFormItemCase.Lower;

            m_aBicFormItem.Label = Txt.Get("PayeeForm_BicLabel");
            m_aBicFormItem.MinLength = 11;
            // Equal minimum and maximum lengths make a given BIC exactly 11 characters long.
            m_aBicFormItem.MaxLength = 11;
            m_aBicFormItem.ItemCase = GosubFormItemCase.Lower;

            // Changing the bank code or the account number may regenerate the IBAN. Changing the
            // IBAN decides whether generation stays on.
            m_aBankCodeFormItem.TextChanged 
            += new EventHandler(this.BankCodeFormItem_TextChanged);

            m_aAcctNoFormItem.TextChanged
            += new EventHandler(this.AcctNoFormItem_TextChanged);

            m_aIbanFormItem.TextChanged 
            += new EventHandler(this.IbanFormItem_TextChanged);

            this.AddFormItem(m_aNameFormItem);
            this.AddFormItem(m_aCountryFormItem);
            this.AddFormItem(m_aBankCodeFormItem);
            this.AddFormItem(m_aAcctNoFormItem);
            this.AddFormItem(m_aMemoSubHeader);
            this.AddFormItem(m_aMemo1FormItem);
            this.AddFormItem(m_aMemo2FormItem);
            this.AddFormItem(m_aIntlSubHeader);
            this.AddFormItem(m_aIbanFormItem);
            this.AddFormItem(m_aBicFormItem);
        }


        internal Payee NewPayee()
        {
            // A null payee makes OnFormOK create a new Payee. The flag lets the IBAN follow the
            // bank code and account number from the start.
            m_aPayee = null;
            m_fAutoIBAN = true;

            System.Windows.Forms.DialogResult aResult = ShowForm(FormMode.New);
            if (aResult != System.Windows.Forms.DialogResult.OK)
            {
                // Any result other than OK returns null. OK returns the payee that OnFormOK built.
                return null;
            }

            return m_aPayee;
        }


        internal System.Windows.Forms.DialogResult ShowPayee(Payee aPayee, FormMode nFormMode)
        {
            m_aPayee = aPayee;
            // Editing starts with the flag off, so changing the bank code or account number does
            // not overwrite the stored IBAN. OnFormOK writes into this same object, so on OK the
            // caller's payee changes in place.
            m_fAutoIBAN = false;
            return ShowForm(nFormMode);
        }


        protected override void OnFillDefaults()
        {
            AcctRegionInfo aRegion = AcctRegionInfo.CurrentRegion;
            // A new payee starts with the current region preselected as its country.
            this.m_aCountryFormItem.Text = aRegion.DisplayName;
        }


        protected override void OnFillValues()
        {
            AcctRegionInfo aRegion
            = AcctRegionInfo.FromCountryCode(this.m_aPayee.CountryCode);

            string sDisplayName;
            // A country code that maps to no known region is shown as the raw code instead of a
            // display name.
            if (aRegion != null)
            {
                sDisplayName = aRegion.DisplayName;
            }
            else
            {
                sDisplayName = this.m_aPayee.CountryCode;
            }

            this.m_aNameFormItem.Text = m_aPayee.Name;
            this.m_aBankCodeFormItem.Text = m_aPayee.BankCode;
            this.m_aCountryFormItem.Text = sDisplayName;
            this.m_aAcctNoFormItem.Text = m_aPayee.AcctNo;
            this.m_aMemo1FormItem.Text = m_aPayee.Memo1;
            this.m_aMemo2FormItem.Text = m_aPayee.Memo2;
            this.m_aIbanFormItem.Text = this.m_aPayee.IBAN.IBAN;
            this.m_aBicFormItem.Text = this.m_aPayee.BIC;
        }


        private void BankCodeFormItem_TextChanged(object sender, EventArgs e)
        {
            this._AutoIBAN();
        }


        private void AcctNoFormItem_TextChanged(object sender, EventArgs e)
        {
            this._AutoIBAN();
        }


        private void IbanFormItem_TextChanged(object sender, EventArgs e)
        {
            // Any IBAN text counts as entered by hand, which stops automatic generation. A null
            // Text, which the code treats as an empty item, turns generation back on.
            m_fAutoIBAN = (m_aIbanFormItem.Text == null);
        }

        
        protected override void OnFormOK(System.ComponentModel.CancelEventArgs e)
        {
            // These defaults are stored when the IBAN or country item is left empty: a null IBAN
            // and no country code.
            SwiftIBAN aIBAN = SwiftIBAN.NullIBAN;
            AcctRegionInfo aRegion = null;

            if (m_aIbanFormItem.Text != null)
            {
                // The captured string, not the raw text, is validated and stored.
                string sLocal = SwiftIBAN.Capture(this.m_aIbanFormItem.Text);
                if (!SwiftIBAN.IsValid(sLocal))
                {
                    FinApplication.ShowError("PayeeForm_BadIban");
                    e.Cancel = true;
                    return;
                }
                aIBAN = new SwiftIBAN(sLocal);
            }

            if (m_aCountryFormItem.Text != null)
            {
                // The bank code and account number are checked against the selected region's rules
                // only when a country is chosen and that field is filled.
                aRegion = AcctRegionInfo.FromDisplayName(m_aCountryFormItem.Text);
                
                if (m_aBankCodeFormItem.Text != null
                && !aRegion.IsValidBankCode(m_aBankCodeFormItem.Text))
                {
                    FinApplication.ShowError("PayeeForm_BadBankCode");
                    e.Cancel = true;
                    return;
                }
                
                if (m_aAcctNoFormItem.Text != null
                && (!aRegion.IsValidAcctNo(m_aAcctNoFormItem.Text)))
                {
                    FinApplication.ShowError("PayeeForm_BadAcctNo");
                    e.Cancel = true;
                    return;
                }
            }

            // A name match counts as a duplicate only if it is a different object from the payee
            // being edited, so a payee may keep its own name. The casts to object force a
            // reference comparison.
            Payee aDupePayee = FinApplication.Model.Payees.FindPayee(m_aNameFormItem.Text);
            if (aDupePayee != null && ((object)aDupePayee) != ((object)m_aPayee))
            {
                FinApplication.ShowError("PayeeForm_DupePayee");
                e.Cancel = true;
                return;
            }

            // Every check above returns before this point, so a rejected OK leaves the payee
            // untouched.
            if (m_aPayee == null)
            {
                m_aPayee = new Payee();                
            }
            m_aPayee.Name = this.m_aNameFormItem.Text;
            m_aPayee.AcctNo = this.m_aAcctNoFormItem.Text;
            m_aPayee.BankCode = this.m_aBankCodeFormItem.Text;
            m_aPayee.Memo1 = this.m_aMemo1FormItem.Text;
            m_aPayee.Memo2 = this.m_aMemo2FormItem.Text;
            // The country is stored as the region's two-letter ISO code, or null when none was
            // chosen.
            m_aPayee.CountryCode = (aRegion != null) ? aRegion.TwoLetterISORegionName : null;
            m_aPayee.IBAN = aIBAN;
            m_aPayee.BIC = this.m_aBicFormItem.Text;

            // Only filled values are added to the memo lists that feed the suggestion texts of
            // these items.
            if (m_aAcctNoFormItem.Text != null)
            {
                FinApplication.Model.Memos.AcctNoMemo.Add(this.m_aPayee.AcctNo);
            }
            if (m_aBankCodeFormItem.Text != null)
            {
                FinApplication.Model.Memos.BankCodeMemo.Add(this.m_aPayee.BankCode);
            }
        }


        private void _AutoIBAN()
        {
            // A country is needed to pick the region's IBAN rules. Without one, or when the region
            // yields a null IBAN from the current account number and bank code, the IBAN item is
            // left as it is.
            if (m_fAutoIBAN && m_aCountryFormItem.Text != null)
            {
                AcctRegionInfo aRegion = AcctRegionInfo.FromDisplayName(m_aCountryFormItem.Text);
                if (aRegion != null)
                {
                    SwiftIBAN aIBAN
                    = aRegion.GenerateIBAN(m_aAcctNoFormItem.Text, m_aBankCodeFormItem.Text);
                    if (!aIBAN.IsNull)
                    {
                        this.m_aIbanFormItem.Text = aIBAN.IBAN;
                        // The IBAN TextChanged handler turns the flag off whenever the IBAN item
                        // holds text, so it is set back here. This keeps later bank code or
                        // account number edits regenerating the IBAN.
                        m_fAutoIBAN = true;
                    }
                }
            }
        }


        private GosubFormItem m_aNameFormItem;
        private GosubFormItem m_aCountryFormItem;
        private GosubFormItem m_aBankCodeFormItem;
        private GosubFormItem m_aAcctNoFormItem;
        private GosubFormItem m_aMemoSubHeader;
        private GosubFormItem m_aMemo1FormItem;
        private GosubFormItem m_aMemo2FormItem;
        private GosubFormItem m_aIntlSubHeader;
        private GosubFormItem m_aIbanFormItem;
        private GosubFormItem m_aBicFormItem;

        private Payee m_aPayee;
        private bool m_fAutoIBAN;
    }
}
