/*
 * Holds one bank account's identity, its settings and its cached balance and pending figures, and
 * persists them as an encrypted XML document through the Persist base class. Each setter marks the
 * object dirty only when the value really changes, so Save writes the file only after a real edit.
 * The statement, payments and standing-order collections are separate files, each loaded on first
 * access from the filename stored here. SaveAll saves whichever collections have been loaded and
 * then the account itself. The payments getter also migrates a leftover MT942 file into the newer
 * payments format once and then deletes it.
 */
using System.IO;
using System.Xml;
using Galvira.Crypto;
using Galvira.FinTS;
using Galvira.Gosub;
using Galvira.Swift;

namespace Galvira.FinModel {
	/// <summary>
	/// Provides convenient access to account properties.
	/// </summary>
	/// <remarks>
	/// <para>This class provides convenient access to FinTS HBCI account
	/// information and settings.</para>
	/// </remarks>
	internal class Acct : Persist {

		private Model m_aModel;				// Main model

		private string		m_sCountryCode;
		private string		m_sBankCode;
		private string		m_sAcctNo;
		private string		m_sCurrency;

		// Additional settings not stored in Account
		private string		m_sAcctName;		// Our name of this account
		private string		m_sContactName;

		private SwiftIBAN	m_aIBAN;
		private string		m_sBIC;
		private string		m_sAcctHolderName;
		private string		m_sAcctDescription;
		private decimal		m_dBalanceAmount;
		private SwiftDate	m_tBalanceDate;
		private int			m_nPendingCount;
		private decimal		m_dPendingAmount;
		private SwiftDate	m_tPendingNextDate;
		private SwiftDate	m_tStmtDate;

		private AcctStmt	m_aStmt;
		private string		m_sStmtFilename;
		private AcctPaymts	m_aPaymts;
		private string		m_sPaymtsFilename;
		private AcctStos	m_aStos;
		private string		m_sStosFilename;




//		----------------------------------------------------------------

		internal Acct(Model aModel) : base(aModel, true) {
			// The base class keeps its own private reference to the model, so this copy is what
			// the lazy collection getters pass on to the objects they create.
			m_aModel = aModel;
		}



		internal string CountryCode {
			get { return m_sCountryCode; }
			set {
				if (value != m_sCountryCode) {
					m_sCountryCode = value;
					IsDirty = true;
				}
			}
		}

		internal string BankCode {
			get { return m_sBankCode; }
			set {
				if (value != m_sBankCode) {
					m_sBankCode = value;
					IsDirty = true;
				}
			}
		}

		internal string AcctNo {
			get { return m_sAcctNo; }
			set {
				if (value != m_sAcctNo) {
					m_sAcctNo = value;
					IsDirty = true;
				}
			}
		}

		internal string Currency {
			get { return m_sCurrency; }
			set {
				if (value != m_sCurrency) {
					m_sCurrency = value;
					IsDirty = true;
				}
			}
		}

		internal string AcctName {
			get { return m_sAcctName; }
			set {
				if (value != m_sAcctName) {
					m_sAcctName = value;
					IsDirty = true;
				}
			}
		}

		internal string ContactName {
			get { return m_sContactName; }
			set {
				if (value != m_sContactName) {
					m_sContactName = value;
					IsDirty = true;
				}
			}
		}

		internal SwiftIBAN IBAN {
			get { return m_aIBAN; }
			set {
				if (value != m_aIBAN) {
					m_aIBAN = value;
					IsDirty = true;
				}
			}
		}

		internal string BIC {
			get { return m_sBIC; }
			set {
				if (value != m_sBIC) {
					m_sBIC = value;
					IsDirty = true;
				}
			}
		}

		internal string AcctHolderName {
			get { return m_sAcctHolderName; }
			set {
				if (value != m_sAcctHolderName) {
					m_sAcctHolderName = value;
					IsDirty = true;
				}
			}
		}

		internal string AcctDescription {
			get { return m_sAcctDescription; }
			set {
				if (value != m_sAcctDescription) {
					m_sAcctDescription = value;
					IsDirty = true;
				}
			}
		}

