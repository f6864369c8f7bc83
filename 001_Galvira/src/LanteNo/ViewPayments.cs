/*
 * Lists the payments of the account currently chosen in Controller, one row per payment. Each row
 * shows a state icon, the entry text, the amount, a day.month date and a memo. OnRefreshView
 * rebuilds the rows from the account's payment collection and then updates the status bar; with no
 * account chosen the list stays empty and m_aPaymts is null. The selected payment's state decides
 * which context menu actions are offered, how OnItemActivate opens it and how deletion proceeds.
 * Local changes end with the account's SaveAll and a refresh, while remitting, cancelling a
 * postdated remittance and send/receive are handed to Controller.
 */
using System;
using System.Windows.Forms;
using System.Collections;
using Galvira.Gosub;
using Galvira.FinModel;
using Galvira.Gosub;
using System.Drawing;

namespace Galvira.LanteNo
{
  internal class ViewPayments : ViewBase
  {
    /// <summary>
    /// Account chosen in Controller at the last refresh, or null when none was chosen.
    /// </summary>
    private Acct           m_aAcct;
    /// <summary>
    /// Payments of m_aAcct, or null when m_aAcct is null; row i of the list is m_aPaymts[i].
    /// </summary>
    private AcctPaymts     m_aPaymts;
    private AcctPaymt      m_aSelectedPaymt;
    private ContextMenu    m_aContextMenu;
    private MenuItem       m_aEditMenuItem;
    private MenuItem       m_aDeleteMenuItem;
    private MenuItem       m_aBarMenuItem;
    private MenuItem       m_aRemittMenuItem;
    private GosubListViewCell   m_aIconCell;
    private GosubListViewCell   m_aEntryTextCell;
    private GosubListViewCell   m_aAmountCell;
    private GosubListViewCell   m_aDateCell;
    private GosubListViewCell   m_aMemoCell;


    internal ViewPayments() :
      base(ViewID.Payments, FinApplication.OEM.PaymentsIcon,
           Txt.Get("PaymentsName"), "ViewPayments", true, true)
    {
    }


    protected override void OnInitComponents()
    {
      m_aContextMenu = new ContextMenu();
      m_aEditMenuItem = new MenuItem();
      m_aDeleteMenuItem = new MenuItem();
      m_aBarMenuItem = new MenuItem();
      m_aRemittMenuItem = new MenuItem();

      m_aEditMenuItem.Text = Txt.Get("Edit");
      m_aDeleteMenuItem.Text = Txt.Get("Delete");
      m_aBarMenuItem.Text = "-";
      m_aRemittMenuItem.Text = Txt.Get("ViewPayments_Remitt");

      m_aContextMenu.MenuItems.Add(m_aEditMenuItem);
      m_aContextMenu.MenuItems.Add(m_aDeleteMenuItem);
      m_aContextMenu.MenuItems.Add(m_aBarMenuItem);
      m_aContextMenu.MenuItems.Add(m_aRemittMenuItem);

      m_aEditMenuItem.Click += new EventHandler(EditMenuItem_Click);
      m_aDeleteMenuItem.Click += new EventHandler(DeleteMenuItem_Click);
      m_aRemittMenuItem.Click += new EventHandler(RemittMenuItem_Click);

      base.ContextMenu = m_aContextMenu;

      //---- Cells ----//

      m_aIconCell = new GosubListViewCell();
      m_aEntryTextCell = new GosubListViewCell();
      m_aAmountCell = new GosubListViewCell();
      m_aDateCell = new GosubListViewCell();
      m_aMemoCell = new GosubListViewCell();

      m_aIconCell.PreferredWidth = 20;
      m_aIconCell.Indent = 1;
      m_aIconCell.Flags = GosubListViewCellFlags.IconOnly;

      m_aEntryTextCell.PreferredWidth = 88;
      m_aEntryTextCell.Flags = GosubListViewCellFlags.Important;

      m_aAmountCell.PreferredWidth = 72;
      m_aAmountCell.Alignment = ContentAlignment.TopRight;
      m_aAmountCell.Flags = GosubListViewCellFlags.Title;

      m_aDateCell.Indent = 21;
      m_aDateCell.PreferredWidth = 40;

      m_aMemoCell.PreferredWidth = 88;
      m_aMemoCell.Flags = GosubListViewCellFlags.Important|
                          GosubListViewCellFlags.Title;

      // The order of the AddCell calls fixes the item indexes: 0 icon, 1 entry text, 2 amount, 3
      // date, 4 memo.
      base.AddCell(m_aIconCell);
      base.AddCell(m_aEntryTextCell);
      base.AddCell(m_aAmountCell);
      base.AddCell(m_aDateCell);
      base.AddCell(m_aMemoCell);

      //---- Icons ----//

      base.AddIcon(FinApplication.OEM.PaymtIcon);
      // With the plain payment icon above, these give indexes 0 to 6, which OnRefreshView assigns
      // directly. The mapping is 0 local, 1 local with reminder, 2 in Outbox, 3 bank postdated, 4
      // warning, 5 bank remittance sent and 6 bank remittance.
      base.AddIcon(FinApplication.OEM.PaymtReminderIcon);
      base.AddIcon(FinApplication.OEM.PaymtSentIcon);
      base.AddIcon(FinApplication.OEM.PaymtBankIcon);
      base.AddIcon(FinApplication.OEM.PaymtWarningIcon);
      base.AddIcon(FinApplication.OEM.PaymtSent2Icon);
      base.AddIcon(FinApplication.OEM.PaymtBank2Icon);

    }


