/*
 * Turns XML order elements into FinXmlOrder objects by choosing request and response
 * transmogrifiers from a repository, and exposes the contact's bank parameter data (BPD) as XML.
 * Tags ending in "_Req" are looked up directly; bare order names go through _GetTransmogrifier,
 * which picks the highest segment version the BPD also lists and caches that choice per tag. The
 * BPD XML is built lazily once and shared by BankParamDataXml and GetOrderParameter.
 * OrderSupported, TanSecuritySupported and TanRequired all rely on the same version choice, the
 * latter two reading the TAN need from the BPD for the chosen segment type.
 */
using System;
using System.Collections;
using System.Xml;

using Galvira.FinTS;


namespace Galvira.FinTS
{
	#region Class FinXmlOrderBuilder

/// <summary>
/// Summary description for FinXmlOrderBuilder.
/// </summary>
public class FinXmlOrderBuilder
{
	private FinTransmogrifierRepository m_aTransmogrifierRepository;
	private XmlDocument m_xmlBankParamData;
	/// <summary>
	/// Maps an order tag to its chosen transmogrifier; only successful lookups are stored, so an
	/// unsupported tag is searched again on each call. Access is guarded by a lock in
	/// _GetTransmogrifier.
	/// </summary>
	private Hashtable m_aOrderTagMap = new Hashtable();
	private FinContact m_aContact;

	public FinXmlOrderBuilder(FinContact aContact, FinTransmogrifierRepository aTransmogrifierRepository)
	{
		if (aContact == null || aTransmogrifierRepository == null)
		{
			throw new ArgumentNullException();
		}
		m_aContact = aContact;
		m_aTransmogrifierRepository = aTransmogrifierRepository;
	}

	public FinXmlOrder Build(XmlElement xmlOrder)
	{
		if (xmlOrder == null)
		{
			throw new ArgumentNullException();
		}

		string sOrderTag = xmlOrder.Name;
		FinTransmogrifier aOrderTransmogrifier = null;
		FinTransmogrifier aResponseTransmogrifier = null;
			
		// A tag already ending in "_Req" names one concrete request layout; a bare order name
		// needs the BPD-driven version choice.
		if (sOrderTag.EndsWith("_Req"))
		{
			aOrderTransmogrifier = m_aTransmogrifierRepository.FindTransmogrifier(sOrderTag);
			if (aOrderTransmogrifier == null)
			{
				throw new InvalidOperationException();
			}
		}
		else
		{
			aOrderTransmogrifier = _GetTransmogrifier(sOrderTag);
			if (aOrderTransmogrifier == null)
			{
				throw new InvalidOperationException();
			}
		}

		string sSegmentTag = aOrderTransmogrifier.SegmentTag;
		// Drops the last four characters and appends "_Resp", e.g. "Xyz_Req" becomes "Xyz_Resp"; a
		// tag shorter than four characters throws ArgumentOutOfRangeException. When no such
		// transmogrifier exists the null is passed on and the order gets no response elements.
		string sResponseTag = sSegmentTag.Substring(0, sSegmentTag.Length - 4) + "_Resp";
		aResponseTransmogrifier = m_aTransmogrifierRepository.FindTransmogrifier(sResponseTag);

		return new FinXmlOrder(xmlOrder, aOrderTransmogrifier, aResponseTransmogrifier);
	}
	
	/// <summary>
	/// Skips version selection: the order tag must be known to the repository as given. A null
	/// sResponseTag means no response conversion, while a non-null but unknown one throws.
	/// </summary>
	public FinXmlOrder Build(XmlElement xmlOrder, string sResponseTag)
	{
		if (xmlOrder == null)
		{
			throw new ArgumentNullException();
		}

		string sOrderTag = xmlOrder.Name;
		FinTransmogrifier aOrderTransmogrifier = null;
		FinTransmogrifier aResponseTransmogrifier = null;
			
		aOrderTransmogrifier = m_aTransmogrifierRepository.FindTransmogrifier(sOrderTag);
		if (aOrderTransmogrifier == null)
		{
			throw new InvalidOperationException();
		}

		if (sResponseTag != null)
		{
			aResponseTransmogrifier = m_aTransmogrifierRepository.FindTransmogrifier(sResponseTag);
			if (aResponseTransmogrifier == null)
			{
				throw new InvalidOperationException();
			}
		}

		return new FinXmlOrder(xmlOrder, aOrderTransmogrifier, aResponseTransmogrifier);
	}

	public XmlDocument BankParamDataXml
	{
		get {
			// Built on first access and reused for the rest of this builder's lifetime.
			if (m_xmlBankParamData == null)
			{
				m_xmlBankParamData = _TransmogrifyBPD(m_aContact.BPD, m_aTransmogrifierRepository);
			}
			return m_xmlBankParamData;
		}
	}