		/// <summary>
		/// The getter and the setter use different sources: while no balance date is set, the
		/// getter returns the statement's closing amount, but the setter compares against and
		/// stores only the local field.
		/// </summary>
		internal decimal BalanceAmount {
			// Reading the balance while the date is null forces the statement file to load through
			// Stmt.
			get { return m_tBalanceDate.IsNull ?
					Stmt.ClosingAmount : m_dBalanceAmount; }
			set {
				if (value != m_dBalanceAmount) {
					m_dBalanceAmount = value;
					IsDirty = true;
				}
			}
		}

		/// <summary>
		/// After a read or a _Clear, a null date means no stored balance exists, and the date then
		/// comes from the statement's closing date too.
		/// </summary>
		internal SwiftDate BalanceDate {
			get { return m_tBalanceDate.IsNull ?
					Stmt.ClosingDate : m_tBalanceDate; }
			set {
				if (value != m_tBalanceDate) {
					m_tBalanceDate = value;
					IsDirty = true;
				}
			}
		}

		internal int PendingCount {
			get { return m_nPendingCount; }
			set {
				if (value != m_nPendingCount) {
					m_nPendingCount = value;
					IsDirty = true;
				}
			}
		}

		internal decimal PendingAmount {
			get { return m_dPendingAmount; }
			set {
				if (value != m_dPendingAmount) {
					m_dPendingAmount = value;
					IsDirty = true;
				}
			}
		}

		internal SwiftDate PendingNextDate {
			get { return m_tPendingNextDate; }
			set {
				if (value != m_tPendingNextDate) {
					m_tPendingNextDate = value;
					IsDirty = true;
				}
			}
		}

		internal SwiftDate StmtDate {
			get { return m_tStmtDate; }
			set {
				if (value != m_tStmtDate) {
					m_tStmtDate = value;
					IsDirty = true;
				}
			}
		}



		/// <summary>
		/// The statement file is loaded on the first access only, so StmtFilename must be set
		/// before then; changing it later does not move a collection that is already loaded.
		/// </summary>
		internal AcctStmt Stmt {
			get {
				if (m_aStmt == null) {
					m_aStmt = new AcctStmt(m_aModel, this);
					m_aStmt.Load(m_sStmtFilename);
				}
				return m_aStmt;
			}
		} // Stmt


		internal AcctPaymts Paymts {
			get {
				if (m_aPaymts == null) {
					m_aPaymts = new AcctPaymts(m_aModel, this);

					// Load MT942 paymts files if it still exists
					string sMT942Filename = Path.ChangeExtension(
							m_sPaymtsFilename, ".mt942");
					if (File.Exists(sMT942Filename)) {
						Stream aStream = m_aModel.OpenFile(sMT942Filename);
						SwiftReader aSwiftRdr = new SwiftReader(aStream,
									SwiftOptions.FixErrors |
									SwiftOptions.AllowParens);
						SwiftStatementReader aMTReader =
								new SwiftStatementReader(aSwiftRdr, 942);

						// Load it, migrate to new paymts
						m_aPaymts.MigrateMT942(aMTReader);
						// The stream is closed before SaveAs and File.Delete so that the old file
						// is no longer held open when it is removed.
						aStream.Close();

						// Save to new file, then delete
						m_aPaymts.SaveAs(m_sPaymtsFilename);
						File.Delete(sMT942Filename);
					}
					else {
						m_aPaymts.Load(m_sPaymtsFilename);
					}
				}
				return m_aPaymts;
			}
		} // Paymts


		internal AcctStos Stos {
			get {
				if (m_aStos == null) {
					m_aStos = new AcctStos(m_aModel, this);
					m_aStos.Load(m_sStosFilename);
				}
				return m_aStos;
			}
		} // Stos


		/// <summary>
		/// None of the three filename properties marks the account dirty, because OnWriteXml never
		/// writes the filenames.
		/// </summary>
		internal string StmtFilename {
			get { return m_sStmtFilename; }
			set { m_sStmtFilename = value; }
		}

