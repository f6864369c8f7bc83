using System;
using System.IO;
using System.Windows.Forms;

using Galvira.LanteNo;
using Galvira.FinTS;
using Galvira.FinTS.Banks;

namespace Galvira.FinModel
{
  /// <summary>
  /// A factory that creates and manipulates contacts for FinTS.
  /// </summary>
  internal class OnlineContactFactoryFinTS : OnlineContactFactory
  {
    internal override void Init(string sContactsPath)
    {
      m_aContactFolder = new FinContactFolder(sContactsPath, ".xml");
    }

    internal override OnlineContact NewContact(OnlineContacts aContacts, 
      OnlineContactProtocol nProtocol)
    {
      // The contact starts empty and is not stored in the folder until StoreContact is called.
      FinContact aFinContact = new FinContact();
      OnlineContactFinTS aContact = new OnlineContactFinTS(aContacts, 
        this, aFinContact);
      aContact.Protocol = nProtocol;
      return aContact;
    }

    internal override void AddAllContacts(OnlineContacts aContacts)
    {
      // Enumerate with all contacts in the FinTS folder and 
      // create a contact for each

      foreach(FinContact aFinContact in m_aContactFolder)
      {
        // Contacts without a name, or whose name is already taken, are skipped so that names stay
        // unique within the collection.
        if(aFinContact.ContactName == null || 
          aContacts.Exists(aFinContact.ContactName))
        {
          FinApplication.TraceMessage("ContactName is null or already used!");
          continue;
        }

        aContacts.AddContact(new OnlineContactFinTS(aContacts,
          this, aFinContact));
      }
    }

    internal override void StoreContact(OnlineContact aContact)
    {
      // The cast throws if the contact came from another factory.
      OnlineContactFinTS aContactFinTS = (OnlineContactFinTS)aContact;
      m_aContactFolder.Add(aContactFinTS.FinContact);
    }

    internal override void DeleteContact(OnlineContact aContact)
    {
      OnlineContactFinTS aContactFinTS = (OnlineContactFinTS)aContact;
      m_aContactFolder.Remove(aContactFinTS.FinContact);
    }

    /// <summary>
    /// Get the contacts from an RDH key file. The key file is a
    /// physical file (on a memory card for example).
    /// </summary>
    /// <param name="sFilename">fully qualified file path</param>
    /// <param name="aContacts">OnlineContacts folder object</param>
    /// <returns>
    /// the number of keys found (= number contacts successfully created)
    /// </returns>
    internal int AddContactsFromRDHFile(string sFilename,
      OnlineContacts aContacts)
    {
      // Detect the key file

      IFinSecurityMedia aSecurityMedia =
        FinSecurityMediaKeyFile.SelectKeyFile(sFilename);

      // Zero is returned when the file is not recognised as a key file; no PIN prompt is shown.
      if (aSecurityMedia == null)
      {
        return 0;
      }

      int nKeys = 0;

      try
      {
        // Prompt for the PIN

        string sPin = _GetPin(Path.GetFileName(sFilename),
          Txt.Get("OnlineContactFactoryFinTS_KeyFilePinPrompt"),
          Txt.Get("OnlineContactFactoryFinTS_KeyFilePinLabel"));

        // A null PIN means the dialog was cancelled, and zero contacts are returned.
        if (sPin != null)
        {
          // FST files need the user name, which their name gives (HBCI<name>); the others ignore it.
          FinAuthenticateResult aAuthRes = aSecurityMedia.Authenticate(
            FinSecurityMediaFST.GuessUserName(sFilename), sPin);

          if (aAuthRes != FinAuthenticateResult.Success)
          {
            string sMessage = OnlineContactFinTS.GetAuthResMessage(aAuthRes,
              FinSecurityMediaType.KeyFile);

            FinApplication.ShowErrorBox(sMessage);
          }
          else
          {
            // Add contacts from the authenticated key file

            int nContactCapacity = aSecurityMedia.ContactCapacity;

            for(int i = 0; i < nContactCapacity; i++)
            {
              FinContact aFinContact = aSecurityMedia.ObtainContact(i);

              if (aFinContact != null)
              {
                // Slots lacking a bank code or user ID cannot identify an account and are not
                // counted.
                if ((aFinContact.BankCode == null || aFinContact.UserID == null))
                {
                  continue;
                }

                // The key file name serves as the base contact name; duplicates receive a numeric
                // suffix.
                AddContact(aFinContact, 
                  Path.GetFileName(sFilename), 
                  aContacts);

                nKeys++;
              }
            }
          }
        }
      }
      catch
      {
      }

      // Release the key file

      aSecurityMedia.Release();
      // The media is released on every path after detection, including after exceptions, so the
      // card or file is not left held.
      aSecurityMedia = null;
      return nKeys;
    }

