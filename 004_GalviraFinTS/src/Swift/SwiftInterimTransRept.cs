using System;
using System.Collections;

namespace Galvira.Swift
{
	////////////////////////////////////////////////////////////////////////

	/// <summary>
	/// An MT942 interim transaction report: the lines not yet booked.
	/// </summary>
	public class SwiftInterimTransRept
	{
		private ArrayList m_vStmtLines = new ArrayList();

		public IList StatementLines
		{
			get { return m_vStmtLines; }
		}

		/// <summary>
		/// Reads the lines of all reports up to the end of the stream (fMerge) or of the first
		/// report. Throws SwiftException.
		/// </summary>
		public static SwiftInterimTransRept ReadMT942(SwiftStatementReader aReader, bool fMerge)
		{
			SwiftInterimTransRept aRept = new SwiftInterimTransRept();
			for (;;)
			{
				SwiftStatementReaderState nState = aReader.ReadField();
				if (nState == SwiftStatementReaderState.EndOfStream || (nState == SwiftStatementReaderState.EndOfText && !fMerge))
					return aRept;
				if (nState == SwiftStatementReaderState.StatementLine)
					aRept.m_vStmtLines.Add(aReader.StatementLine);
			}
		}
	}
}
