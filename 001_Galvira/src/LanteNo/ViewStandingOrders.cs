/*
 * Shows the current account's standing orders as a list and hands user actions on them to the
 * controller. OnInitComponents builds five cells, four icons and an Edit/Delete context menu;
 * OnRefreshView then reads the account's standing order collection into m_aStos, reschedules it,
 * fills one row per order in collection order and ends by updating the status bar with the total.
 * The selection is kept in m_aSto by indexing m_aStos with the list's selected index, so
 * activation, the context menu and both menu handlers depend on the rows and m_aStos staying in
 * the same order. Orders held by the bank are changed or cancelled through the controller, while
 * other orders are deleted locally along with any matching outbox order.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;
using Galvira.Gosub;
using Galvira.FinModel;

namespace Galvira.LanteNo
{
    /// <summary>
    /// The ViewStandingOrders class implements the standing orders tab of the
    /// application. It shows the standing orders of the current account, and
    /// lets the user create new standing orders.
    /// <para>For more information see <see cref="ViewBase"/>.</para>
    /// </summary>
    internal class ViewStandingOrders : ViewBase
    {
        /// <summary>
        /// Standing orders of the current account as read by the last refresh; null when no account
        /// is selected, which the status bar reports separately from an empty collection.
        /// </summary>
        private AcctStos m_aStos;
        /// <summary>
        /// Order under the current selection, or null; set only in OnSelectedIndexChanged.
        /// </summary>
        private AcctSto m_aSto;
        private GosubListViewCell m_aIconCell;
        private GosubListViewCell m_aEntryTextCell;
        private GosubListViewCell m_aAmountCell;
        private GosubListViewCell m_aNextDateCell;
        private GosubListViewCell m_aDetailsCell;
        private ContextMenu m_aContextMenu;
        private MenuItem m_aEditMenuItem;
        private MenuItem m_aDeleteMenuItem;

        internal ViewStandingOrders()
            : base(ViewID.StandingOrders, FinApplication.OEM.StandingOrderIcon,
                    Txt.Get("StandingOrderName"), "ViewStandingOrders", true, true)
        {
        }

        protected override void OnInitComponents()
        {
            m_aIconCell = new GosubListViewCell();
            m_aEntryTextCell = new GosubListViewCell();
            m_aAmountCell = new GosubListViewCell();
            m_aNextDateCell = new GosubListViewCell();
            m_aDetailsCell = new GosubListViewCell();

            m_aIconCell.PreferredWidth = 20;
            m_aIconCell.Indent = 1;
            m_aIconCell.Flags = GosubListViewCellFlags.NoHeader;

            m_aEntryTextCell.PreferredWidth = 88;
            m_aEntryTextCell.Flags = GosubListViewCellFlags.Expandable;

            m_aAmountCell.PreferredWidth = 72;
            m_aAmountCell.Alignment = ContentAlignment.TopRight;
            m_aAmountCell.Flags = GosubListViewCellFlags.Fixed;

            m_aNextDateCell.Indent = 21;
            m_aNextDateCell.PreferredWidth = 34;

            m_aDetailsCell.PreferredWidth = 88;
            m_aDetailsCell.Flags = GosubListViewCellFlags.Expandable | GosubListViewCellFlags.Fixed;

            // The order of these calls lines up with the item indexes written in OnRefreshView: 0
            // icon, 1 payee, 2 amount, 3 next date, 4 frequency.
            AddCell(m_aIconCell);
            AddCell(m_aEntryTextCell);
            AddCell(m_aAmountCell);
            AddCell(m_aNextDateCell);
            AddCell(m_aDetailsCell);

            // Icons are numbered in the order added, giving the IconIndex values 0 to 3 chosen in
            // OnRefreshView; reordering these lines changes which icon each state shows.
            AddIcon(FinApplication.OEM.StoIcon);
            AddIcon(FinApplication.OEM.StoSentIcon);
            AddIcon(FinApplication.OEM.StoBankIcon);
            AddIcon(FinApplication.OEM.StoWarningIcon);

            m_aContextMenu = new ContextMenu();
            m_aEditMenuItem = new MenuItem();
            m_aDeleteMenuItem = new MenuItem();

            m_aEditMenuItem.Text = Txt.Get("Edit");
            m_aDeleteMenuItem.Text = Txt.Get("Delete");

            m_aContextMenu.MenuItems.Add(m_aEditMenuItem);
            m_aContextMenu.MenuItems.Add(m_aDeleteMenuItem);

            m_aEditMenuItem.Click += new EventHandler(EditMenuItem_Click);
            m_aDeleteMenuItem.Click += new EventHandler(DeleteMenuItem_Click);

            ContextMenu = m_aContextMenu;
        }

        protected override void OnRefreshView()
        {
            if (Controller.CurrentAcct != null)
                m_aStos = Controller.CurrentAcct.Stos;
            else
                m_aStos = null;

            IList aList = BeginUpdate();
            aList.Clear();

            if (m_aStos != null)
            {
                // Reschedule runs before the rows are built so that the ScheduledDate read below
                // is up to date.
                m_aStos.Reschedule();

                for (int iSto = 0; iSto < m_aStos.Count; iSto++)
                {
                    AcctSto aSto = m_aStos[iSto];
                    GosubListViewItem aItem = CreateItem();

                    // The Warning flag is tested bitwise and takes precedence over every other
                    // state, so an order carrying Warning together with any other flag still shows
                    // icon 3.
                    if ((aSto.State & AcctStoState.Warning) != 0)
                    {
                        aItem.IconIndex = 3;
                    }
                    else
                    {
                        // Without Warning the state must match one case exactly; any other value,
                        // including combined flags, gets IconIndex -1.
                        switch (aSto.State)
                        {
                        case AcctStoState.Local:
                            aItem.IconIndex = 0;
                            break;

                        case AcctStoState.OutboxSetupSto:
                        case AcctStoState.OutboxModifySto:
                        case AcctStoState.OutboxCancelSto:
                            aItem.IconIndex = 1;
                            break;

                        case AcctStoState.Bank:
                            aItem.IconIndex = 2;
                            break;

                        default:
                            aItem.IconIndex = -1;
                            break;
                        }
                    }

                    aItem[1].Text = Model.ToTitleCaps(aSto.PayeeName);
                    aItem[2].Text = aSto.Value.ToString("N2");

                    DateTime aScheduled = aSto.ScheduledDate;
                    // Day and month only, each padded to two digits: 5 March becomes "05.03.".
                    aItem[3].Text =
                        String.Format("{0:D2}.{1:D2}.", aScheduled.Day, aScheduled.Month);

                    string sTimeText = aSto.GetFreqString();
                    string sExecDayText = aSto.GetExecDayString();
                    // A null execution-day string leaves just the frequency text; otherwise " am "
                    // and the day are appended.
                    if (sExecDayText != null)
                        sTimeText += " am " + sExecDayText;
                    aItem[4].Text = sTimeText;

                    aList.Add(aItem);
                }
            }

            EndUpdate();

            _UpdateStatusBar();
        }

        protected override void OnSelectAcct()
        {
            // Clearing the selection before refreshing keeps an index from the previous account
            // from being mapped into the new account's orders.
            SelectedIndex = -1;
            RefreshView();
        }

        protected override void OnSelectedIndexChanged(EventArgs aEventArgs)
        {
            int iIndex = SelectedIndex;

            // Rows were added in the same order as m_aStos, so the selected index addresses the
            // matching order directly.
            if (iIndex >= 0)
                m_aSto = m_aStos[iIndex];
            else
                m_aSto = null;
        }

        protected override void OnNew()
        {
            Controller.StandingOrder();
        }

        protected override void OnItemActivate(EventArgs aEventArgs)
        {
            if (m_aSto != null)
            {
                StandingOrderForm aForm = new StandingOrderForm(Controller);
                // Opens the order in Show mode; the form is disposed as soon as the call returns.
                aForm.ShowSto(null, m_aSto, BaseForm.FormMode.Show);
                aForm.Dispose();
            }
        }

        protected override void OnContextMenuPopup(EventArgs aEventArgs)
        {
            if (m_aSto != null)
            {
                // Editing is offered only when the state is exactly Bank; Delete is offered for
                // any selected order.
                m_aEditMenuItem.Enabled = (m_aSto.State == AcctStoState.Bank);
                m_aDeleteMenuItem.Enabled = true;
            }
            else
            {
                m_aEditMenuItem.Enabled = false;
                m_aDeleteMenuItem.Enabled = false;
            }
        }

        protected override bool OnSendReceiveEnabled()
        {
            Acct aAcct = Controller.CurrentAcct;
            // Send/receive needs an account that names an online contact.
            return aAcct != null && aAcct.ContactName != null;
        }

        protected override void OnSendReceive()
        {
            Acct aAcct = Controller.CurrentAcct;
            string sContactName = aAcct.ContactName;

            OnlineContact aOlContact =
                FinApplication.Model.Contacts.FindContact(sContactName);

            // Stops with an error when the contact name finds no contact, or when that contact
            // does not support standing orders for this account.
            if (aOlContact == null || !aOlContact.SupportsStandingOrders(aAcct))
            {
                FinApplication.ShowError("ViewStandingOrders_NotSupported");
                return;
            }

            string sInformation = Txt.Get("ViewStandingOrders_Download");
            OnlineSendReceiveFlags aFlags = OnlineSendReceiveFlags.StandingOrders;

            Controller.SendReceive(aAcct, aFlags, sInformation);
        }

        private void EditMenuItem_Click(object sender, EventArgs e)
        {
            // Same condition that enables this menu item in OnContextMenuPopup.
            if (m_aSto == null || m_aSto.State != AcctStoState.Bank)
                return;

            Controller.ModifyStandingOrder(Controller.CurrentAcct, m_aSto);
        }

        private void DeleteMenuItem_Click(object sender, EventArgs e)
        {
            if (m_aSto == null)
                return;

            // Orders with the Bank flag are cancelled through the controller and are not removed
            // here; all others are removed locally after the user confirms.
            if ((m_aSto.State & AcctStoState.Bank) != 0)
            {
                Controller.CancelStandingOrder(Controller.CurrentAcct, m_aSto);
            }
            else
            {
                if (FinApplication.ShowMessage("ViewStandingOrders_ConfirmDeleteLocal") !=
                    DialogResult.OK)
                    return;

                // The collection is saved right after the removal, before the outbox is touched.
                m_aStos.Remove(m_aSto);
                m_aStos.Save();

                // An order with an OutboxID also has its pending outbox order deleted if that
                // order is still found, and the outbox is saved separately.
                if (m_aSto.OutboxID != null)
                {
                    Outbox aOutbox = FinApplication.Model.Outbox;
                    Order aOrder = aOutbox.FindOrder(m_aSto.OutboxID);

                    if (aOrder != null)
                    {
                        aOutbox.DeleteOrder(aOrder);
                        aOutbox.Save();
                    }
                }

                // Rebuilding the rows keeps list indexes aligned with m_aStos now that the order
                // is gone.
                RefreshView();
            }
        }

        private void _UpdateStatusBar()
        {
            string sText;

            // One of three messages: no account, an account with no orders, or the total of all
            // order values.
            if (m_aStos == null)
            {
                sText = Txt.Get("ViewStandingOrders_NoAcct");
            }
            else if (m_aStos.Count == 0)
            {
                sText = Txt.Get("ViewStandingOrders_NoStos");
            }
            else
            {
                // Sums Value over every order; for example 50.00 and 120.50 give "170.50", shown
                // with the symbol of the account's currency.
                decimal aSum = 0;

                for (int i = 0; i < m_aStos.Count; i++)
                {
                    AcctSto aSto = m_aStos[i];
                    aSum += aSto.Value;
                }

                sText = Txt.Format(
                    "ViewStandingOrders_Summary",
                    aSum.ToString("N2"),
                    AcctRegionInfo.ToCurrencySymbol(m_aStos.Acct.Currency));
            }

            Controller.SetStatusText(sText);
        }
    }
}
