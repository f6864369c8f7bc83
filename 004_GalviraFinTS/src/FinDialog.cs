/*
 * Drives one FinTS dialog with a bank server for a single contact, from the opening message
 * through any number of order exchanges to the closing message. The dialog moves from Idle to
 * Online when InitDialog builds and sends the opening message. It returns to Idle on termination,
 * on cancellation, on a security failure while parsing a response, or when a response carries
 * status 9800. Each outgoing message that gets signed goes through _Sign, using either a key from
 * the contact's security media or the PIN and TAN held for the dialog. Every send goes through
 * _InternalExecuteMessage, which connects on demand, times the round trip and parses the reply.
 * Replies are then searched for the dialog ID, bank notices, bank and user parameter data, bank
 * keys, user key states and the customer system ID, most of which are written back into the
 * contact.
 */
using System;
using System.Reflection;
using Galvira.Crypto;

namespace Galvira.FinTS
{
	////////////////////////////////////////////////////////////////////
	// class FinDialog (public, sealed)
	////////////////////////////////////////////////////////////////////

	public sealed class FinDialog : IDisposable
	{
		// private data
		private string				m_sProductName;
		private string				m_sProductVersion;

		/// <summary>
		/// The contact supplies addresses, codes, keys and settings, and receives the parameter
		/// data, keys and customer system ID that responses carry.
		/// </summary>
		private FinContact			m_aContact;
		/// <summary>
		/// Created by the contact unless a caller passes one in; _InternalExecuteMessage connects
		/// it lazily, and it is disconnected when the dialog ends.
		/// </summary>
		private IFinCommService		m_aCommService;
		/// <summary>
		/// Only handed to the comm service on each connect; this class does not use it otherwise.
		/// </summary>
		private IFinFilter			m_aFilter;

		/// <summary>
		/// Set to "0" by InitDialog and replaced by the server's dialog ID after the first
		/// response; HKEND sends it back to close the dialog.
		/// </summary>
		private string				m_sDialogID;
		private FinDialogType		m_nDialogType;
		/// <summary>
		/// Idle until InitDialog has built its message, then Online for the life of the dialog;
		/// every send path requires Online.
		/// </summary>
		private FinDialogState		m_nDialogState;

		private string				m_sCustID;
		/// <summary>
		/// Chosen in InitDialog: None unless the dialog type has an encrypted flag, then TrippleDES
		/// for RDH or DDV contacts and PlainText for the rest.
		/// </summary>
		private FinEncryption		m_nEncryption;

		/// <summary>
		/// Taken from the contact, or 220 when the contact gives 0; values of 300 and above switch
		/// segment versions and element layouts in the builders below.
		/// </summary>
		private int					m_nFinTSVersion;
		/// <summary>
		/// Version number of the HKVVB segment; defaults to 3 for FinTS version 300 and above,
		/// otherwise 2.
		/// </summary>
		private int					m_nHkvvbVersion;
		private FinLanguage			m_nLanguage;
		private int					m_nResponseTimeout;
		/// <summary>
		/// Reset to 1 when a dialog opens and incremented after each response has been parsed and
		/// processed.
		/// </summary>
		private int					m_nNextMsgNo;
		/// <summary>
		/// Collects HIKIM segments from responses, both orphan ones and those inside the HKVVB
		/// order; cleared when a new dialog opens.
		/// </summary>
		private FinSegments			m_aBankNotices	= new FinSegments();

		/// <summary>
		/// Environment.TickCount snapshots for the last call: on entry, just before sending, just
		/// after receiving and on return; GetPerformanceInfo subtracts neighbouring pairs.
		/// </summary>
		private int					m_nCalledTickCount		= 0;
		private int					m_nSentTickCount		= 0;
		private int					m_nReceivedTickCount	= 0;
		private int					m_nReturnedTickCount	= 0;

		/// <summary>
		/// At most one of these carries the signing credential. InitDialog sets the key when the
		/// contact has security media and the PIN otherwise, and both are cleared whenever the
		/// dialog drops back to Idle.
		/// </summary>
		private FinSecureKey		m_aAuthKey;
		private string				m_sPin;

		////////////////////////////////////////////////////////////////
		// construction and destruction
		////////////////////////////////////////////////////////////////

		public FinDialog ( FinContact aContact )
		{
			if ( aContact == null )
			{
				throw new ArgumentNullException ();
			}

			m_aContact		= aContact;
			m_aCommService	= aContact.CreateCommService ();
			m_aFilter		= aContact.CreateFilter ();

			// _InitDefaults must run after m_aContact is set because it reads the contact's
			// settings.
			_InitDefaults		();
			// GetCallingAssembly yields the client program's assembly, whose name becomes part of
			// the product name sent in HKVVB.
			_InitProductInfo	( Assembly.GetCallingAssembly  () ,
								  Assembly.GetExecutingAssembly () );
		}

		////////////////////////////////////////////////////////////////

		public FinDialog ( FinContact		aContact ,
						   IFinCommService	aCommService ,
						   IFinFilter		aFilter    )
		{
			if ( aContact == null )
			{
				throw new ArgumentNullException ();
			}

			m_aContact		= aContact;

			// A null comm service or filter falls back to the one the contact creates, so callers
			// can override either one independently.
			if ( aCommService == null )
			     m_aCommService = aContact.CreateCommService ();
			else m_aCommService = aCommService;

			if ( aFilter == null )
			     m_aFilter = aContact.CreateFilter ();
			else m_aFilter = aFilter;

			_InitDefaults		();
			_InitProductInfo	( Assembly.GetCallingAssembly  () ,
								  Assembly.GetExecutingAssembly () );
		}

		////////////////////////////////////////////////////////////////

		// this method is required by IDisposable interface
		public void Dispose ()
		{
			// Only a live dialog is cancelled; no closing message is sent, the connection is just
			// dropped through CancelDialog.
			if ( m_nDialogState == FinDialogState.Online )
			{
				CancelDialog ();
			}
		}

		////////////////////////////////////////////////////////////////
		// public properties
		////////////////////////////////////////////////////////////////

		public FinContact Contact
		{
			get
			{
				return m_aContact;
			}
		}

		////////////////////////////////////////////////////////////////

		public IFinCommService CommService
		{
			get
			{
				return m_aCommService;
			}
		}

		////////////////////////////////////////////////////////////////

		public IFinFilter Filter
		{
			get
			{
				return m_aFilter;
			}
		}

		////////////////////////////////////////////////////////////////

		public string DialogID
		{
			get
			{
				return m_sDialogID;
			}
		}

		////////////////////////////////////////////////////////////////

		public FinDialogType DialogType
		{
			get
			{
				return m_nDialogType;
			}
		}

		////////////////////////////////////////////////////////////////

		public FinDialogState State
		{
			get
			{
				return m_nDialogState;
			}
		}

