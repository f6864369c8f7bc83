/*
 * Runs a modal dialog that imports statements, payees or TAN lists from a file through one of the
 * model's import filters. Import fills the account and TAN-list name lists, preselects choices and
 * shows the dialog. Changing the kind of import rebinds the second combo box and refills the
 * format list with the filters that support that kind. _UpdateState enables the Import menu item
 * only when every needed choice is made. Clicking Import checks those choices, asks for a file and
 * hands it to the matching _Import helper, which runs the filter, saves the target if any records
 * were accepted, and reports counts.
 */
namespace Galvira.LanteNo {
  using System;
  using System.Drawing;
  using System.Collections;
  using System.Windows.Forms;
  using Galvira.Gosub;

  internal class ImportForm : LayoutForm {

    private GosubTextHeader m_aTextHeader;
    private System.Windows.Forms.Label m_aWhatLabel;
    private System.Windows.Forms.ComboBox m_aWhatComboBox;
    private System.Windows.Forms.Label m_aAcctLabel;
    private System.Windows.Forms.ComboBox m_aAcctComboBox;
    private System.Windows.Forms.Label m_aFileFormatLabel;
    private System.Windows.Forms.ComboBox m_aFileFormatComboBox;
    private System.Windows.Forms.Label m_aDuplicatesLabel;
    private System.Windows.Forms.ComboBox m_aDuplicatesComboBox;
    private System.Windows.Forms.MainMenu m_aMainMenu;
    private System.Windows.Forms.MenuItem m_aDoneMenuItem;
    private System.Windows.Forms.MenuItem m_aImportMenuItem;
    private OpenFileDialog m_aOpenFileDialog;
    /// <summary>
    /// Name lists bound as DataSource to the account combo box; they are refilled on each Import
    /// call, so they always reflect the current model.
    /// </summary>
    private ArrayList m_vsAccts;
    /// <summary>
    /// TAN list numbers, bound to the same combo box when a TAN list import is chosen.
    /// </summary>
    private ArrayList m_vsTanLists;

    internal ImportForm() : base(false) {
      _InitComponents();

      m_aOpenFileDialog = new OpenFileDialog();
      m_vsAccts = new ArrayList();
      m_vsTanLists = new ArrayList();
    }

    /// <summary>
    /// The lists are refilled before selecting the first kind, so any rebinding that follows uses
    /// current data.
    /// </summary>
    internal DialogResult Import(Galvira.FinModel.Acct aCurrentAcct) {
      m_vsAccts.Clear();
      foreach (Galvira.FinModel.Acct aAcct in FinApplication.Model.Accts.AcctsList) {
        m_vsAccts.Add(aAcct.AcctName);
      }
      m_vsTanLists.Clear();
      foreach (Galvira.FinModel.TanList aTanList in FinApplication.Model.TanLists.TanListsList) {
        m_vsTanLists.Add(aTanList.Number);
      }
      // Changing the selected index raises SelectedIndexChanged, which runs _SelectWhat and binds
      // the lists; the index does not change if it was already 0.
      m_aWhatComboBox.SelectedIndex = 0;
      if (aCurrentAcct != null) {
        // Preselects the current account by name; a null account leaves the combo box as it is.
        m_aAcctComboBox.Text = aCurrentAcct.AcctName;
      }
      m_aDuplicatesComboBox.SelectedIndex = 0;
      _UpdateState();
      return ShowDialog();
    }

    /// <summary>
    /// Calls the controller's KeepAlive and hides the GosubSIP panel each time the dialog becomes
    /// active.
    /// </summary>
    protected override void OnActivated(EventArgs e) {
      FinApplication.Controller.KeepAlive();
      GosubSIP.Hide();
      base.OnActivated(e);
    }

    protected override void OnGotFocus(EventArgs e) {
      m_aWhatComboBox.Focus();
      base.OnGotFocus(e);
    }

    private void TextHeader_Help(object sender, System.EventArgs e) {
      GosubShell.ShowHelp(FinApplication.OEM.AppBaseName+".htm#ImportForm");
    }

