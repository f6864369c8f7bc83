using System;
using System.IO;

namespace Galvira.FinModel
{
  /// <summary>
  /// Caches online contact factory objects. The purpose
  /// is to allow smart card objects (which get released when
  /// they are no longer used in a transaction) to be re-detected
  /// again later once online contacts are displayed again.
  /// </summary>
  internal class OnlineContactFactories
  {
    /// <summary>
    /// Create OnlineContactFactories
    /// </summary>
    /// <param name="sContactsPath">
    /// Physical directory path where contact files are stored
    /// </param>
    internal OnlineContactFactories(string sContactsPath)
    {
      m_sContactsPath = sContactsPath;
    }

    /// <summary>
    /// Get or create the OnlineContactFactoryFinTS object
    /// </summary>
    internal OnlineContactFactoryFinTS FinTS
    {
      get
      {
        if (m_aFactoryFinTS == null)
        {
          m_aFactoryFinTS = new OnlineContactFactoryFinTS();
          m_aFactoryFinTS.Init(m_sContactsPath);
        }

        return m_aFactoryFinTS;
      }
    }

    /// <summary>
    /// Get the online contact factory which creates contacts
    /// for the particular protocol.
    /// </summary>
    /// <param name="nProtocol">the requested protocol</param>
    /// <returns>the factory for this protocol or null</returns>
    internal OnlineContactFactory GetFactory(
      OnlineContactProtocol nProtocol)
    {
      // All three FinTS protocols share one factory; any other value returns null.
      switch(nProtocol)
      {
        case OnlineContactProtocol.FinTSTAN1:
        case OnlineContactProtocol.FinTSRDH1:
        case OnlineContactProtocol.FinTSDDV1:
          return FinTS;
      }

      return null;
    }

    /// <summary>
    /// Find a factory for the specified protocol and create
    /// a new (not yet ready for usage) contact using the factory.
    /// </summary>
    /// <param name="aContacts">OnlineContacts collection</param>
    /// <param name="nProtocol">one of OnlineContactProtocol</param>
    /// <returns>OnlineContact object or null</returns>
    internal OnlineContact NewContact(OnlineContacts aContacts,
      OnlineContactProtocol nProtocol)
    {
      // GetFactory returns null for unsupported protocols, so this call throws for them.
      OnlineContactFactory aFactory = GetFactory(nProtocol);
      return aFactory.NewContact(aContacts, nProtocol);
    }

    /// <summary>
    /// Enumerate with all factories and call AddContacts
    /// </summary>
    /// <param name="aContacts">OnlineContacts collection</param>
    internal void AddAllContacts(OnlineContacts aContacts)
    {
      // FinTS contacts are added before migration so that migrated names can be checked against
      // them.
      FinTS.AddAllContacts(aContacts);

      // Migrate old Postbank BrinoFen contacts to FinTS

      try
      {
        // Any failure, including a missing directory, ends migration silently through the empty
        // catch.
        string[] saFile = Directory.GetFiles(m_sContactsPath, "*.pb");

        for(int i = 0; i < saFile.Length; i++)
        {
          OnlineContactData aPostbank = new OnlineContactData(
            FinApplication.Model);

          string sFilename = saFile[i];

          // Files that fail to load are left in place and are not deleted.
          if (aPostbank.Load(sFilename))
          {
            // Create a FinTS contact

            OnlineContact aContact = FinTS.NewContact(aContacts,
              OnlineContactProtocol.FinTSTAN1);

            aContact.ContactName = aPostbank.ContactName;
            aContact.BankCode = aPostbank.BankCode;
            aContact.UserID = aPostbank.UserID;
            aContact.Pin = aPostbank.Pin;
            aContact.Version = 220; // FinTS version
            aContact.Internet = "https://hbci.postbank.de/banking/hbci.do";
            // The new contact is stored before the old file is deleted, so a failure in between
            // leaves the old file for a later retry.
            FinTS.StoreContact(aContact);

            aContacts.AddContact(aContact);

            // Delete the Postbank contact

            File.Delete(sFilename);
          }
        }

        // The message appears whenever .pb files were found, even when none of them loaded.
        if (saFile.Length > 0)
        {
          FinApplication.ShowMessage("Postbank_Migrate");
        }
      }
      catch
      {
      }
    }

    private string m_sContactsPath;
    private OnlineContactFactoryFinTS m_aFactoryFinTS;
  } // class OnlineContactFactories
}
