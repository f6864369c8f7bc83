/*
 * Adapts a stored FinTS contact to the generic online-contact interface. The settings properties
 * read and write attributes of the wrapped FinContact, and the PIN is kept encrypted through the
 * parent model. A session starts in OnSynchronise or OnConnect: tracing is routed into the docket,
 * a FinDialog is created, and _BeginDialog handles the PIN, authentication and dialog
 * initialisation, with at most one retry. The download and send hooks build FinTS orders with
 * lazily created builders and pass them to _ExecuteOrder, which chooses a plain, classic-TAN or
 * challenge-TAN run and maps the bank's status segment to a result. OnDisconnect ends the dialog,
 * and m_aDocket, m_aFinDialog and m_aHIUPD are valid only between connect and disconnect.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using Galvira.FinTS;
using Galvira.Swift;

namespace Galvira.FinModel {
    /// <summary>
    /// Contains the FinTS information that makes up an online contact.
    /// </summary>
    internal class OnlineContactFinTS : OnlineContact {
        /// <summary>
        /// Shared by every instance. It is loaded from the "syntax.xml" resource the first time any
        /// instance needs an XML order builder, and SupportsOrder uses it to map an order tag to
        /// its segment type.
        /// </summary>
        private static FinTransmogrifierRepository g_aTransmogrifierRepository;

        /// <summary>
        /// The contact record behind every settings property, set once by the constructor and never
        /// replaced.
        /// </summary>
        private FinContact m_aFinContact;
        /// <summary>
        /// Dialog of the running session. It is created in OnSynchronise or OnConnect and set back
        /// to null by _DisposeDialog.
        /// </summary>
        private FinDialog m_aFinDialog;
        /// <summary>
        /// UPD account entry matching the account given to OnConnect, or null. Its sub-account
        /// characteristic is added to sent orders and to download requests, and _DisposeDialog
        /// clears it.
        /// </summary>
        private FinAcctInfo m_aHIUPD;
        /// <summary>
        /// Docket of the running session, set by _StartTrace and set to null by _StopTrace. Every
        /// helper that appends messages dereferences it, so it may only be called between those
        /// two.
        /// </summary>
        private IOnlineDocket m_aDocket;
        /// <summary>
        /// This builder and the ones below are created on first use by their _Get methods.
        /// OnSynchronise sets them back to null so they are rebuilt against the contact's new
        /// parameter data.
        /// </summary>
        private FinAcctMvmtsSpecifiedPeriodBuilder m_aAcctMvmtsBuilder;
        private FinAcctBalBuilder m_aAcctBalBuilder;
        private FinAllStoBuilder m_aAllStoBuilder;
        private FinOutstandingPostdatedSingRemittBuilder m_aOutstandingPostdatedSingRemittBuilder;
		private FinXmlOrderBuilder m_aXmlOrderBuilder;
        private FinTanBuilder m_aTanBuilder;
        /// <summary>
        /// Delegate subscribed to the FinMonitor trace event for the length of a session. It is
        /// kept so _StopTrace can unsubscribe the same instance.
        /// </summary>
        private FinMonitorTraceEventHandler m_aTraceEventHandler;

        internal OnlineContactFinTS( OnlineContacts aParentContacts, 
                                     OnlineContactFactoryFinTS aFactory,
                                     FinContact aFinContact )
            : base( aParentContacts, aFactory )
        {
            m_aFinContact = aFinContact;
            // A contact that is not synchronised starts in NeedSynchronisation. Until
            // OnSynchronise succeeds, the builder getters return null, so the Supports* and order
            // methods report no support.
            State = aFinContact.IsSynchronised ? OnlineContactState.Ready : OnlineContactState.NeedSynchronisation;
        }

        internal FinContact FinContact
        {
            get { return m_aFinContact; }
        }
        #region Online Contact Interface
        internal override string ContactName
        {
            get { return m_aFinContact.ContactName; }
            set { m_aFinContact.ContactName = value; }
        }

        internal override string BankCode
        {
            get { return m_aFinContact.BankCode; }
            set { m_aFinContact.BankCode = value; }
        }

        internal override string UserID
        {
            get { return m_aFinContact.UserID; }
            set { m_aFinContact.UserID = value; }
        }

        internal override string CustomerID
        {
            // OnConnect falls back to this attribute when the matching UPD entry has no usable
            // customer ID.
            get { return m_aFinContact["DefaultCustID"]; }
            set { m_aFinContact["DefaultCustID"] = value; }
        }

        internal override string Pin
        {
            get {
                // The attribute name carries the application base name as a prefix. A missing
                // attribute or an ApplicationException from Decrypt both give null, so callers
                // cannot tell "never stored" from "unreadable".
                string sAttrName = FinApplication.AppBaseName + "_PIN";
                string sEncrypted = m_aFinContact[sAttrName];
                string sPin = null;
                if( sEncrypted != null ) {
                    try {
                        sPin = Model.Trim( ParentContacts.ParentModel.Decrypt( sEncrypted ) );
                    }
                    catch( ApplicationException ) {
                        sPin = null;
                    }
                }
                return sPin;
            }

            set {
                string sAttrName = FinApplication.AppBaseName + "_PIN";
                string sEncrypted = null;
                // A null or empty value writes null to the attribute. Only a non-empty PIN is
                // encrypted and stored.
                if( value != null && value.Length > 0 ) {
                    sEncrypted = ParentContacts.ParentModel.Encrypt( value );
                }
                m_aFinContact[sAttrName] = sEncrypted;
            }
        }
        
        internal override string Internet
        {
            get { return m_aFinContact.CommAddress; }
            set 
            {
                if( value == null && m_aFinContact.IsPinTan ) {
                    m_aFinContact.SetCommService( FinCommService.Https, value, null ); // https, NULL, NULL
					m_aFinContact.SetFilterFunction( "MIM" );
                }
                else if( string.Compare("https:", value.Substring(0,6), true) == 0 ) {
                    m_aFinContact.SetCommService( FinCommService.Https, value, null ); // https, NULL, NULL
					m_aFinContact.SetFilterFunction( "MIM" );
                }
                else {
                    m_aFinContact.SetCommService( FinCommService.TcpIp, value, null ); // http, NULL, NULL
					m_aFinContact.SetFilterFunction( null );
                }
            }
        }

        internal override OnlineContactProtocol Protocol 
        {
            get {
                // The flags are tested in a fixed order, PIN/TAN first and then DDV. Everything
                // else is reported as RDH.
                if( m_aFinContact.IsPinTan )       return OnlineContactProtocol.FinTSTAN1;
                else if( m_aFinContact.IsDDV )     return OnlineContactProtocol.FinTSDDV1;
                else /* m_aFinContact.IsRDH(1) */  return OnlineContactProtocol.FinTSRDH1;
            }

            set {
                // Each case sets the transport, the filter, the security procedure code, version 0
                // and the media type together. The address passed to SetCommService is null, so
                // the Internet setter supplies the address separately.
                switch( value ) {
                case OnlineContactProtocol.FinTSRDH1:    // set RDH
                    m_aFinContact.SetCommService( FinCommService.TcpIp, null, null ); // http, NULL, NULL
					m_aFinContact.SetFilterFunction( null );
                    m_aFinContact.SecurityProcCode      = "RDH";
                    m_aFinContact.SecurityProcVersion   = 0;
                    m_aFinContact.SecurityMediaType     = FinSecurityMediaType.KeyFile;
                    break;

                case OnlineContactProtocol.FinTSDDV1:    // set DDV
                    m_aFinContact.SetCommService( FinCommService.TcpIp, null, null ); // http, NULL, NULL
					m_aFinContact.SetFilterFunction( null );
                    m_aFinContact.SecurityProcCode      = "DDV";
                    m_aFinContact.SecurityProcVersion   = 0;
                    m_aFinContact.SecurityMediaType     = FinSecurityMediaType.SmartCard;
                    break;

                case OnlineContactProtocol.FinTSTAN1:    // set PIN/TAN
                    m_aFinContact.SetCommService(FinCommService.Https, null, null); // https, NULL, NULL
					m_aFinContact.SetFilterFunction("MIM");
					m_aFinContact.SecurityProcCode      = "PIN";
                    m_aFinContact.SecurityProcVersion   = 0;
                    m_aFinContact.SecurityMediaType     = FinSecurityMediaType.Pin;
                    break;

                // An unrecognised protocol leaves the contact's settings as they are.
                default:
                    // Unknown protocol type
                    break;
                }
            }
        }
        
        internal override int Version 
        {
            get { return m_aFinContact.FinTSVersion; }
            set { m_aFinContact.FinTSVersion = value; }
        }
        
        internal override string TanProcedure 
        {
            get { return m_aFinContact.TanProcedure; }
            set { m_aFinContact.TanProcedure = value; }
        }

        internal override OnlineContactSecurityMediaType SecurityMediaType
        {
            // The cast maps by numeric value, so the two media-type enumerations must keep their
            // members in step.
            get { return (OnlineContactSecurityMediaType)m_aFinContact.SecurityMediaType; }
        }
        
        internal override string SecurityMediaID
        {
            get { return Model.Trim( m_aFinContact.SecurityMediaID ); }
        }

        internal override bool SupportsBalance( Acct aAcct ) 
        {
            // These four checks follow one pattern. The bank must publish the parameter segment in
            // its BPD, and _SupportsSegmentType must allow the job for the account. Without a BPD
            // the answer is false.
            return _SupportsParameterType( "HISALS" ) && _SupportsSegmentType( aAcct, "HKSAL" );
        }
        
        internal override bool SupportsStatement( Acct aAcct ) 
        {
            return _SupportsParameterType( "HIKAZS" ) && _SupportsSegmentType( aAcct, "HKKAZ" );
        }
        
        internal override bool SupportsStandingOrders( Acct aAcct ) 
        {
            return _SupportsParameterType( "HIDABS" ) && _SupportsSegmentType( aAcct, "HKDAB" );
        }
        
        internal override bool SupportsPostdatedRemitts( Acct aAcct ) 
        {
            return _SupportsParameterType( "HITULS" ) && _SupportsSegmentType( aAcct, "HKTUL" );
        }

        internal override int MaxStatementHistory 
        {
            get {
                // Depends on a synchronised contact. Before synchronisation _GetAcctMvmtsBuilder
                // returns null.
                FinAcctMvmtsSpecifiedPeriodBuilder aAcctMvmtsBuilder = _GetAcctMvmtsBuilder();
                return aAcctMvmtsBuilder.AcctMvmtDataCutoff;
            }
        }

        internal override bool SupportsOrder( Acct aAcct, string sOrderTag ) 
        {
			// A null builder means the contact is not synchronised, which gives false. A null
			// account asks only whether the bank supports the order; a given account must also
			// permit the mapped segment type in its UPD.
			FinXmlOrderBuilder aXmlOrderBuilder = _GetXmlOrderBuilder();
            if( aXmlOrderBuilder == null ) return false;

            bool ok = aXmlOrderBuilder.OrderSupported( sOrderTag );

            if( !ok ) return false;
            if( aAcct == null ) return true;
            
            // The repository is loaded here, because _GetXmlOrderBuilder fills it before it
            // returns a builder.
            string sSegmentType = g_aTransmogrifierRepository.FindSegmentType( sOrderTag );
            return _SupportsSegmentType( aAcct, sSegmentType );
        }

        internal override bool OrderNeedsTAN( string sOrderTag )
        {
			FinXmlOrderBuilder aXmlOrderBuilder = _GetXmlOrderBuilder();
            if( aXmlOrderBuilder == null ) {
                // Without a builder, a TAN is assumed to be needed.
                return true;   // Default
            }
            return aXmlOrderBuilder.TanRequired( sOrderTag );
        }

        internal override int GetSupportedTanProcedures( IList vTanProcIDs, IList vTanProcNames )
        {
            int nCount = 0;
            FinTanBuilder aTanBuilder = _GetTanBuilder();
            if( aTanBuilder != null && aTanBuilder.IsSupported ) {

                // Walks TAN procedure parameters 1 to 98 and stops at the first null. Entries with
                // security function 999 are skipped. For example, entries with functions 999, 910
                // and 920 followed by null add two procedures and return 2.
                for( int i=1; i <= 98; i++ ) {
                    FinTanProcessParameters aTanProc = aTanBuilder.GetTanProcessParameters( i );
                    if( aTanProc == null ) break;
                    if( aTanProc.SecurityFunction == 999 ) continue;

                    vTanProcIDs.Add( aTanProc.TechnicalIdentification );
                    vTanProcNames.Add( aTanProc.Name );
                    ++nCount;
                }

            }
            return nCount;
        }
        
        internal override string GetOrderParameter( string sOrderTag, string sParameterTag )
        {
			FinXmlOrderBuilder aXmlOrderBuilder = _GetXmlOrderBuilder();
            // Returns null until the contact is synchronised.
            if( aXmlOrderBuilder == null ) return null;
            return aXmlOrderBuilder.GetOrderParameter( sOrderTag, sParameterTag );
        }
        
        protected override void OnSynchronise( IOnlineDocket aDocket, IList vaAcctList )
        {
            // Tracing starts before the dialog, because _CreateDialog and _BeginDialog report
            // through m_aDocket.
            _StartTrace( aDocket );
            try {
                m_aFinDialog = _CreateDialog();
                if( m_aFinDialog == null ) return;

                FinDialogType nDialogType;
                // A non-zero customer system status runs the synchronisation dialog that asks the
                // bank for a customer system ID. Otherwise a standard dialog is used.
                if( m_aFinContact.CustSysStat != 0 ) {
                    nDialogType = FinDialogType.SyncCustSysID;
                }
                else {
                    nDialogType = FinDialogType.Standard;
                }

                // Synchronisation state is reset before the dialog starts, so the IsSynchronised
                // check at the end reflects what this run left in the contact.
                m_aFinContact.ResetSynchronisation();
                // Returning here still runs the finally block. It skips the builder reset, the
                // account list and the State update below, so State keeps its earlier value.
                if( !_BeginDialog( nDialogType, null ) ) return;

                // Should not happen, but we test in case the
                // bank doesn't return a system ID in the synch response

                if( m_aFinContact.CustSysStat != 0 && m_aFinContact.CustSysID == null ) {
                    // If a system ID was requested but none was returned, the dialog is cancelled
                    // instead of ended normally.
                    m_aFinDialog.CancelDialog();
                }
                else {
                    m_aDocket.Append( OnlineDocketIcon.Info, Txt.Get("OnlineContactFinTS_Disconnect") );
                    m_aFinDialog.TermDialog();
                }
            }
            finally {
                // Runs on every exit from the try block, including exceptions. The dialog is
                // disposed, the contact released and the trace handler removed.
                _DisposeDialog();
                _StopTrace();
            }

            // The cached builders are dropped so the next use rebuilds them from the freshly
            // received parameter data. Accounts from the UPD are then appended to the caller's
            // list.
            m_aAcctMvmtsBuilder                         = null;
            m_aAcctBalBuilder                           = null;
            m_aAllStoBuilder                            = null;
            m_aOutstandingPostdatedSingRemittBuilder    = null;
            m_aXmlOrderBuilder                          = null;
            m_aTanBuilder                               = null;
            _AddAllAccts                                ( vaAcctList );

            // The state is worked out again from the contact, so a dialog that left it
            // unsynchronised returns the contact to NeedSynchronisation.
            State = m_aFinContact.IsSynchronised ? OnlineContactState.Ready : OnlineContactState.NeedSynchronisation;
        }

        protected override bool OnConnect( IOnlineDocket aDocket, Acct aAcct )
        {
            // Tracing must start first. The UPD lookup, dialog creation and _BeginDialog all
            // report to the docket it sets.
            _StartTrace( aDocket );

            // Find matching UPD account info

            m_aHIUPD = null;
            FinUserParamData aHIUPD = m_aFinContact.UPD;
            if( aHIUPD != null ) {
                // Finds the UPD entry for the account. It stays null when the contact has no UPD
                // or no entry matches.
                m_aHIUPD = _FindAcctInfo( aHIUPD, aAcct );
            }

            // Detect customer ID

            string sCustID = null;
            if( m_aHIUPD != null ) {
                sCustID = m_aHIUPD.CustID;
            }
            // A UPD customer ID that is null, empty or "0" is replaced by the contact's default
            // customer ID.
            if( sCustID == null || sCustID == "" || sCustID == "0" ) {
                sCustID = CustomerID;
            }

            // Proceed with connect

            try {
                // On each failure path the dialog is disposed and tracing stopped before returning
                // false. On success both stay open for the order hooks and OnDisconnect.
                m_aFinDialog = _CreateDialog();
                if( m_aFinDialog == null ) {
                    _StopTrace();
                    return false;
                }

                if( !_BeginDialog( FinDialogType.Standard, sCustID ) ) {
                    _DisposeDialog();
                    _StopTrace();
                    return false;
                }
            }
            catch( Exception x ) {
                // Unexpected exceptions are traced, cleaned up like the failure paths above and
                // passed on to the caller.
                FinApplication.TraceException( x, "OnConnect" );
                _DisposeDialog();
                _StopTrace();
                throw x;
            }

            // After success the dialog is online, m_aDocket and m_aHIUPD are set and tracing is
            // live. OnDisconnect is what releases them.
            return true;
        }

        protected override OnlineContactResult OnSendOrder( IOnlineDocket aDocket, Acct aAcct, Order aOrder )
        {
			FinXmlOrderBuilder aXmlOrderBuilder = _GetXmlOrderBuilder();
            if( aXmlOrderBuilder == null ) {
                // Reports through m_aDocket, the docket stored by OnConnect, not through the
                // aDocket parameter.
                m_aDocket.Append( OnlineDocketIcon.Critical, Txt.Get("OnlineContactFinTS_NeedSync") );
                return OnlineContactResult.Disconnect;
            }

            // For client-generated RDH key, ask for PIN once only
            // We check the PIN to make sure that the user is really
            // the owner of the key

            if( m_aFinContact.IsRDH && !ParentContacts.ParentModel.HasPassword ) {
                // For an RDH contact with no model password and a stored PIN, the user must type
                // the PIN again. A mismatch or a cancelled prompt aborts the order. With no stored
                // PIN there is no prompt.
                string sPin = Pin;
                if( sPin != null ) {
                    OnlineCredential aCredential = new OnlineCredential();
                    aCredential.Caption     = Txt.Get("OnlineContactFinTS_RdhPinCaption");
                    aCredential.Prompt      = Txt.Get("OnlineContactFinTS_RdhPinPrompt");
                    aCredential.SecretLabel = Txt.Get("OnlineContactFinTS_RdhPinLabel");								
                    DialogResult aDialogResult = m_aDocket.GetCredential( aCredential );
                    if( aDialogResult == DialogResult.OK ) {
                        if( sPin != aCredential.SecretValue ) {
                            m_aDocket.Append( OnlineDocketIcon.Warning, Txt.Get("OnlineContactFinTS_PinWrong") );
                            m_aDocket.Append( OnlineDocketIcon.Info, Txt.Get("OnlineContactFinTS_Cancel") );
                            return OnlineContactResult.Abort;
                        }
                    }
                    else {
                        m_aDocket.Append( OnlineDocketIcon.Info, Txt.Get("OnlineContactFinTS_Cancel") );
                        return OnlineContactResult.Abort;
                    }
                }
            }

            // Support for banks with extended customer model: if the account in the UPD
            // carries a sub account characteristic, add it to the ordering customer account.
            if( m_aHIUPD != null ) {
                // The sub-account characteristic is inserted as a new element directly after
                // AcctNo inside OrderingCustAcct. If OrderingCustAcct is absent, nothing is added.
                // If AcctNo is absent, XmlNode.InsertAfter with a null reference places the
                // element first.
                string sscAcct = m_aHIUPD.Acct.SubAcctCharacteristic;
                if( sscAcct != null ) {
                    XmlElement eClone = aOrder.OrderData.OwnerDocument.CreateElement("SubAcctCharacteristic");
                    eClone.InnerText = sscAcct;
                    XmlElement eAcct = aOrder.OrderData["OrderingCustAcct"];
                    if( eAcct != null ) {
                        eAcct.InsertAfter( eClone, eAcct["AcctNo"] );
                    }
                }
            }

            // Execute order

            string sOrderType = aOrder.OrderData.Name;
            // A TAN is requested only for PIN/TAN contacts and only when the builder requires one
            // for the order's root element name.
            bool fNeedTan = m_aFinContact.IsPinTan && aXmlOrderBuilder.TanRequired(sOrderType);
            // Built only after the sub-account element has been added, so that element goes into
            // the FinTS order.
            FinXmlOrder aFinXmlOrder = aXmlOrderBuilder.Build( aOrder.OrderData );

            OnlineContactResult nResult = _ExecuteOrder( aFinXmlOrder, aOrder, fNeedTan );
            // The response XML is stored only on success. Errors leave ResponseData untouched,
            // while _ExecuteOrder has already set the order state.
            if( nResult == OnlineContactResult.Success ) {
                // Store result data
                aOrder.ResponseData = aFinXmlOrder.ResponseXml.DocumentElement;
            }

            return nResult;
        }
        
        protected override OnlineContactResult OnDownloadStatement( IOnlineDocket aDocket, Acct aAcct, SwiftDate tFromDate, out SwiftStatement aStatement, out SwiftInterimTransRept aInterimTransRept )
        {
            // Both outputs start as null, so every failing path returns nulls.
            aStatement          = null;
            aInterimTransRept   = null;

            string sSubAcctCharacteristic = null;
            if( m_aHIUPD != null ) {
                sSubAcctCharacteristic = m_aHIUPD.Acct.SubAcctCharacteristic;
            }

            // The download methods all build the account the same way: the account number, a fixed
            // "280", the bank code, the account currency, and the sub-account characteristic from
            // the connected UPD entry.
            FinAcct aFinAcct = new FinAcct( aAcct.AcctNo, "280", aAcct.BankCode );
            aFinAcct.Currency = aAcct.Currency;
            aFinAcct.SubAcctCharacteristic = sSubAcctCharacteristic;

            FinAcctMvmtsSpecifiedPeriodBuilder aBuilder = _GetAcctMvmtsBuilder();
            FinAcctMvmtsSpecifiedPeriod anOrder = aBuilder.Build( aFinAcct, false, tFromDate, SwiftDate.NullDate, 0, null );

            // Null is passed for the Order, so _ExecuteOrder records no order state or reference.
            // False is passed, so no TAN is collected.
            OnlineContactResult nResult = _ExecuteOrder( anOrder, null, false );
            if( nResult == OnlineContactResult.Success ) {
                try {
                    // Booked transactions are parsed as MT940. A parse failure turns the result
                    // into Error and writes the raw bytes to a file for diagnosis.
                    SwiftStatementReader aStatmtReader = anOrder.BookedTrans;
                    if( aStatmtReader != null ) {
                        aStatement = SwiftStatement.ReadMT940( aStatmtReader, true );
                    }
                }
                catch( SwiftException x ) {
                    FinApplication.TraceException( x, "OnDownloadStatement" );
                    m_aDocket.Append( OnlineDocketIcon.Critical, Txt.Get("OnlineContactFinTS_BadMt940") );
                    aStatement = null;
                    nResult = OnlineContactResult.Error;

                    FinByteBuffer aBookedTransBuffer = anOrder.BookedTransBuffer;
                    if( aBookedTransBuffer != null ) {
                        // Keep the broken statement data for diagnosis
                        string sFilename = Path.Combine( ParentContacts.ParentModel.DataPath, "LanteNoError.mt940" );
                        // FileMode.Create overwrites the file each time, so only the most recent
                        // unreadable statement is kept.
                        FileStream aStream = File.Open( sFilename, FileMode.Create, FileAccess.Write, FileShare.None );
                        aStream.Write( aBookedTransBuffer.Bytes, aBookedTransBuffer.Offset, aBookedTransBuffer.Length );
                        aStream.Close();
                    }
                }

                // Interim transactions are parsed on their own as MT942. A failure here only
                // leaves the report null and does not change the result.
                try {
                    SwiftStatementReader aInterimReader = anOrder.NonbookedTrans;
                    if( aInterimReader != null ) {
                        aInterimTransRept = SwiftInterimTransRept.ReadMT942( aInterimReader, true );
                    }
                }
                catch( SwiftException x ) {
                    FinApplication.TraceException( x, "OnDownloadStatement" );
                    aInterimTransRept = null;
                }
            }

            return nResult;
        }
        
        protected override OnlineContactResult OnDownloadBalance( IOnlineDocket aDocket, Acct aAcct, out SwiftBalance aBalance )
        {
            aBalance = null;

            // Needs a synchronised contact; otherwise the builder is null.
            FinAcctBalBuilder aBuilder = _GetAcctBalBuilder();

            string sSubAcctCharacteristic = null;
            if( m_aHIUPD != null ) {
                sSubAcctCharacteristic = m_aHIUPD.Acct.SubAcctCharacteristic;
            }

            FinAcct aFinAcct = new FinAcct( aAcct.AcctNo, "280", aAcct.BankCode );
            aFinAcct.Currency = aAcct.Currency;
            aFinAcct.SubAcctCharacteristic = sSubAcctCharacteristic;

            FinAcctBal anOrder = aBuilder.Build( aFinAcct, false );

            OnlineContactResult nResult = _ExecuteOrder( anOrder, null, false );
            if( nResult == OnlineContactResult.Success ) {
                FinAcctBalResp[] aAcctBals = anOrder.AcctBals;
                // A balance is returned only when the bank sends exactly one entry. No entries or
                // several entries leave aBalance null while the result stays Success.
                if( aAcctBals != null && aAcctBals.Length == 1 ) {
                    FinAcctBalResp aAcctBal = aAcctBals[0];
                    aBalance = aAcctBal.CurrentBal;
                }
            }

            return nResult;
        }
        
        protected override OnlineContactResult OnDownloadStandingOrders( IOnlineDocket aDocket, Acct aAcct, out FinSto[] vaStos )
        {
            vaStos = null;

            FinAllStoBuilder aBuilder = _GetAllStoBuilder();

            string sSubAcctCharacteristic = null;
            if( m_aHIUPD != null ) {
                sSubAcctCharacteristic = m_aHIUPD.Acct.SubAcctCharacteristic;
            }

            FinAcct aFinAcct = new FinAcct( aAcct.AcctNo, "280", aAcct.BankCode );
            aFinAcct.Currency = aAcct.Currency;
            aFinAcct.SubAcctCharacteristic = sSubAcctCharacteristic;

            FinAllSto anOrder = aBuilder.Build( aFinAcct, null );

            OnlineContactResult nResult = _ExecuteOrder( anOrder, null, false );
            if( nResult == OnlineContactResult.Success ) {
                // Filled only on success. Any other result leaves vaStos null.
                vaStos = anOrder.AllStos;
            }
            return nResult;
        }

        protected override OnlineContactResult OnDownloadRemitts( IOnlineDocket aDocket, Acct aAcct, out FinRemitt[] vaRemitts )
        {
            vaRemitts = null;

            FinOutstandingPostdatedSingRemittBuilder aBuilder = _GetOutstandingPostdatedSingRemittBuilder();

            string sSubAcctCharacteristic = null;
            if( m_aHIUPD != null ) {
                sSubAcctCharacteristic = m_aHIUPD.Acct.SubAcctCharacteristic;
            }

            FinAcct aFinAcct = new FinAcct( aAcct.AcctNo, "280", aAcct.BankCode );
            aFinAcct.Currency = aAcct.Currency;
            aFinAcct.SubAcctCharacteristic = sSubAcctCharacteristic;

            // Null start and end dates are passed along with 0 and null for the remaining
            // arguments.
            FinOutstandingPostdatedSingRemitt anOrder = aBuilder.Build( aFinAcct, SwiftDate.NullDate, SwiftDate.NullDate, 0, null );
            OnlineContactResult nResult = _ExecuteOrder( anOrder, null, false );
            if( nResult == OnlineContactResult.Success ) {
                vaRemitts = anOrder.Remitts;
            }
            return nResult;
        }
        
        protected override void OnDisconnect( IOnlineDocket aDocket )
        {
            try {
                // Tries a normal end of the dialog. If that throws for any reason, the dialog is
                // cancelled instead. Either way it is then disposed and tracing stopped, so the
                // method depends on a dialog left open by OnConnect.
                m_aFinDialog.TermDialog();
            }
            catch {
                m_aFinDialog.CancelDialog();
            }
            _DisposeDialog();
            _StopTrace();
        }

        private void OnTrace( object aSender, FinMonitorTraceEventArgs aEventArgs )
        {
            // Forwards each trace line to the docket of the running session. The handler is
            // registered only while m_aDocket is set.
            m_aDocket.TraceAppendLine( aEventArgs.TraceText );
        }
        #endregion
        
        #region Utilities
        internal static string GetAuthResMessage( FinAuthenticateResult nAuthRes, FinSecurityMediaType nMediaType )
        {
            string sAuthType;
            switch( nMediaType ) {
            case FinSecurityMediaType.SmartCard:
                sAuthType = Txt.Get("OnlineContactFinTS_Card");
                break;
                
            case FinSecurityMediaType.Certgate:
                sAuthType = Txt.Get("OnlineContactFinTS_Certgate");
                break;
                
            default:
                sAuthType = Txt.Get("OnlineContactFinTS_KeyFile");
                break;
            }
            
            string sMessage;
            switch( nAuthRes ) {
            case FinAuthenticateResult.MediaBlocked:
                // Error accessing authorisation device ("Chip card is blocked after 3 wrong entries")
                sMessage = Txt.Get("OnlineContactFinTS_SecBlocked");
                break;
                
            case FinAuthenticateResult.WrongPassphrase:
                // Wrong pin
                sMessage = Txt.Get("OnlineContactFinTS_SecWrong");
                break;

            case FinAuthenticateResult.NoPassphrase:
                // No PIN was given.
                sMessage = Txt.Get("OnlineContactFinTS_SecNone");
                break;

            default:
                // Unknown error
                sMessage = Txt.Get("OnlineContactFinTS_PinWrong");
                break;
            }

            return string.Format( sMessage, sAuthType );
        }

        private FinDialog _CreateDialog()
        {
            FinDialog aFinDialog = null;
            try {
                // If the constructor throws, the exception is traced and reported and null is
                // returned. Both callers check for null.
                aFinDialog = new FinDialog( m_aFinContact );
            }
            catch( Exception x ) {
                FinApplication.TraceException( x, "_CreateDialog" );
                m_aDocket.Append( OnlineDocketIcon.Critical, Txt.Get("OnlineContactFinTS_BadContact") );
                return null;
            }
            return aFinDialog;
        }

        private void _DisposeDialog()
        {
            // Dispose

            if( m_aFinDialog != null ) {
                // The dialog is set to null after Dispose, so a second call skips it. The contact
                // is released on every call.
                m_aFinDialog.Dispose();
                m_aFinDialog = null;
            }
            if( m_aFinContact != null ) {
                m_aFinContact.Release();
            }

            // Clears the connected account entry, so later orders and downloads add no sub-account
            // characteristic until OnConnect runs again.
            m_aHIUPD = null;
        }

        private bool _BeginDialog( FinDialogType nDialogType, string sCustID ) 
        {
            // Get PIN

            string sPin = GetPinForContact(m_aDocket);
            if (sPin == null) {
                return false;
            }

            // Authenticate
            if( m_aFinContact.SecurityMediaType != FinSecurityMediaType.Pin ) {
                // For any medium other than a plain PIN, the PIN unlocks the local security
                // medium. It is then cleared, so InitDialog receives null. For PIN/TAN, the PIN is
                // passed on to the bank.
                FinAuthenticateResult eAuthRes = m_aFinContact.Authenticate( sPin );
                sPin = null;
                if( eAuthRes != FinAuthenticateResult.Success ) {
                    _ShowAuthRes( eAuthRes );
                    m_aDocket.Append( OnlineDocketIcon.Info, Txt.Get("OnlineContactFinTS_Cancel") );
                    // After failed authentication the stored PIN and the PIN cache are both
                    // cleared, so the next attempt asks again.
                    Pin = null;
                    ClearPinCache();
                    return false;
                }
            }

            // Connect

            if( !m_aDocket.ConnectToInternet() ) return false;
            // The connection and cancel checks come after authentication, so a cancel during
            // connecting stops before any message is sent.
            if( m_aDocket.CancelFlag ) return false;

            string sText = string.Format( Txt.Get( "OnlineContactFinTS_Connect" ), ContactName );
            m_aDocket.Append( OnlineDocketIcon.Info, sText );

            FinMessage aMessage;
            FinMessageResult nResult = FinMessageResult.Success;

            try {
                // The current security function is saved before InitDialog so _ChooseTanProcess
                // can tell whether the bank no longer allows it.
                int nOldSecFunc = m_aFinContact.SecurityFunction;
                aMessage = m_aFinDialog.InitDialog( nDialogType, sCustID, sPin, null );
                _AppendMessageResponse( aMessage, null );
                // The result is taken from the bank's response after its status texts have been
                // shown in the docket.
                nResult = aMessage.EvaluateMessageResult();

                // If we get an error, see if we can change stuff around
                if( nResult != FinMessageResult.Success ) {

                    // Cancel the dialog first
                    m_aFinDialog.CancelDialog();

                    // At most one retry is made, and only for the two cases that set fRepeat.
                    bool fRepeat = false;
                    switch( nResult ) {
                    case FinMessageResult.ErrorProcPrepVersion:
                        {
                            // bank doesn't like the client version, switch to the alternative one
                            int nProcPreparationVersion = 5 - m_aFinDialog.ProcPreparationVersion;
                            // Subtracting from 5 switches between two versions: 3 becomes 2, and 2
                            // becomes 3. The new value is also saved on the contact, so later
                            // dialogs start with it.
                            m_aFinDialog.ProcPreparationVersion = nProcPreparationVersion;
                            m_aFinContact["ProcPreparationVersion"] = nProcPreparationVersion.ToString();
                            m_aDocket.Append(OnlineDocketIcon.Info, "Anmeldeversion von Bank nicht unterstützt.");
                            m_aDocket.Append(OnlineDocketIcon.Info, "Wiederholung mit alternativer Anmeldeversion...");
                            fRepeat = true;
                        }
                        break;

                    case FinMessageResult.ErrorTanProcess:
                        // A retry follows only if a different allowed TAN procedure was found and
                        // selected.
                        fRepeat = _ChooseTanProcess( nOldSecFunc );
                        break;

                    case FinMessageResult.ErrorSignatureID:
                    case FinMessageResult.ErrorCustSysID:
                        // A system ID or signature ID error resets the system ID to null and the
                        // signature ID to 1. There is no retry in this call, so the reset takes
                        // effect on the next connection.
                        m_aFinContact.CustSysID = null;
                        m_aFinContact.SignatureID = 1;
                        break;
                    }

                    // If the error generated a repeat condition, then rerun the message
                    if( fRepeat ) {
                        // The retry uses the same dialog type, customer ID and PIN.
                        aMessage = m_aFinDialog.InitDialog( nDialogType, sCustID, sPin, null );
                        _AppendMessageResponse( aMessage, null );
                        nResult = aMessage.EvaluateMessageResult();
                    }
                }
            }
            catch( FinCommServiceException ex ) {
                // Communication and security failures are reported and return false. Disposing the
                // dialog is left to the caller.
                FinApplication.TraceException( ex, "_BeginDialog" );
                _ShowCommError( ex );
                return false;
            }
            catch( FinSecurityException ex ) {
                FinApplication.TraceException( ex, "_BeginDialog" );
                _ShowSecurityError( ex.Code );
                return false;
            }

            // Show bank notices

            foreach( FinSegment aSegm in m_aFinDialog.BankNotices ) {
                // Element (2,1) is shown as the subject and element (3,1) as the notice text. Null
                // or empty values are skipped.
                string sSubject    = aSegm.GetStringElement( 2, 1 );
                string sNoticeText = aSegm.GetStringElement( 3, 1 );
                if( sSubject != null && sSubject.Length > 0 ) {
                    m_aDocket.Append( OnlineDocketIcon.Warning, sSubject );
                }
                if( sNoticeText != null && sNoticeText.Length > 0 ) {
                    m_aDocket.Append( OnlineDocketIcon.Warning, sNoticeText );
                }
            }

            // If the bank reported a wrong PIN, don't store this PIN
            if( nResult == FinMessageResult.ErrorPin ) {
                // A wrong PIN reported by the bank, even after a retry, removes the stored PIN and
                // clears the cache.
                Pin = null;
                ClearPinCache();
            }

            // Success is judged by the dialog state, not by nResult. A response with warnings
            // still counts if the dialog went online.
            return (m_aFinDialog.State == FinDialogState.Online);
        }

        private OnlineContactResult _ExecuteOrder( FinOrder aFinOrder, Order aOrder, bool fNeedTan )
        {
            // Decide whether we can execute the order without TAN

            FinMessage aResponse = null;
            // The security function is read once. It chooses the TAN path here and is passed to
            // _ChooseTanProcess after the response.
            int nSecFunc = m_aFinContact.SecurityFunction;

            try {
                if( fNeedTan ) {
                    // Security functions 900 to 997 inclusive use the challenge-based TAN path.
                    // Any other value asks for a classic TAN.
                    if( 900 <= nSecFunc && nSecFunc <= 997 )     aResponse = _ExecuteOrderWithIndexedTan( aFinOrder, nSecFunc );
                    else                                         aResponse = _ExecuteOrderWithClassicTan( aFinOrder );

                    // TAN procurement cancelled, leave
                    if( aResponse == null ) {
                        // A null response means TAN entry was cancelled. The order is not marked
                        // and Abort is returned.
                        m_aDocket.Append( OnlineDocketIcon.Info, Txt.Get("OnlineContactFinTS_Cancel") );
                        return OnlineContactResult.Abort;
                    }
                }
                else {
                    // Orders that need no TAN are sent with a null TAN.
                    aResponse = m_aFinDialog.ExecuteOrder( aFinOrder, null );
                }
            }
            catch( FinCommServiceException x ) {
                // Transport and security exceptions are reported and return Disconnect. The order
                // state and reference are left unset.
                FinApplication.TraceException( x, "_ExecuteOrder" );
                _ShowCommError( x );
                return OnlineContactResult.Disconnect;
            }
            catch( FinSecurityException x ) {
                FinApplication.TraceException( x, "_ExecuteOrder" );
                _ShowSecurityError( x.Code );
                return OnlineContactResult.Disconnect;
            }

            _AppendMessageResponse( aResponse, aOrder );

            FinMessageResult nResult = aResponse.EvaluateMessageResult();
            if( nResult == FinMessageResult.ErrorTanProcess ) {
                // A TAN procedure error switches the contact to another allowed procedure for
                // later orders. This order's result still comes from the status segment below.
                _ChooseTanProcess( nSecFunc );
            }

            OnlineContactResult cResult;
            // Failure, warnings and plain success map to the three order states. Both success
            // cases return Success.
            if( !aResponse.StatusSegment.Success ) {
                if( aOrder != null ) aOrder.State = OrderState.Failed;
                cResult = OnlineContactResult.Error;
            }
            else if( aResponse.StatusSegment.Warnings ) {
                if( aOrder != null ) aOrder.State = OrderState.SucceededWarning;
                cResult = OnlineContactResult.Success;
            }
            else {
                if( aOrder != null ) aOrder.State = OrderState.Succeeded;
                cResult = OnlineContactResult.Success;
            }

            if( aOrder != null ) {
                // The reference joins dialog ID, message number and order segment number with
                // slashes; dialog "D1", message 3 and segment 4 give "D1/3/4".
                aOrder.OrderReference = aResponse.DialogID + "/" + aResponse.MsgNo + "/" + aFinOrder.OrderSegNo;
            }

            return cResult;
        }

        private FinMessage _ExecuteOrderWithClassicTan( FinOrder aFinOrder ) 
        {
            // A null TAN from the base class means the user cancelled. Null is returned so
            // _ExecuteOrder aborts.
            string sTan = GetTanForContact(m_aDocket);

            if (sTan == null) {
                return null;
            }

            return m_aFinDialog.ExecuteOrder( aFinOrder, sTan );
        }
        
        private FinMessage _ExecuteOrderWithIndexedTan( FinOrder aFinOrder, int nSecFunc )
        {
            // Execute order

            FinMessage aResponse = null;
            // Runs in two steps. The order is first sent with TAN information, and the bank may
            // return a challenge. If it does, a TAN is obtained and sent in a second step built
            // from the same TAN information.
            FinTanInfo aFinTanInfo = new FinTanInfo();
            // Reads the TAN builder from the BPD directly, not through the cached _GetTanBuilder.
            FinTanBuilder aTanBuilder = m_aFinContact.BPD.TanBuilder;
            FinTanProcessParameters aTanProc = aTanBuilder.FindTanProcessParameters( nSecFunc );

            FinChallengeInfo aChallenge;
            aResponse = m_aFinDialog.ExecuteOrderWithTanInfo( aFinOrder, ref aFinTanInfo, out aChallenge );

            // Check whether we need a TAN
            if( aResponse.StatusSegment.Success && aChallenge != null ) {
                string sChallenge = string.Format( Txt.Get( "OnlineContactFinTS_Challenge" ), aChallenge.Challenge );								
                m_aDocket.Append( OnlineDocketIcon.Info, sChallenge );

                // ProcureTanForContact is tried first. Only if it returns null does the user get
                // the challenge dialog.
                string sClassicTan = ProcureTanForContact(m_aDocket, aChallenge.Challenge);

                if( sClassicTan == null ) {
                    OnlineCredential aCredential = new OnlineCredential();
                    // The dialog follows the procedure's parameters: the TAN has at least 1 and at
                    // most the procedure's maximum number of characters, is numeric only when
                    // TanFormat is 1, and the challenge label ends with a colon.
                    aCredential.Flags               = OnlineCredentialFlags.VisibleInput | OnlineCredentialFlags.Challenge;
                    aCredential.Caption             = aTanProc.Name;
                    aCredential.Prompt              = Txt.Get("OnlineContactFinTS_ITanPrompt");
                    aCredential.ChallengeLabel      = aTanProc.ChallengeLabel;
                    aCredential.ChallengeValue      = aChallenge.Challenge;
                    aCredential.SecretLabel         = Txt.Get("OnlineContactFinTS_ITanLabel");
                    aCredential.SecretMinLength     = 1;
                    aCredential.SecretMaxLength     = aTanProc.MaxTanLength;
                    if( aTanProc.TanFormat == 1 )   aCredential.Flags |= OnlineCredentialFlags.NumericInput;
                    if( aCredential.ChallengeLabel.EndsWith( ":" ) == false ) aCredential.ChallengeLabel += ":";

                    DialogResult aDialogResult = m_aDocket.GetCredential( aCredential );
                    if( aDialogResult != DialogResult.OK ) {
                        // A cancelled dialog returns null, which _ExecuteOrder reports as an
                        // abort.
                        return null;
                    }
                    sClassicTan = aCredential.SecretValue;
                }

                // Second step of the two-step process, built with 2 and the TAN information filled
                // in by the first call.
                FinTan aFinTan = aTanBuilder.Build( aFinOrder, 2, aFinTanInfo, false );  // continue
                aResponse = m_aFinDialog.ExecuteOrder( aFinTan, sClassicTan );
            }

            return aResponse;
        }

        private bool _ChooseTanProcess( int nOldSecFunc )
        {
            // Acts only when the TAN builder is supported and the old security function is no
            // longer allowed. It takes the first allowed function, which must be non-empty, parse
            // as an integer, have procedure parameters and differ from the old one. It then
            // selects that procedure and returns true.
            FinTanBuilder aTanBuilder = _GetTanBuilder();
            if( aTanBuilder != null && aTanBuilder.IsSupported ) {
                if( !m_aFinContact.IsAllowedSecurityFunction( nOldSecFunc ) ) {
                    string[] aSecFuncs = m_aFinContact.AllowedSecurityFunctions;
                    if( aSecFuncs != null && aSecFuncs.Length > 0 && aSecFuncs[0] != null && aSecFuncs[0] != "" ) {
                        int nNewSecFunc = int.Parse( aSecFuncs[0] );
                        FinTanProcessParameters aTanProc = aTanBuilder.FindTanProcessParameters(nNewSecFunc);
                        if( aTanProc != null && nOldSecFunc != nNewSecFunc ) {
                            m_aDocket.Append( OnlineDocketIcon.Info, Txt.Get("OnlineContactFinTS_ChangeTanProc") );
                            m_aDocket.Append( OnlineDocketIcon.Info, aTanProc.Name );
                            TanProcedure = aTanProc.TechnicalIdentification;
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        private void _StartTrace( IOnlineDocket aDocket )
        {
            // Each call subscribes a new delegate, so every _StartTrace must be matched by one
            // _StopTrace.
            m_aDocket = aDocket;

            // Forward tracing messages to docket
            m_aTraceEventHandler = new FinMonitorTraceEventHandler( OnTrace );
            FinMonitor.Singleton.MonitorTraceEvent += m_aTraceEventHandler;
        }

        private void _StopTrace()
        {
            // Unsubscribes only when a handler is present. m_aDocket is cleared in all cases.
            if( m_aTraceEventHandler != null ) {
                FinMonitor.Singleton.MonitorTraceEvent -= m_aTraceEventHandler;
                m_aTraceEventHandler = null;
            }
            m_aDocket = null;
        }

        private void _AppendMessageResponse( FinMessage aMessage, Order aOrder )
        {
            // Always process top-level status
            foreach( FinStatus aStatus in aMessage.StatusSegment ) {
                int nStatusCode = aStatus.Code;
                switch( nStatusCode ) {
                case 1060:
                case 3060:
                case 9050:
                    // Don't show this
                    break;
                
                default:
                    // Show this
                    string sText0 = aStatus.ToString();
                    m_aDocket.Append( _GetIconForStatusCode(nStatusCode), sText0 );
                    if( aOrder != null ) aOrder.AddResponseText( sText0 );
                    break;
                }
            }

            // Report all orphan status segments
            foreach( FinStatusSegment aStatusSegment in aMessage.OrphanStatusSegments ) {
                // Status segments not tied to an order are shown in full, with threshold 0 and no
                // order type.
                _AppendStatusSegment( aStatusSegment, aOrder, null, 0 );
            }

            // Report all order response status segments
            foreach( FinOrder aOrderSegm in aMessage.Orders ) {
                if( aOrderSegm.StatusSegment != null ) {
                    // Order segments without a status segment are skipped.
                    _AppendStatusSegment( aOrderSegm.StatusSegment, aOrder, aOrderSegm.OrderType, 0 );
                }
            }
        }

        private void _AppendStatusSegment( FinStatusSegment aStatusSegment, Order aOrder, string sOrderType, int nThreshold )
        {
            // Show all of a particular response segment
            foreach( FinStatus aStatus in aStatusSegment ) {

                // Filters by order type. For HKVVB, codes below 100, 3050 and 3920 are hidden; for
                // HKIDN, codes below 100 and 3920; for HKISA, codes below 100. Since every caller
                // passes threshold 0, the check below lets all remaining codes through.
                if( sOrderType == "HKVVB" ) {
                    // Ignore all successful responses
                    if( aStatus.Code < 100 || aStatus.Code == 3050 )  continue;
                    if( aStatus.Code == 3920 )                        continue;
                }
                else if( sOrderType == "HKIDN" ) {
                    // Ignore all successful responses
                    if( aStatus.Code < 100 )                                         continue;
                    if( aStatus.Code == 3920 )                                       continue;
                }
                else if( sOrderType == "HKISA" ) {
                    // Ignore all successful responses
                    if( aStatus.Code < 100 )                                         continue;
                }

                if( aStatus.Code >= nThreshold ) {
                    string sText = aStatus.ToString();
                    m_aDocket.Append( _GetIconForStatusCode( aStatus.Code ), sText );
                    if( aOrder != null ) aOrder.AddResponseText( sText );
                }
            }
        }

        private OnlineDocketIcon _GetIconForStatusCode( int nStatusCode )
        {
            OnlineDocketIcon aIcon;
            // Icons by code range: 9000 and up is Critical, 3000 and up Warning, 1000 and up Info,
            // anything lower Success. For example, 3920 gives Warning and 20 gives Success.
            if( nStatusCode >= 9000 )     aIcon = OnlineDocketIcon.Critical;
            else if( nStatusCode >= 3000 ) aIcon = OnlineDocketIcon.Warning;
            else if( nStatusCode >= 1000 ) aIcon = OnlineDocketIcon.Info;
            else                           aIcon = OnlineDocketIcon.Success;
            return aIcon;
        }
        
        private FinXmlOrderBuilder _GetXmlOrderBuilder()
        {	
			// Returns null while the contact is not synchronised, which callers read as "not
			// available". Once created, the builder is cached until OnSynchronise clears it.
			if( m_aXmlOrderBuilder == null && m_aFinContact.IsSynchronised ) {
                
				// Load transmogrifier rules
                if( g_aTransmogrifierRepository == null ) {
                    // The repository is created and loaded only once and then shared by all
                    // instances.
                    g_aTransmogrifierRepository = new FinTransmogrifierRepository();
                    Stream aStream = FinApplication.GetResourceStream( "syntax.xml" );
					g_aTransmogrifierRepository.Load( aStream );
                }

				// Create builder instance
				m_aXmlOrderBuilder = new FinXmlOrderBuilder( m_aFinContact, g_aTransmogrifierRepository );
			}

			return m_aXmlOrderBuilder;
        }
        
        private FinAcctMvmtsSpecifiedPeriodBuilder _GetAcctMvmtsBuilder()
        {	
			// The other builder getters follow the same pattern: created only for a synchronised
			// contact, then cached.
			if (m_aAcctMvmtsBuilder == null && m_aFinContact.IsSynchronised) {
				m_aAcctMvmtsBuilder = new FinAcctMvmtsSpecifiedPeriodBuilder( m_aFinContact );
			}
			return m_aAcctMvmtsBuilder;
        }
        
        private FinAcctBalBuilder _GetAcctBalBuilder()
        {	
			if (m_aAcctBalBuilder == null && m_aFinContact.IsSynchronised) {
				m_aAcctBalBuilder = new FinAcctBalBuilder( m_aFinContact );
			}
			return m_aAcctBalBuilder;
        }
        
        private FinAllStoBuilder _GetAllStoBuilder()
        {	
			if ( m_aAllStoBuilder == null && m_aFinContact.IsSynchronised ) {
				m_aAllStoBuilder = new FinAllStoBuilder( m_aFinContact );
			}
			return m_aAllStoBuilder;
        }
        
        private FinOutstandingPostdatedSingRemittBuilder _GetOutstandingPostdatedSingRemittBuilder()
        {	
			if( m_aOutstandingPostdatedSingRemittBuilder == null && m_aFinContact.IsSynchronised ) {
				m_aOutstandingPostdatedSingRemittBuilder = new FinOutstandingPostdatedSingRemittBuilder( m_aFinContact );
			}
			return m_aOutstandingPostdatedSingRemittBuilder;
        }
        
        private FinTanBuilder _GetTanBuilder()
        {
            // The TAN builder needs only a BPD, not a synchronised contact.
            if( m_aTanBuilder == null && m_aFinContact.BPD != null ) {
                m_aTanBuilder = m_aFinContact.BPD.TanBuilder;
            }
            return m_aTanBuilder;
        }

        private bool _SupportsParameterType( string sParameterType )
        {
            FinBankParamData aBPD = m_aFinContact.BPD;
            if( aBPD == null ) {
                return false;
            }
            
            // Only the presence of the parameter segment is checked. Its content is not read.
            FinSegment aSegm = aBPD.FindParameterSegment( sParameterType, 0 );
            return (aSegm != null);
        }
        
        private bool _SupportsSegmentType( Acct aAcct, string sSegmentType )
        {
            FinUserParamData aUPD = m_aFinContact.UPD;
            // Permissive by default. With no UPD, UPD usage 1, or no matching account entry, every
            // job counts as allowed.
            if( aUPD == null || aUPD.Usage == 1 ) {
                return true;
            }

            FinAcctInfo aHIUPD = _FindAcctInfo( aUPD, aAcct );
            if( aHIUPD == null ) {
                return true;
            }

            return aHIUPD.IsAllowed( sSegmentType );
        }

        private FinAcctInfo _FindAcctInfo( FinUserParamData aUPD, Acct aAcct )
        {
            // Leading zeros are ignored on both sides, so "0012345" matches "12345". Bank code and
            // currency must match exactly. Depot entries are skipped, and the first match wins.
            string sAcctNo       = aAcct.AcctNo.TrimStart(new char[] {'0'});
            string sBankCode     = aAcct.BankCode;
            string sCurrency     = aAcct.Currency;

            foreach( FinAcctInfo aHIUPD in aUPD ) {
                FinAcct aFinAcct = aHIUPD.Acct;
                if( aFinAcct.AcctNo.TrimStart( new char[] {'0',} ) == sAcctNo && aFinAcct.BankCode == sBankCode && 
                    aFinAcct.Currency == sCurrency && !_IsDepot( aHIUPD ) ) {
                    return aHIUPD;
                }
            }

            return null;
        }

        private void _ShowAuthRes( FinAuthenticateResult nAuthRes )
        {
            string sAuthMessage = GetAuthResMessage( nAuthRes, m_aFinContact.SecurityMediaType );
            // Clears the stored PIN before reporting the authentication failure.
            Pin = null;  // if it was not a communication error, it must be wrong
            m_aDocket.Append( OnlineDocketIcon.Critical, sAuthMessage );
        }

        private void _ShowCommError( FinCommServiceException xCommService )
        {
            // Maps the communication failure code to a docket message.
            switch( xCommService.Code ) {
            case FinCommServiceExceptionCode.DecompressError:
            case FinCommServiceExceptionCode.CompressError:
                m_aDocket.Append( OnlineDocketIcon.Critical, Txt.Get("OnlineContactFinTS_BadComm") );
                break;

            case FinCommServiceExceptionCode.ConnectFailure:
                m_aDocket.Append( OnlineDocketIcon.Critical, Txt.Get("OnlineContactFinTS_ConnectFail") );
                break;
            case FinCommServiceExceptionCode.ConnectionClosed:
                m_aDocket.Append( OnlineDocketIcon.Critical, Txt.Get("OnlineContactFinTS_ConnectionClosed") );
                break;

            case FinCommServiceExceptionCode.ProtocolError:
                WebException xWeb     = null;
                string       sMessage = null;
                if( xCommService.InnerException != null ) {
                    // A WebException inside a protocol error is shown with its Status name; any
                    // other protocol error gets a generic text.
                    xWeb = xCommService.InnerException as WebException;
                }
                if( xWeb != null ) {
                    sMessage = string.Format( Txt.Get("OnlineContactFinTS_WebException"), xWeb.Status.ToString() );
                }
                else {
                    sMessage  = Txt.Get("OnlineContactFinTS_ProtError");
                }
                m_aDocket.Append( OnlineDocketIcon.Critical, sMessage );
                break;

            case FinCommServiceExceptionCode.Timeout:
                m_aDocket.Append( OnlineDocketIcon.Critical, Txt.Get("OnlineContactFinTS_Timeout") );
                break;

            default:
                m_aDocket.Append( OnlineDocketIcon.Critical, Txt.Get("OnlineContactFinTS_CommException") );
                break;
            }
        }

        private void _ShowSecurityError( FinSecurityExceptionCode nCode )
        {
            // Maps the security failure code to a docket message. Problems with either side's key
            // share one text.
            switch( nCode ) {
            case FinSecurityExceptionCode.BankKeyError:   
            case FinSecurityExceptionCode.OurKeyError:
                m_aDocket.Append( OnlineDocketIcon.Critical, Txt.Get("OnlineContactFinTS_DecryptFail") );
                break;
                
            case FinSecurityExceptionCode.Error:   
                m_aDocket.Append( OnlineDocketIcon.Critical, Txt.Get("OnlineContactFinTS_VerifyFail") );
                break;

            case FinSecurityExceptionCode.BrokenKeyFile:   
                m_aDocket.Append( OnlineDocketIcon.Critical, Txt.Get("OnlineContactFinTS_BrokenKeyFile") );
                break;

            case FinSecurityExceptionCode.IncompleteSecurityMedia:   
                m_aDocket.Append( OnlineDocketIcon.Critical, Txt.Get("OnlineContactFinTS_IncompleteSec") );
                break;

            default:
                m_aDocket.Append( OnlineDocketIcon.Critical, Txt.Get("OnlineContactFinTS_SecException") );
                break;
            }
        }

        private void _AddAllAccts( IList vaAcctList )
        {
            // Use UPDs to detect new accounts

            FinUserParamData aUPD = m_aFinContact.UPD;
            // Without a UPD, no accounts are added.
            if( aUPD == null ) return;

            foreach( FinAcctInfo aHIUPD in aUPD ) {

                FinAcct aFinAcct = aHIUPD.Acct;
                // Entries lacking a bank code or account number are skipped, as are depot entries.
                // Every other entry is appended, with no check against accounts already in the
                // list.
                if( aFinAcct.BankCode == null || aFinAcct.AcctNo == null || _IsDepot(aHIUPD) ) {
                    continue;
                }

                Acct aNewAcct           = new Acct( ParentContacts.ParentModel );
                // Every new account gets country "DE", the contact's name, and the UPD account
                // name as both name and description.
                aNewAcct.CountryCode    = "DE";
                aNewAcct.BankCode       = aFinAcct.BankCode;
                aNewAcct.AcctNo         = aFinAcct.AcctNo;
                aNewAcct.Currency       = aFinAcct.Currency;
                aNewAcct.AcctName       = aHIUPD.AcctName;
                aNewAcct.ContactName    = ContactName;

                // Line breaks in the holder name are replaced with a space.
                aNewAcct.AcctHolderName = aFinAcct.HolderName.Replace("\r\n", " "); 
                aNewAcct.AcctDescription = aHIUPD.AcctName;
                if (aNewAcct.Currency == null) {
                    // A missing currency defaults to "EUR".
                    aNewAcct.Currency = "EUR";
                }

                // Set IBAN

                try {
                    if( aHIUPD.IBAN != null ) {
                        // An IBAN that SwiftIBAN rejects is ignored, and the account is added
                        // without one.
                        aNewAcct.IBAN = new SwiftIBAN( aHIUPD.IBAN );
                    }
                }
                catch {
                    // Malformed IBAN, just skip it
                }
                
                vaAcctList.Add( aNewAcct );
            }
        }

        /// <summary>
        /// Detect depot accounts based on various criteria.
        /// </summary>
        /// <returns>true if depot account</returns>
        private bool _IsDepot( FinAcctInfo aHIUPD )
        {
            // Check for explicit account type
            int nAcctType = aHIUPD.AcctType;
            // Account types 30 to 39 and 60 to 69 inclusive count as depot accounts.
            if( 30 <= nAcctType && nAcctType <= 39 || 60 <= nAcctType && nAcctType <= 69 ) {
                return true;
            }

            // Check for Comdirect Bank depot
            string sSubAcctCharacteristic = aHIUPD.Acct.SubAcctCharacteristic;
            // Two fixed sub-account characteristic values also mark a depot.
            if( sSubAcctCharacteristic == "EUR400" ) {
                return true;
            }
            if( sSubAcctCharacteristic == "Depot" ) {
                return true;
            }

            // Check for "Depot" in name    
            if( string.Compare( aHIUPD.AcctName,                    "Depot", true ) == 0 ) {
                // The comparison covers the whole name, ignoring case, so only a name equal to
                // "Depot" matches.
                return true;
            }

            // Check for depot account indicators
            if( aHIUPD.IsAllowed( "HKWPD" ) &&
                !aHIUPD.IsAllowed( "HKSAL" ) && 
                !aHIUPD.IsAllowed( "HKKAZ" ) ) {
                // An account that allows HKWPD but neither HKSAL nor HKKAZ is treated as a depot.
                return true;
            }

            return false;
        }
        #endregion
    }
}