		////////////////////////////////////////////////////////////////

		public string CustID
		{
			get
			{
				return m_sCustID;
			}
		}

		////////////////////////////////////////////////////////////////

		public FinEncryption Encryption
		{
			get
			{
				return m_nEncryption;
			}
		}

		////////////////////////////////////////////////////////////////

		public FinLanguage Language
		{
			get
			{
				return m_nLanguage;
			}
			set
			{
				// The language goes into the HKVVB segment built when a dialog opens, so it may
				// only change while no dialog is Online.
				if ( m_nDialogState == FinDialogState.Online )
				{
					throw new InvalidOperationException
					(
						"set_Language: Cannot set when Online."
					);
				}
				m_nLanguage = value;
			}
		}

		////////////////////////////////////////////////////////////////

		public int ResponseTimeout
		{
			get
			{
				return m_nResponseTimeout;
			}
			set
			{
				// Handed to SendReceive on every exchange; zero and negative values are refused.
				if ( value <= 0 )
				{
					throw new ArgumentOutOfRangeException ();
				}
				m_nResponseTimeout = value;
			}
		}

		////////////////////////////////////////////////////////////////

		public int NextMsgNo
		{
			get
			{
				return m_nNextMsgNo;
			}
		}

		////////////////////////////////////////////////////////////////

		public FinSegments BankNotices
		{
			get
			{
				return m_aBankNotices;
			}
		}

		////////////////////////////////////////////////////////////////

		public int FinTSVersion
		{
			get
			{
				return m_nFinTSVersion;
			}
		}

		////////////////////////////////////////////////////////////////

		public int ProcPreparationVersion
		{
			get
			{
				return m_nHkvvbVersion;
			}
			set
			{
				// Used as the HKVVB segment version at dialog start, so it is locked while Online.
				if ( value <= 0 )
				{
					throw new ArgumentOutOfRangeException ();
				}
				if ( m_nDialogState == FinDialogState.Online )
				{
					throw new InvalidOperationException
					(
						"set_ProcPreparationVersion: Cannot set when Online."
					);
				}
				m_nHkvvbVersion = value;
			}
		}

		////////////////////////////////////////////////////////////////

		public string ProductName
		{
			get
			{
				return m_sProductName;
			}
			set
			{
				if ( value == null )
				{
					throw new ArgumentNullException ();
				}
				// Product name and version are sent in HKVVB; names up to 25 characters and
				// versions up to 5 are accepted, and both are locked while Online.
				if ( value.Length > 25 )
				{
					throw new ArgumentException ();
				}
				if ( m_nDialogState == FinDialogState.Online )
				{
					throw new InvalidOperationException
					(
						"set_ProductName: Cannot set when Online."
					);
				}
				m_sProductName = value;
			}
		}

		////////////////////////////////////////////////////////////////

		public string ProductVersion
		{
			get
			{
				return m_sProductVersion;
			}
			set
			{
				if ( value == null )
				{
					throw new ArgumentNullException ();
				}
				if ( value.Length > 5 )
				{
					throw new ArgumentException ();
				}
				if ( m_nDialogState == FinDialogState.Online )
				{
					throw new InvalidOperationException
					(
						"set_ProductVersion: Cannot set when Online."
					);
				}
				m_sProductVersion = value;
			}
		}

		////////////////////////////////////////////////////////////////

		public void GetPerformanceInfo ( out int nSetup    ,
										 out int nResponse ,
										 out int nProcess  )
		{
			// Example: entry at 1000, sent at 1050, received at 1800 and returned at 1820 gives
			// setup 50, response 750 and process 20. The values only make sense after a call has
			// returned normally, because the later snapshots stay 0 otherwise. When ExecuteOrder
			// loops, the sent and received stamps belong to the last exchange, so earlier round
			// trips count as setup.
			nSetup    = m_nSentTickCount     - m_nCalledTickCount;
			nResponse = m_nReceivedTickCount - m_nSentTickCount;
			nProcess  = m_nReturnedTickCount - m_nReceivedTickCount;
		}

		////////////////////////////////////////////////////////////////
		// public methods
		////////////////////////////////////////////////////////////////

