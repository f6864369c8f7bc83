/*
 * Writes QIF text either to a file it opens itself in Windows-1252 or to a TextWriter supplied by
 * the caller, which Dispose leaves open. Callers write a "!Type:" header with WriteType and then
 * each item with WriteDataItem. The item emits its own field lines through WriteField, and
 * WriteDataItem ends it with "^". Dates and amounts are formatted here, so DateFormat must be set
 * before items are written to take effect.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace Galvira.Qif
{
	#region QifWriter
	/// <summary>
	/// Summary description for QifWriter.
	/// </summary>
	public class QifWriter : IDisposable
	{
		#region fields
		private TextWriter m_aTextWriter;
		/// <summary>
		/// True only when the writer was opened from a file name. Dispose closes the writer only in
		/// that case and then clears the flag, so a second Dispose does nothing.
		/// </summary>
		private bool m_fOwnTextWriter;
		private QifDateFormat m_nDateFormat;
		#endregion

		#region constructors
		public QifWriter(string sFilename)
		{
			m_aTextWriter = new StreamWriter(sFilename, false, Encoding.GetEncoding(1252)); // QIF files seem to use Windows-1252
			m_fOwnTextWriter = true;
		}

		public QifWriter(TextWriter aTextWriter)
		{
			if (aTextWriter == null)
			{
				throw new ArgumentNullException();
			}

			m_aTextWriter = aTextWriter;
			m_fOwnTextWriter = false;
		}

		public void Dispose()
		{
			if (m_aTextWriter != null && m_fOwnTextWriter)
			{
				m_aTextWriter.Close();
				m_fOwnTextWriter = false;
			}
		}

		public void Close()
		{
			this.Dispose();
		}
		#endregion

		#region properties
		public QifDateFormat DateFormat
		{
			get { return m_nDateFormat; }
			set { m_nDateFormat = value; }
		}
		#endregion

		#region methods
		public void WriteType(QifDataType aDataType)
		{
			m_aTextWriter.WriteLine("!Type:" + _GetDataTypeString(aDataType));
		}
		#endregion

		#region internal methods
		internal void WriteField(char chFieldLetter, string? sFieldValue)
		{
			// Null or empty values produce no line, so optional fields are simply left out of the
			// output.
			if (sFieldValue != null && sFieldValue.Length > 0)
			{
				m_aTextWriter.WriteLine(chFieldLetter.ToString() + sFieldValue);
			}
		}

		/// <summary>
		/// Writes a letter with no value, as used for flag fields.
		/// </summary>
		internal void WriteField(char chFieldLetter)
		{
			m_aTextWriter.WriteLine(chFieldLetter.ToString());
		}

		public void WriteDataItem(QifDataItem aDataItem)
		{
			aDataItem.WriteFields(this);
			m_aTextWriter.WriteLine("^");
		}

		internal string? FormatDate(DateTime tDate)
		{
			switch (m_nDateFormat)
			{
				case QifDateFormat.Quicken2004:
					// For 5 March 2004 this gives "3.5.04". The MSMoney form gives "5/3'04", day
					// first, with the slash and quote escaped so they are written literally.
					return tDate.ToString("M.d.yy");

				case QifDateFormat.MSMoney:
					return tDate.ToString(@"d\/M\'yy");

				default:
					return tDate.ToString("M.d.yy");
			}
		}

		internal string FormatAmount(decimal dAmount)
		{
			// N2 with invariant info adds comma grouping and two decimals, so -1234.5 becomes
			// "-1,234.50". The reader's ParseAmount skips the comma and divides by 100 because a
			// '.' sits three places from the end.
			return dAmount.ToString("N2", NumberFormatInfo.InvariantInfo);
		}
		#endregion

		#region private methods
		private static string _GetDataTypeString(QifDataType aDataType)
		{
			switch (aDataType)
			{
				case QifDataType.Bank:
					return "Bank";

				case QifDataType.Cash:
					return "Cash";

				case QifDataType.CCard:
					return "CCard";

				case QifDataType.Invst:
					return "Invst";

				case QifDataType.OthA:
					return "Oth A";

				case QifDataType.OthL:
					return "Oth L";

				case QifDataType.Cat:
					return "Cat";

				case QifDataType.Class:
					return "Class";

				case QifDataType.Memorized:
					return "Memorized";

				default:
					// Unknown has no QIF name, so WriteType throws for it.
					throw new ArgumentOutOfRangeException();
			}
		}
		#endregion
	}
	#endregion
}
