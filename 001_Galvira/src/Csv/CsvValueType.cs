using System;

using Galvira.FinLicense;

namespace Galvira.Csv
{
	/////////////////////////////////////////////////////////////////////////////
	// enum CsvValueType

	enum CsvValueType
	{
		/// <summary>
		/// Marks values that were enclosed in quotes.
		/// </summary>
		String,						// Quoted string
		UnquotedString				// Unquoted string
	}
}
