namespace Galvira.FinModel {
  using System;
  using System.Collections;
  using System.Windows.Forms;

  using Galvira.Swift;

  /// <summary>
  /// MT-940 statement filter. Parsing and writing are done by SwiftStatement, and only the account
  /// check is done here.
  /// </summary>
  internal class ImportExportSwift : ImportExport {
    // ------------------------------------------------------------------
    // Public part
    // ------------------------------------------------------------------

    internal ImportExportSwift(bool fOmikron) :
      base (ImportExportSupports.ImportStmt
	    | ImportExportSupports.ExportStmt,
	    fOmikron ? "Omikron MT-940" : "SWIFT MT-940",
	    fOmikron ? "sta" : "mt940") {
    }

    internal override ImportExportResult ImportStmt(string sFilename,
		Acct aAcct, bool fAddDuplicates,
		out int nAccepted, out int nRejected) {
      nAccepted = 0;
      nRejected = 0;
      SwiftStatement	aSwiftStmt;
      try {
	// Only SwiftException maps to BadFile. Other exceptions propagate.
	aSwiftStmt = SwiftStatement.Load(sFilename);
      } catch (SwiftException) {
	return ImportExportResult.BadFile;
      }

      //
      // Compare the statement account number with the account number
      // of the account, if possible (Sparkasse:1234567890,)
      // In order to support BLZ+Acct split into 8+10 instead of 9+9
      // it is split and adjusted.
      //
      SwiftIBAN		aStmtIBAN = SwiftIBAN.NullIBAN;
      string		sAcctNo;
      sAcctNo = aSwiftStmt.AccountIdentification;
      if (SwiftIBAN.IsValid(sAcctNo)) {
	aStmtIBAN = new SwiftIBAN(sAcctNo);
      } else if (sAcctNo.Length > 10) {
	string		sBLZ;
	string		sAcct;
	sBLZ = sAcctNo.Substring(0, 8);
	sAcct = sAcctNo.Substring(9);
	sAcct = sAcct.TrimStart(new char[] {'0', ' '});
	if ((sBLZ.Length == 8) && (SwiftCharset.IsNumeric(sBLZ))
	    && (sAcct.Length <= 10) && (SwiftCharset.IsNumeric(sAcct))) {
	  aStmtIBAN = new SwiftIBAN("DE", sBLZ, sAcct);
	}
      }
      // If nothing could be recognised, the null IBAN is compared, which normally differs from the
      // account's IBAN, so the user is asked to confirm.
      if (aStmtIBAN != aAcct.IBAN) {
	DialogResult	nResult;
	nResult = FinApplication.ShowMessage("ImportExportSwift_WrongAcct");
	if (nResult != DialogResult.Yes) {
	  // Declining cancels before anything is imported, and the counts stay zero.
	  return ImportExportResult.Cancelled;
	}
      }

      //
      // Import the statement
      //
      nAccepted = aAcct.Stmt.Import(aSwiftStmt, fAddDuplicates, true,
	  out nRejected);

      return ImportExportResult.Success;
    }

    internal override ImportExportResult ExportStmt(string sFilename,
		Acct aAcct, SwiftBalance aOpeningBalance, IList vEntries) {

      //
      // Create a SWIFT statement object. The exported file may not be
      // the same that has been imported initially because the opening
      // balance may have been changed.
      //
      SwiftStatement	aSwiftStmt;
      // The statement is rebuilt from the current opening balance and entries, so the output can
      // differ from the file originally imported.
      aSwiftStmt = new SwiftStatement(aAcct.IBAN.IBAN, aOpeningBalance);

      //
      // Fill it and save it.
      //
      foreach (AcctStmtEntry aStmtEntry in vEntries) {
	aSwiftStmt.AddStatementLine(aStmtEntry.StmtLine);
      }

      // Save errors are not caught and reach the caller.
      aSwiftStmt.Save(sFilename);

      return ImportExportResult.Success;
    }
  }
}
