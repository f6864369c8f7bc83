/*
 * Holds the global option values. Each setter marks the object dirty only when the value actually
 * changes, and the Persist overrides read and write all values as one Options XML element. Three
 * fonts are built lazily from FontName and FontSize and cached until either of those changes.
 * Reading treats each element as optional in a fixed sequence and also maps a deprecated boolean
 * element onto the send-receive flags.
 */
using System.Drawing;
using System.Xml;

namespace Galvira.FinModel
{
    /// <summary>
    /// Global options.
    /// </summary>
    internal class Options : Persist
    {
        /// <summary>
        /// Number of days back that statements are kept and fetched; the send-receive script
        /// subtracts it from today to get the earliest statement start date.
        /// </summary>
        private int m_nStoragePeriod = 90;
        private bool m_fPurgeWarning = true;
        private bool m_fReverseOrder = false;
        /// <summary>
        /// Defaults to statements only; the flags are persisted as their integer value.
        /// </summary>
        private OnlineSendReceiveFlags m_nSendReceiveFlags = OnlineSendReceiveFlags.Statements;
        private bool m_fLeaveTrace = false;
        private bool m_fAutoDial = true;
        /// <summary>
        /// Idle timeout in seconds, 150 by default; this class only stores and persists it.
        /// </summary>
        private int m_nIdleTimeoutSeconds = 150;
        
        // display font
        private string m_sFontName = "Tahoma";
        /// <summary>
        /// Point size of the regular and bold fonts; the small font uses one point less.
        /// </summary>
        private int m_nFontSize = 8;
        
        // shared fonts, created on demand
        private Font m_aRegularFont = null;
        private Font m_aBoldFont = null;
        private Font m_aSmallFont = null;
        
        internal Options(Model aModel) : base(aModel, false)
        {
        }
        
        internal int StoragePeriod
        {
            get
            {
                return m_nStoragePeriod;
            }
            set
            {
                // Every setter follows this pattern: it assigns and sets IsDirty only when the new
                // value differs, so writing an unchanged value does not mark the options for
                // saving.
                if (value != m_nStoragePeriod)
                {
                    m_nStoragePeriod = value;
                    IsDirty = true;
                }
            }
        }
        
        internal bool PurgeWarning
        {
            get
            {
                return m_fPurgeWarning;
            }
            set
            {
                if (value != m_fPurgeWarning)
                {
                    m_fPurgeWarning = value;
                    IsDirty = true;
                }
            }
        }
        
        internal bool ReverseOrder
        {
            get
            {
                return m_fReverseOrder;
            }
            set
            {
                if (value != m_fReverseOrder)
                {
                    m_fReverseOrder = value;
                    IsDirty = true;
                }
            }
        }
        
        internal OnlineSendReceiveFlags SendReceiveFlags
        {
            get
            {
                return m_nSendReceiveFlags;
            }
            set
            {
                if (value != m_nSendReceiveFlags)
                {
                    m_nSendReceiveFlags = value;
                    IsDirty = true;
                }
            }
        }

        internal bool LeaveTrace
        {
            get
            {
                return m_fLeaveTrace;
            }
            set
            {
                if (value != m_fLeaveTrace)
                {
                    m_fLeaveTrace = value;
                    IsDirty = true;
                }
            }
        }

        internal bool AutoDial
        {
            get
            {
                return m_fAutoDial;
            }
            set
            {
                if (value != m_fAutoDial)
                {
                    m_fAutoDial = value;
                    IsDirty = true;
                }
            }
        }

        internal int IdleTimeoutSeconds
        {
            get
            {
                return m_nIdleTimeoutSeconds;
            }
            set
            {
                if (value != m_nIdleTimeoutSeconds)
                {
                    m_nIdleTimeoutSeconds = value;
                    IsDirty = true;
                }
            }
        }
        
        internal string FontName
        {
            get
            {
                return m_sFontName;
            }
            set
            {
                if (m_sFontName != value)
                {
                    m_sFontName = value;

                    // Dropping the cached fonts makes the next RegularFont, BoldFont or SmallFont
                    // access rebuild them with the new name.
                    m_aRegularFont = null;
                    m_aBoldFont = null;
                    m_aSmallFont = null;

                    IsDirty = true;
                }
            }
        }
        
        internal int FontSize
        {
            get
            {
                return m_nFontSize;
            }
            set
            {
                if (m_nFontSize != value)
                {
                    m_nFontSize = value;

                    // Same cache reset as for FontName, so the fonts pick up the new size.
                    m_aRegularFont = null;
                    m_aBoldFont = null;
                    m_aSmallFont = null;

                    IsDirty = true;
                }
            }
        }
        
        internal Font RegularFont
        {
            get
            {
                // Created on first access and returned again until FontName or FontSize clears the
                // cache; all callers share this instance.
                if (m_aRegularFont == null)
                {
                    m_aRegularFont = new Font(m_sFontName, (float) m_nFontSize, FontStyle.Regular);
                }
                return m_aRegularFont;
            }
        }

