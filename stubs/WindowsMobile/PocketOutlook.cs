// Stand-in for Microsoft.WindowsMobile.PocketOutlook and its MessageInterception namespace
// (Windows Mobile 5), which intercept incoming SMS on the device. A desktop receives no SMS:
// the interceptor never raises MessageReceived. Only the members the project calls.
using System;

namespace Microsoft.WindowsMobile.PocketOutlook
{
	public class Recipient
	{
		public string Address { get; private set; }
	}

	public class Message
	{
	}

	public class SmsMessage : Message
	{
		public Recipient From { get; private set; }
		public string Body { get; private set; }
	}
}

namespace Microsoft.WindowsMobile.PocketOutlook.MessageInterception
{
	public enum InterceptionAction
	{
		Notify,
		NotifyAndDelete
	}

	public delegate void MessageInterceptorEventHandler(object sender, MessageInterceptorEventArgs e);

	public class MessageInterceptorEventArgs : EventArgs
	{
		public Microsoft.WindowsMobile.PocketOutlook.Message Message { get; private set; }
	}

	public class MessageInterceptor : IDisposable
	{
		public InterceptionAction InterceptionAction { get; set; }

		public event MessageInterceptorEventHandler MessageReceived
		{
			add { }
			remove { }
		}

		public void Dispose()
		{
		}
	}
}
