/*
 * Two ways of receiving incoming SMS behind the same ISMRecvSms interface. One builds on
 * SmsMailRuleClient and its OnSms callback; the other builds on a PocketOutlook
 * MessageInterceptor. Both pass the sender address and the message body to the handlers attached
 * to their RecvSms event.
 */
using Galvira.Sms;
using Microsoft.WindowsMobile.PocketOutlook;
using Microsoft.WindowsMobile.PocketOutlook.MessageInterception;

namespace Galvira.BrinoFen
{
	/// <summary>
	/// Implementierung des SMS-Empfangs (Galvira.Sms).
	/// </summary>
	internal class SMRecvSmsWM2003 : SmsMailRuleClient, ISMRecvSms
	{
		//--------------------------------------------------------------------
		private SMRecvSmsEventHandler m_aRecvSmsHandler;
		public event SMRecvSmsEventHandler RecvSms
		{ 
			// Synchronized locks the instance while a handler is added or removed, so concurrent
			// subscriptions do not overwrite each other.
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			add { m_aRecvSmsHandler += value; }
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			remove { m_aRecvSmsHandler -= value; }
		}
		//--------------------------------------------------------------------
		public new void Dispose()
		{
			// Declared with new, so it hides the base method, and the call is passed on to the
			// base class Dispose.
			base.Dispose();
		}
		protected override bool OnSms(string sSmsSourceAddress, string sSmsBody)
		{
			// With no handler, the SMS is reported as not handled. With several handlers, only the
			// last one's return value decides the result.
			return m_aRecvSmsHandler != null && m_aRecvSmsHandler(sSmsSourceAddress, sSmsBody);
		}
	}

	/// <summary>
	/// Implementierung des SMS-Empfangs (PocketOutlook, WM5.0).
	/// </summary>
	internal class SMRecvSmsWM5 : ISMRecvSms
	{
		//--------------------------------------------------------------------
		// Member
		//--------------------------------------------------------------------
		private MessageInterceptor m_aInterceptor;

		private SMRecvSmsEventHandler m_aRecvSmsHandler;
		public event SMRecvSmsEventHandler RecvSms
		{ 
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			add { m_aRecvSmsHandler += value; }
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			remove { m_aRecvSmsHandler -= value; }
		}

		//--------------------------------------------------------------------
		internal SMRecvSmsWM5()
		{
			m_aInterceptor = new MessageInterceptor();
			// Notify lets the message continue to the inbox as usual while MessageReceived is
			// raised.
			m_aInterceptor.InterceptionAction = InterceptionAction.Notify;
			m_aInterceptor.MessageReceived += new MessageInterceptorEventHandler(Interceptor_MessageReceived);
		}

		//--------------------------------------------------------------------
		/// <summary>
		/// Dispose.
		/// </summary>
		//--------------------------------------------------------------------
		public void Dispose()
		{
			// Setting the field to null makes any further Dispose call do nothing.
			if (m_aInterceptor != null)
			{
				m_aInterceptor.Dispose();
				m_aInterceptor = null;
			}
		}

		//--------------------------------------------------------------------
		/// <summary>
		/// Behandlung der SMS-Empfangsereignisse (PocketOutlook).
		/// </summary>
		//--------------------------------------------------------------------
		private void Interceptor_MessageReceived(object sender, MessageInterceptorEventArgs e)
		{
			SmsMessage aSmsMessage = (SmsMessage)e.Message;
			string sSmsSourceAddress = aSmsMessage.From.Address;
			string sSmsBody = aSmsMessage.Body;

			// SMS-Delegation:
			if (m_aRecvSmsHandler != null)
			{
				// The handlers' return value is ignored here, unlike in OnSms above.
				m_aRecvSmsHandler(sSmsSourceAddress, sSmsBody);
			}
		}
	}
}
