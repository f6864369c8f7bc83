/*
 * Keeps an account's pending payments in a list sorted by date, and after each change writes the
 * pending total, count and earliest date back to the owning account. Payments arrive through Add,
 * XML loading, or import of bank statement lines from interim reports and MT942 migration. Every
 * one of these paths inserts through _InternalAdd, which keeps the date order and sets the
 * payment's back-reference. Outbox notifications find a payment by its outbox ID and move it
 * between local, outbox and bank states. Statement lines are paired with existing payments by a
 * score from _MatchPaymt, and most mutating paths set IsDirty so the Persist base knows the list
 * changed.
 */
using System;
using System.Collections;
using System.Text;
using System.Xml;

using Galvira.Qif;
using Galvira.Swift;
using Galvira.FinTS;

namespace Galvira.FinModel
{
    /// <summary>
    /// A list of account payments.
    /// </summary>
    internal class AcctPaymts : Persist
    {
        /// <summary>
        /// Owning account, which receives PendingAmount, PendingCount and PendingNextDate from
        /// _InternalUpdateAcct.
        /// </summary>
        private Acct m_aAcct;
        /// <summary>
        /// Payments in ascending Date order, as maintained by _InternalAdd; removals keep the
        /// remaining order intact.
        /// </summary>
        private ArrayList m_vaPaymts;

        internal AcctPaymts(
            Model aModel,
            Acct aAcct
            ) : base(aModel, true)
        {
            m_aAcct = aAcct;
            m_vaPaymts = new ArrayList(20);
        }
        
        internal Acct Acct
        {
            get { return m_aAcct; }
        }

        internal int Count
        {
            get { return m_vaPaymts.Count; }
        }

        internal AcctPaymt this[ int nIndex ]
        {
            get { return (AcctPaymt)m_vaPaymts[ nIndex ]; }
        }

        /// <summary>
        /// Inserts at its date position and refreshes the account figures before marking the list
        /// dirty.
        /// </summary>
        internal void Add( AcctPaymt aPaymt )
        {
            _InternalAdd( aPaymt );
            _InternalUpdateAcct();
            this.IsDirty = true;
        }

        /// <summary>
        /// ArrayList.Remove drops the first equal element and does nothing if the payment is
        /// absent, yet totals are still recomputed and IsDirty is still set.
        /// </summary>
        internal void Remove( AcctPaymt aPaymt )
        {
            m_vaPaymts.Remove( aPaymt );
            _InternalUpdateAcct();
            this.IsDirty = true;
        }

        /// <summary>
        /// Removes every payment whose State shares at least one bit with nStates; IsDirty is set
        /// inside _InternalClear only when something was actually removed.
        /// </summary>
        internal void Clear( AcctPaymtState nStates )
        {
            _InternalClear( nStates );
            _InternalUpdateAcct();
        }

        /// <summary>
        /// Recomputes the account's pending figures from the current list without changing the
        /// list.
        /// </summary>
        internal void UpdateAcct()
        {
            _InternalUpdateAcct();
        }