		public FinMessage InitDialog ( FinDialogType	nDialogType ,
									   string			sCustID ,
									   string			sPin ,
									   string			sTan )
		{
			// A given customer ID must be 1 to 30 characters long; null lets the code below pick
			// one from the dialog type or the contact.
			if ( sCustID != null )
			{
				if ( sCustID.Length == 0  ||  sCustID.Length > 30 )
				{
					throw new ArgumentOutOfRangeException ();
				}
			}

			if ( m_nDialogState == FinDialogState.Disposed )
			{
				throw new ObjectDisposedException ( "FinDialog" );
			}

			// A new dialog starts only from Idle; an Online dialog must be terminated or cancelled
			// first.
			if ( m_nDialogState != FinDialogState.Idle )
			{
				throw new InvalidOperationException
				(
					"Authenticate: FinDialog must be Idle!"
				);
			}

			IFinSecurityMedia media = m_aContact.SecurityMedia;

			// With security media, the signing key comes from the media, which must already be
			// authenticated, and a PIN or TAN is refused; 999 is passed as both key number and
			// version.
			if ( media != null )
			{
				if ( media.State != FinSecurityMediaState.Authenticated )
				{
					throw new InvalidOperationException
					(
						"InitDialog: SecurityMedia not Authenticated!"
					);
				}

				if ( sPin != null  ||  sTan != null )
				{
					throw new InvalidOperationException
					(
						"InitDialog: No PIN or TAN with SecurityMedia."
					);
				}

				m_aAuthKey	= media.ObtainKey
				(
					m_aContact							,
					FinSecureKeyType.UserAuthenticationKey	,
					999									,
					999
				);
				m_sPin		= null;
			}
			else
			{
				// Without media, a PIN is required unless the dialog type carries an anonymous
				// flag; the PIN is kept for _Sign until the dialog ends.
				if ( (nDialogType & FinDialogType.AnyAnonymous) == 0 )
				{
					if ( sPin == null )
					{
						throw new InvalidOperationException
						(
							"InitDialog: PIN required!"
						);
					}
				}
				m_aAuthKey	= null;
				m_sPin		= sPin;
			}

			m_nCalledTickCount		= Environment.TickCount;
			m_nSentTickCount		= 0;
			m_nReceivedTickCount	= 0;
			m_nReturnedTickCount	= 0;

			m_nDialogType = nDialogType;
			m_nEncryption = FinEncryption.None;

			if ( (m_nDialogType & FinDialogType.AnyEncrypted) != 0 )
			{
				if ( m_aContact.IsRDH  || 
					 m_aContact.IsDDV )
				{
					m_nEncryption = FinEncryption.TrippleDES;
				}
				else
				{
					m_nEncryption = FinEncryption.PlainText;
				}
			}

			// An explicit customer ID wins. Anonymous dialogs use a fixed ID. All others take the
			// contact's DefaultCustID setting and fall back to its user ID when that setting is
			// missing or empty.
			if (  sCustID != null  &&	sCustID.Length > 0 )
			{
				m_sCustID = sCustID;
			}
			else if ( (m_nDialogType & FinDialogType.AnyAnonymous) != 0 )
			{
				m_sCustID = "9999999999";
			}
			else
			{
				m_sCustID = m_aContact[ "DefaultCustID" ];
				if ( m_sCustID == null  ||  m_sCustID.Length == 0 )
				{
					m_sCustID = m_aContact.UserID;
				}
			}

			// Identified types send HKIDN and HKVVB, add HKISA requests for known bank keys on RDH
			// contacts, and sign. Anonymous types send only HKIDN and HKVVB, unsigned.
			// Synchronisation types also add an HKSYN with their mode and sign with a matching
			// signer role.
			FinMessage message = new FinMessage ( m_nFinTSVersion );

			switch ( m_nDialogType )
			{
				case FinDialogType.Standard:
				case FinDialogType.KeyChange:
				case FinDialogType.KeyBlock:
					message.AddOrderSegment ( _CreateHKIDN  () );
					message.AddOrderSegment ( _CreateHKVVB  () );
					_AddObligatoryHKISA ( message );
					_Sign               ( message ,
										  FinSignerRole.SignerIsIssuer ,
										  sTan );
					break;

				case FinDialogType.Anonymous:
				case FinDialogType.RequestCommSettings:
				case FinDialogType.KeyBlockAnon:
					message.AddOrderSegment ( _CreateHKIDN  () );
					message.AddOrderSegment ( _CreateHKVVB  () );
					break;

				case FinDialogType.SyncCustSysID:
					// The contact's customer system ID is cleared so that a new one can be taken
					// from the HKSYN response; _CreateHKIDN sends "0" for this type in any case.
					m_aContact.CustSysID = null;
					message.AddOrderSegment ( _CreateHKIDN  () );
					message.AddOrderSegment ( _CreateHKVVB  () );
					_AddObligatoryHKISA ( message );
					message.AddOrderSegment ( _CreateHKSYN  ( FinSyncMode.SyncCustSysID ) );
					_Sign               ( message ,
										  FinSignerRole.SignerSyncCustSysID ,
										  sTan );
					break;

				case FinDialogType.SyncMsgNo:
					message.AddOrderSegment ( _CreateHKIDN  () );
					message.AddOrderSegment ( _CreateHKVVB  () );
					_AddObligatoryHKISA ( message );
					message.AddOrderSegment ( _CreateHKSYN  ( FinSyncMode.SyncMsgNo ) );
					_Sign               ( message ,
										  FinSignerRole.SignerIsIssuer ,
										  sTan );
					break;

				case FinDialogType.SyncSigID:
					message.AddOrderSegment ( _CreateHKIDN  () );
					message.AddOrderSegment ( _CreateHKVVB  () );
					_AddObligatoryHKISA ( message );
					message.AddOrderSegment ( _CreateHKSYN  ( FinSyncMode.SyncSigID ) );
					_Sign               ( message ,
										  FinSignerRole.SignerSyncSigID ,
										  sTan );
					break;

				// Bank key initialisation asks for both bank keys by a placeholder name built in
				// _CreateInitHKISA and is sent unsigned.
				case FinDialogType.InitBankKey:
					message.AddOrderSegment ( _CreateHKIDN      () );
					message.AddOrderSegment ( _CreateHKVVB      () );
					message.AddOrderSegment ( _CreateInitHKISA  ( FinSecureKeyType.BankAuthenticationKey ) );
					message.AddOrderSegment ( _CreateInitHKISA  ( FinSecureKeyType.BankCipheringKey ) );
					break;

				case FinDialogType.InitUserKey:
					// User key initialisation sends the authentication key obtained above and a
					// ciphering key from the same media, each in its own HKSAK, without HKVVB;
					// this path relies on the contact having security media.
					FinSecureKey cipheringKey = m_aContact.SecurityMedia.ObtainKey ( m_aContact ,
														FinSecureKeyType.UserCipheringKey ,
														999 ,
														999 );
					message.AddOrderSegment ( _CreateHKIDN      () );
					message.AddOrderSegment ( _CreateHKSAK      ( m_aAuthKey ) );
					message.AddOrderSegment ( _CreateHKSAK      ( cipheringKey ) );
					_Sign ( message ,
							FinSignerRole.SignerInitUserKey ,
							sTan );
					break;

				default:
					throw new ArgumentException ( "Unknown FinDialogType!" );
			}

			// Dialog ID "0" marks a dialog the server has not yet answered; _ProcessRespMsg
			// replaces it with the server's ID from the first response.
			m_sDialogID			= "0";
			m_nNextMsgNo		= 1;
			m_aBankNotices.Clear ();

			// The state becomes Online before the exchange, so _InternalExecuteMessage can drop it
			// back to Idle on a security failure or status 9800, and a dialog left Online by a
			// failed exchange can still be cancelled.
			m_nDialogState		= FinDialogState.Online;

			_InternalExecuteMessage ( message ); // munch on the server
			m_nReturnedTickCount = Environment.TickCount;

			// The returned message holds the parsed response, which callers inspect for status.
			return message;
		}

		////////////////////////////////////////////////////////////////

		public void  ExecuteMessage ( FinMessage aMessage )
		{
			if ( aMessage == null )
			{
				throw new ArgumentNullException ();
			}

			if ( m_nDialogState == FinDialogState.Disposed )
			{
				throw new ObjectDisposedException ( "FinDialog" );
			}

			if ( m_nDialogState != FinDialogState.Online )
			{
				throw new InvalidOperationException
				(
					"ExecuteMessage: Must be Online."
				);
			}

			// A caller-built message is sent as is; it is not signed here.
			m_nCalledTickCount		= Environment.TickCount;
			m_nSentTickCount		= 0;
			m_nReceivedTickCount	= 0;
			m_nReturnedTickCount	= 0;
			_InternalExecuteMessage ( aMessage ); // munch on the server
			m_nReturnedTickCount	= Environment.TickCount;
		}

		////////////////////////////////////////////////////////////////

