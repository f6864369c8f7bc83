using System;

using Galvira.Crypto;

namespace Galvira.FinTS
{
   /// <summary>
   /// Represents a FinTS order of type tan submit (HKTAN), which is executed
   /// after a previously submitted order, for example for a 2-step TAN dialog.
   /// </summary>
   public class FinTanBuilder : FinOrderBuilder
   {
      internal FinTanBuilder(FinBankParamData aBPD)
      {
         FinOrderSegmentInfo[] vOSI = {
            new FinOrderSegmentInfo("HKTAN", "HITANS", 1, 300)
         };
         this.Init(aBPD, 0, vOSI);
      }

      /// <summary>
      /// If true, the bank supports TAN transactions with TAN process=3
      /// </summary>
      public bool SingleStepTanAllowed {
         get {
            return GetBoolParameter(1);
         }
      }

      /// <summary>
      /// If true, the bank supports multiple, consecutive TAN transactions (TAN process=4)
      /// </summary>
      public bool MultipleTanOrdersAllowed {
         get {
            return GetBoolParameter(2);
         }
      }

      /// <summary>
      /// Indicates if an order hash is required with the HKTAN.
      /// </summary>
      public FinHash OrderHashMode {
         get {
            return (FinHash)GetIntegerParameter(3);
         }
      }

      /// <summary>
      /// Version number of the bank signature specification. A value of 2 means
      /// that bank signatures do not contain a TAN, and we don't need to again
      /// submit the XKUE order after TAN submission.
      /// Otherwise the bank signature contains a TAN and we need to submit
      /// an identical XKUE order again after TAN submission.
      /// </summary>
      public int BankSignatureProfile {
         get {
            return GetIntegerParameter(4);
         }
      }

      /// <summary>
      /// Finds TAN process parameters for the given FinTS security function.
      /// </summary>
      /// <param name="nSecurityFunction">FinTS security function</param>
      /// <returns>
      /// FinTanProcessParams instance or null, if no matching params found.
      /// </returns>
      public FinTanProcessParameters FindTanProcessParameters(int nSecurityFunction)
      {
         if (nSecurityFunction < 0 || nSecurityFunction >= 1000) {
            throw new System.ArgumentOutOfRangeException();
         }
         // Stops at the first missing entry, so the entries are expected to run without gaps from
         // index 1.
         for (int i = 1; i < 99; i++) {
            FinTanProcessParameters aTanProcessParams = GetTanProcessParameters(i);
            if (aTanProcessParams == null) {
               break;
            }
            if (aTanProcessParams.SecurityFunction == nSecurityFunction) {
               return aTanProcessParams;
            }
         }
         return null;
      }

      /// <summary>
      /// Finds TAN process parameters for the given FinTS technical identifier.
      /// </summary>
      /// <param name="sTechnicalIdentification">FinTS technical identification</param>
      /// <param name="fIgnoreCase">Indicates if name comparison is case sensitive (false) or not (true).</param>
      /// <returns>
      /// FinTanProcessParams instance or null, if no matching params found.
      /// </returns>
      public FinTanProcessParameters FindTanProcessParameters(string sTechnicalIdentification, bool fIgnoreCase)
      {
         if (sTechnicalIdentification == null) {
            throw new System.ArgumentNullException();
         }
         if (sTechnicalIdentification.Length == 0) {
            throw new System.ArgumentException();
         }
         for (int i = 1; i < 99; i++) {
            FinTanProcessParameters aTanProcessParams = GetTanProcessParameters(i);
            if (aTanProcessParams == null) {
               break;
            }
            if (String.Compare(aTanProcessParams.TechnicalIdentification, sTechnicalIdentification, fIgnoreCase) == 0) {
               return aTanProcessParams;
            }
         }
         return null;
      }

      /// <summary>
      /// Returns the TAN process parameters of the given index. Indices from 1-98 are valid.
      /// </summary>
      /// <param name="i">Index</param>
      /// <returns>TAN process parameters</returns>
      public FinTanProcessParameters GetTanProcessParameters(int i)
      {
         if (i < 1 || i > 98)
            throw new System.ArgumentOutOfRangeException();

         // Each TAN process takes 11 GDs, starting at GD 5. Index 1 uses GDs 5 to 15 and index 2
         // starts at GD 16.
         int nGDi = 5 + (i - 1) * 11;
         // Only the first GD is checked against MaxGD; a shorter trailing entry relies on the
         // getters for the missing GDs.
         if (nGDi > BankParamSegment.MaxGD(ParameterDEG)) {
            return null;
         }
         FinTanProcessParameters aTanProcess = new FinTanProcessParameters();
         aTanProcess.SecurityFunction = GetIntegerParameter(nGDi++);
         aTanProcess.TanProcess = GetIntegerParameter(nGDi++);
         aTanProcess.TechnicalIdentification = GetStringParameter(nGDi++);
         aTanProcess.Name = GetStringParameter(nGDi++);
         aTanProcess.MaxTanLength = GetIntegerParameter(nGDi++);
         aTanProcess.TanFormat = GetIntegerParameter(nGDi++);
         aTanProcess.ChallengeLabel = GetStringParameter(nGDi++);
         aTanProcess.MaxChallengeLength = GetIntegerParameter(nGDi++);
         aTanProcess.ActiveTanListCount = GetIntegerParameter(nGDi++);
         aTanProcess.MultiTanAllowed = GetBoolParameter(nGDi++);
         aTanProcess.PostponedTanAllowed = GetBoolParameter(nGDi++);
         return aTanProcess;
      }

