/*
 * Holds one payment of an account, wrapping a FinRemitt that carries the amount, counterparty and
 * purpose lines, together with local state, order date, flags, outbox and Outlook IDs, debit flag
 * and category. The payment becomes attached to an AcctPaymts collection through the Paymts
 * property; from then on, any change made through a setter marks that collection dirty. It builds
 * display text from the counterparty name and purpose lines, and it reads and writes itself as a
 * Paymt XML element that contains the remittance's own XML.
 */
using System;
using System.Text;
using System.Xml;
using Galvira.FinTS;
using Galvira.Gosub;

namespace Galvira.FinModel {

	/// <summary>
	/// AcctPaymt that represents a single payment of an account.
	/// </summary>
	internal class AcctPaymt {

		/// <summary>
		/// This is the upper bound of the purpose-line loop in GetPaymtText; lines beyond the
		/// remittance array's length are treated as null.
		/// </summary>
		internal const int MAXPAYMTPURPOSELINES = 14;

		private AcctPaymts m_aPaymts;
		private AcctPaymtState m_nState;	// Current state of paymt
		private DateTime m_tDate;			// Order date
		private AcctPaymtFlags m_nFlags;	// Paymt flags
		private string m_sOutboxID;			// OutboxID
		private int m_nOutlookOID;			// Outlook object ID
		private bool m_fDebit;				// At debit or credit entry?
		private string m_sCategory;			// Paymt category
		private FinRemitt m_aFinRemitt;		// Only for FinTS HBCI accounts




//		----------------------------------------------------------------
//		Constructor

		internal AcctPaymt(FinRemitt aFinRemitt, bool fDebit) {
			m_nState = AcctPaymtState.Local;
			// The order date comes from the remittance's scheduled date if it has one, otherwise
			// from today.
			if (!aFinRemitt.ScheduledDate.IsNull) {
				m_tDate = aFinRemitt.ScheduledDate.ToDateTime();
			} else {
				m_tDate = DateTime.Today;
			}
			m_aFinRemitt = aFinRemitt;
			m_fDebit = fDebit;
		}


		/// <summary>
		/// Creates an empty local payment that is a debit by default.
		/// </summary>
		internal AcctPaymt() {
			m_nState = AcctPaymtState.Local;
			m_tDate = DateTime.Today;

			m_aFinRemitt = new FinRemitt();
			m_fDebit = true;
		}
		

		/// <summary>
		/// This is the back-reference to the owning collection; while it is null, edits mark
		/// nothing dirty, and setting it does not mark the payment dirty.
		/// </summary>
		internal AcctPaymts Paymts {
			get { return m_aPaymts; }
			set { m_aPaymts = value; }
		}

		internal AcctPaymtState State {
			get { return m_nState; }
			set {
				if (value != m_nState) {
					m_nState = value;
					_SetDirty();
				}
			}
		} // State

		internal bool HaveOrderID {
			get { return m_aFinRemitt.OrderID != null && m_aFinRemitt.OrderID != ""; }
		}

		internal DateTime Date {
			get { return m_tDate; }
			set {
				if (value != m_tDate) {
					m_tDate = value;
					_SetDirty();
				}
			}
		} // Date


		internal AcctPaymtFlags Flags {
			get { return m_nFlags; }
			set {
				if (value != m_nFlags) {
					m_nFlags = value;
					_SetDirty();
				}
			}
		} // Flags


		internal string OutboxID {
			get { return m_sOutboxID; }
			set {
				if (value != m_sOutboxID) {
					m_sOutboxID = value;
					_SetDirty();
				}
			}
		} // OutboxID

		internal int OutlookOID {
			get { return m_nOutlookOID; }
			set {
				if (value != m_nOutlookOID) {
					m_nOutlookOID = value;
					_SetDirty();
				}
			}
		} // OutlookOID

		internal bool Debit {
			get { return m_fDebit; }
			set {
				if (value != m_fDebit) {
					m_fDebit = value;
					_SetDirty();
				}
			}
		} // Debit

		internal bool IsIncome {
			get { return !m_fDebit; }
		}

		internal bool IsExpense {
			get { return m_fDebit; }
		}

		internal string Category {
			get { return m_sCategory; }
			set {
				if (value != m_sCategory) {
					m_sCategory = value;
					_SetDirty();
				}
			}
		}


		internal FinRemitt Remitt {
			get { return m_aFinRemitt; }
		}