    protected override void OnRefreshView()
    {
      DateTime              aDate;
      DateTime              aToday;
      IList                 aItems;
      GosubListViewItem     aItem;

      // Read on every refresh, so a change of account in Controller shows here on the next
      // refresh.
      m_aAcct = Controller.CurrentAcct;

      if (m_aAcct != null)
      {
        m_aPaymts = m_aAcct.Paymts;
      }
      else
      {
        m_aPaymts = null;
      }

      aItems = base.BeginUpdate();

      aItems.Clear();

      if (m_aPaymts != null)
      {
        aToday = DateTime.Today;

        for (int i = 0;  i < m_aPaymts.Count;  i++)
        {
          AcctPaymt  aPaymt = m_aPaymts[i];
          int        nIconIndex = -1;

          aItem = base.CreateItem();

          // A set Warning bit takes precedence over every state and shows icon 4. Otherwise the
          // exact state value picks the icon, and a state not listed below keeps -1.
          if ((aPaymt.State & AcctPaymtState.Warning) != 0)
          {
            nIconIndex = 4;
          }
          else
          {
            switch (aPaymt.State)
            {
              case AcctPaymtState.Local:
                // A local payment with the Reminder flag gets the reminder icon (1); without it,
                // the plain icon (0).
                if ((aPaymt.Flags & AcctPaymtFlags.Reminder) != 0)
                {
                  nIconIndex = 1;
                }
                else
                {
                  nIconIndex = 0;
                }
                break;

              case AcctPaymtState.OutboxRemitt:
              case AcctPaymtState.OutboxPostdatedRemitt:
              case AcctPaymtState.OutboxCancelPostdatedRemitt:
                nIconIndex = 2;
                break;

              case AcctPaymtState.BankPostdatedRemitt:
                nIconIndex = 3;
                break;

              case AcctPaymtState.BankRemittSent:
                nIconIndex = 5;
                break;

              case AcctPaymtState.BankRemitt:
                nIconIndex = 6;
                break;
            }
          }

          aItem.IconIndex = nIconIndex;

          string  szEntryText, szMemo;

          // GetPaymtText fills both the entry text and the memo through out parameters.
          aPaymt.GetPaymtText(out szEntryText, out szMemo);

          aItem[1].Text = szEntryText;
          aItem[2].Text = aPaymt.DecValue.ToString("N2");

          // Expenses show their amount in the list's red colour; other payments keep the default
          // colour.
          if (aPaymt.IsExpense)
          {
            aItem[2].ForeColor = FinApplication.OEM.ListRedForeColor;
          }

          aDate = aPaymt.Date;
          // The date shows as two-digit day and month without a year, so 5 March gives "05.03.".
          aItem[3].Text = String.Format("{0:D2}.{1:D2}.", aDate.Day, aDate.Month);

          // DateTime.Today is midnight, so only dates before the start of today are drawn bold and
          // red; a payment dated today keeps the normal style.
          if (aDate < aToday)
          {
            aItem[3].FontStyle = FontStyle.Bold;
            aItem[3].ForeColor = FinApplication.OEM.ListRedForeColor;
          }

          aItem[4].Text = szMemo;

          aItems.Add(aItem);
        }
      }

      base.EndUpdate();

      // The status bar is rewritten after every refresh, so it follows account changes too.
      _UpdateStatusBar();
    }


    protected override void OnSelectAcct()
    {
      // Clearing the selection first stops the old row index from being applied to the newly
      // chosen account's payments.
      base.SelectedIndex = -1;
      RefreshView();
    }


