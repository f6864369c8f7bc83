/*
 * Collects the sms.dll HRESULTs, size limits, mode flags, provider enums and P/Invoke signatures
 * that SmsHandle uses to open a text channel, send or read a message, and close the channel. Each
 * call returns a uint HRESULT that callers compare to CoreDll.S_OK. SmsExceptionCode mirrors the
 * SMS result codes one for one.
 */
using System;
using System.Runtime.InteropServices;

namespace Galvira.Sms
{
internal class SmsDll
	{
// SMS HRESULTs
internal const uint SMS_E_INVALIDPROTOCOL = 0x81FF0001;
internal const uint SMS_E_REGISTRATIONEXISTS = 0x81FF0002;
/// <summary>
/// Its high bit is clear, which marks a success-class code, unlike the codes around it; it still
/// maps to SmsExceptionCode.NoSuchRegistration.
/// </summary>
internal const uint SMS_S_NOSUCHREGISTRATION = 0x02000003;

internal const uint SMS_E_TOOMUCHDATA = 0x81FF0100;
internal const uint SMS_E_INVALIDDATA = 0x81FF0101;
internal const uint SMS_E_BUFFERTOOSMALL = 0x81FF0102;
internal const uint SMS_E_PROVIDERSPECIFICBUFFERWRONGSIZE = 0x81FF0103;
internal const uint SMS_E_TIMEUNAVAILABLE = 0x81FF0104;
internal const uint SMS_E_RECEIVEHANDLEALREADYOPEN = 0x81FF0105;

internal const uint SMS_E_DESTINATIONOUTOFSVC = 0x81FF0106;
internal const uint SMS_E_INVALIDADDRESS = 0x81FF0107;
internal const uint SMS_E_MSGBARREDBYOPERATOR = 0x81FF0108;
internal const uint SMS_E_MSGCALLBARRED = 0x81FF0109;
internal const uint SMS_E_NOSCSUBSCRIPTION = 0x81FF010a;
internal const uint SMS_E_SCBUSY = 0x81FF010b;
internal const uint SMS_E_SVCNOTSUBSCRIBED = 0x81FF010c;
internal const uint SMS_E_UNASSIGNEDNUMBER = 0x81FF010d;
internal const uint SMS_E_UNKNOWNSCADDRESS = 0x81FF010e;
internal const uint SMS_E_UNIDENTIFIEDSUBCRIBER = 0x81FF010f;

internal const uint SMS_E_MISC = 0x81FF0200;
internal const uint SMS_E_PASSWORD = 0x81FF0201;
internal const uint SMS_E_SIM = 0x81FF0202;
internal const uint SMS_E_NETWORKACCESS = 0x81FF0203;
internal const uint SMS_E_NETWORK = 0x81FF0204;
internal const uint SMS_E_MOBILE = 0x81FF0205;
internal const uint SMS_E_NETWORKUNSUPPORTED = 0x81FF0206;
internal const uint SMS_E_MOBILEUNSUPPORTED = 0x81FF0207;
internal const uint SMS_E_BADPARAM = 0x81FF0208;
internal const uint SMS_E_STORAGE = 0x81FF0209;
internal const uint SMS_E_SMSC = 0x81FF020A;
internal const uint SMS_E_DESTINATION = 0x81FF020B;
internal const uint SMS_E_DESTINATIONUNSUPPORTED = 0x81FF020C;
internal const uint SMS_E_RADIOUNAVAILABLE = 0x81FF020D;

// Constants
internal const int SMS_DATAGRAM_SIZE = 140;
/// <summary>
/// SmsHandle sizes address buffers as 4 + 256 = 260 bytes: a 4-byte SMS_ADDRESS_TYPE followed by
/// this many bytes of UTF-16 text, which is room for 128 characters.
/// </summary>
internal const int SMS_MAX_ADDRESS_LENGTH = 256;

/// <summary>
/// These values match SmsMessageModes, so SmsHandle.Open casts its enum straight to uint for
/// SmsOpen.
/// </summary>
internal const uint SMS_MODE_RECEIVE = 0x00000001;
internal const uint SMS_MODE_SEND = 0x00000002;

// Peroperty Values
internal enum PROVIDER_SPECIFIC_MESSAGE_CLASS : int
	{
	/// <summary>
	/// Numbered the same as SmsMessageClass, so Send can write the class value at byte offset 4 of
	/// the provider-specific data.
	/// </summary>
	PS_MESSAGE_CLASS0 = 0,
	PS_MESSAGE_CLASS1 = 1,
	PS_MESSAGE_CLASS2 = 2,
	PS_MESSAGE_CLASS3 = 3,
	PS_MESSAGE_CLASSUNSPECIFIED = 4
	}

internal enum PROVIDER_SPECIFIC_REPLACE_OPTION : int
	{
	PSRO_NONE = 0,
	PSRO_REPLACE_TYPE1 = 1,
	PSRO_REPLACE_TYPE2 = 2,
	PSRO_REPLACE_TYPE3 = 3,
	PSRO_REPLACE_TYPE4 = 4,
	PSRO_REPLACE_TYPE5 = 5,
	PSRO_REPLACE_TYPE6 = 6,
	PSRO_REPLACE_TYPE7 = 7,
	PSRO_RETURN_CALL = 8,
	PSRO_DEPERSONALIZATION = 9
	}

