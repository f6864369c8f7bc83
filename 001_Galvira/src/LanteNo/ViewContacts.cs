/*
 * Shows the model's online contacts as a list with a status icon, name, bank code and user ID, and
 * lets the user add, edit, delete, import and synchronise them. OnInitComponents builds the
 * context menu, the icon table and the four cells once. OnRefreshView then reloads m_aContacts
 * from FinApplication.Model and rebuilds every row. OnSelectedIndexChanged keeps
 * m_aSelectedContact in step with the list, and the menu handlers, toolbar overrides and item
 * activation act on that field through the private underscore helpers. Actions that change
 * contacts call RefreshView afterwards, so rows and icons are recomputed from the model.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Galvira.FinModel;
using Galvira.FinTS;
using Galvira.Gosub;

namespace Galvira.LanteNo
{
  ///////////////////////////////////////////////////////////////////////////
  // ViewContacts

  internal class ViewContacts: ViewBase
  {
    /// <summary>
    /// Cell 0 shows only the icon chosen through IconIndex; the cells below are filled as Item[1]
    /// to Item[3] in OnRefreshView, in the order they are added in OnInitComponents.
    /// </summary>
    private GosubListViewCell     m_aIconCell;
    private GosubListViewCell     m_aContactNameCell;
    private GosubListViewCell     m_aBankCodeCell;
    private GosubListViewCell     m_aUserIDCell;
    /// <summary>
    /// The two items with text "-" are separators; only the Sync, Edit and Delete items are enabled
    /// or disabled, in OnContextMenuPopup.
    /// </summary>
    private ContextMenu           m_aContextMenu;
    private MenuItem              m_aEditMenuItem;
    private MenuItem              m_aDeleteMenuItem;
    private MenuItem              m_aBarMenuItem;
    private MenuItem              m_aSyncMenuItem;
    private MenuItem              m_aBar2MenuItem;
    private MenuItem              m_aFromFileMenuItem;
    private MenuItem              m_aFromCardMenuItem;

    /// <summary>
    /// Reloaded from FinApplication.Model on every refresh; rows are built in ContactsList order,
    /// so a row index is also an index into this collection.
    /// </summary>
    private OnlineContacts        m_aContacts;
    /// <summary>
    /// Contact under the current list selection, or null when nothing is selected; each handler
    /// that uses it checks for null first.
    /// </summary>
    private OnlineContact         m_aSelectedContact;


    ///////////////////////////////////////////////////////////////////////
    internal ViewContacts():
      base(ViewID.Contacts,
        FinApplication.OEM.ContactsIcon, Txt.Get("ContactsName"),
        "ViewContacts", false, true)
    {
    }
      
    // OnInitComponents

    protected override void OnInitComponents()
    {
	    m_aContextMenu = new ContextMenu();
	    m_aSyncMenuItem = new MenuItem();
	    m_aBarMenuItem = new MenuItem();
	    m_aEditMenuItem = new MenuItem();
	    m_aDeleteMenuItem = new MenuItem();
	    m_aBar2MenuItem = new MenuItem();
	    m_aFromFileMenuItem = new MenuItem();
	    m_aFromCardMenuItem = new MenuItem();

      m_aSyncMenuItem.Text = Txt.Get("ViewContacts_SyncMenu");
      m_aBarMenuItem.Text = "-";
      m_aEditMenuItem.Text = Txt.Get("Edit");
      m_aDeleteMenuItem.Text = Txt.Get("Delete");
      m_aBar2MenuItem.Text = "-";
      m_aFromFileMenuItem.Text = Txt.Get("ViewContacts_FromFile");
      m_aFromCardMenuItem.Text = Txt.Get("ViewContacts_FromCard");

      m_aContextMenu.MenuItems.Add(m_aSyncMenuItem);
      m_aContextMenu.MenuItems.Add(m_aBarMenuItem);
      m_aContextMenu.MenuItems.Add(m_aEditMenuItem);
      m_aContextMenu.MenuItems.Add(m_aDeleteMenuItem);
      m_aContextMenu.MenuItems.Add(m_aBar2MenuItem);
      m_aContextMenu.MenuItems.Add(m_aFromFileMenuItem);
      m_aContextMenu.MenuItems.Add(m_aFromCardMenuItem);

	    m_aSyncMenuItem.Click += new EventHandler(this.SyncMenuItem_Click);
	    m_aEditMenuItem.Click += new EventHandler(this.EditMenuItem_Click);
	    m_aDeleteMenuItem.Click += new EventHandler(this.DeleteMenuItem_Click);
	    m_aFromFileMenuItem.Click += new EventHandler(FromFileMenuItem_Click);
	    m_aFromCardMenuItem.Click += new EventHandler(FromCardMenuItem_Click);
      ContextMenu = m_aContextMenu;

      EmptyListText = Txt.Get("ViewContacts_Empty");

      // Icons are added in groups of three (success, warning, failure) per security medium, giving
      // 0-2 TAN list, 3-5 key file, 6-8 smart card and 9-11 Certgate; the index arithmetic in
      // OnRefreshView depends on this exact order.
      AddIcon(FinApplication.OEM.TanListSuccessIcon);
      AddIcon(FinApplication.OEM.TanListWarningIcon);
      AddIcon(FinApplication.OEM.TanListFailureIcon);

      AddIcon(FinApplication.OEM.RdhFileSuccessIcon);
      AddIcon(FinApplication.OEM.RdhFileWarningIcon);
      AddIcon(FinApplication.OEM.RdhFileFailureIcon);

      AddIcon(FinApplication.OEM.ChipSuccessIcon);
      AddIcon(FinApplication.OEM.ChipWarningIcon);
      AddIcon(FinApplication.OEM.ChipFailureIcon);

      AddIcon(FinApplication.OEM.CertgateSuccessIcon);
      AddIcon(FinApplication.OEM.CertgateWarningIcon);
      AddIcon(FinApplication.OEM.CertgateFailureIcon);

      // The icon cell is 16 wide; the name and user ID cells are Wide and ShrinkToFit, while the
      // bank code cell keeps 80 with a larger indent of 20.
      m_aIconCell = new GosubListViewCell(
        16, ContentAlignment.TopLeft, GosubListViewCellFlags.Icon);
      m_aIconCell.Indent = 2;

      m_aContactNameCell = new GosubListViewCell(
        80, ContentAlignment.TopLeft,
        GosubListViewCellFlags.Wide | GosubListViewCellFlags.ShrinkToFit);
      m_aContactNameCell.Indent = 2;

      m_aBankCodeCell = new GosubListViewCell(
        80, ContentAlignment.TopLeft, GosubListViewCellFlags.None);
      m_aBankCodeCell.Indent = 20;

      m_aUserIDCell = new GosubListViewCell(
        80, ContentAlignment.TopLeft,
        GosubListViewCellFlags.Wide | GosubListViewCellFlags.ShrinkToFit);
      m_aUserIDCell.Indent = 2;

      AddCell(m_aIconCell);
      AddCell(m_aContactNameCell);
      AddCell(m_aBankCodeCell);
      AddCell(m_aUserIDCell);
    }

    // OnActivateView

    protected override void OnActivateView()
    {
    }

    // OnRefreshView

    protected override void OnRefreshView()
    {
      m_aContacts = FinApplication.Model.Contacts;

      // fill list items

      GosubListViewItemCollection Items = BeginUpdate();
      // The list is cleared and rebuilt between BeginUpdate and EndUpdate, so no row survives from
      // the previous contents.
      Items.Clear();

      for (int iAcct = 0; iAcct < m_aContacts.ContactsList.Count; iAcct++)
      {
        OnlineContact Contact = (OnlineContact)m_aContacts.ContactsList[iAcct];

        GosubListViewItem Item = CreateItem();

        int nIconIndex = 0;
        string sMediaId = null;
        // Each case picks the success icon of its medium's group; only key files also keep
        // SecurityMediaID as a path to test below, and unknown media fall back to index 0.
        switch (Contact.SecurityMediaType)
        {
        case OnlineContactSecurityMediaType.TanList:
          nIconIndex = 0;
          break;
        case OnlineContactSecurityMediaType.KeyFile:
          nIconIndex = 3;
          sMediaId = Contact.SecurityMediaID;
          break;
        case OnlineContactSecurityMediaType.SmartCard:
          nIconIndex = 6;
          break;
        case OnlineContactSecurityMediaType.Certgate:
          nIconIndex = 9;
          break;
        default:
          nIconIndex = 0;
          break;
        }
        // Adding 1 moves to the group's warning icon, e.g. a smart card needing synchronisation
        // gets 6 + 1 = 7.
        if (Contact.State == OnlineContactState.NeedSynchronisation)
        {
          nIconIndex++;
        }

        // A key file whose path does not exist overrides both steps above with 5, the key file
        // failure icon, e.g. 4 for an unsynchronised key file becomes 5.
        if ((sMediaId != null) && (!File.Exists(sMediaId)))
        {
          nIconIndex = 5;
        }

        Item.IconIndex = nIconIndex;
        Item[1].Text = Contact.ContactName;
        Item[1].FontStyle = FontStyle.Bold;
        Item[2].Text = Contact.BankCode;
        Item[3].Text = Contact.UserID;

        Items.Add(Item);
      }

      EndUpdate();
    }

    // OnSelectedIndexChanged

    protected override void OnSelectedIndexChanged(EventArgs aEventArgs)
    {
      // SelectedIndex is negative when nothing is selected; otherwise it indexes m_aContacts in
      // the same order the rows were built.
      int nIndex = SelectedIndex;
      if (nIndex >= 0)
      {
        m_aSelectedContact = m_aContacts[nIndex];
      }
      else
      {
        m_aSelectedContact = null;
      }
      // The toolbar is updated after the field is set, so it sees the new selection.
      Controller.UpdateToolbar();
      base.OnSelectedIndexChanged(aEventArgs);
    }

    // OnNew

    protected override void OnNew()
    {
      _NewContact();
	}

    // OnSendReceiveEnabled

    protected override bool OnSendReceiveEnabled()
    {
      // Send/receive here synchronises one contact, so it needs a selection.
      return (m_aSelectedContact != null);
    }

    // OnSendReceive

    protected override void OnSendReceive()
    {
      if (m_aSelectedContact != null)
        _SyncContact(m_aSelectedContact);
    }

    // OnContextMenuPopup

    protected override void OnContextMenuPopup(EventArgs aEventArgs)
    {
      // NOTE: This method is called by  a Right-Mouse-Click as well
      // as Hold-Stylus-Down. Therefor the context menu is enabled in
      // all cases.

      bool fEnabled = (m_aSelectedContact != null);

      // Only the items acting on one contact follow the selection; the two import items stay
      // enabled even when the list is empty.
      m_aSyncMenuItem.Enabled = fEnabled;
      m_aEditMenuItem.Enabled = fEnabled;
      m_aDeleteMenuItem.Enabled = fEnabled;
    }

    // OnItemActivate

    protected override void OnItemActivate(EventArgs aEventArgs)
    {
      // Activating a row opens the contact in ShowMayEdit mode, whereas the Edit menu item opens
      // it in Edit mode.
      if (m_aSelectedContact != null)
        _ShowContact(m_aSelectedContact, BaseForm.FormMode.ShowMayEdit);
    }

    // SyncMenuItem_Click

    private void SyncMenuItem_Click(object sender, System.EventArgs e)
    {
      if (m_aSelectedContact != null)
        _SyncContact(m_aSelectedContact);
    }

    // EditMenuItem_Click

    private void EditMenuItem_Click(object sender, System.EventArgs e)
    {
      if (m_aSelectedContact != null)
        _ShowContact(m_aSelectedContact, BaseForm.FormMode.Edit);
    }

    // DeleteMenuItem_Click

    private void DeleteMenuItem_Click(object sender, System.EventArgs e)
    {
      if (m_aSelectedContact != null)
        _DeleteContact(m_aSelectedContact);
    }

    // FromFileMenuItem_Click

    private void FromFileMenuItem_Click(object sender, EventArgs e)
    {
      // FilterIndex is 1-based, so 1 selects the first filter of the localized filter string.
      OpenFileDialog FileDialog = new OpenFileDialog();
      FileDialog.Filter = Txt.Get("ViewContacts_FileFilter");
      FileDialog.FilterIndex = 1;
      DialogResult Result = FileDialog.ShowDialog();
      if (Result != DialogResult.OK) return;

      string sFileName = FileDialog.FileName;
      // Existence is checked before the wait cursor, so a missing file ends with an error and no
      // import attempt.
      if (!File.Exists(sFileName))
      {
        FinApplication.ShowError("ViewContacts_FileNotFound");
        return;
      }

      Cursor.Current = Cursors.WaitCursor;
      // The finally block restores the default cursor on every exit, including the early returns
      // and any exception from the import.
      try
      {
        // The result is the number of contacts taken from the file; 0 is reported as an unknown
        // file and the list is not refreshed.
        int nContactsAdded = 
          m_aContacts.AddContactsFromRDHFile(sFileName);
        if (nContactsAdded == 0)
        {
          FinApplication.ShowError("ViewContacts_UnknownFile");
          return;
        }
        else
        {
          RefreshView();
        }
      }
      finally
      {
        Cursor.Current = Cursors.Default;
      }
    }

    // FromCardMenuItem_Click

    private void FromCardMenuItem_Click(object sender, EventArgs e)
    {
      Cursor.Current = Cursors.WaitCursor;
      try
      {
        // make sure we have a card reader first

        int nReaderCount = FinSecurityMediaSmartCard.DetectSmartCardReaders();
        // Zero or fewer readers stops before the card is read, with an error distinct from the
        // no-card case below.
        if (nReaderCount <= 0)
        {
          FinApplication.ShowError("ViewContacts_NoCardReader");
          return;
        }

        // read contacts from card

        int nContactsAdded = 
          m_aContacts.AddContactsFromSmartCard();
        // Zero added contacts is reported as no card; any positive count refreshes the list.
        if (nContactsAdded == 0)
        {
          FinApplication.ShowError("ViewContacts_NoCard");
          return;
        }
        else
        {
          RefreshView();
        }
      }
      finally
      {
        Cursor.Current = Cursors.Default;
      }
    }

    // _NewContact

    private void _NewContact()
    {
      OnlineContactFinTSForm ContactForm = new OnlineContactFinTSForm();

      OnlineContact aContact;
      // The new contact comes back through the out parameter and is stored only on OK; any other
      // result discards it.
      DialogResult Result = ContactForm.ShowNewContactForm(out aContact);
      if (Result == DialogResult.OK)
      {
        _AddNewContact(aContact);
      }
    }

    // _AddNewContact

    private void _AddNewContact(OnlineContact aContact)
    {
      // The contact is stored and listed before the sync prompt, so it appears whether or not the
      // user syncs it.
      m_aContacts.StoreContact(aContact);
      RefreshView();

      DialogResult Result = FinApplication.ShowMessage(
        "ViewContacts_PromptSync");
      if (Result == DialogResult.OK)
        _SyncContact(aContact);
    }

    // _ShowContact

    private void _ShowContact(OnlineContact aContact,
      BaseForm.FormMode nMode)
    {
      // The wait cursor covers only the form's construction, not the time the dialog stays open.
      Cursor.Current = Cursors.WaitCursor;
      OnlineContactFinTSForm ContactForm = new OnlineContactFinTSForm();
      Cursor.Current = Cursors.Default;

      // The name is captured before the dialog because the comparison afterwards reads the same
      // aContact object; a difference is passed to the model as old and new name.
      string sContactNameOld = aContact.ContactName;

      DialogResult Result = ContactForm.ShowContactForm(
        aContact, nMode);
      if (Result == DialogResult.OK)
      {
        // contact name changed?

        if (aContact.ContactName != sContactNameOld)
        {
          FinApplication.Model.RenameContact(sContactNameOld,
            aContact.ContactName);
        }
        RefreshView();
      }
    }

    // _DeleteContact

    private void _DeleteContact(OnlineContact aContact)
    {
      // The prompt is formatted with the contact's name and bank code; only an OK answer removes
      // the contact.
      string sMessage = string.Format(
        Txt.Get("ViewContacts_PromptDelete"),
        aContact.ContactName, aContact.BankCode);
      DialogResult Result = FinApplication.ShowMessageBox(sMessage);
      if (Result == DialogResult.OK)
      {
        m_aContacts.Remove(aContact);
        RefreshView();
      }
    }

    // _SyncContact

    private void _SyncContact(OnlineContact aContact)
    {
      // Refreshing after Controller.Sync recomputes the row's icon from the contact's State after
      // the sync.
      Controller.Sync(aContact, Txt.Get("ViewContacts_Sync"));
      RefreshView();
    }
  }
}
