using System;
using System.Collections;
using System.Text;

namespace Galvira.Swift
{
	////////////////////////////////////////////////////////////////////////

	/// <summary>
	/// One booking of a statement: field :61: together with the :86: that follows it. A
	/// structured :86: (GVC, then ?nn subfields) fills the payee/payer and purpose members; any
	/// other :86: text becomes the purpose lines.
	/// </summary>
	public class SwiftStatementLine
	{
		public const int MaxPaymtPurposeLines = 14;

		// field 61
		private SwiftDate m_tValueDate;
		private SwiftDate m_tEntryDate;
		private bool m_fIsDebit;
		private bool m_fIsReversal;
		private string m_sFundsCode;
		private SwiftAmt m_tAmount;
		private string m_sTransactionType;
		private string m_sOwnerRef;
		private string m_sBankRef;
		private string m_sSupplementaryDetails;

		// field 86
		private string m_sBusinessTransactionCode;
		private string m_sEntryText;
		private string m_sPrimanota;
		private string[] m_vsPaymtPurpose;
		private string m_sPayeePayerBankCode;
		private string m_sPayeePayerAcctNo;
		private string m_sPayeePayerName1;
		private string m_sPayeePayerName2;
		private string m_sTextKeyExt;

		public SwiftStatementLine()
		{
		}

		/// <summary>
		/// The booking date; a line without one is booked on its value date.
		/// </summary>
		public SwiftDate EntryDate
		{
			get { return m_tEntryDate.IsNull ? m_tValueDate : m_tEntryDate; }
			set { m_tEntryDate = value; }
		}

		public SwiftDate ValueDate
		{
			get { return m_tValueDate; }
			set { m_tValueDate = value; }
		}

		/// <summary>
		/// True for D and for RC (the reversal of a credit).
		/// </summary>
		public bool IsDebit
		{
			get { return m_fIsDebit; }
			set { m_fIsDebit = value; }
		}

		/// <summary>
		/// True for RC and RD.
		/// </summary>
		public bool IsReversal
		{
			get { return m_fIsReversal; }
			set { m_fIsReversal = value; }
		}

		/// <summary>
		/// The optional third letter of the currency code in :61:.
		/// </summary>
		public string FundsCode
		{
			get { return m_sFundsCode; }
			set { m_sFundsCode = value; }
		}

		/// <summary>
		/// The positive amount in the statement currency.
		/// </summary>
		public SwiftAmt Amount
		{
			get { return m_tAmount; }
			set { m_tAmount = value; }
		}

		/// <summary>
		/// The amount, negative for debits.
		/// </summary>
		public decimal DecValue
		{
			get { return m_fIsDebit ? -m_tAmount.Value : m_tAmount.Value; }
		}

		/// <summary>
		/// The booking key of :61:, e.g. NTRF or NMSC.
		/// </summary>
		public string TransactionType
		{
			get { return m_sTransactionType; }
			set { m_sTransactionType = value; }
		}

		public string OwnerRef
		{
			get { return m_sOwnerRef; }
			set { m_sOwnerRef = value; }
		}

		public string BankRef
		{
			get { return m_sBankRef; }
			set { m_sBankRef = value; }
		}

		public string SupplementaryDetails
		{
			get { return m_sSupplementaryDetails; }
			set { m_sSupplementaryDetails = value; }
		}

		/// <summary>
		/// The three digits (GVC) before the subfields of a structured :86:; null otherwise.
		/// </summary>
		public string BusinessTransactionCode
		{
			get { return m_sBusinessTransactionCode; }
			set { m_sBusinessTransactionCode = value; }
		}

		/// <summary>?00, the posting text</summary>
		public string EntryText
		{
			get { return m_sEntryText; }
			set { m_sEntryText = value; }
		}

		/// <summary>?10</summary>
		public string Primanota
		{
			get { return m_sPrimanota; }
			set { m_sPrimanota = value; }
		}

		/// <summary>?20-?29 and ?60-?63, at most 14 lines</summary>
		public string[] PaymtPurpose
		{
			get { return m_vsPaymtPurpose; }
			set { m_vsPaymtPurpose = value; }
		}

		/// <summary>?30</summary>
		public string PayeePayerBankCode
		{
			get { return m_sPayeePayerBankCode; }
			set { m_sPayeePayerBankCode = value; }
		}

		/// <summary>?31</summary>
		public string PayeePayerAcctNo
		{
			get { return m_sPayeePayerAcctNo; }
			set { m_sPayeePayerAcctNo = value; }
		}

		/// <summary>?32</summary>
		public string PayeePayerName1
		{
			get { return m_sPayeePayerName1; }
			set { m_sPayeePayerName1 = value; }
		}

