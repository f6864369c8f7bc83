using System;
using System.Collections;
using System.Xml;
using Galvira.Swift;

namespace Galvira.FinTS {
   /// <summary>
   /// Represents a segment type and version, providing bi-directional conversion
   /// between XML DOM and FinSegment.
   /// </summary>
   public class FinTransmogrifier {
      /// <summary>
      /// Returns a reference to the XML element that contains the syntax information
      /// for this segment type and version.
      /// </summary>
      public XmlElement Syntax {
         get { return m_xmlSyntax; }
      }
      private XmlElement m_xmlSyntax;

      /// <summary>
      /// Returns the unique tag string for this segment type and version.
      /// </summary>
      public string SegmentTag {
         get { return m_sSegmentTag; }
      }
      private string m_sSegmentTag;

      /// <summary>
      /// Returns the FinTS segment type name.
      /// </summary>
      public string SegmentType {
         get { return m_sSegmentType; }
      }
      private string m_sSegmentType;

      /// <summary>
      /// Returns the FinTS segment version.
      /// </summary>
      public int SegmentVersion {
         get { return m_nSegmentVersion; }
      }
      private int m_nSegmentVersion;

      private static Hashtable s_aStringFormats;
      private static Hashtable s_aElementFormats;

      /// <summary>
      /// Creates a transmogrifier from an XML element containing syntax information.
      /// This will be typically the &lt;seg&gt; element in a FinTSSrv XML file.
      /// </summary>
      /// <param name="xmlSyntax"></param>
      public FinTransmogrifier(XmlElement xmlSyntax) {
         if (xmlSyntax == null) throw new ArgumentNullException();
         _Init(xmlSyntax);
      }

      /// <summary>
      /// Creates a transmogrifier from an XML string containing syntax information.
      /// </summary>
      /// <param name="sSyntax"></param>
      public FinTransmogrifier(string sSyntax) {
         if (sSyntax == null) throw new ArgumentNullException();

         XmlDocument xmlDoc = new XmlDocument();
         xmlDoc.LoadXml(sSyntax);
         _Init(xmlDoc.DocumentElement);
      }

      private void _Init(XmlElement xmlSyntax) {
         if (xmlSyntax.Name != "seg")
            throw new FinTransmogrifierException(FinTransmogrifierExceptionCode.BadSyntax);

         m_xmlSyntax = xmlSyntax;

         m_sSegmentTag = _GetAttr(m_xmlSyntax, "t");
         if (m_sSegmentTag == null || m_sSegmentTag.Length == 0)
            throw new FinTransmogrifierException(FinTransmogrifierExceptionCode.BadSyntax);

         m_sSegmentType = _GetAttr(m_xmlSyntax, "s");
         if (m_sSegmentType == null || m_sSegmentType.Length == 0 || m_sSegmentType.Length > 6)
            throw new FinTransmogrifierException(FinTransmogrifierExceptionCode.BadSyntax);

         m_nSegmentVersion = _GetIntAttr(m_xmlSyntax, "v", -1);
         if (m_nSegmentVersion <= 0 || m_nSegmentVersion > 999)
            throw new FinTransmogrifierException(FinTransmogrifierExceptionCode.BadSyntax);
      }

      /// <summary>
      /// Transmogrifies from an XML message to a segment.
      /// Used in decoders.
      /// </summary>
      public FinSegment Transmogrify(XmlElement xmlOrder) {
         if (xmlOrder == null) throw new ArgumentNullException();
         // segment tags can be aggregates; match prefixes
         if (xmlOrder.Name != m_sSegmentTag && !m_sSegmentTag.StartsWith(xmlOrder.Name + "_"))
            throw new FinTransmogrifierException(FinTransmogrifierExceptionCode.SegmentMismatch);

         FinSegment aSegment = new FinSegment(m_sSegmentType, m_nSegmentVersion);

         // Data element numbering starts at 2 because position 1 is the segment header; nGD counts
         // within a group and starts at 1.
         int nDEG = 2; // SegHead is 1, first data element is 2
         int nGD = 1;
         _XmlToSegment(m_xmlSyntax, xmlOrder, aSegment, ref nDEG, ref nGD);

         return aSegment;
      }

      /// <summary>
      /// Transmogrifies from a segment to an XML DOM.
      /// Used in encoders.
      /// </summary>
      public XmlDocument Transmogrify(FinSegment aSegment) {
         if (aSegment == null) throw new ArgumentNullException();
         XmlDocument xmlOrder = new XmlDocument();
         Transmogrify(aSegment, xmlOrder);
         return xmlOrder;
      }

