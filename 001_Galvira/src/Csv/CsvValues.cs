/*
 * Holds a fixed number of string values for one CSV record, plus a line number set through
 * SetLine. Values are filled by index or in order through Add, and read back in order through Get;
 * Add and Get share one cursor, Index. Each stored value is trimmed, and a blank value is stored
 * as null.
 */
using System;

namespace Galvira.Csv
{
	//
	// CsvValues
	//
	internal class CsvValues
	{
		internal CsvValues(int nNumValues)
		{
			m_nNumValues = nNumValues;
			m_vsValues = new String[nNumValues];
		}

		internal String this[int nIndex]
		{
			get { return (m_vsValues[nIndex]); }
			set { m_vsValues[nIndex] = _Trim(value); }
		}

		internal int Index
		{
			get { return (m_nIndex); }
			set { m_nIndex = value; }
		}

		internal int Line
		{
			get { return (m_nLine); }
		}

		internal String Get()
		{
			// Get returns null once the cursor passes the last slot, so a caller may need to reset
			// Index to 0 between filling and reading.
			if (m_nIndex >= m_nNumValues)
			{
				return (null);
			}
			return (m_vsValues[m_nIndex++]);
		}

		internal void Add(String sValue)
		{
			// Values beyond the fixed count are dropped without an error.
			if (m_nIndex < m_nNumValues)
			{
				m_vsValues[m_nIndex++] = _Trim(sValue);
			}
		}

		internal void SetLine(int nLine)
		{
			m_nLine = nLine;
		}

		private static String _Trim(String s)
		{
			if (s != null)
			{
				s = s.Trim();
				if (s.Length <= 0)
				{
					return (null);
				}
				return (s);
			}
			return (null);
		}

		private int m_nNumValues;
		private String[] m_vsValues;
		private int m_nIndex;
		private int m_nLine;
	}
}
