using System;
using System.Collections;
using System.IO;

namespace Galvira.SmartCard
{
	/// <summary>
	/// An ordered list of BER-TLV data objects, e.g. the content of a constructed object or a
	/// record.
	/// </summary>
	public class CardDataObjectList
	{
		private ArrayList m_vObjects;

		public CardDataObjectList()
		{
			m_vObjects = new ArrayList();
		}

		public void Add(CardDataObject aObject)
		{
			m_vObjects.Add(aObject);
		}

		/// <summary>
		/// Adds a data object made of the tag and the value (kept by reference for a primitive
		/// tag; parsed into a list for a constructed one).
		/// </summary>
		public void Add(int nTag, byte[] vbValue)
		{
			m_vObjects.Add(new CardDataObject(nTag, vbValue));
		}

		/// <summary>
		/// Parses all data objects of the array and adds them; 00 and FF bytes before, between
		/// and after objects are padding (ISO/IEC 7816-4) and are skipped.
		/// </summary>
		/// <exception cref="FormatException">The data are not valid BER-TLV.</exception>
		public void Parse(byte[] vbData)
		{
			int nOffset = 0;
			int nLimit = vbData.Length;

			while (nOffset < nLimit)
			{
				if (vbData[nOffset] == 0x00 || vbData[nOffset] == 0xFF)
				{
					nOffset++;
					continue;
				}
				m_vObjects.Add(CardDataObject.Parse(vbData, ref nOffset, ref nLimit, CardDataObjectEncoding.Berlitz));
			}
		}

		/// <summary>
		/// Finds the first data object with the tag.
		/// </summary>
		/// <param name="nTag">The tag to look for.</param>
		/// <param name="fDeep">True to search the lists of constructed objects too (depth first).</param>
		/// <returns>The data object, or null.</returns>
		public CardDataObject Find(int nTag, bool fDeep)
		{
			foreach (CardDataObject aObject in m_vObjects)
			{
				if (aObject.Tag == nTag)
				{
					return aObject;
				}
				if (fDeep)
				{
					CardDataObject aFound = aObject.Find(nTag, true);

					if (aFound != null)
					{
						return aFound;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Encodes all data objects one after the other.
		/// </summary>
		internal byte[] Generate()
		{
			MemoryStream aStream = new MemoryStream();

			foreach (CardDataObject aObject in m_vObjects)
			{
				byte[] vbObject = aObject.Generate(CardDataObjectEncoding.Berlitz);

				aStream.Write(vbObject, 0, vbObject.Length);
			}
			return aStream.ToArray();
		}
	}
}
