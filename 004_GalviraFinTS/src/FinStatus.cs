using System;
using System.Text;

namespace Galvira.FinTS
{
   /// <summary>
   /// Represents a return code together with a return code reference (DEG) and
   /// a human-readable text, which might contain type-safe parameters.
   /// Instances of this class can be supplied by some FinTS segments, but they
   /// can also be supplied locally by the FinTS framework or an application,
   /// e.g. to represent any errors resulting from a local error condition.
   /// </summary>
   public class FinStatus
   {
      private int m_nCode;
      private int m_nDEG;
      private int m_nGD;
      private string m_sText;
      private string[] m_vsParameters;

      /// <summary>
      /// 4-digit status code
      /// </summary>
      public int Code {
         get {
            return m_nCode;
         }
         set {
            if (value < 0 || value > 9999) {
               throw new System.ArgumentOutOfRangeException();
            }
            m_nCode = value;
         }
      }

      /// <summary>
      /// The 1st case of a reference to a DEG.
      /// Can return 0 if no reference exists.
      /// </summary>
      public int DEG {
         get {
            return m_nDEG;
         }
      }

      /// <summary>
      /// The 2nd case of a reference to a DEG.
      /// Can return 0 if no reference exists.
      /// </summary>
      public int GD {
         get {
            return m_nGD;
         }
      }

      /// <summary>
      /// Sets a reference consisting of just a DEG number.
      /// GD must be set to 0.
      /// </summary>
      /// <param name="nDE">3-digit DEG number</param>
      public void SetRef(int nDE) {
         // A single DEG reference clears GD, so Ref then prints without ",GD".
         if (nDE <= 0 || nDE > 999) {
            throw new System.ArgumentOutOfRangeException();
         }
         m_nDEG = nDE;
         m_nGD = 0;
      }

      /// <summary>
      /// Sets a reference consisting of DEG and GD.
      /// </summary>
      /// <param name="nDEG">3-digit DEG number</param>
      /// <param name="nGD">3-digit GD number</param>
      public void SetRef(int nDEG, int nGD) {
         // Unlike the Ref setter, a GD of 0 is rejected here; the one-argument overload is the way
         // to clear GD.
         if (nDEG <= 0 || nDEG > 999 || nGD <= 0 || nGD > 999) {
            throw new System.ArgumentOutOfRangeException();
         }
         m_nDEG = nDEG;
         m_nGD = nGD;
      }

      /// <summary>
      /// The reference to a DEG as a string in the form "DEG" or "DEG,GD".
      /// Can return null if no reference exists.
      /// </summary>
      public string Ref {
         get {
            if (m_nDEG == 0) {
               return null;
            }
            if (m_nGD == 0) {
               return m_nDEG.ToString();
            } else {
               return m_nDEG.ToString() + "," + m_nGD.ToString();
            }
         }
         set {
            if (value == null) {
               throw new System.ArgumentNullException();
            }
            // Longest valid form is "999,999", 7 characters.
            if (value.Length == 0 || value.Length > 7) {
               throw new System.ArgumentOutOfRangeException();
            }
            int nDEG = 0, nGD = 0;
            bool fGD = false;
            foreach (char c in value) {
               if (c == ',') {
                  // A comma is rejected when it comes first (nDEG still 0) or a second time. A
                  // leading zero such as "0,5" also fails here, because nDEG is still 0.
                  if (nDEG == 0 || fGD) {
                     throw new System.ArgumentOutOfRangeException();
                  }
                  fGD = true;
               }
               else if (c < '0' || c > '9') {
                  throw new System.ArgumentOutOfRangeException();
               }
               else if (fGD) {
                  nGD = nGD * 10 + (c - '0');
               }
               else {
                  nDEG = nDEG * 10 + (c - '0');
               }
            }
            // The length check caps each part at 7 digits, so the running totals cannot overflow;
            // the range is checked only once parsing is done. "12," is accepted and leaves GD 0,
            // the same as "12".
            if (nDEG == 0 || nDEG > 999 || nGD > 999) {
               throw new System.ArgumentOutOfRangeException();
            }
            m_nDEG = nDEG;
            m_nGD = nGD;
         }
      }

