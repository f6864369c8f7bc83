using System;
using System.IO;
using System.Text;

namespace Galvira.Qif
{
	#region QifReader
	/// <summary>
	/// QifReader reads a QIF file (Quicken Interchange Format).
	/// </summary>
	public class QifReader : IDisposable
	{
		#region fields
		private TextReader m_aTextReader;
		private bool m_fOwnTextReader;
		private QifDateFormat m_nDateFormat;
		private QifReaderState m_nState;
		private QifDataType m_nDataType;
		private QifAccount? m_aAccount;
		private string? m_sHeaderType;
		private string? m_sHeaderValue;
		private QifDataItem? m_aDataItem;
		private int m_nLine;
		#endregion

		#region constructors/destructor
		public QifReader(string sFilename)
		{
			// Owned reader: Dispose closes it. The TextReader constructor leaves closing to the
			// caller.
			m_aTextReader = new StreamReader(sFilename, Encoding.GetEncoding(1252));	// QIF files seem to use Windows-1252
			m_fOwnTextReader = true;
			m_nState = QifReaderState.Start;
			m_nDataType = QifDataType.Unknown;
		}

		public QifReader(TextReader aTextReader)
		{
			if (aTextReader == null)
			{
				throw new ArgumentNullException();
			}

			m_aTextReader = aTextReader;
			m_fOwnTextReader = false;
			m_nState = QifReaderState.Start;
			m_nDataType = QifDataType.Unknown;
		}

