using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;
using Galvira.Gosub;
using Galvira.FinModel;
using PModel = Galvira.FinModel.Payees;
using Galvira.Swift;

namespace Galvira.LanteNo
{
    /// <summary>
    /// Summary description for ExportForm.
    /// </summary>
    internal class ExportForm : LayoutForm
    {
        private GosubTextHeader			m_aTextHeader;
        private Label					m_aWhatLabel;
        private ComboBox				m_aWhatComboBox;
        private Label					m_aAcctLabel;
        private ComboBox				m_aAcctComboBox;
        private Label					m_aFromLabel;
        private GosubDatePicker			m_aFromDatePicker;
        private Label					m_aToLabel;
        private GosubDatePicker			m_aToDatePicker;
        private Label					m_aFileFormatLabel;
        private ComboBox				m_aFileFormatComboBox;
        private MainMenu				m_aMainMenu;
        private MenuItem				m_aDoneMenuItem;
        private MenuItem				m_aExportMenuItem;
        private SaveFileDialog			m_aSaveFileDialog;
        /// <summary>
        /// Display names of all accounts, rebuilt on each Export call and bound to the account box
        /// while statements are selected.
        /// </summary>
        private ArrayList			    m_vsAccts;
        private ArrayList			    m_vsTanLists;

        /// <summary>
        /// Constructor
        /// </summary>
        internal ExportForm() : base(false)
        {
            // Builds the controls and wires their handlers before anything else touches the
            // fields.
            _InitComponents();
            m_aSaveFileDialog = new SaveFileDialog();
            m_vsAccts = new ArrayList();
            m_vsTanLists = new ArrayList();
        }

        /// <summary>
        /// Run the dialog
        /// </summary>
        /// <returns>DialogResult</returns>
        internal DialogResult Export(Acct aCurrentAcct)
        {
            // Clearing first keeps names from an earlier run of the dialog from piling up when the
            // form is reused.
            m_vsAccts.Clear();
            foreach(Acct aAcct in FinApplication.Model.Accts.AcctsList)
            {
                m_vsAccts.Add(aAcct.AcctName);
            }

            // The transaction number lists are refreshed the same way so the second list box
            // always matches the current model.
            m_vsTanLists.Clear();
            foreach(TanList aTanList in FinApplication.Model.TanLists.TanListsList)
            {
                m_vsTanLists.Add(aTanList.Number);
            }

            // Setting index 0 fires the export type handler, which binds the account names and
            // fills the format list before the current account is preselected below.
            m_aWhatComboBox.SelectedIndex = 0;
            // With no current account the box keeps whatever the binding selected, which may be
            // the first name or nothing when there are no accounts.
            if (aCurrentAcct != null)
            {
                // Selection is made by display text, so it relies on account names matching the
                // bound strings exactly.
                m_aAcctComboBox.Text = aCurrentAcct.AcctName;
            }

            // Called again here because setting the account text may not raise the selection event
            // that would refresh the Export item.
            _UpdateState();

            return ShowDialog();
        }

        // Update event handlers.

        /// <summary>
        /// The form was activated - keep the connection alive and hide the SIP menu.
        /// </summary>
        /// <param name="e">An EventArgs that contains the event data</param>
        protected override void OnActivated(EventArgs e)
        {
            // Activation counts as user activity, so returning to this form keeps the session from
            // timing out.
            FinApplication.Controller.KeepAlive();
            GosubSIP.Hide();
            base.OnActivated(e);
        }

        /// <summary>
        /// The form received the focus - start on the export type control.
        /// </summary>
        /// <param name="e">An EventArgs that contains the event data</param>
        protected override void OnGotFocus(EventArgs e)
        {
            m_aWhatComboBox.Focus();
            base.OnGotFocus(e);
        }

