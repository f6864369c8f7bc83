/*
 * Edits one account statement entry on a BaseForm. The constructor builds the items in groups
 * (booking data, payee/payer, entry info and fourteen payment-purpose lines) and registers them
 * with AddFormItem. ShowStmtEntry stores the entry and enables the dates, expense/income,
 * transaction and amount items only in New mode. OnFillDefaults and OnFillValues load today's
 * defaults or the entry's values into the items, and assigning a different entry through the
 * StmtEntry setter refills them at once. OnFormOK writes the items back into the same entry object
 * and feeds the entered account number, bank code, purposes and payee into the model's memos and
 * payee store, which supply this form's drop-down lists.
 */
using System;
using System.Windows.Forms;
using System.ComponentModel;
using System.Collections;

using Galvira.Gosub;
using Galvira.Swift;
using Galvira.FinModel;
using Galvira.Sms;

namespace Galvira.LanteNo
{
    /// <summary>
    /// Account Statement Transaction Form.
    /// </summary>

    internal class StmtEntryForm : BaseForm
    {
        /// <summary>
        /// Raised by OnFormNext and OnFormPrevious with EventArgs.Empty; when nothing is
        /// subscribed, the buttons do nothing.
        /// </summary>
        internal event System.EventHandler NextStmtEntry;
        internal event System.EventHandler PrevStmtEntry;

        GosubFormItem m_aEntryDateFormItem;
        GosubFormItem m_aValueDateFormItem;
        GosubFormItem m_aExpenseIncomeFormItem;
        GosubFormItem m_aTransactionFormItem;
        GosubFormItem m_aAmountFormItem;
        GosubFormItem m_aPayeePayerSubHeader;
        GosubFormItem m_aPayeePayerNameFormItem;
        GosubFormItem m_aPayeePayerAcctNoFormItem;
        GosubFormItem m_aPayeePayerBankCodeFormItem;
        GosubFormItem m_aEntryInfoSubHeader;
        GosubFormItem m_aEntryTextFormItem;
        GosubFormItem m_aPrimanotaFormItem;
        GosubFormItem[] m_vaPaymtPurposeFormItems;

        /// <summary>
        /// The entry being edited, shared by ShowStmtEntry, the StmtEntry setter, OnFillValues and
        /// OnFormOK; the fill and OK paths dereference it without a null check, so it must be set
        /// first.
        /// </summary>
        AcctStmtEntry m_aStmtEntry;

        //................................................................


        /// <summary>
        /// Statement Entry.
        /// </summary>

        internal AcctStmtEntry StmtEntry
        {
            set
            {
                // This is a reference comparison, so assigning the entry already shown does not
                // refill the items and leaves any unsaved edits on screen.
                if (m_aStmtEntry != value)
                {
                    m_aStmtEntry = value;
                    OnFillValues();
                }
            }
        }

        //================================================================

