/*
 * Result of an import or export: success, cancel, other or bad file.
 */
namespace Galvira.FinModel
{
	/////////////////////////////////////////////////////////////////////////////
	// enum ImportExportResult

	enum ImportExportResult
	{
		Success = 0,
		Cancelled,
		OtherFile,
		BadFile
	}
}
