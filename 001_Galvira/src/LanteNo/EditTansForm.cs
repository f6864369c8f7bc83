using System;
using System.Drawing;
using System.Windows.Forms;
using Galvira.Gosub;
using Galvira.FinModel;

namespace Galvira.LanteNo
{
	/// <summary>
	/// Edit TAN list.
	/// </summary>
	internal class EditTansForm : LayoutForm
	{
		// Icons.
		//-------------------------------------------------------------

		private static Icon g_aEnterIcon;
		private static Icon g_aGreenIcon;
		private static Icon g_aRedIcon;

		// GUI elements.
		//-------------------------------------------------------------

		private GosubTextHeader m_aTextHeader;
		private Label m_aSeqNoLabel;
		private GosubTextBox m_aSeqNoTextBox;
		private Label m_aTanLabel;
		private GosubTextBox m_aTanTextBox;
		private GosubIconButton m_aEnterIconButton;
		private ImageList m_aSmallImageList;
		private ListView m_aTanListView;
		private MainMenu m_aMainMenu;
		private MenuItem m_aDoneMenuItem;
		private MenuItem m_aMenuMenuItem;
		private MenuItem m_aDeleteUsedMenuItem;
		private ContextMenu m_aContextMenu;
		private MenuItem m_aReUseMenuItem;
		private MenuItem m_aDeleteMenuItem;

		// Data.
		//-------------------------------------------------------------

		private TanList m_aTanList;
		private int m_nSelectedIndex;
		private bool m_fTanListDirty;

		/// <summary>
		/// Load icons.
		/// </summary>
		static EditTansForm()
		{
			// The icons are loaded once and shared by every instance of the form.
			g_aEnterIcon = FinApplication.GetIcon("Images.Enter.ico", 16, 16);
			g_aGreenIcon = FinApplication.GetIcon("Images.Success.ico", 16, 16);
			g_aRedIcon = FinApplication.GetIcon("Images.Critical.ico", 16, 16);
		}

		// Public interface.
		//-------------------------------------------------------------

		internal EditTansForm()
			: base(true)		// ActivateForControls
		{
			// Initialize GUI elements.
			_InitComponents();
		}

		/// <summary>
		/// Dialog popup.
		/// </summary>
		/// <param name="aTanList">TAN list to edit.</param>
		internal DialogResult ShowDialog(
			TanList aTanList)
		{
			m_aTanList = aTanList;
			// The flag is reset on each call so that changes from an earlier showing are not
			// counted.
			m_fTanListDirty = false;

			// Define text box data lengths.
			//-------------------------------------------------------------

			if (m_aTanList.SeqNoLength > 0)
			{
				// Set the seqno length accepted by the input field.
				m_aSeqNoTextBox.MaxLength = m_aTanList.SeqNoLength;
			}
			else
			{
				// No seqno length specified; allow up to four digits.
				m_aSeqNoTextBox.MaxLength = 4;
			}

			if (m_aTanList.TanLength > 0)
			{
				// Set the TAN length accepted by the input field.
				m_aTanTextBox.MaxLength = m_aTanList.TanLength;
			}
			else
			{
				// No TAN length specified; allow up to 99 digits.
				m_aTanTextBox.MaxLength = 99;
			}

			// Prepare new TAN.
			//-------------------------------------------------------------

			_PrepareNewTan();

			//-------------------------------------------------------------

			_UpdateListView(/*nSelectedIndex*/ -2);

			//-------------------------------------------------------------

			return ShowDialog();
		}

		//=============================================================
		// Handlers
		//=============================================================

		private void SeqNoTextBox_KeyPress(object sender, KeyPressEventArgs e)
		{
			if (e.KeyChar == '\r')
			{
				// Jump to TAN
				m_aTanTextBox.SelectAll();
				m_aTanTextBox.Focus();
				// Marking the key as handled keeps the text box from processing Enter itself.
				e.Handled = true;
			}
		}


		private void TanTextBox_KeyPress(object sender, KeyPressEventArgs e)
		{
			if (e.KeyChar == '\r')
			{
				_EnterTan();
				e.Handled = true;
			}
		}


		private void EnterIconButton_Click(object sender, EventArgs e)
		{
			_EnterTan();
		}