    protected override void OnSelectedIndexChanged(EventArgs aEventArgs)
    {
      int   nPos = base.SelectedIndex;

      if (nPos >= 0)
      {
        // A row can only be selected after m_aPaymts was set, since OnRefreshView adds rows only
        // when it is non-null.
        m_aSelectedPaymt = m_aPaymts[nPos];
      }
      else
      {
        m_aSelectedPaymt = null;
      }
    }


    protected override void OnItemActivate(EventArgs aEventArgs)
    {
      if (m_aSelectedPaymt != null)
      {
        BaseForm.FormMode  nFormMode;

        // Only local payments open in a mode that allows editing; every other state opens for
        // viewing.
        if (m_aSelectedPaymt.State == AcctPaymtState.Local)
        {
          nFormMode = BaseForm.FormMode.ShowMayEdit;
        }
        else
        {
          nFormMode = BaseForm.FormMode.Show;
        }

        _ShowPaymt(m_aSelectedPaymt, nFormMode);
      }
    }


    protected override void OnContextMenuPopup(EventArgs aEventArgs)
    {
      if (m_aSelectedPaymt != null)
      {
        // Local payments can be edited and deleted, and remitted if they are expenses. Bank
        // remittances allow no action, and every other state allows only deletion.
        switch (m_aSelectedPaymt.State)
        {
          case AcctPaymtState.Local:
            m_aEditMenuItem.Enabled = true;
            m_aDeleteMenuItem.Enabled = true;
            m_aRemittMenuItem.Enabled = m_aSelectedPaymt.IsExpense;
            break;

          case AcctPaymtState.BankRemitt:
            m_aEditMenuItem.Enabled = false;
            m_aDeleteMenuItem.Enabled = false;
            m_aRemittMenuItem.Enabled = false;
            break;

          default:
            m_aEditMenuItem.Enabled = false;
            m_aDeleteMenuItem.Enabled = true;
            m_aRemittMenuItem.Enabled = false;
            break;
        }
      }
      else
      {
        m_aEditMenuItem.Enabled = false;
        m_aDeleteMenuItem.Enabled = false;
        m_aRemittMenuItem.Enabled = false;
      }
    }


    protected override void OnNew()
    {
      // A new payment needs an account to belong to, so without one only a message is shown.
      if (m_aAcct == null)
      {
        FinApplication.ShowMessage("ViewPayments_NoAcct");
        return;
      }

      _NewPaymt();
    }


    protected override bool OnSendReceiveEnabled()
    {
      // Send/Receive is enabled only for a chosen account that has a ContactName.
      return m_aAcct != null && m_aAcct.ContactName != null;
    }


    protected override void OnSendReceive()
    {
      // Repeats the enabling check, so the call returns without effect when there is no account or
      // contact name.
      if (m_aAcct == null || m_aAcct.ContactName == null)
      {
        return;
      }

      OnlineSendReceiveFlags   nFlags;
      string                   szRequestText;

      // Requests statements and postdated remittances for this account only. Unlike the Outbox
      // view, no refresh follows here.
      nFlags = OnlineSendReceiveFlags.Statements| 
               OnlineSendReceiveFlags.PostdatedRemitts;

      szRequestText = Txt.Get("ViewPayments_SendReceive");

      Controller.SendReceive(m_aAcct, nFlags, szRequestText);
    }


    private void EditMenuItem_Click(object sender, EventArgs e)
    {
      // Repeats the menu's rule, so editing runs only for a local payment.
      if (m_aSelectedPaymt != null &&
          m_aSelectedPaymt.State == AcctPaymtState.Local)
      {
        _ShowPaymt(m_aSelectedPaymt, BaseForm.FormMode.Edit);
      }
    }


    private void DeleteMenuItem_Click(object sender, EventArgs e)
    {
      // Bank remittances are never deleted, whichever way this handler is reached.
      if (m_aSelectedPaymt != null && 
          m_aSelectedPaymt.State != AcctPaymtState.BankRemitt)
      {
        _DeletePaymt(m_aSelectedPaymt);
      }
    }


    private void RemittMenuItem_Click(object sender, EventArgs e)
    {
      // Remitting needs a local payment that is an expense, the same rule that enables the menu
      // item.
      if (m_aSelectedPaymt != null &&
          m_aSelectedPaymt.State == AcctPaymtState.Local &&
          m_aSelectedPaymt.IsExpense)
      {
        _RemittEntry(m_aSelectedPaymt);
      }
    }


