/*
 * Builds a PIN-change order that carries the new PIN in element group 2. The constructor rejects
 * contacts that are not PIN/TAN.
 */
using System;

namespace Galvira.FinTS
{
    public class FinChangePinBuilder : FinOrderBuilder
    {
        public FinChangePin Build(string sNewPin)
        {
            if (sNewPin == null) throw new ArgumentNullException();
            // Accepts a PIN of 1 to 99 characters; an empty or longer string throws
            // ArgumentException.
            if (sNewPin.Length == 0 || sNewPin.Length > 99) throw new ArgumentException();

            // Unlike the account-based builders, no account is passed here.
            FinSegment aXKPAE = BuildOrderSegment();
            aXKPAE.SetStringElement(2, 1, sNewPin);

            return new FinChangePin(aXKPAE, this);
        }

        public FinChangePinBuilder(FinContact aContact)
        {
            if (aContact == null) throw new ArgumentNullException();
            if (!aContact.IsPinTan) throw new InvalidOperationException();

            // Uses the HKPAE segment for FinTS 300 and the DKPAE segment for FinTS 220, both at
            // segment version 1.
            FinOrderSegmentInfo[] vaOrderSegments = new FinOrderSegmentInfo[]
            {
                new FinOrderSegmentInfo("HKPAE", "HIPAES", 1, 300),
                new FinOrderSegmentInfo("DKPAE", "DIPAES", 1, 220)
            };

            Init(aContact.BPD, aContact.FinTSVersion, vaOrderSegments);
        }
    }
}
