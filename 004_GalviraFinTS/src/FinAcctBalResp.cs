/*
 * Gives read-only typed access to one HISAL balance response segment, versions 3 to 6. Each
 * property reads its group on demand, with no caching. Version-dependent properties pick their
 * position from the segment version and fall back to the booked balance when a group is empty.
 */
using System;
using Galvira.Swift;

namespace Galvira.FinTS
{
	public class FinAcctBalResp
	{

		public FinAcct Account
		{
			get
			{ 
				// The second argument is true from segment version 5 on.
				return m_aHISAL.GetAccount(2, m_aHISAL.Version >= 5);
			}
		}


		public string AcctName
		{
			get
			{
				return m_aHISAL.GetStringElement(3, 1);
			}
		}


		public string AcctCcy
		{
			get
			{
				return m_aHISAL.GetStringElement(4, 1);
			}
		}


		public SwiftBalance CurrentBal
		{
			get
			{
				return _GetBalance(5);
			}
		}


		public SwiftBalance IncludingPendingTransBal
		{
			get
			{
				return _GetBalance(6);
			}
		}


		public SwiftAmt OverdraftLim
		{
			get
			{
				return m_aHISAL.GetAmount(7, 1);
			}
		}


		public SwiftAmt AvailableFunds
		{
			get
			{
				return m_aHISAL.GetAmount(8, 1);
			}
		}


		public SwiftAmt AlreadyDrawnOnAmt
		{
			get
			{
				return m_aHISAL.GetAmount(9, 1);
			}
		}


		public SwiftDate BalBookingDate
		{
			get
			{
				// Version 6 keeps the booking date in group 11 and versions 4 and 5 keep it in
				// group 10. Version 3 has none. If that date is absent, the date inside the booked
				// balance (group 5, element 4) is used instead. For example, a version 5 segment
				// with an empty group 10 returns the booked balance date.
				SwiftDate aDate;
				switch (m_aHISAL.Version)
				{
					case 6:
						aDate = m_aHISAL.GetDateElement(11, 1);
						break;
					case 4:
					case 5:
						aDate = m_aHISAL.GetDateElement(10, 1);
						break;
					default:
						aDate = new SwiftDate();
						break;
				}

				if (aDate.IsNull)
					aDate = m_aHISAL.GetDateElement(5, 4);

				return aDate;
			}
		}


		public SwiftTime BalBookingTime 
		{
			get
			{
				// Uses the same scheme as BalBookingDate. Version 6 reads group 11 element 2,
				// versions 4 and 5 read group 11 element 1, and the fallback is the booked balance
				// time at group 5 element 5.
				SwiftTime aTime;
				switch (m_aHISAL.Version)
				{
					case 6:
						aTime = m_aHISAL.GetTimeElement(11, 2);
						break;
					case 4:
					case 5:
						aTime = m_aHISAL.GetTimeElement(11, 1);
						break;
					default:
						aTime = new SwiftTime();
						break;
				}

				if (aTime.IsNull)
					aTime = m_aHISAL.GetTimeElement(5, 5);

				return aTime;
			}
		}


		public SwiftDate MaturityDate
		{
			get
			{
				return m_aHISAL.GetDateElement(12, 1);
			}
		}


		public FinAcctBalResp(FinSegment aHISAL)
		{
			if (aHISAL == null)
				throw new ArgumentNullException();
			if (aHISAL.Type != "HISAL" || aHISAL.Version < 3 || aHISAL.Version > 6)
				throw new ArgumentOutOfRangeException();

			m_aHISAL = aHISAL;
		}


		/// <summary>
		/// Reads a balance group laid out as indicator, amount, currency, date and an optional
		/// time. A missing indicator gives null. Any indicator other than "D" or "C" throws
		/// FormatException.
		/// </summary>
		private SwiftBalance _GetBalance(int nDEG)
		{
			string sBalanceIndicator = m_aHISAL.GetStringElement(nDEG, 1);
			if (sBalanceIndicator == null)
				return null;
			if (sBalanceIndicator != "D" && sBalanceIndicator != "C")
				throw new FormatException();

			SwiftBalance aBalance = new SwiftBalance(sBalanceIndicator[0],
				m_aHISAL.GetDecimalElement(nDEG, 2), m_aHISAL.GetStringElement(nDEG, 3),
				m_aHISAL.GetDateElement(nDEG, 4));
			if (m_aHISAL.ElementExists(nDEG, 5))
				aBalance.Time = m_aHISAL.GetTimeElement(nDEG, 5);

			return aBalance;
		}


		private readonly FinSegment m_aHISAL;
	}
}
