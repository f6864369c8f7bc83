/*
 * Declares Windows CE HRESULT values and the coredll.dll imports that SmsHandle uses to create the
 * message-available event, release it when opening fails, and compare SMS call results against
 * S_OK.
 */
using System;
using System.Runtime.InteropServices;

namespace Galvira.Sms
{
internal class CoreDll
	{
// HRESULTs
internal const uint S_OK			= 0x00000000;
internal const uint E_UNEXPECTED	= 0x8000FFFF;
internal const uint E_NOTIMPL		= 0x80004001;
internal const uint E_OUTOFMEMORY	= 0x8007000E;
internal const uint E_INVALIDARG	= 0x80070057;
internal const uint E_NOINTERFACE	= 0x80004002;
internal const uint E_POINTER		= 0x80004003;
internal const uint E_HANDLE		= 0x80070006;
internal const uint E_ABORT			= 0x80004004;
internal const uint E_FAIL			= 0x80004005;
internal const uint E_ACCESSDENIED	= 0x80070005;

// CE API functions

[DllImport("coredll.dll", SetLastError=true)]
internal static extern IntPtr CreateEvent(IntPtr lpEventAttributes, 
    int bManualReset, int bInitialState, string lpName);

/// <summary>
/// Called in SmsHandle.Open only when SmsOpen fails, to release the event that was created for
/// receive mode.
/// </summary>
[DllImport("coredll.dll", SetLastError=true)]
internal static extern bool CloseHandle(IntPtr hObject);
	}
} // Galvira.Sms