		/// <summary>
		/// Closes only an owned reader and clears the flag, so a second call does nothing.
		/// </summary>
		public void Dispose()
		{
			if (m_aTextReader != null && m_fOwnTextReader)
			{
				m_aTextReader.Close();
				m_fOwnTextReader = false;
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

		public QifReaderState State
		{
			get { return m_nState; }
		}

		public QifDataType DataType
		{
			get { return m_nDataType; }
		}

		public QifAccount? Account
		{
			get { return m_aAccount; }
		}

		public string? HeaderType
		{
			get { return m_sHeaderType; }
		}

		public string? HeaderValue
		{
			get { return m_sHeaderValue; }
		}

		public QifDataItem? DataItem
		{
			get { return m_aDataItem; }
		}
		#endregion

		#region methods
		/// <summary>
		/// Advances by one header or one item, chosen from the next character; a line starting with
		/// '!' is a header. Calling again after EndOfText throws.
		/// </summary>
		public QifReaderState Read()
		{
			if (m_nState == QifReaderState.EndOfText)
			{
				throw new InvalidOperationException();
			}
	
			int nPeek = m_aTextReader.Peek();
			if (nPeek < 0)
			{
				m_nState = QifReaderState.EndOfText;
			}
			else if (nPeek == '!')
			{
				_ReadHeader();
			}
			else
			{
				_ReadDataItem();
			}
			return m_nState;
		}
		#endregion

		#region internal methods
		/// <summary>
		/// Keeps every digit and drops all other characters, then scales by the separator position.
		/// "-1,234.56" gives 123456, negated to -123456, then /100 = -1234.56; "12.5" has no
		/// separator at Length-3 and gives 125.
		/// </summary>
		internal decimal ParseAmount(string? sAmount)
		{
			if (sAmount == null)
			{
				throw new ArgumentNullException();
			}
			if (sAmount.Length == 0)
			{
				throw new ArgumentOutOfRangeException();
			}

			decimal dAmount = 0;

			int nLength = sAmount.Length;
			for (int i = 0; i < nLength; i++)
			{
				char ch = sAmount[i];
				if (ch >= '0' && ch <= '9')
				{
					dAmount *= 10;
					dAmount += ch - '0';
				}
			}

			// Only a leading minus sign counts; a minus elsewhere is ignored.
			if (sAmount[0] == '-')
			{
				dAmount = -dAmount;
			}

			// Treats a ',' or '.' exactly three from the end as the decimal point, so "1,234" is
			// read as 12.34, not 1234.
			if (nLength >= 3)
			{
				char chSeparator = sAmount[nLength - 3];
				if (chSeparator == ',' || chSeparator == '.')
				{
					dAmount /= 100;
				}
			}

			return dAmount;
		}

		/// <summary>
		/// Reads a date in the form QifWriter.FormatDate writes for DateFormat: month first
		/// ("M.d.yy") or, for MSMoney, day first ("d/M'yy"). The separators '.', '/', '\'' and '-'
		/// are all accepted, and so are blank padding and 2- or 4-digit years.
		/// </summary>
		internal DateTime ParseDate(string? sDate)
		{
			if (sDate == null)
			{
				throw new QifException();
			}

			string[] vsParts = sDate.Split('.', '/', '\'', '-');
			if (vsParts.Length != 3)
			{
				throw new QifException();
			}

			int[] vnParts = new int[3];
			for (int i = 0; i < 3; i++)
			{
				string sPart = vsParts[i].Trim();
				if (sPart.Length == 0 || sPart.Length > 4 || !int.TryParse(sPart, System.Globalization.NumberStyles.None, null, out vnParts[i]))
				{
					throw new QifException();
				}
			}

			int nMonth = vnParts[0], nDay = vnParts[1], nYear = vnParts[2];
			if (m_nDateFormat == QifDateFormat.MSMoney)
			{
				nDay = vnParts[0];
				nMonth = vnParts[1];
			}
			if (vsParts[2].Trim().Length <= 2)
			{
				nYear = System.Globalization.CultureInfo.InvariantCulture.Calendar.ToFourDigitYear(nYear);
			}

			if (nMonth < 1 || nMonth > 12 || nDay < 1 || nYear < 1 || nYear > 9999 || nDay > DateTime.DaysInMonth(nYear, nMonth))
			{
				throw new QifException();
			}
			return new DateTime(nYear, nMonth, nDay);
		}
		#endregion

		#region private methods
		/// <summary>
		/// Skips blank lines and lines of only spaces, and counts every physical line read,
		/// including skipped ones.
		/// </summary>
		private string? _ReadLine()
		{
			string? sLine;
			do
			{
				sLine = m_aTextReader.ReadLine();
				if (sLine == null)
				{
					return null;
				}
				m_nLine++;
				// Only spaces are trimmed; tabs stay and can make a line count as non-empty.
				sLine = sLine.TrimEnd(' ');	// for some reason, Quicken produces trailing spaces at the end of lines sometimes during export
			}
			while (sLine.Length <= 0);
			return sLine;
		}

		private void _ReadHeader()
		{
			// skim off the first line - should start with a !
			string? sLine = _ReadLine();

			m_sHeaderType = null;
			m_sHeaderValue = null;

			// Header text starts after the leading '!'. "!Type:Bank" gives type "Type" and value
			// "Bank"; "!Option" has no value.
			int nColon = sLine.IndexOf(':');
			if (nColon < 0)
			{
				m_sHeaderType = sLine.Substring(1);
			}
			else
			{
				m_sHeaderType = sLine.Substring(1, nColon - 1);
				m_sHeaderValue = sLine.Substring(nColon + 1);
			}

			switch (m_sHeaderType)
			{
				case "Type":
					m_nState = QifReaderState.Type;
					// The data type set here decides how every following item is read, until the
					// next Type header.
					m_nDataType = _GetDataType(m_sHeaderValue);
					break;

				case "Account":
					m_nState = QifReaderState.Account;
					m_aAccount = new QifAccount();
					// An Account header is followed by its field lines right away, read here up to
					// the '^'.
					_ReadDataItem(m_aAccount);
					break;

				case "Option":
					m_nState = QifReaderState.Option;
					break;

				case "Clear":
					m_nState = QifReaderState.Clear;
					break;

				default:
					m_nState = QifReaderState.UnknownHeader;
					break;
			}
		}

		/// <summary>
		/// Items seen before any recognised Type header throw, since the type is Unknown.
		/// </summary>
		private void _ReadDataItem()
		{
			// derive from our data type the type of data item class that we should read
			switch (m_nDataType)
			{
				case QifDataType.Bank:
				case QifDataType.Cash:
				case QifDataType.CCard:
				case QifDataType.OthA:
				case QifDataType.OthL:
					m_aDataItem = new QifTransaction();
					m_nState = QifReaderState.Item;
					break;

				case QifDataType.Cat:
					m_aDataItem = new QifCategory();
					m_nState = QifReaderState.Item;
					break;

				case QifDataType.Unknown:
					m_aDataItem = null;
					m_nState = QifReaderState.Error;
					throw new QifException();

				default:
					m_aDataItem = null;
					m_nState = QifReaderState.UnknownItem;
					// Known but unsupported types such as Invst are skimmed up to their '^' so
					// reading can go on.
					_SkipDataItem();
					return;
			}

			_ReadDataItem(m_aDataItem);
		}

		private void _ReadDataItem(QifDataItem aDataItem)
		{
			// read fields of current data item until either input ends or the terminator of a data item is encountered
			while (true)
			{
				// read line
				string? sLine = _ReadLine();

				// check if end of text
				if (sLine == null)
				{
					// Input that ends without a closing '^' still leaves the fields read so far on
					// the item.
					m_nState = QifReaderState.EndOfText;
					break;
				}

				// check if end of data item
				if (sLine[0] == '^')
				{
					break;
				}

				// split up first letter as field letter and the remainder as the field value
				string? sFieldValue = null;
				// A one-letter line gives a null value, which field setters must accept.
				if (sLine.Length > 1)
				{
					sFieldValue = sLine.Substring(1);
				}

				// set resulting field onto current data item
				aDataItem.SetField(this, sLine[0], sFieldValue);
			}
		}

		private void _SkipDataItem()
		{
			// read fields of current data item until either input ends or the terminator of a data item is encountered
			while (true)
			{
				// read line
				string? sLine = _ReadLine();

				// check if end of text
				if (sLine == null)
				{
					m_nState = QifReaderState.EndOfText;
					break;
				}

				// check if end of data item
				if (sLine[0] == '^')
				{
					break;
				}
			}
		}

		/// <summary>
		/// Matching is exact and case-sensitive; "Oth A" needs its space.
		/// </summary>
		private static QifDataType _GetDataType(string? sHeaderValue)
		{
			switch (sHeaderValue)
			{
				case "Bank":
					return QifDataType.Bank;

				case "Cash":
					return QifDataType.Cash;

				case "CCard":
					return QifDataType.CCard;

				case "Invst":
					return QifDataType.Invst;

				case "Oth A":
					return QifDataType.OthA;

				case "Oth L":
					return QifDataType.OthL;

				case "Cat":
					return QifDataType.Cat;

				case "Class":
					return QifDataType.Class;

				case "Memorized":
					return QifDataType.Memorized;

				default:
					return QifDataType.Unknown;
			}
		}
		#endregion
	}
	#endregion
}
