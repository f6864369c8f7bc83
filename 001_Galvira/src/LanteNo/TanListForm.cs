/*
 * Creates or edits a TanList through a BaseForm. NewTanList clears the current list, shows the
 * form in New mode and returns the list built in OnFormOK only on an OK result. ShowTanList shows
 * an existing list in the given mode. Both fill paths reload the model's contact names into the
 * set backing the contact drop-down. OnFormOK validates the number and contact, cancels the close
 * on any failure, and only then writes the values into m_aTanList, creating it when it is null.
 */
using System;
using System.Windows.Forms;
using System.ComponentModel;

using Galvira.Gosub;
using Galvira.FinModel;
using Galvira.Sms;

namespace Galvira.LanteNo
{
    /// <summary>
    /// Tan List Form.
    /// </summary>

    internal class TanListForm : BaseForm
    {
        GosubFormItem m_aNumberFormItem;
        GosubFormItem m_aContactNameFormItem;
        GosubFormItem m_aStatusFormItem;
        GosubFormItem m_aTanFormatSubHeader;
        GosubFormItem m_aSeqNoLengthFormItem;
        GosubFormItem m_aTanLengthFormItem;

        /// <summary>
        /// The position of each text must equal its TanListStatus value, because the choice index
        /// is cast to and from the enum.
        /// </summary>
        static string[] g_vsStatusTexts = new string[]
        {
            Txt.Get("TanListForm_Active"),
            Txt.Get("TanListForm_Inactive"),
            Txt.Get("TanListForm_Blocked"),
            Txt.Get("TanListForm_Superseded")
        };

        /// <summary>
        /// This is null in New mode until OnFormOK creates the list.
        /// </summary>
        TanList m_aTanList;

        /// <summary>
        /// This same set instance is the contact item's DropDownTexts, so _FillContacts changes the
        /// list contents without reassigning the item.
        /// </summary>
        GosubStringSet m_vsContactNames;

        //================================================================

        /// <summary>
        /// Tan List Form.
        /// </summary>

        internal TanListForm()
            : base(Txt.Get("TanListForm_Caption"), "TanListForm", false)
        {
            m_vsContactNames = new GosubStringSet();

            m_aNumberFormItem = new GosubFormItem();
            m_aContactNameFormItem = new GosubFormItem();
            m_aStatusFormItem = new GosubFormItem();
            m_aTanFormatSubHeader = new GosubFormItem();
            m_aSeqNoLengthFormItem = new GosubFormItem();
            m_aTanLengthFormItem = new GosubFormItem();

            m_aNumberFormItem.Label = Txt.Get("TanListForm_NumberLabel");
            m_aNumberFormItem.Mandatory = true;
            m_aNumberFormItem.MaxLength = 20;

            m_aContactNameFormItem.Label = Txt.Get("TanListForm_ContactNameLabel");
            m_aContactNameFormItem.ItemType = GosubFormItemType.ChoiceEmuListBox;
            m_aContactNameFormItem.DropDownTexts = m_vsContactNames;

            m_aStatusFormItem.Label = Txt.Get("TanListForm_StatusLabel");
            m_aStatusFormItem.ItemType = GosubFormItemType.ChoiceEmuListBox;
            m_aStatusFormItem.DropDownTexts = g_vsStatusTexts;
            m_aStatusFormItem.Mandatory = true;

            m_aTanFormatSubHeader.Label = Txt.Get("TanListForm_TanFormatSubHeader");
            m_aTanFormatSubHeader.ItemType = GosubFormItemType.SubHeader;

            m_aSeqNoLengthFormItem.Label = Txt.Get("TanListForm_SeqNoLengthLabel");
            m_aSeqNoLengthFormItem.ItemType = GosubFormItemType.Number;
            // One or two digits limit the sequence-number length, like the TAN length below, to
            // the range 0 to 99.
            m_aSeqNoLengthFormItem.MinLength = 1;
            m_aSeqNoLengthFormItem.MaxLength = 2;

            m_aTanLengthFormItem.Label = Txt.Get("TanListForm_TanLengthLabel");
            m_aTanLengthFormItem.ItemType = GosubFormItemType.Number;
            m_aTanLengthFormItem.MinLength = 1;
            m_aTanLengthFormItem.MaxLength = 2;

            AddFormItem(m_aNumberFormItem);
            AddFormItem(m_aContactNameFormItem);
            AddFormItem(m_aStatusFormItem);

            AddFormItem(m_aTanFormatSubHeader);
            AddFormItem(m_aSeqNoLengthFormItem);
            AddFormItem(m_aTanLengthFormItem);
        }

        //----------------------------------------------------------------
        // Public API
        //----------------------------------------------------------------

        /// <summary>
        /// Show TAN List Form for a new TAN list.
        /// </summary>

        internal TanList NewTanList()
        {
            // Clearing the field makes OnFormOK create a new list instead of overwriting one shown
            // earlier.
            m_aTanList = null;

            DialogResult aResult = ShowForm(FormMode.New);

            // Any result other than OK returns null.
            if (aResult != DialogResult.OK)
                return null;

            return m_aTanList;
        }