    /// <summary>
    /// Detect a HBCI smart card in the system. Add the contact
    /// if one was found.
    /// </summary>
    /// <param name="aContacts">OnlineContacts folder</param>
    /// <returns>the number of keys found (= number contacts created)</returns>
    internal int AddContactsFromSmartCard(OnlineContacts aContacts)
    {
      string sReaderPath;

      // Detect the smart card

      IFinSecurityMedia aSecurityMedia =
        FinSecurityMediaSmartCard.DetectSmartCard(out sReaderPath);

      // Zero is returned when no smart card is detected.
      if (aSecurityMedia == null)
      {
        return 0;
      }

      int nKeys = 0;

      try
      {
        // Select the application

        FinAuthenticateResult aAuthRes = aSecurityMedia.Select(sReaderPath);

        // If selecting the application fails, no PIN prompt or error is shown.
        if (aAuthRes == FinAuthenticateResult.Success)
        {
          // Prompt for the PIN

          string sPin = _GetPin(
            Txt.Get("OnlineContactFactoryFinTS_SmartCard"),
            Txt.Get("OnlineContactFactoryFinTS_SmartCardPinPrompt"),
            Txt.Get("OnlineContactFactoryFinTS_SmartCardPinLabel"));

          if (sPin != null)
          {
            aAuthRes = aSecurityMedia.Authenticate(null, sPin);

            if (aAuthRes != FinAuthenticateResult.Success)
            {
              // Error box with message

              string sMessage = OnlineContactFinTS.GetAuthResMessage(aAuthRes,
                FinSecurityMediaType.SmartCard);

              FinApplication.ShowErrorBox(sMessage);
            }
            else
            {
              // Add contacts from the authenticated security media

              int nContactCapacity = aSecurityMedia.ContactCapacity;

              for(int i = 0; i < nContactCapacity; i++)
              {
                FinContact aFinContact = aSecurityMedia.ObtainContact(i);

                if (aFinContact != null)
                {
                  if ((aFinContact.BankCode == null || aFinContact.UserID == null))
                  {
                    continue; // for
                  }

                  // The card's bank name is preferred as the contact name, with a generic smart
                  // card label as fallback.
                  string sContactName = aFinContact["BankName"];

                  if (sContactName == null)
                  {
                    sContactName = Txt.Get("OnlineContactFactoryFinTS_SmartCard");
                  }

                  AddContact(aFinContact, sContactName, aContacts);
                  nKeys++;
                }
              }
            }
          }
        }
      }
      catch
      {
      }

      aSecurityMedia.Release();
      aSecurityMedia = null;
      return nKeys;
    }