      /// <summary>
      /// Transmogrifies from a segment to an XML sub-tree.
      /// Request segments can be aggregates.
      /// Used in encoders.
      /// </summary>
      public void Transmogrify(FinSegment aSegment, XmlNode xmlParentNode) {
         if (aSegment == null || xmlParentNode == null) throw new ArgumentNullException();
         // segment types can be aggregates:
         if (aSegment.Type != m_sSegmentType || aSegment.Version != m_nSegmentVersion)
            throw new FinTransmogrifierException(FinTransmogrifierExceptionCode.SegmentMismatch);

         int nDEG = 2; // SegHead is 1, first data element is 2
         int nGD = 1;
         _SegmentToXml(m_xmlSyntax, xmlParentNode, aSegment, ref nDEG, ref nGD);
      }

      /// <summary>
      /// Walks the syntax tree and the order XML in step, writing each "de" value to aSegment[nDEG,
      /// nGD]. Children of "seg" each advance nDEG and reset nGD; children of "deg" or "gdg"
      /// advance nGD instead.
      /// </summary>
      private void _XmlToSegment(XmlElement xmlSyntax, XmlElement xmlData, FinSegment aSegment, ref int nDEG, ref int nGD) {
         // we already know that tags match at this point;
         // don't do it here, since groups don't have tags
         if (xmlSyntax.Name == "seg" || xmlSyntax.Name == "deg" || xmlSyntax.Name == "gdg") {
            foreach (XmlElement xmlSub in xmlSyntax) {
               string sTag = _GetAttr(xmlSub, "t");
               if (sTag == null) throw new FinTransmogrifierException(FinTransmogrifierExceptionCode.BadSyntax);

               // GetElementsByTagName searches all descendants, not only direct children, so a tag
               // that also appears deeper in the order is counted here too.
               XmlNodeList aSubList = xmlData.GetElementsByTagName(sTag);

               // Occurrence bounds default to exactly one: "m" is the minimum, "n" the maximum.
               int nMin = _GetIntAttr(xmlSub, "m", 1);
               int nMax = _GetIntAttr(xmlSub, "n", 1);

               if (aSubList.Count < nMin) throw new FinTransmogrifierException(FinTransmogrifierExceptionCode.TooFewElements, nDEG, nGD);
               if (aSubList.Count > nMax) throw new FinTransmogrifierException(FinTransmogrifierExceptionCode.TooManyElements, nDEG, nGD);

               foreach (XmlElement xmlSubData in aSubList) {
                  // The recursion advances nDEG/nGD through ref; a nested "gdg" leaves the
                  // position where its last child put it, so it is not bumped again below.
                  _XmlToSegment(xmlSub, xmlSubData, aSegment, ref nDEG, ref nGD);

                  // bump nDEG unless we just did a gdg
                  if (xmlSub.Name != "gdg") {
                     // Directly under "seg", each element is a whole data element group: take the
                     // next DEG and restart GD numbering at 1.
                     if(xmlSyntax.Name == "seg") {
                        ++nDEG;
                        nGD = 1;
                     }
                     else
                        ++nGD;
                  }
               }

               // if there were no elements present, we still need to adjust nDEG/nGD
               if (aSubList.Count == 0) {
                  // An absent optional element still occupies its position, so later elements keep
                  // their numbers, for example an empty DEG 3 still moves the next one to DEG 4.
                  if(xmlSyntax.Name == "seg") {
                     ++nDEG;
                     nGD = 1; // reset nGD to 1 after every DEG
                  }
                  else
                     ++nGD;
               }
            }
         }
         else if (xmlSyntax.Name == "de") {
            // "a" and "b" are the minimum and maximum length; the defaults are 1 and unlimited.
            string sFormat = _GetAttr(xmlSyntax, "f");
            int nMinLength = _GetIntAttr(xmlSyntax, "a", 1);
            int nMaxLength = _GetIntAttr(xmlSyntax, "b", Int32.MaxValue);

            if (sFormat == null || nMinLength < 0 || nMaxLength < 0 || nMinLength > nMaxLength)
               throw new FinTransmogrifierException(FinTransmogrifierExceptionCode.BadSyntax);

            // get the value of the data element from the XML DOM
            string sElementData = xmlData.InnerText;

            // transmogrify element based on format
            FinDataElement de = _TransmogrifyElement(sElementData, sFormat);

            // segment min and max lengths are defined by data element type
            if (de.Length < nMinLength) throw new FinTransmogrifierException(FinTransmogrifierExceptionCode.ElementTooShort, nDEG, nGD);
            // Lengths are checked on the converted element, not on the XML text.
            if (de.Length > nMaxLength) throw new FinTransmogrifierException(FinTransmogrifierExceptionCode.ElementTooLong, nDEG, nGD);

            aSegment[nDEG, nGD] = de;
         }
         else
            // other misc. elements like <id> should have already been processed
            throw new FinTransmogrifierException(FinTransmogrifierExceptionCode.BadSyntax);
      }