        //----------------------------------------------------------------

        internal DialogResult ShowTanList(TanList aTanList, FormMode nFormMode)
        {
            m_aTanList = aTanList;

            return ShowForm(nFormMode);
        }

        //----------------------------------------------------------------
        // Form Base Class Overrides
        //----------------------------------------------------------------

        protected override void OnFillDefaults()
        {
            // New lists start with status index 0 and a TAN length of 6, while the sequence-number
            // length is left empty.
            _FillContacts();

            m_aStatusFormItem.Choice = 0;
            m_aTanLengthFormItem.Text = "6";
        }

        //----------------------------------------------------------------

        protected override void OnFillValues()
        {
            _FillContacts();

            m_aNumberFormItem.Text = m_aTanList.Number;
            m_aContactNameFormItem.Text = m_aTanList.ContactName;
            // The status enum value is used directly as the choice index.
            m_aStatusFormItem.Choice = (int) m_aTanList.Status;

            // TAN entry format description.

            m_aSeqNoLengthFormItem.Text = (m_aTanList.SeqNoLength > 0)
                ? m_aTanList.SeqNoLength.ToString() : null;

            // A length of 0 or less is shown as empty, and OnFormOK turns empty back into 0, so
            // zero round-trips as an empty item.
            m_aTanLengthFormItem.Text = (m_aTanList.TanLength > 0)
                ? m_aTanList.TanLength.ToString() : null;
        }

        //----------------------------------------------------------------

        protected override void OnFormOK(CancelEventArgs e)
        {
            // Get form data.

            string tmpNumber = Model.Trim(m_aNumberFormItem.Text);

            // The 20-character limit repeats the item's MaxLength.
            if (tmpNumber == null || tmpNumber.Length > 20)
            {
                FinApplication.ShowError("TanListForm_BadNumber");

                e.Cancel = true;
                return;
            }

            TanList tmpTanList;

            // FindTanList returns an index, negative when there is no match. A match counts as a
            // duplicate unless it is the very object being edited; in New mode m_aTanList is null,
            // so any match is a duplicate.
            int j = FinApplication.Model.TanLists.FindTanList(tmpNumber);

            if (j >= 0)
            {
                tmpTanList = (TanList) FinApplication.Model.TanLists[j];

                if (tmpTanList != m_aTanList)
                {
                    FinApplication.ShowError("TanListForm_DupeNumber");
                    e.Cancel = true;
                    return;
                }
            }

            string tmpContactName = Model.Trim(m_aContactNameFormItem.Text);

            if (tmpContactName == null)
            {
                // When the contact is empty, a No answer cancels the close, and any other answer
                // continues with a null contact.
                if (FinApplication.ShowMessage("TanListForm_NoContactName")
                        == DialogResult.No)
                {
                    e.Cancel = true;
                    return;
                }
            }
            else if (! FinApplication.Model.Contacts.Exists(tmpContactName))
            {
                // A contact name that is no longer among the model's contacts blocks saving.
                FinApplication.ShowError("TanListForm_GoneContactName");

                e.Cancel = true;
                return;
            }

            TanListStatus tmpStatus =
                (TanListStatus) m_aStatusFormItem.Choice;

            //----------------------------

            // TAN entry format description.

            int tmpSeqNoLength = 0;

            string tmpSeqNoLengthText =
                Model.Trim(m_aSeqNoLengthFormItem.Text);

            // Empty text leaves the length at 0; otherwise the trimmed text is parsed with
            // Int32.Parse.
            if (tmpSeqNoLengthText != null)
                tmpSeqNoLength = Int32.Parse(tmpSeqNoLengthText);

            //----------------------------

            int tmpTanLength = 0;

            string tmpTanLengthText =
                Model.Trim(m_aTanLengthFormItem.Text);

            if (tmpTanLengthText != null)
                tmpTanLength = Int32.Parse(tmpTanLengthText);

            //----------------------------
            // Update TAN list item.
            //----------------------------

            if (m_aTanList == null)
                m_aTanList = new TanList(FinApplication.Model.TanLists);

            // All checks have passed by this point, so the list is changed only when the close
            // goes ahead; a list created just above receives the model's TanLists collection in
            // its constructor.
            m_aTanList.Number = tmpNumber;
            m_aTanList.ContactName = tmpContactName; 

            m_aTanList.Status = tmpStatus;

            //----------------------------

            // TAN entry.

            m_aTanList.SeqNoLength = tmpSeqNoLength;
            m_aTanList.TanLength = tmpTanLength;
        }

        //----------------------------------------------------------------
        // Internal Methods
        //----------------------------------------------------------------

        void _FillContacts()
        {
            // The set is cleared first, so the drop-down shows exactly the current contacts each
            // time the form is filled.
            m_vsContactNames.Clear();

            foreach (OnlineContact aContact
                    in FinApplication.Model.Contacts.ContactsList)
            {
                m_vsContactNames.Add(aContact.ContactName);
            }
        }
    }
}