        internal StmtEntryForm(bool fPrevNextButtons)
            : base(Txt.Get("StmtEntryForm_Header"), null, fPrevNextButtons)
        {
            m_aEntryDateFormItem = new GosubFormItem();
            m_aValueDateFormItem = new GosubFormItem();
            m_aExpenseIncomeFormItem = new GosubFormItem();
            m_aTransactionFormItem = new GosubFormItem();
            m_aAmountFormItem = new GosubFormItem();
            m_aPayeePayerSubHeader = new GosubFormItem();
            m_aPayeePayerNameFormItem = new GosubFormItem();
            m_aPayeePayerAcctNoFormItem = new GosubFormItem();
            m_aPayeePayerBankCodeFormItem = new GosubFormItem();
            m_aEntryInfoSubHeader = new GosubFormItem();
            m_aEntryTextFormItem = new GosubFormItem();
            m_aPrimanotaFormItem = new GosubFormItem();

            // The count 14 is repeated in the constructor, OnFillValues and OnFormOK, so all of
            // these loops must change together.
            m_vaPaymtPurposeFormItems = new GosubFormItem[14];
            for (int i = 0; i < 14; i++)
                m_vaPaymtPurposeFormItems[i] = new GosubFormItem();

            // Initialize members.

            m_aEntryDateFormItem.Label = Txt.Get("StmtEntryForm_EntryDateLabel");
            m_aEntryDateFormItem.Mandatory = true;
            m_aEntryDateFormItem.ItemType = GosubFormItemType.Date;

            m_aValueDateFormItem.Label = Txt.Get("StmtEntryForm_ValueDateLabel");
            m_aValueDateFormItem.Mandatory = true;
            m_aValueDateFormItem.ItemType = GosubFormItemType.Date;

            m_aExpenseIncomeFormItem.Label = Txt.Get("StmtEntryForm_ExpenseIncomeLabel");
            m_aExpenseIncomeFormItem.ItemType = GosubFormItemType.ChoiceEmuListBox;
            m_aExpenseIncomeFormItem.Mandatory = true;
            // The order is significant: index 0 means expense and index 1 means income, matching
            // the IsExpense mapping in OnFillValues and the Choice == 0 test in OnFormOK.
            m_aExpenseIncomeFormItem.DropDownTexts = new string[]
            {
                Category.ExpenseName, Category.IncomeName
            };

            m_aTransactionFormItem.Label = Txt.Get("StmtEntryForm_TransactionLabel");
            m_aTransactionFormItem.ItemType = GosubFormItemType.ChoiceEmuListBox;
            m_aTransactionFormItem.Mandatory = true;
            // The choice index is cast directly to and from AcctStmtEntryTranCode in OnFillValues
            // and OnFormOK, so the position of each text must equal its enum value.
            m_aTransactionFormItem.DropDownTexts = AcctStmtEntry.StmtEntryTranTexts;

            m_aAmountFormItem.Label = Txt.Get("StmtEntryForm_AmountLabel");
            m_aAmountFormItem.Mandatory = true;
            // Fifteen characters with two decimal places matches the two-place format that
            // OnFillValues uses to show DecValue.
            m_aAmountFormItem.MaxLength = 15;
            m_aAmountFormItem.MaxDecimalPlaces = 2;
            m_aAmountFormItem.ItemType = GosubFormItemType.Amount;

            m_aPayeePayerSubHeader.Label = Txt.Get("StmtEntryForm_PayeePayerSubHeader");
            m_aPayeePayerSubHeader.ItemType = GosubFormItemType.SubHeader;

            m_aPayeePayerNameFormItem.Label = Txt.Get("StmtEntryForm_PayeePayerNameLabel");
            m_aPayeePayerNameFormItem.MaxLength = 54;
            m_aPayeePayerNameFormItem.ItemCase = GosubFormItemCase.TitleCase;
            // Choosing or typing a known payee name raises TextChanged, and
            // PayeePayerNameFormItem_TextChanged then fills the account number and bank code from
            // the stored payee.
            m_aPayeePayerNameFormItem.DropDownTexts = FinApplication.Model.Payees.PayeeNames;

            m_aPayeePayerAcctNoFormItem.Label = Txt.Get("StmtEntryForm_PayeePayerAcctNoLabel");
            m_aPayeePayerAcctNoFormItem.MaxLength = 30;
            m_aPayeePayerAcctNoFormItem.DropDownTexts = FinApplication.Model.Memos.AcctNoMemo;

            m_aPayeePayerBankCodeFormItem.Label = Txt.Get("StmtEntryForm_PayeePayerBankCodeLabel");
            m_aPayeePayerBankCodeFormItem.MaxLength = 30;
            m_aPayeePayerBankCodeFormItem.DropDownTexts = FinApplication.Model.Memos.BankCodeMemo;

            m_aEntryInfoSubHeader.Label = Txt.Get("StmtEntryForm_EntryInfoSubHeader");
            m_aEntryInfoSubHeader.ItemType = GosubFormItemType.SubHeader;

            m_aEntryTextFormItem.Label = Txt.Get("StmtEntryForm_EntryTextLabel");
            m_aEntryTextFormItem.ItemCase = GosubFormItemCase.UpperCase;
            m_aEntryTextFormItem.MaxLength = 27;

            m_aPrimanotaFormItem.Label = Txt.Get("StmtEntryForm_PrimanotaLabel");
            m_aPrimanotaFormItem.ItemCase = GosubFormItemCase.UpperCase;
            m_aPrimanotaFormItem.MaxLength = 10;

            // Only the first payment-purpose line gets a label; the other thirteen carry none.
            m_vaPaymtPurposeFormItems[0].Label = Txt.Get("StmtEntryForm_PaymtPurposeLabel");

            for (int i = 0; i < 14; i++)
            {
                m_vaPaymtPurposeFormItems[i].MaxLength = 27;
                m_vaPaymtPurposeFormItems[i].ItemCase = GosubFormItemCase.UpperCase;
                m_vaPaymtPurposeFormItems[i].DropDownTexts =
                    FinApplication.Model.Memos.PaymtPurposeMemo;
            }

            m_aExpenseIncomeFormItem.TextChanged += ExpenseIncomeFormItem_TextChanged;
            // The handler reacts to every text change, including text set by OnFillValues, so
            // loading an entry whose name matches a stored payee can overwrite the loaded account
            // number and bank code.
            m_aPayeePayerNameFormItem.TextChanged += PayeePayerNameFormItem_TextChanged;

            // Set form controls.

            AddFormItem(m_aEntryDateFormItem);
            AddFormItem(m_aValueDateFormItem);
            AddFormItem(m_aExpenseIncomeFormItem);
            AddFormItem(m_aTransactionFormItem);
            AddFormItem(m_aAmountFormItem);

            AddFormItem(m_aPayeePayerSubHeader);
            AddFormItem(m_aPayeePayerNameFormItem);
            AddFormItem(m_aPayeePayerAcctNoFormItem);
            AddFormItem(m_aPayeePayerBankCodeFormItem);

            AddFormItem(m_aEntryInfoSubHeader);
            AddFormItem(m_aEntryTextFormItem);
            AddFormItem(m_aPrimanotaFormItem);

            for (int i = 0; i < 14; i++)
                AddFormItem(m_vaPaymtPurposeFormItems[i]);
        }