		private void TanListView_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			// Remember index of selected item.
			if (m_aTanListView.SelectedIndices.Count > 0)
			{
				// This index is used on both the list view and m_aTanList. That only works because
				// _UpdateListView adds the rows in the same order as TanInfoList.
				m_nSelectedIndex = m_aTanListView.SelectedIndices[0];

				TanInfo aTanInfo = m_aTanList[m_nSelectedIndex];
				// Copying the row into the boxes lets the user edit its TAN and press Enter;
				// _EnterTan then finds it by sequence number and replaces it in place.
				m_aSeqNoTextBox.Text = aTanInfo.SeqNo.ToString();
				m_aTanTextBox.Text = aTanInfo.Tan;
			}
			else
			{
				m_nSelectedIndex = -1;
			}
		}


		private void ContextMenu_Popup(object sender, System.EventArgs e)
		{
			if (m_nSelectedIndex >= 0)
			{
				TanInfo aTanInfo = m_aTanList[m_nSelectedIndex];
				m_aReUseMenuItem.Text = (aTanInfo.Status == TanStatus.Available) ? Txt.Get("EditTans_Use") : Txt.Get("EditTans_Reuse");
				m_aReUseMenuItem.Enabled = true;
				m_aDeleteMenuItem.Enabled = true;
			}
			else
			{
				m_aReUseMenuItem.Enabled = false;
				m_aDeleteMenuItem.Enabled = false;
			}
		}


		private void ReUseMenuItem_Click(object sender, EventArgs e)
		{
			// Re-use selected TAN.
			if (m_nSelectedIndex >= 0)
			{
				// Only this row is redrawn, so the current selection and scroll position stay as
				// they are.
				ListViewItem lvi = m_aTanListView.Items[m_nSelectedIndex];
				TanInfo aTanInfo = m_aTanList[m_nSelectedIndex];

				// Toggle use flag of selected TAN.
				if (aTanInfo.Status == TanStatus.Available)
				{
					aTanInfo.Use();
				}
				else
				{
					aTanInfo.Reuse();
				}

				// Update list view.
				_UpdateTanItem(lvi, aTanInfo);

				// Mark TAN list as modified.
				m_fTanListDirty = true;
			}
		}


		private void DeleteMenuItem_Click(object sender, EventArgs e)
		{
			// Remove sel/active TAN from list.
			if (m_nSelectedIndex >= 0)
			{
				// The position is kept so that, after the rebuild, the row that moved up into it
				// is selected. If the last row was deleted, the rebuild clamps to the new last
				// row.
				int nIndex = m_nSelectedIndex;

				// Remove TAN from list.
				m_aTanList.DeleteTan(m_nSelectedIndex);

				// Update list view.
				_UpdateListView(nIndex);

				// Mark TAN list as modified.
				m_fTanListDirty = true;
			}
		}

		private void DoneMenuItem_Click(object sender, EventArgs e)
		{
			// Close dialog with OK.
			this.DialogResult = DialogResult.OK;
		}


		private void MenuMenuItem_Popup(object sender, System.EventArgs e)
		{
			// Deleting used TANs is possible if the TAN list has any used TANs.
			m_aDeleteUsedMenuItem.Enabled = (m_aTanList.Available < m_aTanList.Count);
		}


		private void DeleteUsedMenuItem_Click(object sender, EventArgs e)
		{
			// Delete used TANs.
			m_aTanList.DeleteUsedTans();

			// Update list view.
			_UpdateListView(/*nSelectedIndex*/ -2);

			// Mark TAN list as modified.
			m_fTanListDirty = true;
		}

		//=============================================================
		// Events
		//=============================================================

		/// <summary>
		/// Activated.
		/// </summary>
		protected override void OnActivated(EventArgs e)
		{
			// Refresh timer on activity.
			FinApplication.Controller.KeepAlive();

			base.OnActivated(e);
		}


		/// <summary>
		/// Deactivate.
		/// </summary>
		protected override void OnDeactivate(EventArgs e)
		{
			// Save TAN list when deactivating.
			if (m_fTanListDirty)
			{
				// Changes are written only here. Clearing the flag stops later deactivations from
				// saving again when nothing has changed.
				m_aTanList.Save();
				m_fTanListDirty = false;
			}
		}

