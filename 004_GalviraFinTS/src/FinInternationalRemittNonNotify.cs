/*
 * Wraps an order segment as an international remittance order without notification; the internal
 * constructor means only code in this assembly can create one.
 */
namespace Galvira.FinTS
{
	#region FinInternationalRemittNonNotify

	/// <summary>
	/// FinInternationalRemittNonNotify class.
	/// </summary>
	/// <threadsafety instance="true"/>
	/// <seealso cref="FinInternationalRemittNonNotifyBuilder"/>
	public class FinInternationalRemittNonNotify : FinOrder
	{
		#region Construction

		/// <summary>
		/// FinInternationalRemittNonNotifyBuilder.Build fills every element of the segment before
		/// passing it here.
		/// </summary>
		internal FinInternationalRemittNonNotify
		(FinSegment aOrderSegment)
			: base(aOrderSegment)
		{
		}
		#endregion
	}

	#endregion
}
