/*
 * Lists the model's accounts on the home screen with name, balance date, balance amount and a
 * pending-payments summary, and routes clicks to the account form or to other views.
 * OnInitComponents builds the context menu and six cells once. OnRefreshView reloads m_aAccts from
 * FinApplication.Model, rebuilds each row, restores the selection from Controller.CurrentAcct and
 * writes the EUR total to the status bar. OnSelectedIndexChanged keeps m_aSelectedAcct in step
 * with the list and passes it to the controller. The menu handlers, toolbar overrides and cell
 * clicks act on that field or on all accounts, and actions that change or fetch data call
 * RefreshView afterwards.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Galvira.FinModel;
using Galvira.Gosub;

namespace Galvira.LanteNo
{
  ///////////////////////////////////////////////////////////////////////////
  // ViewHome

  internal class ViewHome: ViewBase
  {
    /// <summary>
    /// The two "-" items are separators between edit/delete, the balance fetches and the full
    /// send/receive items; enabling is decided in OnContextMenuPopup.
    /// </summary>
    private ContextMenu           m_aContextMenu;
    private MenuItem              m_aEditMenuItem;
    private MenuItem              m_aDeleteMenuItem;
    private MenuItem              m_aBar1MenuItem;
    private MenuItem              m_aRecvAcctBalanceMenuItem;
    private MenuItem              m_aRecvAllBalancesMenuItem;
    private MenuItem              m_aBar2MenuItem;
    private MenuItem              m_aRecvAcctMenuItem;
    private MenuItem              m_aRecvAllMenuItem;

    /// <summary>
    /// Six cells per row: name, balance label, balance date, balance amount, pending label and
    /// pending amount, filled as Item[0] to Item[5] in OnRefreshView.
    /// </summary>
    private GosubListViewCell     m_aAcctNameTextCell;
    private GosubListViewCell     m_aBalanceTextCell;
    private GosubListViewCell     m_aBalanceDateCell;
    private GosubListViewCell     m_aBalanceAmountCell;
    private GosubListViewCell     m_aPendingTextCell;
    private GosubListViewCell     m_aPendingAmountCell;

    /// <summary>
    /// Reloaded from the model on each refresh; rows follow AcctsList order, and GetAcct and
    /// GetAcctIndex are used against that order for selection.
    /// </summary>
    private Accts                 m_aAccts;
    /// <summary>
    /// Account under the list selection, or null; handlers acting on one account check it first.
    /// </summary>
    private Acct                  m_aSelectedAcct;


    ///////////////////////////////////////////////////////////////////////
    internal ViewHome():
      base(ViewID.Home,
        FinApplication.OEM.HomeIcon, Txt.Get("HomeName"),
        "ViewHome", false, true)
    {
    }

    // OnInitComponents

    protected override void OnInitComponents()
    {
      // initialize context menu

      m_aContextMenu = new ContextMenu();
      m_aEditMenuItem = new MenuItem();
      m_aDeleteMenuItem = new MenuItem();
      m_aBar1MenuItem = new MenuItem();
      m_aRecvAcctBalanceMenuItem = new MenuItem();
      m_aRecvAllBalancesMenuItem = new MenuItem();
      m_aBar2MenuItem = new MenuItem();
      m_aRecvAcctMenuItem = new MenuItem();
      m_aRecvAllMenuItem = new MenuItem();

      m_aEditMenuItem.Text = Txt.Get("Edit");
      m_aDeleteMenuItem.Text = Txt.Get("Delete");
      m_aBar1MenuItem.Text = "-";
      m_aRecvAcctBalanceMenuItem.Text = Txt.Get("ViewHome_MenuRecvAcctBalance");
      m_aRecvAllBalancesMenuItem.Text = Txt.Get("ViewHome_MenuRecvAllBalances");
      m_aBar2MenuItem.Text = "-";
      m_aRecvAcctMenuItem.Text = Txt.Get("ViewHome_MenuRecvAcct");
      m_aRecvAllMenuItem.Text = Txt.Get("ViewHome_MenuRecvAll");

      m_aContextMenu.MenuItems.Add(m_aEditMenuItem);
      m_aContextMenu.MenuItems.Add(m_aDeleteMenuItem);
      m_aContextMenu.MenuItems.Add(m_aBar1MenuItem);
      m_aContextMenu.MenuItems.Add(m_aRecvAcctBalanceMenuItem);
      m_aContextMenu.MenuItems.Add(m_aRecvAllBalancesMenuItem);
      m_aContextMenu.MenuItems.Add(m_aBar2MenuItem);
      m_aContextMenu.MenuItems.Add(m_aRecvAcctMenuItem);
      m_aContextMenu.MenuItems.Add(m_aRecvAllMenuItem);

      ContextMenu = m_aContextMenu;

      EmptyListText = Txt.Get("ViewHome_Empty");

      m_aAcctNameTextCell = new GosubListViewCell();
      m_aBalanceTextCell = new GosubListViewCell();
      m_aBalanceDateCell = new GosubListViewCell();
      m_aBalanceAmountCell = new GosubListViewCell();
      m_aPendingTextCell = new GosubListViewCell();
      m_aPendingAmountCell = new GosubListViewCell();

      // Name and label cells are Wide, the amount cells are right-aligned and ShrinkToFit, and the
      // date cell stays narrow for the short day-month text written in OnRefreshView.
      m_aAcctNameTextCell.PreferredWidth = 200;
      m_aAcctNameTextCell.Indent = 2;
      m_aAcctNameTextCell.Flags =
        GosubListViewCellFlags.Wide | GosubListViewCellFlags.ShrinkToFit;
      m_aBalanceTextCell.PreferredWidth = 88;
      m_aBalanceTextCell.Indent = 16;
      m_aBalanceTextCell.Flags = GosubListViewCellFlags.Wide;
      m_aBalanceDateCell.PreferredWidth = 34;
      m_aBalanceAmountCell.PreferredWidth = 72;
      m_aBalanceAmountCell.Alignment = ContentAlignment.TopRight;
      m_aBalanceAmountCell.Flags = GosubListViewCellFlags.ShrinkToFit;
      m_aPendingTextCell.PreferredWidth = 88;
      m_aPendingTextCell.Indent = 16;
      m_aPendingTextCell.Flags = GosubListViewCellFlags.Wide;
      m_aPendingAmountCell.PreferredWidth = 72;
      m_aPendingAmountCell.Alignment = ContentAlignment.TopRight;
      m_aPendingAmountCell.Flags = GosubListViewCellFlags.ShrinkToFit;

      AddCell(m_aAcctNameTextCell);
      AddCell(m_aBalanceTextCell);
      AddCell(m_aBalanceDateCell);
      AddCell(m_aBalanceAmountCell);
      AddCell(m_aPendingTextCell);
      AddCell(m_aPendingAmountCell);


      // Handlers are attached after the cells are added; the separators get none.
      m_aEditMenuItem.Click += new EventHandler(this.EditMenuItem_Click);
      m_aDeleteMenuItem.Click += new EventHandler(this.DeleteMenuItem_Click);
      m_aRecvAcctBalanceMenuItem.Click += new EventHandler(this.RecvAcctBalanceMenuItem_Click);
      m_aRecvAllBalancesMenuItem.Click += new EventHandler(this.RecvAllBalancesMenuItem_Click);
      m_aRecvAcctMenuItem.Click += new EventHandler(this.RecvAcctMenuItem_Click);
      m_aRecvAllMenuItem.Click += new EventHandler(this.RecvAllMenuItem_Click);
    }

    // OnRefreshView

    protected override void OnRefreshView()
    {
      m_aAccts = FinApplication.Model.Accts;
      int nAccounts = m_aAccts.Count;

      // fill list items

      GosubListViewItemCollection Items = BeginUpdate();
      // Rows are cleared and rebuilt from scratch between BeginUpdate and EndUpdate.
      Items.Clear();

      for (int iAcct = 0; iAcct < m_aAccts.AcctsList.Count; iAcct++)
      {
        Acct aAcct = (Acct)m_aAccts.AcctsList[iAcct];
        GosubListViewItem Item = CreateItem();

        // name

        string sCurrency = AcctRegionInfo.ToCurrencySymbol(aAcct.Currency);

        Item[0].Set(aAcct.AcctName, FontStyle.Bold, Color.Empty, Color.Empty);

        // balance

        Item[1].Text = Txt.Get("ViewHome_BalanceOn");

        // With no balance date, the date cell is emptied and the amount cell shows the unknown
        // text instead of a number; the red colour that follows depends only on the amount.
        if (aAcct.BalanceDate.IsNull)
        {
          Item[2].Text = null;
          Item[3].Text = Txt.Get("ViewHome_Unknown");
        }
        else
        {
          // Day and month are zero-padded with trailing dots, e.g. 5 March gives "05.03."; the
          // amount uses N2, two decimals with group separators, plus the currency symbol.
          Item[2].Text = string.Format("{0:D2}.{1:D2}.",
            aAcct.BalanceDate.Day, aAcct.BalanceDate.Month);
          Item[3].Text = aAcct.BalanceAmount.ToString("N2") + " " + sCurrency;
        }

        // pending

        if (aAcct.BalanceAmount < 0)
          Item[3].ForeColor = FinApplication.OEM.ListRedForeColor;

        // Pending payments fill cells 4 and 5; with none, cell 4 shows the no-payments text and
        // cell 5 is not set.
        int nPendings = aAcct.PendingCount;
        decimal nAmountPendings = aAcct.PendingAmount;
        if (nPendings == 0)
        {
          Item[4].Text = Txt.Get("ViewHome_NoPaymts");
        }
        else
        {
          // nDaysPending stays 0 when there is no next date, which makes the text bold below but
          // not red.
          int nDaysPending = 0;
          if (!aAcct.PendingNextDate.IsNull)
          {
            // TimeSpan.Days truncates toward zero, so under a whole day either side of now gives
            // 0; e.g. a date 30 hours ago gives -1 and turns the text red, while one 20 hours
            // ahead gives 0 and only bolds it.
            nDaysPending =
              (aAcct.PendingNextDate.ToDateTime() - DateTime.Now).Days;
          }
          // One payment uses a singular text; two or more use ViewHome_Paymts with the count
          // formatted in.
          if (nPendings == 1)
          {
            Item[4].Text = Txt.Get("ViewHome_OnePaymt");
          }
          else
          {
            Item[4].Text = Txt.Format("ViewHome_Paymts", nPendings);
          }
          Item[5].Text = nAmountPendings.ToString("N2") + " " + sCurrency;
          // Due now or overdue is bold; only at least a full day overdue is also red.
          if (nDaysPending <= 0)
            Item[4].FontStyle = FontStyle.Bold;
          if (nDaysPending < 0)
            Item[4].ForeColor = FinApplication.OEM.ListRedForeColor;
        }

        // Checked outside the branch, so a negative pending amount is red whatever the count.
        if (nAmountPendings < 0)
          Item[5].ForeColor = FinApplication.OEM.ListRedForeColor;

        Items.Add(Item);
      }

      EndUpdate();

      // restore selected item

      Acct aLastAcct = Controller.CurrentAcct;
      // The controller's current account is looked up in the freshly loaded list; no current
      // account gives -1, meaning no selection.
      int nIndex = (aLastAcct != null ) ?
        m_aAccts.GetAcctIndex(aLastAcct) : -1;
      SelectedIndex = nIndex;

      // always display total across all EUR accounts in status bar

      decimal nTotalAmount = m_aAccts.TotalAmount("EUR");
      // The total covers only EUR accounts, whatever is selected, and is shown after two tabs with
      // a euro sign.
      string sText = Txt.Get("ViewHome_TotalAmount");
      Controller.SetStatusText(sText + "\t\t" + nTotalAmount.ToString("N2")
        + " €");
    }

    // OnNew

    protected override void OnNew()
    {
      _NewAcct();
    }

    // OnSendReceiveEnabled

    protected override bool OnSendReceiveEnabled()
    {
      // Enabled when any account has a contact name, regardless of selection, since OnSendReceive
      // runs the all-accounts fetch.
      return _HaveOnlineAcct();
    }

    // OnSendReceive

    protected override void OnSendReceive()
    {
      RecvAllMenuItem_Click(this, EventArgs.Empty);
    }

    // OnSelectedIndexChanged

    protected override void OnSelectedIndexChanged(EventArgs aEventArgs)
    {
      // Reset first so a negative index leaves the field null; the controller is only called with
      // a real account, never with null from here.
      m_aSelectedAcct = null;
      if (SelectedIndex >= 0)
      {
        m_aSelectedAcct = m_aAccts.GetAcct(SelectedIndex);
      }
      if (m_aSelectedAcct != null)
        Controller.SelectAcct(m_aSelectedAcct);
    }

    // OnItemActivate

    protected override void OnItemActivate(EventArgs aEventArgs)
    {
      Controller.SelectView(ViewID.Acct);
    }

    // OnCellClick

    protected override void OnCellClick(CellClickEventArgs aCellClickEventArgs)
    {
      // Cell 0, the name, opens the account form in ShowMayEdit mode; cells 1 to 3, the balance,
      // open the account view; cells 4 and 5, pending payments, open the payments view.
      int nCellIndex = aCellClickEventArgs.CellIndex;
      if (nCellIndex == 0)
      {
        if (m_aSelectedAcct != null)
        {
          _ShowAcct(m_aSelectedAcct, BaseForm.FormMode.ShowMayEdit);
        }
      }
      else if ((nCellIndex >= 1) && (nCellIndex <= 3))
      {
        Controller.SelectView(ViewID.Acct);
      }
      else
      {
        Controller.SelectView(ViewID.Payments);
      }

      // Handled is set for every cell index, even when cell 0 opens nothing because no account is
      // selected.
      aCellClickEventArgs.Handled = true;
    }

    // OnContextMenuPopup

    protected override void OnContextMenuPopup(EventArgs aEventArgs)
    {
      // The all-accounts items depend only on whether any online account exists; the per-account
      // items also need a selected account with a non-null contact name.
      bool fOnlineAcct = _HaveOnlineAcct();

      if (m_aSelectedAcct != null)
      {
        bool fSelOnlineAcct = (m_aSelectedAcct.ContactName != null);
        m_aEditMenuItem.Enabled = true;
        m_aDeleteMenuItem.Enabled = true;
        m_aRecvAcctBalanceMenuItem.Enabled = fSelOnlineAcct;
        m_aRecvAllBalancesMenuItem.Enabled = fOnlineAcct;
        m_aRecvAcctMenuItem.Enabled = fSelOnlineAcct;
        m_aRecvAllMenuItem.Enabled = fOnlineAcct;
      }
      else
      {
        m_aEditMenuItem.Enabled = false;
        m_aDeleteMenuItem.Enabled = false;
        m_aRecvAcctBalanceMenuItem.Enabled = false;
        m_aRecvAllBalancesMenuItem.Enabled = fOnlineAcct;
        m_aRecvAcctMenuItem.Enabled = false;
        m_aRecvAllMenuItem.Enabled = fOnlineAcct;
      }
    }

    // EditMenuItem_Click

    private void EditMenuItem_Click(object sender, System.EventArgs e)
    {
      if (m_aSelectedAcct != null)
        _ShowAcct(m_aSelectedAcct, BaseForm.FormMode.Edit);
    }

    // DeleteMenuItem_Click

    private void DeleteMenuItem_Click(object sender, System.EventArgs e)
    {
      if (m_aSelectedAcct != null)
        _DeleteAcct(m_aSelectedAcct);
    }

    // RecvAcctBalanceMenuItem_Click

    private void RecvAcctBalanceMenuItem_Click(object sender, System.EventArgs e)
    {
      if (m_aSelectedAcct != null)
      {
        // Only balances are requested for the selected account; the refresh then shows the new
        // values.
        Controller.SendReceive(m_aSelectedAcct,
          OnlineSendReceiveFlags.Balances,
          Txt.Get("ViewHome_RecvAcctBalance"));
        RefreshView();
      }
    }

    // RecvAllBalancesMenuItem_Click

    private void RecvAllBalancesMenuItem_Click(object sender, System.EventArgs e)
    {
      // Null is passed in place of an account, with the Balances flag only.
      Controller.SendReceive(null, OnlineSendReceiveFlags.Balances,
        Txt.Get("ViewHome_RecvAllBalances"));
      RefreshView();
    }

    // RecvAcctMenuItem_Click

    private void RecvAcctMenuItem_Click(object sender, System.EventArgs e)
    {
      if (m_aSelectedAcct != null)
      {
        // The full fetch uses the flags from the model's Options instead of a fixed set, here for
        // one account and in RecvAllMenuItem_Click with null.
        Options aOptions = FinApplication.Model.Options;

        Controller.SendReceive(m_aSelectedAcct,
          aOptions.SendReceiveFlags,
          Txt.Get("ViewHome_RecvAcct"));
        RefreshView();
      }
    }

    // RecvAllMenuItem_Click

    private void RecvAllMenuItem_Click(object sender, System.EventArgs e)
    {
      Options aOptions = FinApplication.Model.Options;

      Controller.SendReceive(null, aOptions.SendReceiveFlags,
        Txt.Get("ViewHome_RecvAll"));
      RefreshView();
    }

    // _NewAcct

    private void _NewAcct()
    {
      // An account cannot be created before at least one contact exists; the user is told so and
      // no form opens.
      if (FinApplication.Model.Contacts.Count == 0)
      {
        FinApplication.ShowMessage("ViewHome_NoContactYet");
        return;
      }

      AcctForm Form = new AcctForm();
      Acct aAcct = Form.NewAcct();
      // The form is disposed as soon as NewAcct returns, before its result is used.
      Form.Dispose();
      Form = null;
      if (aAcct != null)
      {
        // A negative result from AddAcct leaves the selection and list unchanged; otherwise the
        // new account goes to the controller before the refresh, whose restore step reads
        // Controller.CurrentAcct.
        int n = m_aAccts.AddAcct(aAcct);
        if (n >= 0)
        {
          Controller.SelectAcct(aAcct);
          RefreshView();
        }
      }
    }

    // _ShowAcct

    private void _ShowAcct(Acct aAcct, BaseForm.FormMode nMode)
    {
      AcctForm Form = new AcctForm();
      DialogResult Result = Form.ShowAcct(aAcct, nMode);
      Form.Dispose();
      Form = null;

      if (Result == DialogResult.OK)
      {
        // UpdateAcct runs only on OK; aAcct is the same object that was passed to ShowAcct.
        m_aAccts.UpdateAcct(aAcct);
        RefreshView();
      }
    }

    // _DeleteAcct

    private void _DeleteAcct(Acct aAcct)
    {
      DialogResult Result = FinApplication.ShowMessageBox(
        Txt.Format("ViewHome_ConfirmDeleteAcct", aAcct.AcctName));
      if (Result == DialogResult.OK)
      {
        m_aAccts.DeleteAcct(aAcct);
        // The controller is given null instead of the deleted account before the refresh restores
        // the selection.
        Controller.SelectAcct(null);
        RefreshView();
      }
    }

    // _TotalAmount

    private decimal _TotalAmount(string sCurrency)
    {
      // Adds the BalanceAmount of each account whose Currency equals sCurrency exactly; with no
      // match the result is 0.
      decimal nTotalAmount = 0;
      for (int iAcct = 0; iAcct < m_aAccts.AcctsList.Count; iAcct++)
      {
        Acct aAcct = (Acct)m_aAccts.AcctsList[iAcct];
        if (aAcct.Currency == sCurrency)
        {
          nTotalAmount += aAcct.BalanceAmount;
        }
      }
      return nTotalAmount;
    }

    // _HaveOnlineAcct

    private bool _HaveOnlineAcct()
    {
      for (int iAcct = 0; iAcct < m_aAccts.AcctsList.Count; iAcct++)
      {
        Acct aAcct = (Acct)m_aAccts.AcctsList[iAcct];
        // An account counts as online when its contact name is neither null nor empty; the first
        // such account ends the scan.
        if ((aAcct.ContactName != null) && (aAcct.ContactName != ""))
        {
          return true;
        }
      }
      return false;
    }
  }
}
