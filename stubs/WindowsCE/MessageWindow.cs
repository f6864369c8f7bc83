// Stand-in for Microsoft.WindowsCE.Forms.MessageWindow and Message from the .NET Compact
// Framework, which exist only on Windows CE devices. A hidden window over Windows Forms'
// NativeWindow that hands each window message to WndProc; only the members the project calls.
using System;
using System.Windows.Forms;

namespace Microsoft.WindowsCE.Forms
{
	public struct Message
	{
		public IntPtr HWnd;
		public int Msg;
		public IntPtr WParam;
		public IntPtr LParam;
		public IntPtr Result;
	}

	public class MessageWindow : IDisposable
	{
		private readonly Receiver m_aReceiver;

		public MessageWindow()
		{
			m_aReceiver = new Receiver(this);
			m_aReceiver.CreateHandle(new CreateParams { Caption = "" });
		}

		public IntPtr Hwnd
		{
			get { return m_aReceiver.Handle; }
		}

		/// <summary>Unhandled messages go to the default window procedure.</summary>
		protected virtual void WndProc(ref Message m)
		{
			m_aReceiver.Default(ref m);
		}

		public void Dispose()
		{
			m_aReceiver.ReleaseHandle();
		}

		private sealed class Receiver : NativeWindow
		{
			private readonly MessageWindow m_aOwner;

			internal Receiver(MessageWindow aOwner)
			{
				m_aOwner = aOwner;
			}

			protected override void WndProc(ref System.Windows.Forms.Message m)
			{
				Message aMessage = new Message { HWnd = m.HWnd, Msg = m.Msg, WParam = m.WParam, LParam = m.LParam };
				m_aOwner.WndProc(ref aMessage);
				m.Result = aMessage.Result;
			}

			internal void Default(ref Message m)
			{
				System.Windows.Forms.Message aMessage = System.Windows.Forms.Message.Create(m.HWnd, m.Msg, m.WParam, m.LParam);
				DefWndProc(ref aMessage);
				m.Result = aMessage.Result;
			}
		}
	}
}
