/*
 * Asks for a transfer between two accounts and returns it as a new remittance. NewReclass fills
 * both account drop-downs, shows the form and returns the remittance built by OnFormOK, or null
 * when the dialog is not confirmed. OnFillDefaults preselects the main form's current account as
 * the source when it is offered, and prefills the purpose with the form's header text. OnFormOK
 * rejects identical accounts and a zero amount by cancelling the close. It also makes the main
 * form select the ordering account.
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
    internal class ReclassForm : BaseForm
    {
        #region Private Member Variables
        /// <summary>
        /// Supplies the current account for the default source, and is told to select the ordering
        /// account on OK.
        /// </summary>
        private LanteNoMainForm m_aMainForm;

        private Galvira.Gosub.GosubFormItem m_aOrderingAcctFormItem;
        private Galvira.Gosub.GosubFormItem m_aDestinationAcctFormItem;
        private Galvira.Gosub.GosubFormItem m_aAmountSubHeader;
        private Galvira.Gosub.GosubFormItem m_aAmountFormItem;
        private Galvira.Gosub.GosubFormItem m_aPurposeSubHeader;
        private Galvira.Gosub.GosubFormItem m_aPaymtPurposeFormItem;

        /// <summary>
        /// Result handed back by NewReclass. It is reset to null before each showing and replaced
        /// at the start of every OnFormOK call.
        /// </summary>
        private FinRemitt m_aRemitt;

        #endregion

        #region Constructors
        internal ReclassForm(LanteNoMainForm aMainForm) : base(Txt.Get("ReclassForm_Header"), null, false)
        {
            m_aMainForm = aMainForm;

            m_aOrderingAcctFormItem = new Galvira.Gosub.GosubFormItem();
            m_aDestinationAcctFormItem = new Galvira.Gosub.GosubFormItem();
            m_aAmountSubHeader = new Galvira.Gosub.GosubFormItem();
            m_aAmountFormItem = new Galvira.Gosub.GosubFormItem();
            m_aPurposeSubHeader = new Galvira.Gosub.GosubFormItem();
            m_aPaymtPurposeFormItem = new Galvira.Gosub.GosubFormItem();

            m_aOrderingAcctFormItem.Label = Txt.Get("ReclassForm_OrderingAcctLabel");
            m_aOrderingAcctFormItem.Mandatory = true;
            m_aOrderingAcctFormItem.ItemType = Galvira.Gosub.GosubFormItemType.ComboBoxItem;

            m_aDestinationAcctFormItem.Label = Txt.Get("ReclassForm_DestinationAcctLabel");
            m_aDestinationAcctFormItem.Mandatory = true;
            m_aDestinationAcctFormItem.ItemType = Galvira.Gosub.GosubFormItemType.ComboBoxItem;

            m_aAmountSubHeader.Label = Txt.Get("ReclassForm_AmountSubHeader");
            m_aAmountSubHeader.ItemType = Galvira.Gosub.GosubFormItemType.TextBoxSubHeader;
            m_aAmountFormItem.Label = Txt.Get("ReclassForm_AmountLabel");
            m_aAmountFormItem.Mandatory = true;
            m_aAmountFormItem.MaxLength = 15;
            m_aAmountFormItem.MaxDecimalPlaces = 2;
            m_aAmountFormItem.ItemType = Galvira.Gosub.GosubFormItemType.TextBoxDecimal;

            m_aPurposeSubHeader.Label = Txt.Get("ReclassForm_PurposeSubHeader");
            m_aPurposeSubHeader.ItemType = Galvira.Gosub.GosubFormItemType.TextBoxSubHeader;
            m_aPaymtPurposeFormItem.MaxLength = 27;
            m_aPaymtPurposeFormItem.ItemCase = Galvira.Gosub.GosubFormItemCase.AllFirstUpper;
            m_aPaymtPurposeFormItem.DropDownTexts = FinApplication.Model.Memos.PaymtPurposeMemo;

            AddFormItem(m_aOrderingAcctFormItem);
            AddFormItem(m_aDestinationAcctFormItem);
            AddFormItem(m_aAmountSubHeader);
            AddFormItem(m_aAmountFormItem);
            AddFormItem(m_aPurposeSubHeader);
            AddFormItem(m_aPaymtPurposeFormItem);
        }
        #endregion

        #region Internal Methods
        internal FinRemitt NewReclass(string[] vsAcctNames, string[] vsDestAcctNames)
        {
            // Both lists must be set before ShowForm, because OnFillDefaults calls Contains on the
            // ordering list. The destination list may differ from the source list.
            m_aOrderingAcctFormItem.DropDownTexts = vsAcctNames;
            m_aDestinationAcctFormItem.DropDownTexts = vsDestAcctNames;
            m_aRemitt = null;

            DialogResult aResult = ShowForm(FormMode.New);
            // Any result other than OK gives null, even when an earlier, rejected OK press already
            // left a partly built remittance in m_aRemitt.
            if (aResult != DialogResult.OK)
            {
                return null;
            }

            return m_aRemitt;
        }
        #endregion

        #region Protected Methods
        protected override void OnFillDefaults()
        {
            Acct aAcct = m_aMainForm.CurrentAcct;
            // The current account is preselected only when its name is in the offered list;
            // otherwise the source selection is cleared.
            if (aAcct != null && m_aOrderingAcctFormItem.DropDownTexts.Contains(aAcct.AcctName))
            {
                m_aOrderingAcctFormItem.Text = aAcct.AcctName;
            }
            else
            {
                m_aOrderingAcctFormItem.Text = null;
            }

            // The header text is reused as the default purpose line.
            m_aPaymtPurposeFormItem.Text = Txt.Get("ReclassForm_Header");
        }

        protected override void OnFormOK(System.ComponentModel.CancelEventArgs e)
        {
            m_aRemitt = new FinRemitt();

            string sOrderingAcct = Model.Trim(m_aOrderingAcctFormItem.Text);
            string sDestinationAcct = Model.Trim(m_aDestinationAcctFormItem.Text);

            // Compares the trimmed names, so picking the same account in both boxes shows an error
            // and keeps the form open.
            if (sOrderingAcct == sDestinationAcct)
            {
                FinApplication.ShowError("ReclassForm_SameAcct");
                e.Cancel = true;

                return;
            }

            Galvira.FinModel.Acct aOrderingAcct = FinApplication.Model.Accts.GetAcctByName(sOrderingAcct);

            // Both FinAcct values are built the same way, from the account's AcctNo, the fixed
            // "280" and its BankCode.
            m_aRemitt.OrderingCustAcct = new FinAcct(aOrderingAcct.AcctNo, "280", aOrderingAcct.BankCode);
            // This runs before the amount check, so a later zero-amount cancel still leaves the
            // ordering account selected in the main form.
            m_aMainForm.SelectAcct(aOrderingAcct);
            
            Galvira.FinModel.Acct aDestinationAcct = FinApplication.Model.Accts.GetAcctByName(sDestinationAcct);

            m_aRemitt.PayeePayerAcct = new FinAcct(aDestinationAcct.AcctNo, "280", aDestinationAcct.BankCode);

            decimal dValue = SwiftAmt.Parse(m_aAmountFormItem.Text);
            // Only an amount of exactly zero is rejected here, with a message, and the form stays
            // open.
            if (dValue == 0)
            {
                FinApplication.ShowMessage("ReclassForm_ZeroAmt");
                e.Cancel = true;

                return;
            }

            // The currency is always EUR.
            m_aRemitt.Amount = new SwiftAmt(dValue, "EUR");

            string sPaymtPurpose = Model.Trim(m_aPaymtPurposeFormItem.Text);
            // The purpose is set only when the trimmed text is non-null; otherwise the new
            // remittance keeps its default PaymtPurpose.
            if (sPaymtPurpose != null)
            {
                m_aRemitt.PaymtPurpose = new string[] { sPaymtPurpose };
            }
        }
        #endregion
    }
}
