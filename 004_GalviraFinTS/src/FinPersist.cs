/*
 * Base for objects stored as XML. A subclass writes and reads its content elements, while this
 * class adds the document and a root element named by the subclass. Saving and loading wrap the
 * stream methods with files, and ToXml builds an in-memory XmlDocument under a caller-chosen root
 * tag.
 */
using System;
using System.IO;
using System.Xml;
using Galvira.Swift;

namespace Galvira.FinTS
{
	public abstract class FinPersist
	{
		public abstract void WriteXml(XmlWriter aXmlWriter);
		public abstract void ReadXml(XmlReader aXmlReader);


		protected FinPersist(string sXmlRootTag)
		{
			m_sXmlRootTag = sXmlRootTag;
		}


		public void SaveAs(string sFilename)
		{
			if (sFilename == null)
				throw new ArgumentNullException();
			if (sFilename == "")
				throw new ArgumentOutOfRangeException();

			// FileMode.Create truncates an existing file.
			using (FileStream aStream = new FileStream(sFilename, FileMode.Create, FileAccess.Write, FileShare.None))
			{
				Write(aStream);
				aStream.Close();
			}
		}


		public void Load(string sFilename)
		{
			if (sFilename == null)
				throw new ArgumentNullException();
			if (sFilename == "")
				throw new ArgumentOutOfRangeException();

			using (FileStream aStream = new FileStream(sFilename, FileMode.Open, FileAccess.Read, FileShare.Read))
			{
				Read(aStream);
				aStream.Close();
			}
		}


		public void Write(Stream aStream)
		{
			if (aStream == null)
				throw new ArgumentNullException();
			if (!aStream.CanWrite)
				throw new NotSupportedException();

			// The writer is flushed but not closed, so the caller's stream stays open. Without the
			// Flush, buffered output could be lost.
			XmlTextWriter aXmlWriter = new XmlTextWriter(aStream, null);
			aXmlWriter.Formatting = Formatting.Indented;
			aXmlWriter.Indentation = 1;
			aXmlWriter.IndentChar = '\t';

			aXmlWriter.WriteStartDocument();
			aXmlWriter.WriteStartElement(m_sXmlRootTag);

			WriteXml(aXmlWriter);

			aXmlWriter.WriteEndElement();
			aXmlWriter.WriteEndDocument();
			aXmlWriter.Flush();
		}


		public void Read(Stream aStream)
		{
			if (aStream == null)
				throw new ArgumentNullException();
			if (!aStream.CanRead)
				throw new NotSupportedException();

			// With whitespace nodes dropped, ReadXml's IsStartElement checks land directly on
			// elements. External resources are not resolved because no resolver is set.
			XmlTextReader aXmlReader = null;

			aXmlReader = new XmlTextReader(aStream);
			aXmlReader.WhitespaceHandling = WhitespaceHandling.None;
			aXmlReader.XmlResolver = null;

			// Only the root start and end tags are consumed here. The root name is not compared
			// with the subclass's tag.
			aXmlReader.MoveToContent();
			aXmlReader.ReadStartElement();

			ReadXml(aXmlReader);

			aXmlReader.ReadEndElement();
		}


		/// <summary>
		/// The root tag here comes from the argument, not from the tag given to the constructor.
		/// </summary>
		public XmlDocument ToXml(string sRootTag)
		{
			StringWriter aXmlString = new StringWriter();
			XmlTextWriter aXmlReader = new XmlTextWriter(aXmlString);

			aXmlReader.WriteStartDocument();
			aXmlReader.WriteStartElement(sRootTag);

			WriteXml(aXmlReader);

			aXmlReader.WriteEndElement();
			aXmlReader.WriteEndDocument();

			aXmlReader.Close();

			XmlDocument aDocument = new XmlDocument();
			aDocument.LoadXml(aXmlString.ToString());

			return aDocument;
		}


		private string m_sXmlRootTag;
	}
}