	/// <summary>
	/// HIBPA version 2 layout; the version 3 layout below is identical except for MinTimeout and
	/// MaxTimeout after MaxMsgSize.
	/// </summary>
	private static FinTransmogrifier g_aHibpa2Transmogrifier = new FinTransmogrifier(
		"<seg t=\"GenericBankParam\" s=\"HIBPA\" v=\"2\">" +
			"<de t=\"BpdVersion\" f=\"num\" b=\"3\" />" +
			"<deg t=\"BankID\">" +
				"<de t=\"CountryCode\" f=\"code\" a=\"3\" b=\"3\" />" +
				"<de t=\"BankCode\" m=\"0\" f=\"an\" b=\"30\" />" +
			"</deg>" +
			"<de t=\"BankName\" f=\"an\" b=\"60\" />" +
			"<de t=\"MaxNoOrderTypes\" f=\"num\" b=\"3\" />" +
			"<deg t=\"SupportedLanguages\">" +
				"<de t=\"SupportedLang\" f=\"num\" b=\"3\" n=\"9\" />" +
			"</deg>" +
			"<deg t=\"SupportedVersions\">" +
				"<de t=\"Version\" f=\"num\" b=\"3\" n=\"9\" />" +
			"</deg>" +
			"<de t=\"MaxMsgSize\" m=\"0\" f=\"num\" b=\"4\" />" +
		"</seg>");

	private static FinTransmogrifier g_aHibpa3Transmogrifier = new FinTransmogrifier(
		"<seg t=\"GenericBankParam\" s=\"HIBPA\" v=\"3\">" +
			"<de t=\"BpdVersion\" f=\"num\" b=\"3\" />" +
			"<deg t=\"BankID\">" +
				"<de t=\"CountryCode\" f=\"code\" a=\"3\" b=\"3\" />" +
				"<de t=\"BankCode\" m=\"0\" f=\"an\" b=\"30\" />" +
			"</deg>" +
			"<de t=\"BankName\" f=\"an\" b=\"60\" />" +
			"<de t=\"MaxNoOrderTypes\" f=\"num\" b=\"3\" />" +
			"<deg t=\"SupportedLanguages\">" +
				"<de t=\"SupportedLang\" f=\"num\" b=\"3\" n=\"9\" />" +
			"</deg>" +
			"<deg t=\"SupportedVersions\">" +
				"<de t=\"Version\" f=\"num\" b=\"3\" n=\"9\" />" +
			"</deg>" +
			"<de t=\"MaxMsgSize\" m=\"0\" f=\"num\" b=\"4\" />" +
			"<de t=\"MinTimeout\" m=\"0\" f=\"num\" b=\"4\" />" +
			"<de t=\"MaxTimeout\" m=\"0\" f=\"num\" b=\"4\" />" +
		"</seg>");

	private static XmlDocument _TransmogrifyBPD(FinBankParamData aBankData, FinTransmogrifierRepository aTransmogrifierRepository)
	{
		XmlDocument xmlBpdDoc = new XmlDocument();

		XmlElement xmlBpdRootEle = xmlBpdDoc.CreateElement("BankParamData");
		xmlBpdDoc.AppendChild(xmlBpdRootEle);

		// transmogrify HIBPA:

		FinSegment aSegment = aBankData.HIBPA;
		// Only HIBPA versions 2 and 3 are handled; any other version throws NotSupportedException,
		// so BankParamDataXml and GetOrderParameter both fail for such a bank.
		switch (aSegment.Version)
		{
			case 2:
				g_aHibpa2Transmogrifier.Transmogrify(aSegment, xmlBpdRootEle);
				break;
			case 3:
				g_aHibpa3Transmogrifier.Transmogrify(aSegment, xmlBpdRootEle);
				break;
			default:
				throw new NotSupportedException("HIBPA version not supported!");
		}
			
		// transmogrify rest of segments:

		foreach (FinSegment aSegment2 in aBankData)
		{
			// HIBPA was already converted above; segments without a matching transmogrifier for
			// their type and version are left out of the XML.
			if (aSegment2.Type == "HIBPA")
				continue;

			FinTransmogrifier aTransmogrifier = aTransmogrifierRepository.FindTransmogrifier(aSegment2.Type, aSegment2.Version);
			if (aTransmogrifier != null)
			{
				aTransmogrifier.Transmogrify(aSegment2, xmlBpdRootEle);
			}
		}

		return xmlBpdDoc;
	}

