/*
 * Converts account statements to and from QIF files through QifReader and QifWriter, with one
 * instance per QIF variant. The constructor picks the display name and the date format from the
 * variant. Import turns each QIF transaction into an AcctStmtEntry, and export writes each entry
 * through one reused QifTransaction. Payment purpose lines travel in the memo as fixed
 * 27-character blocks, which _QifTransToStmtEntry splits again on import.
 */
namespace Galvira.FinModel {
  using System;
  using System.Text;
  using System.Collections;
  using Galvira.Qif;
  using Galvira.Swift;

  internal class ImportExportQIF : ImportExport {
    // ------------------------------------------------------------------
    // Local objects
    // ------------------------------------------------------------------

    private static string[] g_vsQifTypeNames = {
      "Quicken QIF",
      "MS Money QIF",
      "Cash Organizer QIF",
    };


    // ------------------------------------------------------------------
    // Member variables
    // ------------------------------------------------------------------
    QifDateFormat		m_nDateFormat;


    // ------------------------------------------------------------------
    // Public part
    // ------------------------------------------------------------------
    internal ImportExportQIF(ImportExportQifType nQifType) {
      // The name table is indexed by the enum value, so g_vsQifTypeNames must list names in the
      // order of the ImportExportQifType values. A value not handled below leaves Supports and the
      // date format at their defaults.
      FilterName = g_vsQifTypeNames[(int) nQifType];
      FilterSuffix = "qif";
      switch (nQifType) {
      default:
	break;
      case ImportExportQifType.QuickenTransactions:
	m_nDateFormat = QifDateFormat.Quicken2004;
	Supports = ImportExportSupports.ImportStmt
	    | ImportExportSupports.ExportStmt;
	break;
      case ImportExportQifType.MSMoneyTransactions:
	m_nDateFormat = QifDateFormat.MSMoney;
	Supports = ImportExportSupports.ImportStmt
	    | ImportExportSupports.ExportStmt;
	break;
      case ImportExportQifType.CashOrganizerTransactions:
	// Cash Organizer files use the MS Money date format.
	m_nDateFormat = QifDateFormat.MSMoney;
	Supports = ImportExportSupports.ImportStmt
	    | ImportExportSupports.ExportStmt;
	break;
      }
    }

    // ------------------------------------------------------------------
    // Public part
    // ------------------------------------------------------------------
    internal override ImportExportResult ImportStmt(string sFilename,
		Acct aAcct, bool fAddDuplicates,
		out int nAccepted, out int nRejected) {
      nAccepted = 0;
      nRejected = 0;
      try {
	using (QifReader aQifReader = new QifReader(sFilename)) {
	  aQifReader.DateFormat = m_nDateFormat;

	  for (;;) {
	    //
	    // Read the properties for the next transaction and its splits
	    //
	    if (aQifReader.Read() == QifReaderState.EndOfText) {  // All done
	      break;
	    }
	    // Skips reader states other than a completed item, and items that are not transactions.
	    if ((aQifReader.State != QifReaderState.Item)
		|| !(aQifReader.DataItem is QifTransaction)) {
	      continue;
	    }

	    //
	    // Create a statement entry from the QIF transaction
	    //
	    QifTransaction aQifTrans = (QifTransaction) aQifReader.DataItem;
	    AcctStmtEntry aStmtEntry = _QifTransToStmtEntry(aQifTrans);

	    if (aAcct.Stmt.AddStmtEntry(aStmtEntry, fAddDuplicates)) {
	      nAccepted++;
	    } else {
	      nRejected++;
	    }
	  }
	}
      } catch (QifException) {
	// Only QifException maps to BadFile; other exceptions leave the method.
	return ImportExportResult.BadFile;
      }

      return ImportExportResult.Success;
    }

