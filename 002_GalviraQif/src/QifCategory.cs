/*
 * Holds one category list entry: its name, its description and whether it counts as income. These
 * are set from 'N', 'D', 'I' and 'E' lines and written back using the same letters.
 */
namespace Galvira.Qif
{
	#region QifCategory
	/// <summary>
	/// Summary description for QifCategory.
	/// </summary>
	public class QifCategory : QifDataItem
	{
		#region fields
		private string? m_sName;
		private string? m_sDescription;
		private bool m_fIncome;
		#endregion

		#region properties
		public string? Name
		{
			get { return m_sName; }
			set { m_sName = value; }
		}

		public string? Description
		{
			get { return m_sDescription; }
			set { m_sDescription = value; }
		}

		public bool Income
		{
			get { return m_fIncome; }
			set { m_fIncome = value; }
		}
		#endregion

		#region overrides
		internal override bool SetField(QifReader aReader, char chFieldLetter, string? sFieldValue)
		{
			bool fResult = true;
			switch (chFieldLetter)
			{
				case 'N':
					m_sName = sFieldValue;
					break;

				case 'D':
					m_sDescription = sFieldValue;
					break;

				// 'I' and 'E' are flags whose value is ignored, and the last one seen wins. An
				// entry with neither keeps the default false and is treated as expense.
				case 'I':
					m_fIncome = true;
					break;

				case 'E':
					m_fIncome = false;
					break;

				default:
					fResult = false;
					break;
			}
			return fResult;
		}

		internal override void WriteFields(QifWriter aWriter)
		{
			aWriter.WriteField('N', m_sName);
			aWriter.WriteField('D', m_sDescription);
			// Always writes exactly one of the two flags as a bare letter line, even for an item
			// that was read without either.
			aWriter.WriteField(m_fIncome ? 'I' : 'E');
		}
		#endregion
	}
	#endregion
}