      /// <summary>
      /// Mirror of _XmlToSegment: reads aSegment in the same nDEG/nGD order and builds XML elements
      /// named by the "t" attribute.
      /// </summary>
      private void _SegmentToXml(XmlElement xmlSyntax, XmlNode xmlParentNode, FinSegment aSegment, ref int nDEG, ref int nGD) {
         // name our new element after our own tag
         string sTag = _GetAttr(xmlSyntax, "t");
         if (sTag == null) throw new FinTransmogrifierException(FinTransmogrifierExceptionCode.BadSyntax);

         // ZKA FinTS's weird concept of "aggregate" syntax tags (combined segments mapped to the same
         // XML element) complicates the matter of mapping to XML somewhat. Names like <UPDMKAccKredit>
         // contain references to both Kontoverbindung?? and Zusatz-UPD. In the case of order messages
         // (which is all we are dealing with here), the user should be taking care of this; we will do the sanity
         // check further down.
         //
         // However, the tag will give us a name for this XML element, and it will also tell us the name
         // of the root element for the XML Order message.

         if (xmlSyntax.Name == "seg" || xmlSyntax.Name == "deg" || xmlSyntax.Name == "gdg") {
            // The element is created detached and is appended to the parent only once it has
            // children, so empty groups leave no trace.
            XmlElement xmlElement = _CreateElement(xmlParentNode, sTag);

            foreach (XmlElement xmlSub in xmlSyntax) {
               int nMin = _GetIntAttr(xmlSub, "m", 1);
               int nMax = _GetIntAttr(xmlSub, "n", 1);

               for (int iMax = 0; iMax < nMax; ++iMax) {
                  // At segment level a DEG is present if it has any group data; inside a group,
                  // the exact position must exist.
                  bool bContinue = xmlSyntax.Name == "seg" ? aSegment.MaxGD(nDEG) > 0 : aSegment.ElementExists(nDEG, nGD);
                  if (bContinue)
                     _SegmentToXml(xmlSub, xmlElement, aSegment, ref nDEG, ref nGD);
                  else
                     if (iMax < nMin) throw new FinTransmogrifierException(FinTransmogrifierExceptionCode.TooFewElements, nDEG, nGD);

                  // bump nDEG unless we just did a gdg
                  if (xmlSub.Name != "gdg") {
                     if(xmlSyntax.Name == "seg") {
                        ++nDEG;
                        nGD = 1;
                     }
                     else
                        ++nGD;
                  }

                  // The counters were already bumped for the missing occurrence, so stopping here
                  // keeps the positions the same as in the XML-to-segment direction.
                  if (!bContinue) break;
               }

               // only add if we have data
               if (xmlElement.HasChildNodes)
                  xmlParentNode.AppendChild(xmlElement);
            }
         }
         else if (xmlSyntax.Name == "de") {
            // only add if we have data
            string sFormat = _GetAttr(xmlSyntax, "f");
            int nMinLength = _GetIntAttr(xmlSyntax, "a", 1);
            int nMaxLength = _GetIntAttr(xmlSyntax, "b", Int32.MaxValue);

            if (sFormat == null || nMinLength < 0 || nMaxLength < 0 || nMinLength > nMaxLength)
               throw new FinTransmogrifierException(FinTransmogrifierExceptionCode.BadSyntax);

            // A missing element is skipped without error; TooFewElements is raised only by the
            // enclosing loop.
            FinDataElement de = aSegment[nDEG, nGD];
            if (de != null) {
               if (de.Length < nMinLength) throw new FinTransmogrifierException(FinTransmogrifierExceptionCode.ElementTooShort, nDEG, nGD);
               if (de.Length > nMaxLength) throw new FinTransmogrifierException(FinTransmogrifierExceptionCode.ElementTooLong, nDEG, nGD);

               // for the transmogrification back to XML we assume that nested elements are XML so don't encode
               XmlElement xmlElement = _CreateElement(xmlParentNode, sTag);
               xmlElement.InnerText = _TransmogrifyElement(de, sFormat);
               xmlParentNode.AppendChild(xmlElement);
            }
         }
         else
            // other misc. elements like <id> should have already been processed
            throw new FinTransmogrifierException(FinTransmogrifierExceptionCode.BadSyntax);
      }

