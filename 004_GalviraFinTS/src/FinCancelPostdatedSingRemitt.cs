/*
 * Order holding a prepared cancellation segment; only its builder can create it.
 */
namespace Galvira.FinTS
{
    public class FinCancelPostdatedSingRemitt : FinOrder
    {
        internal FinCancelPostdatedSingRemitt(FinSegment aOrderSegment, FinCancelPostdatedSingRemittBuilder aBuilder)
            : base(aOrderSegment)
        { }
    }
}