      /// <summary>
      /// A human-readable explanation for the status.
      /// </summary>
      public string Text {
         get {
            return m_sText;
         }
         set {
            if (value == null) {
               throw new System.ArgumentNullException();
            }
            if (value.Length == 0 || value.Length > 80) {
               throw new System.ArgumentOutOfRangeException();
            }
            m_sText = value;
         }
      }

      /// <summary>
      /// An array of type-safe string parameters, which can be substituted for
      /// potential placeholders in the Text.
      /// Can return null if no parameters exist.
      /// </summary>
      public string[] Parameters {
         get {
            return m_vsParameters;
         }
         set {
            if (value == null) {
               throw new System.ArgumentNullException();
            }
            if (value.Length == 0 || value.Length > 10) {
               throw new System.ArgumentOutOfRangeException();
            }
            foreach (string s in value) {
               if (s == null) {
                  throw new System.ArgumentNullException();
               }
               if (s.Length == 0 || s.Length > 35) {
                  throw new System.ArgumentOutOfRangeException();
               }
            }
            m_vsParameters = value;
         }
      }

      private void _GetStatusDEG(FinSegment aSegment, int nDEG)
      {
         // Code and Text go through the checking setters, so a code above 9999 or an empty or
         // over-80-character text throws here rather than being stored.
         Code = aSegment.GetIntegerElement(nDEG, 1);
         Text = aSegment.GetStringElement(nDEG, 3);
         string sRef = aSegment.GetStringElement(nDEG, 2);
         // The reference is optional in a status; a missing one leaves DEG and GD at 0, so Ref
         // returns null.
         if (sRef != null) {
            Ref = sRef;
         }
         // Status DEGs carry code (GD 1), reference (GD 2) and text (GD 3); every group data
         // element beyond the third is a parameter. For example MaxGD 5 gives n = 2 parameters,
         // read from GD 4 and 5.
         int n = aSegment.MaxGD(nDEG) - 3;
         if (n > 0) {
            string[] vs = new string[n];
            for (int nGDi = 0; nGDi < n; nGDi++) {
               vs[nGDi] = aSegment.GetStringElement(nDEG, 4 + nGDi);
            }
            // Set only when n > 0, because the Parameters setter rejects an empty array; with no
            // extra GDs Parameters stays null.
            Parameters = vs;
         }
      }

      /// <summary>
      /// Gets a status from the specified DEG in the specified segment.
      /// </summary>
      public static FinStatus GetStatusDEG(FinSegment aSegment, int nDEG)
      {
         FinStatus aStatus = new FinStatus();
         aStatus._GetStatusDEG(aSegment, nDEG);
         return aStatus;
      }

      /// <summary>
      /// Returns a string representation of the status.
      /// For example: 0100 OK (23). 
      /// </summary>
      public override string ToString() {
         StringBuilder sb = new StringBuilder(120);
         // D4 pads the code to four digits, e.g. 100 becomes "0100". With DEG 23 and no parameters
         // the result is "0100 OK (23)".
         sb.Append(String.Format("{0:D4} {1}", m_nCode, m_sText));
         if (m_nDEG != 0 || m_vsParameters != null) {
            bool fFirstElement = true;
            sb.Append(" (");
            if (m_nDEG != 0) {
               sb.Append(this.Ref);
               fFirstElement = false;
            }
            if (m_vsParameters != null) {
               foreach (string s in m_vsParameters) {
                  // The separator "; " goes between items only, so the reference and the
                  // parameters share one bracket, e.g. "(23; a; b)".
                  if (!fFirstElement) {
                     sb.Append("; ");
                  }
                  sb.Append(s);
                  fFirstElement = false;
               }
            }
            sb.Append(")");
         }
         return sb.ToString();
      }
   }

