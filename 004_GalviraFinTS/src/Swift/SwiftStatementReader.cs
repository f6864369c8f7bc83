using System;

namespace Galvira.Swift
{
	////////////////////////////////////////////////////////////////////////

	/// <summary>
	/// What SwiftStatementReader.ReadField has read.
	/// </summary>
	public enum SwiftStatementReaderState
	{
		/// <summary>20, 21, 25, 28, 28C; for MT942 also 13, 13D, 34F</summary>
		Header,
		/// <summary>60F, 60M (MT940)</summary>
		OpeningBalance,
		/// <summary>61 with the 86 that follows it</summary>
		StatementLine,
		/// <summary>62F, 62M (MT940)</summary>
		ClosingBalance,
		/// <summary>64, 65, 90C, 90D, an 86 of its own, or a field the type does not know</summary>
		Other,
		/// <summary>"-", the end of one statement or report</summary>
		EndOfText,
		/// <summary>the end of the stream</summary>
		EndOfStream
	}

	////////////////////////////////////////////////////////////////////////

	/// <summary>
	/// Reads MT940 statements or MT942 interim reports field by field; message type 0 takes the
	/// fields of both. Every fault in the text is thrown as SwiftException.
	/// </summary>
	public class SwiftStatementReader
	{
		private SwiftReader m_aReader;
		private int m_nMsgType;
		private SwiftField m_aField;
		private SwiftStatementLine m_aStmtLine;
		private SwiftField m_aNextField;
		private bool m_fHasNextField;
		private string m_sCurrency = "EUR";

		public SwiftStatementReader(SwiftReader aReader, int nMsgType)
		{
			if (nMsgType != 0 && nMsgType != 940 && nMsgType != 942)
				throw new ArgumentOutOfRangeException("nMsgType");
			m_aReader = aReader;
			m_nMsgType = nMsgType;
		}

		/// <summary>
		/// The field read last; for StatementLine the :61:, null at the end of a text or stream.
		/// </summary>
		public SwiftField Field
		{
			get { return m_aField; }
		}

		/// <summary>
		/// The line read last (state StatementLine), else null.
		/// </summary>
		public SwiftStatementLine StatementLine
		{
			get { return m_aStmtLine; }
		}

		public SwiftStatementReaderState ReadField()
		{
			try
			{
				return _ReadField();
			}
			catch (FormatException x)
			{
				throw new SwiftException(x.Message, x);
			}
			catch (ArgumentException x)
			{
				throw new SwiftException(x.Message, x);
			}
			catch (OverflowException x)
			{
				throw new SwiftException(x.Message, x);
			}
		}

		private SwiftStatementReaderState _ReadField()
		{
			m_aStmtLine = null;
			m_aField = _NextField();
			if (m_aField == null)
				return SwiftStatementReaderState.EndOfStream;
			bool f940 = (m_nMsgType != 942);
			bool f942 = (m_nMsgType != 940);
			switch (m_aField.Tag)
			{
				case SwiftField.EndOfTextTag:
					m_aField = null;
					return SwiftStatementReaderState.EndOfText;
				case "20": case "21": case "25": case "28": case "28C":
					return SwiftStatementReaderState.Header;
				case "61":
					m_aStmtLine = new SwiftStatementLine();
					m_aStmtLine.ParseField61(m_aField.Value, m_sCurrency);
					SwiftField aNext = _NextField();
					if (aNext != null && aNext.Tag == "86")
						m_aStmtLine.ParseField86(aNext.Value);
					else
					{
						m_aNextField = aNext;
						m_fHasNextField = true;
					}
					return SwiftStatementReaderState.StatementLine;
				case "86":
					return SwiftStatementReaderState.Other;
			}
			if (f940 && (m_aField.Tag == "60F" || m_aField.Tag == "60M"))
			{
				m_sCurrency = m_aField.ParseBalance().Currency;
				return SwiftStatementReaderState.OpeningBalance;
			}
			if (f940 && (m_aField.Tag == "62F" || m_aField.Tag == "62M"))
				return SwiftStatementReaderState.ClosingBalance;
			if (f940 && (m_aField.Tag == "64" || m_aField.Tag == "65"))
				return SwiftStatementReaderState.Other;
			if (f942 && m_aField.Tag == "34F")
			{
				// currency, optional D or C, amount: the currency of the report's lines
				if (m_aField.Value.Length < 3)
					throw new FormatException("Bad floor limit :34F:");
				m_sCurrency = m_aField.Value.Substring(0, 3);
				return SwiftStatementReaderState.Header;
			}
			if (f942 && (m_aField.Tag == "13" || m_aField.Tag == "13D"))
				return SwiftStatementReaderState.Header;
			if (f942 && (m_aField.Tag == "90D" || m_aField.Tag == "90C"))
				return SwiftStatementReaderState.Other;
			if ((m_aReader.Options & SwiftOptions.FixErrors) == 0)
				throw new SwiftException("Field :" + m_aField.Tag + ": does not belong to MT" + m_nMsgType);
			return SwiftStatementReaderState.Other;
		}

		private SwiftField _NextField()
		{
			if (m_fHasNextField)
			{
				m_fHasNextField = false;
				return m_aNextField;
			}
			return m_aReader.ReadField();
		}
	}
}