		/// <summary>
		/// Callers that edit Remitt directly must call this afterwards, because changes made inside
		/// FinRemitt reach neither the owner nor its dirty flag.
		/// </summary>
		internal void RemittChanged() {
			if (m_aPaymts != null) {
				m_aPaymts.UpdateAcct();
			}
			_SetDirty();
		}


		/// <summary>
		/// Returns the signed amount: a debit of 25.00 gives -25.00, a credit gives +25.00, and a
		/// null amount gives 0.
		/// </summary>
		internal decimal DecValue {
			get {
				if (m_aFinRemitt.Amount.IsNull) {
					return 0;
				}
				if (m_fDebit) {
					return -m_aFinRemitt.Amount.Value;
				} else {
					return m_aFinRemitt.Amount.Value;
				}
			}
		} // DecValue



		internal string PayeePayerName {
			get {
				return Model.Trim(m_aFinRemitt.PayeePayerName1 +
							m_aFinRemitt.PayeePayerName2);
			}
			set {
				// Names longer than 27 characters are split: a 40-character name puts characters 0
				// to 26 into Name1 and the remaining 13 into Name2, and the getter joins them
				// again.
				if (value != null) {
					if (value.Length > 27) {
						m_aFinRemitt.PayeePayerName1 = value.Substring(0, 27);
						m_aFinRemitt.PayeePayerName2 = value.Substring(27);
					}
					else {
						m_aFinRemitt.PayeePayerName1 = value;
						m_aFinRemitt.PayeePayerName2 = null;
					}
				}
				else {
					m_aFinRemitt.PayeePayerName1 = null;
					m_aFinRemitt.PayeePayerName2 = null;
				}
				// The collection is marked dirty even when the name was unchanged.
				_SetDirty();
			}
		} // PayeePayerName


		internal string PayeePayerAcctNo {
			get {
				if (m_aFinRemitt.PayeePayerAcct != null) {
					return m_aFinRemitt.PayeePayerAcct.AcctNo;
				} else {
					return null;
				}
			}
			set {
				// The first of the account-number or bank-code setters to run creates the
				// counterparty account with country code "280", and the other setter reuses it.
				if (m_aFinRemitt.PayeePayerAcct == null) {
					FinAcct aFinAcct = new FinAcct();
					aFinAcct.CountryCode = "280";
					m_aFinRemitt.PayeePayerAcct = aFinAcct;
				}
				m_aFinRemitt.PayeePayerAcct.AcctNo = value;
				_SetDirty();
			}
		} // PayeePayerAcctNo


		internal string PayeePayerBankCode {
			get {
				if (m_aFinRemitt.PayeePayerAcct != null) {
					return m_aFinRemitt.PayeePayerAcct.BankCode;
				} else {
					return null;
				}
			}
			set {
				if (m_aFinRemitt.PayeePayerAcct == null) {
					FinAcct aFinAcct = new FinAcct();
					aFinAcct.CountryCode = "280";
					m_aFinRemitt.PayeePayerAcct = aFinAcct;
				}
				m_aFinRemitt.PayeePayerAcct.BankCode = value;
				_SetDirty();
			}
		} // PayeePayerBankCode


		internal void GetPaymtText(out string sHeadline, out string sSubline) {
			sHeadline = null;
			sSubline = null;

			// Start at paymt purpose line 0 to render headline
			int iPurpLine = 0;

			// Add payee/payer name if we have it
			string sPayeePayerName = this.PayeePayerName;
			if (sPayeePayerName != null) {
				sHeadline = Model.ToTitleCaps(sPayeePayerName);
			} else {
				// See if we have a paymt purpose we can stick in the headline
				string sPurp = this.GetPaymtPurpose(iPurpLine);
				if (sPurp != null) {
					sHeadline = Model.ToTitleCaps(sPurp);
					iPurpLine++;
				} else {
					// No name and no purpose
					sHeadline = Txt.Get("AcctPaymt_Paymt");
				}
			}

			// Assemble remaining paymt purpose lines
			StringBuilder aSubline = new StringBuilder(80);
			// Null lines are skipped and the rest are joined with single spaces; if no line
			// contributes, sSubline stays null.
			while (iPurpLine < MAXPAYMTPURPOSELINES) {
				// Get paymt purpose line, add if not null
				string sPaymtPurpose = GetPaymtPurpose(iPurpLine);
				if (sPaymtPurpose != null) {
					if (aSubline.Length > 0) {
						aSubline.Append(' ');
					}
					aSubline.Append(Model.ToSentenceCaps(sPaymtPurpose));
				}
				iPurpLine++;
			}
			if (aSubline.Length > 0) {
				sSubline = aSubline.ToString();
			}
		} // GetPaymtText


