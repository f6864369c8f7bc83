/*
 * Owns three memo lists, each capped at 100 entries, and serializes them as one Memos element.
 * Each list is given this object, so its Add and Clear set this object's IsDirty flag. OnWriteXml
 * always writes the three child elements in a fixed order, and OnReadXml expects them in that same
 * order but treats each one as optional.
 */
using System.Xml;

namespace Galvira.FinModel
{
	//////////////////////////////////////////////////////////////////
	// Memos

	internal class Memos : Persist
	{
		private Model				m_aParentModel;
		private Memo				m_aPaymtPurposeMemo;
		private Memo				m_aBankCodeMemo;
		private Memo				m_aAcctNoMemo;

		//////////////////////////////////////////////////////////////////////
		// Constructor
		//

		internal Memos(Model aParentModel) : base(aParentModel, true)
		{
			m_aParentModel = aParentModel;

			m_aPaymtPurposeMemo = new Memo(this, 100);
			m_aBankCodeMemo = new Memo(this, 100);
			m_aAcctNoMemo = new Memo(this, 100);
		}

		//////////////////////////////////////////////////////////////////
		// Public Properties

		internal Memo PaymtPurposeMemo {get {return m_aPaymtPurposeMemo;}}
		internal Memo BankCodeMemo {get {return m_aBankCodeMemo;}}
		internal Memo AcctNoMemo {get {return m_aAcctNoMemo;}}

		//////////////////////////////////////////////////////////////////////
		// Serializing
		//

		protected override bool OnReadXml(XmlReader aXmlReader)
		{
			// Clear all memos
			m_aPaymtPurposeMemo.Clear();
			// Clearing first means sections missing from the XML end up empty rather than keeping
			// old entries. Clear also sets IsDirty.
			m_aBankCodeMemo.Clear();
			m_aAcctNoMemo.Clear();

			// Read data
            aXmlReader.ReadStartElement("Memos");

			// An empty list is written as a self-closing element, so it is skipped here. Reading
			// it with ReadStartElement would consume it, and ReadEndElement would then find no end
			// tag.
			if(aXmlReader.IsStartElement("PaymtPurposeMemo"))
			{
				if(!aXmlReader.IsEmptyElement)
				{
					aXmlReader.ReadStartElement();
					m_aPaymtPurposeMemo.ReadXml(aXmlReader);
					aXmlReader.ReadEndElement();
				}
				else
				{
					aXmlReader.Skip();
				}
			}

			if(aXmlReader.IsStartElement("BankCodeMemo"))
			{
				if(!aXmlReader.IsEmptyElement)
				{
					aXmlReader.ReadStartElement();
					m_aBankCodeMemo.ReadXml(aXmlReader);
					aXmlReader.ReadEndElement();
				}
				else
				{
					aXmlReader.Skip();
				}
			}

			if(aXmlReader.IsStartElement("AcctNoMemo"))
			{
				if(!aXmlReader.IsEmptyElement)
				{
					aXmlReader.ReadStartElement();
					m_aAcctNoMemo.ReadXml(aXmlReader);
					aXmlReader.ReadEndElement();
				}
				else
				{
					aXmlReader.Skip();
				}
			}

			// Any unexpected element left before the closing Memos tag makes ReadEndElement throw.
			aXmlReader.ReadEndElement();

			return true;
		}

		protected override void OnWriteXml(XmlWriter aXmlWriter)
		{
			// Write header
            aXmlWriter.WriteStartElement("Memos");

			// Write data
			aXmlWriter.WriteStartElement("PaymtPurposeMemo");
			// Entries are written in the Memo's sorted order, each with its stamp.
			m_aPaymtPurposeMemo.WriteXml(aXmlWriter);
			aXmlWriter.WriteEndElement();

			aXmlWriter.WriteStartElement("BankCodeMemo");
			m_aBankCodeMemo.WriteXml(aXmlWriter);
			aXmlWriter.WriteEndElement();

			aXmlWriter.WriteStartElement("AcctNoMemo");
			m_aAcctNoMemo.WriteXml(aXmlWriter);
			aXmlWriter.WriteEndElement();

			// Write footer
            aXmlWriter.WriteEndElement();
		}
	}
}
