using System;
using System.Text;

namespace Galvira.FinTS {
   /// <summary>
   /// Represents an error during transmogrification between FinSegment and XML DOM.
   /// </summary>
   public class FinTransmogrifierException : ApplicationException {
      /// <summary>
      /// Instantiate an exception for a syntax file error.
      /// </summary>
      public FinTransmogrifierException(FinTransmogrifierExceptionCode nCode) {
         m_nCode = nCode;
      }

      /// <summary>
      /// Instantiate an exception for an element error.
      /// </summary>
      public FinTransmogrifierException(FinTransmogrifierExceptionCode nCode, int nDEG, int nGD) {
         // DEG and GD give the position of the failing element; the other constructors leave them
         // at 0.
         m_nCode = nCode;
         m_nDEG = nDEG;
         m_nGD = nGD;
      }

      /// <summary>
      /// Instantiates an exception with a message.
      /// </summary>
      public FinTransmogrifierException(FinTransmogrifierExceptionCode nCode, string sMessage) : base(sMessage) {
         m_nCode = nCode;
      }

      /// <summary>
      /// Instantiates an exception with a message and nested inner exception.
      /// </summary>
      public FinTransmogrifierException(FinTransmogrifierExceptionCode nCode, string sMessage, Exception aInnerException) : base(sMessage, aInnerException) {
         m_nCode = nCode;
      }

      /// <summary>Returns an error code</summary>
      public FinTransmogrifierExceptionCode Code {
         get { return m_nCode; }
      }
      private FinTransmogrifierExceptionCode m_nCode;

      /// <summary>Returns the data element group number of the offending data element.</summary>
      public int DEG {
         // This is 0 when the exception was not about a particular element.
         get { return m_nDEG; }

      }
      private int m_nDEG;

      /// <summary>Returns the group data number of the offending data element.</summary>
      public int GD {
         get { return m_nGD; }
      }
      private int m_nGD;

      /// <summary>Returns a verbose error report.</summary>
      public override string ToString() {
         StringBuilder sb = new StringBuilder(1000);
         sb.Append("FinTransmogrifierException\r\n");

         sb.Append("FinTransmogrifierExceptionCode: ");
         sb.Append(m_nCode.ToString());
         sb.Append("\r\n");

         // DEG and GD are always printed, even as 0,0 for syntax-file errors.
         sb.Append(String.Format("DEG,GD: {0},{1}\r\n", m_nDEG, m_nGD));

         sb.Append("\r\n");

         sb.Append(base.ToString());

         return sb.ToString();
      }
   }
}