		//=============================================================
		// Layout
		//=============================================================

		/// <summary>
		/// Initialize GUI elements.
		/// </summary>
		private void _InitComponents()
		{
			// Create elements.
			//-------------------------------------------------------------

			m_aTextHeader = new GosubTextHeader();
			m_aSeqNoLabel = new Label();
			m_aSeqNoTextBox = new GosubTextBox();
			m_aTanLabel = new Label();
			m_aTanTextBox = new GosubTextBox();
			m_aEnterIconButton = new GosubIconButton();
			m_aSmallImageList = new ImageList();
			m_aTanListView = new ListView();
			m_aMainMenu = new MainMenu();
			m_aDoneMenuItem = new MenuItem();
			m_aMenuMenuItem = new MenuItem();
			m_aDeleteUsedMenuItem = new MenuItem();
			m_aContextMenu = new ContextMenu();
			m_aReUseMenuItem = new MenuItem();
			m_aDeleteMenuItem = new MenuItem();

			// Labels.
			//-------------------------------------------------------------

			m_aSeqNoLabel.Text = Txt.Get("EditTans_SeqNoLabel");
			m_aSeqNoLabel.Font = GosubShell.SmallRegularFont;
			m_aSeqNoLabel.ForeColor = Color.FromArgb(128, 128, 128);

			m_aTanLabel.Text = Txt.Get("EditTans_TanLabel");
			m_aTanLabel.Font = GosubShell.SmallRegularFont;
			m_aTanLabel.ForeColor = Color.FromArgb(128, 128, 128);

			Font = GosubShell.RegularFont;
			m_aTextHeader.Text = Txt.Get("EditTansForm_Header");

			m_aSeqNoTextBox.Font = GosubShell.RegularFont;
			m_aTanTextBox.Font = GosubShell.RegularFont;

			// Buttons.
			//-------------------------------------------------------------

			m_aEnterIconButton.Icon = g_aEnterIcon;
			m_aEnterIconButton.IconOffset = new Size(2,2);
			m_aEnterIconButton.DownBackColor = Color.FromArgb(200,224,248);
			m_aEnterIconButton.DownBorderColor = Color.FromArgb(40,86,166);

			// ListViews.
			//-------------------------------------------------------------

			m_aSmallImageList.Images.Add(g_aGreenIcon);
			// The add order sets the image indexes used by _UpdateTanItem: green is 0 and red is
			// 1.
			m_aSmallImageList.Images.Add(g_aRedIcon);

			m_aTanListView.Font = GosubShell.RegularFont;
			m_aTanListView.FullRowSelect = true;
			m_aTanListView.HeaderStyle = ColumnHeaderStyle.Nonclickable;
			m_aTanListView.View = View.Details;
			m_aTanListView.SmallImageList = m_aSmallImageList;
			m_aTanListView.ContextMenu = m_aContextMenu;
			m_aTanListView.Columns.Add(Txt.Get("EditTans_SeqNoHeader"), 56, HorizontalAlignment.Left);
			m_aTanListView.Columns.Add(Txt.Get("EditTans_TanHeader"), 60, HorizontalAlignment.Left);
			m_aTanListView.Columns.Add(Txt.Get("EditTans_UsedHeader"), 90, HorizontalAlignment.Left);

			// Components.
			//-------------------------------------------------------------

			m_aTextHeader.Parent = this;
			m_aSeqNoLabel.Parent = this;
			m_aSeqNoTextBox.Parent = this;
			m_aTanLabel.Parent = this;
			m_aTanTextBox.Parent = this;
			m_aEnterIconButton.Parent = this;
			m_aTanListView.Parent = this;

			// Events.
			//-------------------------------------------------------------

			m_aSeqNoTextBox.KeyPress += new KeyPressEventHandler(SeqNoTextBox_KeyPress);
			m_aTanTextBox.KeyPress += new KeyPressEventHandler(TanTextBox_KeyPress);
			m_aEnterIconButton.Click += new EventHandler(EnterIconButton_Click);

			m_aTanListView.SelectedIndexChanged += new System.EventHandler(TanListView_SelectedIndexChanged);
			m_aContextMenu.Popup += new System.EventHandler(ContextMenu_Popup);
			m_aReUseMenuItem.Click += new System.EventHandler(ReUseMenuItem_Click);
			m_aDeleteMenuItem.Click += new System.EventHandler(DeleteMenuItem_Click);

			// Main menu.
			//-------------------------------------------------------------

			m_aDoneMenuItem.Text = Txt.Get("Done");
			m_aMenuMenuItem.Text = Txt.Get("Menu");
			m_aDeleteUsedMenuItem.Text = Txt.Get("EditTans_DeleteUsed");

			m_aMainMenu.MenuItems.Add(m_aDoneMenuItem);
			m_aMainMenu.MenuItems.Add(m_aMenuMenuItem);
			m_aMenuMenuItem.MenuItems.Add(m_aDeleteUsedMenuItem);

			m_aDoneMenuItem.Click += new System.EventHandler(DoneMenuItem_Click);
			m_aMenuMenuItem.Popup += new System.EventHandler(this.MenuMenuItem_Popup);
			m_aDeleteUsedMenuItem.Click += new System.EventHandler(DeleteUsedMenuItem_Click);

			// ContextMenu.
			//-------------------------------------------------------------

			m_aDeleteMenuItem.Text = Txt.Get("Delete");

			m_aContextMenu.MenuItems.Add(m_aReUseMenuItem);
			m_aContextMenu.MenuItems.Add(m_aDeleteMenuItem);

			MinimizeBox = false;
			Text = FinApplication.Caption;
			Menu = m_aMainMenu;
		}

