using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Text;
using Galvira.Swift;


namespace Galvira.FinTS
{
	/// <summary>
	/// One FinTS segment: the head <c>Type:SegNo:Version[:RefSegNo]</c> (DEG 1) and the data elements from DEG 2,
	/// kept sorted by (DEG, GD).
	/// </summary>
	/// <remarks>
	/// <para>Wire syntax (ISO-8859-1): '+' separates the data element groups, ':' the elements within a group and
	/// '\'' ends the segment.  '?' escapes the next character; binary data is written as <c>@n@</c> followed by
	/// n bytes.  Empty elements in the middle stay as empty positions, trailing empty ones are dropped.</para>
	/// <para>A missing element reads as null, 0, false, a null date or time, or a null amount.</para>
	/// </remarks>
	public class FinSegment
	{
		public FinSegment()
		{
		}


		public FinSegment(string sType, int nVersion)
		{
			if (sType == null)
				throw new ArgumentNullException();
			if (sType.Length == 0 || sType.Length > 6 || nVersion < 1 || nVersion > 999)
				throw new ArgumentOutOfRangeException();
			this.m_sType = sType;
			this.m_nVersion = nVersion;
		}


		public string Type
		{
			get { return this.m_sType; }
		}


		public int Version
		{
			get { return this.m_nVersion; }
		}


		/// <summary>
		/// Segment number; 0 means not numbered yet.
		/// </summary>
		public int SegNo
		{
			get { return this.m_nSegNo; }
			set
			{
				if (value < 0 || value > 999)
					throw new ArgumentOutOfRangeException();
				this.m_nSegNo = value;
			}
		}


		/// <summary>
		/// Number of the request segment that this reply segment refers to; 0 means none and is not written.
		/// </summary>
		public int RefSegNo
		{
			get { return this.m_nRefSegNo; }
			set
			{
				if (value < 0 || value > 999)
					throw new ArgumentOutOfRangeException();
				this.m_nRefSegNo = value;
			}
		}


		/// <summary>
		/// The highest DEG that holds an element; 1 (the head) when there is no data.
		/// </summary>
		public int MaxDEG
		{
			get
			{
				int n = this.m_vaElements.Count;
				return n > 0 ? ((FinDataElement) this.m_vaElements[n - 1]).DEG : 1;
			}
		}


		/// <summary>
		/// The highest GD present in the given DEG, or 0 if the DEG is empty.
		/// </summary>
		public int MaxGD(int nDEG)
		{
			int nMax = 0;
			foreach (FinDataElement aElem in this.m_vaElements)
			{
				if (aElem.DEG == nDEG)
					nMax = aElem.GD;
			}
			return nMax;
		}


		public bool ElementExists(int nDEG, int nGD)
		{
			return this._Find(nDEG, nGD) >= 0;
		}


		/// <summary>
		/// The element at (nDEG, nGD), or null.  Setting null removes the element.
		/// </summary>
		public FinDataElement this[int nDEG, int nGD]
		{
			get
			{
				int i = this._Find(nDEG, nGD);
				return i >= 0 ? (FinDataElement) this.m_vaElements[i] : null;
			}
			set
			{
				if (nDEG < 2 || nGD < 1)
					throw new ArgumentOutOfRangeException();
				int i = this._Find(nDEG, nGD);
				if (value == null)
				{
					if (i >= 0)
						this.m_vaElements.RemoveAt(i);
					return;
				}
				value.DEG = nDEG;
				value.GD = nGD;
				if (i >= 0)
					this.m_vaElements[i] = value;
				else
					this.m_vaElements.Insert(~i, value);
			}
		}


		#region Typed access


		public string GetStringElement(int nDEG, int nGD)
		{
			FinDataElement aElem = this[nDEG, nGD];
			return aElem != null ? aElem.StringData : null;
		}


		/// <summary>
		/// 0 if absent; a malformed number throws FormatException.
		/// </summary>
		public int GetIntegerElement(int nDEG, int nGD)
		{
			FinDataElement aElem = this[nDEG, nGD];
			return aElem != null ? aElem.IntegerData : 0;
		}


		public bool GetBoolElement(int nDEG, int nGD)
		{
			FinDataElement aElem = this[nDEG, nGD];
			return aElem != null ? aElem.BoolData : false;
		}


