/*
 * Exception that carries a FinParseExceptionCode, with an optional message, so handlers can test
 * Code instead of the message text.
 */
using System;


namespace Galvira.FinTS
{
	public class FinParseException : ApplicationException
	{
		public FinParseException(FinParseExceptionCode nCode)
		{
			this.m_nCode = nCode;
		}


		public FinParseException(FinParseExceptionCode nCode, string sMessage)
			: base(sMessage)
		{
			this.m_nCode = nCode;
		}


		public FinParseExceptionCode Code
		{
			get { return this.m_nCode; }
		}


		private FinParseExceptionCode m_nCode;
	}
}