   /// <summary>
   /// Yields FinStatus objects read fresh from the segment on every Current access. Index -1 means
   /// before the first element, so Current throws until MoveNext has been called.
   /// </summary>
   internal class FinStatusSegmentEnumerator : System.Collections.IEnumerator
   {
      private FinStatusSegment m_aStatusSegment;
      private int m_nStatusIndex;

      public void Reset()
      {
         m_nStatusIndex = -1;
      }

      public object Current {
         get {
            if (m_nStatusIndex == -1) {
               throw new System.InvalidOperationException();
            }
            return m_aStatusSegment.GetStatus(m_nStatusIndex);
         }
      }

      public bool MoveNext()
      {
         m_nStatusIndex++;
         // Once past the end, Current is not guarded and GetStatus throws
         // ArgumentOutOfRangeException.
         return m_nStatusIndex < m_aStatusSegment.Count;
      }

      public FinStatusSegmentEnumerator(FinStatusSegment aStatusSegment)
      {
         m_aStatusSegment = aStatusSegment;
         m_nStatusIndex = -1;
      }
   }

   /// <summary>
   /// Represents a status segment (HIRMX) with a variable number of statuses.
   /// </summary>
   public class FinStatusSegment : System.Collections.IEnumerable
   {
      private FinSegment m_aHIRMX;
      private int m_nCount;
      private bool m_fSuccess;
      private bool m_fWarnings;

      /// <summary>
      /// The underlying HIRMS segment of this status segment.
      /// </summary>
      public FinSegment Segment {
         get {
            return m_aHIRMX;
         }
      }

      /// <summary>
      /// The total number of statuses in this status segment.
      /// </summary>
      public int Count {
         get {
            return m_nCount;
         }
      }

      /// <summary>
      /// Indicates if all status codes are "successful".
      /// </summary>
      public bool Success {
         get {
            return m_fSuccess;
         }
      }

      /// <summary>
      /// Indicates if there are warning codes in this status segment.
      /// </summary>
      public bool Warnings {
         get {
            return m_fWarnings;
         }
      }

      /// <summary>
      /// Gets the reference to the bank's KU scroll response (see FinMessage.Reference)
      /// if the bank provided one in this status segment, or null otherwise.
      /// </summary>
      public string ScrollRef {
         get {
            string sScrollRef = null;
            // Status 3040 carries the scroll reference as its first parameter, which is GD 4 of
            // that status DEG.
            int nHINVIndex = FindCode(3040);
            if (nHINVIndex >= 0) {
               sScrollRef = m_aHIRMX.GetStringElement(2 + nHINVIndex, 4);
            }
            return sScrollRef;
         }
      }

      /// <summary>
      /// Initializes a new FinStatusSegment based on an underlying FinSegment
      /// of type HIRMG or HIRMS.
      /// </summary>
      /// <param name="aSegment">HIRMG or HIRMS segment</param>
      public FinStatusSegment(FinSegment aSegment)
      {
         if (aSegment == null) {
            throw new System.ArgumentNullException();
         }
         if (aSegment.Type != "HIRMG" && aSegment.Type != "HIRMS")
            throw new System.ArgumentOutOfRangeException();
         m_aHIRMX = aSegment;
         // DEG 1 is the segment head; each later DEG holds one status, so status index i lives in
         // DEG 2 + i.
         m_nCount = aSegment.MaxDEG - 1;
         m_fSuccess = true;
         m_fWarnings = false;
         for (int nDEGi = 0; nDEGi < m_nCount; nDEGi++) {
            int nCode = aSegment.GetIntegerElement(2 + nDEGi, 1);
            // Codes of 9000 and above count as errors and clear Success. Codes from 3000 to 8999
            // only set Warnings; codes below 3000 change neither.
            if (nCode >= 9000) {
               m_fSuccess = false;
            }
            else if (nCode >= 3000) {
               m_fWarnings = true;
            }
         }
      }
      
