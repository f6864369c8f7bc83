using System;
using System.Collections;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using Galvira.Gosub;
using Galvira.Crypto;

using Galvira.FinTS;

namespace Galvira.FinModel {

  // ---------------------------------------------------------

  internal class TanInfo {
    internal TanInfo( int nSeqNo, string sTan ) {
      m_nSeqNo = nSeqNo;
      m_sTan = sTan;
    }

    private TanInfo() {
      m_nSeqNo = -1;
      m_sTan = null;
    }

    internal TanList TanList {
      get { return m_aTanList; }
      set { m_aTanList = value; }
    }

    internal int SeqNo {
      get { return m_nSeqNo; }
    }

    internal string Tan {
      get { return m_sTan; }
      set {
        if ( value != m_sTan ) {
          m_sTan = value;
          _SetDirty();
        }
      }
    }

    internal TanStatus Status {
      get { return m_nStatus; }
      set {
        if ( value != m_nStatus ) {
          m_nStatus = value;
          _SetDirty();
        }
      }
    }

    internal DateTime Used {
      get { return m_tUsed; }
      set {
        if ( value != m_tUsed ) {
          m_tUsed = value;
          _SetDirty();
        }
      }
    }

    internal void Use() {
      Status = TanStatus.Used;
      Used = DateTime.Now;
    }

    internal void Reuse() {
      Status = TanStatus.Available;
    }

    //  -------------------------------------------------------

    static internal TanInfo ReadTanInfoXml( XmlReader aXmlReader ) {
      TanInfo aTanInfo = new TanInfo();
      aTanInfo._Read( aXmlReader );
      return aTanInfo;
    } // ReadTanInfoXml

    internal void WriteTanInfoXml( XmlWriter aXmlWriter ) {
      aXmlWriter.WriteStartElement( "TanInfo" );
      aXmlWriter.WriteElementString( "Tan", this.Tan );
      aXmlWriter.WriteElementString( "Status", XmlConvert.ToString( (int) this.Status ) );
      // Used is only written for used TANs; _Read treats it as optional, leaving the default
      // DateTime otherwise.
      if ( this.Status == TanStatus.Used )
        aXmlWriter.WriteElementString( "Used", XmlConvert.ToString( this.Used ) );
      aXmlWriter.WriteElementString( "SeqNo", XmlConvert.ToString( this.SeqNo ) );
      aXmlWriter.WriteEndElement(); // </TanInfo>
    } // WriteTanInfoXml

    internal void SetSeqNo( int nSeqNo ) {
      m_nSeqNo = nSeqNo;
    } // SetSeqNo

    //  -------------------------------------------------------

    // Read the instance data from an XML stream
    // xml is encoded in UTF8
    private void _Read( XmlReader aXmlReader ) {
      // Element order must match WriteTanInfoXml: Tan and Status are required, then optional Used
      // and SeqNo in that order.
      aXmlReader.ReadStartElement();
      m_sTan = aXmlReader.ReadElementString( "Tan" );
      m_nStatus = (TanStatus) XmlConvert.ToInt32( aXmlReader.ReadElementString( "Status" ) );
      if ( aXmlReader.IsStartElement( "Used" ) )
        m_tUsed = XmlConvert.ToDateTime( aXmlReader.ReadElementString() );
      if ( aXmlReader.IsStartElement( "SeqNo" ) )
        m_nSeqNo = XmlConvert.ToInt32( aXmlReader.ReadElementString() );
      aXmlReader.ReadEndElement();
    } // _Read

    /// <summary>
    /// A TanInfo not yet attached to a list has no owner to mark dirty, so changes before AddTan
    /// are not tracked.
    /// </summary>
    private void _SetDirty() {
      if ( null != m_aTanList )
        m_aTanList.IsDirty = true;
    } // _SetDirty

    private TanList m_aTanList; // pointer to containing parent object (or null)
    private int m_nSeqNo;
    private string m_sTan;
    private TanStatus m_nStatus;
    private DateTime m_tUsed;
  } // class TanInfo

  // ---------------------------------------------------------

  // A TanList object serves as a container of the TAN numbers that
  // are used for authentication of orders sent to the bank.
  // The list is stored in a XML file, which is built in a way that
  // the list structure can be persisted without loss of information.

  internal class TanList: Persist {

    internal TanList( TanLists aParentTanLists )
      : base( aParentTanLists.ParentModel, true ) {
      m_aParentTanLists = aParentTanLists;
      m_vTans = new ArrayList();
    }

