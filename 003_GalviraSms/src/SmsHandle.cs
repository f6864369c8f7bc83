using System;
using System.Text;

namespace Galvira.Sms
{
// The SMS message modes.
[FlagsAttribute]
public enum SmsMessageModes : int
	{
	Receive = 0x01,
	Send = 0x02
	}

// The SMS message classes.
public enum SmsMessageClass : int
	{
	Class0 = 0,
	Class1 = 1,
	Class2 = 2,
	Class3 = 3,
	ClassUnspecified = 4
	}

/// <summary>
/// Wraps a single sms.dll channel opened for either send or receive. A handle value of 0 means no
/// channel is open; Open and Close move between these two states.
/// </summary>
public class SmsHandle : IDisposable
	{
	#region private data
	private bool m_fDisposed;
	private SmsMessageModes m_nMessageMode;
	private uint m_hSmsHandle;
	private IntPtr m_hMessageAvailableEvent;
	#endregion

	#region constructors and destructor
	public SmsHandle() 
		{
		m_fDisposed = false;
		m_nMessageMode = 0;
		m_hSmsHandle = 0;
		m_hMessageAvailableEvent = IntPtr.Zero;
		}

	/// <summary>
	/// The finalizer also closes a channel that is still open, so a handle that was never disposed
	/// does not keep it open.
	/// </summary>
	~SmsHandle()
		{
		_Dispose(false);
		}

	public void Dispose()
		{
		_Dispose(true);
		GC.SuppressFinalize(this);
		}

	private void _Dispose(bool fDisposing)
		{
		if (!m_fDisposed)
			{
			// Close throws on a zero handle, so it is only called while a channel is open.
			if (m_hSmsHandle != 0)
				Close();
			m_fDisposed = true;
			}
		}
	#endregion

	#region public methods
	public void Open(SmsMessageModes nMessageMode)
		{
		if (m_fDisposed)
			throw new ObjectDisposedException("SmsHandle");
		if (m_hSmsHandle != 0)
			throw new InvalidOperationException();

		// Only one mode is allowed per handle; the flag combination Receive|Send is rejected here.
		if (nMessageMode != SmsMessageModes.Receive
			&& nMessageMode != SmsMessageModes.Send)
			throw new ArgumentOutOfRangeException();

		// Create an event that signals incoming messages
		if (nMessageMode == SmsMessageModes.Receive)
			m_hMessageAvailableEvent = CoreDll.CreateEvent(IntPtr.Zero, 0, 0, null);

		// Open the SMS channel
		uint hr;
		// Catches the case where sms.dll or its entry point is missing and reports it as E_NOTIMPL
		// through SmsException.
		try			// If the SMS module is not installed:
			{ hr = SmsDll.SmsOpen(SmsDll.SMS_MSGTYPE_TEXT, (uint)nMessageMode,
				out m_hSmsHandle, ref m_hMessageAvailableEvent); }
		catch (MissingMethodException)
			{ hr = CoreDll.E_NOTIMPL; }

		// If there was an error...
		if (hr != CoreDll.S_OK) 
			{
			// Frees the event created for receive mode, so a failed Open leaves no handle behind
			// and Open can be called again.
			if (m_hMessageAvailableEvent != IntPtr.Zero)
				{
				CoreDll.CloseHandle(m_hMessageAvailableEvent);
				m_hMessageAvailableEvent = IntPtr.Zero;
				}
			// Resets the handle so the object goes back to the closed state after the failed call.
			m_hSmsHandle = 0;
			throw new SmsException(hr);
			}

		// Save the message mode
		m_nMessageMode = nMessageMode;
		}

	public void Close()
		{
		if (m_fDisposed)
			throw new ObjectDisposedException("SmsHandle");
		if (m_hSmsHandle == 0)
			throw new InvalidOperationException();

		// Close the SMS channel
		uint hr = SmsDll.SmsClose(m_hSmsHandle);
		// State is cleared before the result is checked, so even a failed close leaves the object
		// reopenable.
		m_nMessageMode = 0;
		m_hSmsHandle = 0;
		m_hMessageAvailableEvent = IntPtr.Zero;

		// If there was an error...
		if (hr != CoreDll.S_OK) 
			throw new SmsException(hr);
		}