		public FinMessage ExecuteSegment ( FinSegment	aSegment ,
										   string		sTan )
		{
			if ( aSegment == null )
			{
				throw new ArgumentNullException ();
			}

			if ( m_nDialogState == FinDialogState.Disposed )
			{
				throw new ObjectDisposedException ( "FinDialog" );
			}

			if ( m_nDialogState != FinDialogState.Online )
			{
				throw new InvalidOperationException
				(
					"ExecuteSegment: Must be Online."
				);
			}

			// A TAN is refused unless the contact uses PIN/TAN security.
			if ( !m_aContact.IsPinTan )
			{
				if ( sTan != null )
				{
					throw new InvalidOperationException
					(
						"ExecuteSegment: Must only supply TAN when PIN/TAN security is used."
					);
				}
			}

			m_nCalledTickCount		= Environment.TickCount;
			m_nSentTickCount		= 0;
			m_nReceivedTickCount	= 0;
			m_nReturnedTickCount	= 0;

			// Only Standard dialogs sign the wrapped segment; other dialog types send it unsigned.
			FinMessage message = new FinMessage ( m_nFinTSVersion );
			message.AddOrderSegment ( aSegment );
			if ( m_nDialogType == FinDialogType.Standard )
			{
				_Sign               ( message ,
									  FinSignerRole.SignerIsIssuer ,
									  sTan );
			}

			_InternalExecuteMessage ( message ); // munch on the server

			m_nReturnedTickCount = Environment.TickCount;
			return message;
		}

		////////////////////////////////////////////////////////////////

		public FinMessage ExecuteOrder ( FinOrder	aOrder ,
										 string		sTan )
		{
			if ( aOrder == null )
			{
				throw new ArgumentNullException ();
			}

			if ( m_nDialogState == FinDialogState.Disposed )
			{
				throw new ObjectDisposedException ( "FinDialog" );
			}

			if ( m_nDialogState != FinDialogState.Online )
			{
				throw new InvalidOperationException
				(
					"ExecuteOrder: Must be Online."
				);
			}

			if ( !m_aContact.IsPinTan )
			{
				if ( sTan != null )
				{
					throw new InvalidOperationException
					(
						"ExecuteOrder: Must only supply TAN when PIN/TAN security is used."
					);
				}
			}

			m_nCalledTickCount		= Environment.TickCount;
			m_nSentTickCount		= 0;
			m_nReceivedTickCount	= 0;
			m_nReturnedTickCount	= 0;

			FinMessage message;

			// Each pass builds a fresh message for the same order and sends it. The loop repeats
			// while no TAN was given, the response succeeded and the order asks to run again. The
			// last message is the one returned.
			do
			{
				message = new FinMessage ( m_nFinTSVersion );
				message.AddOrder        ( aOrder );
				if ( m_nDialogType == FinDialogType.Standard )
				{
					_Sign               ( message ,
										  FinSignerRole.SignerIsIssuer ,
										  sTan );
				}

				_InternalExecuteMessage ( message ); // munch on the server
			}
			while ( sTan == null  &&
					message.StatusSegment.Success  &&
					aOrder.ExecuteAgain () );

			// SetExecuted is called once after the loop, whatever the last status was.
			aOrder.SetExecuted ();
			m_nReturnedTickCount = Environment.TickCount;
			return message;
		}

		////////////////////////////////////////////////////////////////

		public FinMessage ExecuteOrderWithTanInfo
		(
			FinOrder			aOrder ,
			ref FinTanInfo		aTanInfo ,
			out FinChallengeInfo aChallengeInfo
		)
		{
			if ( aOrder == null  ||  aTanInfo == null )
			{
				throw new ArgumentNullException ();
			}

			if ( m_nDialogState == FinDialogState.Disposed )
			{
				throw new ObjectDisposedException ( "FinDialog" );
			}

			if ( m_nDialogState != FinDialogState.Online )
			{
				throw new InvalidOperationException
				(
					"ExecuteOrderWithTanInfo: Must be Online."
				);
			}

			// The TAN info path requires PIN/TAN security and a security function from 900 to 997,
			// the range the error text ties to iTAN.
			if ( !m_aContact.IsPinTan )
			{
				throw new InvalidOperationException
				(
					"ExecuteOrderWithTanInfo: Contact must use PIN/TAN security!"
				);
			}

			if ( m_aContact.SecurityFunction < 900  ||
				 m_aContact.SecurityFunction > 997 )
			{
				throw new InvalidOperationException
				(
					"ExecuteOrderWithTanInfo: SecurityFunction in Contact does not indicate iTAN!"
				);
			}

			m_nCalledTickCount		= Environment.TickCount;
			m_nSentTickCount		= 0;
			m_nReceivedTickCount	= 0;
			m_nReturnedTickCount	= 0;

			FinMessage message = new FinMessage ( m_nFinTSVersion );
			// The TAN order comes from the bank parameter data's TAN builder and travels in the
			// same message as the order; the message is signed with no TAN.
			FinTan     aTan    = m_aContact.BPD.TanBuilder.Build ( null ,
																   4 ,
																   aTanInfo ,
																   false );
			message.AddOrder       ( aOrder );
			message.AddOrder       ( aTan );
			_Sign                  ( message ,
									 FinSignerRole.SignerIsIssuer ,
									 null );

			_InternalExecuteMessage ( message );

			aOrder.SetExecuted      ();
			aTan.SetExecuted        ();

			// After the exchange, the caller's TAN info is replaced by the one the TAN order now
			// holds, and the challenge data from the TAN order is handed out.
			aTanInfo                = aTan.TanInfo;
			aChallengeInfo          = aTan.ChallengeInfo;

			m_nReturnedTickCount = Environment.TickCount;
			return message;
		}

		////////////////////////////////////////////////////////////////

		public FinMessage  TermDialog ()
		{
			if ( m_nDialogState == FinDialogState.Disposed )
			{
				throw new ObjectDisposedException ( "FinDialog" );
			}

			if ( m_nDialogState != FinDialogState.Online )
			{
				throw new InvalidOperationException
				(
					"TermDialog: Must be Online."
				);
			}

			// The HKEND exchange and disconnect run inside a catch-all, so the dialog always
			// returns to Idle and drops its credentials even if the server or connection fails,
			// and the message is still returned. HKEND is signed only when the dialog type has an
			// encrypted or signed flag.
			FinMessage message = null;

			m_nCalledTickCount		= Environment.TickCount;
			m_nSentTickCount		= 0;
			m_nReceivedTickCount	= 0;
			m_nReturnedTickCount	= 0;

			if ( m_nDialogState == FinDialogState.Online )
			{
				try
				{
					message = new FinMessage ( m_nFinTSVersion );
					message.AddOrderSegment ( _CreateHKEND () );
					if ( (m_nDialogType & (FinDialogType.AnyEncrypted |
								FinDialogType.AnySigned)) != 0 )
					{
						_Sign               ( message ,
											  FinSignerRole.SignerIsIssuer ,
											  null );
					}

					_InternalExecuteMessage ( message ); // munch on the server

					if ( m_aCommService.State == FinCommServiceState.Connected )
					{
						m_aCommService.Disconnect ();
					}
				}
				catch
				{
				}
				m_nDialogState	= FinDialogState.Idle;
				m_aAuthKey		= null;
				m_sPin			= null;
			}

			m_nReturnedTickCount = Environment.TickCount;
			return message;
		}