      /// <summary>
      /// Builds a TAN transaction object, structured for the given tan process.
      /// </summary>
      /// <param name="aAssocOrder">associated task (for tan process 1), can be null for other tan processes</param>
      /// <param name="nTanProcess">tan process (1-4)</param>
      /// <param name="aTanInfo">TAN info fields valid for the specified tan process, i.e. OrderSegmentHash optional if aAssocOrder is specified, TanListNumber optional for TanProcess=3/4, MoreTansFollow optional for tan process 2/3/4.</param>
      /// <param name="fMoreTansFollow">set true for multi-tan dialogs, except the last tan</param>
      public FinTan Build(FinOrder aAssocOrder, int nTanProcess,
                          FinTanInfo aTanInfo, bool fMoreTansFollow)
      {
         // The range check allows 0, although the documented processes are 1 to 4; for 0 only the
         // process number is set.
         if (nTanProcess < 0 || nTanProcess > 4) {
            throw new ArgumentException();
         }
         if (aTanInfo == null) {
            throw new ArgumentNullException();
         }

         FinSegment aOrderSegment = BuildOrderSegment();
         // The process number goes in DEG 2. The order reference (DEG 4) is used only for
         // processes 2 and 3, and the hash (DEG 3) only for process 1.
         aOrderSegment.SetIntegerElement(2, 1, nTanProcess);

         switch (nTanProcess) {
         case 1:
            // compute, if not supplied
            if (aTanInfo.OrderSegmentHash == null && aAssocOrder != null) {
               // The computed hash is written back into aTanInfo, so the caller's object changes.
               // It stays null when OrderHashMode is None.
               aTanInfo.OrderSegmentHash = ComputeOrderHash(aAssocOrder.OrderSegment);
            }
            if (aTanInfo.OrderSegmentHash != null) {
               aOrderSegment.SetBinaryElement(3, 1, aTanInfo.OrderSegmentHash);
            }
            if (aTanInfo.TanListNumber != null) {
               aOrderSegment.SetStringElement(5, 1, aTanInfo.TanListNumber);
            }
            aOrderSegment.SetBoolElement(6, 1, fMoreTansFollow);
            if (aTanInfo.TanExtraInfo != null) {
               aOrderSegment.SetStringElement(7, 1, aTanInfo.TanExtraInfo);
            }
            break;
         case 2:
            aOrderSegment.SetStringElement(4, 1,  aTanInfo.OrderRef);
            if (aTanInfo.TanListNumber != null) {
               aOrderSegment.SetStringElement(5, 1, aTanInfo.TanListNumber);
            }
            aOrderSegment.SetBoolElement(6, 1, fMoreTansFollow);
            break;
         case 3:
            aOrderSegment.SetStringElement(4, 1, aTanInfo.OrderRef);
            if (aTanInfo.TanListNumber != null) {
               aOrderSegment.SetStringElement(5, 1, aTanInfo.TanListNumber);
            }
            break;
         case 4:
            if (aTanInfo.TanListNumber != null) {
               aOrderSegment.SetStringElement(5, 1, aTanInfo.TanListNumber);
            }
            break;
         }
         return new FinTan(aAssocOrder, nTanProcess, aOrderSegment, this);
      }

      /// <summary>
      /// Computes the order hash of the given order segment using the bank's required
      /// algorithm, as specified by OrderHashMode.
      /// </summary>
      /// <param name="aSegment"></param>
      /// <returns>Hash value of 20 bytes or null if no hash required</returns>
      public byte[] ComputeOrderHash(FinSegment aSegment)
      {
         if (aSegment == null) {
            throw new System.ArgumentNullException();
         }
         IFinHashAlgorithm aHash = null;
         // RipeMD160 and SHA-1 both give 20 bytes. Hash modes other than these throw before
         // anything is hashed.
         switch (OrderHashMode) {
            case FinHash.None:
               return null;
            case FinHash.RipeMD160:
               aHash = new FinHashRipeMD160();
               break;
            case FinHash.Sha1:
               aHash = new FinHashSha1();
               break;
            default:
               throw new System.NotSupportedException("Required OrderHashMode not supported!");
         }

         // A segment that has no number yet is hashed as segment 3, and the number is written into
         // the segment itself. This changes the segment and its bytes.
         if (aSegment.SegNo == 0) {
            aSegment.SegNo = 3;
         }
         FinSegmentBuffer aSegContent = aSegment.GenerateBytes();
         aHash.Initialise();
         aHash.Hash(aSegContent);
         return aHash.Finalise();
      }
   }

   /// <summary>
   /// Contains information about a TAN transaction.
   /// </summary>
   public class FinTanInfo
   {
      /// <summary>
      /// The tan order reference (1-35 chars) as contained in the tan response (HITAN)
      /// of the bank after submitting the non-TAN order. (DEG 4 in the HITAN segment)
      /// </summary>
      public string OrderRef;

      /// <summary>
      /// Only applicable for TanProcess=1.
      /// Possibility of a 20-byte order hash value (DEG 3), saved previously during this user dialog.
      /// If a value of length zero is transferred here the bank pays no attention to the check value.
      /// </summary>
      public byte[] OrderSegmentHash;

      /// <summary>
      /// Use the TAN list with this number (1-7 chars, optional, DEG 5)
      /// </summary>
      public string TanListNumber;

      /// <summary>
      /// name (1-99 chars, optional, DEG 8) Free space which the client or bank can use to communicate further information about the TAN.
      /// </summary>
      public string TanExtraInfo;
   }
}
