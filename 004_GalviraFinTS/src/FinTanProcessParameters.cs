namespace Galvira.FinTS
{
   /// <summary>
   /// Represents the parameters of a TAN process, as supported by a bank.
   /// </summary>
   public class FinTanProcessParameters
   {
      /// <summary>
      /// Filled from 11 consecutive bank parameter GDs, in this field order, by
      /// GetTanProcessParameters.
      /// </summary>
      public int SecurityFunction;
      public int TanProcess;
      public string TechnicalIdentification;
      public string Name;
      public int MaxTanLength;
      public int TanFormat;
      public string ChallengeLabel;
      public int MaxChallengeLength;
      public int ActiveTanListCount;
      public bool MultiTanAllowed;
      public bool PostponedTanAllowed;
   }
}