    private void _NewPaymt()
    {
      AcctPaymt   aPaymt = new AcctPaymt();
      PaymtForm   aPaymtForm;
      DialogResult  nResult;

      aPaymtForm = new PaymtForm();

      // The fresh AcctPaymt is filled by the form; on any result other than OK it is dropped and
      // never added.
      nResult = aPaymtForm.ShowPaymt(aPaymt, BaseForm.FormMode.New);

      aPaymtForm.Dispose();
      aPaymtForm = null;

      if (nResult == DialogResult.OK)
      {
        //---- Create reminder in PocketOutlook ----//

        if ((aPaymt.Flags & AcctPaymtFlags.Reminder) != 0)
        {
          string  szSubject;

          // The reminder subject includes the payee or payer name when there is one, and otherwise
          // falls back to the generic payment text.
          if (aPaymt.PayeePayerName != null)
          {
            szSubject = Txt.Format("ViewPayments_OutlookSubject", 
                                   aPaymt.PayeePayerName);
          }
          else
          {
            szSubject = Txt.Get("AcctPaymt_Paymt");
          }

          PocketOutlook.CreateOutlookRemider(aPaymt, szSubject);
        }

        // The payment is added and saved only after an OK result and after any reminder has been
        // created.
        m_aPaymts.Add(aPaymt);
        m_aAcct.SaveAll();

        RefreshView();
      }
    }


    private void _ShowPaymt(AcctPaymt aPaymt, BaseForm.FormMode  nFormMode)
    {
      PaymtForm   aPaymtForm;
      DialogResult  nResult;

      aPaymtForm = new PaymtForm();

      nResult = aPaymtForm.ShowPaymt(aPaymt, nFormMode);

      aPaymtForm.Dispose();
      aPaymtForm = null;

      // Only an OK result saves the account; the form works directly on the passed payment.
      if (nResult == DialogResult.OK)
      {
        m_aAcct.SaveAll();
        RefreshView();
      }
    }


    private void _DeletePaymt(AcctPaymt aPaymt)
    {
      Outbox    aOutbox;
      Order     aOrder;

      // The payment's state decides whether deletion asks for confirmation, is refused, or is
      // handed to Controller.
      switch (aPaymt.State)
      {
        case AcctPaymtState.OutboxRemitt:
        case AcctPaymtState.OutboxPostdatedRemitt:
        case AcctPaymtState.OutboxCancelPostdatedRemitt:
          if (FinApplication.ShowMessage("ViewPayments_ConfirmDeleteOutbox") !=
              DialogResult.OK)
          {
            return;
          }
          break;

        // A bank remittance is left untouched.
        case AcctPaymtState.BankRemitt:
          return;

        case AcctPaymtState.BankPostdatedRemitt:
          // A postdated remittance at the bank is not removed here: its cancellation goes to
          // Controller, and this method returns without saving.
          Controller.CancelPostdatedSingRemitt(m_aAcct, aPaymt);
          return;

        default:
          if (FinApplication.ShowMessage("ViewPayments_ConfirmDelete") !=
              DialogResult.OK)
          {
            return;
          }
          break;
      }

      //---- Delete reminder in PocketOutlook ----//

      if ((aPaymt.Flags & AcctPaymtFlags.Reminder) != 0)
      {
        // The Reminder flag is cleared once the Outlook reminder has been deleted.
        PocketOutlook.DeleteOutlookReminder(aPaymt);
        aPaymt.Flags &= ~AcctPaymtFlags.Reminder;
      }

      //---- For Outbox entries, remove entry from Outbox ----//

      if (aPaymt.OutboxID != null)
      {
        // A payment with an OutboxID is linked to an Outbox order, which is deleted as well if it
        // still exists. A missing order is ignored.
        aOutbox = FinApplication.Model.Outbox;
        aOrder = aOutbox.FindOrder(aPaymt.OutboxID);

        if (aOrder != null)
        {
          aOutbox.DeleteOrder(aOrder);
        }
      }

      // The payment is removed from the account, then SaveAll and a refresh follow.
      m_aPaymts.Remove(aPaymt);
      m_aAcct.SaveAll();

      RefreshView();
    }


    private void _RemittEntry(AcctPaymt aPaymt)
    {
      Controller.RemittPaymt(m_aAcct, aPaymt);
    }


    private void _UpdateStatusBar()
    {
      // Starts as the no-account text. An account without payments gives the no-payments text;
      // otherwise a summary shows PendingAmount in N2 format with the symbol of the account's
      // currency.
      string     szText = Txt.Get("ViewPayments_NoAcct");

      if (m_aPaymts != null)
      {
        if (m_aPaymts.Count == 0)
        {
          szText = Txt.Get("ViewPayments_NoPaymts");
        }
        else
        {
          szText = Txt.Format("ViewPayments_Summary",
                              m_aAcct.PendingAmount.ToString("N2"),
                              AcctRegionInfo.ToCurrencySymbol(m_aAcct.Currency));
        }
      }

      Controller.SetStatusText(szText);
    }
  }
}
