using System;
using System.Collections;
using System.Xml;

namespace Galvira.FinModel
{
    // ==================================================================================
    //! --------‑ internal AcctStos ---------------------------------------------
    /// <summary>
    /// Holds a collection of AcctSto objects belonging to an account.
    /// </summary>
    internal class AcctStos: Persist
    {
        // ---- interface ------------------------------------------------
        /// <summary>
        /// Creates a new AcctStos instance for the specified model and account.
        /// </summary>
        internal AcctStos(Model aModel, Acct aAcct): base(aModel, true)
        {
            m_aAcct  = aAcct;
            m_vaStos =  new ArrayList(20);
        }


        /// <summary>
        /// Returns the parent Acct instance.
        /// </summary>
        internal Acct Acct
        {
            get { return m_aAcct; }
        }

        /// <summary>
        /// Returns the number of AcctSto objects in this collection.
        /// </summary>
        internal int Count
        {
            get { return m_vaStos.Count; }
        }

        /// <summary>
        /// Returns the AcctSto at the specified index.
        /// </summary>
        internal AcctSto this[int nIndex]
        {
            get { return (AcctSto) m_vaStos[nIndex]; }
        }

        /// <summary>
        /// Adds a new AcctSto to this collection.
        /// </summary>
        internal void Add(AcctSto aSto)
        {
            _InternalAdd(aSto);
            IsDirty = true;
        }

        /// <summary>
        /// Removes the specified AcctSto from this collection.
        /// </summary>
        internal void Remove(AcctSto aSto)
        {
            // The collection is marked dirty even when aSto was not in it.
            m_vaStos.Remove(aSto);
            IsDirty = true;
        }

        /// <summary>
        /// Removes all AcctSto objects from this collection that have any of
        /// the states in the states bitmask.
        /// </summary>
        internal void Clear(AcctStoState nStates)
        {
            // The loop runs backwards so that RemoveAt does not shift entries that have not been
            // visited yet.
            for (int i = m_vaStos.Count - 1; i >= 0; --i)
            {
                AcctSto aSto = (AcctSto) m_vaStos[i];
                if ((aSto.State & nStates) != 0)
                {
                    m_vaStos.RemoveAt(i);
                    IsDirty = true;
                }
            }
        }

        /// <summary>
        /// Re-schedules all sto orders in this collection and re-sorts them
        /// according to their dates.
        /// </summary>
        internal void Reschedule()
        {
            for (int i = 0; i < m_vaStos.Count; i++)
            {
                AcctSto aSto = (AcctSto) m_vaStos[i];
                aSto.Reschedule();
            }
            // ArrayList.Sort is not stable, so orders with equal dates can change their relative
            // order.
            m_vaStos.Sort();
        }

        /// <summary>
        /// Event notification sent when we are notified of an order state change.
        /// </summary>
        internal void OutboxNotify(string sOutboxID, OrderState nNewOrderState)
        {
            // The first order with a matching OutboxID wins. Because a null ID matches orders
            // without an outbox record, callers must pass an actual ID.
            AcctSto aSto = _FindByOutboxID(sOutboxID);
            if (aSto == null)
            {
                return; // not our order
            }

            if (nNewOrderState == OrderState.Active)
            {
                // Clear warning state
                aSto.State = aSto.State & ~AcctStoState.Warning;
            }
            else if (nNewOrderState == OrderState.Failed)
            {
                // Set (persistent) warning state
                aSto.State = aSto.State | AcctStoState.Warning;
            }
            else if (nNewOrderState == OrderState.Deleted)
            {
                aSto.OutboxID = null; // the ID is invalid
                // Masking with All ignores the Warning flag when choosing the case. States not
                // listed here are left unchanged.
                switch (aSto.State & AcctStoState.All)
                {
                    case AcctStoState.OutboxSetupSto: // was new order => delete from collection
                        m_vaStos.Remove(aSto);
                        IsDirty = true; // write data file
                        break;

                    case AcctStoState.OutboxModifySto: // back to Bank, with warning
                        // A cancelled change means the bank still has the old version, so the
                        // order goes back to Bank but keeps a warning.
                        aSto.State = AcctStoState.Bank | AcctStoState.Warning;
                        break;

                    case AcctStoState.OutboxCancelSto: // back to Bank
                        aSto.State = AcctStoState.Bank;
                        break;
                }
            }
            else
            {
                // Any other new state (for example, done) completes the pending setup, change or
                // cancel.
                switch (aSto.State & AcctStoState.All)
                {
                    case AcctStoState.OutboxSetupSto:
                    case AcctStoState.OutboxModifySto:
                        aSto.State = AcctStoState.Bank;
                        break;

                    case AcctStoState.OutboxCancelSto: // was cancel order => delete from collection
                        m_vaStos.Remove(aSto);
                        IsDirty = true; // write data file
                        break;
                }
            }
        }

        // ---- Persist implementation -----------------------------------------
        protected override bool OnReadXml(XmlReader aXmlReader)
        {
            aXmlReader.ReadStartElement("Stos");
            // An empty Stos element leaves the reader at EOF after ReadStartElement, so
            // ReadEndElement must be skipped.
            if (!aXmlReader.EOF) // because of patch in Persist._ReadXml
            {
                while (aXmlReader.IsStartElement("Sto"))
                {
                    AcctSto aSto = new AcctSto();
                    aSto.ReadXml(aXmlReader);
                    // _InternalAdd is used instead of Add so that loading does not mark the
                    // collection dirty.
                    _InternalAdd(aSto);
                }
                aXmlReader.ReadEndElement();
            }
            return true;
        }

        protected override void OnWriteXml(XmlWriter aXmlWriter)
        {
            aXmlWriter.WriteStartElement("Stos");
            foreach (AcctSto aSto in m_vaStos)
            {
                aSto.WriteXml(aXmlWriter);
            }
            aXmlWriter.WriteEndElement();
        }

        // ---- implementation -------------------------------------------
        private void _InternalAdd(AcctSto aSto)
        {
            // Inserting before the first later date puts equal dates after the existing ones.
            // ScheduledDate is computed here when needed.
            aSto.Stos = this;
            // We keep the stos in an ordered order (forgive the pun) with ascending dates.
            for (int i = 0; i < m_vaStos.Count; i++)
            {
                AcctSto aSomeSto = (AcctSto) m_vaStos[i];
                if (aSto.ScheduledDate < aSomeSto.ScheduledDate)
                {
                    m_vaStos.Insert(i, aSto);
                    return;
                }
            }
            m_vaStos.Add(aSto);
        }

        // Returns AcctSto or null if not found
        private AcctSto _FindByOutboxID(string sOutboxID)
        {
            for (int i = 0; i < m_vaStos.Count; i++)
            {
                AcctSto aSto = (AcctSto) m_vaStos[i];
                if (aSto.OutboxID == sOutboxID)
                {
                    return aSto;
                }
            }
            return null;
        }


        // ---- member data ----------------------------------------------
        private Acct      m_aAcct;
        private ArrayList m_vaStos;

    } // AcctStos


} // Galvira.FinModel