	public void Send(SmsMessageClass nSmsClass, string sSmsAddress, string sSmsText)
		{
		if (m_fDisposed)
			throw new ObjectDisposedException("SmsHandle");
		// Fails unless the handle was opened in Send mode.
		if (m_hSmsHandle == 0 || m_nMessageMode != SmsMessageModes.Send)
			throw new InvalidOperationException();

		// Build the SMS_ADDRESS of the receipient
		byte[] vbSmsAddress = new byte[4+SmsDll.SMS_MAX_ADDRESS_LENGTH];
		// Address layout: a 4-byte type, then the UTF-16 address at offset 4. An address longer
		// than 128 characters overflows the 256-byte area, and GetBytes throws.
		_SetBytes(vbSmsAddress, 0, (int)SmsDll.SMS_ADDRESS_TYPE.SMSAT_UNKNOWN); 
		Encoding.Unicode.GetBytes(sSmsAddress, 0, sSmsAddress.Length, vbSmsAddress, 4);

		// Build the SMS_DATA with the message class
		byte[] vbSmsData = new byte[164];
		// Provider-specific data is three ints: message options (none), message class, and replace
		// option (none). Only the first 12 bytes are passed.
		_SetBytes(vbSmsData, 0, 0);
		_SetBytes(vbSmsData, 4, (int)nSmsClass);
		_SetBytes(vbSmsData, 8, 0);

		// Convert the SMS message to a byte array
		byte[] vbSmsText = Encoding.Unicode.GetBytes(sSmsText);

		// Send the SMS message
		uint dwMessageID;
		uint hr = SmsDll.SmsSendMessage(
			m_hSmsHandle,					// Open SMS channel
			null,							// Default SMS service center
			vbSmsAddress,					// Recipient wireless address
			IntPtr.Zero,					// Use default message expiration
			vbSmsText, (uint)vbSmsText.Length,	// SMS message text
			vbSmsData, 4+4+4,				// Provider-specific data
			SmsDll.SMS_DATA_ENCODING.SMSDE_OPTIMAL,	// Allow ROM to determine encoding
			SmsDll.SMS_OPTION_DELIVERY_NONE, // Request no status report
			out dwMessageID					// Returned message identifier
			);

		// If there was an error...
		if (hr != CoreDll.S_OK) 
			throw new SmsException(hr);
		}

	/// <summary>
	/// Reads a single message. A null SMSC address and time pointer mean those values are not
	/// requested.
	/// </summary>
	public void Receive(out string sSmsAddress, out string sSmsText)
		{
		if (m_fDisposed)
			throw new ObjectDisposedException("SmsHandle");
		if (m_hSmsHandle == 0 || m_nMessageMode != SmsMessageModes.Receive)
			throw new InvalidOperationException();

		// The out values are set before the call, so they are assigned even when it throws.
		sSmsAddress = null;
		sSmsText = null;

		// Buffers to hold data
		byte[] vbSmsAddress = new byte[4+SmsDll.SMS_MAX_ADDRESS_LENGTH];
		// 200 bytes holds the 140-byte datagram maximum with room to spare; the text is decoded
		// from only dwBytesRead bytes.
		byte[] vbSmsText = new byte[200];
		byte[] vbSmsData = new byte[164];
		uint dwBytesRead = 0;

		// Receive the SMS message
		uint hr = SmsDll.SmsReadMessage(
			m_hSmsHandle,						// Open SMS channel
			null,								// Source SMS service center address
			vbSmsAddress,						// Remote wireless address
			IntPtr.Zero,						// Message time stamp
			vbSmsText, (uint)vbSmsText.Length,	// SMS message text
			vbSmsData, (uint)vbSmsData.Length,	// Provider-specific data
			out dwBytesRead						// Returned bytes read
			);

		// If there was an error...
		if (hr != CoreDll.S_OK) 
			throw new SmsException(hr);

		// Extract the SMS_ADDRESS
		sSmsAddress = Encoding.Unicode.GetString(vbSmsAddress, 4, 
			SmsDll.SMS_MAX_ADDRESS_LENGTH);
		
		// Extract the SMS message
		sSmsText = Encoding.Unicode.GetString(vbSmsText, 0, (int)dwBytesRead);
		}
	#endregion

	#region private methods
	// Writes an int into a byte array
	private static void _SetBytes(byte[] vb, int nOffset, int nValue)
		{
		// Writes in the platform's byte order, which is the order the native structures are
		// expected in.
		byte[] vbValue = BitConverter.GetBytes(nValue);
		Buffer.BlockCopy(vbValue, 0, vb, nOffset, vbValue.Length);
		}
	#endregion
	} // SmsHandle class
} // Galvira.Sms