        /// <summary>
        /// Help button clicked - show the associated help page.
        /// </summary>
        /// <param name="sender">Sender of the event</param>
        /// <param name="e">An EventArgs that contains the event data</param>
        private void TextHeader_Help(object sender, EventArgs e)
        {
            GosubShell.ShowHelp(FinApplication.OEM.AppBaseName + ".htm#ExportForm");
        }

        /// <summary>
        /// Export type selection changed - update state.
        /// </summary>
        /// <param name="sender">Sender of the event</param>
        /// <param name="e">An EventArgs that contains the event data</param>
        private void WhatComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The type decides both what the second box is bound to and which file formats are
            // offered, so it has to be applied before the state check.
            ImportExportSupports nWhat = _GetWhat();
            _SelectWhat(nWhat);
            _UpdateState();
        }

        /// <summary>
        /// Account selection changed - update state.
        /// </summary>
        /// <param name="sender">Sender of the event</param>
        /// <param name="e">An EventArgs that contains the event data</param>
        private void AcctComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            _UpdateState();
        }

        /// <summary>
        /// File format selection changed - update state.
        /// </summary>
        /// <param name="sender">Sender of the event</param>
        /// <param name="e">An EventArgs that contains the event data</param>
        private void FileFormatComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            _UpdateState();
        }

        /// <summary>
        /// Done clicked - set DialogResult to OK and close.
        /// </summary>
        /// <param name="sender">Sender of the event</param>
        /// <param name="e">An EventArgs that contains the event data</param>
        private void DoneMenuItem_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// Export clicked - export the data.
        /// </summary>
        /// <param name="sender">Sender of the event</param>
        /// <param name="e">An EventArgs that contains the event data</param>
        private void ExportMenuItem_Click(object sender, EventArgs e)
        {
            // The filter is looked up by its display name, so the format box must hold exactly the
            // names the filters report.
            ImportExport aExport = ImportExport.GetFilter(m_aFileFormatComboBox.Text);
            if (aExport == null)
            {
                GosubSound.DefaultBeep();
                return;
            }

            ImportExportSupports nWhat = _GetWhat();
            Acct aAcct = null;
            SwiftDate tFromSwiftDate = SwiftDate.NullDate;
            SwiftDate tToSwiftDate = SwiftDate.NullDate;
            // Only statement export uses an account and a date range; for the other types both
            // dates stay NullDate and the account stays null.
            if (nWhat == ImportExportSupports.ExportStmt)
            {
                // Resolved by name rather than index, so a name that is not in the model makes the
                // export stop with a beep.
                aAcct = FinApplication.Model.Accts.GetAcctByName(m_aAcctComboBox.Text);
                if (aAcct == null)
                {
                    GosubSound.DefaultBeep();
                    return;
                }
                DateTime dt;
                // A date picker whose box is unchecked returns false, and that end of the range is
                // left open.
                bool bFromDatePicker = m_aFromDatePicker.GetDate(out dt);
                DateTime dt2;
                bool bToDatePicker = m_aToDatePicker.GetDate(out dt2);
                // A reversed range is refused only when both ends are set; a single bound is
                // always accepted.
                if ((bFromDatePicker == true) && (bToDatePicker == true) && dt > dt2)
                {
                    FinApplication.ShowError("ExportForm_BadDateRange");
                    return;
                }
                if (bFromDatePicker == true)
                {
                    tFromSwiftDate = new SwiftDate(dt);
                }
                if (bToDatePicker == true)
                {
                    tToSwiftDate = new SwiftDate(dt2);
                }
            }

            TanList aTanList = null;
            if (nWhat == ImportExportSupports.ExportTanList)
            {
                // In transaction number list mode the same combo box holds list numbers, so its
                // text is looked up as a list number here.
                int i = FinApplication.Model.TanLists.FindTanList(m_aAcctComboBox.Text);
                if (i < 0)
                {
                    GosubSound.DefaultBeep();
                    return;
                }
                aTanList = FinApplication.Model.TanLists[i];
            }

            // The filter is set again on every click because the chosen format can change between
            // exports.
            m_aSaveFileDialog.Filter = aExport.FileDialogFilter;
            m_aSaveFileDialog.FilterIndex = 1;
            // Only Cancel aborts; any other result goes ahead with the file name the dialog
            // returns.
            DialogResult nResult = m_aSaveFileDialog.ShowDialog();
            if (nResult == DialogResult.Cancel)
            {
                return;
            }

            // The wait cursor is reset in finally, so an exception thrown by an exporter cannot
            // leave it stuck on.
            Cursor.Current = Cursors.WaitCursor;
            try
            {
                switch(nWhat)
                {
                    case ImportExportSupports.ExportStmt:
                        _ExportStmt(aExport, m_aSaveFileDialog.FileName, aAcct, tFromSwiftDate, tToSwiftDate);
                        break;
                    case ImportExportSupports.ExportPayees:
                        _ExportPayees(aExport, m_aSaveFileDialog.FileName);
                        break;
                    case ImportExportSupports.ExportTanList:
                        _ExportTanList(aExport, m_aSaveFileDialog.FileName, aTanList);
                        break;
                    default:
                        GosubSound.DefaultBeep();
                        break;
                }
            }
            catch(Exception ex)
            {
                // Exceptions are traced rather than rethrown, so a failed write leaves the dialog
                // open for another try.
                FinApplication.TraceException(ex, "ExportMenuItem_Click");
            }
            finally
            {
                Cursor.Current = Cursors.Default;
            }
        }

        // Initialization and layout.
        
        /// <summary>
        /// Initialize the components of the form.
        /// </summary>
        private void _InitComponents()
        {
            //
            // Create components.
            //
            m_aTextHeader = new GosubTextHeader();
            m_aWhatLabel = new Label();
            m_aWhatComboBox = new ComboBox();
            m_aAcctLabel = new Label();
            m_aAcctComboBox = new ComboBox();
            m_aFromLabel = new Label();
            m_aFromDatePicker = new GosubDatePicker();
            m_aToLabel = new Label();
            m_aToDatePicker = new GosubDatePicker();
            m_aFileFormatLabel = new Label();
            m_aFileFormatComboBox = new ComboBox();
            m_aMainMenu = new MainMenu();
            m_aDoneMenuItem = new MenuItem();
            m_aExportMenuItem = new MenuItem();

            m_aDoneMenuItem.Text = Txt.Get("Done");
            m_aExportMenuItem.Text = Txt.Get("ExportForm_ExportButton");
            m_aMainMenu.MenuItems.Add(m_aDoneMenuItem);
            m_aMainMenu.MenuItems.Add(m_aExportMenuItem);

            // A single font instance is shared by the form and every label and input control.
            Font aFont = new Font("Tahoma", 8, FontStyle.Regular); 
            //
            // Initialize form
            //
            this.MinimizeBox = false;
            this.Text = FinApplication.Caption;
            this.Menu = m_aMainMenu;
            this.Font = aFont;
            //
            // Initialize components.
            //
            m_aTextHeader.Text = Txt.Get("ExportForm_Header");
            m_aTextHeader.HelpButton = true;
            m_aWhatLabel.Text = Txt.Get("ExportForm_WhatLabel");
            m_aWhatLabel.TextAlign = ContentAlignment.TopRight;
            m_aWhatLabel.Font = aFont;
            m_aWhatComboBox.Font = aFont;
            m_aWhatComboBox.Items.Add(Txt.Get("ExportForm_Stmt"));
            m_aWhatComboBox.Items.Add(Txt.Get("ExportForm_Payees"));
            m_aWhatComboBox.Items.Add(Txt.Get("ExportForm_TanList"));
            m_aAcctLabel.Text = Txt.Get("ExportForm_AcctLabel");
            m_aAcctLabel.TextAlign = ContentAlignment.TopRight;
            m_aAcctLabel.Font = aFont;
            m_aAcctComboBox.Font = aFont;
            m_aFromLabel.Text = Txt.Get("ExportForm_FromLabel");
            m_aFromLabel.TextAlign = ContentAlignment.TopRight;
            m_aFromLabel.Font = aFont;
            m_aFromDatePicker.Format = GosubDatePickerFormat.Long;
            // The check box lets each end of the range be left open; both start unchecked, so by
            // default no range is applied.
            m_aFromDatePicker.ShowCheckBox = true;
            m_aFromDatePicker.Font = aFont;
            m_aFromDatePicker.SetDate(false, DateTime.Today);
            m_aToLabel.Text = Txt.Get("ExportForm_ToLabel");
            m_aToLabel.TextAlign = ContentAlignment.TopRight;
            m_aToLabel.Font = aFont;
            m_aToDatePicker.Format = GosubDatePickerFormat.Long;
            m_aToDatePicker.ShowCheckBox = true;
            m_aToDatePicker.Font = aFont;
            m_aToDatePicker.SetDate(false, DateTime.Today);
            m_aFileFormatLabel.Text = Txt.Get("ExportForm_FileFormatLabel");
            m_aFileFormatLabel.TextAlign = ContentAlignment.TopRight;
            m_aFileFormatLabel.Font = aFont;
            m_aFileFormatComboBox.Font = aFont;
            //
            // Add controls.
            //
            m_aTextHeader.Parent = this;
            m_aWhatLabel.Parent = this;
            m_aWhatComboBox.Parent = this;
            m_aAcctLabel.Parent = this;
            m_aAcctComboBox.Parent = this;
            m_aFromLabel.Parent = this;
            m_aFromDatePicker.Parent = this;
            m_aToLabel.Parent = this;
            m_aToDatePicker.Parent = this;
            m_aFileFormatLabel.Parent = this;
            m_aFileFormatComboBox.Parent = this;
            //
            // Hook up event handlers.
            //
            m_aTextHeader.Help += new EventHandler(TextHeader_Help);
            m_aWhatComboBox.SelectedIndexChanged += new EventHandler(WhatComboBox_SelectedIndexChanged);
            m_aAcctComboBox.SelectedIndexChanged += new EventHandler(AcctComboBox_SelectedIndexChanged);
            m_aFileFormatComboBox.SelectedIndexChanged += new EventHandler(FileFormatComboBox_SelectedIndexChanged);
            m_aDoneMenuItem.Click += new EventHandler(DoneMenuItem_Click);
            m_aExportMenuItem.Click += new EventHandler(ExportMenuItem_Click);
        }

        /// <summary>
        /// Layout the components in the window.
        /// </summary>
        /// <param name="nWidth">Available client window width</param>
        /// <param name="nHeight">Available client window height</param>
        internal override void OnLayout(int nWidth, int nHeight)
        {
            // Combo boxes and pickers sit 3 pixels above their labels so the text lines up; each
            // row moves down 24 pixels (20 height plus 4 gap).
            int  nY = 35;
            int  nLabelWidth = 72;
            int  nControlHeight = 20;
            int  nControlSpacing = 4;
            // Labels start at x=8 and are 72 wide, so controls begin at 88, which leaves an 8
            // pixel gutter.
            int nControlLeft = 88;
            int nControlWidth = 144;
            int nDatePickerWidth = 96;

            m_aTextHeader.Bounds = new Rectangle(0, 0, nWidth, 24);
            
            m_aWhatLabel.Bounds = new Rectangle(8, nY, nLabelWidth, 13);
            m_aWhatComboBox.Bounds = new Rectangle(nControlLeft, nY - 3, nControlWidth, nControlHeight);
            nY += (nControlHeight + nControlSpacing);

            m_aAcctLabel.Bounds = new Rectangle(8, nY, nLabelWidth, 13);
            m_aAcctComboBox.Bounds = new Rectangle(nControlLeft, nY - 3, nControlWidth, nControlHeight);
            nY += (nControlHeight + nControlSpacing);

            m_aFromLabel.Bounds = new Rectangle(8, nY, nLabelWidth, 13);
            m_aFromDatePicker.Bounds = new Rectangle(nControlLeft, nY - 3, nDatePickerWidth, nControlHeight);
            nY += (nControlHeight + nControlSpacing);

            m_aToLabel.Bounds = new Rectangle(8, nY, nLabelWidth, 13);
            m_aToDatePicker.Bounds = new Rectangle(nControlLeft, nY - 3, nDatePickerWidth, nControlHeight);
            nY += (nControlHeight + nControlSpacing);

            m_aFileFormatLabel.Bounds = new Rectangle(8, nY, nLabelWidth, 13);
            m_aFileFormatComboBox.Bounds = new Rectangle(nControlLeft, nY - 3, nControlWidth, nControlHeight);
        }

        // Internal implementation.

        /// <summary>
        /// Get the selected item from the export type control.
        /// </summary>
        /// <returns>Export type</returns>
        private ImportExportSupports _GetWhat()
        {
            ImportExportSupports nWhat = ImportExportSupports.None;
            // The cases must match the order in which items are added to the type box; any other
            // index, including -1, maps to None.
            switch(m_aWhatComboBox.SelectedIndex)
            {
                case 0:
                    nWhat = ImportExportSupports.ExportStmt;
                    break;
                case 1:
                    nWhat = ImportExportSupports.ExportPayees;
                    break;
                case 2:
                    nWhat = ImportExportSupports.ExportTanList;
                    break;
            }
            return nWhat;
        }

        /// <summary>
        /// Update the controls to match the specified export type.
        /// </summary>
        /// <param name="nWhat">Export type</param>
        private void _SelectWhat(ImportExportSupports nWhat)
        {
            switch(nWhat)
            {
                case ImportExportSupports.ExportStmt:
                    m_aAcctLabel.Text = Txt.Get("ExportForm_AcctLabel");
                    m_aAcctComboBox.Enabled = true;
                    // A single combo box is reused for accounts and for list numbers by swapping
                    // its data source.
                    m_aAcctComboBox.DataSource = m_vsAccts;
                    m_aFromDatePicker.Enabled = true;
                    m_aToDatePicker.Enabled = true;
                    break;

                case ImportExportSupports.ExportPayees:
                    m_aAcctLabel.Text = Txt.Get("ExportForm_AcctLabel");
                    m_aAcctComboBox.Enabled = false;
                    // Removing the data source leaves the box empty, so a stale account name
                    // cannot be seen while payees are exported.
                    m_aAcctComboBox.DataSource = null;
                    m_aFromDatePicker.Enabled = false;
                    m_aToDatePicker.Enabled = false;
                    break;

                case ImportExportSupports.ExportTanList:
                    m_aAcctLabel.Text = Txt.Get("ExportForm_TanListLabel");
                    m_aAcctComboBox.Enabled = true;
                    m_aAcctComboBox.DataSource = m_vsTanLists;
                    m_aFromDatePicker.Enabled = false;
                    m_aToDatePicker.Enabled = false;
                    break;
            }

            // The format list is rebuilt from scratch for each type, so a format picked for one
            // type never remains for a type it cannot handle.
            m_aFileFormatComboBox.Items.Clear();

            // Only populate with formats which support the desired export type.
            foreach(ImportExport aExport in ImportExport.AllFilters)
            {
                // Supports is a flag set, so a single filter can appear for more than one export
                // type.
                if ((aExport.Supports & nWhat) != 0)
                {
                    m_aFileFormatComboBox.Items.Add(aExport.FilterName);
                }
            }

            // Select the first format in the list.
            if (m_aFileFormatComboBox.Items.Count > 0)
            {
                m_aFileFormatComboBox.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Update the state of the UI.
        /// </summary>
        private void _UpdateState()
        {
            // Export is enabled only when a type and a format are selected and, if the account box
            // is in use, an item in it is selected too.
            bool bActive = (m_aWhatComboBox.SelectedIndex >= 0) && 
                           ((m_aAcctComboBox.Enabled == false) || (m_aAcctComboBox.SelectedIndex >= 0)) && 
                           (m_aFileFormatComboBox.SelectedIndex >= 0);
            m_aExportMenuItem.Enabled = bActive;
        }

        /// <summary>
        /// Export the entries of the given account to the given file.
        /// </summary>
        /// <param name="aExport">Import/Export interface</param>
        /// <param name="sFilename">Name of export file</param>
        /// <param name="aAcct">Source account</param>
        /// <param name="tFromSwiftDate">The earliest date, or SwiftDate.NullDate for none</param>
        /// <param name="tToSwiftDate">The latest date, or SwiftDate.NullDate for none</param>
        /// <remarks>Displays errors/warnings</remarks>
        private void _ExportStmt(ImportExport aExport, string sFilename, Acct aAcct, SwiftDate tFromSwiftDate, SwiftDate tToSwiftDate)
        {
            ArrayList vList = new ArrayList();
            // The statement fills vList with the entries in range and returns the opening balance;
            // null means there was nothing to export.
            SwiftBalance tOpen = aAcct.Stmt.Export(tFromSwiftDate, tToSwiftDate, vList);
            if (tOpen == null)
            {
                FinApplication.ShowMessage("ExportForm_NoStmtEntries");
                return;
            }
            ImportExportResult nExportResult = aExport.ExportStmt(sFilename, aAcct, tOpen, vList);
            _ShowExportResult(nExportResult, Txt.Get("ExportForm_Stmt"), sFilename, vList.Count);
        }

        /// <summary>
        /// Export the payees to the given file.
        /// </summary>
        /// <param name="aExport">Import/Export interface</param>
        /// <param name="sFilename">Name of export file</param>
        /// <remarks>Displays errors/warnings</remarks>
        private void _ExportPayees(ImportExport aExport, string sFilename)
        {
            PModel aModel = FinApplication.Model.Payees;
            ImportExportResult nExportResult = aExport.ExportPayees(sFilename, aModel);
            _ShowExportResult(nExportResult, Txt.Get("ExportForm_Payees"), sFilename, aModel.Count);
        }

        /// <summary>
        /// Export tan list to the given file.
        /// </summary>
        /// <param name="aExport">Import/Export interface</param>
        /// <param name="sFilename">Name of export file</param>
        /// <param name="aTanList">Tan list</param>
        /// <remarks>Displays errors/warnings</remarks>
        private void _ExportTanList(ImportExport aExport, string sFilename, TanList aTanList)
        {
            ImportExportResult nExportResult = aExport.ExportTanList(sFilename, aTanList);
            // A list is exported as one item, so the success message always reports a count of 1.
            _ShowExportResult(nExportResult, Txt.Get("ExportForm_TanList"), sFilename, 1);
        }

        /// <summary>
        /// Show the result of the operation to the user.
        /// </summary>
        /// <param name="nExportResult">Result code</param>
        /// <param name="sTypeName">User friendly name of the entries written, i.e., "Statement Entries"</param>
        /// <param name="sFilename">Name of export file</param>
        /// <param name="nCount">Number of entries written</param>
        private void _ShowExportResult(ImportExportResult nExportResult, string sTypeName, string sFilename, int nCount)
        {
            string sText;
            // Results not listed here produce no message at all.
            switch(nExportResult)
            {
                case ImportExportResult.Success:
                    // The localized text takes the count, type name and file name as placeholders
                    // {0}, {1} and {2}.
                    sText = string.Format(Txt.Get("ExportForm_Success"), nCount, sTypeName, sFilename);
                    FinApplication.ShowMessageBox(sText);
                    break;
                case ImportExportResult.Cancelled:
                case ImportExportResult.OtherFile:
                case ImportExportResult.BadFile:
                    FinApplication.ShowError("ExportForm_Failed");
                    break;
            }
        }
    }
}