      /// <summary>
      /// Soucht ein bestimmtes Statuscode in den vorhandenen Statusdaten.
      /// Gibt den Index des gefundenen Status zurück, oder -1 falls nicht gefunden.
      /// </summary>
      /// <param name="nCode">Statuscode als 4-stellige Zahl</param>
      /// <returns>Index des gefundenen Status oder -1, falls nicht gefunden</returns>
      public int FindCode(int nCode)
      {
         int nResult = -1;
         for (int nDEGi = 0; nDEGi < m_nCount; nDEGi++) {
            if (m_aHIRMX.GetIntegerElement(2 + nDEGi, 1) == nCode) {
               // Only the first match is returned; later statuses with the same code are ignored.
               nResult = nDEGi;
               break;
            }
         }
         return nResult;
      }

      /// <summary>
      /// Finds the status with the highest code in this status segment.
      /// </summary>
      /// <returns>Index of the highest code</returns>
      public int FindMax()
      {
         // An empty segment, or one whose codes are all 0, returns index 0. With Count 0 that
         // index is not valid for GetStatus.
         int nResultIndex = 0;
         int nResultCode = 0;
         for (int nDEGi = 0; nDEGi < m_nCount; nDEGi++) {
            int nCode = m_aHIRMX.GetIntegerElement(2 + nDEGi, 1);
            if (nCode > nResultCode) {
               nResultIndex = nDEGi;
               nResultCode = nCode;
            }
         }
         return nResultIndex;
      }

      /// <summary>
      /// Returns the status code in the given status index.
      /// </summary>
      /// <param name="nStatusIndex">Status index (between 0 and Count-1)</param>
      /// <returns></returns>
      public int GetStatusCode(int nStatusIndex)
      {
         // Only the upper bound is checked; a negative index goes on to the segment accessor.
         if (nStatusIndex >= m_nCount)
            throw new System.ArgumentOutOfRangeException();
         return m_aHIRMX.GetIntegerElement(2 + nStatusIndex, 1);
      }

      /// <summary>
      /// Gets the status with the specified index. The index must
      /// be between 0 and the available number of statuses, minus 1.
      /// </summary>
      /// <param name="nStatusIndex">0-based status index</param>
      /// <returns>Requested status</returns>
      public FinStatus GetStatus(int nStatusIndex)
      {
         if (nStatusIndex >= m_nCount) {
            throw new System.ArgumentOutOfRangeException();
         }
         return FinStatus.GetStatusDEG(m_aHIRMX, 2 + nStatusIndex);
      }

      /// <summary>
      /// Sucht ein Status mit einem bestimmten Codewert in den vorhandenen Statusdaten.
      /// Gibt das gefundene Status-Objekt zurück oder null falls nicht gefunden.
      /// </summary>
      public FinStatus FindStatus(int nStatusCode)
      {
         int nIndex = FindCode(nStatusCode);
         if (nIndex >= 0) {
            return GetStatus(nIndex);
         }
         return null;
      }

      /// <summary>
      /// Returns a string representation of this status segment.
      /// </summary>
      public override string ToString()
      {
         StringBuilder sb = new StringBuilder(200);
         for (int i = 0; i < m_nCount; i++) {
            FinStatus aStatus = GetStatus(i);
            if (i > 0) {
               sb.Append("; ");
            }
            sb.Append(aStatus.ToString());
         }
         return sb.ToString();
      }

      /// <summary>
      /// Gets the status with the specified index.
      /// </summary>
      /// <param name="nStatusIndex">0-based status index</param>
      /// <returns>Requested status</returns>
      public FinStatus this[int nStatusIndex] {
         get {
            return GetStatus(nStatusIndex);
         }
      }

      /// <summary>
      /// Returns an enumerator for enumerating over this status segment.
      /// </summary>
      /// <returns>Initialized enumerator</returns>
      public System.Collections.IEnumerator GetEnumerator()
      {
         return new FinStatusSegmentEnumerator(this);
      }
   }
}