        /// <summary>
        /// An unknown outbox ID is ignored; with a null ID, _FindByOutboxID returns the first
        /// payment whose OutboxID is null. Only the cancellation-confirmed branch below sets
        /// IsDirty here.
        /// </summary>
        internal void OutboxNotify(
            string sOutboxID,
            OrderState nNewOrderState
            )
        {
            AcctPaymt aPaymt = _FindByOutboxID( sOutboxID );
            if (aPaymt == null)
            {
                return;
            }

            switch ( nNewOrderState )
            {
                case OrderState.Active :
                    // Clears only the Warning bit; all other state bits stay as they were.
                    aPaymt.State &= ~AcctPaymtState.Warning;
                    break;

                case OrderState.Failed :
                    aPaymt.State |= AcctPaymtState.Warning;
                    break;

                // The order left the outbox, so the link is dropped; outbox remittances fall back
                // to Local, and a pending cancellation falls back to the bank postdated state it
                // was meant to cancel.
                case OrderState.Deleted :
                    aPaymt.OutboxID = null;
                    // Masking with All means bits outside it, such as any Warning bit set above,
                    // do not change which case is chosen.
                    switch ( aPaymt.State & AcctPaymtState.All )
                    {
                        case AcctPaymtState.Local :
                        case AcctPaymtState.BankRemitt :
                            break;

                        case AcctPaymtState.OutboxRemitt :
                        case AcctPaymtState.OutboxPostdatedRemitt :
                            aPaymt.State = AcctPaymtState.Local;
                            break;

                        case AcctPaymtState.OutboxCancelPostdatedRemitt :
                            aPaymt.State = AcctPaymtState.BankPostdatedRemitt;
                            break;

                        default :
                            break;
                    }
                    break;

                // Every other order state advances outbox payments to their bank counterpart, and
                // a confirmed cancellation removes the payment altogether.
                default :
                    switch ( aPaymt.State & AcctPaymtState.All )
                    {
                        case AcctPaymtState.Local :
                        case AcctPaymtState.BankRemitt :
                            break;

                        case AcctPaymtState.OutboxRemitt :
                            aPaymt.State = AcctPaymtState.BankRemittSent;
                            break;

                        case AcctPaymtState.OutboxPostdatedRemitt :
                            aPaymt.State = AcctPaymtState.BankPostdatedRemitt;
                            break;

                        case AcctPaymtState.OutboxCancelPostdatedRemitt :
                            // Removal changes the count and sum, so the account figures are
                            // refreshed and the list is marked dirty.
                            m_vaPaymts.Remove( aPaymt );
                            _InternalUpdateAcct();
                            this.IsDirty = true;
                            break;

                        default :
                            break;
                    }
                    break;
            }
        }

        /// <summary>
        /// Scores only payments that share a bit with nStates, tracks the top score and how many
        /// payments reached it, and returns a payment only if that top score is unique and at least
        /// nMinScore. Example: scores 104 and 104 give nMatches 2, so null is returned; scores 1
        /// and 3 with nMinScore 2 return the payment that scored 3.
        /// </summary>
        internal AcctPaymt FindBestMatch(
            SwiftStatementLine aStmtLine,
            AcctPaymtState nStates,
            int nMinScore
            )
        {
            AcctPaymt aMatch = null;
            int nScore = 0;
            int nMatches = 0;

            foreach ( AcctPaymt tmp in m_vaPaymts )
            {
                if ( ( tmp.State & nStates ) != 0 )
                {
                    int nMatchScore = _MatchPaymt( tmp, aStmtLine );
                    if ( nMatchScore > 0 )
                    {
                        // A strictly higher score replaces the candidate and resets the tie count
                        // to one.
                        if ( nMatchScore > nScore )
                        {
                            aMatch = tmp;
                            nScore = nMatchScore;
                            nMatches = 1;
                        }
                        else if ( nMatchScore == nScore )
                        {
                            nMatches++;
                        }
                    }
                }
            }

            if ( nScore >= nMinScore && nMatches == 1 )
            {
                return aMatch;
            }

            return null;
        }

        /// <summary>
        /// Reconciles bank remittances with a fresh interim report. Existing bank remittances are
        /// marked Delete, and each statement line either claims one of them, which clears its mark,
        /// or is imported as a new payment. Whatever is still marked at the end is removed. Newly
        /// imported payments are also BankRemitt, so later lines in the same report can match them.
        /// </summary>
        internal void ImportDownload( SwiftInterimTransRept aInterimTransRept )
        {
            int i;
            for ( i = 0; i < m_vaPaymts.Count; i++ )
            {
                AcctPaymt tmp = (AcctPaymt)m_vaPaymts[ i ];
                // Only payments whose masked state is exactly BankRemitt are marked; local and
                // outbox payments are never swept.
                if ( ( tmp.State & AcctPaymtState.All ) == AcctPaymtState.BankRemitt )
                {
                    tmp.State |= AcctPaymtState.Delete;
                }
            }

            foreach ( SwiftStatementLine stmtLine in aInterimTransRept.StatementLines )
            {
                // Minimum score 2: an amount-only match scores 1, so at least one further agreeing
                // field, such as the bank code, is required.
                AcctPaymt aMatch = FindBestMatch(
                    stmtLine,
                    AcctPaymtState.BankRemitt | AcctPaymtState.Delete,
                    2
                    );
                if ( aMatch != null )
                {
                    // Assigning the whole state drops the Delete mark along with any other bits
                    // the payment carried.
                    aMatch.State = AcctPaymtState.BankRemitt;
                }
                else
                {
                    _InternalImport( stmtLine );
                }
            }

            // Sweeps the bank remittances that no statement line claimed.
            _InternalClear( AcctPaymtState.Delete );
            _InternalUpdateAcct();
            this.IsDirty = true;
        }