		public decimal GetDecimalElement(int nDEG, int nGD)
		{
			FinDataElement aElem = this[nDEG, nGD];
			return aElem != null ? aElem.DecimalData : 0m;
		}


		public SwiftDate GetDateElement(int nDEG, int nGD)
		{
			FinDataElement aElem = this[nDEG, nGD];
			return aElem != null ? aElem.DateData : SwiftDate.NullDate;
		}


		public SwiftTime GetTimeElement(int nDEG, int nGD)
		{
			FinDataElement aElem = this[nDEG, nGD];
			return aElem != null ? aElem.TimeData : SwiftTime.NullTime;
		}


		/// <summary>
		/// The element's bytes (not copied), or null if absent.
		/// </summary>
		public FinByteBuffer GetBinaryElement(int nDEG, int nGD)
		{
			FinDataElement aElem = this[nDEG, nGD];
			if (aElem == null)
				return null;
			return new FinByteBuffer(aElem.BinaryDataArray, aElem.BinaryDataOffset, aElem.BinaryDataLength);
		}


		/// <summary>
		/// Reads the account group in nDEG: AcctNo, [SubAcctCharacteristic,] CountryCode, BankCode.
		/// </summary>
		public FinAcct GetAccount(int nDEG, bool fWithSubAcct)
		{
			int nGD = 1;
			FinAcct aAcct = new FinAcct();
			aAcct.AcctNo = this.GetStringElement(nDEG, nGD++);
			if (fWithSubAcct)
				aAcct.SubAcctCharacteristic = this.GetStringElement(nDEG, nGD++);
			aAcct.CountryCode = this.GetStringElement(nDEG, nGD++);
			aAcct.BankCode = this.GetStringElement(nDEG, nGD);
			return aAcct;
		}


		/// <summary>
		/// Reads an amount: the value at nGD, the currency at nGD + 1.  NullAmt if the value is absent.
		/// </summary>
		public SwiftAmt GetAmount(int nDEG, int nGD)
		{
			FinDataElement aElem = this[nDEG, nGD];
			if (aElem == null)
				return SwiftAmt.NullAmt;
			return new SwiftAmt(aElem.DecimalData, this.GetStringElement(nDEG, nGD + 1));
		}


		/// <summary>
		/// Null removes the element.
		/// </summary>
		public void SetStringElement(int nDEG, int nGD, string sValue)
		{
			this[nDEG, nGD] = sValue != null ? new FinDataElement(sValue) : null;
		}


		public void SetIntegerElement(int nDEG, int nGD, int nValue)
		{
			this[nDEG, nGD] = new FinDataElement(nValue);
		}


		public void SetBoolElement(int nDEG, int nGD, bool fValue)
		{
			this[nDEG, nGD] = new FinDataElement(fValue);
		}


		/// <summary>
		/// A null date removes the element.
		/// </summary>
		public void SetDateElement(int nDEG, int nGD, SwiftDate tValue)
		{
			this[nDEG, nGD] = tValue.IsNull ? null : new FinDataElement(tValue);
		}


		public void SetTimeElement(int nDEG, int nGD, SwiftTime tValue)
		{
			this[nDEG, nGD] = tValue.IsNull ? null : new FinDataElement(tValue);
		}


		/// <summary>
		/// The array is kept, not copied.  Null removes the element.
		/// </summary>
		public void SetBinaryElement(int nDEG, int nGD, byte[] vbValue)
		{
			this[nDEG, nGD] = vbValue != null ? new FinDataElement(vbValue) : null;
		}


		public void SetBinaryElement(int nDEG, int nGD, FinByteBuffer aValue)
		{
			this[nDEG, nGD] = aValue != null ? new FinDataElement(aValue.ToArray()) : null;
		}


		public void SetAccount(int nDEG, bool fWithSubAcct, FinAcct aAcct)
		{
			if (aAcct == null)
				throw new ArgumentNullException();
			int nGD = 1;
			this.SetStringElement(nDEG, nGD++, aAcct.AcctNo);
			if (fWithSubAcct)
				this.SetStringElement(nDEG, nGD++, aAcct.SubAcctCharacteristic);
			this.SetStringElement(nDEG, nGD++, aAcct.CountryCode);
			this.SetStringElement(nDEG, nGD, aAcct.BankCode);
		}