	public string GetOrderParameter(string sOrderTag, string sParameterTag)
	{
		if (sOrderTag == null || sParameterTag == null)
		{
			throw new ArgumentNullException();
		}

		if (m_xmlBankParamData == null)
		{
			m_xmlBankParamData = _TransmogrifyBPD(m_aContact.BPD, m_aTransmogrifierRepository);
		}

		// The trailing underscore keeps "Xyz" from matching elements of a longer order name such
		// as "Xyza_...".
		string sOrderTagPfx = sOrderTag + "_";

		foreach (XmlNode xnBpdEle in m_xmlBankParamData.DocumentElement.ChildNodes)
		{
			if (xnBpdEle.LocalName.StartsWith(sOrderTagPfx))
			{
				// Only the element's last child is examined, and only if its name ends in
				// "_Param"; the first BPD element carrying the requested parameter wins, and null
				// means no element had it.
				XmlElement xeParam = xnBpdEle.LastChild as XmlElement;
				if (xeParam != null && xeParam.Name.EndsWith("_Param"))
				{
					// The XmlElement indexer returns the first child element with that name, or
					// null if there is none.
					XmlElement xeParamTag = xeParam[sParameterTag];
					if (xeParamTag != null)
					{
						return xeParamTag.InnerText;
					}
				}
			}
		}

		return null;
	}
	
	private FinTransmogrifier _GetTransmogrifier(string sOrderTag)
	{
		FinTransmogrifier aTransmogrifier = null;

		// Holding the lock across lookup, search and insert means threads sharing this builder
		// never run the search and write the cache for the same tag at the same time.
		lock (m_aOrderTagMap)
		{
			aTransmogrifier = (FinTransmogrifier)m_aOrderTagMap[sOrderTag];

			if (aTransmogrifier == null)
			{
				string sOrderTagPfx = sOrderTag + "_";

				foreach (FinTransmogrifier aTransmog in m_aTransmogrifierRepository.Transmogrifiers)
				{
					if (aTransmog.SegmentTag.StartsWith(sOrderTagPfx) && aTransmog.SegmentTag.EndsWith("_Req"))
					{
						string sSegType = aTransmog.SegmentType;
						// Derives the parameter segment type by keeping the first character,
						// setting the second to "I", keeping characters three to five and
						// appending "S", e.g. "HKXYZ" gives "HIXYZS"; a type shorter than five
						// characters throws ArgumentOutOfRangeException.
						string sSegTypeForParam = sSegType.Substring(0, 1) + "I" + sSegType.Substring(2, 3) + "S";
						FinSegment aParamSegment = m_aContact.BPD.FindParameterSegment(sSegTypeForParam, aTransmog.SegmentVersion);
						// A candidate counts only if the BPD holds its parameter segment at
						// exactly the same version, and the highest such version wins: with
						// request versions 4, 5 and 6 and parameters for 4 and 5, version 5 is
						// chosen.
						if (aParamSegment != null && aParamSegment.Version == aTransmog.SegmentVersion)
						{
							if (aTransmogrifier == null || aTransmog.SegmentVersion > aTransmogrifier.SegmentVersion)
							{
								aTransmogrifier = aTransmog;
							}
						}
					}
				}

				if (aTransmogrifier != null)
				{
					m_aOrderTagMap[sOrderTag] = aTransmogrifier;
				}
			}
		}

		return aTransmogrifier;
	}

	public bool OrderSupported(string sOrderTag)
	{
		if (sOrderTag == null)
		{
			throw new ArgumentNullException();
		}

		// True as soon as some version resolves; because hits are cached, a positive answer is not
		// recomputed later.
		FinTransmogrifier aTransmogrifier = _GetTransmogrifier(sOrderTag);
		return (aTransmogrifier != null);
	}

	public bool TanSecuritySupported(string sOrderTag)
	{
		if (sOrderTag == null)
		{
			throw new ArgumentNullException();
		}

		FinTransmogrifier aTransmogrifier = _GetTransmogrifier(sOrderTag);
		if (aTransmogrifier == null)
		{
			// Unsupported orders throw rather than return false, so OrderSupported should be
			// checked first.
			throw new InvalidOperationException();
		}

		int nNeedsTan = m_aContact.BPD.TanRequired(aTransmogrifier.SegmentType);
		// A value of zero or more counts as TAN-capable; TanRequired below needs a value above
		// zero, so 0 means capable but not required and a negative value means neither.
		return (nNeedsTan >= 0);
	}

	public bool TanRequired(string sOrderTag)
	{
		if (sOrderTag == null)
		{
			throw new ArgumentNullException();
		}

		FinTransmogrifier aTransmogrifier = _GetTransmogrifier(sOrderTag);
		if (aTransmogrifier == null)
		{
			throw new InvalidOperationException();
		}

		int nNeedsTan = m_aContact.BPD.TanRequired(aTransmogrifier.SegmentType);
		return (nNeedsTan > 0);
	}
}
	#endregion // Class FinXmlOrderBuilder
}
