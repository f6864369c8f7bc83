using System.Collections;
using Galvira.Swift;
using Galvira.Gosub;
using Galvira.FinTS;
using Galvira.Sms;
using Galvira.Sms;

namespace Galvira.FinModel
{
    /// <summary>
    /// Maintains a list of all online banking contacts.
    /// </summary>
    internal class OnlineContacts
    {
        private Model m_aParentModel;
        private string m_sContactsPath;
        private ArrayList m_vContacts;
        private OnlineContactFactories m_aContactFactories;

        /// <summary>
        /// Load online contcats.
        /// </summary>
        internal OnlineContacts(Model aParentModel, string sContactsPath)
        {
            // The list is created before the factories load so that AddAllContacts can call back
            // into AddContact on this instance.
            m_aParentModel = aParentModel;
            m_sContactsPath = sContactsPath;
            
            // start with empty list
            m_vContacts = new ArrayList();
            
            // load from folders
            m_aContactFactories = new OnlineContactFactories(sContactsPath);
            // Contacts from every folder arrive through AddContact, so the list ends up sorted by
            // name with case-insensitive duplicates dropped.
            m_aContactFactories.AddAllContacts(this);
        }

        /// <summary>
        /// Enclosing model
        /// </summary>
        internal Model ParentModel
        {
            get
            {
                return m_aParentModel;
            }
        }

        /// <summary>
        /// Number of contacts.
        /// </summary>
        internal int Count
        {
            get
            {
                return m_vContacts.Count;
            }
        }

        /// <summary>
        /// Contacts list (do not modify directly)
        /// </summary>
        internal IList ContactsList
        {
            // Callers must not add or remove through this list, or they bypass the sorted,
            // unique-name order and the factory store and delete calls.
            get
            {
                return m_vContacts;
            }
        }

        /// <summary>
        /// Get contact by index.
        /// </summary>
        internal OnlineContact this[int nContactIndex]
        {
            get
            {
                return (OnlineContact) m_vContacts[nContactIndex];
            }
        }

        /// <summary>
        /// Get index of contact.
        /// </summary>
        internal int GetContactIndex(OnlineContact aContact)
        {
            // Compares references, not names, so an equal but separate instance yields -1.
            for (int i = 0; i < m_vContacts.Count; i++)
            {
                if (aContact == (OnlineContact) m_vContacts[i])
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Find contact by contact name.
        /// </summary>
        internal OnlineContact FindContact(string sContactName)
        {
            // Names match case-insensitively, matching the rule AddContact uses to reject
            // duplicates.
            for (int i = 0; i < m_vContacts.Count; i++)
            {
                OnlineContact aContact = (OnlineContact) m_vContacts[i];
                int nCompare = string.Compare(aContact.ContactName, sContactName, true);
                if (nCompare == 0)
                {
                    return aContact;
                }
            }
            
            return null;
        }

        /// <summary>
        /// Find contact by identity.
        /// </summary>
        internal OnlineContact FindContact(OnlineContact aContact)
        {
            for (int i = 0; i < m_vContacts.Count; i++)
            {
                OnlineContact aKnownContact = (OnlineContact) m_vContacts[i];
                
                // Identity is user, bank code, internet flag and security media together; the
                // contact name is ignored, so a renamed copy of a known profile is still found.
                if (aKnownContact.UserID == aContact.UserID &&
                    aKnownContact.BankCode == aContact.BankCode &&
                    aKnownContact.Internet == aContact.Internet &&
                    aKnownContact.SecurityMediaID == aContact.SecurityMediaID)
                {
                    return aKnownContact;
                }
            }
            
            return null;
        }

        /// <summary>
        /// Find contact with the specified security media.
        /// </summary>
        internal OnlineContact FindSecurityMedia(
            OnlineContactSecurityMediaType nSecurityMediaType,
            string sSecurityMediaID)
        {
            for (int i = 0; i < m_vContacts.Count; i++)
            {
                OnlineContact aKnownContact = (OnlineContact) m_vContacts[i];

                // Only contacts of the given media type are compared, and the media ID is matched
                // case-insensitively.
                if (aKnownContact.SecurityMediaType == nSecurityMediaType)
                {
                    int nCompare = string.Compare(aKnownContact.SecurityMediaID, sSecurityMediaID, true);
                    if (nCompare == 0)
                    {
                        return aKnownContact;
                    }
                }
            }
            return null;
        }
        
        /// <summary>
        /// Checks if a contact with sContactName exists.
        /// </summary>
        internal bool Exists(string sContactName)
        {
            return FindContact(sContactName) != null;
        }

        /// <summary>
        /// Allocate a new contact instance.
        /// </summary>
        internal OnlineContact NewContact(OnlineContactProtocol nProtocol)
        {
            return m_aContactFactories.NewContact(this, nProtocol);
        }

        /// <summary>
        /// Attempt to add a new contcat. Fails if a contact with same name exists.
        /// </summary>
        internal bool AddContact(OnlineContact aContact)
        {
            // Keeps the list sorted by name, ignoring case: the scan stops at the first larger
            // name and inserts there, so a name past every entry is appended.
            int i = 0;
            for (; i < m_vContacts.Count; i++)
            {
                OnlineContact aKnownContact = (OnlineContact) m_vContacts[i];
                int nCompare = string.Compare(aContact.ContactName, aKnownContact.ContactName, true);
                if (nCompare == 0)
                {
                    // Equal names, ignoring case, are rejected, so "Bank" and "BANK" cannot both
                    // exist.
                    return false;
                }
                if (nCompare < 0)
                {
                    break;
                }
            }

            m_vContacts.Insert(i, aContact);
            return true;
        }

        /// <summary>
        /// Add all contacts from an RDH file.
        /// </summary>
        internal int AddContactsFromRDHFile(string sFilename)
        {
            return m_aContactFactories.FinTS.AddContactsFromRDHFile(sFilename, this);
        }

        /// <summary>
        /// Add all contacts from a smartcard
        /// </summary>
        internal int AddContactsFromSmartCard()
        {
            return m_aContactFactories.FinTS.AddContactsFromSmartCard(this);
        }

        /// <summary>
        /// Store a new contact.
        /// </summary>
        internal bool StoreContact(OnlineContact aContact)
        {
            // The factory only persists the contact once it has been accepted into the list, so a
            // rejected duplicate never reaches storage.
            if (!AddContact(aContact))
            {
                return false;
            }
            
            aContact.Factory.StoreContact(aContact);
            return true;
        }

        /// <summary>
        /// Remove a contact.
        /// </summary>
        internal void Remove(OnlineContact aContact)
        {
            // The contact leaves the list before its factory deletes it; if no such contact is in
            // the list, Remove does nothing and the factory delete still runs.
            m_vContacts.Remove(aContact);
            
            aContact.Factory.DeleteContact(aContact);
        }
    }
}
