/*
 * Builds a cancellation order from a FinRemitt using the shared single-order layout of
 * FinSingOrderBuilder.BuildSegment, then wraps the segment in a FinCancelPostdatedSingRemitt. The
 * constructor registers the HKTUL/HITULS segment versions through Init.
 */
using System;

namespace Galvira.FinTS
{
    public class FinCancelPostdatedSingRemittBuilder : FinSingOrderBuilder
    {
        public FinCancelPostdatedSingRemitt Build(FinRemitt aRemitt)
        {
            FinSegment aOrderSegment = BuildSegment(aRemitt);
            return new FinCancelPostdatedSingRemitt(aOrderSegment, this);
        }

        public FinCancelPostdatedSingRemittBuilder(FinContact aContact)
        {
            if (aContact == null) throw new ArgumentNullException();

            // FinTS 210 and 201 both map to segment version 1.
            FinOrderSegmentInfo[] vaOrderSegments = new FinOrderSegmentInfo[]
            {
                new FinOrderSegmentInfo("HKTUL", "HITULS", 3, 300),
                new FinOrderSegmentInfo("HKTUL", "HITULS", 2, 220),
                new FinOrderSegmentInfo("HKTUL", "HITULS", 1, 210),
                new FinOrderSegmentInfo("HKTUL", "HITULS", 1, 201)
            };

            Init(aContact.BPD, aContact.FinTSVersion, vaOrderSegments);
        }
    }
}
