namespace Galvira.FinTS
{
	/// <summary>
	/// A FinReclassification is a standard job.
	/// </summary>
	public class FinReclassification : FinOrder
	{
		/// <summary>
		/// The builder argument is not kept.
		/// </summary>
		internal FinReclassification(FinSegment aOrderSegment, FinReclassificationBuilder aReclassificationBuilder)
			: base(aOrderSegment)
		{}
	}
}