    internal string Number {
      get { return m_sNumber; }
      set {
        if ( value != m_sNumber ) {
          m_sNumber = value;
          IsDirty = true;
        }
      }
    }

    internal string ContactName {
      get { return m_sContactName; }
      set {
        if ( value != m_sContactName ) {
          m_sContactName = value;
          IsDirty = true;
        }
      }
    }

    internal TanListStatus Status {
      get { return m_nStatus; }
      set {
        if ( value != m_nStatus ) {
          m_nStatus = value;
          IsDirty = true;
        }
      }
    }

    internal int TanLength {
      get { return m_nTanLength; }
      set {
        if ( value != m_nTanLength ) {
          m_nTanLength = value;
          IsDirty = true;
        }
      }
    }

    internal int SeqNoLength {
      get { return m_nSeqNoLength; }
      set {
        if ( value != m_nSeqNoLength ) {
          m_nSeqNoLength = value;
          IsDirty = true;
        }
      }
    }

    internal int Count {
      get { return m_vTans.Count; }
    }

    internal int Available {
      get {
        int nAvailable = 0;
        for ( int i = 0; i < m_vTans.Count; i++ ) {
          TanInfo aTanInfo = (TanInfo) m_vTans[i];
          if ( aTanInfo.Status == TanStatus.Available )
            nAvailable++;
        }
        return nAvailable;
      } // get
    } // Available

    internal TanInfo this[int nIndex] {
      get {
        return (TanInfo) m_vTans[nIndex];
      }
    }

    internal IList TanInfoList {
      get {
        return m_vTans;
      }
    }

    // -------------------------------------------------------

    // Create a new TanInfo item with given TAN and SeqNo  parameters
    // and add it to the indexed list
    internal int AddTan( int nSeqNo, string sTan ) {
      TanInfo aTanInfo = new TanInfo( nSeqNo, sTan );
      IsDirty = true;
      return _InternalAdd( aTanInfo );
    } // AddTan

    // Add a TanInfo item to the indexed list
    internal int AddTan( TanInfo aTanInfo ) {
      IsDirty = true;
      return _InternalAdd( aTanInfo );
    } // AddTan

    internal void DeleteTan( int nIndex ) {
      IsDirty = true;
      m_vTans.RemoveAt( nIndex );
    } // DeleteTanItem

    internal void DeleteUsedTans() {
      // we have to move backwards through the array, because we are removing items!
      for ( int i = m_vTans.Count - 1; i >= 0; i-- ) {
        TanInfo aTanInfo = (TanInfo) m_vTans[i];
        if ( aTanInfo.Status == TanStatus.Used ) {
          IsDirty = true;
          m_vTans.RemoveAt( i );
        } // if
      } // for
    } // DeleteUsedTans

    // Compute the next sequence number as the current last SeqNo + 1.
    internal int NextSeqNo() {
      // Relies on the list being kept sorted by SeqNo, so the last element holds the highest
      // number; an empty list starts at 1.
      int nLastIndex = m_vTans.Count; // If the current last SeqNo is 37, return 38
      if ( nLastIndex == 0 )
        return 1;
      TanInfo aTanInfo = (TanInfo) m_vTans[nLastIndex-1];
      return aTanInfo.SeqNo + 1;
    } // NextSeqNo

    internal int FindTan( string sTan ) {
      // Currently only used in the import of new TAN lists,
      // so no sort is used here.
      for ( int i = 0; i < m_vTans.Count; i++ ) {
        TanInfo aTanInfo = (TanInfo) m_vTans[i];
        if ( aTanInfo.Tan == sTan )
          return i;
      } // for
      return -1;
    } // FindTan

    internal int FindTan( int nSeqNo ) {
      // Binary search in the current list
      // Returns index numberor a negative number
      return _Find( nSeqNo );
    } // FindTan

    // Procure the next free TAN. Mark as used, increment usage count, save storage
    internal TanInfo ProcureTan() {
      // Hands out the first available TAN in sequence order and saves at once, so a TAN is never
      // given out twice even if the program stops before the order is sent.
      for ( int i = 0; i < m_vTans.Count; i++ ) {
        TanInfo aTanInfo = (TanInfo) m_vTans[i];
        if ( aTanInfo.Status == TanStatus.Available ) {
          aTanInfo.Use();
          IsDirty = true;
          Save();
          return aTanInfo;
        } // if
      } // for
      return null;
    } // ProcureTan

