/*
 * Declares the shared integer codes for dialog kinds and states, hash, encryption and compression
 * mechanisms, communication services and their failures, languages, authentication outcomes, bank
 * signature checks, remittance cost bearers and exchange-rate quality. FinDialogType members are
 * single bits that combine with | into group masks; the other enums are plain codes compared by
 * value.
 */
using System;


namespace Galvira.FinTS
{
	#region Dialog Constants

/// <summary>
/// Dialog types
/// </summary>
public enum FinDialogType
{
	None							= 0x0000,
	Standard						= 0x0001,
	Anonymous						= 0x0002,
	/// <summary>
	/// C# lets this name members declared further down; the value is 0x0002 | 0x0020 | 0x0080 |
	/// 0x0400 = 0x04A2, so masking a dialog type with it is non-zero for any of those four kinds.
	/// </summary>
	AnyAnonymous					= Anonymous | RequestCommSettings | InitBankKey | KeyBlockAnon,
	SyncCustSysID					= 0x0004,
	SyncMsgNo						= 0x0008,
	SyncSigID						= 0x0010,
	RequestCommSettings				= 0x0020,

	KeyChange						= 0x0040,
	InitBankKey						= 0x0080,
	InitUserKey						= 0x0100,
	KeyBlock						= 0x0200,
	KeyBlockAnon					= 0x0400,
	/// <summary>
	/// The seven flags sum to 0x0001 + 0x0004 + 0x0008 + 0x0010 + 0x0040 + 0x0100 + 0x0200 =
	/// 0x035D; AnySigned combines the same seven flags and so has the same value.
	/// </summary>
	AnyEncrypted					= Standard | SyncCustSysID | SyncMsgNo | SyncSigID | KeyChange | InitUserKey | KeyBlock,
	AnySigned						= Standard | SyncCustSysID | SyncMsgNo | SyncSigID | KeyChange | InitUserKey | KeyBlock,
}


/// <summary>
/// Dialog states
/// </summary>
public enum FinDialogState
{
	Idle							= 0,
	Online							= 1,
	Disposed						= 2
}


/// <summary>
/// Integrity mechanism IDs
/// </summary>
public enum FinHash
{
	None							= 0,
    Sha1							= 1,
	RipeMD160						= 999,
}


/// <summary>
/// Encryption mechanism IDs
/// </summary>
public enum FinEncryption
{
	None							= 0,
    TrippleDES						= 4,
	PlainText						= 998,
}


/// <summary>
/// Compression mechanism IDs
/// </summary>
public enum FinCompression
{
	None							= 0
}
	#endregion // Dialog Constants


	#region Communication Service Constants

/// <summary>
/// Communication Service ID
/// </summary>
public enum FinCommService
{
	Null							= 0,
	BtxFif							= 1,
	TcpIp							= 2,
	Https							= 3
}


/// <summary>
/// Communication Service State
/// </summary>
public enum FinCommServiceState
{
	Disconnected					= 0,
	Connected						= 1,
	Error							= 2
}


/// <summary>
/// Exception codes of exception class FinCommServiceException.
/// </summary>
public enum FinCommServiceExceptionCode
{
	BadCommAddress					= 0,
	BadCommAddressSuffix			= 1,
	ConnectFailure					= 2,
	ConnectionClosed				= 3,
	ProtocolError					= 4,
	Timeout							= 5,
	CompressError					= 6,
	DecompressError					= 7
}
	#endregion // Communication Service Constants


	#region Banking Constants

/// <summary>
/// Language IDs
/// </summary>
public enum FinLanguage
{
	Default							= 0,
	German							= 1,
	English							= 2,
	French							= 3,
}

/// <summary>
/// Success is zero and every other outcome is negative, so any result below zero means
/// authentication did not succeed; the four WrongPassphrase...TriesLeft values are produced from
/// card status words by FinZkaSigApiFake._CheckSW.
/// </summary>
public enum FinAuthenticateResult
{
	Success							= 0,
	BadSecurityMediaID				= -1,
	NoSecurityMedia					= -2,
	WrongSecurityMedia				= -3,
	WrongPassphrase					= -4,
	WrongPassphraseNoTriesLeft		= -5,
	WrongPassphraseOneTryLeft		= -6,
	WrongPassphraseTwoTriesLeft		= -7,
	WrongPassphraseThreeTriesLeft	= -8,
	MediaBlocked					= -9,
	NoPassphrase					= -10,
	BadPassphrase					= -11,
	InitPassphraseFailed			= -12,
	MustChangePassphrase			= -13,
	UserNameRequired				= -14,
	AuthenticateSecureNotSupported	= -15,
	Cancelled						= -16
}


public enum FinMessageBankSignature
{
	Null							= 0,
	None							= 1,
	Verified						= 2,
	TentativelyVerified				= 3,
	BankKeyNotFound					= 4,
	VerifyFailed					= 5,
	DummySignature					= 6,
}

/// <summary>
/// No member is zero, so a default-initialised field of this type holds a value that matches none
/// of the names.
/// </summary>
public enum FinIntRemittCostBearer
{
	OUR								= 1,
	SHA								= 2,
	BEN								= 3
}

public enum FinExchRateQuality
{
	Unknown							= 0,
	Delayed							= 1,
	Realtime						= 2
}
	#endregion // Banking Constants
}
