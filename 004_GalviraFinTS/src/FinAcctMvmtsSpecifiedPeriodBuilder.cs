using System;
using Galvira.Swift;


namespace Galvira.FinTS
{
	/// <summary>
	/// Builds account movement requests for a chosen segment version. It also exposes the bank's
	/// parameters for that version, read from the parameter group of its parameter segment.
	/// </summary>
	public class FinAcctMvmtsSpecifiedPeriodBuilder : FinOrderBuilder
	{
		public int AcctMvmtDataCutoff
		{
			get
			{
				return GetIntegerParameter(1);
			}
		}


		public bool MaxEntriesAllowed
		{
			get
			{
				return GetBoolParameter(2);
			}
		}


		public bool AllAcctAllowed
		{
			get
			{
				// The all-accounts parameter exists only from segment version 5 on. Earlier
				// versions report false without reading the segment.
				return SegmentVersion >= 5 && GetBoolParameter(3);
			}
		}


		public FinAcctMvmtsSpecifiedPeriod Build(FinAcct aOrderAcct, bool fAllAcct,
			SwiftDate aStartDate, SwiftDate aEndDate, int nMaxNoEntries, string sScrollRef)
		{
			FinSegment aOrderSegment = BuildOrderSegment(aOrderAcct);

			// Group 3 changes meaning by version: an all-accounts flag from version 5 on, the
			// account currency before that.
			if (SegmentVersion >= 5)
				aOrderSegment.SetBoolElement(3, 1, fAllAcct);
			else
				aOrderSegment.SetStringElement(3, 1, aOrderAcct.Currency);

			// Optional limits are left out of the segment when unset. Null dates are skipped, and
			// a maximum of 0 or less means no limit.
			if (!aStartDate.IsNull)
				aOrderSegment.SetDateElement(4, 1, aStartDate);
			if (!aEndDate.IsNull)
				aOrderSegment.SetDateElement(5, 1, aEndDate);
			if (nMaxNoEntries > 0)
				aOrderSegment.SetIntegerElement(6, 1, nMaxNoEntries);
			if (sScrollRef != null)
				aOrderSegment.SetStringElement(7, 1, sScrollRef);

			return new FinAcctMvmtsSpecifiedPeriod(aOrderSegment, this);
		}


		public FinAcctMvmtsSpecifiedPeriodBuilder(FinContact aContact)
		{
			if (aContact == null)
				throw new ArgumentNullException();

			FinOrderSegmentInfo[] vaSegmentInfos = new FinOrderSegmentInfo[] {
				new FinOrderSegmentInfo("HKKAZ",	"HIKAZS",	6,	300),
				new FinOrderSegmentInfo("HKKAZ",	"HIKAZS",	5,	220),
				new FinOrderSegmentInfo("HKKAZ",	"HIKAZS",	4,	210),
				new FinOrderSegmentInfo("HKKAZ",	"HIKAZS",	4,	201)
			};

			Init(aContact.BPD, aContact.FinTSVersion, vaSegmentInfos);
		}
	}
}
