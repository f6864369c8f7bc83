using System;

using Galvira.Swift;

namespace Galvira.FinTS
{
   /// <summary>
   /// Represents a FinTS order of type submit postdated remittance (HKTUE).
   /// </summary>
   public class FinSubmitPostdatedSingRemittBuilder : FinSingOrderBuilder
   {
      /// <summary>
      /// The mimimum number of days in the future at which the bank calculates
      /// the lead time from processing to execution date. Even if this value
      /// is negative, the bank will apply a specific minimum number of days.
      /// </summary>
      public int MinLeadTime {
         get {
            return GetIntegerParameter(1);
         }
      }

      /// <summary>
      /// The maximum number in days that the execution date must be in the future
      /// for the bank to agree to process this order type without referring the
      /// user to complete the (legacy) order at the branch office.
      /// </summary>
      public int MaxLeadTime {
         get {
            return GetIntegerParameter(2);
         }
      }

      /// <summary>
      /// Builds a FinOrder with the specified remit, based on the parameters of this order builder instance.
      /// </summary>
      public FinSubmitPostdatedSingRemitt Build(FinRemitt aRemitt)
      {
         return new FinSubmitPostdatedSingRemitt(BuildSegment(aRemitt), this);
      }

      public FinSubmitPostdatedSingRemittBuilder(FinContact aContact)
      {
         if (aContact == null) {
            throw new System.ArgumentNullException();
         }
         // Tried in order, newest version first; Init presumably picks the first one that the bank
         // parameter data supports.
         FinOrderSegmentInfo[] vOSI = {
            new FinOrderSegmentInfo("HKTUE", "HITUES", 4, 300),
            new FinOrderSegmentInfo("HKTUE", "HITUES", 3, 220),
            new FinOrderSegmentInfo("HKTUE", "HITUES", 2, 210),
            new FinOrderSegmentInfo("HKTUE", "HITUES", 2, 201)
         };
         this.Init(aContact.BPD, aContact.FinTSVersion, vOSI);
         // The builder's integer parameters 1 and 2 (MinLeadTime and MaxLeadTime) are read from
         // the GDs set up by this call.
         this.SetParamsGD(3, 4);
      }
   }
}
