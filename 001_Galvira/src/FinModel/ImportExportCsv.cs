/*
 * Runs statement and payee import and export for delimited text files as fixed loops that call
 * overridable hooks. Imports open the CsvFile built by CreateStmtCsv or CreatePayeeCsv and read
 * rows until ReadLine returns null. Each row is turned into an object, handed to the account
 * statement or payee list, and counted as accepted or rejected. Exports create the file, call the
 * Init hook once, then fill and write one CsvValues per object. The default hooks throw
 * NotSupportedException, so a subclass overrides only the hooks of the operations it supports.
 */
namespace Galvira.FinModel {
  using System;
  using System.Collections;
  using Galvira.Csv;
  using Galvira.Swift;

  internal class ImportExportCsv : ImportExport {

    // ------------------------------------------------------------------
    // General import/export function implementations
    // ------------------------------------------------------------------
    internal ImportExportCsv(ImportExportSupports nSupports,
	string sFilterName, string sFilterSuffix) :
      base(nSupports, sFilterName, sFilterSuffix) {
    }

    // ------------------------------------------------------------------
    // Specific import/export function implementations
    // ------------------------------------------------------------------
    internal override ImportExportResult ImportStmt(string sFilename,
		Acct aAcct, bool fAddDuplicates,
		out int nAccepted, out int nRejected) {
      nAccepted = 0;
      nRejected = 0;

      // CreateStmtCsv runs outside the try, so an exception it throws leaves this method instead
      // of becoming BadFile. The using block disposes the file on every exit, including the return
      // in the catch.
      using (CsvFile aCsvFile = CreateStmtCsv()) {
	try {
	  aCsvFile.Open(sFilename);

	  for (;;) {
	    CsvValues aCsvValues;

	    aCsvValues = aCsvFile.ReadLine();

	    if (aCsvValues == null) {
	      break;			// All done
	    }

	    AcctStmtEntry aStmtEntry;

	    // A null entry, such as the one for a header row, counts as neither accepted nor rejected.
	    aStmtEntry = CsvToStmtEntry(aCsvValues);
	    if (aStmtEntry == null) {
	      continue;			// No data, e.g. first column header
	    }

	    // The boolean from AddStmtEntry alone decides which counter grows.
	    if (aAcct.Stmt.AddStmtEntry(aStmtEntry, fAddDuplicates)) {
	      nAccepted++;
	    } else {
	      nRejected++;
	    }
	  }
	} catch (Exception) {
	  // Any exception from reading or from a hook ends the import as BadFile. Entries added before
	  // it stay in the statement, and the counters keep their values.
	  return ImportExportResult.BadFile;
	}
      }

      return ImportExportResult.Success;
    }

    internal override ImportExportResult ExportStmt(string sFilename,
		Acct aAcct, SwiftBalance aOpeningBalance, IList vEntries) {

      CsvValues		aCsv;


      using (CsvFile aCsvFile = CreateStmtCsv()) {
	try {
	  aCsvFile.Create(sFilename);
	  // The Init hook must run before the loop, because it writes the header and sets up any state
	  // that StmtEntryToCsv reads.
	  InitStmtEntryToCsv(aCsvFile, aOpeningBalance);

	  foreach (AcctStmtEntry aStmtEntry in vEntries) {
	    // Each row gets its own CsvValues from CreateValues, and StmtEntryToCsv fills it before it
	    // is written.
	    aCsv = aCsvFile.CreateValues();
	    StmtEntryToCsv(aStmtEntry, aCsv);
	    aCsvFile.WriteLine(aCsv);
	  }
	} catch (Exception) {
	  return ImportExportResult.BadFile;
	}
      }

      return ImportExportResult.Success;
    }

    internal override ImportExportResult ImportPayees(string sFilename,
		Payees aPayees, bool fAddDuplicates,
		out int nAccepted, out int nRejected) {
      nAccepted = 0;
      nRejected = 0;

      using (CsvFile aCsvFile = CreatePayeeCsv()) {
	try {
	  aCsvFile.Open(sFilename);

	  for (;;) {
	    CsvValues aCsvValues;

	    aCsvValues = aCsvFile.ReadLine();

	    if (aCsvValues == null) {
	      break;			// All done
	    }

	    Payee			aPayee;

	    // As with statements, null means the row holds no payee, for example a header.
	    aPayee = CsvToPayee(aCsvValues);
	    if (aPayee == null) {
	      continue;			// No data, e.g. first column header
	    }

	    if (aPayees.ImportPayee(aPayee, fAddDuplicates)) {
	      nAccepted++;
	    } else {
	      nRejected++;
	    }
	  }
	} catch (Exception) {
	  return ImportExportResult.BadFile;
	}
      }

      return ImportExportResult.Success;
    }

    internal override ImportExportResult ExportPayees(string sFilename,
	Payees aPayees) {

      CsvValues		aCsv;


      using (CsvFile aCsvFile = CreatePayeeCsv()) {
	try {
	  aCsvFile.Create(sFilename);
	  // Called once so that a format can write a header and reset per-export counters before the
	  // rows.
	  InitPayeeToCsv(aCsvFile);

	  foreach (Payee aPayee in aPayees.PayeesList) {
	    aCsv = aCsvFile.CreateValues();
	    PayeeToCsv(aPayee, aCsv);
	    aCsvFile.WriteLine(aCsv);
	  }
	} catch (Exception) {
	  return ImportExportResult.BadFile;
	}
      }

      return ImportExportResult.Success;
    }

    // ------------------------------------------------------------------
    // Payer/creditor account operations
    // ------------------------------------------------------------------

    //
    // Default implementations to save coding.
    //

    protected virtual CsvFile CreateStmtCsv() {
      // If an unsupported operation is called anyway, the exception becomes BadFile when it is
      // thrown inside the try blocks above.
      throw new NotSupportedException();
    }

    protected virtual AcctStmtEntry CsvToStmtEntry(CsvValues aCsv) {
      throw new NotSupportedException();
    }

    protected virtual void InitStmtEntryToCsv(CsvFile aCsvFile,
	SwiftBalance aOpeningBalance) {

      throw new NotSupportedException();
    }

    protected virtual void StmtEntryToCsv(AcctStmtEntry aStmtEntry,
	CsvValues aCsv) {

      throw new NotSupportedException();
    }

    // ------------------------------------------------------------------
    // Payees file operations
    // ------------------------------------------------------------------

    //
    // Default implementations to save coding.
    //

    protected virtual CsvFile CreatePayeeCsv() {
      throw new NotSupportedException();
    }

    protected virtual Payee CsvToPayee(CsvValues aCsv) {
      throw new NotSupportedException();
    }

    protected virtual void InitPayeeToCsv(CsvFile aCsvFile) {
      throw new NotSupportedException();
    }

    protected virtual void PayeeToCsv(Payee aPayee, CsvValues aCsv) {
      throw new NotSupportedException();
    }
  }
}
