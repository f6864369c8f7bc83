/*
 * Holds a bounded set of strings kept sorted case-insensitively, each with a most-recently-used
 * stamp in seconds since 2000. Every lookup is a binary search over the used part of two parallel
 * arrays, so each insertion shifts entries to keep that order. Once capacity is reached, the entry
 * with the lowest stamp is dropped to make room. Add marks the owning Memos dirty, ReadXml loads
 * entries without doing so, and WriteXml emits them in sorted order with their stamps. The set is
 * also exposed for prefix completion and as a read-only list.
 */
using System;
using System.Xml;
using System.Collections;

namespace Galvira.FinModel
{
	//////////////////////////////////////////////////////////////////
	// Memo

	internal class Memo : Galvira.Gosub.IGosubStringSet, IList, ICollection, IEnumerable
	{
		//////////////////////////////////////////////////////////////////
		// Memo timestamp
		//
		//   The timestamp of an entry is the number of seconds since
		//   1-1-2000 00:00:00, which fits into a 32 bit integer for
		//   about 68 years.

		private const long	TICKSUPTO2000 = 630822816000000000;
		private const long	TICKSPERSECOND = 10000000;

		//////////////////////////////////////////////////////////////////

		private Memos			m_aMemos;
		/// <summary>
		/// Index i of m_vsMemos and m_vnStamps describes one entry. Only the first m_nCount slots
		/// are in use, and the strings there stay sorted ignoring case.
		/// </summary>
		private string []		m_vsMemos;
		private int []			m_vnStamps;
		private int				m_nCount;

		//////////////////////////////////////////////////////////////////
		// Constructor

		internal Memo(Memos aMemos, int nMaxEntries)
		{
			m_aMemos = aMemos;
			// nMaxEntries fixes the capacity, and the arrays never grow.
			m_vsMemos = new string[nMaxEntries];
			m_vnStamps = new int[nMaxEntries];
			m_nCount = 0;
		}

		//////////////////////////////////////////////////////////////////
		// Internal Methods

		internal int Count {get {return m_nCount;}}

		//////////////////////////////////////////////////////////////////

		internal bool Add(string sMemo)
		{
			m_aMemos.IsDirty = true;
			// Returns true when the string was new, and false when an existing entry, matched
			// ignoring case, only had its stamp refreshed.
			return this._Add(sMemo, this._Stamp());
		}

		internal bool Contains(string sMemo)
		{
			int nIndex = this._FindMemo(sMemo);
			return (nIndex >= 0);
		}

		internal void Clear()
		{
			m_aMemos.IsDirty = true;
			// Old strings stay in the arrays, but past m_nCount they are ignored and later
			// overwritten.
			m_nCount = 0;
		}

		//////////////////////////////////////////////////////////////////

		internal void ReadXml(XmlReader aXmlReader)
		{
			while(aXmlReader.IsStartElement("Entry"))
			{
				// Each Entry must carry an integer MRU attribute. The stamp is kept as read rather
				// than renewed, and IsDirty is left untouched.
				int nStamp = XmlConvert.ToInt32(aXmlReader.GetAttribute("MRU"));
				string sMemo = aXmlReader.ReadElementString();

				this._Add(sMemo, nStamp);
			}
		}

		internal void WriteXml(XmlWriter aXmlWriter)
		{
			for(int i = 0; i < m_nCount; i++)
			{
				aXmlWriter.WriteStartElement("Entry");
				aXmlWriter.WriteAttributeString("MRU", XmlConvert.ToString(m_vnStamps[i]));
				aXmlWriter.WriteString(m_vsMemos[i]);
				aXmlWriter.WriteEndElement();
			}
		}

		//////////////////////////////////////////////////////////////////
		// Private Methods

		private int _FindMemo(string sMemo)
		{
			// Returns the index of a match or the bitwise complement of the insertion point. This
			// is valid only while the first m_nCount strings are sorted with this same comparer.
			return Array.BinarySearch(m_vsMemos, 0, m_nCount, sMemo, CaseInsensitiveComparer.Default);
		}

		private int _FindOldest()
		{
			// The strict less-than keeps the first of several equal stamps; with no entries, -1 is
			// returned.
			int nStamp = Int32.MaxValue;
			int nIndex = -1;
			for(int i = 0; i < m_nCount; i++)
			{
				if(m_vnStamps[i] < nStamp)
				{
					nStamp = m_vnStamps[i];
					nIndex = i;
				}
			}
			return nIndex;
		}

		private void _MoveDown(int nIndex, int nCount)
		{
			// Shifts entries nIndex+1 through nIndex+nCount one slot left, overwriting slot
			// nIndex.
			for(; nCount > 0; nCount--)
			{
				m_vsMemos[nIndex] = m_vsMemos[nIndex+1];
				m_vnStamps[nIndex] = m_vnStamps[nIndex+1];
				nIndex++;
			}
		}

		private void _MoveUp(int nIndex, int nCount)
		{
			// Copies from the top down so that entries nIndex through nIndex+nCount-1 move one
			// slot right without overwriting each other. The old value in slot nIndex+nCount is
			// lost, and slot nIndex is left free.
			nIndex += nCount;
			for(; nCount > 0; nCount--)
			{
				m_vsMemos[nIndex] = m_vsMemos[nIndex-1];
				m_vnStamps[nIndex] = m_vnStamps[nIndex-1];
				nIndex--;
			}
		}

		private int _Stamp()
		{
			DateTime aNow = DateTime.Now;
			// For example, 90 seconds after midnight on 1-1-2000 the tick difference is
			// 900,000,000, which gives stamp 90.
			long nTicks = (aNow.Ticks - TICKSUPTO2000);
			int nTime = (int)(nTicks / TICKSPERSECOND);
			return nTime;
		}

