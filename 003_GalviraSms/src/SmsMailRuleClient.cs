using System;
using System.Runtime.InteropServices;
using Microsoft.WindowsCE.Forms;

namespace Galvira.Sms
{
/// <summary>
/// Hidden window that receives WM_COPYDATA with incoming SMS text. Subclasses decide through OnSms
/// whether the message was handled.
/// </summary>
public abstract class SmsMailRuleClient : MessageWindow
	{
	public SmsMailRuleClient()
		{
		// The window is found by this title, so the text must stay the same.
		SetWindowText(Hwnd, "Galvira.Sms.SubscriberWindow");
		}

	// Must override this to handle an received SMS
	protected abstract bool OnSms(string sSmsSourceAddress, string sSmsBody);

	// Override window procedure to get incoming text messages
	private const int WM_COPYDATA = 0x4A;

	/// <summary>
	/// COPYDATASTRUCT is read with 32-bit offsets: cbData at 4 and lpData at 8, which assumes
	/// 4-byte pointers.
	/// </summary>
	protected override void WndProc(ref Message m)
		{
		if (m.Msg == WM_COPYDATA)
			{
			// In the COPYDATASTRUCT, the data size is at cbData
			// and the msg text is at lpData
			int cbData = Marshal.ReadInt32(m.LParam, 4);
			IntPtr hSmsBody = (IntPtr)Marshal.ReadInt32(m.LParam, 8);

			// Copy no more than cbData bytes of the data
			int nChars = (hSmsBody != IntPtr.Zero && cbData > 0) ? cbData / 2 : 0;
			char[] vchData = new char[nChars];
			if (nChars > 0)
				Marshal.Copy(hSmsBody, vchData, 0, nChars);

			// Get the message text
			int nBodyEnd = Array.IndexOf(vchData, '\0');
			if (nBodyEnd < 0)
				nBodyEnd = nChars;
			string sSmsBody = new string(vchData, 0, nBodyEnd);

			// Get the source phone number at offset (msg.Length + 1)
			int nAddressStart = Math.Min(nBodyEnd + 1, nChars);
			int nAddressEnd = Array.IndexOf(vchData, '\0', nAddressStart);
			if (nAddressEnd < 0)
				nAddressEnd = nChars;
			string sSmsSourceAddress = new string(vchData, nAddressStart,
				nAddressEnd - nAddressStart);

			// Call derived class to process message
			bool fResult = false;
			// Exceptions from the subclass are swallowed, so the message counts as unhandled
			// instead of breaking the window procedure.
			try
				{
				fResult = OnSms(sSmsSourceAddress, sSmsBody);
				}
			catch (Exception)
				{
				}


			// Return non-zero to return as incoming text message
			// Returns zero if SMS has already been processed
			m.Result = (fResult) ? (IntPtr)1 : (IntPtr)0;
			}
		else
			{
			// Did not respond to this message
			base.WndProc(ref m);
			}
		} // WndProc()

	[DllImport("coredll.dll", SetLastError=true)]
	private static extern int SetWindowText(IntPtr hWnd, string lpString);

	} // SmsMailRuleClient class
} // Galvira.Sms
