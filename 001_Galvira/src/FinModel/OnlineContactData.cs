/*
 * Holds one contact's name, bank code, user ID, customer ID, PIN, server address, protocol and
 * version, and stores them as a Contact XML element through the Persist base class. Each property
 * setter changes its field only when the value differs and then calls _Save. _Save writes the file
 * only once a filename and the three required strings are present. OnReadXml clears every field
 * before reading and expects the elements in the order OnWriteXml writes them.
 */
using System;
using System.Xml;

namespace Galvira.FinModel
{
  /// <summary>
  /// Contact data object for online transaction including 
  /// the PIN (the secret). This object is intended for
  /// on-device use.
  /// </summary>
  internal class OnlineContactData : Persist
  {
    internal OnlineContactData(Model aModel) : base(aModel, true)
    {
    }

    internal string ContactName
    {
      get
      {
        return m_sContactName;
      }
      set
      {
        // Skipping unchanged values avoids a redundant write; assigning the same string again, or
        // null over null, does nothing.
        if (m_sContactName != value)
        {
          m_sContactName = value;
          _Save();
        }
      }
    }

    internal string BankCode
    {
      get
      {
        return m_sBankCode;
      }
      set
      {
        if (m_sBankCode != value)
        {
          m_sBankCode = value;
          _Save();
        }
      }
    }

    internal string UserID
    {
      get
      {
        return m_sUserID;
      }
      set
      {
        if (m_sUserID != value)
        {
          m_sUserID = value;
          _Save();
        }
      }
    }

    internal string CustomerID
    {
      get
      {
        return m_sCustomerID;
      }
      set
      {
        if (m_sCustomerID != value)
        {
          m_sCustomerID = value;
          _Save();
        }
      }
    }

    internal string Pin
    {
      get
      {
        return m_sPin;
      }
      set
      {
        if (m_sPin != value)
        {
          m_sPin = value;
          _Save();
        }
      }
    }

    internal string Internet
    {
      get
      {
        return m_sInternet;
      }
      set
      {
        if (m_sInternet != value)
        {
          m_sInternet = value;
          _Save();
        }
      }
    }

    internal OnlineContactProtocol Protocol
    {
      get
      {
        return m_nProtocol;
      }
      set
      {
        if (m_nProtocol != value)
        {
          m_nProtocol = value;
          _Save();
        }
      }
    }

    internal int Version
    {
      get
      {
        return m_nVersion;
      }
      set
      {
        if (m_nVersion != value)
        {
          m_nVersion = value;
          _Save();
        }
      }
    }

    protected override bool OnReadXml(XmlReader aXmlReader)
    {
      // Clear all fields

      m_sContactName = null;
      m_sBankCode = null;
      m_sUserID = null;
      m_sCustomerID = null;
      m_sPin = null;
      m_sInternet = null;
      m_nProtocol = 0;
      m_nVersion = 0;

      aXmlReader.ReadStartElement("Contact");
      // ReadElementString with a name throws if the next element has a different name, so
      // ContactName, BankCode and UserID are required and must come first, in this order.
      m_sContactName = aXmlReader.ReadElementString("ContactName");
      m_sBankCode = aXmlReader.ReadElementString("BankCode");
      m_sUserID = aXmlReader.ReadElementString("UserID");

      // Optional elements are tested in a fixed order; one that appears out of this order is left
      // unread, and ReadEndElement then throws because it finds an element instead of the closing
      // tag.
      if (aXmlReader.IsStartElement("CustomerID"))
      {
        m_sCustomerID = aXmlReader.ReadElementString();
      }

      if (aXmlReader.IsStartElement("Pin"))
      {
        m_sPin = aXmlReader.ReadElementString();
      }

      if (aXmlReader.IsStartElement("Internet"))
      {
        m_sInternet = aXmlReader.ReadElementString();
      }

      if (aXmlReader.IsStartElement("Protocol"))
      {
        // Protocol is stored as its integer value; XmlConvert.ToInt32 throws on non-numeric text,
        // and that exception leaves OnReadXml.
        m_nProtocol = (OnlineContactProtocol)XmlConvert.ToInt32(
          aXmlReader.ReadElementString());
      }

      if (aXmlReader.IsStartElement("Version"))
      {
        m_nVersion = XmlConvert.ToInt32(aXmlReader.ReadElementString());
      }

      aXmlReader.ReadEndElement();
      return true;
    }

    protected override void OnWriteXml(XmlWriter aXmlWriter)
    {
      aXmlWriter.WriteStartElement("Contact");
      aXmlWriter.WriteElementString("ContactName", m_sContactName);
      aXmlWriter.WriteElementString("BankCode", m_sBankCode);
      aXmlWriter.WriteElementString("UserID", m_sUserID);

      // A null optional string is omitted rather than written empty, so reading it back gives null
      // instead of an empty string.
      if (m_sCustomerID != null)
      {
        aXmlWriter.WriteElementString("CustomerID", m_sCustomerID);
      }

      if (m_sPin != null)
      {
        aXmlWriter.WriteElementString("Pin", m_sPin);
      }

      if (m_sInternet != null)
      {
        aXmlWriter.WriteElementString("Internet", m_sInternet);
      }

      // Protocol and Version are written on every save, so a contact saved here always reads them
      // back, for example a version of 0 stays 0.
      aXmlWriter.WriteElementString("Protocol", 
        XmlConvert.ToString((int)m_nProtocol));

      aXmlWriter.WriteElementString("Version",
        XmlConvert.ToString(m_nVersion));

      aXmlWriter.WriteEndElement();
    }

    private void _Save()
    {
      // Until a filename exists and name, bank code and user ID are all set, edits stay in memory
      // only; this keeps OnWriteXml from producing a file that lacks the elements OnReadXml
      // requires.
      if ((Filename != null) && (m_sContactName != null) && 
        (m_sBankCode != null) && (m_sUserID != null))
      {
        Save();
      }
    }

    private string m_sContactName;
    private string m_sBankCode;
    private string m_sUserID;
    private string m_sCustomerID;
    private string m_sPin;
    private string m_sInternet;
    private OnlineContactProtocol m_nProtocol;
    private int m_nVersion;
  } // class OnlineContactData
}
