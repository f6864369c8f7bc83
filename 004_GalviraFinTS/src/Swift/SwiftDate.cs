using System;
using System.Globalization;

namespace Galvira.Swift
{
	////////////////////////////////////////////////////////////////////////

	/// <summary>
	/// Text forms of a SwiftDate. All but YYYYMMDD write yyyy-MM-dd, so that what order XML
	/// writes parses back with ISO_8601.
	/// </summary>
	public enum SwiftDateFormat
	{
		Default,
		Long,
		Date,
		ISO_8601,
		ISO8601WithZero,
		YYYYMMDD
	}

	////////////////////////////////////////////////////////////////////////

	/// <summary>
	/// A calendar date without time. The default value is NullDate.
	/// </summary>
	public struct SwiftDate : IComparable
	{
		// yyyymmdd as a number; 0 is the null date
		private int m_nDate;

		public static readonly SwiftDate NullDate = new SwiftDate();

		public SwiftDate(DateTime tDate)
		{
			m_nDate = tDate.Year * 10000 + tDate.Month * 100 + tDate.Day;
		}

		/// <summary>
		/// Throws ArgumentOutOfRangeException for a date that does not exist.
		/// </summary>
		public SwiftDate(int nYear, int nMonth, int nDay) : this(new DateTime(nYear, nMonth, nDay))
		{
		}

		public static SwiftDate Now
		{
			get { return new SwiftDate(DateTime.Today); }
		}

		public bool IsNull
		{
			get { return m_nDate == 0; }
		}

		public int Year
		{
			get { return m_nDate / 10000; }
		}

		public int Month
		{
			get { return m_nDate / 100 % 100; }
		}

		public int Day
		{
			get { return m_nDate % 100; }
		}

		/// <summary>
		/// Returns DateTime.MinValue for the null date.
		/// </summary>
		public DateTime ToDateTime()
		{
			if (m_nDate == 0)
				return DateTime.MinValue;
			return new DateTime(this.Year, this.Month, this.Day);
		}

		/// <summary>
		/// The null date gives an empty string.
		/// </summary>
		public string ToString(SwiftDateFormat nFormat)
		{
			if (m_nDate == 0)
				return "";
			if (nFormat == SwiftDateFormat.YYYYMMDD)
				return m_nDate.ToString("00000000", CultureInfo.InvariantCulture);
			return ToDateTime().ToString("yyyy'-'MM'-'dd", CultureInfo.InvariantCulture);
		}

		public override string ToString()
		{
			return ToString(SwiftDateFormat.Default);
		}

		/// <summary>
		/// Reads yyyy-MM-dd or yyyyMMdd, whatever format is named; an empty text gives the null date.
		/// Throws FormatException for other text and ArgumentOutOfRangeException for a date that
		/// does not exist.
		/// </summary>
		public static SwiftDate Parse(string sDate, SwiftDateFormat nFormat)
		{
			if (sDate == null || sDate.Trim().Length == 0)
				return NullDate;
			sDate = sDate.Trim();
			if (sDate.Length == 10 && sDate[4] == '-' && sDate[7] == '-')
				sDate = sDate.Substring(0, 4) + sDate.Substring(5, 2) + sDate.Substring(8, 2);
			if (sDate.Length != 8 || !SwiftCharset.IsNumeric(sDate))
				throw new FormatException("Bad date: " + sDate);
			int nDate = Int32.Parse(sDate, CultureInfo.InvariantCulture);
			return new SwiftDate(nDate / 10000, nDate / 100 % 100, nDate % 100);
		}

		/// <summary>
		/// SWIFT form YYMMDD; the null date is 000000.
		/// </summary>
		internal string ToYYMMDD()
		{
			return (m_nDate % 1000000).ToString("000000", CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Reads SWIFT YYMMDD: years 80-99 are 19xx, the rest 20xx; 000000 is the null date.
		/// </summary>
		internal static SwiftDate ParseYYMMDD(string sDate)
		{
			if (sDate.Length != 6 || !SwiftCharset.IsNumeric(sDate))
				throw new FormatException("Bad date: " + sDate);
			if (sDate == "000000")
				return NullDate;
			int nDate = Int32.Parse(sDate, CultureInfo.InvariantCulture);
			int nYear = nDate / 10000;
			nYear += (nYear >= 80) ? 1900 : 2000;
			return new SwiftDate(nYear, nDate / 100 % 100, nDate % 100);
		}

		public int CompareTo(SwiftDate tOther)
		{
			return m_nDate.CompareTo(tOther.m_nDate);
		}

		public int CompareTo(object aOther)
		{
			if (aOther == null)
				return 1;
			if (!(aOther is SwiftDate))
				throw new ArgumentException("Not a SwiftDate");
			return CompareTo((SwiftDate)aOther);
		}

		public override bool Equals(object aOther)
		{
			return (aOther is SwiftDate) && ((SwiftDate)aOther).m_nDate == m_nDate;
		}

		public override int GetHashCode()
		{
			return m_nDate;
		}

		public static bool operator ==(SwiftDate t1, SwiftDate t2) { return t1.m_nDate == t2.m_nDate; }
		public static bool operator !=(SwiftDate t1, SwiftDate t2) { return t1.m_nDate != t2.m_nDate; }
		public static bool operator <(SwiftDate t1, SwiftDate t2) { return t1.m_nDate < t2.m_nDate; }
		public static bool operator >(SwiftDate t1, SwiftDate t2) { return t1.m_nDate > t2.m_nDate; }
		public static bool operator <=(SwiftDate t1, SwiftDate t2) { return t1.m_nDate <= t2.m_nDate; }
		public static bool operator >=(SwiftDate t1, SwiftDate t2) { return t1.m_nDate >= t2.m_nDate; }
	}
}