        /// <summary>
        /// Reads fields until end of text or stream and turns each statement line into a Local
        /// payment, returning true. Any exception returns false; payments already added stay in the
        /// list, but account figures are not refreshed and IsDirty is not set.
        /// </summary>
        internal bool MigrateMT942( SwiftStatementReader aMT942Reader )
        {
            try
            {
                for ( ; ; )
                {
                    SwiftStatementReaderState nState = aMT942Reader.ReadField();
                    switch ( nState )
                    {
                        case SwiftStatementReaderState.StatementLine :
                            SwiftStatementLine aStmtLine = aMT942Reader.StatementLine;
                            AcctPaymt aPaymt = _InternalImport( aStmtLine );
                            aPaymt.State = AcctPaymtState.Local;
                            // A bank reference beginning with "OB" is kept as the payment's outbox
                            // ID.
                            if ( ( aStmtLine.BankRef != null )
                            &&   ( aStmtLine.BankRef.StartsWith( "OB" ) ) )
                            {
                                aPaymt.OutboxID = aStmtLine.BankRef;
                            }
                            if ( ( aStmtLine.OwnerRef != null )
                            &&   ( aStmtLine.OwnerRef != "NONREF" ) )
                            {
                                // Int32.Parse throws on non-numeric text, which ends the migration
                                // through the catch below with false.
                                aPaymt.OutlookOID = Int32.Parse( aStmtLine.OwnerRef );
                                // Assigns the flags outright, replacing any flags already set.
                                aPaymt.Flags = AcctPaymtFlags.Reminder;
                            }
                            aPaymt.Category = aStmtLine.SupplementaryDetails;
                            break;
                            
                        case SwiftStatementReaderState.EndOfText :
                        case SwiftStatementReaderState.EndOfStream :
                        {
                            _InternalUpdateAcct();
                            this.IsDirty = true;
                            return true;
                        }
                    }
                }
            }
            catch
            { }
            
            return false;
        }

        /// <summary>
        /// Reads a Paymts element holding Paymt children. Each child goes through _InternalAdd, so
        /// the list ends up date-sorted whatever the file order. Loading does not set IsDirty.
        /// </summary>
        protected override bool OnReadXml( XmlReader aXmlReader )
        {
            aXmlReader.ReadStartElement( "Paymts" );
            if ( !aXmlReader.EOF )
            {
                while ( aXmlReader.IsStartElement( "Paymt" ) )
                {
                    // The loop relies on AcctPaymt.ReadXml consuming its whole element, so the
                    // next IsStartElement check sees the following sibling.
                    AcctPaymt aPaymt = new AcctPaymt();
                    aPaymt.ReadXml( aXmlReader );
                    _InternalAdd( aPaymt );
                }
                aXmlReader.ReadEndElement();
            }
            _InternalUpdateAcct();
            return true;
        }

        /// <summary>
        /// Writes the payments in list order, which is ascending by date.
        /// </summary>
        protected override void OnWriteXml( XmlWriter aXmlWriter )
        {
            aXmlWriter.WriteStartElement( "Paymts" );
            foreach ( AcctPaymt aPaymt in m_vaPaymts )
            {
                aPaymt.WriteXml( aXmlWriter );
            }
            aXmlWriter.WriteEndElement();
        }

        /// <summary>
        /// Orders payments by Date only; payments on the same date compare as equal.
        /// </summary>
        private class PaymtDateComparer : IComparer
        {
            int IComparer.Compare( object x, object y )
            {
                AcctPaymt xPaymt = (AcctPaymt)x;
                AcctPaymt yPaymt = (AcctPaymt)y;
                return xPaymt.Date.CompareTo( yPaymt.Date );
            }
        }
        private static PaymtDateComparer g_aComparer = new PaymtDateComparer();

