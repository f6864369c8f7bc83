using System;
using Galvira.Swift;


namespace Galvira.FinTS
{
	/// <summary>
	/// A FinOutstandingPostdatedSingRemitt is a job used to retrieve a list of outstanding single remittances
	/// (postdated) ordered in the past, yet to be executed.
	/// </summary>
	public class FinOutstandingPostdatedSingRemitt : FinOrder
	{
		/// <summary>
		/// Returns the list of remittances, represented by FinRemitt objects.
		/// </summary>
		public FinRemitt[] Remitts
		{
			get { return this.m_vaRemitts; }
		}


		#region Implementation


		private FinRemitt[] m_vaRemitts;


		internal FinOutstandingPostdatedSingRemitt(FinSegment aOrderSegment, FinOutstandingPostdatedSingRemittBuilder aOutstandingPostdatedSingRemittBuilder)
			: base(aOrderSegment)
		{}


		/// <summary>
		/// Upon completion of the execution, builds a FinRemitt object from each response segment.
		/// </summary>
		protected override void OnExecuteComplete()
		{
			int nSegCount = this.ResponseSegments.Count;
			// One FinRemitt per response segment. Returns an empty array when there are no
			// responses.
			this.m_vaRemitts = new FinRemitt[nSegCount];
			for (int i = 0; i < nSegCount; i++)
			{
				FinSegment aSegment = this.ResponseSegments[i];

				// Only response segments of version 2 or higher carry a payment purpose code.
				bool bHasPaymtPurposeCode = (aSegment.Version >= 2);

				FinRemitt aRemitt = new FinRemitt();
				aRemitt.FromSegment(aSegment, bHasPaymtPurposeCode);
				this.m_vaRemitts[i] = aRemitt;
			}
		}


		protected override bool InsertScrollRef(string sScrollRef)
		{
			if (sScrollRef == null)
				throw new ArgumentNullException();
			if (sScrollRef.Length == 0 || sScrollRef.Length > 35)
				throw new ArgumentOutOfRangeException();
			// Element 6 is the same position the builder uses for the scroll reference.
			this.OrderSegment.SetStringElement(6, 1, sScrollRef);
			return true;
		}


		#endregion Implementation
	}
}
