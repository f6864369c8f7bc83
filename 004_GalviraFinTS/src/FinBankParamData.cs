using System;
using System.IO;
using System.Collections;

namespace Galvira.FinTS
{
    /// <summary>
    /// Walks the parameter segments of a FinBankParamData through its Count and indexer, so the
    /// header segments that come before the first parameter segment are skipped.
    /// </summary>
    internal class FinParamDataEnumerator : IEnumerator
    {
        private FinBankParamData m_aBPD;
        private int m_nIndex = -1;

        public void Reset()
        {
            m_nIndex = -1;
        }

        public object Current
        {
            get
            {
                // Current is invalid until MoveNext has been called, just like the standard
                // enumerator contract.
                if (m_nIndex == -1) throw new InvalidOperationException();
                return m_aBPD[m_nIndex];
            }
        }

        public bool MoveNext()
        {
            ++m_nIndex;
            // Count throws on empty data, so enumerating empty data throws rather than ending
            // quietly.
            return (m_nIndex < m_aBPD.Count);
        }

        internal FinParamDataEnumerator(FinBankParamData aBPD)
        {
            m_aBPD = aBPD;
        }
    }

    /// <summary>
    /// Holds the bank parameter data as segments in the order they arrived: HIBPA comes first, and
    /// the indexer and Count only cover what starts at the first parameter segment.
    /// </summary>
    public sealed class FinBankParamData : IEnumerable
    {
        private FinSegments m_aBPDSequence = new FinSegments();

        private FinSegment m_aHIPINS;
        private FinSegment m_aDIPINS;
        private FinSecurityMethodParam m_aHISHV;
        private FinTanBuilder m_aTanBuilder;
        /// <summary>
        /// Index in m_aBPDSequence of the first parameter segment, or 0 while none has been seen.
        /// </summary>
        private int m_iFirstParamData;

        public FinBankParamData() { }

        /// <summary>
        /// The HIBPA segment has to come first, because every HIBPA-based property reads element 0.
        /// </summary>
        public FinBankParamData(FinSegment aHIBPA)
        {
            if (aHIBPA == null) throw new ArgumentNullException();
            if (aHIBPA.Type != "HIBPA") throw new ArgumentException();

            m_aBPDSequence.Add(aHIBPA);
        }

        public bool IsEmpty
        {
            get { return m_aBPDSequence.Count == 0; }
        }

        /// <summary>
        /// Clear bank parameter data to empty state.
        /// </summary>
        public void Clear()
        {
            m_aBPDSequence.Clear();
            m_aHIPINS = null;
            m_aDIPINS = null;
            m_aHISHV = null;
            m_aTanBuilder = null;
            m_iFirstParamData = 0;
        }

        /// <summary>
        /// Keeps a reference to the PIN/TAN and security-method segments for direct access, and
        /// appends every segment to the sequence whatever its type.
        /// </summary>
        internal void Add(FinSegment aBPDSegment)
        {
            switch (aBPDSegment.Type)
            {
                case "HIPINS": m_aHIPINS = aBPDSegment; break;
                case "DIPINS": m_aDIPINS = aBPDSegment; break;
                case "HISHV": m_aHISHV = new FinSecurityMethodParam(aBPDSegment); break;
            }
            // Parameter segments are recognised by their six-character type, e.g. "HIDABS" as
            // against "HIBPA". Because 0 means unset, a parameter segment at index 0 is never
            // recorded as the start.
            if (m_iFirstParamData == 0 && aBPDSegment.Type.Length == 6)
            { // this is the first parameter in the list
                // Taken before the Add below, so it is the index the segment is about to get.
                m_iFirstParamData = m_aBPDSequence.Count; // update
            }

            m_aBPDSequence.Add(aBPDSegment);
        }

        /// <summary>
        /// Get bank parameter segment HIBPA (mapped property).
        /// </summary>
        /// <exception cref="System.InvalidOperationException">
        /// No BPD segments available or HIBPA is not the first BPD segment.
        /// </exception>
        public FinSegment HIBPA
        {
            get
            {
                if (IsEmpty) throw new InvalidOperationException("HIBPA: No BPD segments are available.");

                FinSegment aHIBPA = m_aBPDSequence[0];
                if (aHIBPA.Type != "HIBPA") throw new InvalidOperationException("HIBPA: First BPD segment is no HIBPA segment.");

                return aHIBPA;
            }
        }

