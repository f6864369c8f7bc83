/*
 * Bit set of import and export capabilities.
 */
using System;

namespace Galvira.FinModel
{
	/////////////////////////////////////////////////////////////////////////////
	// enum ImportExportSupports

	[Flags]
	enum ImportExportSupports
	{
		/// <summary>
		/// Each data kind has an import bit with the next bit up for export, e.g. ImportStmt 0x01
		/// and ExportStmt 0x02.
		/// </summary>
		None				= 0x0000,
		ImportStmt			= 0x0001,
		ExportStmt			= 0x0002,
		ImportAccts			= 0x0004,
		ExportAccts			= 0x0008,
		ImportPayees		= 0x0010,
		ExportPayees		= 0x0020,
		ImportCategories	= 0x0040,
		ExportCategories	= 0x0080,
		ImportTanList		= 0x0100,
		ExportTanList		= 0x0200
	}
}
