using System;

namespace Galvira.Swift
{
	////////////////////////////////////////////////////////////////////////

	/// <summary>
	/// A signed balance with currency, date and an optional time (fields 60F/62F of MT940).
	/// </summary>
	public class SwiftBalance
	{
		private decimal m_dValue;
		private string m_sCurrency;
		private SwiftDate m_tDate;
		private SwiftTime m_tTime;

		public SwiftBalance(decimal dValue, string sCurrency, SwiftDate tDate)
		{
			m_dValue = dValue;
			m_sCurrency = sCurrency;
			m_tDate = tDate;
		}

		/// <summary>
		/// A balance from a D (debit) or C (credit) mark and a positive amount.
		/// </summary>
		public SwiftBalance(char cDebitCredit, decimal dAmount, string sCurrency, SwiftDate tDate)
			: this(dAmount, sCurrency, tDate)
		{
			if (cDebitCredit == 'D')
				m_dValue = -dAmount;
			else if (cDebitCredit != 'C')
				throw new ArgumentException("Balance mark must be C or D");
		}

		public decimal DecValue
		{
			get { return m_dValue; }
		}

		public string Currency
		{
			get { return m_sCurrency; }
		}

		public SwiftDate Date
		{
			get { return m_tDate; }
		}

		public SwiftTime Time
		{
			get { return m_tTime; }
			set { m_tTime = value; }
		}

		/// <summary>
		/// The MT940 balance text, e.g. C080703EUR1234,56; SwiftField.ParseBalance reads it.
		/// </summary>
		public override string ToString()
		{
			return (m_dValue < 0 ? "D" : "C") + m_tDate.ToYYMMDD() + m_sCurrency
				+ SwiftAmt.Format(Math.Abs(m_dValue), ',', 2);
		}
	}
}
