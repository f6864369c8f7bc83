/*
 * Edits one account payment in a dialog. The constructor builds the input items and fills their
 * drop-downs from the application model. ShowPaymt stores the payment and unlocks the core fields
 * (date, expense/income, amount, reminder flag) only in New mode. OnFillDefaults and OnFillValues
 * load the items, and OnFormOK writes them back. OnFormOK copies the core fields only while they
 * are enabled and always copies payee and purpose fields, then adds the entered values to the memo
 * lists and payee store that feed the drop-downs. Typing a known payee name fills in that payee's
 * stored details.
 */
#region Using

using System;
using System.Windows.Forms;

using Galvira.Swift;
using Galvira.FinTS;
using Galvira.FinModel;

#endregion

namespace Galvira.LanteNo
{
    internal class PaymtForm : BaseForm
    {
        #region Private Member Variables
        /// <summary>
        /// Core input items first, then the payee section, then the entry-info section; the two
        /// sub-header items only title their sections and carry no value.
        /// </summary>
        private Galvira.Gosub.GosubFormItem m_aDateFormItem;
        private Galvira.Gosub.GosubFormItem m_aExpenseIncomeFormItem;
        private Galvira.Gosub.GosubFormItem m_aAmountFormItem;
        private Galvira.Gosub.GosubFormItem m_aFlagsFormItem;
        private Galvira.Gosub.GosubFormItem m_aPayeePayerSubHeader;
        private Galvira.Gosub.GosubFormItem m_aPayeePayerNameFormItem;
        private Galvira.Gosub.GosubFormItem m_aPayeePayerAcctNoFormItem;
        private Galvira.Gosub.GosubFormItem m_aPayeePayerBankCodeFormItem;
        private Galvira.Gosub.GosubFormItem m_aEntryInfoSubHeader;
        private Galvira.Gosub.GosubFormItem m_aPaymtPurpose1FormItem;
        private Galvira.Gosub.GosubFormItem m_aPaymtPurpose2FormItem;
        /// <summary>
        /// Payment being edited. ShowPaymt sets it and the fill and OK hooks read and write it, so
        /// ShowPaymt has to run before any of them.
        /// </summary>
        private Galvira.FinModel.AcctPaymt m_aPaymt;
        #endregion

