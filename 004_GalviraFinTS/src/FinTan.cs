using System;

namespace Galvira.FinTS
{
   /// <summary>
   /// Represents a TAN transaction, which might represent a stand-alone TAN order
   /// or tan might be associated to another order, for example for a 2-step TAN
   /// dialog.
   /// </summary>
   public class FinTan : FinOrder
   {
      private FinOrder m_aAssocOrder;
      private int m_nTanProcess;
      private FinTanInfo m_aTanInfo;
      private FinChallengeInfo m_aChallengeInfo;

      /// <summary>
      /// Initializes a new instance of this class.
      /// </summary>
      internal FinTan(FinOrder aAssocOrder, int nTanProcess,
            FinSegment aTanOrderSegment, FinTanBuilder aTanBuilder)
         : base(aTanOrderSegment)
      {
         m_aAssocOrder = aAssocOrder;
         m_nTanProcess = nTanProcess;
      }

      /// <summary>
      /// The FinTS order associated to this TAN transaction.
      /// In the case of tanProcess=1, the previously submitted FinOrder instance.
      /// In the case of tanProcess=2, the subsequently created (but not yet submitted) FinOrder instance.
      /// For a standalone TAN order, e.g. process=3, this is null.
      /// </summary>
      public FinOrder AssociatedOrder {
         get { return m_aAssocOrder; }
      }

      /// <summary>
      /// The TAN process mode of this TAN transaction.
      /// </summary>
      public int TanProcess {
         get { return m_nTanProcess; }
      }

      /// <summary>
      /// Contains information about the TAN response by the bank
      /// to this TAN transaction. Only available after execution,
      /// in other states this property is null.
      /// </summary>
      public FinTanInfo TanInfo {
         get { return m_aTanInfo; }
      }

      /// <summary>
      /// Contains information about the TAN challenge of the
      /// user from the bank. Only available after execution,
      /// in other states this property is null.
      /// </summary>
      public FinChallengeInfo ChallengeInfo {
         get { return m_aChallengeInfo; }
      }


      protected override void OnExecuteComplete()
      {
         foreach (FinSegment aResponseSeg in this.ResponseSegments) {
            if (aResponseSeg.Type == "HITAN") {
               // A new HITAN replaces any info stored earlier; if the response holds more than one
               // HITAN, the last one wins.
               m_aTanInfo = new FinTanInfo();
               m_aChallengeInfo = new FinChallengeInfo();

               // HITAN DEG 3 holds the order hash, 4 the order reference, 5 the challenge, 6 the
               // expiry date and time, 7 the TAN list number and 8 extra information.
               FinByteBuffer aBuf = aResponseSeg.GetBinaryElement(3,1);
               if (aBuf != null) {
                  m_aTanInfo.OrderSegmentHash = aBuf.ToArray();
               }
               m_aTanInfo.OrderRef = aResponseSeg.GetStringElement(4, 1);
               m_aChallengeInfo.Challenge = aResponseSeg.GetStringElement(5, 1);
               m_aChallengeInfo.ChallengeExpiryDate = aResponseSeg.GetDateElement(6, 1);
               m_aChallengeInfo.ChallengeExpiryTime = aResponseSeg.GetTimeElement(6, 2);
               m_aTanInfo.TanListNumber = aResponseSeg.GetStringElement(7, 1);
               m_aTanInfo.TanExtraInfo = aResponseSeg.GetStringElement(8, 1);
            }
            else if (m_aAssocOrder != null && m_nTanProcess == 2) {
               m_aAssocOrder.AddResponseSegment(aResponseSeg);
            }
         }
         if (m_aAssocOrder != null && m_nTanProcess == 2) {
            // Process 2 also takes over this TAN order's status segment, because the associated
            // order has no reply of its own.
            m_aAssocOrder.SetStatusSegment(StatusSegment);
            // Completed again, so that it builds its results from the step-2 reply.
            m_aAssocOrder.SetExecuted();
         }
      }
   }
}
