using System;


namespace Galvira.FinTS
{
	#region Message Constants

/// <summary>
/// Life cycle of a FinMessage.
/// </summary>
public enum FinMessageState
{
	Init							= 0,
	Signed							= 1,
	Sent							= 2,
	Done							= 3
}


/// <summary>
/// Outcome of FinMessage.EvaluateMessageResult.
/// </summary>
public enum FinMessageResult
{
	Success							= 0,
	Error							= 1,
	/// <summary>3916, 3932, 9932</summary>
	MustChangePin					= 2,
	/// <summary>9390: signature ID invalid; the program then drops system ID and signature ID.</summary>
	ErrorSignatureID				= 3,
	/// <summary>9955: invalid TAN process; the program then picks another TAN procedure.</summary>
	ErrorTanProcess					= 4,
	ErrorCustSysID					= 5,
	ErrorPin						= 6,
	/// <summary>HKVVB version error; the program retries with the other version.</summary>
	ErrorProcPrepVersion			= 7
}


/// <summary>
/// Role of the signer in HNSHK.  Values from 1000 are pseudo roles that are sent as 1 (issuer).
/// </summary>
public enum FinSignerRole
{
	SignerIsIssuer					= 1,
	SignerInitUserKey				= 1001,
	SignerSyncCustSysID				= 1002,
	SignerSyncSigID					= 1003
}


/// <summary>
/// Synchronisation mode of HKSYN (protocol codes).
/// </summary>
public enum FinSyncMode
{
	SyncCustSysID					= 0,
	SyncMsgNo						= 1,
	SyncSigID						= 2
}


/// <summary>
/// Operation mode of a crypto algorithm (FinTS protocol codes, written to HNSHK, HNVSK, HKSAK and HIISA).
/// </summary>
public enum FinOperationMode
{
	None							= 0,
	/// <summary>2: CBC, session key zero padded</summary>
	ZeroPad							= 2,
	ISO9796_1						= 16,
	ISO9796_2						= 17,
	PKCS1							= 18,
	/// <summary>999: retail MAC (DDV)</summary>
	DDV								= 999
}


/// <summary>
/// Time unit of a standing order, written as its character on the wire and in XML.
/// </summary>
public enum FinStoTimeUnit
{
	None							= 0,
	Month							= 'M',
	Week							= 'W'
}

	#endregion // Message Constants


	#region Exception Codes

public enum FinParseExceptionCode
{
	NoData							= 0,
	NoHNHBK							= 1,
	NoHNHBS							= 2,
	WrongHNHBS						= 3,
	WrongMsgLen						= 4,
	BadHNVSD						= 5,
	BadSegment						= 6,
	BadBinaryData					= 7,
	SegmentTooLong					= 8
}


public enum FinTransmogrifierExceptionCode
{
	BadSyntax						= 0,
	SegmentMismatch					= 1,
	TooFewElements					= 2,
	TooManyElements					= 3,
	ElementTooShort					= 4,
	ElementTooLong					= 5,
	ElementFormat					= 6,
	SyntaxElementFormatUnknown		= 7
}


public enum FinSecurityExceptionCode
{
	Error							= 0,
	SmartCardFailure				= 1,
	BrokenKeyFile					= 2,
	SignatureVerifyFailure			= 3,
	DecryptFailure					= 4,
	BadSessionKey					= 5,
	IncompleteSecurityMedia			= 6,
	OurKeyError						= 7,
	BankKeyError					= 8
}

	#endregion // Exception Codes


	#region Security Constants

/// <summary>
/// Key types; the values are the key IDs that the media store.
/// </summary>
public enum FinSecureKeyType
{
	UserCipheringKey				= 1,
	UserAuthenticationKey			= 2,
	UserSignatureKey				= 3,
	TempCipheringKey				= 4,
	TempAuthenticationKey			= 5,
	BankCipheringKey				= 6,
	BankAuthenticationKey			= 7
}


/// <summary>
/// Key states in ascending order: a key may only be raised (Null &lt; New &lt; Passive &lt; Active).
/// </summary>
public enum FinSecureKeyState
{
	Null							= 0,
	New								= 1,
	Revised							= 2,
	Passive							= 3,
	PendingRecheck					= 4,
	Active							= 5
}


/// <summary>
/// Kind of security medium.  The values are those of the program's OnlineContactSecurityMediaType
/// (TanList, KeyFile, SmartCard, Certgate), which casts it.
/// </summary>
public enum FinSecurityMediaType
{
	Pin								= 0,
	KeyFile							= 1,
	SmartCard						= 2,
	Certgate						= 3
}


public enum FinSecurityMediaState
{
	Null							= 0,
	Selected						= 1,
	Authenticated					= 2
}


[Flags]
public enum FinSecurityMediaCaps
{
	CanCreate						= 0x0001,
	CanStoreContact					= 0x0002,
	CanStoreBankKeys				= 0x0004,
	CanGenerateUserKeys				= 0x0008,
	CanUpdateUserKeys				= 0x0010,
	CanChangeUserKeys				= 0x0020,
	CanVerifyEncrypt				= 0x0040
}


[Flags]
public enum FinSecurityMediaPassphraseFlags
{
	None							= 0x0000,
	CanChange						= 0x0001,
	UserNameRequired				= 0x0002,
	Numeric							= 0x0004,
	AdminPinRequired				= 0x0008
}

	#endregion // Security Constants


/// <summary>
/// A yes/no value that may be unknown.
/// </summary>
public enum TriBool
{
	Unknown							= -1,
	False							= 0,
	True							= 1
}
}