      private string _GetAttr(XmlElement xmlElement, string sAttrName) {
         XmlAttribute attr = xmlElement.Attributes[sAttrName];
         if (attr != null) return attr.Value;

         return null;
      }

      /// <summary>
      /// A missing attribute gives nDefault; a present but non-numeric or out-of-range value is a
      /// syntax error, not a fallback to the default.
      /// </summary>
      private int _GetIntAttr(XmlElement xmlElement, string sAttrName, int nDefault) {
         XmlAttribute attr = xmlElement.Attributes[sAttrName];
         if (attr != null) {
            try {
               return Int32.Parse(attr.Value);
            }
            catch (FormatException x) {
               throw new FinTransmogrifierException(FinTransmogrifierExceptionCode.BadSyntax, null, x);
            }
            catch (OverflowException x) {
               throw new FinTransmogrifierException(FinTransmogrifierExceptionCode.BadSyntax, null, x);
            }
         }

         return nDefault;
      }

      private XmlElement _CreateElement(XmlNode xmlRefNode, string sName) {
         XmlDocument xmlDoc = xmlRefNode.OwnerDocument;
         // OwnerDocument is null only when the node is itself an XmlDocument, as when
         // Transmogrify(FinSegment) passes a new document.
         if (xmlDoc == null) xmlDoc = (XmlDocument)xmlRefNode;
         return xmlDoc.CreateElement(sName);
      }

      /// <summary>
      /// Parses XML text into a typed data element using the syntax format code. Format exceptions
      /// are wrapped as ElementFormat so callers see one exception type.
      /// </summary>
      private FinDataElement _TransmogrifyElement(string sElementData, string sFormat) {
         // to save a little time, optimize this so that we use a Hashtable with switch for look-up
         // which converts to string comparisons
         // must have a ht with objects in form "key","value" to make this work

         if (s_aStringFormats == null) {
            // Built lazily without locking; two threads may build it at the same time, and each
            // builds identical contents. The codes must match the case labels below and the table
            // in the reverse method.
            Hashtable ht2 = new Hashtable(46, .5f);
            ht2.Add("an",0);
            ht2.Add("txt",1);
            ht2.Add("id",2);
            ht2.Add("code",3);
            ht2.Add("dig",4);
            ht2.Add("ctr",5);
            ht2.Add("cur",6);
            ht2.Add("ccy",7);
            ht2.Add("lang",8);
            ht2.Add("email",9);
            ht2.Add("uri",10);
            ht2.Add("dta",11);
            ht2.Add("num",12);
            ht2.Add("float",13);
            ht2.Add("wrt",14);
            ht2.Add("val",15);
            ht2.Add("bin",16);
            ht2.Add("jn",17);
            ht2.Add("yn",18);
            ht2.Add("dat",19);
            ht2.Add("vdat",20);
            ht2.Add("tim",21);
            s_aStringFormats = ht2;
         }

         try {
            object aFormatCode = null;
            if (sFormat != null) aFormatCode = s_aStringFormats[sFormat];
            if (aFormatCode == null)
               throw new FinTransmogrifierException(FinTransmogrifierExceptionCode.SyntaxElementFormatUnknown);

            switch((int)aFormatCode) {
               case 0: case 1: case 2: case 3: case 4: case 5: case 6: case 7: case 8: case 9: case 10:
                  return new FinDataElement(sElementData);
               case 11:
                  return new FinDataElement(FinConvert.ToDta(sElementData, true));
               case 12:
                  // "num" uses Int32.Parse, so a value outside the int range gives
                  // OverflowException, which is reported as ElementFormat.
                  int n = Int32.Parse(sElementData);
                  return new FinDataElement(n);
               case 13: case 14: case 15:
                  // "float", "wrt" and "val" are parsed as amounts, with 5 passed as the second
                  // argument to SwiftAmt.Parse.
                  decimal d = SwiftAmt.Parse(sElementData, 5);
                  return new FinDataElement(d);
               case 16:
                  byte[] aBinary = Convert.FromBase64String(sElementData);
                  return new FinDataElement(aBinary);
               case 17: case 18:
                  bool b;
                  // Only the exact lowercase "true" and "false" are accepted for "jn" and "yn".
                  if (sElementData == "true") b = true;
                  else if (sElementData == "false") b = false;
                  else throw new FinTransmogrifierException(FinTransmogrifierExceptionCode.ElementFormat);
                  return new FinDataElement(b);
               case 19: case 20:
                  SwiftDate aDate = SwiftDate.Parse(sElementData, SwiftDateFormat.ISO_8601);
                  return new FinDataElement(aDate);
               case 21:
                  SwiftTime aTime = SwiftTime.Parse(sElementData);
                  return new FinDataElement(aTime);
               default:
                  throw new FinTransmogrifierException(FinTransmogrifierExceptionCode.SyntaxElementFormatUnknown);
            }
         }
         catch (FormatException x) {
            throw new FinTransmogrifierException(FinTransmogrifierExceptionCode.ElementFormat, null, x);
         }
         catch (OverflowException x) {
            throw new FinTransmogrifierException(FinTransmogrifierExceptionCode.ElementFormat, null, x);
         }
         catch (ArgumentOutOfRangeException x) {
            throw new FinTransmogrifierException(FinTransmogrifierExceptionCode.ElementFormat, null, x);
         }
      }

