using System.Collections;


namespace Galvira.FinTS
{
	/// <summary>
	/// A FinMultOrder represents a job that contains multiple individual transfers.
	/// Multi-part orders include multi-transfers and multi-debit jobs.
	/// </summary>
	public class FinMultOrder : FinOrder
	{
		/// <summary>
		/// An array of 0-based indices into the batch of records that the bank rejected
		/// as being incorrect in some way.  Returns null if there is no status segment.
		/// </summary>
		public int[] BadRecordIndices
		{
			// Collects the parameters of codes 3210 and 3220 as indices. Parameters that are not
			// integers are skipped. An empty array means a status segment exists but names no
			// rejected record.
			get
			{
				// Code 3210: "One or more records not executed", or Code 3220 "All records rejected".
				// Parameters should enumerate the indices that were rejected.

				FinStatusSegment aStatSegment = this.StatusSegment;
				if (aStatSegment != null)
				{
					ArrayList vaIndices = new ArrayList();
					foreach (FinStatus aStatus in aStatSegment)
					{
						if (aStatus.Code == 3210 || aStatus.Code == 3220)
						{
							string[] vs = aStatus.Parameters;
							if (vs != null)
							{
								for (int i = 0; i < vs.Length; i++)
								{
									try
									{
										vaIndices.Add(int.Parse(vs[i]));
									}
									catch
									{}
								}
							}
						}
					}

					return (int[]) vaIndices.ToArray(typeof(int));
				}
				return null;
			}
		}


		internal FinMultOrder(FinSegment aOrderSegment, FinMultOrderBuilder aMultOrderBuilder)
			: base(aOrderSegment)
		{}
	}



	/// <summary>
	/// A FinMultDirDeb is a job that contains a batch of debits in DTAUS format.
	/// </summary>
	public class FinMultDirDeb : FinMultOrder
	{
		internal FinMultDirDeb(FinSegment aOrderSegment, FinMultDirDebBuilder aMultDirDebBuilder)
			: base(aOrderSegment, aMultDirDebBuilder)
		{}
	}
}
