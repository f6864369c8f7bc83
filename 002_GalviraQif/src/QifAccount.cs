/*
 * Holds an account header's name and description. They are filled field by field from 'N' and 'D'
 * lines and written back in that same order.
 */
namespace Galvira.Qif
{
	#region QifAccount
	/// <summary>
	/// Summary description for QifAccount.
	/// </summary>
	public class QifAccount : QifDataItem
	{
		#region fields
		private string? m_sName;
		private string? m_sDescription;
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
		#endregion

		#region overrides
		/// <summary>
		/// Returns false for any letter other than N or D. The value is stored as given, which is
		/// null when the line held only the letter.
		/// </summary>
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

				default:
					fResult = false;
					break;
			}
			return fResult;
		}

		/// <summary>
		/// WriteField skips null or empty values, so a missing name or description produces no line
		/// at all.
		/// </summary>
		internal override void WriteFields(QifWriter aWriter)
		{
			aWriter.WriteField('N', m_sName);
			aWriter.WriteField('D', m_sDescription);
		}
		#endregion
	}
	#endregion
}
