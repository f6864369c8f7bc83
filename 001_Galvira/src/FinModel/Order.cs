/*
 * Represents one queued online order held in an outbox. It carries the account IBAN, entry date
 * and time, state, description, amount and an XML payload, plus response texts, response XML,
 * execution time and a reference that are set after sending. Each property setter reports changes
 * to the owning outbox through SetDirty, and a state change also notifies the account found by the
 * IBAN. ReadXml and WriteXml persist the order as an Order element whose children follow one fixed
 * sequence, with the optional parts written only when they hold a value.
 */
using System.Xml;
using System.Collections;
using Galvira.Swift;

namespace Galvira.FinModel
{
    /// <summary>
    /// An online order.
    /// </summary>
    internal class Order
    {
        // Owning outbox
        private Outbox m_aOutbox;

        // Last task state
        private OrderState m_nState;
        /// <summary>
        /// Links the order to an entry in its account's history; the account is told about state
        /// changes only while this is set.
        /// </summary>
        private string m_sOutboxID;

        // Orders's current status
        private SwiftIBAN m_aOrderAcctIBAN;
        private SwiftDate m_tEntryDate;
        private SwiftTime m_tEntryTime;
        
        // Texts that describe the order in the history
        private string m_sOrderText;
        /// <summary>
        /// Zero counts as no amount: WriteXml omits it, and ReadXml leaves it at zero when the
        /// element is absent.
        /// </summary>
        private decimal m_dOrderAmount;

        // Transfer XML data
        private XmlElement m_xmlOrderData;
        
        // set on state Succeeded
        private ArrayList m_vsResponseTexts = new ArrayList();
        /// <summary>
        /// This and the response fields below are reset again by RetryOrder.
        /// </summary>
        private XmlElement m_xmlResponseData;
        private SwiftDate m_tExecutedDate;
        private SwiftTime m_tExecutedTime;
        private string m_sOrderReference;
        
        internal Outbox Outbox
        {
            get
            {
                return m_aOutbox;
            }
            set
            {
                // Setting the outbox marks nothing dirty; it only decides whether later changes
                // reach an outbox.
                m_aOutbox = value;
            }
        }

        /// <summary>
        /// Outbox state.
        /// </summary>
        internal OrderState State
        {
            get
            {
                return m_nState;
            }
            set
            {
                // Assigning the current state again does nothing, so neither the outbox nor the
                // account is notified.
                if (value != m_nState)
                {
                    m_nState = value;
                    SetDirty();
                    
                    // notify our Acct, if the Acct still exists.
                    if (!m_aOrderAcctIBAN.IsNull && m_sOutboxID != null)
                    {
                        // The account is looked up by IBAN in the application-wide model; a null
                        // result, for an account that no longer exists, skips the notice.
                        Acct aOwner = FinApplication.Model.Accts.GetAcctByIBAN(m_aOrderAcctIBAN);
                        if (aOwner != null)
                        {
                            aOwner.OutboxNotify(m_sOutboxID, m_nState);
                        }
                    }
                    
                }
            }
        }

        /// <summary>
        /// Label for the state.
        /// </summary>
        internal string StateText
        {
            get
            {
                string sTag = null;
                
                // Each listed state maps to a text key resolved through Txt.Get; any other state
                // returns null without a lookup.
                switch (State)
                {
                    case OrderState.Active:
                        sTag = "OrderState_Active";
                        break;
                    case OrderState.Succeeded:
                        sTag = "OrderState_Succeeded";
                        break;
                    case OrderState.SucceededInfo:
                        sTag = "OrderState_SucceededInfo";
                        break;
                    case OrderState.SucceededWarning:
                        sTag = "OrderState_SucceededWarning";
                        break;
                    case OrderState.Failed:
                        sTag = "OrderState_Failed";
                        break;
                    default:
                        return null;
                }
                
                return Txt.Get(sTag);
            }
        }
        
        /// <summary>
        /// An ID that relates this order to an transaction history item in the Acct.
        /// </summary>
        internal string OutboxID
        {
            get
            {
                return m_sOutboxID;
            }
            set
            {
                if (value != m_sOutboxID)
                {
                    m_sOutboxID = value;
                    SetDirty();
                }
            }
        }

        /// <summary>
        /// IBAN of the account.
        /// </summary>
        internal SwiftIBAN OrderAcctIBAN
        {
            get
            {
                return m_aOrderAcctIBAN;
            }
            set
            {
                if (value != m_aOrderAcctIBAN)
                {
                    m_aOrderAcctIBAN = value;
                    SetDirty();
                }
            }
        }
        
