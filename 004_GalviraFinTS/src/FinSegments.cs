using System;
using System.Collections;
using System.IO;


namespace Galvira.FinTS
{
	/// <summary>
	/// An ordered list of segments, e.g. the BPD, the UPD or the response segments of an order.
	/// </summary>
	public class FinSegments : IEnumerable
	{
		public int Count
		{
			get { return this.m_vaSegments.Count; }
		}


		public FinSegment this[int i]
		{
			get { return (FinSegment) this.m_vaSegments[i]; }
		}


		public void Add(FinSegment aSegment)
		{
			if (aSegment == null)
				throw new ArgumentNullException();
			this.m_vaSegments.Add(aSegment);
		}


		public void Remove(FinSegment aSegment)
		{
			this.m_vaSegments.Remove(aSegment);
		}


		public void Clear()
		{
			this.m_vaSegments.Clear();
		}


		/// <summary>
		/// Finds the segment of the given type with the highest version not above nMaxVersion (0: any version).
		/// </summary>
		/// <returns>The segment, or null if there is none.</returns>
		public FinSegment FindSegment(string sType, int nMaxVersion)
		{
			if (sType == null)
				throw new ArgumentNullException();
			if (sType.Length == 0 || sType.Length > 6 || nMaxVersion < 0)
				throw new ArgumentOutOfRangeException();

			FinSegment aFound = null;
			foreach (FinSegment aSegment in this.m_vaSegments)
			{
				if (aSegment.Type == sType
					&& (nMaxVersion == 0 || aSegment.Version <= nMaxVersion)
					&& (aFound == null || aSegment.Version > aFound.Version))
					aFound = aSegment;
			}
			return aFound;
		}


		/// <summary>
		/// Writes all segments in wire syntax, with a line break after each one if fLineBreaks is set
		/// (FinSegment.Read skips them when asked to skip whitespace).
		/// </summary>
		public void Write(Stream aStream, bool fLineBreaks)
		{
			if (aStream == null)
				throw new ArgumentNullException();
			foreach (FinSegment aSegment in this.m_vaSegments)
			{
				aSegment.Write(aStream);
				if (fLineBreaks)
				{
					aStream.WriteByte((byte) '\r');
					aStream.WriteByte((byte) '\n');
				}
			}
		}


		public IEnumerator GetEnumerator()
		{
			return this.m_vaSegments.GetEnumerator();
		}


		private ArrayList m_vaSegments = new ArrayList();
	}
}
