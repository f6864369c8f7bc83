/*
 * Builds a reclassification order from a remittance: the constructor rejects a null contact and
 * registers two HKUMB/HIUMBS segment entries with the contact's BPD and FinTS version, and Build
 * wraps the segment built from the remittance.
 */
using System;

namespace Galvira.FinTS
{
	////////////////////////////////////////////////////////////////////////

	public class FinReclassificationBuilder : FinSingOrderBuilder
	{
		public FinReclassification Build(FinRemitt aRemitt)
		{
			return new FinReclassification(BuildSegment(aRemitt), this);
		}

		public FinReclassificationBuilder(FinContact aContact)
		{
			if (aContact == null)
				throw new ArgumentNullException();

			FinOrderSegmentInfo[] vOSI =
			{
				new FinOrderSegmentInfo("HKUMB", "HIUMBS", 2, 300),
				new FinOrderSegmentInfo("HKUMB", "HIUMBS", 1, 220),
			};
			Init(aContact.BPD, aContact.FinTSVersion, vOSI);
		}
	}
}
