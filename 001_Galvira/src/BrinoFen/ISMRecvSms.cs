using System.Windows.Forms;

using Microsoft.WindowsCE.Forms;

namespace Galvira.BrinoFen
{
	///////////////////////////////////////////////////////////////////////////
	// interface ISMRecvSms

	interface ISMRecvSms
	{
		////////////
		// events

		event SMRecvSmsEventHandler RecvSms;

		////////////
		// public utility methods

		void Dispose();
	}
}
