using System;

namespace Galvira.FinTS
{
   /// <summary>
   /// Builds a single direct debit order (HKLAS).
   /// </summary>
   public class FinSingDirDebBuilder : FinSingOrderBuilder
   {
      public FinSingDirDebBuilder(FinContact aContact)
      {
         if (aContact == null) {
            throw new System.ArgumentNullException();
         }
         // Newest version first, paired with the FinTS version it belongs to.
         FinOrderSegmentInfo[] vOSI = {
            new FinOrderSegmentInfo("HKLAS", "HILASS", 5, 300),
            new FinOrderSegmentInfo("HKLAS", "HILASS", 4, 220),
            new FinOrderSegmentInfo("HKLAS", "HILASS", 2, 210),
            new FinOrderSegmentInfo("HKLAS", "HILASS", 2, 201)
         };
         this.Init(aContact.BPD, aContact.FinTSVersion, vOSI);
      }
   }
}
