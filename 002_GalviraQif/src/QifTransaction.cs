/*
 * Holds one bank-style transaction: date, amount, payee, memo and a category split into account,
 * category and class parts. SetField parses the date and amount through the reader, so the
 * reader's DateFormat decides the day/month order, and it splits the 'L' field into its parts.
 * WriteFields formats the values through the writer and rebuilds the 'L' field in the same
 * bracket-and-slash layout, so a read item can be written back.
 */
using System;
using System.Text;

namespace Galvira.Qif
{
	#region QifTransaction
	/// <summary>
	/// Summary description for QifTransaction.
	/// </summary>
	public class QifTransaction : QifDataItem
	{
		#region fields
		private DateTime m_tDate;
		private decimal m_dAmount;
		private string? m_sPayee;
		private string? m_sMemo;
		private string? m_sCategory;
		private string? m_sCategoryAccount;
		private string? m_sCategoryClass;
		#endregion

		#region properties
		public DateTime Date
		{
			get { return m_tDate; }
			set { m_tDate = value; }
		}

		public decimal Amount
		{
			get { return m_dAmount; }
			set { m_dAmount = value; }
		}

		public string? Payee
		{
			get { return m_sPayee; }
			set { m_sPayee = value; }
		}

		public string? Memo
		{
			get { return m_sMemo; }
			set { m_sMemo = value; }
		}

		public string? Category
		{
			get { return m_sCategory; }
			set { m_sCategory = value; }
		}

		public string? CategoryAccount
		{
			get { return m_sCategoryAccount; }
			set { m_sCategoryAccount = value; }
		}

		public string? CategoryClass
		{
			get { return m_sCategoryClass; }
			set { m_sCategoryClass = value; }
		}
		#endregion

		#region overrides
		internal override bool SetField(QifReader aReader, char chFieldLetter, string? sFieldValue)
		{
			bool fResult = true;
			switch (chFieldLetter)
			{
				case 'D':
					// ParseDate throws QifException on a null or malformed value, which ends the
					// reader's current Read call.
					m_tDate = aReader.ParseDate(sFieldValue);
					break;

				case 'T':
					// ParseAmount throws on a bare 'T' line with no value.
					m_dAmount = aReader.ParseAmount(sFieldValue);
					break;

				case 'P':
					m_sPayee = sFieldValue;
					break;

				case 'M':
					m_sMemo = sFieldValue;
					break;

				case 'L':
					_SetCategory(sFieldValue);
					break;

				default:
					fResult = false;
					break;
			}
			return fResult;
		}

		internal override void WriteFields(QifWriter aWriter)
		{
			aWriter.WriteField('D', aWriter.FormatDate(m_tDate));
			aWriter.WriteField('T', aWriter.FormatAmount(m_dAmount));
			aWriter.WriteField('P', m_sPayee);
			aWriter.WriteField('M', m_sMemo);
			aWriter.WriteField('L', _GetCategory());
		}
		#endregion

		#region private methods
		/// <summary>
		/// Splits an L value of the form [Account]Category/Class. For example, "[Savings]Food/Home"
		/// gives account Savings, category Food and class Home, while "Food/Home" leaves the
		/// account null.
		/// </summary>
		private void _SetCategory(string? sFieldValue)
		{
			// All three parts are cleared first, so a repeated or empty L field leaves no parts
			// from an earlier one.
			m_sCategory = null;
			m_sCategoryAccount = null;
			m_sCategoryClass = null;

			if (sFieldValue == null || sFieldValue.Length == 0)
			{
				return;
			}

			int nIndex;

			// midplit1
			if (sFieldValue[0] == '[')
			{
				nIndex = sFieldValue.IndexOf(']');
				// An opening bracket with no closing bracket is rejected.
				if (nIndex < 0)
				{
					throw new QifException();
				}
				m_sCategoryAccount = sFieldValue.Substring(1, nIndex - 1);
				// A pure transfer such as "[Savings]" stops here with both category and class
				// null.
				if (sFieldValue.Length == nIndex + 1)	// account transfer ending with a "]"
					return;
				sFieldValue = sFieldValue.Substring(nIndex + 1);
			}

			// midplit2
			nIndex = sFieldValue.IndexOf('/');
			if (nIndex >= 0)
			{
				// A trailing slash with nothing after it, as in "Food/", stays in the category
				// ("Food/") rather than producing an empty class.
				if (sFieldValue.Length > nIndex + 1)
				{
					m_sCategoryClass = sFieldValue.Substring(nIndex + 1);
					sFieldValue = sFieldValue.Substring(0,nIndex);
				}
			}

			m_sCategory = sFieldValue;
		}

		/// <summary>
		/// Rebuilds the L value from its non-empty parts only, so a class without a category comes
		/// out as "/Home". When every part is empty the result is an empty string, and WriteField
		/// then omits the line.
		/// </summary>
		private string? _GetCategory()
		{
			StringBuilder aBuilder = new StringBuilder(80);
			if (m_sCategoryAccount != null && m_sCategoryAccount.Length > 0)
			{
				aBuilder.Append('[');
				aBuilder.Append(m_sCategoryAccount);
				aBuilder.Append(']');
			}
			if (m_sCategory != null && m_sCategory.Length > 0)
			{
				aBuilder.Append(m_sCategory);
			}
			if (m_sCategoryClass != null && m_sCategoryClass.Length > 0)
			{
				aBuilder.Append('/');
				aBuilder.Append(m_sCategoryClass);
			}
			return aBuilder.ToString();
		}
		#endregion
	}
	#endregion
}