		/// <summary>
		/// Writes the value at nGD and the currency at nGD + 1; NullAmt removes both.
		/// </summary>
		public void SetAmount(int nDEG, int nGD, SwiftAmt tAmount)
		{
			this[nDEG, nGD] = tAmount.IsNull ? null : new FinDataElement(tAmount.Value);
			this.SetStringElement(nDEG, nGD + 1, tAmount.IsNull ? null : tAmount.Currency);
		}


		#endregion Typed access


		#region Bytes


		public int ParseBytes(FinSegmentBuffer aBuffer)
		{
			if (aBuffer == null)
				throw new ArgumentNullException();
			return this.ParseBytes(aBuffer.Bytes, aBuffer.Offset, aBuffer.Length);
		}


		/// <summary>
		/// Parses one segment from the bytes and returns the number of bytes it takes, the closing '\'' included.
		/// Binary elements keep referring to vb.
		/// </summary>
		/// <exception cref="FinParseException">The bytes are not a well-formed segment.</exception>
		public int ParseBytes(byte[] vb, int nOffset, int nLength)
		{
			if (vb == null)
				throw new ArgumentNullException();
			if (nOffset < 0 || nLength < 0 || nOffset + nLength > vb.Length)
				throw new ArgumentOutOfRangeException();

			this.m_sType = null;
			this.m_nSegNo = this.m_nVersion = this.m_nRefSegNo = 0;
			this.m_vaElements.Clear();

			int i = nOffset;
			int nEnd = nOffset + nLength;
			int nDEG = 1;
			int nGD = 1;
			StringBuilder sb = new StringBuilder();
			while (true)
			{
				if (i >= nEnd)
					throw new FinParseException(FinParseExceptionCode.BadSegment, "Segment is not terminated.");
				byte b = vb[i++];

				if (b == (byte) '@' && sb.Length == 0 && nDEG > 1)
				{
					// Binary data "@n@" followed by n bytes, then a separator must follow.
					int nLen = _ParseBinaryLength(vb, ref i, nEnd);
					this[nDEG, nGD] = new FinDataElement(vb, i, nLen);
					i += nLen;
					if (i >= nEnd)
						throw new FinParseException(FinParseExceptionCode.BadSegment, "Segment is not terminated.");
					b = vb[i++];
					if (b != (byte) '+' && b != (byte) ':' && b != (byte) '\'')
						throw new FinParseException(FinParseExceptionCode.BadSegment, "Binary data is not followed by a separator.");
				}
				else if (b == (byte) '?')
				{
					if (i >= nEnd)
						throw new FinParseException(FinParseExceptionCode.BadSegment, "Segment is not terminated.");
					sb.Append((char) vb[i++]);
					continue;
				}
				else if (b != (byte) '+' && b != (byte) ':' && b != (byte) '\'')
				{
					sb.Append((char) b);
					continue;
				}
				else if (nDEG == 1)
				{
					this._SetHead(nGD, sb.ToString());
				}
				else if (sb.Length > 0)
				{
					this[nDEG, nGD] = new FinDataElement(sb.ToString());
				}

				sb.Length = 0;
				if (b == (byte) '\'')
					break;
				if (b == (byte) '+')
				{
					nDEG++;
					nGD = 1;
				}
				else
				{
					nGD++;
				}
			}

			if (this.m_sType == null || this.m_nVersion == 0)
				throw new FinParseException(FinParseExceptionCode.BadSegment, "Segment head is incomplete.");

			return i - nOffset;
		}