    /// <summary>
    /// Rebinds the combo boxes for the new kind first, so _UpdateState reads the refreshed
    /// selections.
    /// </summary>
    private void WhatComboBox_SelectedIndexChanged(object sender, System.EventArgs e) {
      Galvira.FinModel.ImportExportSupports eWhat = _GetWhat();
      _SelectWhat(eWhat);
      _UpdateState();
    }

    private void AcctComboBox_SelectedIndexChanged(object sender, System.EventArgs e) {
      _UpdateState();
    }

    private void FileFormatComboBox_SelectedIndexChanged(object sender, System.EventArgs e) {
      _UpdateState();
    }

    private void DoneMenuItem_Click(object sender, System.EventArgs e) {
      this.DialogResult = DialogResult.OK;
    }

    private void ImportMenuItem_Click(object sender, System.EventArgs e) {
      // The filter is looked up by its display name; any failed check below only beeps and keeps
      // the dialog open.
      Galvira.FinModel.ImportExport aFilter = Galvira.FinModel.ImportExport.GetFilter(m_aFileFormatComboBox.Text);
      if (aFilter == null) {
        GosubSound.DefaultBeep();
        return;
      }
      Galvira.FinModel.ImportExportSupports eWhat = _GetWhat();

      Galvira.FinModel.Acct aAcct = null;
      if (eWhat == Galvira.FinModel.ImportExportSupports.ImportStmt) {
        aAcct = FinApplication.Model.Accts.GetAcctByName(m_aAcctComboBox.Text);
        if (aAcct == null) {
          GosubSound.DefaultBeep();
          return;
        }
      }

      Galvira.FinModel.TanList aTanList = null;
      if (eWhat == Galvira.FinModel.ImportExportSupports.ImportTanList) {
        // In TAN list mode the account combo box shows TAN list numbers, so its text is used to
        // find the list.
        int nTanListAt = FinApplication.Model.TanLists.FindTanList(m_aAcctComboBox.Text);
        if (nTanListAt < 0) {
          GosubSound.DefaultBeep();
          return;
        }
        aTanList = FinApplication.Model.TanLists[nTanListAt];
      }

      int nDuplicatesAt = m_aDuplicatesComboBox.SelectedIndex;
      if (nDuplicatesAt < 0) {
        GosubSound.DefaultBeep();
        return;
      }
      // Index 0 is the "Ignore" entry and index 1 is "Add", matching the order the items were
      // added in _InitComponents.
      bool fAddDuplicates = (nDuplicatesAt == 0) ? false : true;

      m_aOpenFileDialog.Filter = aFilter.FileDialogFilter;
      m_aOpenFileDialog.FilterIndex = 1;
      // Only Cancel aborts; any other result goes on to import the chosen file.
      DialogResult nDialogResult = m_aOpenFileDialog.ShowDialog();
      if (nDialogResult == DialogResult.Cancel) {
        return;
      }

      // The wait cursor is reset in finally, so it is restored even when an import throws.
      Cursor.Current = Cursors.WaitCursor;
      try {
        switch (eWhat) {
          case Galvira.FinModel.ImportExportSupports.ImportStmt: {
            _ImportStmt(
              aFilter,
              m_aOpenFileDialog.FileName,
              fAddDuplicates,
              aAcct
            );
            break;
          }
          case Galvira.FinModel.ImportExportSupports.ImportPayees: {
            _ImportPayees(
              aFilter,
              m_aOpenFileDialog.FileName,
              fAddDuplicates
            );
            break;
          }
          case Galvira.FinModel.ImportExportSupports.ImportTanList: {
            _ImportTanList(
              aFilter,
              m_aOpenFileDialog.FileName,
              fAddDuplicates,
              aTanList
            );
            break;
          }
          default: {
            GosubSound.DefaultBeep();
            break;
          }
        }
      }
      catch (Exception aException) {
        // Exceptions are traced and not rethrown, so a failed import leaves the dialog open and
        // shows no result message.
        FinApplication.TraceException(aException, "ImportMenuItem_Click");
      }
      finally {
        Cursor.Current = Cursors.Default;
      }
    }

