/*
 * Builds a TAN list enable order from the bank parameters in the contact's BPD. The constructor
 * chooses which segment versions to offer, and Build fills the caller's values into a fresh order
 * segment. Both flag properties read parameter 1 of the bank parameter segment, and what that
 * parameter means depends on the segment type.
 */
using System;

namespace Galvira.FinTS
{
   /// <summary>
   /// Represents a FinTS order of type TAN list enable.
   /// </summary>
   public class FinTanListEnableBuilder : FinOrderBuilder
   {
      /// <summary>
      /// Gets a value indicating if the order builder
      /// requires a TAN list number.
      /// </summary>
      public bool TanListNoReqd {
         get {
            if (BankParamSegment == null) {
               throw new System.InvalidOperationException();
            }
            // A DITLFS segment stores the list-number requirement directly as a boolean.
            if (BankParamSegment.Type == "DITLFS") {
               return GetBoolParameter(1);
            }
            else {
               // Otherwise parameter 1 is a code. For example, 2 means list number only, 1 means
               // TAN only, and 3 means both.
               int aBPinValue = GetIntegerParameter(1);
               return aBPinValue == 2 ||
                      aBPinValue == 3;
            }
         }
      }

      /// <summary>
      /// Gets a value indicating if the order builder
      /// requires a TAN.
      /// </summary>
      public bool TanListTanReqd {
         get {
            if (BankParamSegment == null) {
               throw new System.InvalidOperationException();
            }
            // With a DITLFS segment a TAN is reported as required in every case.
            if (BankParamSegment.Type == "DITLFS") {
               return true;
            }
            else {
               int aBPinValue = GetIntegerParameter(1);
               return aBPinValue == 1 ||
                      aBPinValue == 3;
            }
         }
      }

      /// <summary>
      /// Builds a FinOrder.
      /// </summary>
      public FinTanListEnable Build(string sTanListNo, string sTanListTan)
      {
         FinSegment aSegment = BuildOrderSegment();
         // The TAN goes into DEG 2 and the list number into DEG 3. A null argument leaves that
         // element unset.
         if (sTanListTan != null) {
            aSegment.SetStringElement(2, 1, sTanListTan);
         }
         if (sTanListNo != null) {
            aSegment.SetStringElement(3, 1, sTanListNo);
         }
         return new FinTanListEnable(aSegment, this);
      }

      public FinTanListEnableBuilder(FinContact aContact)
      {
         if (aContact == null) {
            throw new System.ArgumentNullException();
         }
         FinOrderSegmentInfo[] vOSI;
         int nSecFunc = aContact.SecurityFunction;
         // A security function from 900 to 997 offers DKTLF version 2 instead of version 1. HKTLF
         // version 1 is offered in both cases.
         if (nSecFunc >= 900 && nSecFunc <= 997) {
            vOSI = new FinOrderSegmentInfo[] {
               new FinOrderSegmentInfo("HKTLF", "HITLFS", 1, 300),
               new FinOrderSegmentInfo("DKTLF", "DITLFS", 2, 220)
            };
         }
         else {
            vOSI = new FinOrderSegmentInfo[] {
               new FinOrderSegmentInfo("HKTLF", "HITLFS", 1, 300),
               new FinOrderSegmentInfo("DKTLF", "DITLFS", 1, 220)
            };
         }
         base.Init(aContact.BPD, aContact.FinTSVersion, vOSI);
      }
   }
}
