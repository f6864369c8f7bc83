using System;
using System.Collections;
using System.Xml;
using Galvira.Gosub;
using Galvira.Swift;
using Galvira.FinTS;

namespace Galvira.FinModel {
  // A container and processing unit for FinTS orders that cannot be sent to the
  // bank at the moment, and that should be sent when the next synchronization
  // takes place. The class is based on Persist, so that it can load and save
  // itself from/to the database.
  // Orders can be added to the Outbox, removed from the Outbox, or re-tried.

  class Outbox: Persist {

    internal Outbox( Model aModel )
      : base( aModel, true ) {
    } // constructor

    // Acess to Orders ------------------------------------------------------

    internal int Count {
      get {
        return m_vOrders.Count;
      } // get
    } // Count

    // Note that the Active orders are not at the beginning of the list
    internal int ActiveCount {
      get {
        int n = 0;
        foreach ( Order aOrder in m_vOrders )
          if ( aOrder.State == OrderState.Active )
            n++;
        return n;
      } // get
    } // ActiveCount

    internal Order this[int nIndex] {
      get {
        return (Order) m_vOrders[nIndex];
      } // get
    } // this[]

    internal int GetOrderIndex( Order aOrder ) {
      return m_vOrders.IndexOf( aOrder );
    } // GetOrderIndex

    // Posts an order, returns the insert position in the order list
    internal int PostOrder( Order aOrder ) {
      DateTime tStamp = DateTime.Now;
      SwiftDate aEntryDate = new SwiftDate( tStamp );
      SwiftTime aEntryTime = new SwiftTime( tStamp );
      // OutboxID has one-second resolution, so two orders posted in the same second share an ID
      // and FindOrder returns the first of them.
      aOrder.OutboxID = "OB" + aEntryDate.ToString( SwiftDateFormat.YYYYMMDD ) +
                        aEntryTime.ToString( SwiftTimeFormat.HHMMSS );
      // The insert position is returned so callers can select the new row; the list is saved
      // immediately so a posted order survives a crash.
      int nInsertPos = _InsertOrder( aOrder );
      IsDirty = true;
      Save();
      return nInsertPos;
    } // PostOrder

    internal void RetryOrder( Order aOrder ) {
      aOrder.RetryOrder();
      Save();
    } // RetryOrder

    internal void DeleteOrder( Order aOrder ) {
      // The state is set before removal so other holders of the Order see it as deleted; FindOrder
      // no longer returns it.
      aOrder.State = OrderState.Deleted;
      m_vOrders.Remove( aOrder );
      Save();
    } // DeleteOrder

    internal Order FindOrder( string sOutboxID ) {
      int ix = FindOrderIndex( sOutboxID );
      if ( ix >= 0 )
        return (Order) m_vOrders[ix];
      else
        return null;
    } // FindOrder

    internal int FindOrderIndex( string sOutboxID ) {
      for ( int i = 0; i < m_vOrders.Count; i++ ) {
        Order aOrder = (Order) m_vOrders[i];
        if ( aOrder.OutboxID == sOutboxID )
          return i;
      } // for
      return -1;
    } // FindOrderIndex

    // Posts a remitt order, convenience method
    internal string PostRemittOrder( Acct aOrderAcct,
      FinRemitt aRemitt, string sOrderTag, string sOrderText ) {
      Order aOrder = CreateRemittOrder( aOrderAcct, aRemitt, sOrderTag, sOrderText );
      PostOrder( aOrder );
      return aOrder.OutboxID;
    } // PostRemittOrder

    // With the help of FinTS, serialize the remitt into an XML data block.
    internal static Order CreateRemittOrder( Acct aOrderAcct,
      FinRemitt aRemitt, string sOrderTag, string sOrderText ) {

      DateTime tStamp = DateTime.Now;
      SwiftDate aEntryDate = new SwiftDate( tStamp );
      SwiftTime aEntryTime = new SwiftTime( tStamp );

      Order aOrder = new Order();
      aOrder.OrderAcctIBAN = aOrderAcct.IBAN;
      aOrder.EntryDate = aEntryDate;
      aOrder.EntryTime = aEntryTime;
      aOrder.State = OrderState.Active;
      aOrder.OrderText = sOrderText;
      aOrder.OrderAmount = aRemitt.Amount.Value;

      XmlDocument aOrderXml = aRemitt.ToXml( sOrderTag );
      aOrder.OrderData = aOrderXml.DocumentElement;
      return aOrder;
    } // CreateRemittOrder

    // IPersist Implementation ==============================================

    // Load the object from an XML stream, returns TRUE if successful
    // xml is encoded in UTF8
    protected override bool OnReadXml( XmlReader aXmlReader ) {
      m_vOrders.Clear();
      aXmlReader.ReadStartElement( "Outbox" );
      // An empty <Outbox/> leaves the reader past the element, so no end tag is read in that case.
      if ( !aXmlReader.EOF ) {
        while ( aXmlReader.IsStartElement( "Order" ) ) {
          Order aOrder = new Order();
          aOrder.ReadXml( aXmlReader );
          // Orders are re-sorted on load, so the file order does not need to be chronological.
          _InsertOrder( aOrder );
        } // while
        aXmlReader.ReadEndElement(); // </Outbox>
      } // if
      return true;
    } // OnReadXml

    // Save the object to an XML stream - encoded in UTF8
    protected override void OnWriteXml( XmlWriter aXmlWriter ) {
      aXmlWriter.WriteStartElement( "Outbox" );
      foreach ( Order aOrder in m_vOrders )
        aOrder.WriteXml( aXmlWriter );
      aXmlWriter.WriteEndElement(); // </Outbox>
    } // OnWriteXml

    // Private =============================================================

    private int _InsertOrder( Order aOrder ) {
      // Orders stay sorted by entry date then time; on equal timestamps BinarySearch returns one
      // of the equals, so the new order goes at that position, not strictly after them.
      int nPos = m_vOrders.BinarySearch( 0, m_vOrders.Count, aOrder, g_aComparer );
      if ( nPos < 0 )
        nPos = ~nPos;
      m_vOrders.Insert( nPos, aOrder );
      aOrder.Outbox = this;
      return nPos;
    } // _InsertOrder

    private static EntryDateTimeComparer g_aComparer = new EntryDateTimeComparer();

    private class EntryDateTimeComparer: IComparer {
      int IComparer.Compare( object x, object y ) {
        Order aOrderx = (Order) x;
        Order aOrdery = (Order) y;
        int d = aOrderx.EntryDate.CompareTo( aOrdery.EntryDate );
        if ( d == 0 )
          d = aOrderx.EntryTime.CompareTo( aOrdery.EntryTime );
        return d;
      } //  Compare
    } // class EntryDateTimeComparer

    private ArrayList m_vOrders = new ArrayList();
  } // class Outbox

} // namespace Galvira.FinModel
