/*
 * Reads the standing orders returned by the bank and turns each response segment into a FinSto.
 * That FinSto gets schedule details from element group 12, and interruption data from group 13
 * when the segment has one. FinOrder supplies ResponseSegments and OrderSegment. InsertScrollRef
 * writes a scroll reference into group 5 of the order segment.
 */
using System;

namespace Galvira.FinTS
{
    public class FinAllSto : FinOrder
    {
        /// <summary>
        /// Null until OnExecuteComplete runs. After that it holds one entry per response segment,
        /// in response order, and is an empty array when no segments came back.
        /// </summary>
        private FinSto[] m_vaAllStos;

        internal FinAllSto(FinSegment aOrderSegment, FinAllStoBuilder aAllStoBuilder)
            : base(aOrderSegment)
        { }

        public FinSto[] AllStos
        {
            get { return m_vaAllStos; }
        }

        protected override void OnExecuteComplete()
        {
            int nItems = ResponseSegments.Count;
            m_vaAllStos = new FinSto[nItems]; // never null

            for (int i = 0; i < nItems; i++)
            {
                FinSegment aAllStoResp = ResponseSegments[i];
                // Segment version 3 or higher selects the multi form for FromSegment. For example,
                // version 2 gives false and version 4 gives true.
                bool isMulti = (aAllStoResp.Version >= 3);

                FinSto aSto = new FinSto();
                aSto.FromSegment(aAllStoResp, isMulti);

                FinStoDetails aDetails = new FinStoDetails();
                aSto.Details = aDetails;

                aDetails.ExecuteFirstTimeOn = aAllStoResp.GetDateElement(12, 1);

                string sTimeUnit = aAllStoResp.GetStringElement(12, 2);
                // The time unit is set only when the element is exactly one character, which is
                // cast to FinStoTimeUnit. A missing or longer value leaves TimeUnit at its
                // default.
                if (sTimeUnit != null && sTimeUnit.Length == 1) aDetails.TimeUnit = (FinStoTimeUnit)sTimeUnit[0];

                aDetails.PeriodLen = aAllStoResp.GetIntegerElement(12, 3);
                aDetails.ExecDay = aAllStoResp.GetIntegerElement(12, 4);
                aDetails.LastScheduledDate = aAllStoResp.GetDateElement(12, 5);

                // Segments ending before group 13 leave Interruption unset, so callers must expect
                // null there.
                if (aAllStoResp.MaxDEG >= 13)
                {
                    FinStoInterruption aIR = new FinStoInterruption();
                    aSto.Interruption = aIR;

                    aIR.AnnualInterruption = aAllStoResp.GetBoolElement(13, 1);
                    aIR.InterruptionFrom = aAllStoResp.GetDateElement(13, 2);
                    aIR.InterruptionTo = aAllStoResp.GetDateElement(13, 3);
                    aIR.PaymtSkippedNo = aAllStoResp.GetIntegerElement(13, 4);
                    aIR.DifferingAmt = aAllStoResp.GetAmount(13, 5);
                }

                m_vaAllStos[i] = aSto;
            }
        }

        protected override bool InsertScrollRef(string sScrollRef)
        {
            if (sScrollRef == null) throw new ArgumentNullException();
            // The reference must be 1 to 35 characters long. An empty or longer string throws
            // before the segment is touched.
            if (sScrollRef.Length == 0 || sScrollRef.Length > 35)
                throw new ArgumentOutOfRangeException();

            OrderSegment.SetStringElement(5, 1, sScrollRef);

            return true; // scroll ref inserted in order
        }
    }
}