        /// <summary>
        /// Get country code from bank parameter data (mapped property).
        /// </summary>
        /// <exception cref="System.InvalidOperationException">
        /// No BPD segments available or HIBPA is not the first BPD segment.
        /// </exception>
        public string CountryCode
        {
            get
            {
                return HIBPA.GetStringElement(3, 1);
            }
        }

        /// <summary>
        /// Get bank code from bank parameter data (mapped property).
        /// </summary>
        /// <exception cref="System.InvalidOperationException">
        /// No BPD segments available or HIBPA is not the first BPD segment.
        /// </exception>
        public string BankCode
        {
            get
            {
                return HIBPA.GetStringElement(3, 2);
            }
        }

        /// <summary>
        /// Get HIBPA segment version from bank parameter data (mapped property).
        /// </summary>
        /// <exception cref="System.InvalidOperationException">
        /// No BPD segments available or HIBPA is not the first BPD segment.
        /// </exception>
        public int Version
        {
            get
            {
                return HIBPA.GetIntegerElement(2, 1);
            }
        }

        /// <summary>
        /// Get bank name from bank parameter data (mapped property).
        /// </summary>
        /// <exception cref="System.InvalidOperationException">
        /// No BPD segments available or HIBPA is not the first BPD segment.
        /// </exception>
        public string BankName
        {
            get
            {
                return HIBPA.GetStringElement(4, 1);
            }
        }

        /// <summary>
        /// Get maximum number of CustomerOrder segments from
        /// bank parameter data (mapped property).
        /// </summary>
        /// <exception cref="System.InvalidOperationException">
        /// No BPD segments available or HIBPA is not the first BPD segment.
        /// </exception>
        public int MaxOrderTypes
        {
            get
            {
                return HIBPA.GetIntegerElement(5, 1);
            }
        }

        /// <summary>
        /// Get array of supported languages from bank parameter data.
        /// </summary>
        /// <exception cref="System.InvalidOperationException">
        /// No BPD segments available or HIBPA is not the first BPD segment.
        /// </exception>
        public FinLanguage[] Languages
        {
            get
            {
                // One language for each data element in group 6; no elements gives an empty array.
                int nMaxGD = HIBPA.MaxGD(6);
                FinLanguage[] vaLanguages = new FinLanguage[nMaxGD];
                for (int g = 1; g <= nMaxGD; g++)
                    vaLanguages[g - 1] = (FinLanguage)HIBPA.GetIntegerElement(6, g);

                return vaLanguages;
            }
        }

        /// <summary>
        /// Get array of supported FinTS versions from bank parameter data.
        /// </summary>
        /// <exception cref="System.InvalidOperationException">
        /// No BPD segments available or HIBPA is not the first BPD segment.
        /// </exception>
        public int[] FinTSVersions
        {
            get
            {
                // One version for each data element in group 7.
                int nMaxGD = HIBPA.MaxGD(7);
                int[] vaFinTSVersions = new int[nMaxGD];
                for (int g = 1; g <= nMaxGD; g++)
                    vaFinTSVersions[g - 1] = HIBPA.GetIntegerElement(7, g);

                return vaFinTSVersions;
            }
        }

        /// <summary>
        /// Get maximum message size supported by bank from
        /// bank parameter data (mapped property).
        /// </summary>
        /// <exception cref="System.InvalidOperationException">
        /// No BPD segments available or HIBPA is not the first BPD segment.
        /// </exception>
        public int MaxMsgSize
        {
            get
            {
                return HIBPA.GetIntegerElement(8, 1);
            }
        }

        /// <summary>
        /// Get minimum response wait time supported by bank from
        /// bank parameter data (mapped property).
        /// </summary>
        /// <exception cref="System.InvalidOperationException">
        /// No BPD segments available or HIBPA is not the first BPD segment.
        /// </exception>
        public int MinTimeout
        {
            get
            {
                return HIBPA.GetIntegerElement(9, 1);
            }
        }

        /// <summary>
        /// Get maximum response wait time supported by bank from
        /// bank parameter data (mapped property).
        /// </summary>
        /// <exception cref="System.InvalidOperationException">
        /// No BPD segments available or HIBPA is not the first BPD segment.
        /// </exception>
        public int MaxTimeout
        {
            get
            {
                return HIBPA.GetIntegerElement(10, 1);
            }
        }