        internal Font BoldFont
        {
            get
            {
                if (m_aBoldFont == null)
                {
                    m_aBoldFont = new Font(m_sFontName, (float) m_nFontSize, FontStyle.Bold);
                }
                return m_aBoldFont;
            }
        }

        internal Font SmallFont
        {
            get
            {
                if (m_aSmallFont == null)
                {
                    // One point smaller than FontSize, for example 7 points with the default of 8.
                    m_aSmallFont = new Font(m_sFontName, (float) (m_nFontSize - 1), FontStyle.Regular);
                }
                return m_aSmallFont;
            }
        }
        
        protected override bool OnReadXml(XmlReader aXmlReader)
        {
            // Elements are matched in the sequence OnWriteXml writes them. Each IsStartElement
            // test looks only at the current element, so an element out of this sequence is not
            // read by its check.
            aXmlReader.ReadStartElement("Options");
            
            // A missing element keeps the field initialiser's default.
            if (aXmlReader.IsStartElement("StoragePeriod"))
            {
                m_nStoragePeriod = XmlConvert.ToInt32(aXmlReader.ReadElementString());
            }
            
            if (aXmlReader.IsStartElement("PurgeWarning"))
            {
                m_fPurgeWarning = XmlConvert.ToBoolean(aXmlReader.ReadElementString());
            }
            
            if (aXmlReader.IsStartElement("ReverseOrder"))
            {
                m_fReverseOrder = XmlConvert.ToBoolean(aXmlReader.ReadElementString());
            }
            
            // deprecated
            if (aXmlReader.IsStartElement("PollBalanceOnly"))
            {
                // Files with this older element map true to Balances and false to Statements; a
                // SendReceiveFlags element that follows overrides the result.
                bool m_fPollBalanceOnly = XmlConvert.ToBoolean(aXmlReader.ReadElementString());
                m_nSendReceiveFlags = m_fPollBalanceOnly ? OnlineSendReceiveFlags.Balances : OnlineSendReceiveFlags.Statements;
            }

            if (aXmlReader.IsStartElement("SendReceiveFlags"))
            {
                // Cast straight back from the stored integer, so whatever bits were saved come
                // back unchanged.
                m_nSendReceiveFlags = (OnlineSendReceiveFlags) XmlConvert.ToInt32(aXmlReader.ReadElementString());
            }
            
            if (aXmlReader.IsStartElement("LeaveTrace"))
            {
                m_fLeaveTrace = XmlConvert.ToBoolean(aXmlReader.ReadElementString());
            }

            if (aXmlReader.IsStartElement("FontName"))
            {
                m_sFontName = aXmlReader.ReadElementString();
            }

            if (aXmlReader.IsStartElement("FontSize"))
            {
                m_nFontSize = XmlConvert.ToInt32(aXmlReader.ReadElementString());
            }
            
            if (aXmlReader.IsStartElement("AutoDial"))
            {
                m_fAutoDial = XmlConvert.ToBoolean(aXmlReader.ReadElementString());
            }
            
            if (aXmlReader.IsStartElement("IdleTimeoutSeconds"))
            {
                m_nIdleTimeoutSeconds = XmlConvert.ToInt32(aXmlReader.ReadElementString());
            }
            
            // Closes the Options element and reports success; a malformed value makes the
            // XmlConvert call throw instead.
            aXmlReader.ReadEndElement();
            return true;
        }

        protected override void OnWriteXml(XmlWriter aXmlWriter)
        {
            // Writes every option on each save, in the sequence OnReadXml expects. The deprecated
            // PollBalanceOnly element is never written.
            aXmlWriter.WriteStartElement("Options");
            
            aXmlWriter.WriteElementString("StoragePeriod", XmlConvert.ToString(m_nStoragePeriod));
            aXmlWriter.WriteElementString("PurgeWarning", XmlConvert.ToString(m_fPurgeWarning));
            aXmlWriter.WriteElementString("ReverseOrder", XmlConvert.ToString(m_fReverseOrder));
            aXmlWriter.WriteElementString("SendReceiveFlags", XmlConvert.ToString((int) m_nSendReceiveFlags));
            aXmlWriter.WriteElementString("LeaveTrace", XmlConvert.ToString(m_fLeaveTrace));
            aXmlWriter.WriteElementString("FontName", m_sFontName);
            aXmlWriter.WriteElementString("FontSize", XmlConvert.ToString(m_nFontSize));
            aXmlWriter.WriteElementString("AutoDial", XmlConvert.ToString(m_fAutoDial));
            aXmlWriter.WriteElementString("IdleTimeoutSeconds", XmlConvert.ToString(m_nIdleTimeoutSeconds));
            
            aXmlWriter.WriteEndElement();
        }
    }
}
