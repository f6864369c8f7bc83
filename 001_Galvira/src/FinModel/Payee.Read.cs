using System.Xml;
using Galvira.Swift;

namespace Galvira.FinModel {
  // Reading part of Payee: the reverse of WritePayeeXml.

  partial class Payee {

    // Reads one <Payee> element in the order WritePayeeXml writes it. The two memos share
    // the element name "Memo": the first one read is Memo1, the second Memo2.
    private void _Read( XmlReader aXmlReader ) {
      aXmlReader.ReadStartElement( "Payee" );
      this.Name = aXmlReader.ReadElementString( "Name" );
      if ( aXmlReader.IsStartElement( "AcctNo" ) )
        this.AcctNo = aXmlReader.ReadElementString();
      if ( aXmlReader.IsStartElement( "BankCode" ) )
        this.BankCode = aXmlReader.ReadElementString();
      if ( aXmlReader.IsStartElement( "Memo" ) )
        this.Memo1 = aXmlReader.ReadElementString();
      if ( aXmlReader.IsStartElement( "Memo" ) )
        this.Memo2 = aXmlReader.ReadElementString();
      if ( aXmlReader.IsStartElement( "CountryCode" ) )
        this.CountryCode = aXmlReader.ReadElementString();
      if ( aXmlReader.IsStartElement( "IBAN" ) )
        this.IBAN = new SwiftIBAN( aXmlReader.ReadElementString() );
      if ( aXmlReader.IsStartElement( "BIC" ) )
        this.BIC = aXmlReader.ReadElementString();
      aXmlReader.ReadEndElement(); // </Payee>
    } // _Read
  } // class Payee

} // namespace Galvira.FinModel
