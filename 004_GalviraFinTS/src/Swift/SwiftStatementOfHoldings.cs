using System;

namespace Galvira.Swift
{
	////////////////////////////////////////////////////////////////////////

	/// <summary>
	/// An MT535 or MT571 statement of holdings. Nothing in the program looks into one yet, so
	/// reading only takes the text off the reader.
	/// </summary>
	public class SwiftStatementOfHoldings
	{
		private SwiftStatementOfHoldings()
		{
		}

		/// <summary>
		/// Reads one text of message type 535 or 571. Throws SwiftException.
		/// </summary>
		public static SwiftStatementOfHoldings Read(int nMsgType, SwiftReader aReader)
		{
			if (nMsgType != 535 && nMsgType != 571)
				throw new ArgumentOutOfRangeException("nMsgType");
			SwiftField aField;
			do
			{
				aField = aReader.ReadField();
			}
			while (aField != null && aField.Tag != SwiftField.EndOfTextTag);
			return new SwiftStatementOfHoldings();
		}
	}
}
