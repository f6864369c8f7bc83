namespace Galvira.FinTS
{
   /// <summary>
   /// Represents a completed FinTS order of type TAN list enable.
   /// </summary>
   public class FinTanListEnable : FinOrder
   {
      /// <summary>
      /// The builder argument is not stored.
      /// </summary>
      internal FinTanListEnable(FinSegment aXKTLF,
                                FinTanListEnableBuilder aTanListEnableBuilder)
         : base(aXKTLF)
      {
      }
   }
}
