using System;
using Galvira.Swift;


namespace Galvira.FinTS
{
	/// <summary>
	/// A FinOutstandingPostdatedSingRemittBuilder is used to build a job that queries outstanding
	/// (i.e. yet to be executed) dated, single remittances.
	/// </summary>
	public class FinOutstandingPostdatedSingRemittBuilder : FinOrderBuilder
	{
		/// <summary>
		/// Returns whether the Time Period option (date range) is supported by the bank.
		/// </summary>
		public bool TimePeriodPossible
		{
			get { return this.GetBoolParameter(1); }
		}


		/// <summary>
		/// Requests the outstanding postdated single remittances of the specified account.
		/// </summary>
		/// <remarks>
		/// If more data is available than nMaxNoEntries, a new query must be initiated using the
		/// scroll reference that is returned.
		/// </remarks>
		public FinOutstandingPostdatedSingRemitt Build(FinAcct aOrderAcct, SwiftDate aStartDate, SwiftDate aEndDate, int nMaxNoEntries, string sScrollRef)
		{
			// Null dates, a non-positive maximum and a null scroll reference are left empty, so
			// the bank applies its defaults.
			FinSegment aOrderSegment = this.BuildOrderSegment(aOrderAcct);
			if (!aStartDate.IsNull)
				aOrderSegment.SetDateElement(3, 1, aStartDate);
			if (!aEndDate.IsNull)
				aOrderSegment.SetDateElement(4, 1, aEndDate);
			if (nMaxNoEntries > 0)
				aOrderSegment.SetIntegerElement(5, 1, nMaxNoEntries);
			if (sScrollRef != null)
				aOrderSegment.SetStringElement(6, 1, sScrollRef);

			return new FinOutstandingPostdatedSingRemitt(aOrderSegment, this);
		}


		#region Constructors


		public FinOutstandingPostdatedSingRemittBuilder(FinContact aContact)
		{
			if (aContact == null)
				throw new ArgumentNullException();
			// FinTS 210 and 201 both use HKTUB version 1.
			FinOrderSegmentInfo[] va =
				{ new FinOrderSegmentInfo("HKTUB", "HITUBS", 3, 300),
				  new FinOrderSegmentInfo("HKTUB", "HITUBS", 2, 220),
				  new FinOrderSegmentInfo("HKTUB", "HITUBS", 1, 210),
				  new FinOrderSegmentInfo("HKTUB", "HITUBS", 1, 201) };
			this.Init(aContact.BPD, aContact.FinTSVersion, va);
		}


		#endregion Constructors
	}
}
