/*
 * Extends the single-remittance segment with the standing-order schedule in group 12 and an
 * optional interruption in group 13. FinAllSto reads this same layout back from responses.
 */
using System;

using Galvira.Swift;

namespace Galvira.FinTS
{
    public class FinStoBuilder : FinSingOrderBuilder
    {
        public FinOrder Build(FinSto aSto)
        {
            return new FinOrder(BuildSegment(aSto));
        }

        protected FinSegment BuildSegment(FinSto aSto)
        {
            // The base method fills groups 2 to 11 from the remittance part of the FinSto.
            FinSegment aOrderSegment = base.BuildSegment(aSto);

            FinStoDetails aDetails = aSto.Details;
            // Details are required. A null throws ArgumentException, after the base segment has
            // already been built.
            if (aDetails == null) throw new ArgumentException();

            aOrderSegment.SetDateElement(12, 1, aDetails.ExecuteFirstTimeOn);
            // Writes the FinStoTimeUnit value as a single character; FinAllSto casts that
            // character back.
            aOrderSegment.SetStringElement(12, 2, ((char)aDetails.TimeUnit).ToString());
            aOrderSegment.SetIntegerElement(12, 3, aDetails.PeriodLen);
            aOrderSegment.SetIntegerElement(12, 4, aDetails.ExecDay);
            if (!aDetails.LastScheduledDate.IsNull) aOrderSegment.SetDateElement(12, 5, aDetails.LastScheduledDate);

            FinStoInterruption aInterruption = aSto.Interruption;
            // Without an interruption, group 13 is left empty.
            if (aSto.Interruption != null)
            {
                aOrderSegment.SetBoolElement(13, 1, aInterruption.AnnualInterruption);
                if (!aInterruption.InterruptionFrom.IsNull) aOrderSegment.SetDateElement(13, 2, aInterruption.InterruptionFrom);
                if (!aInterruption.InterruptionTo.IsNull) aOrderSegment.SetDateElement(13, 3, aInterruption.InterruptionTo);
                // A zero or negative count of skipped payments is not written.
                if (aInterruption.PaymtSkippedNo > 0) aOrderSegment.SetIntegerElement(13, 4, aInterruption.PaymtSkippedNo);
                SwiftAmt aAmount = aInterruption.DifferingAmt;
                if (!aAmount.IsNull) aOrderSegment.SetAmount(13, 5, aAmount);
            }

            return aOrderSegment;
        }
    }
}