        /// <summary>
        /// Creation date.
        /// </summary>
        internal SwiftDate EntryDate
        {
            get
            {
                return m_tEntryDate;
            }
            set
            {
                if (value != m_tEntryDate)
                {
                    m_tEntryDate = value;
                    SetDirty();
                }
            }
        }

        /// <summary>
        /// Creation time.
        /// </summary>
        internal SwiftTime EntryTime
        {
            get
            {
                return m_tEntryTime;
            }
            set
            {
                if (value != m_tEntryTime)
                {
                    m_tEntryTime = value;
                    SetDirty();
                }
            }
        }
        
        /// <summary>
        /// Description text.
        /// </summary>
        internal string OrderText
        {
            get
            {
                return m_sOrderText;
            }
            set
            {
                if (value != m_sOrderText)
                {
                    m_sOrderText = value;
                    SetDirty();
                }
            }
        }

        /// <summary>
        /// Amount.
        /// </summary>
        internal decimal OrderAmount
        {
            get
            {
                return m_dOrderAmount;
            }
            set
            {
                if (value != m_dOrderAmount)
                {
                    m_dOrderAmount = value;
                    SetDirty();
                }
            }
        }

        internal string OrderTag
        {
            get
            {
                // The tag is the local name of the order data's root element, or null when no data
                // is set.
                if (m_xmlOrderData == null)
                {
                    return null;
                }
                return m_xmlOrderData.LocalName;
            }
        }
        
        internal XmlElement OrderData
        {
            get
            {
                return m_xmlOrderData;
            }
            set
            {
                // Unlike the value setters, the XML setters mark the outbox dirty on every
                // assignment, because element contents are not compared.
                m_xmlOrderData = value;
                SetDirty();
            }
        }

        internal XmlElement ResponseData
        {
            get
            {
                return m_xmlResponseData;
            }
            set
            {
                m_xmlResponseData = value;
                SetDirty();
            }
        }

        internal SwiftDate ExecutedDate
        {
            get
            {
                return m_tExecutedDate;
            }
            set
            {
                if (value != m_tExecutedDate)
                {
                    m_tExecutedDate = value;
                    SetDirty();
                }
            }
        }

        internal SwiftTime ExecutedTime
        {
            get
            {
                return m_tExecutedTime;
            }
            set
            {
                if (value != m_tExecutedTime)
                {
                    m_tExecutedTime = value;
                    SetDirty();
                }
            }
        }

        internal string OrderReference
        {
            get
            {
                return m_sOrderReference;
            }
            set
            {
                if (value != m_sOrderReference)
                {
                    m_sOrderReference = value;
                    SetDirty();
                }
            }
        }
                
        internal IList ResponseTexts
        {
            get
            {
                // The list is returned directly. Adding through it skips SetDirty, which
                // AddResponseText calls.
                return m_vsResponseTexts;
            }
        }
        
        internal void AddResponseText(string sResponseText)
        {
            m_vsResponseTexts.Add(sResponseText);
            SetDirty();
        }

        internal void RetryOrder()
        {
            // Response fields are reset directly, not through their setters. The dirty mark and
            // the account notice come from the State assignment below, which acts only if the
            // order was not already Active.
            m_vsResponseTexts.Clear();
            m_xmlResponseData = null;
            m_tExecutedDate = SwiftDate.NullDate;
            m_tExecutedTime = SwiftTime.NullTime;
            m_sOrderReference = null;
            State = OrderState.Active;
        }