		////////////////////////////////////////////////////////////////

		public void CancelDialog ()
		{
			if ( m_nDialogState == FinDialogState.Disposed )
			{
				throw new ObjectDisposedException ( "FinDialog" );
			}

			// Cancelling sends nothing: it drops the connection, ignoring disconnect errors, and
			// forgets credentials; from Idle it does nothing.
			if ( m_nDialogState == FinDialogState.Online )
			{
				if ( m_aCommService.State == FinCommServiceState.Connected )
				{
					try
					{
						m_aCommService.Disconnect ();
					}
					catch
					{
					}
				}
				m_nDialogState	= FinDialogState.Idle;
				m_aAuthKey		= null;
				m_sPin			= null;
			}
		}

		////////////////////////////////////////////////////////////////

		public void ChangePin ( string sNewPin )
		{
			if ( m_nDialogState == FinDialogState.Disposed )
			{
				throw new ObjectDisposedException ( "FinDialog" );
			}

			// Takes effect for the next message signed with a PIN; _Sign ignores it while a media
			// key is held.
			m_sPin = sNewPin;
		}

		////////////////////////////////////////////////////////////////
		// private methods
		////////////////////////////////////////////////////////////////

		private void _InitDefaults ()
		{
			// Contact settings are strings parsed with Int32.Parse, so a non-numeric value throws
			// FormatException out of the constructor; missing settings fall back to defaults.
			string sLanguage =	m_aContact [ "DefaultLanguage" ];
			if ( sLanguage == null )
			{
				m_nLanguage = FinLanguage.Default;
			}
			else
			{
				m_nLanguage = (FinLanguage) Int32.Parse ( sLanguage );
			}

			string sTimeout = m_aContact [ "DefaultResponseTimeout" ];
			if ( sTimeout == null )
			{
				m_nResponseTimeout = 120000;
			}
			else
			{
				m_nResponseTimeout = Int32.Parse ( sTimeout );
			}

			m_nFinTSVersion		= m_aContact.FinTSVersion;
			if (  m_nFinTSVersion == 0 )
			{
				m_nFinTSVersion = 220;
			}

			// Example: FinTS version 300 with no ProcPreparationVersion setting gives HKVVB
			// version 3; version 220 gives 2.
			string sVersion = m_aContact		[ "ProcPreparationVersion" ];
			if ( sVersion == null )
			{
				m_nHkvvbVersion = 
					(m_nFinTSVersion >= 300) ? 3 : 2;
			}
			else
			{
				m_nHkvvbVersion = Int32.Parse ( sVersion );
			}
		}

		////////////////////////////////////////////////////////////////

		private void _InitProductInfo
		(
			Assembly aClientAssembly ,
			Assembly aGalvira
		)
		{
			AssemblyName galviraName = aGalvira.GetName ();
			AssemblyName clientName    = aClientAssembly.GetName   ();

			Version galviraVersion   = galviraName.Version;

			// Example: a client assembly named "Banking" yields "SubFinTS/Banking". The prefix is
			// 9 characters, so client names over 16 characters are cut to keep the total at 25,
			// the limit the ProductName setter enforces. The version is this library's major and
			// minor number, for example "2.1".
			m_sProductName = "SubFinTS/" + clientName.Name; 
			if ( m_sProductName.Length > 25 )
			{
				m_sProductName = m_sProductName.Substring ( 0 , 25 );
			}

			m_sProductVersion = galviraVersion.Major.ToString () +
								"." +
								galviraVersion.Minor.ToString ();
		}

		////////////////////////////////////////////////////////////////

		private FinSegment _CreateHKIDN ()
		{
			// HKIDN carries country and bank code as parts of element 2 and the customer ID in
			// element 3. Elements 4 and 5 hold a customer system ID and status that depend on the
			// dialog type.
			FinSegment segment		= new FinSegment ( "HKIDN" , 2 );

			segment.SetStringElement ( 2 , 1 , m_aContact.CountryCode );
			segment.SetStringElement ( 2 , 2 , m_aContact.BankCode );
			segment.SetStringElement ( 3 , 1 , m_sCustID );

			if ( m_nDialogType == FinDialogType.InitUserKey )
			{
				segment.SetStringElement ( 4 , 1 , "0" );
				segment.SetStringElement ( 5 , 1 , "1" );
			}
			else if ( (m_nDialogType & FinDialogType.AnyAnonymous) != 0 )
			{
				segment.SetStringElement ( 4 , 1 , "0" );
				segment.SetStringElement ( 5 , 1 , "0" );
			}
			else
			{
				// Identified dialogs send the contact's status. A status of 0 or a SyncCustSysID
				// dialog sends "0" as the ID; otherwise the contact must already hold an ID from
				// an earlier sync.
				int    nCustSysStat	= m_aContact.CustSysStat;
				string sCustSysID	= m_aContact.CustSysID;

				if ( nCustSysStat == 0  ||
					 m_nDialogType == FinDialogType.SyncCustSysID )
				{
					sCustSysID = "0";
				}

				if ( sCustSysID == null )
				{
					throw new InvalidOperationException
					(
						"_CreateHKIDN: Required CustSysID is missing!"
					);
				}

				segment.SetStringElement  ( 4 , 1 , sCustSysID );
				segment.SetIntegerElement ( 5 , 1 , nCustSysStat );
			}

			return segment;
		}

		////////////////////////////////////////////////////////////////

		private FinSegment _CreateHKVVB ()
		{
			// HKVVB reports the BPD and UPD versions the contact already holds, plus language and
			// product data.
			FinSegment segment		= new FinSegment ( "HKVVB" , m_nHkvvbVersion );

			segment.SetIntegerElement ( 2 , 1 , m_aContact.BPDVersion );
			segment.SetIntegerElement ( 3 , 1 , m_aContact.UPDVersion );

			segment.SetIntegerElement ( 4 , 1 , (int)m_nLanguage );
			segment.SetStringElement  ( 5 , 1 , m_sProductName );
			segment.SetStringElement  ( 6 , 1 , m_sProductVersion );

			return segment;
		}

		////////////////////////////////////////////////////////////////

		private void _AddObligatoryHKISA ( FinMessage aMessage )
		{
			// 2.20s4, Appx.H, pg. 17 says:
			// We recommend requesting bank key changes by message in the same 
			// message as encrypted messages.

			if ( m_aContact.IsRDH )
			{
				// The ciphering key request comes first, then the authentication key; each is
				// added only if the contact already stores such a key, because HKISA names the
				// stored key.
				FinSecureKey bankKey = m_aContact.GetBankKey
				(
					FinSecureKeyType.BankCipheringKey
				);
				if ( bankKey != null )
				{
					aMessage.AddOrderSegment ( _CreateHKISA ( bankKey ) );
				}

				bankKey = m_aContact.GetBankKey
				(
					FinSecureKeyType.BankAuthenticationKey
				);
				if ( bankKey != null )
				{
					aMessage.AddOrderSegment ( _CreateHKISA ( bankKey ) );
				}
			}
		}

