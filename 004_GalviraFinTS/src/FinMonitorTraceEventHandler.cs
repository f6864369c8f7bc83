namespace Galvira.FinTS
{
	/// <summary>
	/// Handler of FinMonitor.MonitorTraceEvent.
	/// </summary>
	public delegate void FinMonitorTraceEventHandler(object sender, FinMonitorTraceEventArgs e);
}
