/*
 * Lists the saved traces by timestamp and lets the user open one, delete one or all, and switch
 * whether traces are kept. Timestamps come from the logging model into m_vtTraces, and list items
 * are added in the same order, so a selected item's index picks its timestamp. _Refill rebuilds
 * both after every deletion and on each activation. Opening an item loads its text and shows it in
 * a modal OnlineTraceForm.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using Galvira.Gosub;

namespace Galvira.LanteNo
{
/// <summary>
/// Die Ausführungsprotokolle
/// </summary>
////////////////////////////////////////////////////////////////////////

internal class OnlineTracesForm : LayoutForm
{
	private MainMenu m_aMainMenu;

	private GosubTextHeader m_aTextHeader;
	private Label m_aInfoLabel;
	private ListView m_aTracesListView;
	private CheckBox m_aCheckBox;

	private ContextMenu m_aContextMenu;
	private MenuItem m_aDeleteMenuItem;
	private MenuItem m_aDeleteAllMenuItem;

	/// <summary>
	/// Runs parallel to the list items: list item i belongs to m_vtTraces[i], because _Refill
	/// builds both together.
	/// </summary>
	private DateTime[] m_vtTraces;

	/// <summary>
	/// Der Konstruktor
	/// </summary>

	internal OnlineTracesForm() : base(false)
	{
		_InitComponents();
		// Filled here too: without a window manager (Xvfb) the form is never activated.
		_Refill();
		// The change handler is already attached at this point. If this value differs from the
		// box's state, the handler writes it back to the options and saves them.
		m_aCheckBox.Checked = FinApplication.Model.Options.LeaveTrace;
	}

	/// <summary>
	/// Vor dem Anzeigen
	/// </summary>

	protected override void OnActivated(EventArgs e)
	{
		FinApplication.Controller.KeepAlive();
		GosubSIP.Hide();

		// Refilling on each activation picks up traces added or removed while the form was
		// inactive.
		_Refill();
		m_aCheckBox.Checked = FinApplication.Model.Options.LeaveTrace;
	}
	
	// Ereignishandler ///////////////////////////////////////////////

	/////////////////////////////////////////////////////////////////////

	private void ContextMenu_Popup(Object sender, EventArgs e)
	{
		// Delete needs exactly one selected item; Delete all needs at least one listed trace.
		m_aDeleteMenuItem.Enabled = (_GetSelection() >= 0);
		m_aDeleteAllMenuItem.Enabled = (m_aTracesListView.Items.Count > 0);
	}

	/////////////////////////////////////////////////////////////////////

	private void TracesListView_ItemActivate(Object sender, EventArgs e)
	{
		Int32 nSelection = _GetSelection();
		if (nSelection >= 0)
		{
			DateTime vtDate = m_vtTraces[nSelection];
			String sTrace = FinApplication.Model.Logging.LoadTrace(vtDate);
			// If LoadTrace returns null, nothing is opened.
			if (sTrace != null)
			{
				_ShowTrace(sTrace);
			}
		}
	}

	/////////////////////////////////////////////////////////////////////

	private void CheckBox_CheckStateChanged(Object sender, EventArgs e)
	{
		// Each change is written to the options and saved at once.
		FinApplication.Model.Options.LeaveTrace = m_aCheckBox.Checked;
		FinApplication.Model.Options.Save();
	}

	/////////////////////////////////////////////////////////////////////

	private void DeleteMenuItem_Click(Object sender, EventArgs e)
	{
		Int32 nSelection = _GetSelection();
		if (nSelection >= 0)
		{
			DateTime vtDate = m_vtTraces[nSelection];
			FinApplication.Model.Logging.DeleteTrace(vtDate);
			_Refill();
		}
	}

	/////////////////////////////////////////////////////////////////////

	private void DeleteAllMenuItem_Click(Object sender, EventArgs e)
	{
		// Deletes every timestamp from the last refill, then rebuilds the list once.
		for (int i=0; i<m_vtTraces.Length; i++)
		{
			FinApplication.Model.Logging.DeleteTrace(m_vtTraces[i]);
		}
		_Refill();
	}

	// private Methoden ================================================

	/////////////////////////////////////////////////////////////////////

	private void _InitComponents()
	{
		m_aMainMenu = new MainMenu();
		m_aTextHeader = new GosubTextHeader();
		m_aInfoLabel = new Label();
		m_aTracesListView = new ListView();
		m_aCheckBox = new CheckBox();
		m_aContextMenu = new ContextMenu();
		m_aDeleteMenuItem = new MenuItem();
		m_aDeleteAllMenuItem = new MenuItem();

		Font aRegularFont = new Font("Tahoma", 8, FontStyle.Regular);

		base.MinimizeBox = false;
		this.Text = FinApplication.Caption;
		this.Font = aRegularFont;
		base.Menu = m_aMainMenu;
		
		m_aTextHeader.Text = Txt.Get("OnlineTracesForm_Header");

		m_aInfoLabel.Text = Txt.Get("OnlineTracesForm_Info");
		m_aInfoLabel.Font = aRegularFont;
		
		m_aTracesListView.Font = aRegularFont;
		// OneClick raises ItemActivate on a single tap, so one tap opens a trace.
		m_aTracesListView.Activation = ItemActivation.OneClick;
		m_aTracesListView.FullRowSelect = true;
		m_aTracesListView.HeaderStyle = ColumnHeaderStyle.None;
		m_aTracesListView.View = View.Details;
		m_aTracesListView.Columns.Add(null, 120, HorizontalAlignment.Left);

		m_aCheckBox.Text = Txt.Get("OnlineTracesForm_CheckBox");
		m_aCheckBox.Font = aRegularFont;

		m_aDeleteMenuItem.Text = Txt.Get("Delete");
		m_aDeleteAllMenuItem.Text = Txt.Get("DeleteAll");

		m_aContextMenu.MenuItems.Add(m_aDeleteMenuItem);
		m_aContextMenu.MenuItems.Add(m_aDeleteAllMenuItem);
		m_aTracesListView.ContextMenu = m_aContextMenu;

		m_aTextHeader.Parent = this;
		m_aInfoLabel.Parent = this;
		m_aTracesListView.Parent = this;
		m_aCheckBox.Parent = this;

		m_aTracesListView.ItemActivate += new EventHandler(TracesListView_ItemActivate);
		m_aCheckBox.CheckStateChanged += new EventHandler(CheckBox_CheckStateChanged);

		m_aContextMenu.Popup += new EventHandler(ContextMenu_Popup);
		m_aDeleteMenuItem.Click += new EventHandler(DeleteMenuItem_Click);
		m_aDeleteAllMenuItem.Click += new EventHandler(DeleteAllMenuItem_Click);
	}
	
	/////////////////////////////////////////////////////////////////////
	
	/// <summary>
	/// Bei Größenänderung
	/// </summary>

	internal override void OnLayout(int nWidth, int nHeight)
	{
		// The header is 24 pixels tall, the info label starts at 28, the list runs from 60 down to
		// 32 pixels above the bottom, and the check box sits in the last 24. For example, 240 by
		// 268 gives the list (8, 60, 224, 176) and the check box at y 244; the column is 26 pixels
		// narrower than the list.
		m_aTextHeader.Bounds = new Rectangle(0, 0, nWidth, 24);

		m_aInfoLabel.Bounds = new Rectangle(8, 28, nWidth-16, 28);

		m_aTracesListView.Bounds = new Rectangle(8, 60, nWidth-16, nHeight-92);
		m_aTracesListView.Columns[0].Width = nWidth-42;

		m_aCheckBox.Bounds = new Rectangle(8, nHeight-24, nWidth-16, 16);
	}
	
	/////////////////////////////////////////////////////////////////////

	private void _Refill()
	{
		// Listview füllen
		m_aTracesListView.BeginUpdate();
		// BeginUpdate holds redrawing until EndUpdate, while the list is cleared and rebuilt from
		// the model.
		m_aTracesListView.Items.Clear();
		
		m_vtTraces = FinApplication.Model.Logging.Traces;
		for (int i=0; i<m_vtTraces.Length; i++)
		{			
			DateTime vtDate = m_vtTraces[i];
			// Timestamps appear in DateTime's default format for the current culture.
			String sText = vtDate.ToString();

			ListViewItem aListViewItem = new ListViewItem(sText);
			m_aTracesListView.Items.Add(aListViewItem);
		}

		m_aTracesListView.EndUpdate();
	}

	/////////////////////////////////////////////////////////////////////

	private Int32 _GetSelection()
	{
		Int32 nSelection = -1;
		// Returns -1 unless exactly one item is selected, so no selection or a multiple selection
		// disables Delete and opens nothing.
		if (m_aTracesListView.SelectedIndices.Count == 1)
		{
			nSelection = m_aTracesListView.SelectedIndices[0];			
		}
		return nSelection;
	}

	/////////////////////////////////////////////////////////////////////

	private void _ShowTrace(String sTrace)
	{
		// A new form is created for each view, shown modally, and disposed once ShowTrace returns.
		OnlineTraceForm aForm = new OnlineTraceForm();
		aForm.ShowTrace(sTrace);
		aForm.Dispose();
		aForm = null;
	}
}
}