        //----------------------------------------------------------------

        internal DialogResult ShowStmtEntry(AcctStmtEntry aStmtEntry, FormMode nFormMode)
        {
            // The field is assigned directly rather than through the StmtEntry setter, so no
            // values are loaded here.
            m_aStmtEntry = aStmtEntry;

            // In any mode other than New, the core booking items are disabled, and because
            // OnFormOK writes each of them only when enabled, an existing entry keeps its dates,
            // category, transaction code and amount.
            bool fNew = (nFormMode == FormMode.New);

            m_aEntryDateFormItem.Enabled = fNew;
            m_aValueDateFormItem.Enabled = fNew;

            m_aExpenseIncomeFormItem.Enabled = fNew;
            m_aTransactionFormItem.Enabled = fNew;
            m_aAmountFormItem.Enabled = fNew;

            return ShowForm(nFormMode);
        }

        //----------------------------------------------------------------
        // Form Base Class Overrides
        //----------------------------------------------------------------

        protected override void OnFillDefaults()
        {
            // Both dates default to today, and both choices start at index 0, which is expense and
            // the transaction code with value 0.
            DateTime aTmp = DateTime.Today;

            m_aEntryDateFormItem.SetDate(aTmp);
            m_aValueDateFormItem.SetDate(aTmp);

            m_aExpenseIncomeFormItem.Choice = 0;
            m_aTransactionFormItem.Choice = 0;
        }

