using System;
using System.IO;
using System.Xml;
using System.Windows.Forms;

namespace Galvira.FinModel {
	/// <summary>
	/// Base class for XML persistence and crypt.
	/// </summary>
	/// <remarks>
	/// <para>Load(), Save() and SaveAs() provide XML load, save and crypt
	/// functionality for derived classes.  Actual XML reading and writing
	/// must be implemented by derived classes.</para>
	/// <para>They also provide a 'dirty' flag that is set by derived
	/// classes as soon as the document has been changed in memory.  If the
	/// dirty flag isn't set, saving the document will not take place.</para>
	/// </remarks>
	internal class Persist {

		private Model m_aModel;				// Main model
		private bool m_fEncrypt;			// Enable encryption?
		private string m_sFilename;			// Current filename
		private bool m_fIsDirty;			// Document is dirty, must be saved


//		----------------------------------------------------------------
//		Constructor

		protected Persist(Model aModel, bool fEncrypt) {
			m_aModel = aModel;
			m_fEncrypt = fEncrypt;
		}


//		----------------------------------------------------------------
//		Virtual methods

		/// <summary>
		/// Called by Load() to read the document file.
		/// </summary>
		/// <remarks>
		/// <para>Derived class must override this method and read the XML
		/// using the XmlTextReader.  It must not close the stream.</para>
		/// </remarks>
		protected virtual bool OnRead(Stream aStream) {
			XmlTextReader aXml = null;
			try {
				aXml = new XmlTextReader(aStream);
				// No resolver, so external entities and DTDs referenced by the file are not
				// fetched.
				aXml.XmlResolver = null;
				aXml.WhitespaceHandling = WhitespaceHandling.None;
				aXml.MoveToContent();
				// The return value of OnReadXml() is ignored here; only the caught exception types
				// turn into a failed read, and any other exception reaches _Read().
				OnReadXml(aXml);
			} catch (ArgumentException aExc) {
				FinApplication.TraceException(aExc, "Persist.OnRead");
				return false;
			} catch (FormatException aExc) {
				FinApplication.TraceException(aExc, "Persist.OnRead");
				return false;
			} catch (XmlException aExc) {
				FinApplication.TraceException(aExc, "Persist.OnRead");
				return false;
			} finally {
				if (aXml != null) {
					aXml.Close();
					aXml = null;
				}
			}

			return true;
		} // OnRead


		protected virtual bool OnReadXml(XmlReader aXmlReader) {
			return false;
		} // OnReadXml


		/// <summary>
		/// Called by Merge() to read the document file.
		/// </summary>
		/// <remarks>
		/// <para>Derived class must override this method and read the XML
		/// using the XmlTextReader.  It must not close the stream.</para>
		/// </remarks>
		protected virtual bool OnMerge(Stream aStream, bool fAddDuplicates,
					out int nAccepted, out int nRejected) {

			XmlTextReader aXml = null;
			nAccepted = 0;
			nRejected = 0;
			try {
				aXml = new XmlTextReader(aStream);
				aXml.XmlResolver = null;
				aXml.WhitespaceHandling = WhitespaceHandling.None;
				aXml.MoveToContent();
				// The return value of OnMergeXml() is ignored; only exceptions make OnMerge()
				// return false.
				OnMergeXml(aXml, fAddDuplicates, out nAccepted, out nRejected);
			} catch (ArgumentException aExc) {
				FinApplication.TraceException(aExc, "Persist.OnMerge");
				return false;
			} catch (FormatException aExc) {
				FinApplication.TraceException(aExc, "Persist.OnMerge");
				return false;
			} catch (XmlException aExc) {
				FinApplication.TraceException(aExc, "Persist.OnMerge");
				return false;
			} finally {
				if (aXml != null) {
					aXml.Close();
					aXml = null;
				}
			}

			return true;
		} // OnMerge


		protected virtual bool OnMergeXml(XmlReader aXmlReader, bool fAddDuplicates,
					out int nAccepted, out int nRejected) {
			nAccepted = 0;
			nRejected = 0;
			return false;
		} // OnMergeXml


		/// <summary>
		/// Called by Save to write the document file.
		/// </summary>
		protected virtual void OnWrite(Stream aStream) {
			XmlTextWriter aXml = null;
			// A null encoding makes the writer emit UTF-8 without an encoding attribute in the
			// declaration.
			aXml = new XmlTextWriter(aStream, null);
			aXml.Formatting = System.Xml.Formatting.Indented;
			aXml.Indentation = 1;
			aXml.IndentChar = '\t';
			OnWriteXml(aXml);
			// Flushed but not closed, so the caller still owns the stream and closes it.
			aXml.Flush();
		} // OnWrite


		/// <summary>
		/// Called by OnWrite to write the actual XML content.
		/// </summary>
		protected virtual void OnWriteXml(XmlWriter aXmlWriter) {
		} // OnWriteXml



		internal string Filename {
			get { return m_sFilename; }
			set { m_sFilename = value; }
		}

		internal bool IsDirty {
			get { return m_fIsDirty; }
			set { m_fIsDirty = value; }
		}

		internal virtual bool Load(string sFilename) {
			m_sFilename = sFilename;
			// The flag is raised before reading so that a failed load leaves the document marked
			// for saving; it is cleared only after a successful read.
			m_fIsDirty = true;
			bool fOk = _Load(m_sFilename, m_fEncrypt);
			if (fOk) {
				m_fIsDirty = false;
			}
			return fOk;
		} // Load