        /// <summary>
        /// Get HIKOM segment from bank parameter data (mapped property).
        /// </summary>
        public FinSegment HIKOM
        {
            get
            {
                return m_aBPDSequence.FindSegment("HIKOM", 0);
            }
        }

        /// <summary>
        /// Get HISHV segment from bank parameter data (mapped property).
        /// </summary>
        public FinSegment HISHV
        {
            get
            {
                return (m_aHISHV != null) ? m_aHISHV.HISHV : null;
            }
        }

        /// <summary>
        /// Get security method parameters from bank parameter data.
        /// </summary>
        public FinSecurityMethodParam SecurityMethodParam
        {
            get
            {
                return m_aHISHV;
            }
        }

        /// <summary>
        /// Get HIKPV segment from bank parameter data(mapped property).
        /// </summary>
        public FinSegment HIKPV
        {
            get
            {
                return m_aBPDSequence.FindSegment("HIKPV", 0);
            }
        }

        /// <summary>
        /// Get minimum length of PIN from bank parameter data (mapped property).
        /// </summary>
        public int MinLenPin
        {
            get
            {
                // Without any PIN segment the result is 0. With HIPINS a zero or missing value
                // becomes 1, and DIPINS alone gives 1.
                int nMin = 0;

                if (m_aHIPINS != null)
                {
                    nMin = m_aHIPINS.GetIntegerElement(5, 1);
                    if (nMin == 0) nMin = 1;
                }
                else if (m_aDIPINS != null) nMin = 1; // don't know any better

                return nMin;
            }
        }

        /// <summary>
        /// Get maximum length of PIN from bank parameter data (mapped property).
        /// </summary>
        public int MaxLenPin
        {
            get
            {
                // Without any PIN segment the result is 0. With HIPINS a zero or missing value
                // becomes 99, and DIPINS alone gives 6.
                int nMax = 0;

                if (m_aHIPINS != null)
                {
                    nMax = m_aHIPINS.GetIntegerElement(5, 2);
                    if (nMax == 0) nMax = 99;
                }
                else if (m_aDIPINS != null) nMax = 6; // don't know any better

                return nMax;
            }
        }

        /// <summary>
        /// Get maximum length of TAN from bank parameter data (mapped property).
        /// </summary>
        public int MaxLenTan
        {
            get
            {
                // Without any PIN segment the result is 0. With HIPINS a zero or missing value
                // becomes 99, and DIPINS alone gives 35.
                int nMax = 0;

                if (m_aHIPINS != null)
                {
                    nMax = m_aHIPINS.GetIntegerElement(5, 3);
                    if (nMax == 0) nMax = 99;
                }
                else if (m_aDIPINS != null) nMax = 35; // don't know any better

                return nMax;
            }
        }

        /// <summary>
        /// Get descriptive text for user ID from bank parameter data (mapped property).
        /// </summary>
        public string TextUserID
        {
            get
            {
                return (m_aHIPINS != null) ?  m_aHIPINS.GetStringElement(5, 4) : null;
            }
        }

        /// <summary>
        /// Get descriptive text for customer ID from bank parameter data (mapped property).
        /// </summary>
        public string TextCustID
        {
            get
            {
                return (m_aHIPINS != null) ? m_aHIPINS.GetStringElement(5, 5) : null;
            }
        }

        /// <summary>
        /// Get PIN/TAN info segment HIPINS from bank parameter data (mapped property).
        /// </summary>
        /// <remarks>
        /// The bank says, what PIN/TAN parameters it supports.
        /// </remarks>
        public FinSegment HIPINS
        {
            get
            {
                return m_aHIPINS;
            }
        }

        /// <summary>
        /// Get PIN/TAN info segment DIPINS from bank parameter data (mapped property).
        /// </summary>
        /// <remarks>
        /// The bank says, what PIN/TAN parameters it supports.
        /// </remarks>
        public FinSegment DIPINS
        {
            get
            {
                return m_aDIPINS;
            }
        }

        /// <summary>
        /// Return a TAN builder that allows you to describe TAN-related order segments.
        /// </summary>
        public FinTanBuilder TanBuilder
        {
            get
            {
                // Created lazily on first use and then reused. Clear drops it.
                if (m_aTanBuilder == null) m_aTanBuilder = new FinTanBuilder(this);

                return m_aTanBuilder;
            }
        }

