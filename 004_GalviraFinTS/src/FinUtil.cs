using System;

namespace Galvira.FinTS {

   /// <summary>
   /// General-purpose FinTS helper routines.
   /// </summary>
   public sealed class FinUtil {
      /// <summary>
      /// Compare two byte arrays for equivalancy.
      /// </summary>
      public static bool CompareBytes(byte[] vb1, byte[] vb2) {
         // This also covers the case where both are null.
         if (vb1 == vb2) return true;
         if (vb1 == null || vb2 == null) return false;

         int nb1 = vb1.Length;
         if (nb1 != vb2.Length) return false;

         for (int ib1 = 0; ib1 < nb1; ++ib1)
            if (vb1[ib1] != vb2[ib1]) return false;

         return true;
      }

      /// <summary>
      ///  Clobbers "no leading zeroes" rule.
      /// </summary>
      public static int CompareAcctNo(string sAcctNo1, string sAcctNo2) {
         // straightforward if equal - handles nulls
         if (sAcctNo1 == sAcctNo2) return 0;

         // null sorts first
         if (sAcctNo1 == null) return -1;
         if (sAcctNo2 == null) return 1;

         // clobber leading zeroes
         sAcctNo1 = sAcctNo1.TrimStart('0');
         sAcctNo2 = sAcctNo2.TrimStart('0');

         // compare strings
         return String.Compare(sAcctNo1, sAcctNo2, true);
      }

      /// <summary>
      /// Returns true if all characters in a string are ASCII digits.
      /// </summary>
      public static bool IsDigits(string s) {
         if(s == null) return false;

         // An empty string returns true.
         for(int i = 0; i < s.Length; ++i)
            if(s[i] < '0' || s[i] > '9')
               return false;

         return true;
      }

      /// <summary>
      /// Returns true if all characters in a string are ASCII upper-case characters.
      /// </summary>
      public static bool IsUpperAscii(string s) {
         if(s == null) return false;

         // An empty string returns true; only 'A' to 'Z' are accepted, so lowercase letters and
         // umlauts fail.
         for(int i = 0; i < s.Length; ++i)
            if(s[i] < 'A' || s[i] > 'Z')
               return false;

         return true;
      }

      /// <summary>
      /// Trim DE or SWIFT data element, removing leading/trailing whitespace.
      /// </summary>
      public static string Trim(string s) {
         if (s == null) return null;

         return s.Trim();
      }
   }
}
