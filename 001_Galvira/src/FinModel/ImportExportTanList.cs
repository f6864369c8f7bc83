/*
 * Imports a TAN list from a text file by passing the file name to TanList.ImportTanList. Supports
 * lists import only, and every call reports Success.
 */
namespace Galvira.FinModel {
  using Galvira.Crypto;

  internal class ImportExportTanList : ImportExport {
    // ------------------------------------------------------------------
    // Public part
    // ------------------------------------------------------------------
    internal ImportExportTanList() {
      Supports = ImportExportSupports.ImportTanList;
      // The display name comes from Txt.Get with a key, not from a fixed string.
      FilterName = Txt.Get("ImportExportTanList_FilterName");
      FilterSuffix = "txt";
    }

    internal override ImportExportResult ImportTanList(string sFilename,
	TanList aTanList, bool fAddDuplicates,
	out int nAccepted, out int nRejected) {
      // The count returned by ImportTanList becomes nAccepted unchanged.
      nAccepted = aTanList.ImportTanList(sFilename);

      // Always succeeded. fAddDuplicates is irrelevant in this context
      nRejected = 0;
      return ImportExportResult.Success;
    }
  }
}
