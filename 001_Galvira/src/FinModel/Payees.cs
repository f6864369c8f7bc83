using System;
using System.Collections;
using System.Xml;
using Galvira.Gosub;

namespace Galvira.FinModel {
  // A container and processing unit for storing and retrieving Payees.
  // Payees can be stored XML text format in the payees.xml file.

  class Payees: Persist {

    internal Payees( Model aModel )
      : base( aModel, true ) {
    } // constructor

    // Acess to Payees ------------------------------------------------------

    internal int Count {
      get {
        return m_vPayees.Count;
      } // get
    } // Count

    internal IList PayeesList {
      get {
        return m_vPayees;
      } // get
    } // PayeesList

    internal GosubStringSet PayeeNames {
      get {
        return m_vPayeeNames;
      } // get
    } // PayeeNames

    internal Payee this[int nIndex] {
      get {
        return (Payee) m_vPayees[nIndex];
      } // get
    } // this[]

    internal Payee FindPayee( string sName ) {
      int nPos = FindPayeeIndex( sName );
      if ( nPos < 0 )
        return null;
      else
        return (Payee) m_vPayees[nPos];
    } // FindPayee

    internal int FindPayeeIndex( string sName ) {
      Payee aPayee = new Payee();
      aPayee.Name = sName;
      return _FindPayee( aPayee );
    } // FindPayeeIndex

    internal bool Exists( string sName ) {
      Payee aPayee = new Payee();
      aPayee.Name = sName;
      int nPos = _FindPayee( aPayee );
      return nPos >= 0;
    } // Exists

    // Adds the aPayee item if it does not exist already.
    // Does not modify any members of aPayee. Replaces
    // any possible existing object of the same name.
    // Returns Index position of aPayee item.
    internal int AddPayee( Payee aPayee ) {
      int nPos = _InsertPayee( aPayee );
      IsDirty = true;
      return nPos;
    } // AddPayee

    // Adds the aPayee item if it does not exist already. Rename if required.
    // Returns TRUE if the Payee was added, FALSE if it was rejected.
    internal bool ImportPayee( Payee aPayee, bool fAddDuplicate ) {
      bool fAccepted = false;
      // Returns the index on an exact name match, or the complement of the insertion point, as
      // ArrayList.BinarySearch does.
      int nPos = _FindPayee( aPayee ); // search for items with lower or equal name
      if ( nPos < 0 ) {
        // Item not found. Insert new Payee at its sorted position.
        nPos = ~nPos;
        m_vPayees.Insert( nPos, aPayee );
        m_vPayeeNames.Add( aPayee.Name );
        fAccepted = true;
      } // if
      else if ( fAddDuplicate ) {
        // With duplicates allowed, the imported payee is renamed rather than replacing the
        // existing one, e.g. "Miller" becomes "Miller (2)".
        aPayee.Name = _UniqueName( aPayee.Name );
        _InsertPayee( aPayee );
        fAccepted = true;
      } // else
      return fAccepted;
    } // ImportPayee
  
    internal void DeletePayee( Payee aPayee ) {
      // The payee must exist; a missing name gives a negative index and RemoveAt throws.
      int nPos = _FindPayee( aPayee );
      m_vPayees.RemoveAt( nPos );
      m_vPayeeNames.Remove( aPayee.Name );
      IsDirty = true;
    } // DeletePayee

    internal void DeleteAll() {
      m_vPayees.Clear();
      m_vPayeeNames.Clear();
      IsDirty = true;
    } // DeleteAll

    // Updates the existing aPayee item after properties have been changed.
    // Returns new position of the item.
    internal int UpdatePayee( Payee aPayee ) {
      // Removal is done by reference before reinsertion, because a changed name would put the item
      // out of sorted order.
      m_vPayees.Remove( aPayee );
      int nPos = _InsertPayee( aPayee );
      IsDirty = true;
      return nPos;
    } // UpdatePayee

    // When adding a bank entity transaction to the module,
    // store the payee of the entity transaction to the payee database.
    // Create a new payee or update existing payee.
    // Memos are only stored if the payee has none yet.
    internal void StorePayee( string sPayeeName,
      string sAcctNo, string sBankCode, string sMemo1, string sMemo2 ) {

      // Account data is refreshed on every call, but memos are kept from the first time they are
      // stored.
      sAcctNo = Model.Trim( sAcctNo );
      sBankCode = Model.Trim( sBankCode );

      Payee aPayee = FindPayee( sPayeeName );
      if ( aPayee == null ) {
        // create a new Payee
        aPayee = new Payee();
        aPayee.Name = sPayeeName;
        _InsertPayee( aPayee );
      } // if

      // refresh bankinfo
      aPayee.AcctNo = sAcctNo;
      aPayee.BankCode = sBankCode;
      // Payees stored from transactions are always marked as German accounts.
      aPayee.CountryCode = "DE";

      // store memos only once
      if ( aPayee.Memo1 == null ) {
        aPayee.Memo1 = sMemo1;
        aPayee.Memo2 = sMemo2;
      } // if

      IsDirty = true;
    } // StorePayee