		internal string PaymtsFilename {
			get { return m_sPaymtsFilename; }
			set { m_sPaymtsFilename = value; }
		}

		internal string StosFilename {
			get { return m_sStosFilename; }
			set { m_sStosFilename = value; }
		}



		/// <summary>
		/// Reading Paymts and Stos here loads both collections if they are not in memory yet, so
		/// each one receives the outbox state change.
		/// </summary>
		internal void OutboxNotify(string sOutboxID,
						OrderState nNewOrderState) {

			Paymts.OutboxNotify(sOutboxID, nNewOrderState);
			Stos.OutboxNotify(sOutboxID, nNewOrderState);
		} // OutboxNotify


		/// <summary>
		/// Collections that were never accessed are skipped, because nothing in them can have
		/// changed; Persist.Save writes a file only while it is dirty and returns false when no
		/// filename is set.
		/// </summary>
		internal void SaveAll() {

			if (m_aStmt != null) {
				m_aStmt.Save();
			}

			if (m_aPaymts != null) {
				m_aPaymts.Save();
			}
			
			if (m_aStos != null) {
				m_aStos.Save();
			}

			// The account's own document is saved last, through the same dirty check as the
			// collections.
			Save();
		} // SaveAll



		/// <summary>
		/// The first six elements are always written, even when their value is null, so the reader
		/// can expect them by name; WriteElementString writes a null value as an empty element.
		/// </summary>
		protected override void OnWriteXml(XmlWriter aXmlWriter) {
			aXmlWriter.WriteStartElement("Acct");

			aXmlWriter.WriteElementString("AcctName", m_sAcctName);
			aXmlWriter.WriteElementString("CountryCode", m_sCountryCode);
			aXmlWriter.WriteElementString("BankCode", m_sBankCode);
			aXmlWriter.WriteElementString("AcctNo", m_sAcctNo);
			aXmlWriter.WriteElementString("Currency", m_sCurrency);
			aXmlWriter.WriteElementString("IBAN", m_aIBAN.IBAN);

			if (m_sBIC != null && m_sBIC != "") {
				aXmlWriter.WriteElementString("BIC", m_sBIC);
			}

			if (m_sAcctHolderName != null && m_sAcctHolderName != "") {
				aXmlWriter.WriteElementString("AcctHolderName", m_sAcctHolderName);
			}

			if (m_sAcctDescription != null && m_sAcctDescription != "") {
				aXmlWriter.WriteElementString("AcctDescription", m_sAcctDescription);
			}

			if (m_sContactName != null && m_sContactName != "") {
				aXmlWriter.WriteElementString("ContactName", m_sContactName);
			}

			// The balance pair is written only while a balance date is set, which keeps the
			// statement fallback in the getters working after a reload.
			if (!m_tBalanceDate.IsNull) {
				aXmlWriter.WriteElementString("BalanceAmount",
						SwiftAmt.Format(m_dBalanceAmount));
				aXmlWriter.WriteElementString("BalanceDate",
						m_tBalanceDate.ToString(SwiftDateFormat.Long));
			}

			// The three pending values are written only when the count is above zero; with a count
			// of zero, the amount and the next date are dropped.
			if (m_nPendingCount > 0) {
				aXmlWriter.WriteElementString("PendingCount",
						XmlConvert.ToString(m_nPendingCount));
				aXmlWriter.WriteElementString("PendingAmount",
						SwiftAmt.Format(m_dPendingAmount));
				aXmlWriter.WriteElementString("PendingNextDate",
						m_tPendingNextDate.ToString(SwiftDateFormat.Long));
			}

			if (!m_tStmtDate.IsNull) {
				aXmlWriter.WriteElementString("StmtDate",
						m_tStmtDate.ToString(SwiftDateFormat.Long));
			}

			aXmlWriter.WriteEndElement();
		} // OnWriteXml