		////////////////////////////////////////////////////////////////

		private FinSegment _CreateHKISA ( FinSecureKey bankKey )
		{
			// Layout: two fixed elements sit at 2 and 3. From FinTS 300, a security procedure
			// element at 4 pushes the key name to 5; below 300 the key name is at 4. Example: with
			// version 220 the key name parts land in element 4.
			bool   xml			= (m_nFinTSVersion >= 300);
			int    i			= 2;
			FinSegment segment	= new FinSegment ( "HKISA" ,
												   (xml) ? 3 : 2 );

			segment.SetStringElement ( i++ , 1 , "2" );
			segment.SetStringElement ( i++ , 1 , "124" );

			if ( xml )
			{
				segment.SetStringElement ( i , 1 , m_aContact.SecurityProcCode );
				segment.SetIntegerElement ( i , 2 , m_aContact.SecurityProcVersion );
				i++;
			}

			segment.SetStringElement ( i , 1 , bankKey.CountryCode );
			segment.SetStringElement ( i , 2 , bankKey.BankCode );
			segment.SetStringElement ( i , 3 , bankKey.UserID );
			segment.SetStringElement ( i , 4 , bankKey.KeyTypeLetter );
			segment.SetIntegerElement( i , 5 , bankKey.KeyNumber );
			segment.SetIntegerElement( i , 6 , bankKey.KeyVersion );

			return segment;
		}

		////////////////////////////////////////////////////////////////

		private FinSegment _CreateInitHKISA ( FinSecureKeyType nKeyType )
		{
			// Same layout as _CreateHKISA, but the key name is built from the contact's codes with
			// "999" placeholders. The key letter is "S" for the authentication key and "V"
			// otherwise.
			bool   xml			= (m_nFinTSVersion >= 300);
			int    i			= 2;
			FinSegment segment	= new FinSegment ( "HKISA" ,
												   (xml) ? 3 : 2 );

			segment.SetStringElement ( i++ , 1 , "2" );
			segment.SetStringElement ( i++ , 1 , "124" );

			if ( xml )
			{
				segment.SetStringElement ( i , 1 , m_aContact.SecurityProcCode );
				segment.SetIntegerElement ( i , 2 , m_aContact.SecurityProcVersion );
				i++;
			}

			segment.SetStringElement ( i , 1 , m_aContact.CountryCode );	// 2.20s4, Appx.H, pg. 17
			segment.SetStringElement ( i , 2 , m_aContact.BankCode );
			segment.SetStringElement ( i , 3 , "999" );
			segment.SetStringElement ( i , 4 , (nKeyType ==
				FinSecureKeyType.BankAuthenticationKey) ? "S" : "V" );
			segment.SetStringElement ( i , 5 , "999" );
			segment.SetStringElement ( i , 6 , "999" );

			return segment;
		}

		////////////////////////////////////////////////////////////////

		private FinSegment _CreateHKSYN ( FinSyncMode	nSyncMode )
		{
			// The HKSYN segment version is 2 below FinTS 300 and 3 from 300; element 2 holds the
			// sync mode as an integer.
			FinSegment segment		= new FinSegment ( "HKSYN" ,
														m_nFinTSVersion < 300 ? 2 : 3 );
			segment.SetIntegerElement ( 2 , 1 , (int) nSyncMode );

			return segment;
		}
		
		////////////////////////////////////////////////////////////////

		private FinSegment _CreateHKSAK ( FinSecureKey aUserKey )
		{
			// The leading layout matches HKISA, so the key name lands in element 4 below FinTS 300
			// and in element 5 from 300, which is where _ProcessHKSAK reads it back. The next
			// element carries the public key: usage "5" for ciphering and "6" otherwise, the
			// operation mode (the key's own from 300, else 16), then modulus and exponent. The
			// element after that holds a certificate only when both its type and its data are
			// present.
			bool   xml			= (m_nFinTSVersion >= 300);
			int    i			= 2;
			FinSegment segment	= new FinSegment ( "HKSAK" ,
												   (xml) ? 3 : 2 );

			segment.SetStringElement ( i++ , 1 , "2" );
			segment.SetStringElement ( i++ , 1 , "112" );

			if ( xml )
			{
				segment.SetStringElement ( i , 1 , m_aContact.SecurityProcCode );
				segment.SetIntegerElement ( i , 2 , m_aContact.SecurityProcVersion );
				i++;
			}

			segment.SetStringElement  ( i , 1 , aUserKey.CountryCode );
			segment.SetStringElement  ( i , 2 , aUserKey.BankCode );
			segment.SetStringElement  ( i , 3 , aUserKey.UserID );
			segment.SetStringElement  ( i , 4 , aUserKey.KeyTypeLetter );
			segment.SetIntegerElement ( i , 5 , aUserKey.KeyNumber );
			segment.SetIntegerElement ( i , 6 , aUserKey.KeyVersion );

			i++;
			int operationMode = (xml) ? (int)(aUserKey.OperationMode) : 16;

			segment.SetStringElement  ( i , 1 , (aUserKey.KeyType == 
				FinSecureKeyType.UserCipheringKey) ? "5" : "6");
			segment.SetIntegerElement ( i , 2 , operationMode );
			segment.SetStringElement  ( i , 3 , "10" );
			segment.SetBinaryElement  ( i , 4 , aUserKey.GetPublicModulus () );
			segment.SetStringElement  ( i , 5 , "12" );
			segment.SetBinaryElement  ( i , 6 , aUserKey.GetPublicExponent () );
			segment.SetStringElement  ( i , 7 , "13" );

			i++;
			int    certType		= aUserKey.CertificateType;
			byte[] certData		= aUserKey.Certificate;
			if ( certType > 0  &&  certData != null )
			{
				segment.SetIntegerElement ( i , 1 , certType );
				segment.SetBinaryElement  ( i , 2 , certData );
			}

			return segment;
		}

		////////////////////////////////////////////////////////////////

		private FinSegment _CreateHKEND ()
		{
			// HKEND names the dialog to close by the ID the server assigned.
			FinSegment segment		= new FinSegment ( "HKEND" , 1 );
			segment.SetStringElement ( 2 , 1 , m_sDialogID );

			return segment;
		}

		////////////////////////////////////////////////////////////////

