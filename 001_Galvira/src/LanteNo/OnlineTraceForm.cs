/*
 * Shows one saved trace in a read-only text box inside a modal dialog. ShowTrace fills the box and
 * blocks until the user closes it with Done. Save first asks for confirmation through a warning
 * message, then lets the user pick a file and writes the shown text to it.
 */
using System;
using System.Text;
using System.Drawing;
using System.Windows.Forms;

namespace Galvira.LanteNo
{
/// <summary>
/// Form zur Anzeige der Ausführungsprotokolle
/// </summary>
////////////////////////////////////////////////////////////////////////

internal class OnlineTraceForm : LayoutForm
{
	private MainMenu m_aMainMenu;
	private MenuItem m_aDoneMenuItem;
	private MenuItem m_aSaveMenuItem;

	private Galvira.Gosub.GosubTextHeader m_aTextHeader;
	private TextBox m_aTraceTextBox;

	private SaveFileDialog m_aSaveFileDialog;

	/// <summary>
	/// Der Konstruktor
	/// </summary>

	internal OnlineTraceForm() : base(false)
	{
		_InitComponents();

		m_aSaveFileDialog = new SaveFileDialog();
		// The save dialog is built once per form, and its filter text is localized.
		m_aSaveFileDialog.Filter = Txt.Get("OnlineTraceForm_FileFilter");
	}

	/// <summary>
	/// Das File anzeigen
	/// </summary>


	internal void ShowTrace(String sTrace)
	{
		m_aTraceTextBox.Text = sTrace;
		this.ShowDialog();
	}

	// Ereignishandler ///////////////////////////////////////////////

	/////////////////////////////////////////////////////////////////////


	private void DoneMenuItem_Click(Object sender, EventArgs e)
	{
		this.DialogResult = DialogResult.OK;
	}

	/////////////////////////////////////////////////////////////////////

	private void SaveMenuItem_Click(Object sender, EventArgs e)
	{
		// Only a Yes answer to the warning continues; any other result returns without saving.
		DialogResult nResult = FinApplication.ShowMessage("OnlineTraceForm_Warning");
		if (nResult != DialogResult.Yes)
		{
			return;
		}

		// FilterIndex is 1-based, so this selects the first entry of the filter string.
		m_aSaveFileDialog.FilterIndex = 1; // S. Filter
		nResult = m_aSaveFileDialog.ShowDialog();
		if (nResult == DialogResult.OK)
		{
			String sFilename = m_aSaveFileDialog.FileName;
			
			// Die Datei am besten im Western-Codepage schreiben, denn damit sind
			// Umlaute am besten sichtbar.

			Encoding oEncoding = Encoding.GetEncoding(1252);

			// The second argument is false, so an existing file is overwritten rather than
			// appended to.
			using (System.IO.StreamWriter oStream = new System.IO.StreamWriter(sFilename, false, oEncoding))
			{
				oStream.Write(m_aTraceTextBox.Text);
				oStream.Close();
			}
		}
	}

	// private Methoden ================================================

	/////////////////////////////////////////////////////////////////////

	private void _InitComponents()
	{
		m_aMainMenu = new MainMenu();
		m_aDoneMenuItem = new MenuItem();
		m_aSaveMenuItem = new MenuItem();
		m_aTextHeader = new Galvira.Gosub.GosubTextHeader();
		m_aTraceTextBox = new TextBox();

		base.MinimizeBox = false;
		this.Text = FinApplication.Caption;

		m_aDoneMenuItem.Text = Txt.Get("Done");
		m_aSaveMenuItem.Text = Txt.Get("OnlineTraceForm_SaveMenuItem");
		m_aMainMenu.MenuItems.Add(m_aDoneMenuItem);
		m_aMainMenu.MenuItems.Add(m_aSaveMenuItem);
		base.Menu = m_aMainMenu;
		
		m_aTextHeader.Text = Txt.Get("OnlineTraceForm_Header");

		m_aTraceTextBox.Font = new Font("Tahoma", 7, FontStyle.Regular);
		m_aTraceTextBox.Multiline = true;
		// Read-only, so the text that Save writes is exactly the trace that was shown.
		m_aTraceTextBox.ReadOnly = true;
		m_aTraceTextBox.ScrollBars = ScrollBars.Both;

		m_aTextHeader.Parent = this;
		m_aTraceTextBox.Parent = this;

		m_aDoneMenuItem.Click += new EventHandler(DoneMenuItem_Click);
		m_aSaveMenuItem.Click += new EventHandler(SaveMenuItem_Click);
	}
	
	/////////////////////////////////////////////////////////////////////
	
	/// <summary>
	/// Bei Größenänderung
	/// </summary>

	internal override void OnLayout(int nWidth, int nHeight)
	{
		// A 24-pixel header with the text box below it and 8-pixel margins; for example, 240 by
		// 268 gives the box (8, 32, 224, 228).
		m_aTextHeader.Bounds = new Rectangle(0, 0, nWidth, 24);
		m_aTraceTextBox.Bounds = new Rectangle(8, 32, nWidth-16, nHeight-40);
	}
}
}
