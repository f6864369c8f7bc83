namespace Galvira.FinTS
{
	#region FinInternationalRemitt

	/// <summary>
	/// FinInternationalRemitt class: a foreign remittance order (HKAUB) carrying DTAZV data.
	/// </summary>
	/// <threadsafety instance="true"/>
	/// <seealso cref="FinInternationalRemittBuilder"/>
	public class FinInternationalRemitt : FinOrder
	{
		#region Construction

		/// <summary>
		/// Only the builder creates instances.
		/// </summary>
		internal FinInternationalRemitt
		(FinSegment aOrderSegment)
			: base(aOrderSegment)
		{
		}
		#endregion
	}

	#endregion
}
