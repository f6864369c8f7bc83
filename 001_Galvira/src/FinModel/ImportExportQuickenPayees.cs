/*
 * Maps payees onto comma-separated rows of 14 columns for the ImportExportCsv payee loops. Export
 * fills four of these columns, and import reads three of them back. No header is written or
 * expected, so every row is read as data. Statement hooks are not overridden, and Supports lists
 * payees only.
 */
namespace Galvira.FinModel {
  using Galvira.Csv;
  using Galvira.Swift;

  /// <summary>
  /// Comma CSV payee list without header: name, bank code and account number.
  /// </summary>
  internal class ImportExportQuickenPayees : ImportExportCsv {
    // ------------------------------------------------------------------
    // Local enumerations
    // ------------------------------------------------------------------

    private enum CsvPayeeIndex {
      DisplayName,
      OwnerName,
      Salutation,
      Title,
      Street,
      City,
      Phone,
      Fax,
      VatNumber,
      BankName,
      BankCode,
      AcctNo,
      /// <summary>
      /// Zero1 and Zero2 are never written, so both stay unset in exported rows.
      /// </summary>
      Zero1,
      Zero2,

      NumValues,
    }


    // ------------------------------------------------------------------
    // Public part
    // ------------------------------------------------------------------

    internal ImportExportQuickenPayees() :
      base(ImportExportSupports.ImportPayees | ImportExportSupports.ExportPayees,
		"Quicken", "txt") {
    }

    // ------------------------------------------------------------------
    // Payees operations
    // ------------------------------------------------------------------

    protected override CsvFile CreatePayeeCsv() {
      CsvFile aCsvFile = new CsvFile(',', (int) CsvPayeeIndex.NumValues);
      return aCsvFile;
    }

    /// <summary>
    /// Writes nothing, so exported files start directly with payee rows; to match, CsvToPayee
    /// treats the first line as data.
    /// </summary>
    protected override void InitPayeeToCsv(CsvFile aCsvFile) {
    }

    protected override void PayeeToCsv(Payee aPayee, CsvValues aCsv) {
      aCsv[(int) CsvPayeeIndex.DisplayName] = aPayee.Name;
      // The name goes into both the display and the owner column, but import reads only the
      // display column.
      aCsv[(int) CsvPayeeIndex.OwnerName] = aPayee.Name;
      aCsv[(int) CsvPayeeIndex.BankCode] = aPayee.BankCode;
      aCsv[(int) CsvPayeeIndex.AcctNo] = aPayee.AcctNo;
    }

    protected override Payee CsvToPayee(CsvValues aCsv) {
      // Reverse of PayeeToCsv; a row without a display name gives no payee.
      if (aCsv[(int) CsvPayeeIndex.DisplayName] == null) {
	return null;
      }
      Payee aPayee = new Payee();
      aPayee.Name = aCsv[(int) CsvPayeeIndex.DisplayName];
      aPayee.BankCode = aCsv[(int) CsvPayeeIndex.BankCode];
      aPayee.AcctNo = aCsv[(int) CsvPayeeIndex.AcctNo];
      return aPayee;
    }
  }
}