    // Procure the TAN with the given sequence number. Mark as used, increment usage count, save
    internal TanInfo ProcureTan( int nSeqNo ) {
      int i = _Find( nSeqNo );
      if ( i < 0 )
        return null; // sequence number out of range!
      TanInfo aTanInfo = (TanInfo) m_vTans[i];
      if ( aTanInfo.Status != TanStatus.Available )
        return null; // tan was not available!
      aTanInfo.Use();
      IsDirty = true;
      Save();
      return aTanInfo;
    } // ProcureTan

    internal int ImportTanList( string sFilename ) {
      // Read the file into a single string
      int nImports = 0;
      string sTanData = null;
      using ( StreamReader aReader = new StreamReader( sFilename, Encoding.ASCII ) ) {
        sTanData = aReader.ReadToEnd();
      } // using
      // add leading and trailing spaces for easier pattern match at borders
      sTanData = (' ' + sTanData + ' ');

      // use RegEx class to scan input string and find matching pattern
      string sPattern = BuildRegex( SeqNoLength, TanLength );
      Regex aRegex = new Regex( sPattern );
      foreach ( Match aMatch in aRegex.Matches( sTanData ) ) {
        Group aTanGroup = aMatch.Groups["tan"];
        if ( aTanGroup == null )
          // The regex format is wrong. Log error or throw exception!
          throw new InvalidOperationException( "ImportTanList: Invalid Regex!" );
        string sTan = aTanGroup.Value;
        // see if new TAN has duplicate in current list
        if ( FindTan( sTan ) < 0 ) {
          // NO DUPLICATE -> PROCESS TAN
          Group aSeqGroup = aMatch.Groups["seqno"];
          int nSeqNo;
          // With SeqNoLength 0 the pattern has no seqno group, so numbers are assigned in file
          // order from the current highest.
          if ( aSeqGroup == null || !aSeqGroup.Success )
            nSeqNo = NextSeqNo();
          else {
            // take seqnumber of input, skip the TAN if it is already in use
            nSeqNo = Int32.Parse( aSeqGroup.Value );
            // A TAN whose explicit sequence number is already taken is dropped without being
            // counted, so the return value can be lower than the number of matches.
            if ( FindTan( nSeqNo ) >= 0 )
              continue;
          } // else
          AddTan( nSeqNo, sTan );
          nImports++;
        } // if
      } // foreach
      return nImports;
    }

    public static string BuildRegex( int nSeqNoLen, int nTanLen ) {
      StringBuilder sbPattern = new StringBuilder( 80 );

      // build the regex for a line like "11     985329"
      // We do not use back-references because we know that we match a single line.
      // using named groups: http://www.codeproject.com/KB/dotnet/RegExRef.aspx#Square3
      // code is short, but not very effective.
      // NOTE: Don't use '\b' in C# string literals, because '\b' means backspace there!
      sbPattern.Append( "\\b" ); // start at word border
      if ( nSeqNoLen > 0 ) {
        sbPattern.Append( "(?<seqno>\\d{1," ); // sequence ID
        sbPattern.Append( nSeqNoLen );
        sbPattern.Append( "})\\W+" );          // non-word boundary
      } // if
      sbPattern.Append( "(?<tan>\\d{" );
      sbPattern.Append( nTanLen ); // TAN Length
      sbPattern.Append( "})" );
      sbPattern.Append( "\\b" ); // end at word border
      return sbPattern.ToString();
    } // BuildRegex

    // ---------------------------------------------------------

    protected override bool OnMergeXml( XmlReader aXmlReader, bool fAddDuplicates, out int nAccepted, out int nRejected ) {
      nAccepted = 0;
      nRejected = 0;
      aXmlReader.ReadStartElement( "TanList" );
      if ( !aXmlReader.EOF ) {
        // skip header fields
        aXmlReader.ReadElementString( "Number" );
        if ( aXmlReader.IsStartElement( "ContactName" ) )
          aXmlReader.ReadElementString();
        aXmlReader.ReadElementString( "Status" );
        if ( aXmlReader.IsStartElement( "TanLength" ) )
          aXmlReader.ReadElementString();
        if ( aXmlReader.IsStartElement( "SeqNoLength" ) )
          aXmlReader.ReadElementString();
        while ( aXmlReader.IsStartElement( "TanInfo" ) ) {
          TanInfo aTanInfo = TanInfo.ReadTanInfoXml( aXmlReader );
          if ( FindTan( aTanInfo.Tan ) >= 0 )
            nRejected++; // new tan exists already - reject duplicated data!
          else {
            _InternalAdd( aTanInfo );
            nAccepted++;
          } // else
        } // while
        aXmlReader.ReadEndElement(); // </TanList>
      } // if
      // The aParentTanLists object must be stored in calling context
      return true;
    } // OnMergeXml