		protected override bool OnReadXml(XmlReader aXmlReader) {
			// Mirrors OnWriteXml: the first six elements are always there, the rest optional in
			// the same order. Empty elements stand for null.
			_Clear();
			aXmlReader.ReadStartElement("Acct");

			m_sAcctName		= _ReadString(aXmlReader, "AcctName");
			m_sCountryCode	= _ReadString(aXmlReader, "CountryCode");
			m_sBankCode		= _ReadString(aXmlReader, "BankCode");
			m_sAcctNo		= _ReadString(aXmlReader, "AcctNo");
			m_sCurrency		= _ReadString(aXmlReader, "Currency");
			string sIBAN	= _ReadString(aXmlReader, "IBAN");
			// An empty IBAN element leaves m_aIBAN at SwiftIBAN.NullIBAN from _Clear.
			if (sIBAN != null) {
				m_aIBAN = new SwiftIBAN(sIBAN);
			}

			if (aXmlReader.IsStartElement("BIC")) {
				m_sBIC = aXmlReader.ReadElementString();
			}

			if (aXmlReader.IsStartElement("AcctHolderName")) {
				m_sAcctHolderName = aXmlReader.ReadElementString();
			}

			if (aXmlReader.IsStartElement("AcctDescription")) {
				m_sAcctDescription = aXmlReader.ReadElementString();
			}

			if (aXmlReader.IsStartElement("ContactName")) {
				m_sContactName = aXmlReader.ReadElementString();
			}

			// BalanceDate must follow BalanceAmount directly; if it is missing, the reader throws,
			// and Persist.OnRead treats an XmlException or FormatException as a failed load.
			if (aXmlReader.IsStartElement("BalanceAmount")) {
				m_dBalanceAmount = SwiftAmt.Parse(aXmlReader.ReadElementString());
				m_tBalanceDate = _ReadDate(aXmlReader, "BalanceDate");
			}

			if (aXmlReader.IsStartElement("PendingCount")) {
				m_nPendingCount = XmlConvert.ToInt32(aXmlReader.ReadElementString());
				// PendingAmount and PendingNextDate are read by name, so they must follow
				// PendingCount in this order.
				m_dPendingAmount = SwiftAmt.Parse(aXmlReader.ReadElementString("PendingAmount"));
				m_tPendingNextDate = _ReadDate(aXmlReader, "PendingNextDate");
			}

			if (aXmlReader.IsStartElement("StmtDate")) {
				m_tStmtDate = _ReadDate(aXmlReader, "StmtDate");
			}

			aXmlReader.ReadEndElement();
			return true;
		} // OnReadXml


		/// <summary>
		/// An empty element text becomes null, the reverse of what a null value turns into when
		/// written.
		/// </summary>
		private static string _ReadString(XmlReader aXmlReader, string sName) {
			string s = aXmlReader.ReadElementString(sName);
			return (s == "") ? null : s;
		} // _ReadString


		/// <summary>
		/// An empty or null date element becomes SwiftDate.NullDate; any other text must be in the
		/// long Swift date format that OnWriteXml uses.
		/// </summary>
		private static SwiftDate _ReadDate(XmlReader aXmlReader, string sName) {
			string s = _ReadString(aXmlReader, sName);
			return (s == null) ? SwiftDate.NullDate : SwiftDate.Parse(s, SwiftDateFormat.Long);
		} // _ReadDate


		/// <summary>
		/// Only the persisted fields are reset; the filenames and any collections that are already
		/// loaded are kept.
		/// </summary>
		private void _Clear() {

			m_sCountryCode		= null;
			m_sBankCode			= null;
			m_sAcctNo			= null;
			m_sCurrency			= null;

			m_sAcctName			= null;
			m_sContactName		= null;

			m_aIBAN				= SwiftIBAN.NullIBAN;
			m_sBIC				= null;
			m_sAcctHolderName	= null;
			m_sAcctDescription	= null;
			m_dBalanceAmount	= 0;
			m_tBalanceDate		= SwiftDate.NullDate;
			m_nPendingCount		= 0;
			m_dPendingAmount	= 0;
			m_tPendingNextDate	= SwiftDate.NullDate;
			m_tStmtDate			= SwiftDate.NullDate;
		} // _Clear



	} // Acct


} // Galvira.FinModel