		private void _InternalExecuteMessage ( FinMessage aMessage )
		{
			// Connects lazily on the first exchange or after a disconnect, using the contact's
			// address and the dialog's filter.
			if ( m_aCommService.State != FinCommServiceState.Connected )
			{
				m_aCommService.Connect ( m_aContact.CommAddress ,
										 m_aContact.CommAddressSuffix ,
										 m_aFilter );
			}

			// Both buffers are traced through FinMonitor; the sent and received ticks bracket only
			// the SendReceive call.
			FinMessageBuffer msgBuffer = aMessage.GenerateReqMsgBuf ( this );
			FinMonitor.Singleton.TraceMsgBuf ( this ,
							"Client message to be sent" ,
							msgBuffer );
			m_nSentTickCount = Environment.TickCount;
			FinMessageBuffer respBuffer = m_aCommService.SendReceive ( msgBuffer ,
																	   m_nResponseTimeout );
			m_nReceivedTickCount = Environment.TickCount;
			FinMonitor.Singleton.TraceMsgBuf ( this ,
							"Server message received" ,
							respBuffer );

			// A security exception while parsing drops the connection, returns the dialog to Idle
			// and clears credentials before rethrowing. Other exceptions leave the dialog Online
			// and the message number unchanged.
			try
			{
				aMessage.ParseRespMsgBuf ( this , respBuffer );
			}
			catch ( FinSecurityException x )
			{
				FinMonitor.Singleton.Trace ( this ,
							"Response message raised security exception!" );
				FinMonitor.Singleton.Trace ( this ,
							x.ToString () );

				m_aCommService.Disconnect ();
				m_nDialogState	= FinDialogState.Idle;
				m_aAuthKey		= null;
				m_sPin			= null;
				throw x;
			}

			// Processing comes before the increment, so the message number only advances for
			// replies that parsed and were processed.
			_ProcessRespMsg ( aMessage );

			m_nNextMsgNo++;

			// Status 9800 in the message status ends the dialog locally: disconnect, Idle,
			// credentials cleared.
			if ( aMessage.StatusSegment.FindCode ( 9800 ) >= 0 )
			{
				m_aCommService.Disconnect ();

				m_nDialogState	= FinDialogState.Idle;
				m_aAuthKey		= null;
				m_sPin			= null;
			}
		}

		////////////////////////////////////////////////////////////////

		private void _Sign ( FinMessage		aMessage ,
							 FinSignerRole	nRole ,
							 string			sTan )
		{
			// Key signing applies whenever a media key was obtained; otherwise the PIN and TAN are
			// passed, and either may be null.
			if ( m_aAuthKey != null )
			{
				aMessage.Sign ( m_aContact ,
								nRole ,
								m_aAuthKey );
			}
			else
			{
				aMessage.Sign ( m_aContact ,
								nRole ,
								m_sPin ,
								sTan );
			}
		}

		////////////////////////////////////////////////////////////////

		private void _ProcessRespMsg ( FinMessage e )
		{
			// Retrieve dialog ID as server sees it.

			if ( m_sDialogID == "0" )
			{
				// "0" is the value InitDialog sets, so only the first response of a dialog sets
				// the ID.
				m_sDialogID = e.DialogID;
			}

			// Process orphan segments that are not HIRMx segments.

			foreach ( FinSegment segment in e.OrphanResponseSegments )
			{
				// Only HIKIM orphan segments are kept, as bank notices; other orphan types are
				// ignored here.
				if ( segment.Type == "HIKIM" )
				{
					m_aBankNotices.Add ( segment );
				}
			}

			// Process order responses that we are interested in.

			foreach ( FinOrder order in e.Orders )
			{
				// Only HKVVB, HKISA, HKSAK and HKSYN responses change dialog or contact state;
				// other orders are left for the caller.
				switch ( order.OrderType )
				{
					case "HKVVB":
						_ProcessHKVVB ( order );
						break;

					case "HKISA":
						_ProcessHKISA ( order , e.BankSignature );
						break;

					case "HKSAK":
						_ProcessHKSAK ( order );
						break;

					case "HKSYN":
						_ProcessHKSYN ( order );
						break;
				}
			}
		}

		////////////////////////////////////////////////////////////////

		private void _ProcessHKVVB ( FinOrder aOrder )
		{
			FinBankParamData	bpd = null;
			FinUserParamData	upd = null;

			// HIKIM segment in HKVVB response.

			FinSegments rsegs = aOrder.ResponseSegments;
			FinSegment msg;
			// HIKIM segments are removed from the response list first; otherwise the loop below
			// would treat them as parameter data segments.
			while ( (msg = rsegs.FindSegment ( "HIKIM" , 0 )) != null )
			{
				m_aBankNotices.Add ( msg );
				rsegs.Remove ( msg );
			}

			// HIRMx status segment in HKVVB order.

			FinStatusSegment status = aOrder.StatusSegment;
			if ( status != null )
			{
				// Parameters of status 3920 are stored on the contact as its allowed security
				// functions.
				int i = status.FindCode ( 3920 );
				if ( i >= 0 )
				{
					FinStatus fs = status.GetStatus ( i );
					m_aContact.AllowedSecurityFunctions = fs.Parameters;
				}
			}

			// All other segments in HKVVB response
			// Process HIBPA/HIUPA/HIUPD in HKVVB response.

			foreach ( FinSegment segment in rsegs )
			{
				// Order matters here. HIBPA must come before any segment other than HIUPA and
				// HIUPD, because those segments are added to it, and HIUPD needs an earlier HIUPA.
				// A second HIBPA or HIUPA throws.
				switch ( segment.Type )
				{
					case "HIBPA":
						if ( bpd != null )
						{
							throw new InvalidOperationException
							(
								"_ProcessHKVVB: Multiple HIBPA segments in response."
							);
						}
						bpd = new FinBankParamData ( segment );
						break;

					case "HIUPA":
						if ( upd != null )
						{
							throw new InvalidOperationException
							(
								"_ProcessHKVVB: Multiple HIUPA segments in response."
							);
						}
						upd = new FinUserParamData ( segment );
						break;

					case "HIUPD":
						if ( upd == null )
						{
							throw new InvalidOperationException
							(
								"_ProcessHKVVB: HIUPD without HIUPA segment in response."
							);
						}
						upd.Add ( segment );
						break;

					default:
						if ( bpd == null )
						{
							throw new InvalidOperationException
							(
								"_ProcessHKVVB: Required HIBPA segment is missing in response."
							);
						}
						bpd.Add ( segment );
						break;
				}
			}

			{
				// Parameter data is stored only after the whole response has been walked, so a
				// throw above leaves the contact's BPD and UPD untouched; a missing header keeps
				// the existing data.
				if ( bpd != null )
				{
					m_aContact.BPD = bpd;
				}

				if ( upd != null )
				{
					m_aContact.UPD = upd;
				}
			}
		}

		////////////////////////////////////////////////////////////////