		/// <summary>?33</summary>
		public string PayeePayerName2
		{
			get { return m_sPayeePayerName2; }
			set { m_sPayeePayerName2 = value; }
		}

		/// <summary>?34, the text key extension</summary>
		public string TextKeyExt
		{
			get { return m_sTextKeyExt; }
			set { m_sTextKeyExt = value; }
		}

		/// <summary>
		/// Field :61: of this line. The owner reference defaults to NONREF, the booking key to NMSC,
		/// the value date to the entry date.
		/// </summary>
		public SwiftField BuildField61()
		{
			StringBuilder s = new StringBuilder();
			// without a value date the entry date stands in, for MMDD needs the year of a value date
			s.Append(m_tValueDate.IsNull ? m_tEntryDate.ToYYMMDD() : m_tValueDate.ToYYMMDD());
			if (!m_tEntryDate.IsNull)
				s.Append(m_tEntryDate.ToYYMMDD().Substring(2));
			if (m_fIsReversal)
				s.Append('R').Append(m_fIsDebit ? 'C' : 'D');
			else
				s.Append(m_fIsDebit ? 'D' : 'C');
			s.Append(m_sFundsCode);
			s.Append(SwiftAmt.Format(m_tAmount.Value, ',', 2));
			s.Append(m_sTransactionType == null ? "NMSC" : m_sTransactionType);
			s.Append(m_sOwnerRef == null ? "NONREF" : m_sOwnerRef);
			if (m_sBankRef != null)
				s.Append("//").Append(m_sBankRef);
			if (m_sSupplementaryDetails != null)
				s.Append("\r\n").Append(m_sSupplementaryDetails);
			return new SwiftField("61", s.ToString());
		}

		/// <summary>
		/// Field :86: of this line: structured, one subfield a line and null members left out
		/// (GVC 999 if none is set); but purpose lines alone and without GVC as they were read,
		/// unless a line could not be read back as such; empty for a line without any.
		/// </summary>
		public SwiftField BuildField86()
		{
			if (m_sBusinessTransactionCode == null && m_sEntryText == null && m_sPrimanota == null
				&& m_sPayeePayerBankCode == null && m_sPayeePayerAcctNo == null && m_sPayeePayerName1 == null
				&& m_sPayeePayerName2 == null && m_sTextKeyExt == null)
			{
				if (m_vsPaymtPurpose == null)
					return new SwiftField("86", "");
				string sText = String.Join("\r\n", m_vsPaymtPurpose);
				bool fSame = !_IsStructured(sText.Replace("\r\n", ""));
				foreach (string sLine in m_vsPaymtPurpose)
				{
					fSame &= sLine != null && sLine.Trim().Length > 0 && sLine.Trim() != "-"
						&& sLine.IndexOf("@@") < 0 && sLine.IndexOfAny(new char[] { '\r', '\n' }) < 0
						&& !sLine.StartsWith(":") && !sLine.StartsWith("{") && !sLine.StartsWith("-}");
				}
				if (fSame)
					return new SwiftField("86", sText);
			}
			StringBuilder s = new StringBuilder(m_sBusinessTransactionCode == null ? "999" : m_sBusinessTransactionCode);
			_AppendSubfield(s, 0, m_sEntryText);
			_AppendSubfield(s, 10, m_sPrimanota);
			if (m_vsPaymtPurpose != null)
			{
				for (int i = 0; i < m_vsPaymtPurpose.Length && i < MaxPaymtPurposeLines; i++)
					_AppendSubfield(s, (i < 10) ? 20 + i : 50 + i, m_vsPaymtPurpose[i]);
			}
			_AppendSubfield(s, 30, m_sPayeePayerBankCode);
			_AppendSubfield(s, 31, m_sPayeePayerAcctNo);
			_AppendSubfield(s, 32, m_sPayeePayerName1);
			_AppendSubfield(s, 33, m_sPayeePayerName2);
			_AppendSubfield(s, 34, m_sTextKeyExt);
			return new SwiftField("86", s.ToString());
		}

		private static void _AppendSubfield(StringBuilder s, int nCode, string sText)
		{
			if (sText != null)
				s.Append(nCode == 0 ? "" : "\r\n").Append('?').Append(nCode.ToString("00")).Append(sText);
		}