		/// <summary>
		/// Layout elements of this window.
		/// </summary>
		internal override void OnLayout(int nWidth, int nHeight)
		{
			m_aTextHeader.Bounds = new Rectangle(0, 0, nWidth, 24);
			m_aSeqNoLabel.Bounds = new Rectangle(8, 30, 64, 12);
			m_aTanLabel.Bounds = new Rectangle(80, 30, nWidth-88, 12);

			m_aSeqNoTextBox.Bounds = new Rectangle(8, 42, 64, 20);
			// The TAN box leaves room for the 20-pixel button plus gaps. For example, with nWidth
			// 240 the box spans 80 to 204, and the button spans 212 to 232, leaving an 8-pixel
			// right margin.
			m_aTanTextBox.Bounds = new Rectangle(80, 42, nWidth-96-20, 20);
			m_aEnterIconButton.Bounds = new Rectangle(nWidth-8-20, 42, 20, 20);

			// Starts below the input row at y 42 plus 20 and leaves an 8-pixel margin at the
			// bottom.
			m_aTanListView.Bounds = new Rectangle(8, 70, nWidth-16, nHeight-78);
		}

		//-------------------------------------------------------------

		/// <summary>
		/// Repopulate TanListView list.
		/// </summary>
		private void _UpdateListView(int nSelectedIndex)
		{
			// If no specific (new) selection is given, remember old one.
			if (nSelectedIndex == -1 && m_aTanListView.SelectedIndices.Count == 1)
			{
				// Only -1 carries over the current row, and only when exactly one is selected.
				// Callers pass -2 to rebuild with no selection.
				nSelectedIndex = m_aTanListView.SelectedIndices[0];
			}

			// Refill TAN list view.
			m_aTanListView.BeginUpdate();
			m_aTanListView.Items.Clear();

			// Include all TANs of the list.
			foreach (TanInfo aTanInfo in m_aTanList.TanInfoList)
			{
				_AddTanItem(aTanInfo);
			}
			m_aTanListView.EndUpdate();

			// Check index range.
			if (nSelectedIndex >= m_aTanListView.Items.Count)
			{
				// After deletions the wanted index can lie past the end, so the last row is
				// selected instead. With an empty list this gives -1 and nothing is selected.
				nSelectedIndex = m_aTanListView.Items.Count-1;
			}

			// Select given item and focus it.
			if (nSelectedIndex >= 0)
			{
				ListViewItem lvi = m_aTanListView.Items[nSelectedIndex];
				lvi.Selected = true;
				m_aTanListView.EnsureVisible(nSelectedIndex);
			}
		}


		private void _AddTanItem(TanInfo aTanInfo)
		{
			// Add item to list.
			ListViewItem lvi = new ListViewItem();
			_UpdateTanItem(lvi, aTanInfo);
			m_aTanListView.Items.Add(lvi);
		}


