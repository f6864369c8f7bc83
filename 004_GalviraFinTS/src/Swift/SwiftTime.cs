using System;
using System.Globalization;

namespace Galvira.Swift
{
	////////////////////////////////////////////////////////////////////////

	public enum SwiftTimeFormat
	{
		/// <summary>HHmmss, as FinTS time elements and outbox IDs use it</summary>
		HHMMSS
	}

	////////////////////////////////////////////////////////////////////////

	/// <summary>
	/// A time of day to the second. The default value is NullTime.
	/// </summary>
	public struct SwiftTime
	{
		// seconds since midnight plus one; 0 is the null time
		private int m_nTime;

		public static readonly SwiftTime NullTime = new SwiftTime();

		public SwiftTime(DateTime tTime)
		{
			m_nTime = (int)tTime.TimeOfDay.TotalSeconds + 1;
		}

		private SwiftTime(int nHour, int nMinute, int nSecond)
		{
			if (nHour > 23 || nMinute > 59 || nSecond > 59)
				throw new ArgumentOutOfRangeException();
			m_nTime = nHour * 3600 + nMinute * 60 + nSecond + 1;
		}

		public bool IsNull
		{
			get { return m_nTime == 0; }
		}

		public int CompareTo(SwiftTime tOther)
		{
			return m_nTime.CompareTo(tOther.m_nTime);
		}

		public override bool Equals(object aOther)
		{
			return (aOther is SwiftTime) && ((SwiftTime)aOther).m_nTime == m_nTime;
		}

		public override int GetHashCode()
		{
			return m_nTime;
		}

		public static bool operator ==(SwiftTime t1, SwiftTime t2) { return t1.m_nTime == t2.m_nTime; }
		public static bool operator !=(SwiftTime t1, SwiftTime t2) { return t1.m_nTime != t2.m_nTime; }

		/// <summary>
		/// true gives HH:mm:ss, false HHmmss; the null time gives an empty string.
		/// </summary>
		public string ToString(bool fSeparators)
		{
			if (m_nTime == 0)
				return "";
			int nSeconds = m_nTime - 1;
			string sFormat = fSeparators ? "{0:00}:{1:00}:{2:00}" : "{0:00}{1:00}{2:00}";
			return String.Format(CultureInfo.InvariantCulture, sFormat,
				nSeconds / 3600, nSeconds / 60 % 60, nSeconds % 60);
		}

		public string ToString(SwiftTimeFormat nFormat)
		{
			return ToString(false);
		}

		public override string ToString()
		{
			return ToString(true);
		}

		/// <summary>
		/// Reads HH:mm:ss or HHmmss; an empty text gives the null time. Throws FormatException.
		/// </summary>
		public static SwiftTime Parse(string sTime)
		{
			if (sTime == null || sTime.Trim().Length == 0)
				return NullTime;
			sTime = sTime.Trim();
			if (sTime.Length == 8 && sTime[2] == ':' && sTime[5] == ':')
				sTime = sTime.Substring(0, 2) + sTime.Substring(3, 2) + sTime.Substring(6, 2);
			if (sTime.Length != 6 || !SwiftCharset.IsNumeric(sTime))
				throw new FormatException("Bad time: " + sTime);
			int nTime = Int32.Parse(sTime, CultureInfo.InvariantCulture);
			return new SwiftTime(nTime / 10000, nTime / 100 % 100, nTime % 100);
		}
	}
}
