/*
 * Builds a PIN revocation order for contacts that use PIN/TAN. The builder passes the contact's
 * BPD and FinTS version to Init together with two order segment entries, HKPSA with HIPSAS and
 * DKPSA with DIPSAS, and Build wraps the order segment from BuildOrderSegment in a
 * FinRevokePinBlock.
 */
using System;

namespace Galvira.FinTS
{
	////////////////////////////////////////////////////////////////////////

	/// <summary>
	/// Used to build revocation PIN block
	/// </summary>
	public class FinRevokePinBlockBuilder : FinOrderBuilder
	{
		public FinRevokePinBlockBuilder(FinContact aContact)
		{
			if (aContact == null)
				throw new ArgumentNullException();
			// Contacts not using PIN/TAN are refused with InvalidOperationException before Init
			// runs.
			if (!aContact.IsPinTan)
				throw new InvalidOperationException();
			FinOrderSegmentInfo[] vOSI =
			{
				new FinOrderSegmentInfo("HKPSA", "HIPSAS", 1, 300),
				new FinOrderSegmentInfo("DKPSA", "DIPSAS", 1, 220),
			};
			Init(aContact.BPD, aContact.FinTSVersion, vOSI);
		}

		public FinRevokePinBlock Build()
		{
			FinSegment aXKPSA = BuildOrderSegment();
			return new FinRevokePinBlock(aXKPSA, this);
		}
	}

	////////////////////////////////////////////////////////////////////////

	/// <summary>
	/// Message block with PIN revocation order
	/// </summary> 
	public class FinRevokePinBlock : FinOrder
	{
		// constructors
		internal	FinRevokePinBlock(FinSegment aXKPSA, FinRevokePinBlockBuilder aFinRevokePinBlockBuilder) : base(aXKPSA)
		{
		}
	}
}