    private void _InitComponents() {
      this.m_aTextHeader = new Galvira.Gosub.GosubTextHeader();
      this.m_aWhatLabel = new System.Windows.Forms.Label();
      this.m_aWhatComboBox = new System.Windows.Forms.ComboBox();
      this.m_aAcctLabel = new System.Windows.Forms.Label();
      this.m_aAcctComboBox = new System.Windows.Forms.ComboBox();
      this.m_aFileFormatLabel = new System.Windows.Forms.Label();
      this.m_aFileFormatComboBox = new System.Windows.Forms.ComboBox();
      this.m_aDuplicatesLabel = new System.Windows.Forms.Label();
      this.m_aDuplicatesComboBox = new System.Windows.Forms.ComboBox();
      this.m_aMainMenu = new System.Windows.Forms.MainMenu();
      this.m_aDoneMenuItem = new System.Windows.Forms.MenuItem();
      this.m_aImportMenuItem = new System.Windows.Forms.MenuItem();

      this.m_aDoneMenuItem.Text = Txt.Get("Done");
      this.m_aImportMenuItem.Text = Txt.Get("ImportForm_ImportButton");
      this.m_aMainMenu.MenuItems.Add(this.m_aDoneMenuItem);
      this.m_aMainMenu.MenuItems.Add(this.m_aImportMenuItem);

      Font aFormFont = new Font("Tahoma", 8.0F, FontStyle.Regular);

      this.MinimizeBox = false;
      this.Text =
        FinApplication.Caption;
      this.Menu = m_aMainMenu;
      this.Font = aFormFont;

      this.m_aTextHeader.Text = Txt.Get("ImportForm_Header");
      this.m_aTextHeader.HelpButton  = true;
      this.m_aWhatLabel.Text = Txt.Get("ImportForm_WhatLabel");
      this.m_aWhatLabel.TextAlign = ContentAlignment.MiddleLeft;
      this.m_aWhatLabel.Font = aFormFont;
      this.m_aWhatComboBox.Font = aFormFont;
      this.m_aWhatComboBox.Items.Add(Txt.Get("ImportForm_Stmt"));
      this.m_aWhatComboBox.Items.Add(Txt.Get("ImportForm_Payees"));
      this.m_aWhatComboBox.Items.Add(Txt.Get("ImportForm_TanList"));
      this.m_aAcctLabel.Text = Txt.Get("ImportForm_AcctLabel");
      this.m_aAcctLabel.TextAlign = ContentAlignment.MiddleLeft;
      this.m_aAcctLabel.Font = aFormFont;
      this.m_aAcctComboBox.Font = aFormFont;
      this.m_aFileFormatLabel.Text = Txt.Get("ImportForm_FileFormatLabel");
      this.m_aFileFormatLabel.TextAlign = ContentAlignment.MiddleLeft;
      this.m_aFileFormatLabel.Font = aFormFont;
      this.m_aFileFormatComboBox.Font = aFormFont;
      this.m_aDuplicatesLabel.Text = Txt.Get("ImportForm_DuplicatesLabel");
      this.m_aDuplicatesLabel.TextAlign = ContentAlignment.MiddleLeft;
      this.m_aDuplicatesLabel.Font = aFormFont;
      this.m_aDuplicatesComboBox.Font = aFormFont;
      this.m_aDuplicatesComboBox.Items.Add(Txt.Get("ImportForm_Ignore"));
      this.m_aDuplicatesComboBox.Items.Add(Txt.Get("ImportForm_Add"));

      this.m_aTextHeader.Parent = this;
      this.m_aWhatLabel.Parent = this;
      this.m_aWhatComboBox.Parent = this;
      this.m_aAcctLabel.Parent = this;
      this.m_aAcctComboBox.Parent = this;
      this.m_aFileFormatLabel.Parent = this;
      this.m_aFileFormatComboBox.Parent = this;
      this.m_aDuplicatesLabel.Parent = this;
      this.m_aDuplicatesComboBox.Parent = this;

      this.m_aTextHeader.Help += new EventHandler(TextHeader_Help);
      this.m_aWhatComboBox.SelectedIndexChanged += new EventHandler(WhatComboBox_SelectedIndexChanged);
      this.m_aAcctComboBox.SelectedIndexChanged += new EventHandler(AcctComboBox_SelectedIndexChanged);
      this.m_aFileFormatComboBox.SelectedIndexChanged += new EventHandler(FileFormatComboBox_SelectedIndexChanged);
      this.m_aDoneMenuItem.Click += new EventHandler(DoneMenuItem_Click);
      this.m_aImportMenuItem.Click += new EventHandler(ImportMenuItem_Click);
    }

