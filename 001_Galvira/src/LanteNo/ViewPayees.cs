/*
 * Shows the payees from the application model as a single column of names, and lets the user add,
 * edit, delete or delete all of them. OnRefreshView builds the rows by enumerating PayeesList,
 * while OnSelectedIndexChanged maps a row back to a payee through the Payees indexer, so both must
 * keep the same order. Adding and editing go through a PayeeForm and then reselect the row at the
 * position the model returns. The collection is saved only when the view is deactivated, not after
 * each change.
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
  internal class ViewPayees : ViewBase
  {
    private ContextMenu m_aContextMenu;
    private MenuItem m_aEditMenuItem;
    private MenuItem m_aDeleteMenuItem;
    private MenuItem m_aBarMenuItem;
    private MenuItem m_aDeleteAllMenuItem;

    private GosubListViewCell m_aNameCell;
    private Payees            m_aPayees;
    /// <summary>
    /// Payee behind the selected row, or null when none is selected; set by OnSelectedIndexChanged.
    /// </summary>
    private Payee             m_aSelectedPayee;


    internal ViewPayees() :
      base(ViewID.Payees, FinApplication.OEM.PayeesIcon,
           Txt.Get("PayeesName"), "ViewPayees", false, true)
    {
    }


    protected override void OnInitComponents()
    {
      m_aContextMenu = new ContextMenu();
      m_aEditMenuItem = new MenuItem();
      m_aDeleteMenuItem = new MenuItem();
      m_aBarMenuItem = new MenuItem();
      m_aDeleteAllMenuItem = new MenuItem();

      m_aEditMenuItem.Text = Txt.Get("Edit");
      m_aDeleteMenuItem.Text = Txt.Get("Delete");
      m_aBarMenuItem.Text = "-";
      m_aDeleteAllMenuItem.Text = Txt.Get("DeleteAll");

      m_aContextMenu.MenuItems.Add(m_aEditMenuItem);
      m_aContextMenu.MenuItems.Add(m_aDeleteMenuItem);
      m_aContextMenu.MenuItems.Add(m_aBarMenuItem);
      m_aContextMenu.MenuItems.Add(m_aDeleteAllMenuItem);

      m_aEditMenuItem.Click += new EventHandler(EditMenuItem_Click);
      m_aDeleteMenuItem.Click += new EventHandler(DeleteMenuItem_Click);
      m_aDeleteAllMenuItem.Click += new EventHandler(DeleteAllMenuItem_Click);

      base.ContextMenu = m_aContextMenu;

      //---- Cells ----//

      m_aNameCell = new GosubListViewCell();

      m_aNameCell.PreferredWidth = 200;
      m_aNameCell.Indent = 2;
      m_aNameCell.Flags = GosubListViewCellFlags.Important|
                          GosubListViewCellFlags.Title;

      base.AddCell(m_aNameCell);
      // Dividers are made transparent both here for the view and in OnRefreshView for each item,
      // so no lines are drawn between names.
      base.DividerColor = Color.Transparent;
    }


    protected override void OnRefreshView()
    {
      // Re-read from the model on every refresh; OnDeactivateView saves this same instance.
      m_aPayees = FinApplication.Model.Payees;

      //---- Fill dataview with payees ----//

      IList              aItems;
      GosubListViewItem  aItem;

      aItems = base.BeginUpdate();
      aItems.Clear();

      foreach (Payee aPayee in m_aPayees.PayeesList)
      {
        aItem = base.CreateItem();
        aItem.DividerColor = Color.Transparent;
        aItem[0].Text = aPayee.Name;
        aItems.Add(aItem);
      }

      base.EndUpdate();
    }


    protected override void OnDeactivateView()
    {
      // This is the only Save in this view. Adds, edits and deletes stay in memory until the view
      // is deactivated.
      m_aPayees.Save();
    }


    protected override void OnSelectedIndexChanged(EventArgs aEventArgs)
    {
      int   nPos = base.SelectedIndex;

      if (nPos >= 0)
      {
        // The row index is used directly as a Payees index. This holds only if PayeesList
        // enumerates in indexer order.
        m_aSelectedPayee = m_aPayees[nPos];
      }
      else
      {
        m_aSelectedPayee = null;
      }
    }


    protected override void OnNew()
    {
      _NewPayee();
    }


    protected override void OnItemActivate(EventArgs aEventArgs)
    {
      if (m_aSelectedPayee != null)
      {
        _ShowPayee(m_aSelectedPayee, BaseForm.FormMode.ShowMayEdit);
      }
    }


    protected override void OnContextMenuPopup(EventArgs aEventArgs)
    {
      // Edit and Delete need a selected payee; Delete All needs at least one payee.
      bool   bSelected = m_aSelectedPayee != null;

      m_aEditMenuItem.Enabled = bSelected;
      m_aDeleteMenuItem.Enabled = bSelected;
      m_aDeleteAllMenuItem.Enabled = m_aPayees.Count > 0;
    }


    private void EditMenuItem_Click(object sender, EventArgs e)
    {
      if (m_aSelectedPayee != null)
      {
        _ShowPayee(m_aSelectedPayee, BaseForm.FormMode.Edit);
      }
    }


    private void DeleteMenuItem_Click(object sender, EventArgs e)
    {
      // A single delete runs without a confirmation message, unlike Delete All.
      if (m_aSelectedPayee != null)
      {
        _DeletePayee(m_aSelectedPayee);
      }
    }


    private void DeleteAllMenuItem_Click(object sender, EventArgs e)
    {
      DialogResult  nResult;

      nResult = FinApplication.ShowMessage("ViewPayees_ConfirmDeleteAll");

      if (nResult == DialogResult.OK)
      {
        m_aPayees.DeleteAll();
        RefreshView();
      }
    }


    private void _NewPayee()
    {
      PayeeForm   aPayeeForm;
      Payee       aPayee;
      int         nPos;

      aPayeeForm = new PayeeForm();

      // A null result means no payee was created, and nothing is added.
      aPayee = aPayeeForm.NewPayee();

      aPayeeForm.Dispose();
      aPayeeForm = null;

      if (aPayee != null)
      {
        // AddPayee returns the new payee's position, which is selected after the refresh so the
        // new row is highlighted.
        nPos = m_aPayees.AddPayee(aPayee);

        RefreshView();

        base.SelectedIndex = nPos;
      }
    }


    private void _ShowPayee(Payee aPayee, BaseForm.FormMode  nFormMode)
    {
      PayeeForm   aPayeeForm;
      DialogResult nResult;
      int          nPos;

      aPayeeForm = new PayeeForm();

      nResult = aPayeeForm.ShowPayee(aPayee, nFormMode);

      aPayeeForm.Dispose();
      aPayeeForm = null;

      if (nResult == DialogResult.OK)
      {
        // Only an OK result updates the model. UpdatePayee returns the payee's position, which can
        // differ from before, and that row is selected after the refresh.
        nPos = m_aPayees.UpdatePayee(aPayee);

        RefreshView();

        base.SelectedIndex = nPos;
      }
    }


    private void _DeletePayee(Payee aPayee)
    {
      m_aPayees.DeletePayee(aPayee);
      RefreshView();
    }
  }
}