        /// <summary>
        /// Builds a bank remittance from a statement line, using the owning account as the ordering
        /// side and the line's counterparty as payee or payer. The payment's date is the line's
        /// value date when present, otherwise whatever the AcctPaymt constructor sets. The new
        /// payment is inserted as BankRemitt and returned so callers can overwrite its state and
        /// fields.
        /// </summary>
        private AcctPaymt _InternalImport( SwiftStatementLine aStmtLine )
        {
            FinRemitt aRemitt = new FinRemitt();
            aRemitt.OrderingCustAcct = new FinAcct( m_aAcct.AcctNo, "280", m_aAcct.BankCode );
            aRemitt.PayeePayerAcct = new FinAcct( aStmtLine.PayeePayerAcctNo, "280", aStmtLine.PayeePayerBankCode );
            aRemitt.PayeePayerName1 = aStmtLine.PayeePayerName1;
            aRemitt.PayeePayerName2 = aStmtLine.PayeePayerName2;
            aRemitt.Amount = aStmtLine.Amount;
            aRemitt.PaymtPurpose = aStmtLine.PaymtPurpose;
            
            AcctPaymt aPaymt = new AcctPaymt( aRemitt, aStmtLine.IsDebit );
            if (! aStmtLine.ValueDate.IsNull)
            {
                aPaymt.Date = aStmtLine.ValueDate.ToDateTime();
            }
            
            aPaymt.State = AcctPaymtState.BankRemitt;
            _InternalAdd( aPaymt );
            
            return aPaymt;
        }

        /// <summary>
        /// BinarySearch returns either the index of a same-date payment or the bitwise complement
        /// of the insertion point, and both are valid insert positions. Example: dates [1, 3, 5]
        /// and a new date 4 give ~2, so insertion happens at 2, producing [1, 3, 4, 5]. Among
        /// payments on the same date, order is not defined.
        /// </summary>
        private void _InternalAdd( AcctPaymt aPaymt )
        {
            int nIndex = m_vaPaymts.BinarySearch(
                0,
                m_vaPaymts.Count,
                aPaymt,
                g_aComparer
                );
            if ( nIndex < 0 )
            {
                nIndex = ~nIndex;
            }

            m_vaPaymts.Insert( nIndex, aPaymt );
            // Back-reference from the payment to this list.
            aPaymt.Paymts = this;
        }

        /// <summary>
        /// Walks backwards so RemoveAt does not shift entries that have not been visited yet.
        /// </summary>
        private void _InternalClear( AcctPaymtState nStates )
        {
            for ( int n = m_vaPaymts.Count-1; n >= 0; n-- )
            {
                AcctPaymt aPaymt = (AcctPaymt)m_vaPaymts[ n ];
                if ( ( aPaymt.State & nStates ) != 0 )
                {
                    m_vaPaymts.RemoveAt( n );
                    this.IsDirty = true;
                }
            }
        }
        
        /// <summary>
        /// Sums DecValue over all payments and finds the earliest Date with a full scan. An empty
        /// list yields amount 0, count 0 and SwiftDate.NullDate, because DateTime.MaxValue would
        /// otherwise be reported as the date.
        /// </summary>
        private void _InternalUpdateAcct()
        {
            decimal nAmount = 0;
            int nCount = m_vaPaymts.Count;
            DateTime nDate = DateTime.MaxValue;
            
            for ( int n = 0; n < nCount; n++ )
            {
                AcctPaymt aPaymt = (AcctPaymt)m_vaPaymts[ n ];
                nAmount += aPaymt.DecValue;
                if ( aPaymt.Date < nDate )
                {
                    nDate = aPaymt.Date;
                }
            }

            m_aAcct.PendingAmount = nAmount;
            m_aAcct.PendingCount = nCount;
            m_aAcct.PendingNextDate = ( nCount == 0 ) ? SwiftDate.NullDate : new SwiftDate( nDate );
        }
        