		private bool _Add(string sMemo, int nStamp)
		{
			int nIndex = this._FindMemo(sMemo);
			if(nIndex >= 0)
			{
				m_vnStamps[nIndex] = nStamp;
				return false;
			}
			
			nIndex = ~nIndex;
			if(m_nCount < m_vsMemos.Length)
			{
				_MoveUp(nIndex, m_nCount - nIndex);
				m_vsMemos[nIndex] = sMemo;
				m_vnStamps[nIndex] = nStamp;
				m_nCount++;
			}
			else
			{		// array full, replace oldest entry
				int nOldest = this._FindOldest();
				// Removing the oldest slot below the insertion point shifts that point left by
				// one. For example, with a full ["a","c","e"] where "a" is oldest, adding "d"
				// finds point 2, lowered to 1. _MoveDown(0,1) then gives ["c","c","e"], and slot 1
				// becomes "d".
				if(nIndex > nOldest) nIndex--;
				// If the new slot lies below the oldest, the entries in between move up over the
				// oldest instead. When the two slots are equal, the oldest is simply overwritten.
				if(nIndex < nOldest)
					_MoveUp(nIndex, nOldest - nIndex);
				else if(nIndex > nOldest)
					_MoveDown(nOldest, nIndex - nOldest);
				m_vsMemos[nIndex] = sMemo;
				m_vnStamps[nIndex] = nStamp;
			}
			return true;
		}

		//////////////////////////////////////////////////////////////////
		// Interface IGosubStringSet

		string Galvira.Gosub.IGosubStringSet.StartsWith(string sStart)
		{
			string sFullString = null;

			// An exact case-insensitive match returns sStart itself. Otherwise only the entry at
			// the insertion point is tested, with a case-sensitive StartsWith. For example, with
			// ["apple","banana"], "ap" lands at 0 and returns "apple"; null means no completion.
			int nOfs = this._FindMemo(sStart);
			if(nOfs < 0)
			{
				nOfs = ~nOfs;
				if(nOfs != m_nCount)
				{
					string sMemo = m_vsMemos[nOfs];
					if(sMemo.StartsWith(sStart)) sFullString = sMemo;
				}
			}
			else
			{
				sFullString = sStart;
			}

			return sFullString;
		}

		//////////////////////////////////////////////////////////////////

		private class MemoEnumerator : IEnumerator
		{
			//////////////////////////////////////////////////////////////

			private int			m_nIndex;
			private Memo		m_aMemo;

			/////////////////////////////////////////////////////////////
			// Constructor

			internal MemoEnumerator(Memo aMemo)
			{
				m_nIndex = -1;
				m_aMemo = aMemo;
			}

			//////////////////////////////////////////////////////////////
			// Interface IEnumerator

			object IEnumerator.Current
			{
				get 
				{
					// The enumerator reads m_nCount live, so an Add or Clear during enumeration
					// changes what it yields.
					if(m_nIndex < 0 || m_nIndex >= m_aMemo.m_nCount) throw new InvalidOperationException();
					return m_aMemo.m_vsMemos[m_nIndex];
				}
			}

			bool IEnumerator.MoveNext()
			{
				m_nIndex++;
				return (m_nIndex < m_aMemo.m_nCount);
			}

			void IEnumerator.Reset()
			{
				m_nIndex = -1;
			}

			//////////////////////////////////////////////////////////////
		}

		//////////////////////////////////////////////////////////////////
		// Interface IList

		bool IList.IsFixedSize {get {return true;}}
		/// <summary>
		/// Changes go only through the internal Add and Clear; the IList mutators below throw
		/// NotSupportedException.
		/// </summary>
		bool IList.IsReadOnly {get {return true;}}
		object IList.this[int nIndex]  
		{
			get 
			{
				if(nIndex < 0 || nIndex >= m_nCount) throw new ArgumentOutOfRangeException();
				return m_vsMemos[nIndex];
			}
			set {throw new NotSupportedException();}
		}
		
		int IList.Add(object aValue) {throw new NotSupportedException();}
		void IList.Clear() {throw new NotSupportedException();}
		bool IList.Contains(object aValue) {return this.Contains((string)aValue);}
		int IList.IndexOf(object aValue)
		{
			int nIndex = this._FindMemo((string)aValue);
			// The negative insertion-point result is folded to -1, as IList expects.
			if(nIndex >= 0) return nIndex;
			return -1;
		}
		void IList.Insert(int nIndex, Object aValue) {throw new NotSupportedException();}
		void IList.RemoveAt(int nIndex) {throw new NotSupportedException();}
		void IList.Remove(Object aValue)  {throw new NotSupportedException();}

		///////////////////////////////////////////////////////////////////
		// Interface ICollection

		int ICollection.Count {get {return m_nCount;}}
		bool ICollection.IsSynchronized {get {return false;}}
		object ICollection.SyncRoot {get {return m_vsMemos.SyncRoot;}}
		/// <summary>
		/// Copies only the m_nCount used strings, in sorted order.
		/// </summary>
		void ICollection.CopyTo(Array vArray, int nIndex) {Array.Copy(m_vsMemos, 0, vArray, nIndex, m_nCount);}

		//////////////////////////////////////////////////////////////////
		// Interface IEnumerable

		IEnumerator IEnumerable.GetEnumerator()
		{
			return new MemoEnumerator(this);
		}

		//////////////////////////////////////////////////////////////////
	}
}