        #region Constructors
        /// <summary>
        /// Builds every item once per form instance. The drop-down sources for payee names, account
        /// numbers, bank codes and purposes are read from FinApplication.Model at this point.
        /// </summary>
        internal PaymtForm() : base(Txt.Get("PaymtForm_Header"), null, false)
        {
            m_aDateFormItem = new Galvira.Gosub.GosubFormItem();
            m_aExpenseIncomeFormItem = new Galvira.Gosub.GosubFormItem();
            m_aAmountFormItem = new Galvira.Gosub.GosubFormItem();
            m_aFlagsFormItem = new Galvira.Gosub.GosubFormItem();
            m_aPayeePayerSubHeader = new Galvira.Gosub.GosubFormItem();
            m_aPayeePayerNameFormItem = new Galvira.Gosub.GosubFormItem();
            m_aPayeePayerAcctNoFormItem = new Galvira.Gosub.GosubFormItem();
            m_aPayeePayerBankCodeFormItem = new Galvira.Gosub.GosubFormItem();
            m_aEntryInfoSubHeader = new Galvira.Gosub.GosubFormItem();
            m_aPaymtPurpose1FormItem = new Galvira.Gosub.GosubFormItem();
            m_aPaymtPurpose2FormItem = new Galvira.Gosub.GosubFormItem();

            m_aDateFormItem.Label = Txt.Get("PaymtForm_DateLabel");
            m_aDateFormItem.Mandatory = true;
            m_aDateFormItem.ItemType = Galvira.Gosub.GosubFormItemType.TextBoxDate;

            m_aExpenseIncomeFormItem.Label = Txt.Get("PaymtForm_ExpenseIncomeLabel");
            m_aExpenseIncomeFormItem.Mandatory = true;
            m_aExpenseIncomeFormItem.ItemType = Galvira.Gosub.GosubFormItemType.ComboBoxItem;
            // Choice index 0 is the expense name and 1 the income name; OnFillValues and OnFormOK
            // both depend on this order.
            m_aExpenseIncomeFormItem.DropDownTexts = new string[] { Galvira.FinModel.Category.ExpenseName, Galvira.FinModel.Category.IncomeName };

            m_aAmountFormItem.Label = Txt.Get("PaymtForm_AmountLabel");
            m_aAmountFormItem.Mandatory = true;
            // At most 15 characters and 2 decimal places, the same 2 places used when OnFillValues
            // formats an existing amount.
            m_aAmountFormItem.MaxLength = 15;
            m_aAmountFormItem.MaxDecimalPlaces = 2;
            m_aAmountFormItem.ItemType = Galvira.Gosub.GosubFormItemType.TextBoxDecimal;

            m_aFlagsFormItem.Label = Txt.Get("PaymtForm_FlagsLabel");
            m_aFlagsFormItem.ItemType = Galvira.Gosub.GosubFormItemType.ComboBoxItem;
            m_aFlagsFormItem.Mandatory = true;
            // Index 0 means no reminder and 1 means reminder; OnFillValues and OnFormOK translate
            // these to and from AcctPaymtFlags.Reminder.
            m_aFlagsFormItem.DropDownTexts = new string[] { Txt.Get("PaymtForm_NoReminderFlag"),
                                                            Txt.Get("PaymtForm_ReminderFlag") };

            m_aPayeePayerSubHeader.Label = Txt.Get("PaymtForm_PayeePayerSubHeader");
            m_aPayeePayerSubHeader.ItemType = Galvira.Gosub.GosubFormItemType.TextBoxSubHeader;
            m_aPayeePayerNameFormItem.Label = Txt.Get("PaymtForm_PayeePayerNameLabel");
            m_aPayeePayerNameFormItem.MaxLength = 54;
            m_aPayeePayerNameFormItem.ItemCase = Galvira.Gosub.GosubFormItemCase.FirstUpper;
            m_aPayeePayerNameFormItem.DropDownTexts = FinApplication.Model.Payees.PayeeNames;
            m_aPayeePayerAcctNoFormItem.Label = Txt.Get("PaymtForm_PayeePayerBankCodeLabel");
            m_aPayeePayerAcctNoFormItem.MaxLength = 30;
            m_aPayeePayerAcctNoFormItem.DropDownTexts = FinApplication.Model.Memos.AcctNoMemo;
            m_aPayeePayerBankCodeFormItem.Label = Txt.Get("PaymtForm_PayeePayerAcctNoLabel");
            m_aPayeePayerBankCodeFormItem.MaxLength = 30;
            m_aPayeePayerBankCodeFormItem.DropDownTexts = FinApplication.Model.Memos.BankCodeMemo;

            m_aEntryInfoSubHeader.Label = Txt.Get("PaymtForm_EntryInfoSubHeader");
            m_aEntryInfoSubHeader.ItemType = Galvira.Gosub.GosubFormItemType.TextBoxSubHeader;
            m_aPaymtPurpose1FormItem.Label = Txt.Get("PaymtForm_PaymtPurposeLabel");
            // Each purpose line takes up to 27 characters. The second line below gets no label and
            // follows the first as a continuation.
            m_aPaymtPurpose1FormItem.MaxLength = 27;
            m_aPaymtPurpose1FormItem.ItemCase = Galvira.Gosub.GosubFormItemCase.AllFirstUpper;
            m_aPaymtPurpose1FormItem.DropDownTexts = FinApplication.Model.Memos.PaymtPurposeMemo;
            m_aPaymtPurpose2FormItem.MaxLength = 27;
            m_aPaymtPurpose2FormItem.ItemCase = Galvira.Gosub.GosubFormItemCase.AllFirstUpper;
            m_aPaymtPurpose2FormItem.DropDownTexts = FinApplication.Model.Memos.PaymtPurposeMemo;

            m_aExpenseIncomeFormItem.TextChanged += new EventHandler(ExpenseIncomeFormItem_TextChanged);
            // Every change of the payee name text runs the payee lookup in
            // PayeePayerNameFormItem_TextChanged.
            m_aPayeePayerNameFormItem.TextChanged += new EventHandler(PayeePayerNameFormItem_TextChanged);

            // Items are registered with the base form in this sequence: core fields, payee
            // sub-header and fields, then entry-info sub-header and both purpose lines.
            AddFormItem(m_aDateFormItem);
            AddFormItem(m_aExpenseIncomeFormItem);
            AddFormItem(m_aAmountFormItem);
            AddFormItem(m_aFlagsFormItem);
            AddFormItem(m_aPayeePayerSubHeader);
            AddFormItem(m_aPayeePayerNameFormItem);
            AddFormItem(m_aPayeePayerAcctNoFormItem);
            AddFormItem(m_aPayeePayerBankCodeFormItem);
            AddFormItem(m_aEntryInfoSubHeader);
            AddFormItem(m_aPaymtPurpose1FormItem);
            AddFormItem(m_aPaymtPurpose2FormItem);
        }