	/// <summary>
	/// Written as the first 4 bytes of an address buffer; Send always uses SMSAT_UNKNOWN.
	/// </summary>
	internal enum SMS_ADDRESS_TYPE : int
	{
	SMSAT_UNKNOWN = 0,
	SMSAT_INTERNATIONAL = 1,
	SMSAT_NATIONAL = 2,
	SMSAT_NETWORKSPECIFIC = 3,
	SMSAT_SUBSCRIBER = 4,
	SMSAT_ALPHANUMERIC = 5,
	SMSAT_ABBREVIATED = 6
	}

	internal enum SMS_DATA_ENCODING : int
	{
	/// <summary>
	/// Send passes SMSDE_OPTIMAL along with UTF-16 text bytes.
	/// </summary>
	SMSDE_OPTIMAL = 0,
	SMSDE_GSM = 1,
	SMSDE_UCS2 = 2
	}

internal const uint SMS_OPTION_DELIVERY_NONE = 0x00000000;
internal const uint SMS_OPTION_DELIVERY_NO_RETRY = 0x00000001;

internal const uint PS_MESSAGE_OPTION_NONE = 0x00000000;
internal const uint PS_MESSAGE_OPTION_REPLYPATH = 0x00000001;
internal const uint PS_MESSAGE_OPTION_STATUSREPORT  = 0x00000002;
internal const uint PS_MESSAGE_OPTION_DISCARD = 0x00000004;

/// <summary>
/// Passed to SmsOpen by SmsHandle.Open, so each handle is bound to the text protocol.
/// </summary>
internal const string SMS_MSGTYPE_TEXT = "Microsoft Text SMS Protocol"; //SMSMSGTYPE
internal const string SMS_MSGTYPE_NOTIFICATION = "Microsoft Notification SMS Protocol (Receive Only)";
internal const string SMS_MSGTYPE_WDP = "Microsoft WDP SMS Protocol";
internal const string SMS_MSGTYPE_WCMP = "Microsoft WCMP SMS Protocol";
internal const string SMS_MSGTYPE_STATUS = "Microsoft Status Message SMS Protocol (Receive Only)";
internal const string SMS_MSGTYPE_BROADCAST = "Microsoft Broadcast Message SMS Protocol (Receive Only)";
internal const string SMS_MSGTYPE_RAW = "Microsoft Raw SMS Protocol (Receive Only)";

// CE API functions

[DllImport("sms.dll")]
internal static extern uint SmsOpen(string ptsMessageProtocol,
	uint dwMessageModes, out uint psmshHandle, ref IntPtr phMessageAvailableEvent);

/// <summary>
/// Takes the handle from SmsOpen; SmsHandle.Close clears its own copies of the handle and event
/// before checking the result.
/// </summary>
[DllImport("sms.dll")]
internal static extern uint SmsClose(uint smshHandle);

/// <summary>
/// Addresses and provider data are raw byte layouts built by the caller. SMS_ADDRESS is a 4-byte
/// type followed by UTF-16 text, and the provider data that Send passes is three 4-byte ints, so
/// its size argument is 12.
/// </summary>
[DllImport("sms.dll")]
internal static extern uint SmsSendMessage(uint smshHandle, byte[] psmsaSMSCAddress,
	byte[] psmsaDestinationAddress, IntPtr pstValidityPeriod, byte[] pbData, uint dwDataSize,
	byte[] pbProviderSpecificData, uint dwProviderSpecificDataSize, 
	SMS_DATA_ENCODING smsdeDataEncoding, uint dwOptions, out uint psmsmidMessageID);

/// <summary>
/// [Out] returns to the managed array what the native code writes into pbBuffer. Receive decodes
/// pdwBytesRead bytes of it as UTF-16, so 10 bytes give 5 characters.
/// </summary>
[DllImport("sms.dll")]
internal static extern uint SmsReadMessage(uint smshHandle, 
	byte[] psmsaSMSCAddress, byte[] psmsaSourceAddress, 
	IntPtr pstReceiveTime, [Out] byte[] pbBuffer, uint dwBufferSize, 
	byte[] pbProviderSpecificBuffer, uint dwProviderSpecificDataBuffer, out uint pdwBytesRead);
	} // class SmsDll
} // Galvira.Sms