		private void _UpdateTanItem(ListViewItem lvi, TanInfo aTanInfo)
		{
			// After clearing, lvi.Text fills the first column and the two adds fill the TAN and
			// used-date columns. This matches the column order set in _InitComponents.
			lvi.SubItems.Clear();
			if (aTanInfo.SeqNo >= 0)
			{
				lvi.Text = aTanInfo.SeqNo.ToString();
			}
			else
			{
				// A negative sequence number shows as an empty cell.
				lvi.Text = "";
			}
			lvi.SubItems.Add(aTanInfo.Tan);
			if (aTanInfo.Status == TanStatus.Used)
			{
				// Index 1 is the red icon and 0 the green one. This follows the order of
				// Images.Add in _InitComponents.
				lvi.ImageIndex = 1;
				lvi.SubItems.Add(aTanInfo.Used.ToShortDateString());
			}
			else
			{
				lvi.ImageIndex = 0;
				lvi.SubItems.Add("");
			}
		}

		//=============================================================
		// Internal
		//=============================================================

		private void _EnterTan()
		{
			// Validate input.
			string strSeqNo = Model.Trim(m_aSeqNoTextBox.Text);
			string strTan = Model.Trim(m_aTanTextBox.Text);
			// If either trimmed value is null, the entry is dropped without an error message.
			if (strSeqNo == null || strTan == null)
			{
				return;
			}

			// Validate seqno digits.
			if (m_aTanList.SeqNoLength > 0 && strSeqNo.Length > m_aTanList.SeqNoLength)
			{
				FinApplication.ShowError("EditTans_BadSeqNo");
				m_aSeqNoTextBox.SelectAll();
				m_aSeqNoTextBox.Focus();
				return;
			}

			// Validate seqno for number...
			int nSeqNo = -1;
			try
			{
				// Non-numeric or overflowing input throws here and leaves nSeqNo at -1. It is
				// rejected together with negative numbers below.
				nSeqNo = int.Parse(strSeqNo);
			}
			catch
			{
			}
			if (nSeqNo < 0)
			{
				FinApplication.ShowError("EditTans_BadSeqNo");
				m_aSeqNoTextBox.SelectAll();
				m_aSeqNoTextBox.Focus();
				return;
			}

			// Validate number of characters.
			if (m_aTanList.TanLength > 0 && strTan.Length != m_aTanList.TanLength)
			{
				FinApplication.ShowError("EditTans_BadLength");
				m_aTanTextBox.SelectAll();
				m_aTanTextBox.Focus();
				return;
			}

			// Validate for dupes...
			int nIndex = m_aTanList.FindTan(strTan);
			// This check runs before the sequence number lookup. Re-entering a TAN that is already
			// in the list, even under its own sequence number, is always rejected.
			if (nIndex >= 0)
			{
				FinApplication.ShowError("EditTans_Dupe");
				m_aTanTextBox.SelectAll();
				m_aTanTextBox.Focus();
				return;
			}

			// Find wanted TAN...
			nIndex = m_aTanList.FindTan(nSeqNo);
			if (nIndex >= 0)
			{
				// Update existing.
				TanInfo aTanInfo = m_aTanList[nIndex];
				// Only the TAN text changes. The use status and used date of the existing entry
				// stay as they were.
				aTanInfo.Tan = strTan;
			}
			else
			{
				// Whoops.  Not found, so add TAN to list.
				nIndex = m_aTanList.AddTan(nSeqNo, strTan);
			}

			m_fTanListDirty = true;

			// Add new to list (or update selected).
			_UpdateListView(nIndex);

			// Prepare textbox for next TAN.
			_PrepareNewTan();
			// _PrepareNewTan has already put the next sequence number in its box, so focus goes
			// straight to the TAN box.
			m_aTanTextBox.Focus();
		}

		/// <summary>
		/// Prepare text entry boxes for new TAN.
		/// </summary>
		private void _PrepareNewTan()
		{
			// New tan is always the next nseqno+1 in sequence.
			int nSeqNo = m_aTanList.NextSeqNo();

			m_aSeqNoTextBox.Text = nSeqNo.ToString();
			m_aTanTextBox.Text = null;
		}
	}
}