		public FinSegmentBuffer GenerateBytes()
		{
			if (this.m_sType == null)
				throw new InvalidOperationException();

			FinSegmentBuffer aBuffer = new FinSegmentBuffer();
			aBuffer.AppendString(this.m_sType + ":" + this.m_nSegNo + ":" + this.m_nVersion);
			if (this.m_nRefSegNo > 0)
				aBuffer.AppendString(":" + this.m_nRefSegNo);

			int nDEG = 1;
			int nGD = 1;
			foreach (FinDataElement aElem in this.m_vaElements)
			{
				for (; nDEG < aElem.DEG; nDEG++)
				{
					aBuffer.AppendByte((byte) '+');
					nGD = 1;
				}
				for (; nGD < aElem.GD; nGD++)
				{
					aBuffer.AppendByte((byte) ':');
				}

				if (aElem.IsBinaryData)
				{
					aBuffer.AppendString("@" + aElem.BinaryDataLength + "@");
					aBuffer.AppendByteArray(aElem.BinaryDataArray, aElem.BinaryDataOffset, aElem.BinaryDataLength);
				}
				else
				{
					string s = aElem.StringData;
					for (int i = 0; i < s.Length; i++)
					{
						byte b = ToLatin1(s[i]);
						if (b == (byte) '?' || b == (byte) '+' || b == (byte) ':' || b == (byte) '\'' || b == (byte) '@')
							aBuffer.AppendByte((byte) '?');
						aBuffer.AppendByte(b);
					}
				}
			}
			aBuffer.AppendByte((byte) '\'');

			return aBuffer;
		}


		public void Write(Stream aStream)
		{
			if (aStream == null)
				throw new ArgumentNullException();
			FinSegmentBuffer aBuffer = this.GenerateBytes();
			aStream.Write(aBuffer.Bytes, aBuffer.Offset, aBuffer.Length);
		}


		/// <summary>
		/// Reads the next segment from the stream; null at the end of the stream.  See FinSegmentBuffer.Read.
		/// </summary>
		public static FinSegment Read(Stream aStream, int nMaxLength, bool fSkipWhitespace)
		{
			FinSegmentBuffer aBuffer = FinSegmentBuffer.Read(aStream, nMaxLength, fSkipWhitespace);
			if (aBuffer == null)
				return null;
			FinSegment aSegment = new FinSegment();
			aSegment.ParseBytes(aBuffer);
			return aSegment;
		}


		#endregion Bytes


		#region Implementation


		private string m_sType;
		private int m_nSegNo;
		private int m_nVersion;
		private int m_nRefSegNo;
		private ArrayList m_vaElements = new ArrayList();


		/// <summary>
		/// ISO-8859-1 byte of a character; characters outside it become '?'.
		/// </summary>
		internal static byte ToLatin1(char c)
		{
			return c > '\u00ff' ? (byte) '?' : (byte) c;
		}


		/// <summary>
		/// Reads the "n@" after a binary data '@' and checks that n bytes follow.
		/// </summary>
		internal static int _ParseBinaryLength(byte[] vb, ref int i, int nEnd)
		{
			int nLen = 0;
			int nDigits = 0;
			while (i < nEnd && vb[i] != (byte) '@')
			{
				byte b = vb[i++];
				if (b < (byte) '0' || b > (byte) '9' || ++nDigits > 9)
					throw new FinParseException(FinParseExceptionCode.BadBinaryData, "Bad length of binary data.");
				nLen = nLen * 10 + (b - '0');
			}
			if (i >= nEnd || nDigits == 0 || nLen > nEnd - i - 1)
				throw new FinParseException(FinParseExceptionCode.BadBinaryData, "Bad length of binary data.");
			i++;
			return nLen;
		}


		private void _SetHead(int nGD, string s)
		{
			if (nGD == 1)
			{
				if (s.Length == 0 || s.Length > 6)
					throw new FinParseException(FinParseExceptionCode.BadSegment, "Bad segment type.");
				this.m_sType = s;
				return;
			}

			int n;
			if (nGD > 4 || !Int32.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out n) || n > 999)
			{
				if (nGD == 4 && s.Length == 0)
					return;
				throw new FinParseException(FinParseExceptionCode.BadSegment, "Bad segment head.");
			}
			if (nGD == 2)
				this.m_nSegNo = n;
			else if (nGD == 3)
				this.m_nVersion = n;
			else
				this.m_nRefSegNo = n;
		}


		/// <summary>
		/// Index of the element at (nDEG, nGD), or the complement of where it would be inserted.
		/// </summary>
		private int _Find(int nDEG, int nGD)
		{
			FinDataElement aKey = new FinDataElement(String.Empty);
			aKey.DEG = nDEG;
			aKey.GD = nGD;
			return this.m_vaElements.BinarySearch(aKey, FinPositionComparer.Singleton);
		}


		#endregion Implementation
	}
}
