using System;
using System.IO;
using System.Collections;
using System.Xml;
using System.Xml.XPath;

namespace Galvira.FinTS {
   /// <summary>
   /// Represents a set of transmogrifiers, and providing run time information about
   /// available segment types and versions.
   /// </summary>
   public class FinTransmogrifierRepository {
      /// <summary>
      /// Instantiates an empty repository.
      /// </summary>
      public FinTransmogrifierRepository() {}

      /// <summary>
      /// Load a syntax file, adding all the transmogrifiers it contains to the repository.
      /// </summary>
      public void Load(string sFilename) {
         if (sFilename == null) throw new ArgumentNullException();

         XmlDocument xmlDoc = new XmlDocument();
         xmlDoc.Load(sFilename);
         _AddSyntaxFile(xmlDoc);
      }

      /// <summary>
      /// Load a syntax stream, adding all the transmogrifiers it contains to the repository.
      /// </summary>
      public void Load(Stream aStream) {
         if (aStream == null) throw new ArgumentNullException();

         XmlDocument xmlDoc = new XmlDocument();
         xmlDoc.Load(aStream);
         _AddSyntaxFile(xmlDoc);
      }

      /// <summary>
      /// Add a syntax element to the repository.
      /// </summary>
      public void Add(XmlElement xmlSyntax) {
         FinTransmogrifier aTM = new FinTransmogrifier(xmlSyntax);
         string sID = _BuildSegmentID(aTM.SegmentType, aTM.SegmentVersion);

         // Hashtable.Add throws on a duplicate tag or type+version, so one syntax file cannot
         // define either twice. If the tag is new but the ID is a duplicate, the tag entry stays
         // added.
         m_aSegmentTagMap.Add(aTM.SegmentTag, aTM);
         m_aSegmentIDMap.Add(sID, aTM);
      }

      /// <summary>
      /// Returns the collection of transmogrifiers held in this repository.
      /// </summary>
      public ICollection Transmogrifiers {
         get { return m_aSegmentTagMap.Values; }
      }

      /// <summary>
      /// Locates a specific segment type and version.
      /// </summary>
      public FinTransmogrifier FindTransmogrifier(string sSegmentType, int nSegmentVersion) {
         string sID = _BuildSegmentID(sSegmentType, nSegmentVersion);
         return (FinTransmogrifier)m_aSegmentIDMap[sID];
      }

      /// <summary>
      /// Locates a specific segment type and version given a segment tag.
      /// </summary>
      public FinTransmogrifier FindTransmogrifier(string sSegmentTag) {
         // Returns null for an unknown tag; the Transmogrify overloads turn that into
         // InvalidOperationException.
         return (FinTransmogrifier)m_aSegmentTagMap[sSegmentTag];
      }

      /// <summary>
      /// Finds the segment type of the request whose segment tag starts with the given
      /// order tag followed by "_" and ends with "_Req".
      /// </summary>
      public string FindSegmentType(string sOrderTag) {
         if (sOrderTag == null) throw new ArgumentNullException();
         // The trailing "_" makes an order tag match only a whole prefix component; for example
         // "Umsatz" matches "Umsatz_Req" but not "UmsatzX_Req".
         sOrderTag += "_";

         // Hashtable order is unspecified, so if several tags match, which type is returned is not
         // defined.
         foreach (FinTransmogrifier aTM in m_aSegmentTagMap.Values) {
            string sTag = aTM.SegmentTag;
            if (sTag.StartsWith(sOrderTag) && sTag.EndsWith("_Req"))
               return aTM.SegmentType;
         }

         return null;
      }

      /// <summary>
      /// Transmogrifies from an XML DOM subtree to a segment.
      /// </summary>
      public FinSegment Transmogrify(XmlElement xmlOrder) {
         if (xmlOrder == null) throw new ArgumentNullException();

         // Only an exact tag lookup is done here; a prefix match for aggregates happens only when
         // a transmogrifier is called directly.
         string sSegmentTag = xmlOrder.Name;

         FinTransmogrifier aTM = FindTransmogrifier(sSegmentTag);
         if (aTM == null)
            throw new InvalidOperationException();

         return aTM.Transmogrify(xmlOrder);
     }

      /// <summary>
      /// Transmogrifies from a segment to an XML DOM.
      /// Used in encoders.
      /// </summary>
      public XmlDocument Transmogrify(FinSegment aSegment) {
         if (aSegment == null) throw new ArgumentNullException();

         FinTransmogrifier aTM = FindTransmogrifier(aSegment.Type, aSegment.Version);
         if (aTM == null)
            throw new InvalidOperationException();

         return aTM.Transmogrify(aSegment);
      }

      /// <summary>
      /// Transmogrifies from a segment to an XML sub-tree.
      /// Request segments can be aggregates.
      /// Used in encoders.
      /// </summary>
      public void Transmogrify(FinSegment aSegment, XmlNode xmlParentNode) {
         if (aSegment == null || xmlParentNode == null) throw new ArgumentNullException();

         FinTransmogrifier aTM = FindTransmogrifier(aSegment.Type, aSegment.Version);
         if (aTM == null)
            throw new InvalidOperationException();

         aTM.Transmogrify(aSegment, xmlParentNode);
      }

      private void _AddSyntaxFile(XmlDocument xmlSyntaxFile) {
         // iterate thru the seg elements and add them to the repository
         foreach (XmlNode n in xmlSyntaxFile.DocumentElement.ChildNodes)
            if (n is XmlElement)
               Add((XmlElement)n);
      }

      // helper used to convert "HKUMS" and 5 to "HKUMS005"
      private string _BuildSegmentID(string sSegmentType, int nSegmentVersion) {
         // D3 pads the version to three digits, which the 1–999 check in FinTransmogrifier keeps
         // within range.
         return String.Format("{0}{1:D3}", sSegmentType, nSegmentVersion);
      }

      private Hashtable m_aSegmentTagMap = new Hashtable();
      private Hashtable m_aSegmentIDMap = new Hashtable();
   }
}
