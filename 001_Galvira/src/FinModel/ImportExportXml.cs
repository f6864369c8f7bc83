/*
 * Imports and exports payees and TAN lists in the program's own XML format by handing the work to
 * the Payees and TanList objects. Imports call Merge and exports call SaveCopyAs with false, and
 * each boolean result becomes Success or BadFile. Statements are not supported.
 */
namespace Galvira.FinModel {
  using Galvira.Crypto;

  internal class ImportExportXml : ImportExport {
    // ------------------------------------------------------------------
    // Public part
    // ------------------------------------------------------------------
    internal ImportExportXml() :
      base(ImportExportSupports.ImportPayees | ImportExportSupports.ExportPayees
	  | ImportExportSupports.ImportTanList | ImportExportSupports.ExportTanList,
	  "Galvira XML", "xml") {
    }

    internal override ImportExportResult ImportPayees(string sFilename,
	Payees aPayees, bool fAddDuplicates,
	out int nAccepted, out int nRejected) {
      nAccepted = 0;
      nRejected = 0;

      ImportExportResult	nRes;
      // Merge assigns both counters through its out parameters, replacing the zeros set above.
      if (aPayees.Merge(sFilename, fAddDuplicates,
		out nAccepted, out nRejected)) {
	nRes = ImportExportResult.Success;
      } else {
	nRes = ImportExportResult.BadFile;
      }

      return nRes;
    }

    internal override ImportExportResult ExportPayees(string sFilename,
		Payees aPayees) {
      // Always export uncrypted.
      if (aPayees.SaveCopyAs(sFilename, false)) {
	return ImportExportResult.Success;
      } else {
	return ImportExportResult.BadFile;
      }
    }

    internal override ImportExportResult ImportTanList(string sFilename,
	TanList aTanList, bool fAddDuplicates,
	out int nAccepted, out int nRejected) {
      nAccepted = 0;
      nRejected = 0;

      ImportExportResult	nRes;
      // Same pattern as ImportPayees, with the TAN list's own Merge doing the duplicate handling
      // and the counting.
      if (aTanList.Merge(sFilename, fAddDuplicates,
		out nAccepted, out nRejected)) {
	nRes = ImportExportResult.Success;
      } else {
	nRes = ImportExportResult.BadFile;
      }

      return nRes;
    }

    internal override ImportExportResult ExportTanList(string sFilename,
		TanList aTanList) {
      // Always export uncrypted.
      if (aTanList.SaveCopyAs(sFilename, false)) {
	return ImportExportResult.Success;
      } else {
	return ImportExportResult.BadFile;
      }
    }
  }
}