        #endregion

        #region Internal Methods
        /// <summary>
        /// Returns the dialog result of ShowForm. In New mode the date may not be earlier than
        /// today and all four core items are editable. In every other mode those four items are
        /// disabled, so OnFormOK leaves the payment's date, debit side, amount and flags unchanged.
        /// </summary>
        internal DialogResult ShowPaymt(AcctPaymt aPaymt, FormMode nFormMode)
        {
            m_aPaymt = aPaymt;

            if (nFormMode == FormMode.New)
            {
                m_aDateFormItem.MinDate = DateTime.Today;
                m_aDateFormItem.Enabled = true;
                m_aExpenseIncomeFormItem.Enabled = true;
                m_aAmountFormItem.Enabled = true;
                m_aFlagsFormItem.Enabled = true;
            }
            else
            {
                m_aDateFormItem.Enabled = false;
                m_aExpenseIncomeFormItem.Enabled = false;
                m_aAmountFormItem.Enabled = false;
                m_aFlagsFormItem.Enabled = false;
            }


            return ShowForm(nFormMode);
        }
        #endregion

        #region Protected Methods
        /// <summary>
        /// Preselects the first entry of both combo boxes, which means expense and no reminder.
        /// </summary>
        protected override void OnFillDefaults()
        {
            m_aExpenseIncomeFormItem.Choice = 0;
            m_aFlagsFormItem.Choice = 0;
        }

        /// <summary>
        /// Loads the stored payment into the items. If the remittance has no amount, the amount
        /// text is not set at all.
        /// </summary>
        protected override void OnFillValues()
        {
            FinRemitt aRemitt = m_aPaymt.Remitt;

            m_aDateFormItem.SetDate(m_aPaymt.Date);
            // An expense maps to index 0 and anything else to index 1, matching the drop-down
            // order.
            m_aExpenseIncomeFormItem.Choice = m_aPaymt.IsExpense ? 0 : 1;

            if (aRemitt.Amount.IsNull == false)
            {
                // The value is formatted with ',' as the separator argument and 2 decimal places.
                m_aAmountFormItem.Text = SwiftAmt.Format(aRemitt.Amount.Value, ',', 2);
            }

            // Only the Reminder bit is tested, so any other bits in Flags do not affect the shown
            // choice. OnFormOK replaces the whole Flags value with either None or Reminder.
            m_aFlagsFormItem.Choice = ((m_aPaymt.Flags & AcctPaymtFlags.Reminder) != 0) ? 1 : 0;

            m_aPayeePayerNameFormItem.Text = m_aPaymt.PayeePayerName;
            m_aPayeePayerAcctNoFormItem.Text = m_aPaymt.PayeePayerAcctNo;
            m_aPayeePayerBankCodeFormItem.Text = m_aPaymt.PayeePayerBankCode;
            m_aPaymtPurpose1FormItem.Text = m_aPaymt.GetPaymtPurpose(0);
            m_aPaymtPurpose2FormItem.Text = m_aPaymt.GetPaymtPurpose(1);
        }

