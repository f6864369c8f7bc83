/*
 * Runs one send-and-receive pass on the script thread. It starts with an optional update check.
 * Then, for one account or for every account with a contact name, it collects pending orders,
 * resolves and connects the contact, sends the orders, downloads what the flags ask for, saves the
 * account and disconnects. Each step reports to the docket, whose CancelFlag is checked between
 * steps and between accounts. The download helpers return false only on a Disconnect or Abort
 * result, which skips the remaining steps for that account but still reaches the save and the
 * disconnect.
 */
using System;
using System.Collections;
using Galvira.Swift;
using Galvira.FinTS;
using Galvira.LanteNo;
using Galvira.Gosub;

namespace Galvira.FinModel
{
    /// <summary>
    /// Send and receive script.
    /// </summary>
    internal class OnlineSendReceiveScript : OnlineScript
    {
        // Script arguments
        private OnlineSendReceiveFlags m_nFlags;
        /// <summary>
        /// Account to process; null makes Run walk every account that has a contact name.
        /// </summary>
        private Acct m_aAcct;
        /// <summary>
        /// Single order to send in place of the outbox scan; null when the flag-driven constructor
        /// is used.
        /// </summary>
        private Order m_aOrder;

        // Update message after script terminates
        internal string UpdateMessage;
        
        /// <summary>
        /// Update all accts
        /// </summary>
        internal OnlineSendReceiveScript(
            Model aModel,
            Acct aAcct,
            OnlineSendReceiveFlags nFlags) :
            base(aModel)
        {
            m_aAcct = aAcct;
            // With no single order set, pending orders come from the outbox, but only when the
            // Orders flag is present.
            m_aOrder = null;
            m_nFlags = nFlags;
        }
    
        /// <summary>
        /// Orders only for the orders' account.
        /// </summary>
        internal OnlineSendReceiveScript(
            Model aModel,
            Order aOrder) :
            base(aModel)
        {
            m_aOrder = aOrder;
            // The account is looked up from the order's IBAN and the flags are set to exactly
            // Orders, so _SendReceiveAcct sends just this order and every download step is
            // skipped.
            m_aAcct = Model.Accts.GetAcctByIBAN(aOrder.OrderAcctIBAN);
            m_nFlags = OnlineSendReceiveFlags.Orders;
        }

