/*
 * Shows the current account's statement in a list view where each day appears either as one
 * summary row or as one row per entry. Each row's Tag holds the AcctStmtDay or AcctStmtEntry it
 * shows. OnRefreshView rebuilds all rows from the statement through _FillItems, while _ExpandItem
 * and _CollapseItem swap rows in place so one day can change shape without a full refill.
 * OnSelectedIndexChanged caches the selected row and its tag in fields that the menu handlers, the
 * status bar and the entry form navigation all read. The entry form is created on first use, steps
 * through rows through its previous and next events, and is disposed when the view is deactivated,
 * which also saves the account.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

using Galvira.Swift;
using Galvira.FinModel;
using Galvira.Gosub;

namespace Galvira.LanteNo
{
///////////////////////////////////////////////////////////////////////////////
// ViewAcct

internal class ViewAcct : ViewBase
{
    // Model for this view

    private AcctStmt            m_aStmt;

    // Currently selected Item

    private GosubListViewItem   m_aSelectedItem;
    /// <summary>
    /// Filled from the selected row's Tag by OnSelectedIndexChanged: at most one of these is set
    /// for a selected row, and both are null when nothing is selected.
    /// </summary>
    private AcctStmtEntry       m_aSelectedStmtEntry;
    private AcctStmtDay         m_aSelectedStmtDay;

    // Sub Form

    private StmtEntryForm       m_aStmtEntryForm;

    // Context Menu

    private ContextMenu         m_aContextMenu;
    private MenuItem            m_aDeleteMenuItem;
    private MenuItem            m_aDeleteAllUnreadMenuItem;
    private MenuItem            m_aBar1MenuItem;
    private MenuItem            m_aOpeningBalanceMenuItem;
    private MenuItem            m_aClosingBalanceMenuItem;
    private MenuItem            m_aBar2MenuItem;
    private MenuItem            m_aMarkAllAsReadMenuItem;
    private MenuItem            m_aMarkAsReadMenuItem;
    private MenuItem            m_aMarkAsUnreadMenuItem;
    private MenuItem            m_aBar3MenuItem;
    private MenuItem            m_aExpandAllMenuItem;
    private MenuItem            m_aCollapseAllMenuItem;

    // Layout

    private GosubListViewCell   m_aEntryDateCell;
    private GosubListViewCell   m_aEntryTextCell;
    private GosubListViewCell   m_aAmountCell;
    private GosubListViewCell   m_aIconCell;
    private GosubListViewCell   m_aMemoCell;

    /// <summary>
    /// Icons for the arrows drawn on summary rows and on the last row of an expanded day; their
    /// IconIndex values come from the order they are added.
    /// </summary>
    private Icon                m_aDownArrowsIcon;
    private Icon                m_aUpArrowsIcon;

    // Color

    private Color               m_tDarkDividerColor;
    private Color               m_tLightDividerColor;
    private Color               m_tListGrayForeColor;
    private Color               m_tListRedForeColor;
    private Color               m_tListForeColor;

    /// <summary>
    /// Format strings read once in the constructor: the entry count and the day balance for summary
    /// rows, and the day and month shown in the date column.
    /// </summary>
    private string              m_sTextNumEntries;
    private string              m_sTextDayBalance;
    private string              m_sTextFormatEntryDate;

///////////////////////////////////////////////////////////////////////////////

internal ViewAcct()
    : base(ViewID.Acct,
           FinApplication.OEM.AcctIcon,
           Txt.Get("AcctName"), 
           "ViewAcct",
           true,
           false)
    {
    // The base call passes true for the account menu flag and false for the new menu flag; these
    // texts are cached for the row update methods.
    m_sTextNumEntries      = Txt.Get("ViewAcct_NumEntries");
    m_sTextDayBalance      = Txt.Get("ViewAcct_DayBalance");
    m_sTextFormatEntryDate = Txt.Get("ViewAcct_FormatEntryDate");
    }

///////////////////////////////////////////////////////////////////////////////

protected override void OnInitComponents()
    {
    // Context Menu

    m_aContextMenu              = new ContextMenu();
    m_aDeleteMenuItem           = new MenuItem();
    m_aDeleteAllUnreadMenuItem  = new MenuItem();
    m_aBar1MenuItem             = new MenuItem();
    m_aOpeningBalanceMenuItem   = new MenuItem();
    m_aClosingBalanceMenuItem   = new MenuItem();
    m_aBar2MenuItem             = new MenuItem();
    m_aMarkAllAsReadMenuItem    = new MenuItem();
    m_aMarkAsReadMenuItem       = new MenuItem();
    m_aMarkAsUnreadMenuItem     = new MenuItem();
    m_aBar3MenuItem             = new MenuItem();
    m_aExpandAllMenuItem        = new MenuItem();
    m_aCollapseAllMenuItem      = new MenuItem();

    m_aDeleteMenuItem.Text          = Txt.Get("Delete");
    m_aDeleteAllUnreadMenuItem.Text = Txt.Get("ViewAcct_DeleteAllUnread");
    // A menu item whose text is "-" is drawn by WinForms as a separator line.
    m_aBar1MenuItem.Text            = "-";
    m_aOpeningBalanceMenuItem.Text  = Txt.Get("ViewAcct_OpeningBalance");
    m_aClosingBalanceMenuItem.Text  = Txt.Get("ViewAcct_ClosingBalance");
    m_aBar2MenuItem.Text            = "-";
    m_aMarkAllAsReadMenuItem.Text   = Txt.Get("ViewAcct_MarkAllAsRead");
    m_aMarkAsReadMenuItem.Text      = Txt.Get("ViewAcct_MarkAsRead");
    m_aMarkAsUnreadMenuItem.Text    = Txt.Get("ViewAcct_MarkAsUnread");
    m_aBar3MenuItem.Text            = "-";
    m_aExpandAllMenuItem.Text       = Txt.Get("ViewAcct_ExpandAll");
    m_aCollapseAllMenuItem.Text     = Txt.Get("ViewAcct_CollapseAll");
    
    // Items appear in the context menu in the order they are added here.
    m_aContextMenu.MenuItems.Add(m_aDeleteMenuItem);
    m_aContextMenu.MenuItems.Add(m_aDeleteAllUnreadMenuItem);
    m_aContextMenu.MenuItems.Add(m_aBar1MenuItem);
    m_aContextMenu.MenuItems.Add(m_aOpeningBalanceMenuItem);
    m_aContextMenu.MenuItems.Add(m_aClosingBalanceMenuItem);
    m_aContextMenu.MenuItems.Add(m_aBar2MenuItem);
    m_aContextMenu.MenuItems.Add(m_aMarkAllAsReadMenuItem);
    m_aContextMenu.MenuItems.Add(m_aMarkAsReadMenuItem);
    m_aContextMenu.MenuItems.Add(m_aMarkAsUnreadMenuItem);
    m_aContextMenu.MenuItems.Add(m_aBar3MenuItem);
    m_aContextMenu.MenuItems.Add(m_aExpandAllMenuItem);
    m_aContextMenu.MenuItems.Add(m_aCollapseAllMenuItem);

    ContextMenu = m_aContextMenu;

    // List View Columns

    m_aEntryDateCell = new GosubListViewCell();
    m_aEntryTextCell = new GosubListViewCell();
    m_aAmountCell    = new GosubListViewCell();
    m_aIconCell      = new GosubListViewCell();
    m_aMemoCell      = new GosubListViewCell();

    m_aEntryDateCell.PreferredWidth = 34;
    m_aEntryDateCell.Indent         = 1;

    m_aEntryTextCell.PreferredWidth = 88;
    m_aEntryTextCell.Flags          = GosubListViewCellFlags.ElideText;

    m_aAmountCell.PreferredWidth    = 72;
    m_aAmountCell.Alignment         = ContentAlignment.MiddleRight;
    m_aAmountCell.Flags             = GosubListViewCellFlags.NoWordWrap;

    m_aIconCell.PreferredWidth      = 34;
    m_aIconCell.Indent              = 1;
    m_aIconCell.Flags               = GosubListViewCellFlags.ImageFixed;

    m_aMemoCell.PreferredWidth      = 88;
    m_aMemoCell.Flags               = GosubListViewCellFlags.ElideText | GosubListViewCellFlags.NoWordWrap;

    // The order of AddCell fixes the cell indexes used by aItem[n] and OnCellClick: 0 date, 1
    // text, 2 amount, 3 icon, 4 memo.
    AddCell(m_aEntryDateCell);
    AddCell(m_aEntryTextCell);
    AddCell(m_aAmountCell);
    AddCell(m_aIconCell);
    AddCell(m_aMemoCell);
    
    // Icons

    m_aDownArrowsIcon = new Icon(FinApplication.GetResourceStream("Images.DownArrows.ico"));
    m_aUpArrowsIcon  = new Icon(FinApplication.GetResourceStream("Images.UpArrows.ico"));

    // AddIcon order gives IconIndex 0 to the down arrows on collapsed day rows and IconIndex 1 to
    // the up arrows on the last entry of an expanded day.
    AddIcon(m_aDownArrowsIcon);
    AddIcon(m_aUpArrowsIcon);

    // Color

    m_tDarkDividerColor  = FinApplication.OEM.ListDarkDividerColor;
    m_tLightDividerColor = FinApplication.OEM.ListLightDividerColor;
    m_tListGrayForeColor = FinApplication.OEM.ListGrayForeColor;
    m_tListRedForeColor  = FinApplication.OEM.ListRedForeColor;
    m_tListForeColor     = FinApplication.OEM.ListForeColor;

    // Add event handlers

    m_aDeleteMenuItem.Click          += new EventHandler(DeleteMenuItem_Click);
    m_aDeleteAllUnreadMenuItem.Click += new EventHandler(DeleteAllUnreadMenuItem_Click);
    m_aOpeningBalanceMenuItem.Click  += new EventHandler(OpeningBalanceMenuItem_Click);
    m_aClosingBalanceMenuItem.Click  += new EventHandler(ClosingBalanceMenuItem_Click);
    m_aMarkAllAsReadMenuItem.Click   += new EventHandler(MarkAllAsReadMenuItem_Click);
    m_aMarkAsReadMenuItem.Click      += new EventHandler(MarkAsReadMenuItem_Click);
    m_aMarkAsUnreadMenuItem.Click    += new EventHandler(MarkAsUnreadMenuItem_Click);
    m_aExpandAllMenuItem.Click       += new EventHandler(ExpandAllMenuItem_Click);
    m_aCollapseAllMenuItem.Click     += new EventHandler(CollapseAllMenuItem_Click);
    }

protected override void OnDeactivateView()
    {
    // Persists the current account before the view is left.
    _SaveAcct();

    // The entry form is disposed so that the next _ShowEntry creates and wires a new one.
    if (m_aStmtEntryForm != null)
        {
        m_aStmtEntryForm.Dispose();
        m_aStmtEntryForm = null;
        }
    }

protected override void OnRefreshView()
    {
    Acct aAcct = Controller.CurrentAcct;

    // With no current account m_aStmt becomes null and no rows are added; RefreshView has already
    // cleared the list.
    m_aStmt = aAcct == null ? null : aAcct.Stmt;

    if (m_aStmt != null)
        {
        // Fill the list

        IList aList = BeginUpdate();
        _FillItems(aList, m_aStmt);
        EndUpdate();
        }

    // Scrolls only when nothing is selected: to row 0 when ReverseOrder puts the newest day first,
    // otherwise to the last row.
    if (ItemCount > 0 && SelectedIndex == -1)
        {
        // Ensure the latest entry is visible

        EnsureVisible(FinApplication.Model.Options.ReverseOrder ? 0 : ItemCount - 1);
        }

    _UpdateStatusBar();
    }

protected override void OnSelectAcct()
    {
    // Clearing the selection first makes OnRefreshView scroll to the newest entry of the newly
    // selected account.
    SelectedIndex = -1;

    RefreshView();
    }

protected override void OnDeselectAcct()
    {
    // Saves the account that is being left.
    _SaveAcct();
    }

protected override bool OnSendReceiveEnabled()
    {
    Acct aAcct = Controller.CurrentAcct;

    // Send/receive needs a current account that has a contact name.
    return aAcct != null && aAcct.ContactName != null;
    }

protected override void OnSendReceive()
    {
    // aAcct is used directly, so this depends on a current account existing, which
    // OnSendReceiveEnabled requires.
    Acct aAcct = Controller.CurrentAcct;
    string sStatus = Txt.Format("ViewAcct_SendReceive", aAcct.AcctName);
    OnlineSendReceiveFlags nFlags = OnlineSendReceiveFlags.Statements;

    Controller.SendReceive(aAcct, nFlags, sStatus);

    // Refreshing afterwards rebuilds the rows from the statement, including any statements
    // SendReceive fetched.
    RefreshView();
    }

protected override void OnItemActivate(EventArgs aEventArgs)
    {
    // Activating a collapsed day row expands it instead of opening the entry form.
    if (m_aSelectedStmtDay != null)
        {
        _ExpandItem(SelectedIndex);
        return;
        }

    _ShowEntry(BaseForm.FormMode.Show);
    }

protected override void OnCellClick(CellClickEventArgs aCellClickEventArgs)
    {
    // The selected row's icon index decides the action: 0 marks a collapsed day row, which expands
    // from a click on any cell. 1 marks the last entry of an expanded day, which collapses only
    // when the icon cell (index 3) is clicked. Any other click opens the entry form.
    int nNumber = m_aSelectedItem.IconIndex;

    if (nNumber == 0)
        {
        _ExpandItem(aCellClickEventArgs.ItemIndex);
        }
    else if (nNumber == 1 && aCellClickEventArgs.CellIndex == 3)
        {
        _CollapseItem(aCellClickEventArgs.ItemIndex);
        }
    else
        {
        _ShowEntry(BaseForm.FormMode.Show);
        }

    aCellClickEventArgs.Handled = true;
    }

protected override void OnContextMenuPopup(EventArgs aEventArgs)
    {
    // Statement-wide commands need at least one day; each mark command needs a selected entry
    // whose unread flag it would actually change.
    bool fHasStmt = m_aStmt != null && m_aStmt.DayCount > 0;

    // Delete applies to either a selected entry row or a selected summary row.
    m_aDeleteMenuItem.Enabled          = m_aSelectedStmtEntry != null || m_aSelectedStmtDay != null;
    m_aOpeningBalanceMenuItem.Enabled  = fHasStmt;
    m_aClosingBalanceMenuItem.Enabled  = fHasStmt;
    m_aMarkAllAsReadMenuItem.Enabled   = fHasStmt;
    m_aMarkAsReadMenuItem.Enabled      = m_aSelectedStmtEntry != null && m_aSelectedStmtEntry.Unread;
    m_aMarkAsUnreadMenuItem.Enabled    = m_aSelectedStmtEntry != null && !m_aSelectedStmtEntry.Unread;
    m_aExpandAllMenuItem.Enabled       = fHasStmt;
    m_aCollapseAllMenuItem.Enabled     = fHasStmt;
    }

protected override void OnSelectedIndexChanged(EventArgs aEventArgs)
    {
    // Every row gets either an entry or a day as its Tag, so the two "as" casts leave one field
    // set and the other null.
    int nItemIndex = SelectedIndex;

    if (nItemIndex >= 0)
        {
        m_aSelectedItem      = GetItem(nItemIndex);
        m_aSelectedStmtEntry = m_aSelectedItem.Tag as AcctStmtEntry;
        m_aSelectedStmtDay   = m_aSelectedItem.Tag as AcctStmtDay;
        }
    else
        {
        m_aSelectedItem      = null;
        m_aSelectedStmtEntry = null;
        m_aSelectedStmtDay   = null;
        }

    // The status bar follows the day of the new selection.
    _UpdateStatusBar();

    base.OnSelectedIndexChanged(aEventArgs);
    }

///////////////////////////////////////////////////////////////////////////////

private void StmtEntryForm_PrevStmtEntry(object sender, EventArgs e)
    {
    // The entry being left is marked read first; this expects a selected entry, since
    // _MarkSelectedAsRead reads it directly.
    _MarkSelectedAsRead();

    SelectPrevious();

    // Stepping back onto a collapsed day row: the entry wanted is the day's last. So the day is
    // expanded and its final row is selected. For example, a day row at index 4 with 3 entries
    // expands to rows 4 to 6, and index 4 + 3 - 1 = 6 is selected.
    if (m_aSelectedStmtEntry == null)
        {
        int nItemIndex = SelectedIndex;
        int nNumber = _ExpandItem(nItemIndex);

        SelectedIndex = nItemIndex + nNumber - 1;
        }

    _EnableDisablePrevNextButtons();

    // The form then shows whatever entry the selection now holds.
    m_aStmtEntryForm.StmtEntry = m_aSelectedStmtEntry;
    }

private void StmtEntryForm_NextStmtEntry(object sender, EventArgs e)
    {
    _MarkSelectedAsRead();

    SelectNext();

    // Stepping forward onto a collapsed day row: expanding it puts the day's first entry at the
    // selected index, which is the entry wanted.
    if (m_aSelectedStmtEntry == null)
        {
        _ExpandItem(SelectedIndex);
        }

    // Buttons are re-evaluated because expanding changes the row count.
    _EnableDisablePrevNextButtons();

    m_aStmtEntryForm.StmtEntry = m_aSelectedStmtEntry;
    }

private void DeleteMenuItem_Click(object sender, EventArgs e)
    {
    DialogResult nDialogResult;

    // Deletes either the selected entry or, for a summary row, the whole day. Each deletion
    // happens only after the user answers OK, and the list is then rebuilt from the statement.
    if (m_aSelectedStmtEntry != null)
        {
        // Confirm deletion of entry

        nDialogResult = FinApplication.ShowMessage("ViewAcct_DeleteEntry");

        if (nDialogResult == DialogResult.OK)
            {
            m_aStmt.DeleteStmtEntry(m_aSelectedStmtEntry);
            RefreshView();
            }
        }
    else if (m_aSelectedStmtDay != null)
        {
        // Confirm deletion of day

        nDialogResult = FinApplication.ShowMessage("ViewAcct_DeleteDay");

        if (nDialogResult == DialogResult.OK)
            {
            m_aStmt.DeleteStmtDay(m_aSelectedStmtDay);
            RefreshView();
            }
        }
    }

private void DeleteAllUnreadMenuItem_Click(object sender, EventArgs e)
    {
    if (m_aStmt != null && m_aStmt.DayCount > 0)
        {
        // Unread entries are gathered first and deleted afterwards, so no deletion happens while
        // Days and Entries are being enumerated.
        ArrayList aList = new ArrayList();

        foreach (AcctStmtDay aStmtDay in m_aStmt.Days)
            {
            foreach (AcctStmtEntry aStmtEntry in aStmtDay.Entries)
                {
                if (aStmtEntry.Unread)
                    {
                    aList.Add(aStmtEntry);
                    }
                }
            }

        // With nothing unread the user only hears a beep and sees no dialog.
        if (aList.Count == 0)
            {
            GosubSound.DefaultBeep();
            return;
            }

        // Confirm deletion of unread entries

        string sMessage = Txt.Format("ViewAcct_DeleteUnread", aList.Count);
        // The confirmation message includes the number of entries to be deleted.
        DialogResult nDialogResult = FinApplication.ShowMessageBox(sMessage);

        if (nDialogResult == DialogResult.OK)
            {
            foreach (AcctStmtEntry aStmtEntry in aList)
                {
                m_aStmt.DeleteStmtEntry(aStmtEntry);
                }

            RefreshView();
            }
        }
    }

private void OpeningBalanceMenuItem_Click(object sender, EventArgs e)
    {
    if (m_aStmt != null && m_aStmt.DayCount > 0)
        {
        // true edits the opening balance and false the closing balance; both need at least one
        // day.
        _EditBalance(m_aStmt, true);
        }
    }

private void ClosingBalanceMenuItem_Click(object sender, EventArgs e)
    {
    if (m_aStmt != null && m_aStmt.DayCount > 0)
        {
        _EditBalance(m_aStmt, false);
        }
    }

private void MarkAllAsReadMenuItem_Click(object sender, EventArgs e)
    {
    if (m_aStmt != null && m_aStmt.DayCount > 0)
        {
        foreach (AcctStmtDay aStmtDay in m_aStmt.Days)
            {
            foreach (AcctStmtEntry aStmtEntry in aStmtDay.Entries)
                {
                // Clears the unread flag on every entry of every day; the refresh then redraws
                // bold labels as regular.
                aStmtEntry.Unread = false;
                }
            }

        RefreshView();
        }
    }

private void MarkAsReadMenuItem_Click(object sender, EventArgs e)
    {
    if (m_aSelectedStmtEntry != null)
        {
        _MarkSelectedAsRead();
        }
    }

private void MarkAsUnreadMenuItem_Click(object sender, EventArgs e)
    {
    if (m_aSelectedStmtEntry != null)
        {
        _MarkSelectedAsUnread();
        }
    }

private void ExpandAllMenuItem_Click(object sender, EventArgs e)
    {
    if (m_aStmt != null && m_aStmt.DayCount > 0)
        {
        foreach (AcctStmtDay aStmtDay in m_aStmt.Days)
            {
            // Expanded state is kept on the day objects, so RefreshView rebuilds the rows from
            // these flags.
            aStmtDay.Collapsed = false;
            }

        RefreshView();
        }
    }

private void CollapseAllMenuItem_Click(object sender, EventArgs e)
    {
    if (m_aStmt != null && m_aStmt.DayCount > 0)
        {
        foreach (AcctStmtDay aStmtDay in m_aStmt.Days)
            {
            // Only days with more than one entry are collapsed; a one-entry day keeps showing its
            // entry row.
            if (aStmtDay.EntryCount > 1)
                {
                aStmtDay.Collapsed = true;
                }
            }

        RefreshView();
        }
    }

///////////////////////////////////////////////////////////////////////////////

private void _FillItems(IList aList, AcctStmt aStmt)
    {
    int     nDayCount, nDayLimit, nDayStep;
    int     nDayIndex;

    // Days run from last to first when ReverseOrder is set, otherwise first to last. For example,
    // 3 days give indexes 2, 1, 0 stopping at -1, or 0, 1, 2 stopping at 3. Entries inside a day
    // always keep their stored order, which _CollapseItem and _ExpandItem rely on.
    nDayCount = m_aStmt.DayCount;

    if (FinApplication.Model.Options.ReverseOrder)
        {
        nDayIndex = nDayCount - 1;
        nDayLimit = -1;
        nDayStep  = -1;
        }
    else
        {
        nDayIndex = 0;
        nDayLimit = nDayCount;
        nDayStep  = 1;
        }

    while (nDayIndex != nDayLimit)
        {
        AcctStmtDay aStmtDay = aStmt.GetDay(nDayIndex);
        GosubListViewItem aItem;

        // A collapsed day adds one summary row; an expanded day adds one row per entry.
        if (aStmtDay.Collapsed)
            {
            aItem = CreateItem();
            _UpdateStmtDayItem(aItem, aStmtDay);
            aList.Add(aItem);
            }
        else
            {
            for (int nEntryIndex = 0; nEntryIndex < aStmtDay.EntryCount; nEntryIndex++)
                {
                AcctStmtEntry aStmtEntry = aStmtDay.GetEntry(nEntryIndex);

                aItem = CreateItem();
                _UpdateStmtEntryItem(aItem, aStmtEntry);
                aList.Add(aItem);
                }
            }

        nDayIndex += nDayStep;
        }
    }

private void _CollapseItem(int nItemIndex)
    {
    // Expects a row holding an AcctStmtEntry; the cast throws InvalidCastException for a summary
    // row.
    GosubListViewItem aItem = GetItem(nItemIndex);

    AcctStmtEntry aStmtEntry = (AcctStmtEntry)aItem.Tag;
    AcctStmtDay aStmtDay = aStmtEntry.ParentStmtDay;

    // Walks back from the clicked row to the row of the day's first entry. This relies on the
    // day's entries sitting in consecutive rows in stored order.
    aStmtDay.Collapsed = true;

    // Find first entry of the day

    while (nItemIndex > 0)
        {
        if (aStmtEntry == aStmtDay.FirstEntry)
            {
            break;
            }

        nItemIndex--;
        aItem = GetItem(nItemIndex);
        aStmtEntry = (AcctStmtEntry)aItem.Tag;
        }

    // Collapse entries

    IList aList = BeginUpdate();

    // The first entry row becomes the summary row, and the EntryCount - 1 rows after it are
    // removed at the same index. For example, a 3-entry day on rows 4 to 6, collapsed from row 6,
    // walks back to row 4, replaces it, and calls RemoveAt(5) twice.
    aItem = CreateItem();
    _UpdateStmtDayItem(aItem, aStmtDay);
    aList[nItemIndex] = aItem;

    int nEntryCount = aStmtDay.EntryCount;

    for (int nIndex = 1; nIndex < nEntryCount; nIndex++)
        {
        aList.RemoveAt(nItemIndex + 1);
        }

    EndUpdate();

    // Selection moves to the new summary row.
    SelectedIndex = nItemIndex;
    }

private int _ExpandItem(int nItemIndex)
    {
    // Expects a row holding an AcctStmtDay; the cast throws for an entry row.
    GosubListViewItem aItem = GetItem(nItemIndex);

    AcctStmtDay aStmtDay = (AcctStmtDay)aItem.Tag;
    aStmtDay.Collapsed = false;

    int nEntryCount = aStmtDay.EntryCount;

    // Fill entries

    IList aList = BeginUpdate();

    // The summary row is replaced by the first entry and the rest are inserted right after it, so
    // a 3-entry day at row 4 ends up on rows 4, 5 and 6.
    aItem = CreateItem();
    _UpdateStmtEntryItem(aItem, aStmtDay.FirstEntry);
    aList[nItemIndex] = aItem;

    for (int nEntryIndex = 1; nEntryIndex < nEntryCount; nEntryIndex++)
        {
        aItem = CreateItem();
        _UpdateStmtEntryItem(aItem, aStmtDay.GetEntry(nEntryIndex));
        aList.Insert(nItemIndex + nEntryIndex, aItem);
        }

    EndUpdate();

    // The entry count lets callers find the day's last row, as StmtEntryForm_PrevStmtEntry does.
    return nEntryCount;
    }

private void _MarkSelectedAsRead()
    {
    // Redraws the row only when the flag actually changes; needs both a selected entry and its row
    // in m_aSelectedItem.
    if (m_aSelectedStmtEntry.Unread)
        {
        m_aSelectedStmtEntry.Unread = false;
        _UpdateStmtEntryItem(m_aSelectedItem, m_aSelectedStmtEntry);
        }
    }

private void _MarkSelectedAsUnread()
    {
    if (!m_aSelectedStmtEntry.Unread)
        {
        m_aSelectedStmtEntry.Unread = true;
        _UpdateStmtEntryItem(m_aSelectedItem, m_aSelectedStmtEntry);
        }
    }

private void _ShowEntry(BaseForm.FormMode nFormMode)
    {
    // Created once and reused, and the event handlers are attached only here, so each form
    // instance gets them a single time.
    if (m_aStmtEntryForm == null)
        {
        m_aStmtEntryForm = new StmtEntryForm(true);

        m_aStmtEntryForm.NextStmtEntry += new EventHandler(StmtEntryForm_NextStmtEntry);
        m_aStmtEntryForm.PrevStmtEntry += new EventHandler(StmtEntryForm_PrevStmtEntry);
        }

    _EnableDisablePrevNextButtons();

    // Show entry in modal dialog

    DialogResult nDialogResult =
        m_aStmtEntryForm.ShowStmtEntry(m_aSelectedStmtEntry, nFormMode);

    if (nDialogResult == DialogResult.OK)
        {
        // OK means the entry may have been edited, so its row is redrawn.
        _UpdateStmtEntryItem(m_aSelectedItem, m_aSelectedStmtEntry);
        }

    // Marked read whether or not the dialog returned OK.
    _MarkSelectedAsRead();
    }

private void _EnableDisablePrevNextButtons()
    {
    // Buttons follow list rows, not entries, so a collapsed day row counts as one step and is
    // expanded when reached.
    m_aStmtEntryForm.PrevButtonEnabled = SelectedIndex > 0;
    m_aStmtEntryForm.NextButtonEnabled = SelectedIndex < ItemCount - 1;
    }

private void _EditBalance(AcctStmt aStmt, bool fOpening)
    {
    // The balance form is used once and disposed before its result is acted on.
    BalanceForm aBalanceForm = new BalanceForm();

    DialogResult nDialogResult =
        aBalanceForm.ShowBalance(aStmt, fOpening, BaseForm.FormMode.Edit);

    aBalanceForm.Dispose();

    // Only an OK result triggers a rebuild of the rows.
    if (nDialogResult == DialogResult.OK)
        {
        // Refresh

        RefreshView();
        }
    }

private void _UpdateStatusBar()
    {
    string sStatusText;

    // The day shown is the selected summary day, else the selected entry's day, else the
    // statement's last day. The text shows that day's date, its closing amount with two decimals
    // and group separators ("N2"), and the account's currency symbol.
    if (m_aStmt != null)
        {
        if (m_aStmt.DayCount == 0)
            {
            sStatusText = Txt.Get("ViewAcct_NoEntries");
            }
        else
            {
            AcctStmtDay aStmtDay;

            if (m_aSelectedStmtDay != null)
                {
                aStmtDay = m_aSelectedStmtDay;
                }
            else if (m_aSelectedStmtEntry != null)
                {
                aStmtDay = m_aSelectedStmtEntry.ParentStmtDay;
                }
            else
                {
                aStmtDay = m_aStmt.LastDay;
                }

            sStatusText = string.Format(
                Txt.Get("ViewAcct_Status"),
                aStmtDay.EntryDate.ToDateTime().ToShortDateString(),
                aStmtDay.ClosingAmount.ToString("N2"),
                AcctRegionInfo.ToCurrencySymbol(Controller.CurrentAcct.Currency));
            }
        }
    else
        {
        // Shown when no account is current.
        sStatusText = Txt.Get("ViewAcct_NoAcct");
        }

    Controller.SetStatusText(sStatusText);
    }

private void _SaveAcct()
    {
    // The cursor is reset in finally, so the default cursor comes back even if SaveAll throws.
    try
        {
        Cursor.Current = Cursors.WaitCursor;

        if (Controller.CurrentAcct != null)
            {
            Controller.CurrentAcct.SaveAll();
            }
        }
    finally
        {
        Cursor.Current = Cursors.Default;
        }
    }

///////////////////////////////////////////////////////////////////////////////

private void _UpdateStmtEntryItem(GosubListViewItem aItem, AcctStmtEntry aStmtEntry)
    {
    // Row layout for one entry: the date shows only on a day's first entry, and the label is bold
    // while unread. The amount is red for expenses. A dark divider closes the day's last entry and
    // light dividers separate the others.
    bool fIsFirstEntry = aStmtEntry.ParentStmtDay.FirstEntry == aStmtEntry;
    bool fIsLastEntry = aStmtEntry.ParentStmtDay.LastEntry == aStmtEntry;

    string sLabel, sMemo;
    aStmtEntry.GetStmtText(out sLabel, out sMemo);
    SwiftDate aDate = aStmtEntry.EntryDate;

    aItem.DividerColor = fIsLastEntry ? m_tDarkDividerColor : m_tLightDividerColor;
    // The up arrows mark the last row of a day with two or more entries, which OnCellClick uses to
    // collapse the day. Single-entry days get -1, neither of the two icons, so a click cannot
    // collapse them.
    aItem.IconIndex    = fIsLastEntry && !fIsFirstEntry ? 1 : -1;
    // The Tag links the row back to its entry for selection, navigation and redraws.
    aItem.Tag          = aStmtEntry;

    aItem[0].Set(fIsFirstEntry ? string.Format(m_sTextFormatEntryDate, aDate.Day, aDate.Month) : null,
                 FontStyle.Regular, m_tListForeColor, Color.Empty);
    aItem[1].Set(sLabel, aStmtEntry.Unread ? FontStyle.Bold : FontStyle.Regular,
                 m_tListForeColor, Color.Empty);
    aItem[2].Set(aStmtEntry.DecValue.ToString("N2"), FontStyle.Regular,
                 aStmtEntry.IsExpense ? m_tListRedForeColor : m_tListForeColor, Color.Empty);
    aItem[4].Set(sMemo, FontStyle.Regular, m_tListForeColor, Color.Empty);
    }

private void _UpdateStmtDayItem(GosubListViewItem aItem, AcctStmtDay aStmtDay)
    {
    SwiftDate aDate = aStmtDay.EntryDate;

    // Summary row: date, entry count, and the day's change amount, red below zero and gray
    // otherwise. The memo cell holds the closing balance. IconIndex 0 gives the row the down
    // arrows that expand it.
    aItem.DividerColor = m_tDarkDividerColor;
    aItem.IconIndex    = 0;
    aItem.Tag          = aStmtDay;

    aItem[0].Set(string.Format(m_sTextFormatEntryDate, aDate.Day, aDate.Month),
                 FontStyle.Regular, m_tListForeColor, Color.Empty);
    aItem[1].Set(string.Format(m_sTextNumEntries, aStmtDay.EntryCount), FontStyle.Regular,
                 m_tListForeColor, Color.Empty);
    aItem[2].Set(aStmtDay.ChangeAmount.ToString("N2"),
                 FontStyle.Regular,
                 aStmtDay.ChangeAmount < 0M ? m_tListRedForeColor : m_tListGrayForeColor,
                 Color.Empty);
    aItem[4].Set(string.Format(m_sTextDayBalance, aStmtDay.ClosingAmount.ToString("N2")),
                 FontStyle.Regular, m_tListGrayForeColor, Color.Empty);
    }

///////////////////////////////////////////////////////////////////////////////
} // class

///////////////////////////////////////////////////////////////////////////////
} // namespace
