/*
 * Base class for a single order in a dialog. It holds the order segment and collects the status,
 * message reference and response segments recorded by the internal setters. Subclasses interpret
 * the results in OnExecuteComplete and take part in paging through InsertScrollRef.
 */
using System;


namespace Galvira.FinTS
{
	public class FinOrder
	{
		public bool Executed
		{
			get { return m_fExecuted; }
		}


		/// <summary>
		/// This is false until a status segment has been recorded.
		/// </summary>
		public bool Success
		{
			get { return m_aStatusSegment != null && m_aStatusSegment.Success; }
		}


		public FinSegment OrderSegment
		{
			get { return m_aOrderSegment; }
		}


		public FinStatusSegment StatusSegment
		{
			get { return m_aStatusSegment; }
		}


		public string DialogID
		{
			get { return m_sDialogID; }
		}


		public int MsgNo
		{
			get { return m_nMsgNo; }
		}


		public FinSegments ResponseSegments
		{
			get { return m_vResponseSegments; }
		}


		public string OrderType
		{
			get { return m_aOrderSegment.Type; }
		}


		public int OrderSegNo
		{
			get { return m_aOrderSegment.SegNo; }
		}


		public FinOrder(FinSegment aOrderSegment)
		{
			if (aOrderSegment == null)
				throw new ArgumentNullException();

			m_aOrderSegment = aOrderSegment;
		}


		protected FinOrder()
		{
		}


		/// <summary>
		/// For subclasses built with the parameterless constructor. The segment can be set only
		/// once.
		/// </summary>
		protected void SetOrderSegment(FinSegment aOrderSegment)
		{
			if (aOrderSegment == null)
				throw new ArgumentNullException();
			if (m_aOrderSegment != null)
				throw new InvalidOperationException();

			m_aOrderSegment = aOrderSegment;
		}


		protected virtual bool InsertScrollRef(string sScrollRef)
		{
			return false;
		}


		protected virtual void OnExecuteComplete()
		{
		}


		internal void SetMessageRef(string sDialogID, int nMsgNo)
		{
			m_sDialogID = sDialogID;
			m_nMsgNo = nMsgNo;
		}


		internal void SetStatusSegment(FinStatusSegment aStatusSegment)
		{
			m_aStatusSegment = aStatusSegment;
		}


		internal void AddResponseSegment(FinSegment aResponseSegment)
		{
			m_vResponseSegments.Add(aResponseSegment);
		}


		/// <summary>
		/// True only when the status succeeded, carries a scroll reference, and the subclass
		/// accepted it into the order segment. The base InsertScrollRef refuses, so plain orders
		/// never repeat. Response segments are not cleared, so later pages add to earlier ones.
		/// </summary>
		internal bool ExecuteAgain()
		{
			if (m_aStatusSegment != null && m_aStatusSegment.Success)
			{
				string sScrollRef = m_aStatusSegment.ScrollRef;
				if (sScrollRef != null && InsertScrollRef(sScrollRef))
					return true;
			}

			return false;
		}


		/// <summary>
		/// The flag is set before the hook runs, so Executed already reads true inside
		/// OnExecuteComplete.
		/// </summary>
		internal void SetExecuted()
		{
			m_fExecuted = true;
			OnExecuteComplete();
		}


		private FinSegment m_aOrderSegment = null;
		private FinStatusSegment m_aStatusSegment = null;
		private FinSegments m_vResponseSegments = new FinSegments();
		private string m_sDialogID = null;
		private int m_nMsgNo = 0;
		private bool m_fExecuted = false;
	}
}