        /// <summary>
        /// Read .xml element, in the order WriteXml writes it.
        /// </summary>
        internal void ReadXml(XmlReader aXmlReader)
        {
            // Fields are assigned directly, so loading neither marks the outbox dirty nor notifies
            // the account.
            aXmlReader.ReadStartElement("Order");

            string sIBAN = aXmlReader.ReadElementString("OrderAcctIBAN");
            // An empty IBAN text is read as the null IBAN.
            m_aOrderAcctIBAN = (sIBAN.Length == 0) ? SwiftIBAN.NullIBAN : new SwiftIBAN(sIBAN);
            m_tEntryDate = SwiftDate.Parse(aXmlReader.ReadElementString("EntryDate"), SwiftDateFormat.Default);
            m_tEntryTime = SwiftTime.Parse(aXmlReader.ReadElementString("EntryTime"));
            // The state is stored as its integer value and cast back.
            m_nState = (OrderState) XmlConvert.ToInt32(aXmlReader.ReadElementString("State"));
            m_sOrderText = aXmlReader.ReadElementString("OrderText");
            // Optional elements are tested with IsStartElement in the sequence WriteXml emits
            // them. Required ones use ReadElementString with a name, which throws if a different
            // element comes next.
            if (aXmlReader.IsStartElement("OrderAmount"))
            {
                m_dOrderAmount = SwiftAmt.Parse(aXmlReader.ReadElementString());
            }

            // The OrderData wrapper is required and holds exactly one element, which becomes
            // m_xmlOrderData.
            aXmlReader.ReadStartElement("OrderData");
            m_xmlOrderData = _ReadElement(aXmlReader);
            aXmlReader.ReadEndElement();

            if (aXmlReader.IsStartElement("OutboxID"))
            {
                m_sOutboxID = aXmlReader.ReadElementString();
            }

            // Zero or more ResponseText elements are read, in order, into the list.
            while (aXmlReader.IsStartElement("ResponseText"))
            {
                m_vsResponseTexts.Add(aXmlReader.ReadElementString());
            }

            if (aXmlReader.IsStartElement("ResponseData"))
            {
                // Enters the ResponseData wrapper without checking its name again, then reads its
                // single child.
                aXmlReader.ReadStartElement();
                m_xmlResponseData = _ReadElement(aXmlReader);
                aXmlReader.ReadEndElement();
            }

            if (aXmlReader.IsStartElement("ExecutedDate"))
            {
                // ExecutedTime is required whenever ExecutedDate is present, matching WriteXml,
                // which writes the two together.
                m_tExecutedDate = SwiftDate.Parse(aXmlReader.ReadElementString(), SwiftDateFormat.Default);
                m_tExecutedTime = SwiftTime.Parse(aXmlReader.ReadElementString("ExecutedTime"));
            }
            if (aXmlReader.IsStartElement("OrderReference"))
            {
                m_sOrderReference = aXmlReader.ReadElementString();
            }

            aXmlReader.ReadEndElement();
        }

        // The element becomes the document element of its own XmlDocument, as the builders'
        // elements are, so OwnerDocument can create siblings.
        private static XmlElement _ReadElement(XmlReader aXmlReader)
        {
            XmlDocument aDoc = new XmlDocument();
            XmlElement xmlElement = (XmlElement) aDoc.ReadNode(aXmlReader);
            aDoc.AppendChild(xmlElement);
            return xmlElement;
        }

        /// <summary>
        /// Write .xml element.
        /// </summary>
        internal void WriteXml(XmlWriter aXmlWriter)
        {
            aXmlWriter.WriteStartElement("Order");
            
            aXmlWriter.WriteElementString("OrderAcctIBAN", m_aOrderAcctIBAN.IBAN);
            aXmlWriter.WriteElementString("EntryDate", m_tEntryDate.ToString(SwiftDateFormat.Default));
            aXmlWriter.WriteElementString("EntryTime", m_tEntryTime.ToString(true));
            aXmlWriter.WriteElementString("State", XmlConvert.ToString((int) m_nState));
            aXmlWriter.WriteElementString("OrderText", m_sOrderText);
            // Written only when non-zero, which ReadXml's optional check expects.
            if (m_dOrderAmount != 0)
            {
                aXmlWriter.WriteElementString("OrderAmount", SwiftAmt.Format(m_dOrderAmount));
            }
            
            aXmlWriter.WriteStartElement("OrderData");
            // OrderData must be set before writing, because its root element is written inside the
            // wrapper.
            m_xmlOrderData.WriteTo(aXmlWriter);
            aXmlWriter.WriteEndElement();

            if (m_sOutboxID != null)
            {
                aXmlWriter.WriteElementString("OutboxID", m_sOutboxID);
            }
            
            foreach (string sResponseText in m_vsResponseTexts)
            {
                aXmlWriter.WriteElementString("ResponseText", sResponseText);
            }
            
            if (m_xmlResponseData != null)
            {
                aXmlWriter.WriteStartElement("ResponseData");
                m_xmlResponseData.WriteTo(aXmlWriter);
                aXmlWriter.WriteEndElement();
            }
            
            // Execution date and time are written as a pair, and only when the date is set,
            // keeping ReadXml's pairing.
            if (!m_tExecutedDate.IsNull)
            {
                aXmlWriter.WriteElementString("ExecutedDate", m_tExecutedDate.ToString(SwiftDateFormat.Default));
                aXmlWriter.WriteElementString("ExecutedTime", m_tExecutedTime.ToString(true));
            }
            if (m_sOrderReference != null)
            {
                aXmlWriter.WriteElementString("OrderReference", m_sOrderReference);
            }
            
            aXmlWriter.WriteEndElement();
        }

        private void SetDirty()
        {
            // Orders not yet attached to an outbox change freely without any dirty mark.
            if (m_aOutbox != null)
            {
                m_aOutbox.IsDirty = true;
            }
        }
    }
}