      /// <summary>
      /// Reverse of the parser above, with the same format codes; its output must parse back
      /// through the string overload.
      /// </summary>
      private string _TransmogrifyElement(FinDataElement de, string sFormat) {
         // to save a little time, optimize this so that we use a Hashtable with switch for look-up
         // which converts to string comparisons
         // must have a ht with objects in form "key","value" to make this work

         if (s_aElementFormats == null) {
            // This is a separate copy of the format table and must stay identical to
            // s_aStringFormats.
            Hashtable ht2 = new Hashtable(46, .5f);
            ht2.Add("an",0);
            ht2.Add("txt",1);
            ht2.Add("id",2);
            ht2.Add("code",3);
            ht2.Add("dig",4);
            ht2.Add("ctr",5);
            ht2.Add("cur",6);
            ht2.Add("ccy",7);
            ht2.Add("lang",8);
            ht2.Add("email",9);
            ht2.Add("uri",10);
            ht2.Add("dta",11);
            ht2.Add("num",12);
            ht2.Add("float",13);
            ht2.Add("wrt",14);
            ht2.Add("val",15);
            ht2.Add("bin",16);
            ht2.Add("jn",17);
            ht2.Add("yn",18);
            ht2.Add("dat",19);
            ht2.Add("vdat",20);
            ht2.Add("tim",21);
            s_aElementFormats = ht2;
         }

         try {
            object aFormatCode = null;
            if (sFormat != null) aFormatCode = s_aElementFormats[sFormat];
            if (aFormatCode == null)
               throw new FinTransmogrifierException(FinTransmogrifierExceptionCode.SyntaxElementFormatUnknown);

            switch((int)aFormatCode) {
               case 0: case 1: case 2: case 3: case 4: case 5: case 6: case 7: case 8: case 9: case 10:
                  return de.StringData;
               case 11:
                  return de.DtaData;
               case 12:
                  return de.IntegerData.ToString();
               case 13: case 14: case 15:
                  return SwiftAmt.Format(de.DecimalData, '.', -1);
               case 16:
                  // Encodes only the slice that the element marks as used in its buffer.
                  return Convert.ToBase64String(de.BinaryDataArray, de.BinaryDataOffset, de.BinaryDataLength);
               case 17: case 18:
                  return de.BoolData ? "true" : "false";
               case 19: case 20:
                  return de.DateData.ToString(SwiftDateFormat.ISO_8601);
               case 21:
                  return de.TimeData.ToString(true);
               default:
                  throw new FinTransmogrifierException(FinTransmogrifierExceptionCode.SyntaxElementFormatUnknown);
            }
         }
         catch (FormatException x) {
            throw new FinTransmogrifierException(FinTransmogrifierExceptionCode.ElementFormat, null, x);
         }
         catch (OverflowException x) {
            throw new FinTransmogrifierException(FinTransmogrifierExceptionCode.ElementFormat, null, x);
         }
         catch (ArgumentOutOfRangeException x) {
            throw new FinTransmogrifierException(FinTransmogrifierExceptionCode.ElementFormat, null, x);
         }
      }
   }
}
