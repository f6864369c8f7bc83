using System;
using System.Collections;
using System.IO;

namespace Galvira.Swift
{
	////////////////////////////////////////////////////////////////////////

	/// <summary>
	/// An MT940 account statement: account, opening balance, lines sorted by entry date and
	/// closing balance.
	/// </summary>
	public class SwiftStatement
	{
		private string m_sAcctId;
		private SwiftBalance m_aOpeningBalance;
		private SwiftBalance m_aClosingBalance;
		private ArrayList m_vStmtLines = new ArrayList();

		public SwiftStatement(string sAcctId, SwiftBalance aOpeningBalance)
		{
			m_sAcctId = sAcctId;
			m_aOpeningBalance = aOpeningBalance;
		}

		/// <summary>
		/// Field :25:, an IBAN or bank code and account number.
		/// </summary>
		public string AccountIdentification
		{
			get { return m_sAcctId; }
		}

		public SwiftBalance OpeningBalance
		{
			get { return m_aOpeningBalance; }
		}

		/// <summary>
		/// The closing balance read; for a statement without one, the opening balance plus all
		/// lines, dated with the last entry date.
		/// </summary>
		public SwiftBalance ClosingBalance
		{
			get
			{
				if (m_aClosingBalance != null)
					return m_aClosingBalance;
				decimal dValue = m_aOpeningBalance.DecValue;
				SwiftDate tDate = m_aOpeningBalance.Date;
				foreach (SwiftStatementLine aLine in m_vStmtLines)
				{
					dValue += aLine.DecValue;
					tDate = aLine.EntryDate;
				}
				return new SwiftBalance(dValue, m_aOpeningBalance.Currency, tDate);
			}
		}

		/// <summary>
		/// The lines, sorted by entry date; lines of the same date keep their order.
		/// </summary>
		public IList StatementLines
		{
			get { return m_vStmtLines; }
		}

		public void AddStatementLine(SwiftStatementLine aLine)
		{
			int nIndex = m_vStmtLines.Count;
			while (nIndex > 0 && ((SwiftStatementLine)m_vStmtLines[nIndex - 1]).EntryDate > aLine.EntryDate)
				nIndex--;
			m_vStmtLines.Insert(nIndex, aLine);
		}

		/// <summary>
		/// Reads the statements of the reader up to the end of the stream (fMerge) or of the first
		/// statement into one: the first opening balance, the last closing balance, all lines.
		/// Throws SwiftException, also when there is no opening balance.
		/// </summary>
		public static SwiftStatement ReadMT940(SwiftStatementReader aReader, bool fMerge)
		{
			string sAcctId = null;
			SwiftBalance aOpeningBalance = null;
			SwiftBalance aClosingBalance = null;
			ArrayList vLines = new ArrayList();
			for (;;)
			{
				SwiftStatementReaderState nState = aReader.ReadField();
				if (nState == SwiftStatementReaderState.EndOfStream
					|| (nState == SwiftStatementReaderState.EndOfText && !fMerge && aOpeningBalance != null))
					break;
				if (nState == SwiftStatementReaderState.Header && aReader.Field.Tag == "25" && sAcctId == null)
					sAcctId = aReader.Field.Value;
				else if (nState == SwiftStatementReaderState.OpeningBalance && aOpeningBalance == null)
					aOpeningBalance = aReader.Field.ParseBalance();
				else if (nState == SwiftStatementReaderState.ClosingBalance)
					aClosingBalance = aReader.Field.ParseBalance();
				else if (nState == SwiftStatementReaderState.StatementLine)
					vLines.Add(aReader.StatementLine);
			}
			if (aOpeningBalance == null)
				throw new SwiftException("No MT940 statement with an opening balance");
			SwiftStatement aStmt = new SwiftStatement(sAcctId, aOpeningBalance);
			aStmt.m_aClosingBalance = aClosingBalance;
			foreach (SwiftStatementLine aLine in vLines)
				aStmt.AddStatementLine(aLine);
			return aStmt;
		}

		/// <summary>
		/// Reads an MT940 file. Throws SwiftException for a bad text.
		/// </summary>
		public static SwiftStatement Load(string sFilename)
		{
			FileStream aStream = new FileStream(sFilename, FileMode.Open, FileAccess.Read);
			try
			{
				SwiftReader aReader = new SwiftReader(aStream, SwiftOptions.All);
				return ReadMT940(new SwiftStatementReader(aReader, 940), true);
			}
			finally
			{
				aStream.Close();
			}
		}

		/// <summary>
		/// Writes the statement as one MT940 text (20, 25, 28C, 60F, 61 and 86, 62F, -).
		/// </summary>
		public void Save(string sFilename)
		{
			FileStream aStream = new FileStream(sFilename, FileMode.Create, FileAccess.Write);
			try
			{
				SwiftWriter aWriter = new SwiftWriter(aStream, SwiftOptions.None);
				aWriter.WriteField("20", "STARTUMS");
				aWriter.WriteField("25", m_sAcctId);
				aWriter.WriteField("28C", "0");
				aWriter.WriteField("60F", m_aOpeningBalance.ToString());
				foreach (SwiftStatementLine aLine in m_vStmtLines)
				{
					aWriter.WriteField(aLine.BuildField61());
					aWriter.WriteField(aLine.BuildField86());
				}
				aWriter.WriteField("62F", this.ClosingBalance.ToString());
				aWriter.WriteEndOfText();
			}
			finally
			{
				aStream.Close();
			}
		}
	}
}