        /// <summary>
        /// Find BPD segment with given type.
        /// </summary>
        /// <param name="sSegmentType">
        /// Identification of segment type (e.g. "DKKKU").
        /// </param>
        /// <param name="nMaxSegmentVersion">
        /// Maximum segment version to be accepted. 0 for unlimited version.
        /// </param>
        /// <exception cref="System.ArgumentNullException">
        /// Parameter <c>sSegmentType</c> is <c>null</c>.
        /// </exception>
        /// <exception cref="System.ArgumentOutOfRangeException">
        /// Invalid segment type.
        /// </exception>
        public FinSegment FindParameterSegment(string sSegmentType, int nMaxSegmentVersion)
        {
            return m_aBPDSequence.FindSegment(sSegmentType, nMaxSegmentVersion);
        }

        /// <summary>
        /// Query whether a TAN is required for a given segment type.
        /// </summary>
        public int TanRequired(string sSegmentType)
        {
            if (sSegmentType == null) throw new ArgumentNullException();
            if (sSegmentType.Length == 0) throw new ArgumentOutOfRangeException();

            FinSegment aPINSegment = null;
            int nTanRequired = -1;

            // HIPINS keeps its type/flag pairs in group 5 starting at element 6, and DIPINS keeps
            // them in group 4 starting at element 1.
            int nDG1 = 0, nDE2 = 0;
            if (m_aHIPINS != null)
            {
                aPINSegment = m_aHIPINS;
                nDG1 = 5;
                nDE2 = 6;
            }
            else if (m_aDIPINS != null)
            {
                aPINSegment = m_aDIPINS;
                nDG1 = 4;
                nDE2 = 1;
            }
            else return -1;

            // Reads pairs of segment type and TAN flag, stepping by 2, until an element comes back
            // null. For example, with HIPINS the pairs are at elements 6/7, 8/9 and so on.
            for (; ; )
            {
                string sType = aPINSegment.GetStringElement(nDG1, nDE2);
                if (sType == null) break;
                if (aPINSegment.GetStringElement(nDG1, nDE2) == sSegmentType)
                {
                    nTanRequired = aPINSegment.GetBoolElement(nDG1, nDE2+1) ? 1 : 0;
                    break;
                }
                nDE2 += 2;
            }

            return nTanRequired;
        }

        /// <summary>
        /// Get number of supported segments from bank parameter data.
        /// </summary>
        /// <exception cref="System.InvalidOperationException">
        /// No BPD segments available.
        /// </exception>
        public int Count
        {
            get
            {
                if (IsEmpty) throw new InvalidOperationException("Count: No BPD segments are available.");
                // Leaves out the header segments before m_iFirstParamData. For example, with 10
                // segments and the first parameter at index 3, Count is 7.
                return m_aBPDSequence.Count - m_iFirstParamData;
            }
        }

        /// <summary>
        /// Get i-th BPD segment from bank parameter data (indexer).
        /// </summary>
        /// <exception cref="System.InvalidOperationException">
        /// No BPD segments available.
        /// </exception>
        public FinSegment this[int i]
        {
            get
            {
                if (IsEmpty) throw new InvalidOperationException("Indexer: No BPD segments are available.");
                // Index i is relative to the first parameter segment. The range is checked only by
                // the underlying collection.
                return m_aBPDSequence[m_iFirstParamData + i];
            }
        }

        public IEnumerator GetEnumerator()
        {
            return new FinParamDataEnumerator(this);
        }

        /// <summary>
        /// Write bank parameter data to stream as sequence of segments.
        /// </summary>
        /// <param name="aStream">
        /// Text stream to write segments to.
        /// </param>
        public void Write(Stream aStream)
        {
            if ((object)aStream == null) throw new ArgumentNullException();

            // Writes every segment, header ones included, so Read can rebuild the same data.
            m_aBPDSequence.Write(aStream, false);
        }

        /// <summary>
        /// Read segments from stream to build bank parameter data.
        /// </summary>
        /// <param name="aStream">
        /// Text stream to read segments from.
        /// </param>
        public static FinBankParamData Read(Stream aStream)
        {
            if ((object)aStream == null) throw new ArgumentNullException();

            FinBankParamData aBPD = new FinBankParamData();
            for (; ; )
            {
                // There is no size limit, and null marks the end of the stream. Add sorts each
                // segment into place again.
                FinSegment aBPDSegment = FinSegment.Read(aStream, Int32.MaxValue, true);
                if (aBPDSegment == null) break; // EOF
                aBPD.Add(aBPDSegment);
            }

            return aBPD;
        }
    }
}
