/*
 * Lists every TAN list held by the application model and lets the user create, edit, activate,
 * deactivate and delete them. OnInitComponents sets up a context menu, three status icons and four
 * cells; OnRefreshView rebuilds one row per TAN list from the model's collection and highlights
 * lists that are running low. The selected row is turned into m_aSelectedTanList by indexing
 * m_aTanLists, so rows must stay in collection order. Each change is saved either on the TAN list
 * itself or through the collection for new and deleted lists, and is followed by RefreshView so
 * the rows show the new state.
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
    /// The ViewTanLists class implements the list of TAN lists tab of the
    /// application. It shows a list of all TAN lists, and
    /// lets the user add, change, or delete them.
    /// <para>For more information see <see cref="ViewBase"/>.</para>
    /// </summary>
    internal class ViewTanLists : ViewBase
    {
        private ContextMenu m_aContextMenu;
        private MenuItem m_aActivateMenuItem;
        private MenuItem m_aDeactivateMenuItem;
        private MenuItem m_aBarMenuItem;
        private MenuItem m_aEditMenuItem;
        private MenuItem m_aDeleteMenuItem;

        private GosubListViewCell m_aIconCell;
        private GosubListViewCell m_aListNumberCell;
        private GosubListViewCell m_aRemainCell;
        private GosubListViewCell m_aContactNameCell;

        /// <summary>
        /// A reference to the TAN lists.
        /// </summary>
        private TanLists m_aTanLists;

        /// <summary>
        /// The currently selected TAN list.
        /// </summary>
        private TanList m_aSelectedTanList;

        internal ViewTanLists() : base(ViewID.TanLists, FinApplication.OEM.TanListsIcon,
                                       Txt.Get("TanListsName"), "ViewTanLists", false, true)
        {
        }

        protected override void OnInitComponents()
        {
            m_aContextMenu = new ContextMenu();
            m_aActivateMenuItem = new MenuItem();
            m_aDeactivateMenuItem = new MenuItem();
            m_aBarMenuItem = new MenuItem();

            m_aEditMenuItem = new MenuItem();
            m_aDeleteMenuItem = new MenuItem();

            m_aActivateMenuItem.Text = Txt.Get("TanLists_Activate");
            m_aDeactivateMenuItem.Text = Txt.Get("TanLists_Deactivate");
            // Windows Forms draws a menu item whose text is "-" as a separator; it gets no click
            // handler.
            m_aBarMenuItem.Text = "-";

            m_aEditMenuItem.Text = Txt.Get("Edit");
            m_aDeleteMenuItem.Text = Txt.Get("Delete");

            m_aContextMenu.MenuItems.Add(m_aActivateMenuItem);
            m_aContextMenu.MenuItems.Add(m_aDeactivateMenuItem);
            m_aContextMenu.MenuItems.Add(m_aBarMenuItem);
            m_aContextMenu.MenuItems.Add(m_aEditMenuItem);
            m_aContextMenu.MenuItems.Add(m_aDeleteMenuItem);

            m_aActivateMenuItem.Click += new EventHandler(ActivateMenuItem_Click);
            m_aDeactivateMenuItem.Click += new EventHandler(DeactivateMenuItem_Click);
            m_aEditMenuItem.Click += new EventHandler(EditMenuItem_Click);
            m_aDeleteMenuItem.Click += new EventHandler(DeleteMenuItem_Click);

            ContextMenu = m_aContextMenu;


            // Icon positions 0, 1 and 2 are the IconIndex values OnRefreshView assigns for an
            // active list with TANs left, an active list with none left, and a list that is not
            // active.
            AddIcon(FinApplication.OEM.TanListSuccessIcon);
            AddIcon(FinApplication.OEM.TanListWarningIcon);
            AddIcon(FinApplication.OEM.TanListFailureIcon);

            m_aIconCell = new GosubListViewCell();
            m_aListNumberCell = new GosubListViewCell();
            m_aRemainCell = new GosubListViewCell();
            m_aContactNameCell = new GosubListViewCell();

            m_aIconCell = new GosubListViewCell(16, ContentAlignment.TopLeft,
                GosubListViewCellFlags.NoHeader);
            m_aIconCell.Indent = 2;

            m_aListNumberCell = new GosubListViewCell(80, ContentAlignment.TopLeft,
                GosubListViewCellFlags.Expandable);
            m_aListNumberCell.Indent = 2;

            m_aRemainCell = new GosubListViewCell(40, ContentAlignment.TopRight,
                GosubListViewCellFlags.Fixed);

            m_aContactNameCell = new GosubListViewCell(80, ContentAlignment.TopLeft,
                GosubListViewCellFlags.Expandable | GosubListViewCellFlags.Fixed);
            m_aContactNameCell.Indent = 20;


            // The order of these calls matches the item indexes 0 to 3 used in OnRefreshView:
            // icon, list number, remaining TANs, contact name.
            AddCell(m_aIconCell);
            AddCell(m_aListNumberCell);
            AddCell(m_aRemainCell);
            AddCell(m_aContactNameCell);
        }

        protected override void OnRefreshView()
        {
            // Re-reads the collection from the model on every refresh, so m_aTanLists matches the
            // rows built here.
            m_aTanLists = FinApplication.Model.TanLists;

            IList aList = BeginUpdate();
            aList.Clear();

            GosubListViewItem aItem;

            string sNumber;
            int iAvail;
            string sAvail;
            string sContactName;

            foreach (TanList aTanList in m_aTanLists.TanListsList)
            {
                aItem = CreateItem();
                sNumber = aTanList.Number;
                iAvail = aTanList.Available;
                // Puts the available count into the localized "TanLists_Avail" format text.
                sAvail = String.Format(Txt.Get("TanLists_Avail"), iAvail);
                sContactName = aTanList.ContactName;

                // An active list shows icon 0 while TANs remain and icon 1 at zero; any other
                // status shows icon 2.
                if (aTanList.Status == TanListStatus.Active)
                {
                    aItem.IconIndex = (iAvail > 0) ? 0 : 1;
                }
                else
                {
                    aItem.IconIndex = 2;
                }

                aItem[1].Text = sNumber;
                aItem[1].FontStyle = FontStyle.Bold;
                aItem[2].Text = sAvail;

                // Counts below 3, such as 2, 1 or 0, are shown bold in the list's red colour
                // regardless of the list's status.
                if (iAvail < 3)
                {
                    aItem[2].FontStyle = FontStyle.Bold;
                    aItem[2].ForeColor = FinApplication.OEM.ListRedForeColor;
                }

                aItem[3].Text = sContactName;

                aList.Add(aItem);
            }

            EndUpdate();
        }

        protected override void OnSelectedIndexChanged(EventArgs aEventArgs)
        {
            int iIndex = SelectedIndex;

            if (iIndex >= 0)
            {
                // Relies on the indexer of m_aTanLists giving the same order as TanListsList, from
                // which the rows were added in OnRefreshView.
                m_aSelectedTanList = m_aTanLists[iIndex];
            }
            else
            {
                m_aSelectedTanList = null;
            }

            // Passes the event on to the base view only after the selection field has been
            // updated.
            base.OnSelectedIndexChanged(aEventArgs);
        }

        protected override void OnItemActivate(EventArgs aEventArgs)
        {
            EditTansForm aForm = new EditTansForm();
            // The TAN list is saved and the view refreshed after the dialog closes, whatever the
            // dialog result.
            aForm.ShowDialog(m_aSelectedTanList);
            aForm.Dispose();
            aForm = null;
            m_aSelectedTanList.Save();

            RefreshView();
        }

        protected override void OnContextMenuPopup(EventArgs aEventArgs)
        {
            // With no selection every item is disabled; otherwise only the one of Activate and
            // Deactivate that would change the status stays enabled, so an active list offers
            // Deactivate and any other status offers Activate.
            bool b = (m_aSelectedTanList != null);

            m_aActivateMenuItem.Enabled = b;
            m_aDeactivateMenuItem.Enabled = b;
            m_aEditMenuItem.Enabled = b;
            m_aDeleteMenuItem.Enabled = b;

            if (b)
            {
                if (m_aSelectedTanList.Status == TanListStatus.Active)
                    m_aActivateMenuItem.Enabled = false;
                else
                    m_aDeactivateMenuItem.Enabled = false;
            }
        }

        protected override void OnNew()
        {
            // New TAN lists are refused with an error while the model has no password set.
            if (!FinApplication.Model.HasPassword)
            {
                // Only when security has been turned on...
                FinApplication.ShowError("TanLists_New");
                return;
            }

            TanListForm aForm = new TanListForm();
            
            // A null result leaves the collection untouched.
            TanList aTanList = aForm.NewTanList();
            aForm.Dispose();
            aForm = null;

            if (aTanList != null)
            {
                // StoreTanList returns the new list's position; the view is refreshed first so
                // that a row exists at that index when it is selected.
                int iIndex = m_aTanLists.StoreTanList(aTanList);

                RefreshView();
                SelectedIndex = iIndex;
            }
        }

        private void ActivateMenuItem_Click(object sender, EventArgs e)
        {
            if (m_aSelectedTanList != null)
            {
                // The status change is saved right away, and the refresh swaps the row's icon.
                m_aSelectedTanList.Status = TanListStatus.Active;
                m_aSelectedTanList.Save();
                RefreshView();
            }
        }

        private void DeactivateMenuItem_Click(object sender, EventArgs e)
        {
            if (m_aSelectedTanList != null)
            {
                m_aSelectedTanList.Status = TanListStatus.Inactive;
                m_aSelectedTanList.Save();
                RefreshView();
            }
        }

        private void EditMenuItem_Click(object sender, EventArgs e)
        {
            if (m_aSelectedTanList != null)
            {
                TanListForm aForm = new TanListForm();
                DialogResult iResult = aForm.ShowTanList(m_aSelectedTanList, BaseForm.FormMode.Edit);
                aForm.Dispose();
                aForm = null;

                // Changes are saved and shown only when the dialog returns OK.
                if (iResult == DialogResult.OK)
                {
                    m_aSelectedTanList.Save();
                    RefreshView();
                }
            }
        }

        private void DeleteMenuItem_Click(object sender, EventArgs e)
        {
            // Deletes by the list view's selected index rather than by the stored TanList, after
            // the user confirms; DeleteTanList takes that same index.
            int iIndex = SelectedIndex;

            if (iIndex >= 0)
            {
                if (FinApplication.ShowMessage("TanListForm_Delete") != DialogResult.OK)
                    return;

                m_aTanLists.DeleteTanList(iIndex);
                RefreshView();
            }
        }
    }
}
