// Stand-in for Microsoft.WindowsCE.Forms.InputPanel from the .NET Compact Framework, the
// on-screen keyboard of a Windows CE device. A desktop has none: it is never enabled, never
// changes, and the visible desktop is the screen's working area. Only the members the project calls.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Microsoft.WindowsCE.Forms
{
	public class InputPanel : IDisposable
	{
		public bool Enabled
		{
			get { return false; }
		}

		public event EventHandler EnabledChanged
		{
			add { }
			remove { }
		}

		public Rectangle VisibleDesktop
		{
			get { return Screen.PrimaryScreen.WorkingArea; }
		}

		public void Dispose()
		{
		}
	}
}
