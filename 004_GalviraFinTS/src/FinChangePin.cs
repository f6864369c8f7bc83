/*
 * Order for changing the PIN; only its builder can create it.
 */
namespace Galvira.FinTS
{
    public class FinChangePin : FinOrder
    {
        internal FinChangePin(FinSegment aXKPAE, FinChangePinBuilder aChangePinBuilder)
            : base(aXKPAE)
        { }
    }
}