        protected override void OnFillValues()
        {
            // A null date leaves the item untouched, so whatever date it last showed, from
            // defaults or an earlier entry, stays visible.
            if (!m_aStmtEntry.EntryDate.IsNull)
                m_aEntryDateFormItem.SetDate(m_aStmtEntry.EntryDate.ToDateTime());

            if (!m_aStmtEntry.ValueDate.IsNull)
                m_aValueDateFormItem.SetDate(m_aStmtEntry.ValueDate.ToDateTime());

            m_aExpenseIncomeFormItem.Choice = m_aStmtEntry.IsExpense ? 0 : 1;

            // An Unknown code likewise leaves the previous transaction choice in place.
            if (m_aStmtEntry.TransactionCode != AcctStmtEntryTranCode.Unknown)
                m_aTransactionFormItem.Choice = (int) m_aStmtEntry.TransactionCode;

            // The amount is formatted with ',' as the separator argument and two decimal places,
            // the same limits set on the item.
            m_aAmountFormItem.Text = SwiftAmt.Format(m_aStmtEntry.DecValue, ',', 2);

            m_aPayeePayerNameFormItem.Text = m_aStmtEntry.PayeePayerName;
            m_aPayeePayerAcctNoFormItem.Text = m_aStmtEntry.PayeePayerAcctNo;
            m_aPayeePayerBankCodeFormItem.Text = m_aStmtEntry.PayeePayerBankCode;

            m_aEntryTextFormItem.Text = m_aStmtEntry.EntryText;
            m_aPrimanotaFormItem.Text = m_aStmtEntry.Primanota;

            // Each of the fourteen lines is loaded from GetPaymtPurpose with its index.
            for (int i = 0; i < 14; i++)
                m_vaPaymtPurposeFormItems[i].Text = m_aStmtEntry.GetPaymtPurpose(i);
        }

        //----------------------------------------------------------------

        /// <summary>
        /// Handles Next button.
        /// </summary>

        protected override void OnFormNext()
        {
            // The null check avoids a NullReferenceException when no handler is attached.
            if (NextStmtEntry != null)
                NextStmtEntry(this, EventArgs.Empty);
        }

        //----------------------------------------------------------------
        /// <summary>
        /// Handles Prev button.
        /// </summary>

        protected override void OnFormPrevious()
        {
            if (PrevStmtEntry != null)
                PrevStmtEntry(this, EventArgs.Empty);
        }

        //----------------------------------------------------------------
        /// <summary>
        /// Process input data.
        /// </summary>

