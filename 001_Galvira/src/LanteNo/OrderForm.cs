/*
 * Shows one order as a list of form items. The constructor creates every item once and sets the
 * fixed labels. ShowOrder stores the order, rebuilds which items sit on the form and shows it.
 * OnFillValues then writes the order's values into those items. OnFillValues reads m_aOrder and
 * m_vaResponseTextFormItems, which ShowOrder sets, so ShowOrder must run for an order before its
 * values are filled. Both methods test the same two conditions, a non-zero amount and a state
 * other than Active, so text goes only into items that were placed on the form.
 */
using Galvira.FinModel;
using Galvira.Gosub;

namespace Galvira.LanteNo
{
    internal class OrderForm : BaseForm
    {   
        internal OrderForm()
        : base(Txt.Get("OrderForm_Header"), null, false)
        {
            // Items are created once and reused for every order; ShowOrder only decides which of
            // them appear.
            this.m_aOrderTextSubHeader = new GosubFormItem();
            this.m_aOrderAmountFormItem = new GosubFormItem();
            this.m_aOrderAcctFormItem = new GosubFormItem();
            this.m_aDateTimeFormItem = new GosubFormItem();
            this.m_aStateFormItem = new GosubFormItem();
            this.m_aResponseSubHeader = new GosubFormItem();
            this.m_aExecutedDateTimeFormItem = new GosubFormItem();
            this.m_aReferenceFormItem = new GosubFormItem();

            // This sub header gets no fixed label here, because OnFillValues sets its label to the
            // order text each time.
            this.m_aOrderTextSubHeader.ItemType = GosubFormItemType.SubHeader;

            this.m_aOrderAmountFormItem.Label = Txt.Get("OrderForm_AmountLabel");
            this.m_aOrderAcctFormItem.Label = Txt.Get("OrderForm_AcctLabel");
            this.m_aDateTimeFormItem.Label = Txt.Get("OrderForm_DateTimeLabel");
            this.m_aStateFormItem.Label = Txt.Get("OrderForm_StateLabel");

            this.m_aResponseSubHeader.ItemType = GosubFormItemType.SubHeader;
            this.m_aResponseSubHeader.Label = Txt.Get("OrderForm_ResponseSubHeader");

            this.m_aExecutedDateTimeFormItem.Label = Txt.Get("OrderForm_ExecutedLabel");
            this.m_aReferenceFormItem.Label = Txt.Get("OrderForm_ReferenceLabel");
        }
        

        internal void ShowOrder(Order aOrder, BaseForm.FormMode nFormMode)
        {
            m_aOrder = aOrder;            

            GosubForm aForm = this.Form;
            aForm.SuspendLayout();
            // The form may still hold items from an earlier order, so all of them are removed
            // before the list is built again. SuspendLayout and ResumeLayout keep the form from
            // laying itself out after every single add.
            aForm.RemoveAllItems();

            aForm.AddItem(this.m_aOrderTextSubHeader);
            // A zero amount leaves the amount row out entirely instead of showing 0.00.
            // OnFillValues tests the same condition before it writes the amount.
            if (aOrder.OrderAmount != 0)
            {
                aForm.AddItem(this.m_aOrderAmountFormItem);
            }
            aForm.AddItem(this.m_aOrderAcctFormItem);
            aForm.AddItem(this.m_aDateTimeFormItem);
            aForm.AddItem(this.m_aStateFormItem);
           
            // Only orders that are no longer Active get the response section: executed time,
            // reference, and one row per response text.
            if (m_aOrder.State != OrderState.Active)
            {
                aForm.AddItem(this.m_aResponseSubHeader);
                aForm.AddItem(this.m_aExecutedDateTimeFormItem);
                aForm.AddItem(this.m_aReferenceFormItem);

                int nCount = m_aOrder.ResponseTexts.Count;
                // A new array sized to the current response count is built on every call, so
                // OnFillValues can index it one to one with ResponseTexts. For example, three
                // texts give three rows.
                this.m_vaResponseTextFormItems = new GosubFormItem[nCount];
                for (int i = 0; i < nCount; i++)
                {
                    this.m_vaResponseTextFormItems[i] = new GosubFormItem();
                    aForm.AddItem(this.m_vaResponseTextFormItems[i]);
                }
            }

            aForm.ResumeLayout();
            ShowForm(nFormMode);
        }


        protected override void OnFillValues()
        {
            // The account is found by the order's IBAN. When no account matches, a fixed
            // no-account text is shown instead of a name.
            Acct aAcct = FinApplication.Model.Accts.GetAcctByIBAN(m_aOrder.OrderAcctIBAN);

            this.m_aOrderTextSubHeader.Label = m_aOrder.OrderText;
            if (m_aOrder.OrderAmount != 0)
            {
                // N2 uses group separators and two decimals in the current culture; in an English
                // culture 1234.5 becomes 1,234.50.
                this.m_aOrderAmountFormItem.Text = m_aOrder.OrderAmount.ToString("N2");
            }
            this.m_aOrderAcctFormItem.Text = (aAcct != null) ? aAcct.AcctName : Txt.Get("OrderForm_NoAcct");
            this.m_aDateTimeFormItem.Text = m_aOrder.EntryDate.ToDateTime().ToShortDateString()
            + " " + m_aOrder.EntryTime.ToString(true);
            this.m_aStateFormItem.Text = m_aOrder.StateText;

            if (m_aOrder.State != OrderState.Active)
            {
                if (m_aOrder.ExecutedDate.IsNull)
                {
                    this.m_aExecutedDateTimeFormItem.Text = "???"; // should not happen
                }
                else
                {
                    this.m_aExecutedDateTimeFormItem.Text = m_aOrder.ExecutedDate.ToDateTime().ToShortDateString()
                    + " " + m_aOrder.ExecutedTime.ToString(true);
                }
                this.m_aReferenceFormItem.Text = m_aOrder.OrderReference;

                System.Collections.IList aTexts = m_aOrder.ResponseTexts;
                int nCount = aTexts.Count;            
                for (int i = 0; i < nCount; i++)
                {
                    // Only the first response row carries the caption. With three texts, the
                    // caption appears once and the next two rows sit under it without a label.
                    if (i == 0)
                    {
                        m_vaResponseTextFormItems[i].Label = Txt.Get("OrderForm_Responses");
                    }
                    m_vaResponseTextFormItems[i].Text = (string)aTexts[i];
                }
            }
        }
        
        
        private GosubFormItem m_aOrderTextSubHeader;
        private GosubFormItem m_aOrderAmountFormItem;
        private GosubFormItem m_aOrderAcctFormItem;
        private GosubFormItem m_aDateTimeFormItem;
        private GosubFormItem m_aStateFormItem;
        private GosubFormItem m_aResponseSubHeader;
        private GosubFormItem m_aExecutedDateTimeFormItem;
        private GosubFormItem m_aReferenceFormItem;
        private GosubFormItem[] m_vaResponseTextFormItems;

        private Order m_aOrder;
    }
}
