/*
 * Runs the dialog for creating or editing a FinTS online contact. The constructor builds a fixed
 * set of form items, and ShowNewContactForm or ShowContactForm fill the TAN procedure lists before
 * calling ShowForm. The overridden OnFillDefaults, OnFillValues and OnFormOK hooks fill the items
 * and then validate them into a contact. m_aContact is null in new mode and holds the edited
 * contact otherwise, and this decides whether a bank code change starts automatic setup. For a
 * complete 8-digit code in new mode, the form tries the online lookup in _Ikea first, then falls
 * back to the local bank file through _AdjustForm.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.IO;
using System.Security.Cryptography;
using System.Windows.Forms;

using Galvira.FinModel;
using Galvira.FinTS;
using Galvira.FinTS.Banks;

using Galvira.Gosub;
using Galvira.BrinoFen;

namespace Galvira.LanteNo
{
	//==========================================================================

	internal class OnlineContactFinTSForm : BaseForm
	{
		//-----------------------------------------------------------------------

		private static readonly char[] g_vchInvalidChars = new char[] {
			'"', '<', '>', '|', '\\', '/', ';', ':'
		};

		/// <summary>
		/// Display texts for the version choice. Their order matches indices 0 to 3, which
		/// _GetVersion and _SetVersion map to 201, 210, 220 and 300.
		/// </summary>
		const string HBCI201 = "HBCI 2.0.1";
		const string HBCI210 = "HBCI 2.1";
		const string HBCI220 = "HBCI 2.2";
		const string HBCI300 = "FinTS 3.0";

		//-----------------------------------------------------------------------

#pragma warning disable 0169
		private readonly string PROTOCOLFINTSPINTAN = Txt.Get("ContactForm_FinTSPinTan");
		private readonly string PROTOCOLFINTSRDH = Txt.Get("ContactForm_FinTSRDH");
		private readonly string PROTOCOLFINTSDDV = Txt.Get("ContactForm_FinTSDDV");

		/// <summary>
		/// Names for the TAN procedure choice. _ResetTanProcs puts the classic entry at index 0
		/// with a null ID, and the indexed entry is added with the ID "iTAN".
		/// </summary>
		private readonly string TANPROCCLASSIC = Txt.Get("ContactForm_ClassicTan");
		private readonly string TANPROCINDEXED = Txt.Get("ContactForm_IndexedTan");
#pragma warning restore

		//-----------------------------------------------------------------------

		private GosubFormItem m_aContactNameFormItem;
		private GosubFormItem m_aUserSubHeader;
		private GosubFormItem m_aBankCodeFormItem;
		private GosubFormItem m_aUserIDFormItem;
		private GosubFormItem m_aPinFormItem;
		private GosubFormItem m_aCustomerIDFormItem;
		private GosubFormItem m_aProtocolSubHeader;
		private GosubFormItem m_aProtocolFormItem;
		private GosubFormItem m_aVersionFormItem;
		private GosubFormItem m_aCommAddressFormItem;
		private GosubFormItem m_aTanProcFormItem;
		private GosubFormItem m_aSecurityMediaFormItem;

		/// <summary>
		/// Contact being edited. It stays null while a new contact is entered until OnFormOK
		/// creates one, and the bank code handler uses this to tell new mode from edit mode.
		/// </summary>
		private OnlineContact m_aContact;
		private FinBanksFile m_aFinBanksFile;
		/// <summary>
		/// Server entry that _AdjustForm found in the local bank file for the current bank code. It
		/// is null when the code is unknown.
		/// </summary>
		private FinBanksServer m_aServer;
		/// <summary>
		/// Protocol last chosen by _SetProtocol. OnFormOK passes it to NewContact when it creates a
		/// contact.
		/// </summary>
		private OnlineContactProtocol m_nProtocol;
		/// <summary>
		/// Last complete bank code handled by the text-changed handler, so repeated change events
		/// for the same code do not repeat the lookup and question.
		/// </summary>
		private String m_sBankCode;
		/// <summary>
		/// Parallel lists: entry i of m_vTanProcIDs is the procedure ID shown as entry i of
		/// m_vTanProcNames. The names list is the TAN item's drop-down list, so it is refilled in
		/// place and never replaced.
		/// </summary>
		private ArrayList m_vTanProcIDs;
		private ArrayList m_vTanProcNames;

		//-----------------------------------------------------------------------

		internal OnlineContactFinTSForm()
			: base(Txt.Get("Contact"), "OnlineContactFinTSForm", false)
		{
			// If the bank file is missing or fails to load, m_aFinBanksFile stays null and
			// _AdjustForm skips every local bank lookup.
			try {
				String sDataPath = Path.Combine(FinApplication.AppPath, "FinBanks.dat");

				m_aFinBanksFile = new FinBanksFile();
				m_aFinBanksFile.Load(sDataPath);
			}
			catch (Exception) {
				m_aFinBanksFile = null;
			}

			// Created before the TAN item is set up, because m_vTanProcNames is attached to it
			// below as DropDownTexts.
			m_vTanProcIDs = new ArrayList();
			m_vTanProcNames = new ArrayList();

			m_aContactNameFormItem = new GosubFormItem();
			m_aUserSubHeader = new GosubFormItem();
			m_aBankCodeFormItem = new GosubFormItem();
			m_aUserIDFormItem = new GosubFormItem();
			m_aPinFormItem = new GosubFormItem();
			m_aCustomerIDFormItem = new GosubFormItem();
			m_aProtocolSubHeader = new GosubFormItem();
			m_aProtocolFormItem = new GosubFormItem();
			m_aVersionFormItem = new GosubFormItem();
			m_aCommAddressFormItem = new GosubFormItem();
			m_aTanProcFormItem = new GosubFormItem();
			m_aSecurityMediaFormItem = new GosubFormItem();

			m_aContactNameFormItem.Label = Txt.Get("ContactName");
			m_aContactNameFormItem.Mandatory = true;
			m_aContactNameFormItem.MaxLength = 30;
			m_aContactNameFormItem.ItemCase = GosubFormItemCase.Title;

			m_aUserSubHeader.Label = Txt.Get("ContactForm_UserSubHeader");
			m_aUserSubHeader.ItemType = GosubFormItemType.Label;

			m_aBankCodeFormItem.Label = Txt.Get("ContactForm_BankCodeLabel");
			m_aBankCodeFormItem.Mandatory = true;
			// The bank code must be exactly 8 digits. The TextChanged handler also waits for that
			// length before looking anything up.
			m_aBankCodeFormItem.MinLength = 8;
			m_aBankCodeFormItem.MaxLength = 8;
			m_aBankCodeFormItem.Charset = "0123456789";
			// Offers bank codes used before; OnFormOK adds each confirmed code to this memo.
			m_aBankCodeFormItem.DropDownTexts = FinApplication.Model.Memos.BankCodeMemo;

			m_aUserIDFormItem.Label = Txt.Get("ContactForm_UserIDLabel");
			m_aUserIDFormItem.Mandatory = true;
			m_aUserIDFormItem.MaxLength = 30;

			m_aPinFormItem.Label = Txt.Get("ContactForm_PinLabel");
			m_aPinFormItem.ItemType = GosubFormItemType.Password;
			// Default PIN length limit. _Ikea may replace it with the bank's PIN length, and
			// _ResetForm restores 99.
			m_aPinFormItem.MaxLength = 99;

			m_aCustomerIDFormItem.Label = Txt.Get("ContactForm_CustomerIDLabel");
			m_aCustomerIDFormItem.MaxLength = 30;

			m_aProtocolSubHeader.Label = Txt.Get("ContactForm_ProtocolSubHeader");
			m_aProtocolSubHeader.ItemType = GosubFormItemType.Label;

			m_aProtocolFormItem.Label = Txt.Get("ContactForm_ProtocolLabel");
			m_aProtocolFormItem.ItemType = GosubFormItemType.Text;
			// The protocol item is display only; _SetProtocol writes its text.
			m_aProtocolFormItem.Text = PROTOCOLFINTSPINTAN;
			m_aProtocolFormItem.Enabled = false;

			m_aVersionFormItem.Label = Txt.Get("ContactForm_VersionLabel");
		    m_aVersionFormItem.ItemType = GosubFormItemType.Choice;
		    m_aVersionFormItem.DropDownTexts = new String [] {
				HBCI201, HBCI210, HBCI220, HBCI300
			};

			m_aCommAddressFormItem.Label = Txt.Get("ContactForm_CommAddressLabel");
			m_aCommAddressFormItem.Mandatory = true;
			m_aCommAddressFormItem.MaxLength = 256;

			m_aTanProcFormItem.Label = Txt.Get("ContactForm_TanProcLabel");
			m_aTanProcFormItem.ItemType = GosubFormItemType.Choice;
			m_aTanProcFormItem.Mandatory = true;
			m_aTanProcFormItem.Enabled = true;
			// Shares the names list, so changes made by _ResetTanProcs and the Show methods show
			// up in this choice.
			m_aTanProcFormItem.DropDownTexts = m_vTanProcNames;

			m_aSecurityMediaFormItem.Label = Txt.Get("ContactForm_SecurityMediaLabel");
			m_aSecurityMediaFormItem.ItemType = GosubFormItemType.Text;
			m_aSecurityMediaFormItem.Enabled = false;

			//-----------------------------------------------------------------------

			m_aBankCodeFormItem.TextChanged +=
				new EventHandler(BankCodeFormItem_TextChanged);

			//-----------------------------------------------------------------------

			AddFormItem(m_aContactNameFormItem);
			AddFormItem(m_aUserSubHeader);
			AddFormItem(m_aBankCodeFormItem);
			AddFormItem(m_aUserIDFormItem);
			AddFormItem(m_aPinFormItem);
			AddFormItem(m_aCustomerIDFormItem);
			AddFormItem(m_aProtocolSubHeader);
			AddFormItem(m_aProtocolFormItem);
			AddFormItem(m_aVersionFormItem);
			AddFormItem(m_aCommAddressFormItem);
			AddFormItem(m_aTanProcFormItem);
			AddFormItem(m_aSecurityMediaFormItem);
		}

		//-----------------------------------------------------------------------

		internal DialogResult ShowNewContactForm(out OnlineContact aContact)
		{
			// Both the out value and the field start null, so a cancelled dialog returns no
			// contact and the form runs in new mode.
			aContact = null;

			m_aContact = null;

			_ResetForm();
			_ResetTanProcs();

			// A new contact offers exactly two choices: classic at index 0 and indexed TAN (ID
			// "iTAN") at index 1.
			m_vTanProcIDs.Add((String) "iTAN");
			m_vTanProcNames.Add((String) TANPROCINDEXED);

			// The PIN field is editable only when FinApplication.Model.HasPassword is true.
			m_aPinFormItem.Enabled = (Boolean) FinApplication.Model.HasPassword;

			DialogResult nResult = ShowForm(FormMode.New);

			if (nResult == DialogResult.OK) {
				// OnFormOK set m_aContact to the new contact when the user confirmed.
				aContact = m_aContact;
			}

			//-------------------------------------------------------------------

			return nResult;
		}

		//-----------------------------------------------------------------------

		internal DialogResult ShowContactForm(
			OnlineContact aContact, FormMode nFormMode)
		{
			m_aContact = aContact;

			// Applies bank-specific labels for the stored bank code. This may show a message box
			// if the code is not in the bank file.
			_AdjustForm(m_aContact.BankCode);
			_ResetTanProcs();

			// Procedures reported by the contact are appended after the classic entry. If it
			// reports none, indexed TAN is offered as in new mode.
			if (m_aContact.GetSupportedTanProcedures(m_vTanProcIDs, m_vTanProcNames) == 0) {
				m_vTanProcIDs.Add((String) "iTAN");
				m_vTanProcNames.Add((String) TANPROCINDEXED);
			}

			m_aPinFormItem.Enabled = (Boolean) FinApplication.Model.HasPassword;

			DialogResult nResult = ShowForm(nFormMode);

			return nResult;
		}

		//-----------------------------------------------------------------------

		protected override void OnFillDefaults()
		{
			// Uses the first default name that no existing contact has.
			m_aContactNameFormItem.Text = _CreateNewContactName();

			_SetProtocol(OnlineContactProtocol.FinTSTAN1,
				OnlineContactSecurityMediaType.TanList);
			// Version 220 selects choice index 2, "HBCI 2.2".
			_SetVersion(220);
			m_aCommAddressFormItem.Text = "https://";

			// Choice 0 is the classic TAN entry added by _ResetTanProcs.
			m_aTanProcFormItem.Choice = 0;
		}

		//-----------------------------------------------------------------------

		protected override void OnFillValues()
		{
			m_aContactNameFormItem.Text = m_aContact.ContactName;
			m_aBankCodeFormItem.Text = m_aContact.BankCode;
			m_aUserIDFormItem.Text = m_aContact.UserID;
			m_aPinFormItem.Text = m_aContact.Pin;
			m_aCustomerIDFormItem.Text = m_aContact.CustomerID;
			_SetProtocol(m_aContact.Protocol, m_aContact.SecurityMediaType);
			_SetVersion(m_aContact.Version);
			m_aCommAddressFormItem.Text = m_aContact.Internet;
			// An empty or unknown stored procedure falls back to choice 0, the classic entry.
			m_aTanProcFormItem.Choice = _TanProcToChoice(m_aContact.TanProcedure);
			m_aSecurityMediaFormItem.Text = m_aContact.SecurityMediaID;
		}

		//-----------------------------------------------------------------------

		protected override void OnFormOK(CancelEventArgs e)
		{
			// A null trim result counts as a missing name. Names longer than 30 characters are
			// rejected here as well as by the item's MaxLength.
			String sNewContactName = Model.Trim(m_aContactNameFormItem.Text);

			if (sNewContactName == null || sNewContactName.Length > 30) {
				FinApplication.ShowError("ContactForm_NoContactName");
				e.Cancel = true;
				return;
			}

			// Any character from g_vchInvalidChars, such as a slash or colon, makes the name
			// invalid.
			if (sNewContactName.IndexOfAny(g_vchInvalidChars) >= 0) {
				FinApplication.ShowError("ContactForm_BadContactName");
				e.Cancel = true;
				return;
			}

			OnlineContact aOldContact =
				FinApplication.Model.Contacts.FindContact(sNewContactName);

			// A matching name is a duplicate only if it belongs to another contact. When a contact
			// is edited and keeps its name, FindContact returns that same object, which is
			// compared by reference.
			if (aOldContact != null && ((Object) aOldContact) != ((Object) m_aContact)) {
				FinApplication.ShowError("ContactForm_DupeContact");
				e.Cancel = true;
				return;
			}

			String sCommAddress = Model.Trim(m_aCommAddressFormItem.Text);

			OnlineContact aContact = m_aContact;

			if (aContact == null) {
				// In new mode the contact is created only now, after every check has passed, using
				// the protocol last set by _SetProtocol.
				aContact = FinApplication.Model.Contacts.NewContact(m_nProtocol);
			}

			aContact.ContactName = sNewContactName;
			aContact.BankCode = m_aBankCodeFormItem.Text;
			aContact.UserID = m_aUserIDFormItem.Text;
			aContact.Pin = m_aPinFormItem.Text;
			aContact.CustomerID = m_aCustomerIDFormItem.Text;
			aContact.Internet = sCommAddress;

			// A disabled item leaves the contact's existing value alone. _SetProtocol enables the
			// TAN choice only for PIN/TAN.
			if (m_aTanProcFormItem.Enabled) {
				// Choice 0 maps to a null procedure ID, meaning classic TAN.
				aContact.TanProcedure = _ChoiceToTanProc(m_aTanProcFormItem.Choice);
			}

			if (m_aVersionFormItem.Enabled) {
				aContact.Version = _GetVersion();
			}

			m_aContact = aContact;

			// Stores the bank code so later forms offer it in the drop-down.
			FinApplication.Model.Memos.BankCodeMemo.Add(m_aContact.BankCode);
		}

		//-----------------------------------------------------------------------
		// private:

		private void BankCodeFormItem_TextChanged(object sender, EventArgs e)
		{
			if (m_aContact != null) {
				// This form is in edit mode (as opposed to new contact mode) so
				// there is not reason to mess with the other items.

				return;
			}

			String sBankCode = Model.Trim(m_aBankCodeFormItem.Text);

			if (sBankCode == null || sBankCode.Length != 8) {
				// Wait until a bank code of the right format is present.

				return;
			}

			// Only look up bank code settings, if it has really changed

			if (m_sBankCode == sBankCode) {
				return;
			}

			// Stored before asking, so the next change event with the same code does not ask
			// again, even if the user said no.
			m_sBankCode = sBankCode;

			//-------------------------------------------------------------------

			if (FinApplication.ShowMessageBox("Sollen die Zugangsdaten für die BLZ "
				+ m_sBankCode + " jetzt automatisch online ermittelt werden?")
				== DialogResult.Yes)
			{
				// _Ikea returns true only after a successful online request has filled the items.
				// Otherwise setup continues from the local bank file.
				if (_Ikea(m_sBankCode)) {
					// Perfect! No manual configuration needed.

					return;
				}
			}

			//-------------------------------------------------------------------
			// Bank code settings were not determined online; so try
			// to configure manually...

			_AdjustForm(sBankCode);

			//-------------------------------------------------------------------

			if (m_aServer == null) {
				// Without server data, the same defaults as OnFillDefaults are applied, apart from
				// the contact name.
				_SetProtocol(OnlineContactProtocol.FinTSTAN1,
					OnlineContactSecurityMediaType.TanList);
				_SetVersion(220);
				m_aCommAddressFormItem.Text = "https://";
				return;
			}

			//-------------------------------------------------------------------

			if ((m_aServer.Protocols & FinBanksProtocols.TAN1) != 0) {
				// Protocol bits are checked in the order TAN1, RDH1, DDV1. Only PIN/TAN is set up
				// here; the other two only show a notice and leave protocol and version as they
				// were.
				_SetProtocol(OnlineContactProtocol.FinTSTAN1,
					OnlineContactSecurityMediaType.TanList);
				_SetVersion(m_aServer.Version);
			}
			else if ((m_aServer.Protocols & FinBanksProtocols.RDH1) != 0) {
				FinApplication.ShowMessage("ContactForm_OnlyRDH");
			}
			else if ((m_aServer.Protocols & FinBanksProtocols.DDV1) != 0) {
				FinApplication.ShowMessage("ContactForm_OnlyDDV");
			}

			//-------------------------------------------------------------------

			if (m_aServer.Comm3ID != 0) {
				// A nonzero Comm3ID is looked up in the bank file. If no entry is found, the
				// address item keeps its current text.
				FinBanksComm aFinBanksComm = m_aFinBanksFile.FindComm(m_aServer.Comm3ID);

				if (aFinBanksComm != null) {
					m_aCommAddressFormItem.Text = aFinBanksComm.CommAddress;
				}
			}
		}

		//-----------------------------------------------------------------------

		private void _SetProtocol(OnlineContactProtocol nProtocol,
			OnlineContactSecurityMediaType nSecurityMediaType)
		{
			// Only PIN/TAN enables the TAN choice and clears the security media text. RDH and DDV
			// disable the TAN choice and relabel the security media item. The version item is
			// enabled and mandatory in all three cases.
			m_nProtocol = nProtocol;

			switch (m_nProtocol) {

			case OnlineContactProtocol.FinTSTAN1:
				m_aProtocolFormItem.Text = PROTOCOLFINTSPINTAN;
				m_aVersionFormItem.Enabled = true;
				m_aVersionFormItem.Mandatory = true;
				m_aSecurityMediaFormItem.Label = Txt.Get("ContactForm_SecurityMediaLabel");
				m_aSecurityMediaFormItem.Text = null;
				m_aTanProcFormItem.Enabled = true;
				break;

			case OnlineContactProtocol.FinTSRDH1:
				// The security media type matters only for RDH, where it chooses between Certgate
				// and key file wording.
				if (nSecurityMediaType == OnlineContactSecurityMediaType.Certgate) {
					m_aProtocolFormItem.Text = Txt.Get("ContactForm_CertgateRDH");
					m_aSecurityMediaFormItem.Label = Txt.Get("ContactForm_CertgateLabel");
				}
				else {
					m_aProtocolFormItem.Text = PROTOCOLFINTSRDH;
					m_aSecurityMediaFormItem.Label = Txt.Get("ContactForm_KeyFileLabel");
				}
				m_aVersionFormItem.Enabled = true;
				m_aVersionFormItem.Mandatory = true;
				m_aTanProcFormItem.Enabled = false;
				break;

			case OnlineContactProtocol.FinTSDDV1:
				m_aProtocolFormItem.Text = PROTOCOLFINTSDDV;
				m_aVersionFormItem.Enabled = true;
				m_aVersionFormItem.Mandatory = true;
				m_aSecurityMediaFormItem.Label = Txt.Get("ContactForm_CardIDLabel");
				m_aTanProcFormItem.Enabled = false;
				break;
			}
		}

		//-----------------------------------------------------------------------

		private int _GetVersion()
		{
			// Maps a choice index to a version number; for example, choice 2 ("HBCI 2.2") gives
			// 220. Any other choice gives 0.
			int nChoice = m_aVersionFormItem.Choice;

			switch (nChoice) {
			case 0:
				return 201;
			case 1:
				return 210;
			case 2:
				return 220;
			case 3:
				return 300;
			}

			return 0;
		}
				
		//-----------------------------------------------------------------------

		private void _SetVersion(int nVersion)
		{
			// Inverse of _GetVersion. A version outside the four known ones, such as 0, clears the
			// item text instead of selecting an entry.
			switch (nVersion) {
			case 201:
				m_aVersionFormItem.Choice = 0;
				break;

			case 210:
				m_aVersionFormItem.Choice = 1;
				break;

			case 220:
				m_aVersionFormItem.Choice = 2;
				break;

			case 300:
				m_aVersionFormItem.Choice = 3;
				break;

			default:
				m_aVersionFormItem.Text = null;
				break;
			}
		}

		//-----------------------------------------------------------------------
		// Private

		private void _ResetForm()
		{
			// Restores the labels, the PIN limit and the customer ID state that _AdjustForm or
			// _Ikea may have changed for an earlier bank code.
			m_aUserIDFormItem.Label = Txt.Get("ContactForm_UserIDLabel");
			m_aPinFormItem.MaxLength = 99;
			m_aCustomerIDFormItem.Label = Txt.Get("ContactForm_CustomerIDLabel");
			m_aCustomerIDFormItem.Enabled = true;
		}

		//-----------------------------------------------------------------------
		// Private

		private bool _AdjustForm(String sBankCode)
		{
			// Starts from the default labels so settings from a bank looked up earlier do not
			// carry over.
			_ResetForm();

			// Returns without setting m_aServer when no bank file is loaded.
			if (m_aFinBanksFile == null) {
				return false;
			}

			m_aServer = m_aFinBanksFile.FindServer(sBankCode);

			if (m_aServer == null) {
				String sMessage = String.Format(Txt.Get("ContactForm_UnknownBankCode"),
                    sBankCode);
				FinApplication.ShowMessageBox(sMessage);
				return false;
			}

			// The bank-specific user label and the customer ID rule apply only to servers offering
			// PIN/TAN.
			if ((m_aServer.Protocols & FinBanksProtocols.TAN1) != 0) {
				if (m_aServer.UserLabelID != 0) {
					FinBanksLabel aFinBanksLabel = m_aFinBanksFile.FindLabel(m_aServer.UserLabelID);

					if (aFinBanksLabel != null
						&& aFinBanksLabel.Label != null
						&& aFinBanksLabel.Label.Length > 0)
					{
						// The colon is appended to match the form's other labels.
						m_aUserIDFormItem.Label = aFinBanksLabel.Label + ":";
					}
				}

				//--------------------------------------------------------------

				if (!m_aServer.CustomerID) {
					// This server does not use a customer ID, so the item is cleared and disabled.
					m_aCustomerIDFormItem.Text = null;
					m_aCustomerIDFormItem.Enabled = false;
				}
			}

			return true;
		}

		//-----------------------------------------------------------------------

		private String _CreateNewContactName()
		{
			String sName = null;
			OnlineContact aOldContact = null;

			int nNr;

			// Tries the base name, then the base name followed by " 2", " 3" and so on, until
			// FindContact finds no contact with that name. For example, if the base name and "name
			// 2" exist, "name 3" is returned.
			for (nNr = 1;; nNr ++) {
				if (nNr == 1) {
					sName = Txt.Get("OnlineContactFinTSForm_NewContactName");
				}
				else {
					sName = Txt.Get("OnlineContactFinTSForm_NewContactName")
						+ " " + nNr.ToString();
				}

				aOldContact = FinApplication.Model.Contacts.FindContact(sName);

				if (aOldContact == null) {
					break;
				}
			}

			return sName;
		}

		//-----------------------------------------------------------------------
		// m_vTanProcIDs are search for sTanProcID an the index is returned

		private int _TanProcToChoice(String sTanProcID)
		{
			// A null or empty ID means classic TAN, index 0.
			if (sTanProcID == null || sTanProcID == "") {
				return 0;
			}

			//-------------------------------------------------------------------

			for (int i = 0; i < m_vTanProcIDs.Count; i ++) {
				// Case-insensitive comparison, and the first match wins. With no match the method
				// returns 0, the classic entry.
				if (String.Compare((String) m_vTanProcIDs[i], sTanProcID, true) == 0) {
					return i;
				}
			}

			return 0;
		}

		//-----------------------------------------------------------------------
		// Index of m_vTanProcIDs is searched for nChoice and TanProc ist returned

		private String _ChoiceToTanProc(int nChoice)
		{
			// Choice 0 is the classic entry, whose ID is null. Negative or out-of-range choices
			// also give null.
			if (nChoice <= 0) {
				return null;
			}

			if (nChoice < m_vTanProcIDs.Count) {
				return (String) m_vTanProcIDs[nChoice];
			}

			return null;
		}

		//-----------------------------------------------------------------------

		private void _ResetTanProcs()
		{
			// Cleared in place because the TAN item holds m_vTanProcNames as its drop-down list.
			// Afterwards index 0 is the classic entry with a null ID.
			m_vTanProcIDs.Clear();
			m_vTanProcNames.Clear();

			m_vTanProcIDs.Add((String) null);
			m_vTanProcNames.Add((String) TANPROCCLASSIC);
		}

		//-----------------------------------------------------------------------

		private bool _Ikea(String sBankCode)
		{
			// Clears labels from an earlier bank before applying the online answer.
			_ResetForm();

			// The request runs through a script that reports into a modal docket form. The finally
			// block disposes that form even if running the script throws.
			SMKeaRequest aKeaRequest = new SMKeaRequest(FinApplication.OEM.ProductCode, sBankCode);
			SMHttpServiceScript aScript = new SMHttpServiceScript(aKeaRequest);
			
			OnlineDocketForm aOnlineDocketForm = new OnlineDocketForm();

			try {
				aOnlineDocketForm.Init(aKeaRequest.Title);
			    aScript.RunScript(aOnlineDocketForm);
				aOnlineDocketForm.ShowDialog();
			}
			finally {
				aOnlineDocketForm.Dispose();
			}

			// Any state other than Success makes the caller fall back to the local bank file.
			if (aKeaRequest.State != SMHttpServiceRequestState.Success) {
				return false;
			}

			if (aKeaRequest.UserIDLabel != null) {
				m_aUserIDFormItem.Label = aKeaRequest.UserIDLabel + ":";
			}

			// The customer ID item keeps its default label when the service gives none, and it is
			// cleared and disabled when no customer ID is needed.
			if (aKeaRequest.CustomerIDNeeded) {
				if (aKeaRequest.CustomerIDLabel != null) {
					m_aCustomerIDFormItem.Label = aKeaRequest.CustomerIDLabel + ":";
				}
			}
			else {
				m_aCustomerIDFormItem.Text = null;
				m_aCustomerIDFormItem.Enabled = false;
			}

			// A PIN length of 0 or less keeps the current limit.
			if (aKeaRequest.PinLength > 0) {
				m_aPinFormItem.MaxLength = aKeaRequest.PinLength;
			}

			switch (aKeaRequest.ServiceID) {
			case 3:
				_SetProtocol(OnlineContactProtocol.FinTSTAN1,
					OnlineContactSecurityMediaType.TanList);
				_SetVersion(220);
				m_aCommAddressFormItem.Text = aKeaRequest.Url;
				break;

			default:
				_SetProtocol(OnlineContactProtocol.FinTSTAN1,
					OnlineContactSecurityMediaType.TanList);
				_SetVersion(220);
				m_aCommAddressFormItem.Text = "https://";
				break;
			}

			//-------------------------------------------------------------------

			if (aKeaRequest.Legend != null) {
				// Extra text from the service is shown after all items are filled.
				FinApplication.ShowMessageBox(aKeaRequest.Legend);
			}

			return true;
		}

		//-----------------------------------------------------------------------
	}
}