        protected override void OnFormOK(CancelEventArgs e)
        {
            // The booking values are written only when their items are enabled, which
            // ShowStmtEntry allows only in New mode.
            if (m_aEntryDateFormItem.Enabled)
                m_aStmtEntry.EntryDate = new SwiftDate(m_aEntryDateFormItem.GetDate());

            if (m_aValueDateFormItem.Enabled)
                m_aStmtEntry.ValueDate = new SwiftDate(m_aValueDateFormItem.GetDate());

            if (m_aExpenseIncomeFormItem.Enabled)
            {
                // The transaction item is not checked on its own; it is read under the
                // expense/income item's Enabled flag because ShowStmtEntry enables both together.
                bool fIsExpense = (m_aExpenseIncomeFormItem.Choice == 0);

                AcctStmtEntryTranCode nTranCode =
                    (AcctStmtEntryTranCode) m_aTransactionFormItem.Choice;

                m_aStmtEntry.SetTransactionCode(nTranCode, fIsExpense);
            }

            if (m_aAmountFormItem.Enabled)
                m_aStmtEntry.Value = SwiftAmt.Parse(m_aAmountFormItem.Text);

            // Payee fields are passed through Model.Trim, while entry text and primanota are
            // stored as typed.
            m_aStmtEntry.PayeePayerName = Model.Trim(m_aPayeePayerNameFormItem.Text);
            m_aStmtEntry.PayeePayerAcctNo = Model.Trim(m_aPayeePayerAcctNoFormItem.Text);
            m_aStmtEntry.PayeePayerBankCode = Model.Trim(m_aPayeePayerBankCodeFormItem.Text);
            m_aStmtEntry.EntryText = m_aEntryTextFormItem.Text;
            m_aStmtEntry.Primanota = m_aPrimanotaFormItem.Text;

            ArrayList vPaymtPurposeList = new ArrayList(14);

            for (int i = 0; i < 14; i++)
            {
                string tmpPaymtPurpose = Model.Trim(m_vaPaymtPurposeFormItems[i].Text);

                if (tmpPaymtPurpose != null)
                    vPaymtPurposeList.Add(tmpPaymtPurpose);
            }

            // With no purpose lines, PaymtPurpose is set to null rather than to an empty array.
            if (vPaymtPurposeList.Count > 0)
            {
                m_aStmtEntry.PaymtPurpose = (string[])
                    vPaymtPurposeList.ToArray(typeof(string));
            }
            else
            {
                m_aStmtEntry.PaymtPurpose = null;
            }

            //-----------------------------------

            if (m_aStmtEntry.PayeePayerAcctNo != null
                    && m_aStmtEntry.PayeePayerAcctNo != "")
            {
                // Only non-empty values are added to the memos that feed the account number, bank
                // code and purpose drop-downs.
                FinApplication.Model.Memos.AcctNoMemo.Add(m_aStmtEntry.PayeePayerAcctNo);
            }

            if (m_aStmtEntry.PayeePayerBankCode != null
                    && m_aStmtEntry.PayeePayerBankCode != "")
            {
                FinApplication.Model.Memos.BankCodeMemo.Add(m_aStmtEntry.PayeePayerBankCode);
            }

            // Each stored purpose line is added to the purpose memo.
            for (int i = 0; i < vPaymtPurposeList.Count; i++)
            {
                FinApplication.Model.Memos.PaymtPurposeMemo.Add((string) vPaymtPurposeList[i]);
            }

            if (m_aStmtEntry.PayeePayerName != null
                    && m_aStmtEntry.PayeePayerName != "")
            {
                // A payee is stored only under a non-empty name, together with the account, bank
                // code and first two purpose lines, which are the values
                // PayeePayerNameFormItem_TextChanged restores.
                FinApplication.Model.Payees.StorePayee(

                    m_aStmtEntry.PayeePayerName,
                    m_aStmtEntry.PayeePayerAcctNo,
                    m_aStmtEntry.PayeePayerBankCode,
                    m_aStmtEntry.GetPaymtPurpose(0), m_aStmtEntry.GetPaymtPurpose(1)
                    );
            }
        }

        //----------------------------------------------------------------
        // Internal Methods
        //----------------------------------------------------------------

        void ExpenseIncomeFormItem_TextChanged(object sender, EventArgs e)
        {
        }

        //----------------------------------------------------------------

        void PayeePayerNameFormItem_TextChanged(object sender, EventArgs e)
        {
            // A name that matches a stored payee always overwrites the account number and bank
            // code.
            string tmpPayeePayerName = m_aPayeePayerNameFormItem.Text;

            if (tmpPayeePayerName != null)
            {
                // Note: We don't create a payee at this time.

                Payee tmpPayee = FinApplication.Model.Payees.FindPayee(tmpPayeePayerName);

                if (tmpPayee != null)
                {
                    m_aPayeePayerAcctNoFormItem.Text = tmpPayee.AcctNo;
                    m_aPayeePayerBankCodeFormItem.Text = tmpPayee.BankCode;

                    // The first two purpose lines are filled from the payee's memos only when both
                    // are empty, so purposes already typed are kept.
                    if (m_vaPaymtPurposeFormItems[0].Text == null
                        && m_vaPaymtPurposeFormItems[1].Text == null)
                    {
                        m_vaPaymtPurposeFormItems[0].Text = tmpPayee.Memo1;
                        m_vaPaymtPurposeFormItems[1].Text = tmpPayee.Memo2;
                    }
                }
            }
        }

        //----------------------------------------------------------------

        void _AdjustForm(bool fNew)
        {
        }
    }
}