    internal override ImportExportResult ExportStmt(string sFilename,
		Acct aAcct, SwiftBalance aOpeningBalance, IList vEntries) {

      using (QifWriter aQifWriter = new QifWriter(sFilename)) {
	aQifWriter.DateFormat = m_nDateFormat;

	// One QifTransaction is reused for all entries; each field it writes is set anew for every
	// entry.
	QifTransaction aQifTrans = new QifTransaction();
	// Capacity is 14*27 = 378, room for 14 purpose lines of 27 characters.
	StringBuilder sbMemo = new StringBuilder(14*27);

	aQifWriter.WriteType(QifDataType.Bank);
	foreach (AcctStmtEntry aStmtEntry in vEntries) {
	  //
	  // Build the memo from 14 lines with a maximum length of 27
	  // characters. In case a payment purpose printthru line is longer,
	  // it is chopped off.
	  //
	  sbMemo.Length = 0;
	  // Lines "Rent" and "June" become "Rent" plus 23 spaces, then "June" plus 23 spaces, 54
	  // characters in all. A null line adds no block, so the lines after it move up one place.
	  for (int i = 0; i < aStmtEntry.PaymtPurposeLines; i++) {
	    string	sLine = aStmtEntry.GetPaymtPurpose(i);
	    if (sLine == null) {
	      continue;
	    }
	    if (sLine.Length > 27) {
	      sLine = sLine.Substring(0, 27);
	    }
	    sbMemo.Append(sLine);
	    sbMemo.Append(' ', 27 - sLine.Length);
	  }

	  // QIF holds a single date, so only the entry date is written; on import the value date is
	  // set equal to it.
	  aQifTrans.Date = aStmtEntry.EntryDate.ToDateTime();
	  aQifTrans.Amount = aStmtEntry.DecValue;
	  aQifTrans.Payee = aStmtEntry.PayeePayerName;
	  aQifTrans.Memo = sbMemo.ToString();
	  aQifTrans.Category = aStmtEntry.Category;

	  aQifWriter.WriteDataItem(aQifTrans);
	}
      }

      return ImportExportResult.Success;
    }

    // ------------------------------------------------------------------
    // Private part
    // ------------------------------------------------------------------
    /// <summary>
    /// Converts a Quicken QIF transaction split into a statement entry.
    /// </summary>
    private AcctStmtEntry _QifTransToStmtEntry(QifTransaction aQifTrans) {

      AcctStmtEntry aStmtEntry = new AcctStmtEntry();
      aStmtEntry.EntryDate = new SwiftDate(aQifTrans.Date);
      aStmtEntry.ValueDate = aStmtEntry.EntryDate;
      aStmtEntry.DecValue = aQifTrans.Amount;
      aStmtEntry.PayeePayerName = aQifTrans.Payee;
      aStmtEntry.Category = aQifTrans.Category;
      aStmtEntry.SetTransactionCode(AcctStmtEntryTranCode.Remittance,
	  (aQifTrans.Amount < 0));

      string		sMemo = aQifTrans.Memo;
      if (sMemo != null) {
	//
	// Create the payment purpose array. The written memo is not
	// too pretty. Several spaces are appended to fill the string
	// with 27 characters. To ignore these, we trim them off again.
	//
	ArrayList	vLines = new ArrayList();
	// Cuts the memo into 27-character blocks, of which the last may be shorter, trims trailing
	// spaces and drops empty blocks. The 54-character example above gives back "Rent" and "June".
	// A purpose line that ended in spaces loses them, and a memo not written in blocks is still
	// cut every 27 characters.
	for (int i = 0; i < sMemo.Length; i += 27) {
	  string	sPart;
	  sPart = sMemo.Substring(i, Math.Min(27, sMemo.Length-i));
	  sPart = sPart.TrimEnd(new char[] {' '});
	  if (sPart.Length > 0) {
	    vLines.Add(sPart);
	  }
	}
	// An empty or all-space memo leaves PaymtPurpose unset.
	if (vLines.Count > 0) {
	  aStmtEntry.PaymtPurpose = (string[]) vLines.ToArray(typeof(string));
	}
      }

      return aStmtEntry;
    }
  }
}