		private void _ProcessHKISA
		(
			FinOrder				aOrder ,
			FinMessageBankSignature	nBankSignature
		)
		{
			// Only a response with exactly one segment is treated as a bank key; anything else, or
			// a segment that HIISA parsing returns null for, is ignored.
			if ( aOrder.ResponseSegments.Count != 1 )
			{
				return;
			}

			FinSegment segment = aOrder.ResponseSegments [ 0 ];
			FinSecureKey bankKey = FinSecureKey.ParseHIISA ( segment );
			if ( bankKey == null )
			{
				return;
			}

			// A ciphering key reported with ISO9796_1 mode is stored with ZeroPad mode instead.
			if ( bankKey.KeyType        == FinSecureKeyType.BankCipheringKey &&
				 bankKey.OperationMode  == FinOperationMode.ISO9796_1 )
			{
				bankKey.OperationMode = FinOperationMode.ZeroPad;
			}

			// The key state follows the check of the bank signature on the message: Verified gives
			// Active and None gives Passive. TentativelyVerified gives Passive for a ciphering key
			// and PendingRecheck for other keys.
			switch ( nBankSignature )
			{
				case FinMessageBankSignature.Verified:
					bankKey.KeyState	= FinSecureKeyState.Active;
					break;

				case FinMessageBankSignature.TentativelyVerified:
					if ( bankKey.KeyType == FinSecureKeyType.BankCipheringKey )
					{
						// 2.20s1, Appx.H, pg. 34
						// Herausgeberseitig gesehen kann die Gültigkeit eines öffentlichen
						// Authentifikationsschlüssels jederzeit widerrufen werden. Ferner
						// können Authentifikationsschlüsselpaare nur aktiv sein, wenn ein
						// gültiges Schlüsselpaar existiert, dessen öffentlicher Teil im
						// aktuellen Schlüssel-Set als aktiver Chiffrierschlüssel enthalten ist.

						// So it is OK for the bank to change their keys at any time
						// but to request new keys from the customer, the customer's
						// keys must have previously been activated by using the old
						// bank keys. In other words, messages that request changes to
						// the bank's ciphering key cannot be signed by the bank's
						// authentication key (unless, of course, they are buffered
						// and executed again once the new keys have been applied.

						// Keys sent in such unauthorized messages are
						// therefore treated as passive.

						bankKey.KeyState = FinSecureKeyState.Passive;
					}
					else
					{
						bankKey.KeyState = FinSecureKeyState.PendingRecheck;
					}
					break;

				case FinMessageBankSignature.None:
					bankKey.KeyState	= FinSecureKeyState.Passive;
					break;
			}

			// If new key appears to not yet be fully activated,
			// check if it is the same as the key we boot-strapped with.

			if ( bankKey.KeyState == FinSecureKeyState.Passive )
			{
				// The contact's BankKeyHash setting holds a Base64 fingerprint; a passive key
				// whose computed fingerprint matches it byte for byte is activated.
				string contactBankKeyHash = m_aContact ["BankKeyHash"];

				if ( contactBankKeyHash != null )
				{
					byte [] contactData		= Convert.FromBase64String
					(
						contactBankKeyHash
					);
					byte [] originalData	= bankKey.ComputeFingerprint ();

					if ( FinUtil.CompareBytes ( contactData , originalData ) )
					{
						// We KNOW this copy of the bank key
						// that was used to bootstrap us.
						// Now that we have the server message,
						// we know this key was used to sign it,
						// so activate it!

						bankKey.KeyState = FinSecureKeyState.Active;
					}
				}
			}

			// If just initializing with special initial keys and
			// keys do not differ from those that set the dialog
			// going in the first place, then no need to ask to
			// put it in the contact.

			if ( m_nDialogType != FinDialogType.InitBankKey )
			{
				// Outside InitBankKey, a key with the same number and version as the stored key of
				// that type is not stored again; during InitBankKey every received key is stored.
				FinSecureKey contactBankKey = m_aContact.GetBankKey ( bankKey.KeyType );

				if ( contactBankKey != null  &&
					 contactBankKey.KeyNumber == bankKey.KeyNumber  &&
					 contactBankKey.KeyVersion == bankKey.KeyVersion )
				{
					return;
				}
			}

			// Otherwise, we got a new key and better ask the contact
			// to store it for us (so it will be used the next time).

			m_aContact.PutBankKey ( bankKey );
		}

		////////////////////////////////////////////////////////////////

		private void _ProcessHKSAK ( FinOrder aOrder )
		{
			// rsp is the order's own request segment, as laid out by _CreateHKSAK, and it supplies
			// the key name.
			FinSegment			rsp = aOrder.OrderSegment;
			FinStatusSegment	status	= aOrder.StatusSegment;
			if ( status != null )
			{
				FinSecureKeyState	ksState = FinSecureKeyState.Null;

				// Status code 20 sets Active, any other successful status sets Passive, and a
				// failed status leaves the key untouched.
				int i = status.FindCode ( 20 );
				if ( i >= 0 )
				{
					ksState = FinSecureKeyState.Active;
				}
				else if ( status.Success )
				{
					ksState = FinSecureKeyState.Passive;
				}

				if ( ksState != FinSecureKeyState.Null )
				{
					// The key name element is 5 for segment version 3 and above and 4 below,
					// matching _CreateHKSAK. Its parts 4 to 6 give the letter, number and version;
					// for example "S", 1, 1 selects user authentication key 1 in version 1.
					int i0 = (rsp.Version >= 3) ? 5 : 4;

					string keyType  = rsp.GetStringElement  ( i0 , 4 );
					int    keyNum   = rsp.GetIntegerElement ( i0 , 5 );
					int    keyVer   = rsp.GetIntegerElement ( i0 , 6 );

					FinSecureKeyType nTkeyType;

					switch ( keyType )
					{
						case "S":
							nTkeyType = FinSecureKeyType.UserAuthenticationKey;
							break;

						case "V":
							nTkeyType = FinSecureKeyType.UserCipheringKey;
							break;

						default:
							return;
					}

					// The media looks up the matching user key and raises it to the chosen state.
					FinSecureKey userKey =
						m_aContact.SecurityMedia.ObtainKey ( m_aContact ,
															 nTkeyType ,
															 keyNum ,
															 keyVer );
					m_aContact.SecurityMedia.ElevateKey ( m_aContact ,
														  userKey ,
														  ksState );
				}
			}
		}

		////////////////////////////////////////////////////////////////

		private void _ProcessHKSYN ( FinOrder aOrder )
		{
			// Only the customer system ID from element 2 of the first response segment is applied
			// to the contact, and only when it is present.
			if ( aOrder.ResponseSegments.Count > 0 )
			{
				FinSegment seg  = aOrder.ResponseSegments [ 0 ];
				string custSysID    = seg.GetStringElement ( 2 , 1 );
				string sigID        = seg.GetStringElement ( 3 , 1 );
				string msgNo        = seg.GetStringElement ( 4 , 1 );
				string serverSecFunc= seg.GetStringElement ( 5 , 1 );

				if ( custSysID != null )
				{
					m_aContact.CustSysID = custSysID;
				}
			}
		}
	}
}