    // Read the instance data from an XML stream
    // the aXmlReader has already placed us at the right spot
    protected override bool OnReadXml( XmlReader aXmlReader ) {
      // Properties are set through their setters, so loading marks the list dirty whenever a value
      // differs from the previous one.
      Number = null;
      ContactName = null;
      Status = TanListStatus.Active;
      m_vTans.Clear();
      aXmlReader.ReadStartElement( "TanList" );
      if ( !aXmlReader.EOF ) {
        Number = aXmlReader.ReadElementString( "Number" );
        if ( aXmlReader.IsStartElement( "ContactName" ) )
          ContactName = aXmlReader.ReadElementString();
        Status = (TanListStatus) XmlConvert.ToInt32( aXmlReader.ReadElementString( "Status" ) );
        if ( aXmlReader.IsStartElement( "TanLength" ) )
          TanLength = XmlConvert.ToInt32( aXmlReader.ReadElementString() );
        if ( aXmlReader.IsStartElement( "SeqNoLength" ) )
          SeqNoLength = XmlConvert.ToInt32( aXmlReader.ReadElementString() );
        while ( aXmlReader.IsStartElement( "TanInfo" ) ) {
          TanInfo aTanInfo = TanInfo.ReadTanInfoXml( aXmlReader );
          _InternalAdd( aTanInfo );
        } // while
        aXmlReader.ReadEndElement(); // </TanList>
      } // if
      // The aParentTanLists object must be stored in calling context
      return true;
    } // OnReadXml

    // Save the object to an XML stream - encoded in UTF8
    protected override void OnWriteXml( XmlWriter aXmlWriter ) {
      aXmlWriter.WriteStartElement( "TanList" );
      aXmlWriter.WriteElementString( "Number", this.Number );
      if ( this.ContactName != null )
        aXmlWriter.WriteElementString( "ContactName", this.ContactName );
      aXmlWriter.WriteElementString( "Status", XmlConvert.ToString( (int) this.Status ) );
      // Zero is treated as unset, and OnReadXml accepts the element as optional, so lists without
      // these lengths round-trip unchanged.
      if ( TanLength > 0 )
        aXmlWriter.WriteElementString( "TanLength", XmlConvert.ToString( TanLength ) );
      if ( SeqNoLength > 0 )
        aXmlWriter.WriteElementString( "SeqNoLength", XmlConvert.ToString( SeqNoLength ) );
      foreach ( TanInfo aTanInfo in m_vTans )
        aTanInfo.WriteTanInfoXml( aXmlWriter );
      aXmlWriter.WriteEndElement(); // </TanList>
    } // OnWriteXml

    // =====================================================================

    private int _InternalAdd( TanInfo aTanInfoToAdd ) {
      // if no sequence number is present, add the next
      if ( aTanInfoToAdd.SeqNo < 0 )
        aTanInfoToAdd.SetSeqNo( NextSeqNo() );
      aTanInfoToAdd.TanList = this;

      // binary search the first item that is higher than the nSeqNo to add
      int nPos = _Find( aTanInfoToAdd.SeqNo );
      if ( nPos < 0 )
        nPos = ~nPos;
      // BinarySearch may land on any of several items with equal SeqNo, so step past all of them
      // and append the new item after its equals; merged lists then keep insertion order within
      // one number.
      while ( nPos < m_vTans.Count ) {
        TanInfo aTanInfo = (TanInfo) m_vTans[nPos];
        if ( aTanInfo.SeqNo != aTanInfoToAdd.SeqNo )
          break;
        nPos++; // skip items with the same sequence number
      } // while

      m_vTans.Insert( nPos, aTanInfoToAdd );
      return nPos;
    } // _InternalAdd

    private int _Find( int nSeqNo ) {
      return m_vTans.BinarySearch( 0, m_vTans.Count, nSeqNo, g_aSeqNoComparer );
    } // _Find

    private static SeqNoComparer g_aSeqNoComparer = new SeqNoComparer();

    private class SeqNoComparer: IComparer {
      int IComparer.Compare( object x, object y ) {
        TanInfo aTanInfo = x as TanInfo;
        // The comparer accepts either a TanInfo or a boxed int, so _Find can search by a bare
        // sequence number without building a TanInfo.
        int xi = aTanInfo != null ? aTanInfo.SeqNo : (int) x;
        aTanInfo = y as TanInfo;
        int yi = aTanInfo != null ? aTanInfo.SeqNo : (int) y;
        // Plain subtraction stays in range here because sequence numbers are small non-negative
        // values, e.g. 37 - 12 = 25 means x sorts after y.
        return xi - yi;
      } //  Compare
    } // class SeqNoComparer