        /// <summary>
        /// Linear search by string equality that returns the first payment with that outbox ID.
        /// </summary>
        private AcctPaymt _FindByOutboxID( string sOutboxID )
        {
            for ( int n = 0; n < m_vaPaymts.Count; n++ )
            {
                AcctPaymt aPaymt = (AcctPaymt)m_vaPaymts[ n ];
                if ( aPaymt.OutboxID == sOutboxID )
                {
                    return aPaymt;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns 0 for no match, otherwise a score. Amounts must be equal. Account numbers
        /// present on both sides must agree under Model.SameAcctNo, adding 100, or the match is
        /// rejected, and bank codes work the same way, adding 1. Each shared name or purpose digest
        /// then adds 2. Example: equal amount, same account, same bank code and one matching name
        /// digest give 1 + 100 + 1 + 2 = 104.
        /// </summary>
        private static int _MatchPaymt(
            AcctPaymt         aPaymt,
            SwiftStatementLine aStmtLine
            )
        {
            if ( aPaymt.DecValue != aStmtLine.DecValue )
            {
                return 0;
            }
            
            FinRemitt aRemitt = aPaymt.Remitt;
            int nScore = 1;
            
            if (   aPaymt.PayeePayerAcctNo != null
            &&     aStmtLine.PayeePayerAcctNo != null
            )
            {
                if ( Model.SameAcctNo(
                        aPaymt.PayeePayerAcctNo,
                        aStmtLine.PayeePayerAcctNo ) )
                {
                    nScore += 100;
                }
                else
                {
                    return 0;
                }
            }

            if (   aPaymt.PayeePayerBankCode != null
            &&     aStmtLine.PayeePayerBankCode != null
            )
            {
                if ( aPaymt.PayeePayerBankCode == aStmtLine.PayeePayerBankCode )
                {
                    nScore++;
                }
                else
                {
                    return 0;
                }
            }

            // The payment's digests form a bag. Each statement digest found in it is removed, so
            // one payment line can be credited only once even if the statement repeats it.
            ArrayList vDigest = new ArrayList( 16 );
            string sDigest;
            
            sDigest = _LineDigest( aRemitt.PayeePayerName1 );
            if ( sDigest != null )
            {
                vDigest.Add( sDigest );
            }

            string[] vsPaymtPurpose = aRemitt.PaymtPurpose;
            if ( vsPaymtPurpose != null )
            {
                for ( int n = 0; n < vsPaymtPurpose.Length; n++ )
                {
                    sDigest = _LineDigest( vsPaymtPurpose[ n ] );
                    if ( sDigest != null )
                    {
                        vDigest.Add( sDigest );
                    }
                }
            }

            sDigest = _LineDigest( aStmtLine.PayeePayerName1 );
            if ( sDigest != null )
            {
                if ( vDigest.Contains( sDigest ) )
                {
                    vDigest.Remove( sDigest );
                    nScore += 2;
                }
            }

            vsPaymtPurpose = aStmtLine.PaymtPurpose;
            if ( vsPaymtPurpose != null )
            {
                for ( int n = 0; n < vsPaymtPurpose.Length; n++ )
                {
                    sDigest = _LineDigest( vsPaymtPurpose[ n ] );
                    if ( sDigest != null )
                    {
                        if ( vDigest.Contains( sDigest ) )
                        {   
                            vDigest.Remove( sDigest );
                            nScore += 2;
                        }
                    }
                }
            }

            return nScore;
        }

        /// <summary>
        /// Uppercases ASCII a-z, keeps digits and the consonants B-Z other than E, I, O and U, and
        /// drops everything else, including A and any non-ASCII character. Example: "Rent 12"
        /// becomes "RNT12". Null input, or a line with nothing left such as "Aue", returns null,
        /// which callers skip.
        /// </summary>
        private static string _LineDigest( string sLine )
        {
            if ( sLine == null )
            {
                return null;
            }

            StringBuilder aDigest = new StringBuilder( sLine.Length );
            
            for ( int n = 0; n < sLine.Length; n++ )
            {
                char c = sLine[ n ];

                if ( ( c >= 'a' ) && ( c <= 'z' ) )
                {
                    c = (char)( c + ( 'A' - 'a' ) );
                }

                if ( ( c >= '0' ) && ( c <= '9' ) )
                {
                    aDigest.Append( c );
                    continue;
                }

                // Discard non-alpha chars and vowels.
                if ( ( c >= 'B' ) && ( c <= 'Z' ) 
                &&   ( "EIOU".IndexOf( c ) < 0 ) )
                {
                    aDigest.Append( c );
                }
            }

            if ( aDigest.Length > 0 )
            {
                return aDigest.ToString();
            }

            return null;
        }
    }
}
