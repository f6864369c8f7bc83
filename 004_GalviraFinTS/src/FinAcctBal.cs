/*
 * Sends an account balance request and turns each response segment into a FinAcctBalResp once
 * execution completes. It supports paged replies by placing the bank's scroll reference into the
 * order segment.
 */
using System;


namespace Galvira.FinTS
{
	public class FinAcctBal : FinOrder
	{
		public FinAcctBalResp[] AcctBals
		{
			get { return m_vaAcctBals; }
		}


		internal FinAcctBal(FinSegment aOrderSegment, FinAcctBalBuilder aAcctBalBuilder)
			:base(aOrderSegment)
		{
		}


		/// <summary>
		/// The scroll reference goes into data element group 6 for segment versions below 5 and
		/// into group 5 from version 5 on.
		/// </summary>
		protected override bool InsertScrollRef(string sScrollRef)
		{
			OrderSegment.SetStringElement
				((this.OrderSegment.Version < 5 ? 6 : 5), 1, sScrollRef);

			return true;
		}


		/// <summary>
		/// Every response segment is wrapped. The FinAcctBalResp constructor throws if any of them
		/// is not a HISAL segment of version 3 to 6. The array stays null until this runs.
		/// </summary>
		protected override void OnExecuteComplete()
		{
			int nResponseSegments = this.ResponseSegments.Count;
			m_vaAcctBals = new FinAcctBalResp[nResponseSegments];

			for (int n = 0; n < nResponseSegments; n++)
			{
				m_vaAcctBals[n] = new FinAcctBalResp(this.ResponseSegments[n]);
			}
		}


		private FinAcctBalResp[] m_vaAcctBals = null;
	}
}