        /// <summary>
        /// Run the script. Called in the script thread.
        /// </summary>
        protected override void Run()
        {
            // Cleared first so a caller reading it after the thread ends sees only this run's
            // message.
            UpdateMessage = null;
            SMCheckUpdate aChecker = new SMCheckUpdate();
            if (aChecker.ShallCheckUpdate())
            {
                // CheckUpdateInternal may fill UpdateMessage through the out parameter. A false
                // result ends the script, and so does a cancel set on the docket during the
                // update.
                if (!aChecker.CheckUpdateInternal(Docket, out UpdateMessage))
                {
                    // No update done, so don't do the 
                    // send/receive again.
                    return;
                }
                else if (Docket.CancelFlag)
                {
                    // Update done but we should not
                    // send&receive. User should restart
                    // updated Brinofen client first.
                    return;
                }
            }
            
            if (m_aAcct != null)
            {
                _SendReceiveAcct(m_aAcct);
            }
            else
            {
                // Update all accts that have contact names
                foreach (Acct aAcct in Model.Accts.AcctsList)
                {
                    // Accounts without a contact name are skipped here, so the NoBanking message
                    // in _SendReceiveAcct is reached only for a single account given to the
                    // constructor.
                    if (aAcct.ContactName != null)
                    {
                        _SendReceiveAcct(aAcct);
                        // Checked after each account, so a cancel stops the pass before the next
                        // account is started.
                        if (Docket.CancelFlag)
                        {
                            break;
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Handles one account in numbered steps. Orders are collected and the contact is checked
        /// before Connect is called, so an account with no usable contact marks its pending orders
        /// Failed without connecting.
        /// </summary>
        private void _SendReceiveAcct(Acct aAcct)
        {
            // 1. Contact
            string sMessage;
            ArrayList vPendingOrders = new ArrayList();
            
            // A script built for one order sends only that order, whatever its state; otherwise
            // the outbox is scanned for this account's orders.
            if (m_aOrder != null)
            {
                vPendingOrders.Add(m_aOrder);
            }
            else if ((m_nFlags & OnlineSendReceiveFlags.Orders) != 0)
            {
                Outbox aOutbox = Model.Outbox;
                int nOrders = aOutbox.Count;
                for (int i = 0; i < nOrders; i++)
                {
                    Order aPendingOrder = aOutbox[i];
                    // Matches on the IBAN and keeps only Active orders, so orders in any other
                    // state stay in the outbox untouched.
                    if (aPendingOrder.OrderAcctIBAN == aAcct.IBAN && aPendingOrder.State == OrderState.Active)
                    {
                        vPendingOrders.Add(aPendingOrder);
                    }
                }
            }

            int oc = vPendingOrders.Count;
            // When the flags are exactly Orders and nothing is pending, the account is skipped
            // silently. With any other flag set, the pass goes on to the downloads even without
            // orders; for example, Orders|Statements with no orders still fetches the statement.
            if (oc == 0 && m_nFlags == OnlineSendReceiveFlags.Orders)
            {
                return;
            }

            sMessage = string.Format(Txt.Get("OnlineSendReceiveScript_Acct"), aAcct.AcctName);
            Docket.Append(OnlineDocketIcon.Info, sMessage);

            string sContactName = aAcct.ContactName;
            if (sContactName == null)
            {
                // Pending orders cannot be sent without a contact, so they are marked Failed and
                // the outbox is saved before the critical message.
                _FailAllOrders(vPendingOrders);
                Docket.Append(OnlineDocketIcon.Critical, Txt.Get("OnlineSendReceiveScript_NoBanking"));
                return;
            }
            
            OnlineContact aContact = Model.Contacts.FindContact(sContactName);
            if (aContact == null)
            {
                _FailAllOrders(vPendingOrders);
                sMessage = string.Format(Txt.Get("OnlineSendReceiveScript_NoContact"), sContactName);
                Docket.Append(OnlineDocketIcon.Critical, sMessage);
                return;
            }
                
            // A contact that needs synchronisation is not used. Its orders fail too, but the
            // message is only a warning.
            if (aContact.State == OnlineContactState.NeedSynchronisation)
            {
                _FailAllOrders(vPendingOrders);
                sMessage = string.Format(Txt.Get("OnlineSendReceiveScript_NeedSync"), sContactName);
                Docket.Append(OnlineDocketIcon.Warning, sMessage);
                return;
            }
            
            // 2. Connect
            if (!aContact.Connect(Docket, aAcct))
            {
                // A failed Connect returns before the try block, so Disconnect is not called for a
                // contact that never connected.
                return;
            }
            
            try
            {
                bool fContinue = true;

                // 3. Orders
                while (!Docket.CancelFlag && vPendingOrders.Count > 0)
                {
                    // Orders are taken from the front in collection order and removed before
                    // sending, so a stop leaves the rest unsent in their current state.
                    Order aOrder = (Order) vPendingOrders[0];

                    vPendingOrders.RemoveAt(0);
                    
                    // A false result from _SendOrder ends both the order loop and every later step
                    // for this account.
                    if (!_SendOrder(aContact, aAcct, aOrder))
                    {
                        fContinue = false;
                        break;
                    }
                }
                
                // 4. Statement
                if (fContinue && !Docket.CancelFlag && (m_nFlags & OnlineSendReceiveFlags.Statements) != 0)
                {
                    // Statements take precedence. When the contact cannot deliver a statement for
                    // this account, the step falls back to a balance download; when it supports
                    // neither, nothing is fetched.
                    if (aContact.SupportsStatement(aAcct))
                    {
                        if (!_DownloadStatement(aContact, aAcct))
                        {
                            fContinue = false;
                        }
                    }

                    // could only fetch balance
                    else if (aContact.SupportsBalance(aAcct))
                    {
                        if (!_DownloadBalance(aContact, aAcct))
                        {
                            fContinue = false;
                        }
                    }
                }

                // 5. Balance
                if (fContinue && !Docket.CancelFlag && (m_nFlags & OnlineSendReceiveFlags.Balances) != 0 &&
                    (m_nFlags & OnlineSendReceiveFlags.Statements) == 0 && aContact.SupportsBalance(aAcct))
                {
                    // This step runs only when Statements is not requested, because step 4 already
                    // fetched the balance or fell back to it.
                    if (!_DownloadBalance(aContact, aAcct))
                    {
                        fContinue = false;
                    }
                }

                // 6. Standing Orders
                if (fContinue && !Docket.CancelFlag && (m_nFlags & OnlineSendReceiveFlags.StandingOrders) != 0 &&
                    aContact.SupportsStandingOrders(aAcct))
                {
                    if (!_DownloadStandingOrders(aContact, aAcct))
                    {
                        fContinue = false;
                    }
                }

                // 7. Postdated remitts
                if (fContinue && !Docket.CancelFlag && (m_nFlags & OnlineSendReceiveFlags.PostdatedRemitts) != 0 && 
                    aContact.SupportsPostdatedRemitts(aAcct))
                {
                    _DownloadPostdatedRemitts(aContact, aAcct);
                }

                // Saves the account even when a step returned false, but not when an exception
                // leaves the try block.
                aAcct.SaveAll();
            }
            finally
            {
                // The finally block logs and disconnects even when sending or a download throws,
                // so every successful Connect is paired with a Disconnect.
                sMessage = string.Format(Txt.Get("OnlineSendReceiveScript_Disconnect"), aContact.ContactName);
                Docket.Append(OnlineDocketIcon.Info, sMessage);

                // 8. Disconnect
                aContact.Disconnect(Docket);
            }
        }

        /// <summary>
        /// Marks every given order Failed through the State setter, which also notifies each
        /// order's account, then saves the outbox once for the whole batch.
        /// </summary>
        private void _FailAllOrders(ICollection vOrders)
        {
            foreach (Order aOrder in vOrders)
            {
                aOrder.State = OrderState.Failed;
            }
            
            Model.Outbox.Save();
        }

        private bool _SendOrder(OnlineContact aContact, Acct aAcct, Order aOrder)
        {
            Docket.Append(OnlineDocketIcon.Info, aOrder.OrderText);

            // The outbox is saved right after each send, so changes made to the order during the
            // send are written before the next order starts.
            OnlineContactResult nOrderResult = aContact.SendOrder(Docket, aOrder);
            Model.Outbox.Save();

            // Success and Error both let the loop go on to the next order; any other result, such
            // as Disconnect or Abort, returns false and stops this account.
            return nOrderResult == OnlineContactResult.Success || nOrderResult == OnlineContactResult.Error;
        }

        private bool _DownloadStatement(OnlineContact aContact, Acct aAcct)
        {
            // 1. statement range
            DateTime tToday = DateTime.Today;
            
            // Earliest date kept by the options: today minus StoragePeriod days, for example 90
            // days back with the default of 90.
            DateTime tTwoMonthsAgo = tToday.AddDays(- Model.Options.StoragePeriod);
            
            DateTime tStartDate;
            bool fFirst = false;
            // No closing date means no statement has been imported yet, so the first fetch starts
            // at the storage limit.
            if (aAcct.Stmt.ClosingDate.IsNull)
            {
                fFirst = true;
                tStartDate = tTwoMonthsAgo;
            }
            else
            {
                DateTime tLastDate = aAcct.Stmt.ClosingDate.ToDateTime();

                // evtl. 1 Woche uerberschneiden
                if (aAcct.StmtDate.IsNull)
                {
                    tStartDate = tLastDate;
                }
                else
                {
                    // Starts a week before the last fetch, but never earlier than the last closing
                    // date. For example, with the closing date 20 days ago and the last fetch 10
                    // days ago the start is 17 days ago; with the last fetch 25 days ago it would
                    // be 32 days ago, so the closing date of 20 days ago is used instead.
                    DateTime tOverlapFetch = aAcct.StmtDate.ToDateTime().AddDays(-7.0);
                    tStartDate = tOverlapFetch;
                    if (tStartDate < tLastDate)
                    {
                        tStartDate = tLastDate;
                    }
                }
                
                // The start is also never earlier than the storage limit.
                if (tStartDate < tTwoMonthsAgo)
                {
                    tStartDate = tTwoMonthsAgo;
                }
            }
            
            // MaxStatementHistory bounds how far back the contact can deliver. On a later fetch,
            // raising the start to that bound leaves the days between the old start and the bound
            // unfetched, hence the warning, which a first fetch does not show.
            DateTime tUnretrievableDate = tToday.AddDays(- aContact.MaxStatementHistory);
            if (tStartDate < tUnretrievableDate)
            {
                tStartDate = tUnretrievableDate;
                
                if (!fFirst)
                {
                    Docket.Append(OnlineDocketIcon.Warning, Txt.Get("OnlineSendReceiveScript_LostStmt"));
                }
            }

            string sMessage;
            if (fFirst)
            {
                sMessage = string.Format(Txt.Get("OnlineSendReceiveScript_FirstStmt"), tStartDate.ToShortDateString());
            }
            else
            {
                sMessage = Txt.Get("OnlineSendReceiveScript_NewStmt");
            }
            Docket.Append(OnlineDocketIcon.Info, sMessage);

            // 2. fetch
            SwiftStatement aStatement;
            SwiftInterimTransRept aTransactionReport;
            // The same start date is passed to the contact and reused below to trim older lines.
            SwiftDate aStartSwiftDate = new SwiftDate(tStartDate);
            OnlineContactResult nStatementResult = aContact.DownloadStatement(
                Docket, aStartSwiftDate,
                out aStatement, out aTransactionReport);

            // Disconnect and Abort stop the account. Any other result that is not Success returns
            // true without touching the account.
            if (nStatementResult == OnlineContactResult.Disconnect || nStatementResult == OnlineContactResult.Abort)
            {
                return false;
            }
            else if (nStatementResult == OnlineContactResult.Success)
            {
                // 3. Merge
                if (aStatement != null)
                {
                    // remove converlap
                    while (aStatement.StatementLines.Count > 0)
                    {
                        // Only leading lines dated before the start are dropped; the loop stops at
                        // the first line on or after the start.
                        SwiftStatementLine aStatementLine = (SwiftStatementLine) aStatement.StatementLines[0];
                        if (aStatementLine.EntryDate >= aStartSwiftDate)
                        {
                            break;
                        }
                        aStatement.StatementLines.RemoveAt(0);
                    }

                    int nTransacts;
                    aAcct.Stmt.Import(aStatement, false, true, out nTransacts);

                    // The statement's closing balance becomes both the statement's closing amount
                    // and the account balance.
                    decimal dBalance = aStatement.ClosingBalance.DecValue;
                    aAcct.Stmt.ClosingAmount = dBalance;
                    aAcct.BalanceAmount = dBalance;
                }

                // Both dates are set to now on every Success, even when no statement came back, so
                // the next overlap is computed from this fetch.
                SwiftDate tNow = SwiftDate.Now;
                aAcct.BalanceDate = tNow;
                aAcct.StmtDate = tNow;

                // Without a transaction report the BankRemitt payments are cleared; with one, the
                // report is imported.
                if (aTransactionReport == null)
                {
                    aAcct.Paymts.Clear(AcctPaymtState.BankRemitt);
                }
                else
                {
                    aAcct.Paymts.ImportDownload(aTransactionReport);
                }
            }
            return true;
        }

        private bool _DownloadBalance(OnlineContact aContact, Acct aAcct)
        {
            Docket.Append(OnlineDocketIcon.Info, Txt.Get("OnlineSendReceiveScript_Balance"));

            SwiftBalance aBalance;
            OnlineContactResult nBalanceResult = aContact.DownloadBalance(Docket, out aBalance);
            
            if (nBalanceResult == OnlineContactResult.Disconnect || nBalanceResult == OnlineContactResult.Abort)
            {
                return false;
            }
            else if (nBalanceResult == OnlineContactResult.Success && aBalance != null)
            {
                // The balance is taken only when the call succeeded and returned a value. Other
                // results keep the old balance and still return true unless they are Disconnect or
                // Abort.
                aAcct.BalanceAmount = aBalance.DecValue;
                aAcct.BalanceDate = aBalance.Date;
            }
            
            return true;
        }
        
        private bool _DownloadStandingOrders(OnlineContact aContact, Acct aAcct)
        {
            Docket.Append(OnlineDocketIcon.Info, Txt.Get("OnlineSendReceiveScript_StandingOrders"));
            
            FinSto[] aStos;
            OnlineContactResult nStandingOrderResult = aContact.DownloadStandingOrders(Docket, out aStos);
            
            if (nStandingOrderResult == OnlineContactResult.Disconnect || nStandingOrderResult == OnlineContactResult.Abort)
            {
                return false;
            }
            else if (nStandingOrderResult == OnlineContactResult.Success)
            {
                AcctStos aAcctStos = aAcct.Stos;
                // On Success, standing orders in state Bank or Null are cleared first and each
                // downloaded one is added as Bank, so a null array leaves the account with no bank
                // standing orders.
                aAcctStos.Clear(AcctStoState.Bank | AcctStoState.Null);

                if (aStos != null)
                {
                    for (int i = 0; i < aStos.Length; i++)
                    {
                        aAcctStos.Add(new AcctSto(AcctStoState.Bank, aStos[i]));
                    }
                }
            }
            
            return true;
        }
        
        private bool _DownloadPostdatedRemitts(OnlineContact aContact, Acct aAcct)
        {
            Docket.Append(OnlineDocketIcon.Info, Txt.Get("OnlineSendReceiveScript_PostdatedRemitts"));
            
            FinRemitt[] aRemitts;
            OnlineContactResult nPostdatedRemittResult = aContact.DownloadRemitts(Docket, out aRemitts);
            
            if (nPostdatedRemittResult == OnlineContactResult.Disconnect || nPostdatedRemittResult == OnlineContactResult.Abort)
            {
                return false;
            }
            else if (nPostdatedRemittResult == OnlineContactResult.Success)
            {
                AcctPaymts aAcctPaymts = aAcct.Paymts;
                // Same replace pattern for payments in state BankPostdatedRemitt; payments in
                // other states are kept.
                aAcctPaymts.Clear(AcctPaymtState.BankPostdatedRemitt);

                if (aRemitts != null)
                {
                    for (int i = 0; i < aRemitts.Length; i++)
                    {
                        AcctPaymt aPaymt = new AcctPaymt(aRemitts[i], true);
                        aPaymt.State = AcctPaymtState.BankPostdatedRemitt;
                        aAcctPaymts.Add(aPaymt);
                    }
                }
            }
            
            return true;
        }
    }
}
