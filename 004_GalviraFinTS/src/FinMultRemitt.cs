namespace Galvira.FinTS
{
	/// <summary>
	/// A FinMultRemitt is a job that contains a batch of remittances in DTAUS format.
	/// </summary>
	public class FinMultRemitt : FinMultOrder
	{
		/// <summary>
		/// Adds no state of its own to FinMultOrder.
		/// </summary>
		internal FinMultRemitt(FinSegment aOrderSegment, FinMultRemittBuilder aMultRemittBuilder)
			: base(aOrderSegment, aMultRemittBuilder)
		{}
	}
}
