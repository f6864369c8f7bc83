/*
 * Exception that carries a FinSecurityExceptionCode next to the usual message and inner exception;
 * every constructor stores the code, and Code only reads it.
 */
using System;

namespace Galvira.FinTS
{
	////////////////////////////////////////////////////////////////////////

	public class FinSecurityException : ApplicationException
	{
		// private member variables
		private FinSecurityExceptionCode m_nCode;

		////////////////

		public FinSecurityExceptionCode Code
		{
			get { return m_nCode; }
		}

		////////////////////////////////////////////////////////////////

		public FinSecurityException(FinSecurityExceptionCode nCode)
		{
			// This overload sets no message of its own, so Code is what identifies the failure.
			m_nCode = nCode;
		}

		public FinSecurityException(FinSecurityExceptionCode nCode, string sMessage) : base(sMessage)
		{
			m_nCode = nCode;
		}

		public FinSecurityException(FinSecurityExceptionCode nCode, string sMessage, Exception aInnerException) : base(sMessage, aInnerException)
		{
			m_nCode = nCode;
		}
	}
}