    // -------------------------------------------------------

    private string m_sNumber;
    private string m_sContactName;
    private TanListStatus m_nStatus;
    private int m_nTanLength;
    private int m_nSeqNoLength;
    private TanLists m_aParentTanLists;
    private ArrayList m_vTans;
  } // class TanList

  // ===========================================================

  // A TanLists object serves as a container of the TanList objects
  // Each tan list is a xml file stored in a fixed directory.
  // The TanList files are loaded when the TanLists object is created.

  internal class TanLists {
    internal TanLists( Model aParentModel, string sTanListsPath ) {
      m_aParentModel = aParentModel;
      m_sTanListsPath = sTanListsPath;
      m_vTanLists = new ArrayList();
      _LoadTanLists();
    }

    internal Model ParentModel {
      get { return m_aParentModel; }
    }

    internal string TanListsPath {
      get { return m_sTanListsPath; }
    }

    internal int Count {
      get { return m_vTanLists.Count; }
    }

    internal TanList this[int nIndex] {
      get { return (TanList) m_vTanLists[nIndex]; }
    }

    //  -------------------------------------------------------

    internal IList TanListsList {
      get { return m_vTanLists; }
    }

    internal int StoreTanList( TanList aTanList ) {
      //  Compute pathname
      string sFileName = DateTime.Now.ToString("yyyyMMddHHmmss")+".xml";
      aTanList.SaveAs( Path.Combine( m_sTanListsPath, sFileName ) );

      // add TanList in memory
      return m_vTanLists.Add( aTanList );
    } // StoreTanList

    // Delete the TanList from our in-memory list and delete the file
    internal void DeleteTanList( int nIndex ) {
      TanList aTanList = (TanList) m_vTanLists[nIndex];
      m_vTanLists.RemoveAt( nIndex );
      // The list is removed from memory even if deleting its file fails.
      aTanList.Delete(); // ignore return
    } // DeleteTanList

    internal int FindTanList( string sNumber ) {
      for ( int i = 0; i < m_vTanLists.Count; i++ ) {
        TanList aTanList = (TanList) m_vTanLists[i];
        if ( String.Compare( aTanList.Number, sNumber, true ) == 0 )
          return i;
      } // for
      return -1;
    } // FindTanList

    // Delete all lists, e.g. un card replacement
    internal void DeleteAllTanLists() {
      for ( int i = 0; i < m_vTanLists.Count; i++ ) {
        TanList aTanList = (TanList) m_vTanLists[i];
        aTanList.Delete(); // ignore return
      } // foreach
      m_vTanLists.Clear();
    } // DeleteAllTanLists

    // procure a TAN for a work order. We need the ContactName to find the right TanList.
    internal TanInfo ProcureTan( string sContactName, int nSeqNo ) {
      TanInfo aTanInfo = null;
      for ( int i = 0; i < m_vTanLists.Count; i++ ) {
        TanList aTanList = (TanList) m_vTanLists[i];
        // Lists are tried in load order; the first active list for the contact with a usable TAN
        // wins. A negative nSeqNo asks for the next free TAN.
        if ( aTanList.Status == TanListStatus.Active &&
          aTanList.ContactName == sContactName ) {
          if ( nSeqNo >= 0 )
            aTanInfo = aTanList.ProcureTan( nSeqNo );
          else
            aTanInfo = aTanList.ProcureTan();
          if ( aTanInfo != null )
            break; // found a TAN in the tan lists
        } // if
      } // for
      return aTanInfo;
    } // ProcureTan

    // Private and Helper ------------------------------------------------

    private void _LoadTanLists() {
      // Any file that fails to load is skipped silently rather than aborting the whole load.
      string[] vTanListsFiles = Directory.GetFiles( m_sTanListsPath, "*.xml" );
      foreach ( string sFilePath in vTanListsFiles ) {
        string sName = Path.GetFileNameWithoutExtension( sFilePath );
        TanList aTanList = new TanList( this );
        if ( aTanList.Load( sFilePath ) )
          m_vTanLists.Add( aTanList );
      } // foreach
    } // _LoadTanLists

    private Model m_aParentModel;
    private string m_sTanListsPath;
    private ArrayList m_vTanLists;
  } // class TanLists

} // namespace Galvira.FinModel