    /// <summary>
    /// Create a contact for the specified FinContact and name
    /// </summary>
    /// <param name="aFinContact">FinContact object</param>
    /// <param name="sContactName">contact name to use</param>
    /// <param name="aContacts">OnlineContacts collection</param>
    /// <returns>always true</returns>
    internal bool AddContact(FinContact aFinContact, string sContactName,
      OnlineContacts aContacts)
    {
      OnlineContactFinTS aContact = new OnlineContactFinTS(aContacts, 
        this, aFinContact);

      // An RDH contact with an eight-digit bank code whose fourth digit is 8, for example
      // 12380000, is set to version 201, which also skips the FinBanks lookup below.
      if (aFinContact.IsRDH && aFinContact.BankCode != null && 
        aFinContact.BankCode.Length == 8 && aFinContact.BankCode[3] == '8')
      {
        // Guess that FinTS version 2.01 is the version to use from bank code

        aFinContact.FinTSVersion = 201;
      }

      if (!aFinContact.HaveFinTSVersion)
      {
        // If the case of an RDH key file the FinTS version is usually 
        // present in the key file itself. If not (FinContact.HaveFinTSVersion
        // is false) we must find out the FinTS version from the 
        // 'FinBanks.dat' file.

        FinBanksFile aBanksFile = _LoadFinBanks();

        // If FinBanks.dat is missing or unreadable, or the bank is not listed, the version is left
        // unset.
        if (aBanksFile != null)
        {
          FinBanksServer aServer = aBanksFile.FindServer(
            aContact.BankCode);

          if (aServer != null)
          {
            aContact.Version = aServer.Version;
          }
        }
      }

      // The name must be unique before storing, because AddAllContacts skips duplicate names on
      // the next load.
      _SetUniqueContactName(aContacts, aContact, sContactName);
      aContacts.StoreContact(aContact);
      return true;
    }

    private static string _GetPin(string sCaption, string sPrompt,
      string sSecretLabel)
    {
      OnlineCredential aCredential = new OnlineCredential();
      aCredential.Caption = sCaption;
      aCredential.Prompt = sPrompt;
      aCredential.SecretLabel = sSecretLabel;

      // For the duration of the PIN dialog set the default cursor

      Cursor aCursor = System.Windows.Forms.Cursor.Current;
      // The current cursor, possibly a wait cursor, is replaced so the PIN dialog looks
      // interactive, and it is restored afterwards.
      System.Windows.Forms.Cursor.Current = Cursors.Default;

      // Show PIN dialog

      SecretCredentialForm aSecretForm = new SecretCredentialForm();
      DialogResult aRes = aSecretForm.GetCredential(aCredential);
      aSecretForm.Dispose();
      aSecretForm = null;

      // Restore the cursor

      System.Windows.Forms.Cursor.Current = aCursor;

      // Any result other than OK returns null, which callers treat as cancel.
      if (aRes == DialogResult.OK)
      {
        return aCredential.SecretValue;
      }

      return null;
    }

    /// <summary>
    /// Names are limited to 30 characters. The base name is truncated so that the suffix fits; for
    /// example, a 30-character base with " (2)" keeps 26 characters plus the 4-character suffix.
    /// </summary>
    private static void _SetUniqueContactName(OnlineContacts aContacts,
      OnlineContact aContact, string sBaseName)
    {
      string sName = sBaseName;
      // Numbering starts at 2, so the first duplicate becomes "Name (2)".
      int i = 2;

      while (aContacts.FindContact(sName) != null)
      {
        string sPostfix = " (" + i.ToString() + ")";

        // Bases under 30 characters are not truncated even when the suffix would fit.
        if(sBaseName.Length + sPostfix.Length > 30)
        {
          sName = sBaseName.Substring(0, 30 - sPostfix.Length) + sPostfix;
        }
        else
        {
          sName = sBaseName + sPostfix;
        }

        i++;
      }

      aContact.ContactName = sName;
    }

    private static FinBanksFile _LoadFinBanks()
    {
      FinBanksFile aFinBanksFile = null;

      try
      {
        string sFinBanks = Path.Combine(FinApplication.AppPath,
          "FinBanks.dat");

        aFinBanksFile = new FinBanksFile();
        aFinBanksFile.Load(sFinBanks);
      }
      catch (Exception)
      {
        // Any load failure yields null rather than a partially loaded file.
        aFinBanksFile = null;
      }

      return aFinBanksFile;
    } // _LoadFinBanks

    private FinContactFolder m_aContactFolder;
  }
}
