using System;
using System.IO;
using System.Collections;

namespace Galvira.FinTS {
   internal class FinAcctInfoEnumerator : IEnumerator {
      /// <summary>
      /// Resets enumerator to beginning of collection.
      /// </summary>
      public void Reset() {
         // -1 means "before the first item"; Current throws there.
         m_nIndex = -1;
      }

      /// <summary>
      /// Returns current enumerator object; an instance of FinAcctInfo.
      /// </summary>
      public object Current {
         get {
            if (m_nIndex == -1) throw new InvalidOperationException();
            // The indexer adds 1 to skip HIUPA, so index 0 is the first account segment.
            return m_aUPD[m_nIndex];
         }
      }

      /// <summary>
      /// Advances enumerator to next item in collection.
      /// Returns false if no more items.
      /// </summary>
      public bool MoveNext() {
         ++m_nIndex;
         // Compares against Count, which excludes HIUPA; Count throws if the collection is empty.
         return m_nIndex < m_aUPD.Count;
      }

      internal FinAcctInfoEnumerator(FinUserParamData aUPD) {
         m_aUPD = aUPD;
         m_nIndex = -1;
      }

      private FinUserParamData m_aUPD;
      private int m_nIndex;
   }

   /// <summary>
   /// Collective representation of the user parameter data segments in a FinTS
   /// dialog start message response.
   /// </summary>
   public sealed class FinUserParamData : IEnumerable {
      #region Construction

      /// <summary>
      /// Instantiates empty instance.
      /// </summary>
      public FinUserParamData() {}

      /// <summary>
      /// Creates a new instance holding the given HIUPA segment.
      /// </summary>
      public FinUserParamData(FinSegment aHIUPA) {
         if (aHIUPA == null) throw new ArgumentNullException();
         if (aHIUPA.Type != "HIUPA") throw new ArgumentOutOfRangeException();
         m_aUPDSequence.Add(aHIUPA);
      }
      #endregion

      #region Public properties

      /// <summary>
      /// Returns true if this instance is empty, or false otherwise.
      /// </summary>
      public bool IsEmpty {
         get { return m_aUPDSequence.Count == 0; }
      }

      /// <summary>
      /// Clears this instance, making it empty.
      /// </summary>
      public void Clear() {
         m_aUPDSequence.Clear();
      }

      /// <summary>
      /// The order of addition matters: position 0 is treated as HIUPA and the rest as account
      /// segments.
      /// </summary>
      internal void Add(FinSegment aUPDSegment) {
         m_aUPDSequence.Add(aUPDSegment);
         // we aren't validating at this point, since we may have just been handed
         // an empty set (and an empty set is valid)
      }

      /// <summary>
      /// Returns the HIUPA from this collection of segments, if any exists.
      /// </summary>
      public FinSegment HIUPA {
         get {
            if (IsEmpty) throw new InvalidOperationException();
            FinSegment aSegment = m_aUPDSequence[0];
            // HIUPA must be first; Read and Add do not enforce this, so the check happens here.
            if (aSegment.Type != "HIUPA") throw new InvalidOperationException();

            return aSegment;
         }
      }

      /// <summary>
      /// Returns the user key used in this FinTS-PIN pair.
      /// </summary>
      public string UserID {
         get { return HIUPA.GetStringElement(2, 1); }
      }

      /// <summary>
      /// Returns the version of the UserParamData segment.
      /// This will determine what UPD (bank/user parameter) segments will
      /// also be present.
      /// </summary>
      public int Version {
         get { return HIUPA.GetIntegerElement(3, 1); }
      }

      /// <summary>
      /// Returns the usage indicator.
      /// 1 - one time user
      /// 2 - multiple-use (standard)
      /// </summary>
      public int Usage {
         get { return HIUPA.GetIntegerElement(4, 1); }
      }

      /// <summary>
      /// Returns an optional string sent at authentication time.
      /// Added based on 1.09 DK Security specification.
      /// </summary>
      public string UserName {
         get {
            // this one was added at version 3
            if (HIUPA.Version >= 3)
               return HIUPA.GetStringElement(5, 1);

            return null;
         }
      }

      /// <summary>
      /// Returns an extension data block.
      /// Added based on 1.09 DK Security specification.
      /// </summary>
      public string Extension {
         get {
            // this one was added at version 4
            if (HIUPA.Version >= 4)
               return HIUPA.GetStringElement(6, 1);

            return null;
         }
      }
      #endregion

      #region UPD segment access

      /// <summary>
      /// Controls iteration (using ForEach) over all available UserParamAccountData segments.
      /// </summary>
      public IEnumerator GetEnumerator() {
         return new FinAcctInfoEnumerator(this);
      }

      /// <summary>
      /// Returns a FinAcctInfo instance for the given account number, or null if no such
      /// account exists.
      /// </summary>
      public FinAcctInfo FindAccount(string sAcctNo) {
         if (sAcctNo == null) throw new ArgumentNullException();
         if (IsEmpty) throw new InvalidOperationException();

         // strip leading zeroes off of sAcctNo
         sAcctNo = sAcctNo.TrimStart('0');

         // segment 0 is HIUPA
         foreach (FinSegment aSegment in m_aUPDSequence) {
            // UPDs start with "HIUPD"
            if (aSegment.Type == "HIUPD") {
               string sTempAcctNo = aSegment.GetStringElement(2, 1);
               // The comparison here is exact and case-sensitive, unlike CompareAcctNo, which
               // ignores case.
               if (sTempAcctNo.TrimStart('0') == sAcctNo)
                  return new FinAcctInfo(aSegment);
            }
         }

         return null;
      }

      /// <summary>
      /// Returns the total number of available UserParamAccountData segments present.
      /// </summary>
      public int Count {
         get {
            if (IsEmpty) throw new InvalidOperationException();
            // -1 for HIUPA
            return m_aUPDSequence.Count - 1;
         }
      }

      /// <summary>
      /// Returns a specific UserParamAccountData segment.
      /// </summary>
      /// <example>
      /// foreach (FinAcctInfo aAcct in this) ...
      /// or,
      /// FinAcctInfo aAcct = this[0];
      /// </example>
      public FinAcctInfo this[int i] {
         get {
            if (IsEmpty) throw new InvalidOperationException();
            // i+1 since zero is HIUPA
            return new FinAcctInfo(m_aUPDSequence[i + 1]);
         }
      }
      #endregion

      #region Serialization

      /// <summary>
      /// Write our representation of data in HIUPA etc. segments formats to a stream.
      /// </summary>
      public void Write(Stream aStream) {
         if (aStream == null) throw new ArgumentNullException();

         // can be empty
         m_aUPDSequence.Write(aStream, false);
      }

      /// <summary>
      /// Read our representation of a HIUPA etc. segment from a stream.
      /// </summary>
      public static FinUserParamData Read(Stream aStream) {
         if (aStream == null) throw new ArgumentNullException();

         FinUserParamData aUPD = new FinUserParamData();

         while (true) {
            // Reads until FinSegment.Read returns null and adds segments without checking their
            // types.
            FinSegment aSegment = FinSegment.Read(aStream, Int32.MaxValue, true);
            if (aSegment == null) break;

            aUPD.Add(aSegment);
         }

         return aUPD;
      }

      private FinSegments m_aUPDSequence = new FinSegments();
      #endregion
   }
}
