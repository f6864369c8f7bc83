/*
 * Builds the request for an account's standing orders, optionally limited to one order ID in group
 * 3. The constructor passes the contact's BPD, FinTS version and the supported segment versions to
 * Init before Build can be used.
 */
using System;

namespace Galvira.FinTS
{
    public class FinAllStoBuilder : FinOrderBuilder
    {
        public FinAllSto Build(FinAcct aOrderAcct, string sOrderID)
        {
            FinSegment aOrderSegment = BuildOrderSegment(aOrderAcct);

            // A null order ID leaves group 3 empty.
            if (sOrderID != null) aOrderSegment.SetStringElement(3, 1, sOrderID);

            return new FinAllSto(aOrderSegment, this);
        }

        public FinAllStoBuilder(FinContact aContact)
        {
            if (aContact == null) throw new ArgumentNullException();

            // Pairs the HKDAB request with the HIDABS parameter segment, newest first: segment
            // versions 4 to 1 against FinTS versions 300, 220, 210 and 201.
            FinOrderSegmentInfo[] vaOrderSegments = new FinOrderSegmentInfo[]
            {
                new FinOrderSegmentInfo("HKDAB", "HIDABS", 4, 300),
                new FinOrderSegmentInfo("HKDAB", "HIDABS", 3, 220),
                new FinOrderSegmentInfo("HKDAB", "HIDABS", 2, 210),
                new FinOrderSegmentInfo("HKDAB", "HIDABS", 1, 201)
            };

            Init(aContact.BPD, aContact.FinTSVersion, vaOrderSegments);
        }
    }
}
