using System;
using System.Text;

namespace Galvira.SmartCard
{
	/// <summary>
	/// A BER-TLV data object: a primitive one holds a value, a constructed one (bit 0x20 of
	/// the first tag byte set, e.g. E1 or F0) holds a list of data objects.
	/// </summary>
	public class CardDataObject
	{
		private int m_nTag;
		private byte[] m_vbValue;
		private CardDataObjectList m_aList;

		/// <summary>
		/// An empty data object; constructed tags get an empty list.
		/// </summary>
		/// <param name="nTag">The tag, its bytes big-endian (e.g. 0x5F20).</param>
		public CardDataObject(int nTag)
		{
			m_nTag = nTag;
			if (_IsConstructed(nTag))
			{
				m_aList = new CardDataObjectList();
			}
			else
			{
				m_vbValue = new byte[0];
			}
		}

		internal CardDataObject(int nTag, byte[] vbValue) : this(nTag)
		{
			if (m_aList != null)
			{
				m_aList.Parse(vbValue);
			}
			else
			{
				m_vbValue = vbValue;
			}
		}

		/// <summary>
		/// Parses one data object starting at nOffset, which is moved past it.
		/// </summary>
		/// <param name="vbData">The encoded data.</param>
		/// <param name="nOffset">Where the object starts; on return, where the next one starts.</param>
		/// <param name="nLimit">The end (exclusive) of the encoded data; left unchanged.</param>
		/// <param name="nEncoding">The coding rules.</param>
		/// <returns>The data object.</returns>
		/// <exception cref="FormatException">The data are not valid BER-TLV within the limit.</exception>
		public static CardDataObject Parse(byte[] vbData, ref int nOffset, ref int nLimit, CardDataObjectEncoding nEncoding)
		{
			int nPos = nOffset;

			if (nLimit > vbData.Length)
			{
				throw new FormatException();
			}

			// Tag: more bytes follow a first byte with xxx11111, and then each byte with bit 8 set.
			int nTag = _Next(vbData, ref nPos, nLimit);

			if ((nTag & 0x1F) == 0x1F)
			{
				int nByte;

				do
				{
					nByte = _Next(vbData, ref nPos, nLimit);
					nTag = (nTag << 8) | nByte;
				}
				while ((nByte & 0x80) != 0);
			}

			// Length: short form, or 81 xx, 82 xx xx, 83 xx xx xx.
			int nLength = _Next(vbData, ref nPos, nLimit);

			if (nLength > 0x80)
			{
				int nCount = nLength & 0x7F;

				if (nCount > 3)
				{
					throw new FormatException();
				}
				for (nLength = 0; nCount > 0; nCount--)
				{
					nLength = (nLength << 8) | _Next(vbData, ref nPos, nLimit);
				}
			}
			else if (nLength == 0x80)
			{
				// The indefinite form is not used on cards.
				throw new FormatException();
			}
			if (nLength > nLimit - nPos)
			{
				throw new FormatException();
			}

			byte[] vbValue = new byte[nLength];

			Buffer.BlockCopy(vbData, nPos, vbValue, 0, nLength);
			nOffset = nPos + nLength;
			return new CardDataObject(nTag, vbValue);
		}

		/// <summary>
		/// Finds a data object in the list of this constructed object.
		/// </summary>
		/// <param name="nTag">The tag to look for.</param>
		/// <param name="fDeep">True to search nested constructed objects too.</param>
		/// <returns>The first object with the tag, or null.</returns>
		public CardDataObject Find(int nTag, bool fDeep)
		{
			if (m_aList == null)
			{
				return null;
			}
			return m_aList.Find(nTag, fDeep);
		}

		internal int Tag
		{
			get { return m_nTag; }
		}

		/// <summary>
		/// Gets the length of the value.
		/// </summary>
		public int Length
		{
			get { return this.Value.Length; }
		}

		/// <summary>
		/// Gets the value; for a constructed object, the encoding of its list.
		/// </summary>
		public byte[] Value
		{
			get
			{
				if (m_aList != null)
				{
					return m_aList.Generate();
				}
				return m_vbValue;
			}
		}

		/// <summary>
		/// Gets the nested data objects; null for a primitive object.
		/// </summary>
		public CardDataObjectList List
		{
			get { return m_aList; }
		}

		public string GetStringValue(Encoding aEncoding)
		{
			return aEncoding.GetString(this.Value);
		}

		/// <summary>
		/// Encodes the data object (tag, length, value) with the shortest length form.
		/// </summary>
		public byte[] Generate(CardDataObjectEncoding nEncoding)
		{
			byte[] vbValue = this.Value;
			int nLength = vbValue.Length;
			int nTagSize = 1;
			int nLengthSize = nLength < 0x80 ? 1 : nLength < 0x100 ? 2 : nLength < 0x10000 ? 3 : 4;

			while (nTagSize < 4 && (m_nTag >> (8 * nTagSize)) != 0)
			{
				nTagSize++;
			}

			byte[] vbObject = new byte[nTagSize + nLengthSize + nLength];
			int nPos = 0;

			for (int nByte = nTagSize - 1; nByte >= 0; nByte--)
			{
				vbObject[nPos++] = (byte)(m_nTag >> (8 * nByte));
			}
			if (nLengthSize > 1)
			{
				vbObject[nPos++] = (byte)(0x80 | (nLengthSize - 1));
			}
			for (int nByte = nLengthSize - 2; nByte >= 0; nByte--)
			{
				vbObject[nPos++] = (byte)(nLength >> (8 * nByte));
			}
			if (nLengthSize == 1)
			{
				vbObject[nPos++] = (byte)nLength;
			}
			Buffer.BlockCopy(vbValue, 0, vbObject, nPos, nLength);
			return vbObject;
		}

		private static bool _IsConstructed(int nTag)
		{
			// The constructed bit belongs to the first (most significant) tag byte.
			while (nTag > 0xFF)
			{
				nTag >>= 8;
			}
			return (nTag & 0x20) != 0;
		}

		private static int _Next(byte[] vbData, ref int nPos, int nLimit)
		{
			if (nPos >= nLimit)
			{
				throw new FormatException();
			}
			return vbData[nPos++];
		}
	}
}
