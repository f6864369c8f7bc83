namespace Galvira.FinTS
{
   /// <summary>
   /// Represents a completed submit postdated single remittance order (HKTUE).
   /// </summary>
   public class FinSubmitPostdatedSingRemitt : FinOrder
   {
      /// <summary>
      /// The builder argument is not stored.
      /// </summary>
      internal FinSubmitPostdatedSingRemitt(FinSegment aOrderSegment,
                                            FinSubmitPostdatedSingRemittBuilder aBuilder)
            : base(aOrderSegment)
      {
      }
   }
}
