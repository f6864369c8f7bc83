/*
 * Turns failing sms.dll HRESULTs into a typed exception. SmsExceptionCode names each SMS code, and
 * SmsException stores the code and builds its Message from it. SmsHandle creates the exception
 * from the raw uint result of each failed call.
 */
using System;

namespace Galvira.Sms
{
// The SMS error codes.
public enum SmsExceptionCode : int
	{
	/// <summary>
	/// unchecked reinterprets the uint bit pattern as an int, because values such as 0x81FF0001
	/// exceed int.MaxValue and become negative enum values.
	/// </summary>
	InvalidProtocol = unchecked((int)SmsDll.SMS_E_INVALIDPROTOCOL),
	RegistrationExists = unchecked((int)SmsDll.SMS_E_REGISTRATIONEXISTS),
	/// <summary>
	/// This code has its high bit clear, so it stays a positive int.
	/// </summary>
	NoSuchRegistration = unchecked((int)SmsDll.SMS_S_NOSUCHREGISTRATION),
	TooMuchData = unchecked((int)SmsDll.SMS_E_TOOMUCHDATA),
	InvalidData = unchecked((int)SmsDll.SMS_E_INVALIDDATA),
	BufferTooSmall = unchecked((int)SmsDll.SMS_E_BUFFERTOOSMALL),
	ProviderSpecificBufferWrongSize = unchecked((int)SmsDll.SMS_E_PROVIDERSPECIFICBUFFERWRONGSIZE),
	TimeUnavailable = unchecked((int)SmsDll.SMS_E_TIMEUNAVAILABLE),
	ReceiveHandleAlreadyOpen = unchecked((int)SmsDll.SMS_E_RECEIVEHANDLEALREADYOPEN),
	DestinationOutOfSvc = unchecked((int)SmsDll.SMS_E_DESTINATIONOUTOFSVC),
	InvalidAddress = unchecked((int)SmsDll.SMS_E_INVALIDADDRESS),
	MsgBarredByOperator = unchecked((int)SmsDll.SMS_E_MSGBARREDBYOPERATOR),
	MsgCallBarred = unchecked((int)SmsDll.SMS_E_MSGCALLBARRED),
	NoScSubscription = unchecked((int)SmsDll.SMS_E_NOSCSUBSCRIPTION),
	ScBusy = unchecked((int)SmsDll.SMS_E_SCBUSY),
	SvcNotSubscribed = unchecked((int)SmsDll.SMS_E_SVCNOTSUBSCRIBED),
	UnassignedNumber = unchecked((int)SmsDll.SMS_E_UNASSIGNEDNUMBER),
	UnknownScAddress = unchecked((int)SmsDll.SMS_E_UNKNOWNSCADDRESS),
	UnidentifiedSubscriber = unchecked((int)SmsDll.SMS_E_UNIDENTIFIEDSUBCRIBER),
	Misc = unchecked((int)SmsDll.SMS_E_MISC),
	Password = unchecked((int)SmsDll.SMS_E_PASSWORD),
	Sim = unchecked((int)SmsDll.SMS_E_SIM),
	NetworkAccess = unchecked((int)SmsDll.SMS_E_NETWORKACCESS),
	Network = unchecked((int)SmsDll.SMS_E_NETWORK),
	Mobile = unchecked((int)SmsDll.SMS_E_MOBILE),
	NetworkUnsupported = unchecked((int)SmsDll.SMS_E_NETWORKUNSUPPORTED),
	MobileUnsupported = unchecked((int)SmsDll.SMS_E_MOBILEUNSUPPORTED),
	BadParam = unchecked((int)SmsDll.SMS_E_BADPARAM),
	Storage = unchecked((int)SmsDll.SMS_E_STORAGE),
	Smsc = unchecked((int)SmsDll.SMS_E_SMSC),
	Destination = unchecked((int)SmsDll.SMS_E_DESTINATION),
	DestinationUnsupported = unchecked((int)SmsDll.SMS_E_DESTINATIONUNSUPPORTED),
	RadioUnavailable = unchecked((int)SmsDll.SMS_E_RADIOUNAVAILABLE)
	}

public class SmsException : ApplicationException
	{
	// Private field
	private SmsExceptionCode m_nCode;

	// Public read-only property
	public SmsExceptionCode Code { get { return m_nCode; } }

	// Public property override
	public override string Message 
		{ 
		get { 
			// Prints the enum name and the same bits as 8 hex digits, for example "SmsException:
			// InvalidProtocol (81FF0001)". For a code outside the enum, such as E_NOTIMPL from
			// SmsHandle.Open, the name part is the signed number -2147467263 and the hex part is
			// 80004001.
			return String.Format("SmsException: {0} ({1:X8})", m_nCode, (uint)m_nCode); 
			}
		}
	
	// Internal exception constructors
	internal SmsException(SmsExceptionCode nCode) 
		{ 
		m_nCode = nCode;
		}

	internal SmsException(uint hr) 
		{ 
		// Any HRESULT is accepted, and values not named in SmsExceptionCode are kept as they are
		// rather than rejected.
		m_nCode = (SmsExceptionCode)hr;
		}
	}
} // Galvira.Sms
