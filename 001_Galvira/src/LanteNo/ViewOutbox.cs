/*
 * Lists the orders held in the application's Outbox model, one row per order, and lets the user
 * retry, send or delete them from a context menu. OnInitComponents builds the menu, five display
 * cells and five state icons once. OnRefreshView re-reads the Outbox and rebuilds every row in
 * outbox order, so row i maps to m_aOutbox[i]. OnSelectedIndexChanged relies on that mapping to
 * track m_aSelectedOrder, and every menu action works on that order. Retry and delete save the
 * Outbox before refreshing, while sending is handed to Controller.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Collections;
using Galvira.Gosub;
using Galvira.FinModel;
using Galvira.Gosub;

namespace Galvira.LanteNo
{
  /// <summary>
  /// Shows the Outbox entries.
  /// </summary>
  internal class ViewOutbox : ViewBase
  {
    private ContextMenu m_aContextMenu;
    private MenuItem m_aRetryMenuItem;
    private MenuItem m_aSendMenuItem;
    private MenuItem m_aBarMenuItem;
    private MenuItem m_aDeleteMenuItem;
    private MenuItem m_aDeleteOldMenuItem;

    private GosubListViewCell m_aIconCell;
    private GosubListViewCell m_aOrderTextCell;
    private GosubListViewCell m_aEntryDateCell;
    private GosubListViewCell m_aResponseTextCell;
    private GosubListViewCell m_aAmountTextCell;

    /// <summary>
    /// Re-read from FinApplication.Model.Outbox on every refresh; the selection, the menu state and
    /// the handlers all index into this instance.
    /// </summary>
    private Outbox m_aOutbox;
    /// <summary>
    /// Order behind the selected row, or null when no row is selected; kept in step by
    /// OnSelectedIndexChanged.
    /// </summary>
    private Order  m_aSelectedOrder;


    internal ViewOutbox() :
      base(ViewID.Outbox, 
           FinApplication.OEM.FullOutboxIcon,
           Txt.Get("OutboxName"), "ViewOutbox", false, false)
    {
    }


    protected override void OnInitComponents()
    {
      m_aContextMenu = new ContextMenu();
      m_aRetryMenuItem = new MenuItem();
      m_aSendMenuItem = new MenuItem();
      m_aBarMenuItem = new MenuItem();
      m_aDeleteMenuItem = new MenuItem();
      m_aDeleteOldMenuItem = new MenuItem();

      m_aRetryMenuItem.Text = Txt.Get("ViewOutbox_Retry");
      m_aSendMenuItem.Text = Txt.Get("ViewOutbox_Send");
      // In Windows Forms a menu item whose text is "-" is drawn as a separator, which is why this
      // item gets no click handler below.
      m_aBarMenuItem.Text = "-";
      m_aDeleteMenuItem.Text = Txt.Get("Delete");
      m_aDeleteOldMenuItem.Text = Txt.Get("ViewOutbox_DeleteOld");

      m_aContextMenu.MenuItems.Add(m_aRetryMenuItem);
      m_aContextMenu.MenuItems.Add(m_aSendMenuItem);
      m_aContextMenu.MenuItems.Add(m_aBarMenuItem);
      m_aContextMenu.MenuItems.Add(m_aDeleteMenuItem);
      m_aContextMenu.MenuItems.Add(m_aDeleteOldMenuItem);

      m_aRetryMenuItem.Click += new EventHandler(RetryMenuItem_Click);
      m_aSendMenuItem.Click += new EventHandler(SendMenuItem_Click);
      m_aDeleteMenuItem.Click += new EventHandler(DeleteMenuItem_Click);
      m_aDeleteOldMenuItem.Click += new EventHandler(DeleteOldMenuItem_Click);

      base.ContextMenu = m_aContextMenu;
      
      //---- Cells ----//

      m_aIconCell = new GosubListViewCell();
      m_aOrderTextCell = new GosubListViewCell();
      m_aEntryDateCell = new GosubListViewCell();
      m_aResponseTextCell = new GosubListViewCell();
      m_aAmountTextCell = new GosubListViewCell();

      m_aIconCell.PreferredWidth = 20;
      m_aIconCell.Indent = 1;
      m_aIconCell.Flags = GosubListViewCellFlags.IconOnly;

      m_aOrderTextCell.PreferredWidth = 88;
      m_aOrderTextCell.Flags = GosubListViewCellFlags.Important;

      m_aEntryDateCell.PreferredWidth = 72;
      m_aEntryDateCell.Alignment = ContentAlignment.TopRight;
      m_aEntryDateCell.Flags = GosubListViewCellFlags.Title;

      m_aResponseTextCell.PreferredWidth = 88;
      m_aResponseTextCell.Indent = 21;
      m_aResponseTextCell.Flags = GosubListViewCellFlags.Important;

      m_aAmountTextCell.PreferredWidth = 72;
      m_aAmountTextCell.Alignment = ContentAlignment.TopRight;
      m_aAmountTextCell.Flags = GosubListViewCellFlags.Title;

      // The order of the AddCell calls fixes the item indexes used in OnRefreshView: 0 icon, 1
      // order text, 2 entry date, 3 response text, 4 amount.
      base.AddCell(m_aIconCell);
      base.AddCell(m_aOrderTextCell);
      base.AddCell(m_aEntryDateCell);
      base.AddCell(m_aResponseTextCell);
      base.AddCell(m_aAmountTextCell);

      //---- Icons ----//

      base.AddIcon(FinApplication.OEM.OrderActiveIcon);
      // Together with the active-order icon added just above, these give icon indexes 0 to 4.
      // OnRefreshView picks an icon by casting OrderState to int, so this order must follow the
      // numeric order of OrderState.
      base.AddIcon(FinApplication.OEM.OrderSucceededIcon);
      base.AddIcon(FinApplication.OEM.OrderSucceededInfoIcon);
      base.AddIcon(FinApplication.OEM.OrderSucceededWarningIcon);
      base.AddIcon(FinApplication.OEM.OrderFailedIcon);
    }


    protected override void OnRefreshView()
    {
      m_aOutbox = FinApplication.Model.Outbox;

      //---- Fill dataview with orders in Outbox ----//

      int        nSelectedPos = -1;
      // BeginUpdate hands back the item list to refill, paired with the EndUpdate call further
      // down; clearing it first drops the rows of the previous refresh.
      IList      aItems = base.BeginUpdate();

      aItems.Clear();

      for (int i = 0; i < m_aOutbox.Count; i++)
      {
        Order  aOrder = m_aOutbox[i];
        GosubListViewItem   aItem;

        // Only the first Active order is remembered for selection. For example, states Succeeded,
        // Failed, Active, Active give nSelectedPos 2.
        if (nSelectedPos < 0 && aOrder.State == OrderState.Active)
        {
          nSelectedPos = i;
        }

        aItem = base.CreateItem();

        aItem.IconIndex = (int) aOrder.State;

        aItem[1].Text = aOrder.OrderText;

        if (aOrder.State == OrderState.Active)
        {
          aItem[1].FontStyle = FontStyle.Bold;
        }

        aItem[2].Text = aOrder.EntryDate.ToDateTime().ToShortDateString();

        aItem[3].Text = aOrder.StateText;

        // A zero amount leaves the cell blank. Otherwise N2 gives two decimals with group
        // separators in the current culture, so 1234.5 shows as 1,234.50 under en-US.
        if (aOrder.OrderAmount != 0)
        {
          aItem[4].Text = aOrder.OrderAmount.ToString("N2");
        }
        else
        {
          aItem[4].Text = "";
        }

        aItems.Add(aItem);
      }

      // The selection is set before EndUpdate, while the rows just added are in the list.
      if (nSelectedPos >= 0)
      {
        base.SelectedIndex = nSelectedPos;
      }

      base.EndUpdate();

      // With no Active order nothing is selected, and the last row is scrolled into view instead.
      // An empty Outbox skips this, so EnsureVisible never gets -1.
      if (nSelectedPos < 0 && m_aOutbox.Count > 0)
      {
        base.EnsureVisible(m_aOutbox.Count - 1);
      }
    }


    protected override void OnSelectedIndexChanged(EventArgs aEventArgs)
    {
      // Positions match the Outbox because OnRefreshView adds one item per order in index order;
      // -1 means no row is selected.
      int   nPos = base.SelectedIndex;

      if (nPos >= 0)
      {
        m_aSelectedOrder = m_aOutbox[nPos];
      }
      else
      {
        m_aSelectedOrder = null;
      }
    }


    protected override void OnItemActivate(EventArgs aEventArgs)
    {
      // A new OrderForm is created for each activation and disposed as soon as ShowOrder returns;
      // FormMode.Show is used whatever the order's state.
      if (m_aSelectedOrder != null)
      {
        OrderForm   aOrderForm;

        aOrderForm = new OrderForm();

        aOrderForm.ShowOrder(m_aSelectedOrder, BaseForm.FormMode.Show);

        aOrderForm.Dispose();
        aOrderForm = null;
      }
    }


    protected override void OnContextMenuPopup(EventArgs aEventArgs)
    {
      if (m_aSelectedOrder != null)
      {
        // Retry is offered only for Failed orders and Send only for Active ones; Delete is offered
        // for any selected order.
        m_aRetryMenuItem.Enabled = m_aSelectedOrder.State == OrderState.Failed;
        m_aSendMenuItem.Enabled = m_aSelectedOrder.State == OrderState.Active;
        m_aDeleteMenuItem.Enabled = true;
      }
      else
      {
        m_aRetryMenuItem.Enabled = false;
        m_aSendMenuItem.Enabled = false;
        m_aDeleteMenuItem.Enabled = false;
      }

      // Delete Old does not depend on the selection: it is enabled whenever Count exceeds
      // ActiveCount.
      m_aDeleteOldMenuItem.Enabled = m_aOutbox.Count > m_aOutbox.ActiveCount;
    }


    protected override bool OnSendReceiveEnabled()
    {
      return m_aOutbox.ActiveCount > 0;
    }


    protected override void OnSendReceive()
    {
      OnlineSendReceiveFlags   nFlags;
      string                   szRequestText;

      nFlags = OnlineSendReceiveFlags.Orders;
      szRequestText = Txt.Get("ViewOutbox_SendReceive");

      // No account is passed, and the Orders flag limits the exchange to orders. The view is
      // refreshed afterwards so that changed order states show.
      Controller.SendReceive(null, nFlags, szRequestText);

      RefreshView();
    }


    private void RetryMenuItem_Click(object sender, EventArgs e)
    {
      // Repeats the condition that enables the menu item, so a click does nothing unless the
      // selected order is Failed.
      if (m_aSelectedOrder != null && m_aSelectedOrder.State == OrderState.Failed)
      {
        _RetryOrder(m_aSelectedOrder);
      }
    }


    private void SendMenuItem_Click(object sender, EventArgs e)
    {
      if (m_aSelectedOrder != null && m_aSelectedOrder.State == OrderState.Active)
      {
        _SendOrder(m_aSelectedOrder);
      }
    }


    private void DeleteMenuItem_Click(object sender, EventArgs e)
    {
      // The && means the confirmation message is shown only when an order is selected.
      if (m_aSelectedOrder != null &&
          FinApplication.ShowMessage("ViewOutbox_ConfirmDelete") == DialogResult.OK)
      {
        _DeleteOrder(m_aSelectedOrder);
      }
    }


    private void DeleteOldMenuItem_Click(object sender, EventArgs e)
    {
      if (FinApplication.ShowMessage("ViewOutbox_ConfirmDeleteOld") == DialogResult.OK)
      {
        _DeleteOldOrders();
      }
    }


    private void _RetryOrder(Order  aOrder)
    {
      // Save persists the retried order before the rows are rebuilt.
      m_aOutbox.RetryOrder(aOrder);
      m_aOutbox.Save();
      RefreshView();
    }


    private void _SendOrder(Order  aOrder)
    {
      string   szRequestText;

      szRequestText = Txt.Get("ViewOutbox_SendOrder");

      // Unlike retry and delete, nothing is saved here; only the refresh follows Controller.Send.
      Controller.Send(aOrder, szRequestText);

      RefreshView();
    }


    private void _DeleteOrder(Order  aOrder)
    {
      m_aOutbox.DeleteOrder(aOrder);
      m_aOutbox.Save();
      RefreshView();
    }


    private void _DeleteOldOrders()
    {
      // Walks from the last index down so that deleting an entry does not shift positions still to
      // be visited. Active orders are kept, and Save runs once after the loop.
      for (int i = m_aOutbox.Count-1;  i >= 0;  i--)
      {
        Order  aOrder = m_aOutbox[i];

        if (aOrder.State != OrderState.Active)
        {
          m_aOutbox.DeleteOrder(aOrder);
        }
      }

      m_aOutbox.Save();
      RefreshView();
    }
  }
}
