using System;


namespace Galvira.FinTS
{
	/// <summary>
	/// Gives typed access to a HIUPD account information segment, versions 3 to 6, whose field
	/// positions shift between versions. Version 6 inserts the IBAN at group 3, and versions 5 and
	/// 6 carry an account type, which moves the later fields one or two places. For example, the
	/// currency sits in group 6 in version 6, group 5 in version 5, and group 4 otherwise.
	/// </summary>
	public class FinAcctInfo
	{
		public FinSegment HIUPD
		{
			get { return m_aHIUPD; }
		}

		/// <summary>
		/// Builds a new FinAcct on every call. Assigning the currency runs the three-letter check,
		/// so a malformed currency in the segment throws here.
		/// </summary>
		public FinAcct Acct
		{
			get
			{
				FinAcct aAcct = m_aHIUPD.GetAccount(2, m_nVersion >= 4);
				aAcct.Currency = AcctCcy;
				aAcct.HolderName = AcctHolderName;
				aAcct.IBAN = IBAN;
				
				return aAcct;
			}
		}

		public string AcctNo
		{
			get { return m_aHIUPD.GetStringElement(2, 1); }
		}

		public string IBAN
		{
			get
			{
				return (m_nVersion == 6 ? m_aHIUPD.GetStringElement(3, 1) : null);
			}
		}

		public string CustID
		{
			get
			{
				return (m_nVersion == 6 ? m_aHIUPD.GetStringElement(4, 1) :
					m_aHIUPD.GetStringElement(3, 1));
			}
		}

		/// <summary>
		/// Versions 3 and 4 have no account type and return 0.
		/// </summary>
		public int AcctType
		{
			get
			{
				switch (m_nVersion)
				{
					case 6:
						return m_aHIUPD.GetIntegerElement(5, 1);

					case 5:
						return m_aHIUPD.GetIntegerElement(4, 1);

					default:
						return 0;
				}
			}
		}

		public string AcctCcy
		{
			get
			{
				switch (m_nVersion)
				{
					case 6:
						return m_aHIUPD.GetStringElement(6, 1);

					case 5:
						return m_aHIUPD.GetStringElement(5, 1);

					default:
						return m_aHIUPD.GetStringElement(4, 1);
				}
			}
		}

		public string AcctHolderName
		{
			get
			{
				// The second holder line is optional. When both exist they are joined with CRLF.
				string sHolder1, sHolder2;

				switch (m_nVersion)
				{
					case 6:
						sHolder1 = m_aHIUPD.GetStringElement(7, 1);
						sHolder2 = m_aHIUPD.GetStringElement(8, 1);
						break;

					case 5:
						sHolder1 = m_aHIUPD.GetStringElement(6, 1);
						sHolder2 = m_aHIUPD.GetStringElement(7, 1);
						break;
				
					default:
						sHolder1 = m_aHIUPD.GetStringElement(5, 1);
						sHolder2 = m_aHIUPD.GetStringElement(6, 1);
						break;
				}

				if (sHolder2 == null)
					return sHolder1;

				return sHolder1 + "\r\n" + sHolder2;
			}
		}

		public string AcctName
		{
			get
			{
				switch (m_nVersion)
				{
					case 6:
						return m_aHIUPD.GetStringElement(9, 1);
					
					case 5:
						return m_aHIUPD.GetStringElement(8, 1);
					
					default:
						return m_aHIUPD.GetStringElement(7, 1);
				}
			}
		}

		public string Extension
		{
			get { return (m_nVersion == 6 ? m_aHIUPD.GetStringElement(12, 1) : null); }
		}

		/// <summary>
		/// The allowed order types form an open-ended list starting at group 11, 10 or 9 depending
		/// on version. The scan moves forward until the first missing group, so a gap ends the
		/// list.
		/// </summary>
		public bool IsAllowed(string sSegmentType)
		{
			int nPos;
			switch (m_nVersion)
			{
				case 6:
					nPos = 11;
					break;
				case 5:
					nPos = 10;
					break;
				default:
					nPos = 9;
					break;
			}

			while (true)
			{
				string sAllowedSegmentType = m_aHIUPD.GetStringElement(nPos, 1);
				if (sAllowedSegmentType == null)
					return false;
				if (sAllowedSegmentType == sSegmentType)
					return true;
				
				nPos++;
			}
		}




		public FinAcctInfo(FinSegment aHIUPD)
		{
			if (aHIUPD == null)
				throw new ArgumentNullException();
			if (aHIUPD.Type != "HIUPD" || aHIUPD.Version < 3 || aHIUPD.Version > 6)
				throw new ArgumentOutOfRangeException();

			m_aHIUPD = aHIUPD;
			m_nVersion = aHIUPD.Version;
		}


		private readonly FinSegment m_aHIUPD;
		private readonly int m_nVersion;
	}
}
