namespace Galvira.FinModel {
  using System.Collections;
  using Galvira.Crypto;
  using Galvira.Swift;

  /// <summary>
  /// Base class for all import/export filters. The same type serves as a filter description (name,
  /// suffix, supported operations) and as the object that performs the file operations.
  /// </summary>
  internal class ImportExport {
    //
    // The class instances are used both as a filter and for operations
    // performed by the filter.
    //
    // All operations required by a filter are defined by virtual methods.
    // Each one defaults to doing nothing but returning Cancelled.
    // Operations not supported by the specific filter need not be implemented
    // because the methods cannot be called anyway.
    //

    // ------------------------------------------------------------------
    // Member variables
    // ------------------------------------------------------------------

    ImportExportSupports	m_nSupports;
    string			m_sFilterName;
    string			m_sFilterSuffix;

    /// <summary>
    /// Built lazily on the first read of AllFilters. GetFilter reads it directly, so AllFilters
    /// must have been read at least once before GetFilter is called.
    /// </summary>
    static ImportExport[]	g_vaAllFilters;

    // ------------------------------------------------------------------
    // Public part
    // ------------------------------------------------------------------

    /// <summary>
    /// Returns a static global array of all filters.
    /// This is the function you should call to get the "real" filters.
    /// The global filters represent filter implementations, whereas the
    /// instances in the array can be used for file operations.
    /// </summary>
    internal static ImportExport[] AllFilters {
      get {
	// The list is built once and reused. Every caller shares the same instances, so filters that
	// keep state between calls (running balance, partner id) must not be used by two operations at
	// once.
	if (g_vaAllFilters == null) {
	  ArrayList	vList = new ArrayList();

	  // The order added here is the order the filters are offered in, so reordering changes what
	  // the user sees in file dialogs.
	  vList.Add(new ImportExportXml());

	  // The QIF type only selects the display name and date format. All three variants support the
	  // same operations.
	  vList.Add(
	      new ImportExportQIF(ImportExportQifType.CashOrganizerTransactions));
	  vList.Add(
	      new ImportExportQIF(ImportExportQifType.QuickenTransactions));
	  vList.Add(
	      new ImportExportQIF(ImportExportQifType.MSMoneyTransactions));

	  vList.Add(new ImportExportBrinoFen());

	  // True selects the Omikron variant, which changes only the name and suffix.
	  vList.Add(new ImportExportSwift(false));	// Normal MT-940 format
	  vList.Add(new ImportExportSwift(true));	// Omikron's variant

	  vList.Add(new ImportExportQuickenPayees());

	  vList.Add(new ImportExportTanList());

	  // ToArray with an element type gives a typed ImportExport[] instead of object[].
	  g_vaAllFilters = (ImportExport[])vList.ToArray(typeof(ImportExport));
	}

	return g_vaAllFilters;
      }
    }

    /// <summary>
    /// Returns a global import/export filter implementation class.
    /// </summary>
    /// <paramref name="sFilterName">
    /// Any string. The recognized filters are returned by the AllFilters
    /// property.
    /// </paramref>
    /// <returns>
    /// The filter instance with the given name, or null in case of error.
    /// </returns>
    internal static ImportExport GetFilter(string sFilterName) {
      // Linear search is ok for a few instances

      for (int i = 0; i < g_vaAllFilters.Length; i++) {
	// Names are compared with ordinal string equality, so case and spacing must match exactly. The
	// first match wins if two filters share a name.
	if (g_vaAllFilters[i].FilterName == sFilterName) {
	  return g_vaAllFilters[i];
	}
      }

      // Also returned when no filter has the name, so callers must check for null.
      return null;
    }

    internal ImportExportSupports Supports {
      get {
	return m_nSupports;
      }
      set {
	m_nSupports = value;
      }
    }

    internal string FileDialogFilter {
      get {
	// Builds a Windows Forms file dialog filter entry. For example, name "BrinoFen" and suffix
	// "txt" give "BrinoFen (*.txt)|*.txt". Neither part may contain '|', because that would break
	// the filter string.
	return m_sFilterName + " (*." + m_sFilterSuffix + ")|*."
	    + m_sFilterSuffix;
      }
    }

    internal string FilterName {
      get {
	return m_sFilterName;
      }
      set {
	m_sFilterName = value;
      }
    }

    internal string FilterSuffix {
      get {
	return m_sFilterSuffix;
      }
      set {
	m_sFilterSuffix = value;
      }
    }

    // ------------------------------------------------------------------
    // General import/export function implementations
    // ------------------------------------------------------------------

    /// <summary>
    /// Sets the representation of the filter.
    /// </summary>
    /// <param name="nSupports">
    /// The file formats and operations supported by the filter,
    /// e.g. Import Stmt.
    /// </param>
    /// <param name="sFilterName">
    /// The filter name as displayed in the selection of a file dialog
    /// box, e.g. Quicken chq could be the instance name of a Quicken
    /// cheque import filter.
    /// </param>
    /// <param name="sFilterSuffix">
    /// The default suffix (without the period) to use in a file dialog
    /// box, e.g. chq.
    /// </param>
    internal ImportExport(ImportExportSupports nSupports,
	string sFilterName, string sFilterSuffix) {
      // The name is what GetFilter matches on, so two filters should not share a name.
      m_nSupports = nSupports;
      m_sFilterName = sFilterName;
      m_sFilterSuffix = sFilterSuffix;
    }

    /// <summary>
    /// Sets uninitialized representation of the filter.
    /// </summary>
    internal ImportExport() {
    }

    // ------------------------------------------------------------------
    // Specific import/export function implementations.
    // Defaults return Cancelled.
    // ------------------------------------------------------------------
    internal virtual ImportExportResult ImportStmt(string sFilename,
		Acct aAcct, bool fAddDuplicates,
		out int nAccepted, out int nRejected) {
      // Implemented per instance

      nAccepted = 0;
      // The out counters are zeroed so a filter that does not support the operation still returns
      // defined counts with Cancelled.
      nRejected = 0;
      return ImportExportResult.Cancelled;
    }

    internal virtual ImportExportResult ExportStmt(string sFilename,
	Acct aAcct, SwiftBalance aOpeningBalance, IList vEntries) {

      return ImportExportResult.Cancelled;
    }

    internal virtual ImportExportResult ImportCategories(string sFilename,
		Categories aCategories, bool fAddDuplicates,
		out int nAccepted, out int nRejected) {
      // Implemented per instance

      nAccepted = 0;
      nRejected = 0;
      return ImportExportResult.Cancelled;
    }

    internal virtual ImportExportResult ExportCategories(string sFilename,
	Categories aCategories) {

      return ImportExportResult.Cancelled;
    }

    internal virtual ImportExportResult ImportPayees(string sFilename,
		Payees aPayees, bool fAddDuplicates,
		out int nAccepted, out int nRejected) {
      // Implemented per instance

      nAccepted = 0;
      nRejected = 0;
      return ImportExportResult.Cancelled;
    }

    internal virtual ImportExportResult ExportPayees(string sFilename,
	Payees aPayees) {
      // Implemented per instance

      return ImportExportResult.Cancelled;
    }

    internal virtual ImportExportResult ImportTanList(string sFilename,
		TanList aTanList, bool fAddDuplicates,
		out int nAccepted, out int nRejected) {
      // Implemented per instance

      nAccepted = 0;
      nRejected = 0;
      return ImportExportResult.Cancelled;
    }

    internal virtual ImportExportResult ExportTanList(string sFilename,
	TanList aTanList) {
      // Implemented per instance

      return ImportExportResult.Cancelled;
    }
  }
}
