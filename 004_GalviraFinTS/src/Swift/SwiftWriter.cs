using System;
using System.IO;

namespace Galvira.Swift
{
	////////////////////////////////////////////////////////////////////////

	/// <summary>
	/// Writes SWIFT fields in ISO-8859-1 with CR LF line ends and no limit on line length or
	/// number of lines. Everything written is flushed at the end of text; the stream is not closed.
	/// </summary>
	public class SwiftWriter
	{
		private StreamWriter m_aWriter;

		/// <summary>
		/// No option changes what is written.
		/// </summary>
		public SwiftWriter(Stream aStream, SwiftOptions nOptions)
		{
			m_aWriter = new StreamWriter(aStream, SwiftReader.Latin1);
		}

		public void WriteField(string sTag, string sValue)
		{
			string s = (sValue == null) ? "" : sValue.Replace("\r\n", "\n").Replace('\r', '\n').Replace("\n", "\r\n");
			m_aWriter.Write(":" + sTag + ":" + s + "\r\n");
		}

		public void WriteField(SwiftField aField)
		{
			WriteField(aField.Tag, aField.Value);
		}

		public void WriteEndOfText()
		{
			m_aWriter.Write("-\r\n");
			m_aWriter.Flush();
		}
	}
}
