using System;


namespace Galvira.FinTS
{
	/// <summary>
	/// Event arguments to the MonitorTrace event from the FinMonitor.
	/// </summary>
	public class FinMonitorTraceEventArgs : EventArgs
	{
		/// <summary>
		/// Returns the FinDialog that was executing at the time the event was raised.
		/// </summary>
		public FinDialog Dialog
		{
			get { return this.m_aDialog; }
		}


		/// <summary>
		/// Returns the textual trace from the protocol.
		/// </summary>
		public string TraceText
		{
			get { return this.m_sTraceText; }
		}


		#region Implementation


		private readonly FinDialog m_aDialog;
		private readonly string m_sTraceText;


		internal FinMonitorTraceEventArgs(FinDialog aDialog, string sTraceText)
		{
			this.m_aDialog = aDialog;
			this.m_sTraceText = sTraceText;
		}


		#endregion Implementation
	}



	/// <summary>
	/// The FinMonitor is a mechanism to log messages received and sent by FinTS protocols.  The framework user may
	/// obtain textual information about the messages via the MonitorTraceEvent event.  If no handler is
	/// registered, nothing is traced.
	/// </summary>
	public sealed class FinMonitor
	{
		/// <summary>
		/// A handler that is notified about each message that is transmitted or received, including the header
		/// and trailer and the segments therein.
		/// </summary>
		public event FinMonitorTraceEventHandler MonitorTraceEvent;


		/// <summary>
		/// Returns the single instance of the FinMonitor.
		/// </summary>
		public static FinMonitor Singleton
		{
			get { return g_aMonitor; }
		}


		#region Implementation


		/// <summary>
		/// Created once at type load. Every dialog reports to this one instance.
		/// </summary>
		private static FinMonitor g_aMonitor = new FinMonitor();
		private object m_aMonitorTraceLock = new object();


		private FinMonitor()
		{
		}


		internal void Trace(FinDialog aDialog, string sTraceText)
		{
			// The unlocked check avoids locking when no handler is registered. Handlers run inside
			// the lock, so traces from concurrent dialogs are delivered one at a time.
			if (this.MonitorTraceEvent != null)
			{
				lock (this.m_aMonitorTraceLock)
				{
					// Must test the event is still there inside the lock!

					if (this.MonitorTraceEvent != null)
					{
						FinMonitorTraceEventArgs aEventArgs = new FinMonitorTraceEventArgs(aDialog, sTraceText);
						this.MonitorTraceEvent(this, aEventArgs);
					}
				}
			}
		}


		internal void TraceMsgBuf(FinDialog aDialog, string sTitle, FinMessageBuffer aMsgBuf)
		{
			// Each segment goes out as a separate Trace call, so handlers from other dialogs may
			// interleave between lines.
			if (this.MonitorTraceEvent != null)
			{
				this.Trace(aDialog, "---- " + sTitle);
				this.Trace(aDialog, aMsgBuf.HeaderBuffer.ToString());
				foreach (FinSegmentBuffer aSegBuf in aMsgBuf.Buffers)
				{
					this.Trace(aDialog, aSegBuf.ToString());
				}
				this.Trace(aDialog, aMsgBuf.TrailerBuffer.ToString());
			}
		}


		#endregion Implementation
	}
}
