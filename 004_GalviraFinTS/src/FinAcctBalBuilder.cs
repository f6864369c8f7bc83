/*
 * Picks a supported balance request version from the bank's parameter data and builds FinAcctBal
 * orders for an account.
 */
using System;

namespace Galvira.FinTS
{
	public class FinAcctBalBuilder : FinOrderBuilder
	{
		public FinAcctBal Build(FinAcct aOrderAcct, bool fAllAcct)
		{
			FinSegment aOrderSegment = BuildOrderSegment(aOrderAcct);
			// Group 3 carries the all-accounts flag. Group 4 carries the currency, but only for
			// segment versions up to 4.
			aOrderSegment.SetBoolElement(3, 1, fAllAcct);

			if (SegmentVersion <= 4)
				aOrderSegment.SetStringElement(4, 1, aOrderAcct.Currency);

			return new FinAcctBal(aOrderSegment, this);
		}


		public FinAcctBalBuilder(FinContact aContact)
		{
			if (aContact == null)
				throw new ArgumentNullException();

			// Init tries the entries whose FinTS version matches the contact's first, then the
			// rest in this listed order. The first entry with a matching parameter segment wins.
			// If none matches, IsSupported stays false and Build throws.
			FinOrderSegmentInfo[] vaSegmentInfos = new FinOrderSegmentInfo[] {
				new FinOrderSegmentInfo("HKSAL",	"HISALS",	6,	300),
				new FinOrderSegmentInfo("HKSAL",	"HISALS",	5,	220),
				new FinOrderSegmentInfo("HKSAL",	"HISALS",	4,	210),
				new FinOrderSegmentInfo("HKSAL",	"HISALS",	3,	201)
			};

			Init(aContact.BPD, aContact.FinTSVersion, vaSegmentInfos);
		}
	}
}