		/// <summary>
		/// Return paymt purpose line i from Paymt.
		/// </summary>
		/// <param name="i">0-13</param>
		internal string GetPaymtPurpose(int i) {
			// Get string array
			string[] sPaymtPurpose = m_aFinRemitt.PaymtPurpose;
			// A missing array or an index past its end yields null, so callers can loop to the
			// maximum line count without checking the length.
			if (sPaymtPurpose == null || i >= sPaymtPurpose.Length) {
				return null;
			}

			return Model.Trim(sPaymtPurpose[i]);
		} // GetPaymtPurpose


		internal void SetPaymtPurpose(string sPaymtPurpose1,
						string sPaymtPurpose2) {
			// This replaces every earlier purpose line with exactly two entries, writing nulls as
			// empty strings.
			string[] aPaymtPurpose = new string[2];
			aPaymtPurpose[0] = (sPaymtPurpose1 == null) ? "" : sPaymtPurpose1;
			aPaymtPurpose[1] = (sPaymtPurpose2 == null) ? "" : sPaymtPurpose2;
			m_aFinRemitt.PaymtPurpose = aPaymtPurpose;
		} // SetPaymtPurpose


//		----------------------------------------------------------------
//		XML read and write

		internal void ReadXml(XmlReader aXmlReader) {
			aXmlReader.ReadStartElement("Paymt");
			// State, Date and Flags are required and are read by name in this order; the optional
			// elements that follow keep their current values when absent.
			m_nState = (AcctPaymtState)XmlConvert.ToInt32(
					aXmlReader.ReadElementString("State"));
			m_tDate = XmlConvert.ToDateTime(
					aXmlReader.ReadElementString("Date"));
			m_nFlags = (AcctPaymtFlags)XmlConvert.ToInt32(
					aXmlReader.ReadElementString("Flags"));
			if (aXmlReader.IsStartElement("OutboxID")) {
				m_sOutboxID = aXmlReader.ReadElementString();
			}
			if (aXmlReader.IsStartElement("OutlookOID")) {
				m_nOutlookOID = XmlConvert.ToInt32(
						aXmlReader.ReadElementString());
			}
			if (aXmlReader.IsStartElement("Debit")) {
				m_fDebit = XmlConvert.ToBoolean(
						aXmlReader.ReadElementString());
			}
			if (aXmlReader.IsStartElement("Category")) {
				m_sCategory = aXmlReader.ReadElementString();
			}
			// The remittance reads its own elements from the same reader before the closing Paymt
			// tag.
			this.m_aFinRemitt.ReadXml(aXmlReader);
			aXmlReader.ReadEndElement();
		}


		internal void WriteXml(XmlWriter aXmlWriter) {
			aXmlWriter.WriteStartElement("Paymt");
			aXmlWriter.WriteElementString("State",
					XmlConvert.ToString((int)m_nState));
			aXmlWriter.WriteElementString("Date",
					XmlConvert.ToString(m_tDate));
			aXmlWriter.WriteElementString("Flags",
					XmlConvert.ToString((int)m_nFlags));
			if (m_sOutboxID != null) {
				aXmlWriter.WriteElementString("OutboxID", m_sOutboxID);
			}
			// An Outlook ID of 0 is not written, and the reader leaves the field at 0 when the
			// element is missing.
			if (m_nOutlookOID != 0) {
				aXmlWriter.WriteElementString("OutlookOID",
						XmlConvert.ToString(m_nOutlookOID));
			}
			aXmlWriter.WriteElementString("Debit",
					XmlConvert.ToString(m_fDebit));
			if (m_sCategory != null) {
				aXmlWriter.WriteElementString("Category", m_sCategory);
			}

			this.m_aFinRemitt.WriteXml(aXmlWriter);
			aXmlWriter.WriteEndElement();
		}


		/// <summary>
		/// This sets the owner's Persist dirty flag, so the next Save of the collection writes the
		/// file.
		/// </summary>
		private void _SetDirty() {
			if (m_aPaymts != null) {
				m_aPaymts.IsDirty = true;
			}
		}



	} //AcctPaymt


} // Galvira.FinModel
