using System;
using System.IO;
using System.Text;

namespace Galvira.Csv
{
	//
	// CsvFile
	//
	internal class CsvFile : IDisposable
	{
		/// <summary>
		/// A file of lines with a fixed number of values, split at the separator. Every column is
		/// written quoted (CsvValueType.String) unless set otherwise through the indexer.
		/// </summary>
		internal CsvFile(char chSeparator, int nNumValues)
		{
			m_chSeparator = chSeparator;
			m_nNumValues = nNumValues;
			m_vnValueTypes = new CsvValueType[nNumValues];
		}

		internal CsvValueType this[int nIndex]
		{
			set { m_vnValueTypes[nIndex] = value; }
		}

		internal void Open(String sFilename)
		{
			m_aReader = new StreamReader(sFilename, g_aEncoding);
			m_nLine = 0;
		}

		internal void Create(String sFilename)
		{
			m_aWriter = new StreamWriter(sFilename, false, g_aEncoding);
			m_aWriter.NewLine = "\r\n";
		}

		public void Dispose()
		{
			if (m_aReader != null)
			{
				m_aReader.Close();
				m_aReader = null;
			}
			if (m_aWriter != null)
			{
				m_aWriter.Close();
				m_aWriter = null;
			}
		}

		internal CsvValues CreateValues()
		{
			return (new CsvValues(m_nNumValues));
		}

		/// <summary>
		/// Returns the values of the next line that is not empty, or null at the end of the file.
		/// Line numbers start at 1 and count empty lines too. Quoted values may hold the
		/// separator and doubled quotes; missing values stay null.
		/// </summary>
		internal CsvValues ReadLine()
		{
			String sLine;
			do
			{
				sLine = m_aReader.ReadLine();
				if (sLine == null)
				{
					return (null);
				}
				m_nLine++;
			}
			while (sLine.Trim().Length == 0);

			CsvValues aValues = CreateValues();
			aValues.SetLine(m_nLine);

			StringBuilder sb = new StringBuilder();
			int i = 0;
			for (;;)
			{
				sb.Length = 0;
				bool fQuoted = false;
				while (i < sLine.Length)
				{
					char ch = sLine[i];
					if (ch == m_chSeparator && !fQuoted)
					{
						break;
					}
					i++;
					if (ch == '"')
					{
						// A doubled quote inside quotes is one quote character.
						if (fQuoted && i < sLine.Length && sLine[i] == '"')
						{
							sb.Append(ch);
							i++;
						}
						else
						{
							fQuoted = !fQuoted;
						}
					}
					else
					{
						sb.Append(ch);
					}
				}
				aValues.Add(sb.ToString());
				if (i >= sLine.Length)
				{
					break;
				}
				i++;
			}
			aValues.Index = 0;
			return (aValues);
		}

		/// <summary>
		/// Writes all values; null gives an empty value, String columns are quoted.
		/// </summary>
		internal void WriteLine(CsvValues aValues)
		{
			_WriteValues(aValues, true);
		}

		/// <summary>
		/// Writes the column names, unquoted.
		/// </summary>
		internal void WriteHeader(CsvValues aValues)
		{
			_WriteValues(aValues, false);
		}

		private void _WriteValues(CsvValues aValues, bool fQuote)
		{
			StringBuilder sb = new StringBuilder();
			for (int i = 0; i < m_nNumValues; i++)
			{
				if (i > 0)
				{
					sb.Append(m_chSeparator);
				}
				String sValue = aValues[i];
				if (sValue == null)
				{
					continue;
				}
				if (fQuote && m_vnValueTypes[i] == CsvValueType.String)
				{
					sb.Append('"');
					sb.Append(sValue.Replace("\"", "\"\""));
					sb.Append('"');
				}
				else
				{
					sb.Append(sValue);
				}
			}
			m_aWriter.WriteLine(sb.ToString());
		}

		// Windows-1252, like the QIF files.
		private static Encoding g_aEncoding = Encoding.GetEncoding(1252);

		private char m_chSeparator;
		private int m_nNumValues;
		private CsvValueType[] m_vnValueTypes;
		private StreamReader m_aReader;
		private StreamWriter m_aWriter;
		private int m_nLine;
	}
}
