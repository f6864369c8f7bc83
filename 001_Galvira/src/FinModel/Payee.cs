using System.Xml;
using Galvira.Swift;

namespace Galvira.FinModel {
  // A payee is a name of a person or entity with account information.
  // Payees can be stored XML text format in the payees.xml file.
  // The Payees class offers methods to manipulate and persist the Payee.

  partial class Payee {
    
    internal string Name        = null; // mandatory
    internal string AcctNo      = null; // mandatory
    internal string BankCode    = null; // mandatory
    internal string Memo1       = null;
    internal string Memo2       = null;
    internal string CountryCode = null; // ISO3166 Country code, e.g. "DE" for Germany.

    internal SwiftIBAN IBAN;
    internal string BIC     = null;

    static internal Payee ReadPayeeXml( XmlReader aXmlReader ) {
      Payee aPayee = new Payee();
      aPayee._Read( aXmlReader );
      return aPayee;
    } // ReadPayeeXml

    internal void WritePayeeXml( XmlWriter aXmlWriter ) {
      aXmlWriter.WriteStartElement( "Payee" );
      // Name is always written, even when null; the other fields are skipped when null, so the
      // reader must treat them as optional.
      aXmlWriter.WriteElementString( "Name", this.Name );
      if ( this.AcctNo != null )
        aXmlWriter.WriteElementString( "AcctNo", this.AcctNo );
      if ( this.BankCode != null )
        aXmlWriter.WriteElementString( "BankCode", this.BankCode );
      // Both memos use the same element name, so the reader has to tell them apart by order: the
      // first Memo is Memo1.
      if ( this.Memo1 != null )
        aXmlWriter.WriteElementString( "Memo", this.Memo1 );
      if ( this.Memo2 != null )
        aXmlWriter.WriteElementString( "Memo", this.Memo2 );
      if ( this.CountryCode != null )
        aXmlWriter.WriteElementString( "CountryCode", this.CountryCode );
      // IBAN is a value that uses IsNull rather than a null reference.
      if ( !this.IBAN.IsNull )
        aXmlWriter.WriteElementString( "IBAN", this.IBAN.IBAN );
      if ( this.BIC != null )
        aXmlWriter.WriteElementString( "BIC", this.BIC );
      aXmlWriter.WriteEndElement();
    } // WritePayeeXml
  } // class Payee

} // namespace Galvira.FinModel