    // IPersist Implementation ==============================================

    // Load the object from an XML stream, returns TRUE if successful
    // xml is encoded in UTF8
    protected override bool OnReadXml( XmlReader aXmlReader ) {
      m_vPayees.Clear();
      m_vPayeeNames.Clear();
      int nAccepted, nRejected;
      // Reading is a merge into an emptied list with duplicates rejected, so a file holding the
      // same name twice keeps only the first.
      return OnMergeXml( aXmlReader, false, out nAccepted, out nRejected );
   } // OnReadXml

    // Merge the object with the XML stream, returns TRUE if successful
    protected override bool OnMergeXml( XmlReader aXmlReader, bool fAddDuplicates, out int nAccepted, out int nRejected ) {
      nAccepted = 0;
      nRejected = 0;
      aXmlReader.ReadStartElement( "Payees" );
      // An empty <Payees/> element leaves nothing to read, so no end tag is consumed.
      if ( !aXmlReader.EOF ) {
        while ( aXmlReader.IsStartElement( "Payee" ) ) {
          Payee aPayee = Payee.ReadPayeeXml( aXmlReader );
          if ( ImportPayee( aPayee, fAddDuplicates ) )
            nAccepted++;
          else
            nRejected++;
        } // while
        aXmlReader.ReadEndElement(); // </Payees>
      } // if
      return true;
    } // OnMergeXml

    // Save the object to an XML stream - encoded in UTF8
    protected override void OnWriteXml( XmlWriter aXmlWriter ) {
      aXmlWriter.WriteStartElement( "Payees" );
      foreach ( Payee aPayee in m_vPayees ) {
        aPayee.WritePayeeXml( aXmlWriter );
      } // foreach
      aXmlWriter.WriteEndElement(); // </Payees>
    } // OnWriteXml

    // Private =============================================================

    private int _InsertPayee( Payee aPayee ) {
      // Insert the new payee at the right position
      // replaces existing payee
      int nPos = _FindPayee( aPayee );
      if ( nPos < 0 ) {
        // Item not found. Insert new Payee at its sorted position.
        nPos = ~nPos;
        m_vPayees.Insert( nPos, aPayee );
        m_vPayeeNames.Add( aPayee.Name );
      } // if
      else
        m_vPayees[nPos] = aPayee;
      return nPos;
    } // _InsertPayee

    private int _FindPayee( Payee aPayee ) {
      return m_vPayees.BinarySearch( 0, m_vPayees.Count, aPayee, g_aComparer );
    } // _FindPayee

    // Build a unique name for the payee
    private string _UniqueName( string sPayeeName ) {
      Payee aPayee = new Payee();
      aPayee.Name = sPayeeName;
      int i = 2;
      while ( _FindPayee( aPayee ) >= 0 ) {
        string sCat = " (" + i + ")";
        i++;
        // Names are kept to 54 characters: a 53-character name with suffix " (2)" is cut to 50
        // characters before the suffix.
        if ( sPayeeName.Length + sCat.Length > 54 )
          aPayee.Name = sPayeeName.Substring( 0, 54 - sCat.Length ) + sCat;
        else
          aPayee.Name = sPayeeName + sCat;
      }
      return aPayee.Name;
    } // _UniqueName

    // Members ------------------------------------------------------------

    private static PayeeNameComparer g_aComparer = new PayeeNameComparer();

    private class PayeeNameComparer: IComparer {
      int IComparer.Compare( object x, object y ) {
        Payee aPayeex = (Payee) x;
        Payee aPayeey = (Payee) y;
        // Names compare case-insensitively, so "Müller" and "müller" count as the same payee and
        // only one can exist.
        int d = string.Compare( aPayeex.Name, aPayeey.Name, true );
        return d;
      } //  Compare
    } // class PayeeNameComparer

    ArrayList m_vPayees = new ArrayList();
    GosubStringSet m_vPayeeNames = new GosubStringSet();

  } // class Payees

} // namespace Galvira.FinModel