    /// <summary>
    /// Fixed pixel layout: each label is 8 px from the left and 72 px wide, each combo box starts
    /// at x 88, rows are 24 px apart starting at y 32, and labels sit 3 px lower so their text
    /// lines up with the combo boxes.
    /// </summary>
    internal override void OnLayout(int nWidth, int nHeight) {
      m_aTextHeader.Bounds = new Rectangle(0, 0, nWidth, 24);
      m_aWhatLabel.Bounds = new Rectangle(8, 35, 72, 13);
      m_aWhatComboBox.Bounds = new Rectangle(88, 32, 144, 20);
      m_aAcctLabel.Bounds = new Rectangle(8, 59, 72, 13);
      m_aAcctComboBox.Bounds = new Rectangle(88, 56, 144, 20);
      m_aFileFormatLabel.Bounds = new Rectangle(8, 83, 72, 13);
      m_aFileFormatComboBox.Bounds = new Rectangle(88, 80, 144, 20);
      m_aDuplicatesLabel.Bounds = new Rectangle(8, 107, 72, 13);
      m_aDuplicatesComboBox.Bounds = new Rectangle(88, 104, 96, 20);
    }

    /// <summary>
    /// Maps the combo box position to the import kind; no selection (-1) or any other index gives
    /// None.
    /// </summary>
    private Galvira.FinModel.ImportExportSupports _GetWhat() {
      Galvira.FinModel.ImportExportSupports eWhat
        = Galvira.FinModel.ImportExportSupports.None;
      switch (m_aWhatComboBox.SelectedIndex) {
        case 0: {
          eWhat = Galvira.FinModel.ImportExportSupports.ImportStmt;
          break;
        }
        case 1: {
          eWhat = Galvira.FinModel.ImportExportSupports.ImportPayees;
          break;
        }
        case 2: {
          eWhat = Galvira.FinModel.ImportExportSupports.ImportTanList;
          break;
        }
      }
      return eWhat;
    }

    /// <summary>
    /// Payee imports need no target, so the second combo box is disabled and unbound; _UpdateState
    /// then ignores its selection.
    /// </summary>
    private void _SelectWhat(Galvira.FinModel.ImportExportSupports nWhat) {
      switch (nWhat) {
        case Galvira.FinModel.ImportExportSupports.ImportStmt: {
          this.m_aAcctLabel.Text = Txt.Get("ImportForm_AcctLabel");
          this.m_aAcctComboBox.Enabled = true;
          this.m_aAcctComboBox.DataSource = m_vsAccts;
          break;
        }
        case Galvira.FinModel.ImportExportSupports.ImportPayees: {
          this.m_aAcctLabel.Text = Txt.Get("ImportForm_AcctLabel");
          this.m_aAcctComboBox.Enabled = false;
          this.m_aAcctComboBox.DataSource = null;
          break;
        }
        case Galvira.FinModel.ImportExportSupports.ImportTanList: {
          this.m_aAcctLabel.Text = Txt.Get("ImportForm_TanListLabel");
          this.m_aAcctComboBox.Enabled = true;
          this.m_aAcctComboBox.DataSource = m_vsTanLists;
          break;
        }
      }

      m_aFileFormatComboBox.Items.Clear();
      foreach (
        Galvira.FinModel.ImportExport aFilter
        in Galvira.FinModel.ImportExport.AllFilters
      ) {
        // Supports is tested as a flag set, so a filter that handles several kinds appears under
        // each of them.
        if ((aFilter.Supports & nWhat) != 0) {
          m_aFileFormatComboBox.Items.Add(aFilter.FilterName);
        }
      }
      // The first matching format is selected automatically; if no filter supports the kind, the
      // list stays empty and Import stays disabled.
      if (m_aFileFormatComboBox.Items.Count
        > 0) {
        m_aFileFormatComboBox.SelectedIndex = 0;
      }
    }

