namespace Galvira.FinModel {
  using Galvira.Csv;

  internal partial class ImportExportBrinoFen {
    // ------------------------------------------------------------------
    // Private part
    // ------------------------------------------------------------------

    /// <summary>
    /// Reverse of PayeeToCsv. A row without company, first and family name gives no payee
    /// (null), so it is skipped like the header.
    /// </summary>
    private Payee _CsvToPayee(CsvValues aCsv) {
      string		sName;
      sName = _FindName(aCsv[(int) CsvPayeeIndex.Company],
	  aCsv[(int) CsvPayeeIndex.FirstName],
	  aCsv[(int) CsvPayeeIndex.FamilyName]);
      if (sName == null) {
	return null;
      }

      Payee		aPayee = new Payee();
      aPayee.Name = sName;
      aPayee.AcctNo = aCsv[(int) CsvPayeeIndex.AcctNo];
      aPayee.BankCode = aCsv[(int) CsvPayeeIndex.BankCode];
      aPayee.CountryCode = aCsv[(int) CsvPayeeIndex.Country];
      aPayee.Memo1 = aCsv[(int) CsvPayeeIndex.Customer];
      aPayee.Memo2 = aCsv[(int) CsvPayeeIndex.Member];

      return aPayee;
    }
  }
}
