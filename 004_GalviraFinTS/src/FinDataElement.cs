using System;
using System.Globalization;
using Galvira.Swift;


namespace Galvira.FinTS
{
	/// <summary>
	/// One data element of a FinSegment at position (DEG, GD).  The value is held as it stands on the
	/// wire, unescaped: text for the alphanumeric, numeric, J/N, date and time formats, bytes for binary data.
	/// </summary>
	public class FinDataElement
	{
		public FinDataElement(string sData)
		{
			if (sData == null)
				throw new ArgumentNullException();
			this.m_sData = sData;
		}


		public FinDataElement(int nData)
			: this(nData.ToString(CultureInfo.InvariantCulture))
		{
		}


		/// <summary>
		/// FinTS writes a decimal with a comma and without trailing zeros, e.g. "12,5" or "100,".
		/// </summary>
		public FinDataElement(decimal dData)
		{
			string s = dData.ToString(CultureInfo.InvariantCulture);
			if (s.IndexOf('.') >= 0)
				s = s.TrimEnd('0');
			else
				s += ".";
			this.m_sData = s.Replace('.', ',');
		}


		public FinDataElement(byte[] vbData)
			: this(vbData, 0, vbData.Length)
		{
		}


		/// <summary>
		/// Binary data element over a slice of the caller's array; the array is not copied.
		/// </summary>
		public FinDataElement(byte[] vbData, int nOffset, int nLength)
		{
			if (vbData == null)
				throw new ArgumentNullException();
			if (nOffset < 0 || nLength < 0 || nOffset + nLength > vbData.Length)
				throw new ArgumentOutOfRangeException();
			this.m_vbData = vbData;
			this.m_nOffset = nOffset;
			this.m_nLength = nLength;
		}


		public FinDataElement(bool fData)
			: this(fData ? "J" : "N")
		{
		}


		public FinDataElement(SwiftDate tData)
			: this(tData.ToDateTime().ToString("yyyyMMdd", CultureInfo.InvariantCulture))
		{
		}


		public FinDataElement(SwiftTime tData)
			: this(tData.ToString(SwiftTimeFormat.HHMMSS))
		{
		}


		/// <summary>
		/// Data element group number; 1 is the segment head, data starts at 2.
		/// </summary>
		public int DEG
		{
			get { return this.m_nDEG; }
			set { this.m_nDEG = value; }
		}


		/// <summary>
		/// Number of the element within its group, counted from 1.
		/// </summary>
		public int GD
		{
			get { return this.m_nGD; }
			set { this.m_nGD = value; }
		}


		/// <summary>
		/// Characters of a text element or bytes of a binary element.
		/// </summary>
		public int Length
		{
			get { return this.m_vbData != null ? this.m_nLength : this.m_sData.Length; }
		}


		public bool IsBinaryData
		{
			get { return this.m_vbData != null; }
		}


		/// <summary>
		/// The text; binary data is read as ISO-8859-1.
		/// </summary>
		public string StringData
		{
			get
			{
				if (this.m_vbData == null)
					return this.m_sData;
				char[] vc = new char[this.m_nLength];
				for (int i = 0; i < this.m_nLength; i++)
					vc[i] = (char) this.m_vbData[this.m_nOffset + i];
				return new string(vc);
			}
		}


		public string DtaData
		{
			get { return this.StringData; }
		}


		public int IntegerData
		{
			get { return Int32.Parse(this.StringData, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture); }
		}


		public decimal DecimalData
		{
			get
			{
				string s = this.StringData;
				if (s.IndexOf('.') >= 0)
					throw new FormatException();
				return Decimal.Parse(s.Replace(',', '.'), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture);
			}
		}


		public bool BoolData
		{
			get
			{
				string s = this.StringData;
				if (s == "J")
					return true;
				if (s == "N")
					return false;
				throw new FormatException();
			}
		}


		/// <summary>
		/// FinTS date YYYYMMDD.
		/// </summary>
		public SwiftDate DateData
		{
			get
			{
				string s = this.StringData;
				if (s.Length != 8)
					throw new FormatException();
				int n = Int32.Parse(s, NumberStyles.None, CultureInfo.InvariantCulture);
				return new SwiftDate(n / 10000, n / 100 % 100, n % 100);
			}
		}


		/// <summary>
		/// FinTS time HHMMSS.
		/// </summary>
		public SwiftTime TimeData
		{
			get { return SwiftTime.Parse(this.StringData); }
		}


		/// <summary>
		/// The array holding the bytes (shared, not a copy); for a text element, its ISO-8859-1 bytes.
		/// </summary>
		public byte[] BinaryDataArray
		{
			get
			{
				if (this.m_vbData != null)
					return this.m_vbData;
				byte[] vb = new byte[this.m_sData.Length];
				for (int i = 0; i < vb.Length; i++)
					vb[i] = FinSegment.ToLatin1(this.m_sData[i]);
				return vb;
			}
		}


		public int BinaryDataOffset
		{
			get { return this.m_vbData != null ? this.m_nOffset : 0; }
		}


		public int BinaryDataLength
		{
			get { return this.Length; }
		}


		private int m_nDEG;
		private int m_nGD;
		private string m_sData;
		private byte[] m_vbData;
		private int m_nOffset;
		private int m_nLength;
	}
}