		internal virtual bool Save() {
			// Without a filename nothing is written and false is returned, even when the document
			// is dirty.
			if (m_sFilename == null || m_sFilename == "") {
				return false;
			}

			bool fOk = true;
			// A clean document is not written, and Save() then reports success.
			if (m_fIsDirty) {
				fOk = _Save(m_sFilename, m_fEncrypt);
				if (fOk) { m_fIsDirty = false; }
			}
			return fOk;
		} // Save


		internal bool SaveAs(string sFilename) {
			m_sFilename = sFilename;
			bool fOk = _Save(m_sFilename, m_fEncrypt);
			if (fOk) { m_fIsDirty = false; }
			return fOk;
		} // SaveAs


		/// <summary>
		/// Writes a copy under another name and encryption setting but leaves Filename and the
		/// dirty flag untouched, so the current document still counts as unsaved if it was.
		/// </summary>
		internal bool SaveCopyAs(string sFilename, bool fEncrypt) {
			return _Save(sFilename, fEncrypt);
		} // SaveCopyAs


		internal bool Delete() {
			try {
				File.Delete(m_sFilename);
			} catch (Exception aExc) {
				FinApplication.TraceException(aExc, "Persist.Delete");
				return false;
			}
			// After the file is removed the document counts as unsaved, so a later Save() with the
			// same filename writes it again.
			m_fIsDirty = true;
			return true;
		} // Delete


		internal bool Merge(string sFilename, bool fAddDuplicates,
					out int nAccepted, out int nRejected) {

			// Marked dirty before merging, even if the merge then fails, since part of the file
			// may already have been taken in.
			m_fIsDirty = true;
			ReadErrorType nResult = _Merge(sFilename, fAddDuplicates,
							out nAccepted, out nRejected);
			return (nResult == ReadErrorType.Success);
		} // Merge



		private bool _Load(string sFilename, bool fEncrypt) {
			// A missing file is not an error prompt: Load() returns false at once and the document
			// stays dirty.
			if (!File.Exists(sFilename)) {
				return false;
			}
			// Loops until the read succeeds or the user cancels the retry prompt.
			while (true) {
				ReadErrorType nResult = _Read(sFilename);
				switch (nResult) {
				case ReadErrorType.Success:
					return true;
				case ReadErrorType.Exception:
					if (!_AskRetry("Persist_LoadException", sFilename)) {
						return false;
					}
					break;
				case ReadErrorType.SemanticError:
					// Cancelling after a semantic error overwrites the file with the current
					// in-memory state; cancelling after an exception leaves the file as it is.
					if (!_AskRetry("Persist_LoadFailed", sFilename)) {
						// Replace corrupted file
						_Write(sFilename, fEncrypt);
						return false;
					}
					break;
				}
			}
		} // _Load


		private bool _Save(string sFilename, bool fEncrypt) {
			// Each failed write asks the user; the loop ends only on success or on Cancel.
			while (!_Write(sFilename, fEncrypt)) {
				if (!_AskRetry("Persist_SaveFailed", sFilename)) {
					return false;
				}
			}
			return true;
		} // _Save


		private ReadErrorType _Read(string sFilename) {
			try {
				using (Stream aStream = m_aModel.OpenFile(sFilename)) {
					bool fOk = OnRead(aStream);
					aStream.Close();
					return fOk ? ReadErrorType.Success :
							ReadErrorType.SemanticError;
				}
			} catch (Exception aExc) {
				FinApplication.TraceException(aExc, "Persist._Read");
				return ReadErrorType.Exception;
			}
		} // _Read


		private ReadErrorType _Merge(string sFilename, bool fAddDuplicates,
						out int nAccepted, out int nRejected) {

			nAccepted = 0;
			nRejected = 0;
			try {
				using (Stream aStream = m_aModel.OpenFile(sFilename)) {
					bool fOk = OnMerge(aStream, fAddDuplicates,
								out nAccepted, out nRejected);
					aStream.Close();
					return fOk ? ReadErrorType.Success :
							ReadErrorType.SemanticError;
				}
			} catch (Exception aExc) {
				FinApplication.TraceException(aExc, "Persist._Merge");
				return ReadErrorType.Exception;
			}
		} // _Merge


		private bool _Write(string sFilename, bool fEncrypt) {
			try {
				using (Stream aStream = m_aModel.CreateFile(sFilename, fEncrypt)) {
					OnWrite(aStream);
					aStream.Close();
				}
			} catch (Exception aExc) {
				FinApplication.TraceException(aExc, "Persist._Write");
				return false;
			}
			return true;
		} // _Write


		private bool _AskRetry(string sResName, string sFilename) {
			// The resource text is a format string whose {0} receives the filename.
			string sMessage = string.Format(Txt.Get(sResName), sFilename);
			DialogResult nResult = MessageBox.Show(
					sMessage, FinApplication.Caption,
					MessageBoxButtons.RetryCancel,
					MessageBoxIcon.Hand,
					MessageBoxDefaultButton.Button1);
			// Any answer other than Retry, including closing the box, means cancel.
			if (nResult != DialogResult.Retry) {
				return false;
			}
			return true;
		} // _AskRetry



		private enum ReadErrorType {
			Success         = 0,
			SemanticError   = 1,
			Exception       = 2,
		} // ReadErrorType

	} // Persist



} // Galvira.FinModel