        /// <summary>
        /// Writes the items back into the payment. Payee, account, bank code and purpose texts are
        /// always copied after Model.Trim, whatever the form mode. The memo lists and the payee
        /// store are then updated from the values the payment now holds.
        /// </summary>
        protected override void OnFormOK(System.ComponentModel.CancelEventArgs e)
        {
            FinRemitt aRemitt = m_aPaymt.Remitt;

            if (m_aDateFormItem.Enabled)
            {
                m_aPaymt.Date = m_aDateFormItem.GetDate();
            }

            if (m_aExpenseIncomeFormItem.Enabled)
            {
                // Choice 0 (expense) sets Debit to true and choice 1 (income) sets it to false.
                m_aPaymt.Debit = (m_aExpenseIncomeFormItem.Choice == 0);
            }

            if (m_aAmountFormItem.Enabled)
            {
                decimal dValue = SwiftAmt.Parse(m_aAmountFormItem.Text);
                string sCurrency;
                // A remittance without an amount gets EUR. An existing amount keeps its currency
                // and only its value is replaced by the parsed text.
                if (aRemitt.Amount.IsNull)
                {
                    sCurrency = "EUR";
                }
                else
                {
                    sCurrency = aRemitt.Amount.Currency;
                }
                aRemitt.Amount = new SwiftAmt(dValue, sCurrency);
            }

            if (m_aFlagsFormItem.Enabled)
            {
                AcctPaymtFlags nFlags;
                // Any choice other than 1 gives None, so only the second entry sets the reminder.
                switch (m_aFlagsFormItem.Choice)
                {
                    default:
                        nFlags = AcctPaymtFlags.None;
                        break;
                    case 1:
                        nFlags = AcctPaymtFlags.Reminder;
                        break;
                }
                m_aPaymt.Flags = nFlags;
            }

            m_aPaymt.PayeePayerName = Model.Trim(m_aPayeePayerNameFormItem.Text);
            m_aPaymt.PayeePayerAcctNo = Model.Trim(m_aPayeePayerAcctNoFormItem.Text);
            m_aPaymt.PayeePayerBankCode = Model.Trim(m_aPayeePayerBankCodeFormItem.Text);
            m_aPaymt.SetPaymtPurpose(Model.Trim(m_aPaymtPurpose1FormItem.Text), Model.Trim(m_aPaymtPurpose2FormItem.Text));
            // Called once, after all payee and purpose setters have run, so the notification sees
            // the finished values.
            m_aPaymt.RemittChanged();

            // Account number and bank code go into their memo lists only when not null and not
            // empty. The purpose lines are added whenever GetPaymtPurpose returns non-null.
            if (m_aPaymt.PayeePayerAcctNo != null && m_aPaymt.PayeePayerAcctNo != "") FinApplication.Model.Memos.AcctNoMemo.Add(m_aPaymt.PayeePayerAcctNo);
            if (m_aPaymt.PayeePayerBankCode != null && m_aPaymt.PayeePayerBankCode != "") FinApplication.Model.Memos.BankCodeMemo.Add(m_aPaymt.PayeePayerBankCode);
            
            if (m_aPaymt.GetPaymtPurpose(0) != null) FinApplication.Model.Memos.PaymtPurposeMemo.Add(m_aPaymt.GetPaymtPurpose(0));
            if (m_aPaymt.GetPaymtPurpose(1) != null) FinApplication.Model.Memos.PaymtPurposeMemo.Add(m_aPaymt.GetPaymtPurpose(1));

            // Stores the payee only for a non-empty name, together with the current account
            // number, bank code and both purpose lines. This is the data that FindPayee later
            // returns in the name handler.
            if (m_aPaymt.PayeePayerName != null && m_aPaymt.PayeePayerName != "") FinApplication.Model.Payees.StorePayee(m_aPaymt.PayeePayerName, m_aPaymt.PayeePayerAcctNo, m_aPaymt.PayeePayerBankCode, m_aPaymt.GetPaymtPurpose(0), m_aPaymt.GetPaymtPurpose(1));
        }
        #endregion

        #region Private Methods
        private void ExpenseIncomeFormItem_TextChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// On each text change the trimmed name is looked up in the payee store. On a match,
        /// account number and bank code are always overwritten. The purpose lines are filled from
        /// the payee's memos only when both are empty after trimming, so purposes already typed are
        /// kept.
        /// </summary>
        private void PayeePayerNameFormItem_TextChanged(object sender, EventArgs e)
        {
            string sPayeePayerName;
            Payee aPayee;

            sPayeePayerName = Model.Trim(m_aPayeePayerNameFormItem.Text);
            if (sPayeePayerName != null)
            {
                aPayee = FinApplication.Model.Payees.FindPayee(sPayeePayerName);
                if (aPayee != null)
                {
                    m_aPayeePayerAcctNoFormItem.Text = aPayee.AcctNo;
                    m_aPayeePayerBankCodeFormItem.Text = aPayee.BankCode;
                    if (Model.Trim(m_aPaymtPurpose1FormItem.Text) == null &&
                        Model.Trim(m_aPaymtPurpose2FormItem.Text) == null)
                    {
                        m_aPaymtPurpose1FormItem.Text = aPayee.Memo1;
                        m_aPaymtPurpose2FormItem.Text = aPayee.Memo2;
                    }
                }
            }
        }
        #endregion
    }
}