		/// <summary>
		/// Reads :61: (YYMMDD[MMDD](C|D|RC|RD)[funds code]amount booking key owner ref[//bank ref]
		/// [CR LF supplementary details]). Throws FormatException or ArgumentOutOfRangeException.
		/// </summary>
		internal void ParseField61(string sValue, string sCurrency)
		{
			int nBreak = sValue.IndexOf("\r\n");
			string s = (nBreak < 0) ? sValue : sValue.Substring(0, nBreak);
			m_sSupplementaryDetails = (nBreak < 0) ? null : sValue.Substring(nBreak + 2);

			m_tValueDate = SwiftDate.ParseYYMMDD(_Part(s, 0, 6));
			int i = 6;
			m_tEntryDate = SwiftDate.NullDate;
			if (s.Length >= i + 4 && SwiftCharset.IsNumeric(s.Substring(i, 4)))
			{
				int nMonth = Int32.Parse(s.Substring(i, 2));
				int nYear = m_tValueDate.Year;
				// a booking at the turn of the year may carry the other year's value date
				if (nMonth == 1 && m_tValueDate.Month == 12)
					nYear++;
				else if (nMonth == 12 && m_tValueDate.Month == 1)
					nYear--;
				m_tEntryDate = new SwiftDate(nYear, nMonth, Int32.Parse(s.Substring(i + 2, 2)));
				i += 4;
			}
			m_fIsReversal = (_Part(s, i, 1) == "R");
			if (m_fIsReversal)
				i++;
			string sMark = _Part(s, i++, 1);
			if (sMark != "C" && sMark != "D")
				throw new FormatException("Bad debit/credit mark in :61:");
			m_fIsDebit = (sMark == "D") != m_fIsReversal;
			m_sFundsCode = null;
			if (Char.IsLetter(_Part(s, i, 1)[0]))
				m_sFundsCode = s.Substring(i++, 1);
			int nAmtEnd = i;
			while (nAmtEnd < s.Length && (Char.IsDigit(s[nAmtEnd]) || s[nAmtEnd] == ','))
				nAmtEnd++;
			m_tAmount = new SwiftAmt(SwiftField.ParseAmount(s.Substring(i, nAmtEnd - i)), sCurrency);
			m_sTransactionType = _Part(s, nAmtEnd, 4);
			string sRefs = s.Substring(nAmtEnd + 4);
			int nSlashes = sRefs.IndexOf("//");
			m_sOwnerRef = (nSlashes < 0) ? sRefs : sRefs.Substring(0, nSlashes);
			m_sBankRef = (nSlashes < 0) ? null : sRefs.Substring(nSlashes + 2);
		}

		// Substring that throws FormatException when the field is too short.
		private static string _Part(string s, int nStart, int nLength)
		{
			if (s.Length < nStart + nLength)
				throw new FormatException("Field :61: too short");
			return s.Substring(nStart, nLength);
		}

		// Three digits, a separator (mostly '?') and the two digits of the first subfield code.
		private static bool _IsStructured(string s)
		{
			return s.Length >= 6 && SwiftCharset.IsNumeric(s.Substring(0, 3)) && !Char.IsLetterOrDigit(s[3])
				&& SwiftCharset.IsNumeric(s.Substring(4, 2));
		}

		/// <summary>
		/// Reads :86:. Line breaks are no part of the text of a structured :86:.
		/// </summary>
		internal void ParseField86(string sValue)
		{
			string s = sValue.Replace("\r\n", "");
			if (s.Length == 0)
				return;
			if (!_IsStructured(s))
			{
				m_vsPaymtPurpose = sValue.Split(new string[] { "\r\n" }, StringSplitOptions.None);
				return;
			}
			// 999 is the code for "none"; BuildField86 writes it for a line without one
			m_sBusinessTransactionCode = (s.Substring(0, 3) == "999") ? null : s.Substring(0, 3);
			char cSeparator = s[3];
			ArrayList vsPurpose = new ArrayList();
			int nPos = 3;
			while (nPos < s.Length)
			{
				int nEnd = nPos + 3;
				while (nEnd < s.Length && !(s[nEnd] == cSeparator && nEnd + 2 < s.Length
					&& Char.IsDigit(s[nEnd + 1]) && Char.IsDigit(s[nEnd + 2])))
					nEnd++;
				int nCode = Int32.Parse(s.Substring(nPos + 1, 2));
				string sText = s.Substring(nPos + 3, nEnd - nPos - 3);
				if (nCode == 0) m_sEntryText = sText;
				else if (nCode == 10) m_sPrimanota = sText;
				else if ((nCode >= 20 && nCode <= 29) || (nCode >= 60 && nCode <= 63)) vsPurpose.Add(sText);
				else if (nCode == 30) m_sPayeePayerBankCode = sText;
				else if (nCode == 31) m_sPayeePayerAcctNo = sText;
				else if (nCode == 32) m_sPayeePayerName1 = sText;
				else if (nCode == 33) m_sPayeePayerName2 = sText;
				else if (nCode == 34) m_sTextKeyExt = sText;
				nPos = nEnd;
			}
			m_vsPaymtPurpose = (vsPurpose.Count == 0) ? null : (string[])vsPurpose.ToArray(typeof(string));
		}
	}
}
