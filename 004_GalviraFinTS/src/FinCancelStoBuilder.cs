using System;

namespace Galvira.FinTS
{
    /// <summary>
    /// Builds standing-order cancellations (HKDAL). Lead times and the post-dated flag come from
    /// the bank's parameters 1 to 3.
    /// </summary>
    public class FinCancelStoBuilder : FinStoBuilder
    {
        /// <summary>
        /// get minimum lead time for cancellation
        /// </summary>
        public int MinLeadTime
        {
            get { return GetIntegerParameter(1); }
        }

        /// <summary>
        /// Get maximum lead time for cancellation.
        /// </summary>
        public int MaxLeadTime
        {
            get { return GetIntegerParameter(2); }
        }

        /// <summary>
        /// Query whether the bank accepts post-dated
        /// cancellations of standing orders.
        /// </summary>
        public bool PostdatedCancelPossible
        {
            get { return GetBoolParameter(3); }
        }

        public FinCancelStoBuilder(FinContact aContact)
        {
            if (aContact == null) throw new ArgumentNullException();

            // Listed from the newest to the oldest, one version for each FinTS level.
            FinOrderSegmentInfo[] vaOrderSegments = new FinOrderSegmentInfo[]
            {
                new FinOrderSegmentInfo("HKDAL", "HIDALS", 4, 300),
                new FinOrderSegmentInfo("HKDAL", "HIDALS", 3, 220),
                new FinOrderSegmentInfo("HKDAL", "HIDALS", 2, 210),
                new FinOrderSegmentInfo("HKDAL", "HIDALS", 1, 201)
            };

            Init(aContact.BPD, aContact.FinTSVersion, vaOrderSegments);
        }
    }
}
