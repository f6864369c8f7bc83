/*
 * Runs an account movements request for a date range and collects the booked and non-booked binary
 * statement data from all response segments. Each reader property returns a fresh reader over the
 * collected bytes.
 */
using System;
using System.IO;
using Galvira.Swift;

namespace Galvira.FinTS
{
	public class FinAcctMvmtsSpecifiedPeriod : FinOrder
	{
		public SwiftStatementReader BookedTrans
		{
			get 
			{
				if (m_aBookedTransBuffer == null)
					return null;

				// A new read-only stream is built over the buffer's window on every call, so each
				// returned reader starts at the beginning and callers do not share a position.
				MemoryStream aStream = new MemoryStream(m_aBookedTransBuffer.Bytes,
					m_aBookedTransBuffer.Offset, m_aBookedTransBuffer.Length, false);
				SwiftReader aReader = new SwiftReader(aStream, AllSwiftOptions);
				return new SwiftStatementReader(aReader, 0);
			}
		}


		public FinByteBuffer BookedTransBuffer
		{
			get { return m_aBookedTransBuffer; }
		}


		public SwiftStatementReader NonbookedTrans
		{
			get
			{
				if (m_aNonbookedTransBuffer == null)
					return null;

				MemoryStream aStream = new MemoryStream(m_aNonbookedTransBuffer.Bytes,
					m_aNonbookedTransBuffer.Offset, m_aNonbookedTransBuffer.Length, false);
				SwiftReader aReader = new SwiftReader(aStream, AllSwiftOptions);
				return new SwiftStatementReader(aReader, 942);
			}
		}


		public FinByteBuffer NonbookedTransBuffer
		{
			get { return m_aNonbookedTransBuffer; }
		}


		/// <summary>
		/// Group 2 of each response holds booked data and group 3 holds non-booked data. The first
		/// buffer found is kept and later ones are appended to it, so paged responses end up as one
		/// contiguous byte sequence in segment order.
		/// </summary>
		protected override void OnExecuteComplete()
		{
			foreach (FinSegment aSegment in this.ResponseSegments)
			{
				FinByteBuffer aBinMsg = aSegment.GetBinaryElement(2, 1);
				if (aBinMsg != null)
				{
					if (m_aBookedTransBuffer == null)
						m_aBookedTransBuffer = aBinMsg;
					else
						m_aBookedTransBuffer.AppendByteBuffer(aBinMsg);
				}

				FinByteBuffer aNonbookedMsgBuffer = aSegment.GetBinaryElement(3, 1);
				if (aNonbookedMsgBuffer != null)
				{
					if (m_aNonbookedTransBuffer == null)
						m_aNonbookedTransBuffer = aNonbookedMsgBuffer;
					else
						m_aNonbookedTransBuffer.AppendByteBuffer(aNonbookedMsgBuffer);
				}
			}
		}
		

		/// <summary>
		/// The scroll reference must be 1 to 35 characters. It overwrites group 7, the same slot
		/// the builder uses for an initial scroll reference.
		/// </summary>
		protected override bool InsertScrollRef(string sScrollRef)
		{
			if (sScrollRef == null)
				throw new ArgumentNullException();
			if (sScrollRef.Length == 0 || sScrollRef.Length > 35)
				throw new ArgumentOutOfRangeException();

			OrderSegment.SetStringElement(7, 1, sScrollRef);
			return true;
		}


		internal FinAcctMvmtsSpecifiedPeriod(FinSegment aOrderSegment, 
			FinAcctMvmtsSpecifiedPeriodBuilder aAcctMvmtsSpecifiedPeriodBuilder)
			: base(aOrderSegment)
		{
		}


		private const SwiftOptions AllSwiftOptions = (SwiftOptions)0xFFFF;

		private FinByteBuffer m_aBookedTransBuffer = null;
		private FinByteBuffer m_aNonbookedTransBuffer = null;
	}
}