    /// <summary>
    /// The duplicates choice is not checked here; ImportMenuItem_Click checks it separately and
    /// beeps if nothing is selected.
    /// </summary>
    private void _UpdateState() {
      m_aImportMenuItem.Enabled =
        m_aWhatComboBox.SelectedIndex >= 0
        && (! m_aAcctComboBox.Enabled || m_aAcctComboBox.SelectedIndex >= 0)
        && m_aFileFormatComboBox.SelectedIndex >= 0
        ;
    }

    private void _ImportStmt(
      Galvira.FinModel.ImportExport aImport,
      string sFilename,
      bool fAddDuplicates,
      Galvira.FinModel.Acct aAcct
    ) {
      int nAccepted = 0;
      int nRejected = 0;
      Galvira.FinModel.ImportExportResult nImportResult =  aImport.ImportStmt(
        sFilename,
        aAcct,
        fAddDuplicates,
        out nAccepted,
        out nRejected
      );
      // The account statement is saved only when at least one record was accepted; a run that
      // accepts nothing changes nothing on disk.
      if (nAccepted> 0) {
        aAcct.Stmt.Save();
      }
      _ShowImportResult(nImportResult, Txt.Get("ImportForm_Stmt"), nAccepted, nRejected);
    }

    private void _ImportPayees(
      Galvira.FinModel.ImportExport aImport,
      string sFilename,
      bool fAddDuplicates
    ) {
      int nAccepted = 0;
      int nRejected = 0;
      Galvira.FinModel.Payees aPayees = FinApplication.Model.Payees;
      Galvira.FinModel.ImportExportResult nImportResult = aImport.ImportPayees(
        sFilename,
        aPayees,
        fAddDuplicates,
        out nAccepted,
        out nRejected
      );
      if (nAccepted > 0) {
        aPayees.Save();
      }
      _ShowImportResult(nImportResult, Txt.Get("ImportForm_Payees"), nAccepted, nRejected);
    }
   
    private void _ImportTanList(
      Galvira.FinModel.ImportExport aImport,
      string sFilename,
      bool fAddDuplicates,
      Galvira.FinModel.TanList aTanList
    ) {
      int nAccepted = 0;
      int nRejected = 0;
      Galvira.FinModel.ImportExportResult nImportResult =  aImport.ImportTanList(
        sFilename,
        aTanList,
        fAddDuplicates,
        out nAccepted,
        out nRejected
      );
      if (nAccepted > 0) {
        aTanList.Save();
      }
      _ShowImportResult(nImportResult, Txt.Get("ImportForm_TanList"), nAccepted, nRejected);
    }

    /// <summary>
    /// The localized format strings receive the type name, the accepted count and the rejected
    /// count as arguments 0, 1 and 2.
    /// </summary>
    private void _ShowImportResult(
      Galvira.FinModel.ImportExportResult nImportResult,
      string sTypeName,
      int nAccepted,
      int nRejected
    ) {
      string sMessage;
      switch (nImportResult) {
        // Only Success and BadFile produce a message; any other result ends the import without a
        // message.
        case Galvira.FinModel.ImportExportResult.Success: {
          sMessage = string.Format(
            Txt.Get("ImportForm_Success"),
            sTypeName,
            nAccepted,
            nRejected
          );
          FinApplication.ShowMessageBox(sMessage);
          break;
        }
        case Galvira.FinModel.ImportExportResult.BadFile: {
          sMessage = string.Format(
            Txt.Get("ImportForm_BadFile"),
            sTypeName,
            nAccepted,
            nRejected
          );
          FinApplication.ShowErrorBox(sMessage);
          break;
        }
      }
    }
  }
}
