using System;
using System.Collections;
using System.IO;
using System.Text;

namespace Galvira.Swift
{
	////////////////////////////////////////////////////////////////////////

	/// <summary>
	/// Splits a SWIFT text (ISO-8859-1) into its fields and end of text marks. Several texts may
	/// follow each other in one stream. The stream is not closed.
	/// </summary>
	public class SwiftReader
	{
		internal static readonly Encoding Latin1 = Encoding.GetEncoding("iso-8859-1");

		private TextReader m_aReader;
		private SwiftOptions m_nOptions;
		private Queue m_vsLines = new Queue();
		private bool m_fInText;

		public SwiftReader(Stream aStream, SwiftOptions nOptions)
		{
			m_aReader = new StreamReader(aStream, Latin1, false);
			m_nOptions = nOptions;
		}

		public SwiftOptions Options
		{
			get { return m_nOptions; }
		}

		/// <summary>
		/// The next field; a field tagged SwiftField.EndOfTextTag for "-", null at the end of the
		/// stream. Throws SwiftException for text outside a field, and, without FixErrors, for a
		/// text that the stream ends without "-".
		/// </summary>
		public SwiftField ReadField()
		{
			string sLine;
			for (;;)
			{
				sLine = _PeekLine();
				if (sLine == null)
				{
					if (m_fInText && (m_nOptions & SwiftOptions.FixErrors) == 0)
						throw new SwiftException("SWIFT text ends without '-'");
					m_fInText = false;
					return null;
				}
				m_vsLines.Dequeue();
				if (sLine.Trim().Length == 0)
					continue;
				if (sLine.Trim() == "-")
				{
					m_fInText = false;
					return new SwiftField(SwiftField.EndOfTextTag, null);
				}
				if (_TagLength(sLine) > 0)
					break;
				throw new SwiftException("Text outside of a field: " + sLine);
			}

			int nTagLength = _TagLength(sLine);
			string sTag = sLine.Substring(1, nTagLength);
			StringBuilder aValue = new StringBuilder(sLine.Substring(nTagLength + 2));
			string sNext;
			while ((sNext = _PeekLine()) != null && sNext.Trim() != "-" && _TagLength(sNext) == 0)
			{
				m_vsLines.Dequeue();
				if (sNext.Trim().Length > 0)
					aValue.Append("\r\n").Append(sNext);
			}
			m_fInText = true;
			return new SwiftField(sTag, aValue.ToString());
		}

		// The next line, already cut at "@@" and freed from block headers as the options say;
		// null at the end of the stream.
		private string _PeekLine()
		{
			while (m_vsLines.Count == 0)
			{
				string sLine = m_aReader.ReadLine();
				if (sLine == null)
					return null;
				string[] vsParts = ((m_nOptions & SwiftOptions.FixErrors) != 0)
					? sLine.Split(new string[] { "@@" }, StringSplitOptions.None)
					: new string[] { sLine };
				foreach (string sPart in vsParts)
				{
					string s = sPart;
					if ((m_nOptions & SwiftOptions.AllowParens) != 0)
					{
						if (s.StartsWith("{"))
						{
							int n = s.IndexOf("{4:");
							s = (n < 0) ? "" : s.Substring(n + 3);
						}
						if (s.StartsWith("-}"))
							s = "-";
					}
					m_vsLines.Enqueue(s);
				}
			}
			return (string)m_vsLines.Peek();
		}

		// Length of the tag if the line starts a field (":20:", ":28C:", ":NS:"), else 0.
		private static int _TagLength(string sLine)
		{
			if (sLine.Length < 4 || sLine[0] != ':')
				return 0;
			int nEnd = sLine.IndexOf(':', 1);
			if (nEnd < 3 || nEnd > 4 || !SwiftCharset.IsAlphaNumeric(sLine.Substring(1, nEnd - 1)))
				return 0;
			return nEnd - 1;
		}
	}
}
