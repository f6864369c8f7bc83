/*
 * Represents an order whose request segment is built from an XML element by an order
 * transmogrifier and whose results are gathered into an XML document. The constructor converts the
 * XML into the order segment at once. OnExecuteComplete builds a document with a Response root
 * holding a DialogID/MsgNo/SegNo reference, the status segment's entries and every response
 * segment converted by the optional response transmogrifier. ResponseXml throws until Executed is
 * true.
 */
using System;
using System.Text;
using System.Xml;


namespace Galvira.FinTS
{
	#region Class FinXmlOrder

/// <summary>
/// Summary description for FinXmlOrder.
/// </summary>
public class FinXmlOrder : FinOrder
{
	private FinTransmogrifier m_aOrderTransmogrifier;
	private FinTransmogrifier m_aResponseTransmogrifier;
	private XmlDocument m_xmlResponse;

	public XmlDocument ResponseXml
	{
		get {
			if (!Executed)
			{
				throw new InvalidOperationException();
			}
			return m_xmlResponse;
		}
	}

	public FinXmlOrder(XmlElement xmlOrderSegment, FinTransmogrifier aOrderTransmogrifier, FinTransmogrifier aResponseTransmogrifier)
	{
		// The response transmogrifier may be null; the order then still works but its response XML
		// holds only the reference and status.
		if (xmlOrderSegment == null || aOrderTransmogrifier == null)
		{
			throw new ArgumentNullException();
		}

		m_aOrderTransmogrifier = aOrderTransmogrifier;
		m_aResponseTransmogrifier = aResponseTransmogrifier;
		SetOrderSegment(m_aOrderTransmogrifier.Transmogrify(xmlOrderSegment));
	}

	/// <summary>
	/// Static and shared by every instance, so the HIRMS status layout is parsed once rather than
	/// per order.
	/// </summary>
	static private FinTransmogrifier g_aStatusTransmogrifier = new FinTransmogrifier(
		"<seg t=\"Status\" s=\"HIRMS\" v=\"2\">" +
			"<deg t=\"RequestRespState\" n=\"99\">" +
				"<de t=\"RespCode\" f=\"dig\" a=\"4\" b=\"4\"/>" +
				"<de t=\"ElementRef\" m=\"0\" f=\"an\" b=\"7\"/>" +
				"<de t=\"RespText\" f=\"an\" b=\"80\"/>" +
				"<de t=\"RespParam\" m=\"0\" n=\"10\" f=\"an\" b=\"35\"/>" +
			"</deg>" +
		"</seg>");

	protected override void OnExecuteComplete()
	{
		XmlDocument xmlExecRspDoc = new XmlDocument();

		XmlElement xmlExecRspRootEle = xmlExecRspDoc.CreateElement("Response");
		xmlExecRspDoc.AppendChild(xmlExecRspRootEle);
			
		// Builds the reference text as DialogID/MsgNo/SegNo, for example dialog "D1", message 2,
		// segment 3 gives "D1/2/3".
		StringBuilder sbRequestRef = new StringBuilder();
		sbRequestRef.Append(DialogID);
		sbRequestRef.Append('/');
		sbRequestRef.Append(MsgNo);
		sbRequestRef.Append('/');
		sbRequestRef.Append(OrderSegment.SegNo);

		XmlElement xmlExecRspRequestRefEle = xmlExecRspDoc.CreateElement("RequestRef");
		xmlExecRspRequestRefEle.InnerText = sbRequestRef.ToString();
		xmlExecRspRootEle.AppendChild(xmlExecRspRequestRefEle);
	
		if (StatusSegment != null)
		{
			XmlDocument xmlStatusDoc = g_aStatusTransmogrifier.Transmogrify(StatusSegment.Segment);

			// The status root's children are moved into a fragment so that, once imported, they
			// sit directly under Response instead of under a second root element.
			XmlDocumentFragment xmlStatusDocFrag = xmlStatusDoc.CreateDocumentFragment();
			foreach (XmlNode xmlNode in xmlStatusDoc.DocumentElement.ChildNodes)
			{
				xmlStatusDocFrag.AppendChild(xmlNode);
			}

			// ImportNode deep-copies the fragment into this document; nodes owned by another
			// XmlDocument cannot be appended directly.
			XmlNode xmlStatus = xmlExecRspDoc.ImportNode(xmlStatusDocFrag, true);
			xmlExecRspRootEle.AppendChild(xmlStatus);
		}

		if (m_aResponseTransmogrifier != null)
		{
			foreach (FinSegment aSegment in ResponseSegments)
			{
				m_aResponseTransmogrifier.Transmogrify(aSegment, xmlExecRspRootEle);
			}
		}

		m_xmlResponse = xmlExecRspDoc;
	}
}

	#endregion // Class FinXmlOrder
}
