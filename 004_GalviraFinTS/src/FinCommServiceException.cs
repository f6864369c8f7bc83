/*
 * Application exception carrying a FinCommServiceExceptionCode, with an optional message and inner
 * exception. Every constructor stores the code, so Code is always set.
 */
using System;

namespace Galvira.FinTS
{
    public class FinCommServiceException : ApplicationException
    {
        private FinCommServiceExceptionCode m_nCode;
        public FinCommServiceExceptionCode Code
        {
            get { return m_nCode; }
        }

        public FinCommServiceException(FinCommServiceExceptionCode nCode)
        {
            m_nCode = nCode;
        }

        public FinCommServiceException(FinCommServiceExceptionCode nCode, string sMessage)
            : base(sMessage)
        {
            m_nCode = nCode;
        }

        public FinCommServiceException(FinCommServiceExceptionCode nCode, string sMessage, Exception aInnerException)
            : base(sMessage, aInnerException)
        {
            m_nCode = nCode;
        }
    }
}
