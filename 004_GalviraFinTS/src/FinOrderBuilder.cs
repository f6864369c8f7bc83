/*
 * Selects one order segment version a bank supports by matching candidate segment infos against
 * the bank parameter data. After that it builds order segments and reads bank limits from the
 * matching parameter segment. Init must succeed before BuildOrderSegment or any Get…Parameter
 * call, which otherwise throw InvalidOperationException. Other properties return 0, null or false
 * while nothing is selected.
 */
using System;
using Galvira.Swift;

namespace Galvira.FinTS
{
	public class FinOrderBuilder
	{
		public int FinTSVersion
		{
			get
			{
				return (m_aSegmentInfo == null ? 0 : m_aSegmentInfo.FinTSVersion);
			}
		}


		public string OrderSegmentType
		{
			get 
			{ 
				return (m_aSegmentInfo == null ? null : m_aSegmentInfo.OrderSegmentType);
			}
		}


		public string ParamSegmentType
		{
			get 
			{ 
				return (m_aSegmentInfo == null ? null : m_aSegmentInfo.ParamSegmentType);
			}
		}


		public int SegmentVersion
		{
			get
			{
				return (m_aSegmentInfo == null ? 0 : m_aSegmentInfo.SegmentVersion);
			}
		}


		public int ParameterDEG
		{
			get
			{
				return (m_aSegmentInfo == null ? 0 : m_aSegmentInfo.ParameterDEG);
			}
		}


		/// <summary>
		/// The count is the highest element index present in the parameter group.
		/// </summary>
		public int ParameterCount
		{
			get
			{
				return (m_aSegmentInfo == null || m_aBankParamSegment == null ? 0 :
					m_aBankParamSegment.MaxGD(m_aSegmentInfo.ParameterDEG));
			}
		}


		/// <summary>
		/// Creates an empty segment of the selected type and version, and writes the account into
		/// group 2 when one is given.
		/// </summary>
		public FinSegment BuildOrderSegment(FinAcct aOrderAcct)
		{
			if (m_aBankParamSegment == null)
				throw new InvalidOperationException();

			FinSegment aOrderSegment = new FinSegment(m_aSegmentInfo.OrderSegmentType,
				m_aSegmentInfo.SegmentVersion);

			if (aOrderAcct != null)
				aOrderSegment.SetAccount(2, m_aSegmentInfo.WithSubAcctCharacteristic, aOrderAcct);

			return aOrderSegment;
		}


		public FinSegment BuildOrderSegment()
		{
			return BuildOrderSegment(null);
		}


		public string GetStringParameter(int nGD)
		{
			if (m_aSegmentInfo == null || m_aBankParamSegment == null)
				throw new InvalidOperationException();

			return m_aBankParamSegment.GetStringElement(m_aSegmentInfo.ParameterDEG, nGD);
		}


		public int GetIntegerParameter(int nGD)
		{
			if (m_aSegmentInfo == null || m_aBankParamSegment == null)
				throw new InvalidOperationException();
			
			return m_aBankParamSegment.GetIntegerElement(m_aSegmentInfo.ParameterDEG, nGD);
		}


		public bool GetBoolParameter(int nGD)
		{
			if (m_aSegmentInfo == null || m_aBankParamSegment == null)
				throw new InvalidOperationException();

			return m_aBankParamSegment.GetBoolElement(m_aSegmentInfo.ParameterDEG, nGD);
		}


		public bool IsSupported
		{
			get { return (m_aSegmentInfo != null && m_aBankParamSegment != null); }
		}


		public FinOrderSegmentInfo OrderSegmentInfo
		{
			get { return m_aSegmentInfo; }
		}


		public FinSegment BankParamSegment
		{
			get { return m_aBankParamSegment; }
		}


		/// <summary>
		/// Groups 2 to 4 of the parameter segment hold the maximum order count, minimum signatures
		/// and security level.
		/// </summary>
		public int MaxOrders
		{
			get
			{
				return (m_aBankParamSegment == null ? 0 :
					m_aBankParamSegment.GetIntegerElement(2, 1));
			}
		}


		public int MinSignatures
		{
			get
			{
				return (m_aBankParamSegment == null ? 0 :
					m_aBankParamSegment.GetIntegerElement(3, 1));
			}
		}


		public int SecurityLevel
		{
			get
			{
				// Returns 0 when nothing is selected, and 1 when the segment info has no security
				// level field. Otherwise it reads group 4.
				return (m_aSegmentInfo == null || m_aBankParamSegment == null ? 0 :
					!m_aSegmentInfo.WithSecurityLevel ? 1 :
					m_aBankParamSegment.GetIntegerElement(4, 1));
			}
		}


		public bool TanSecuritySupported
		{
			get { return m_fTanSecuritySupported; }
		}


		public bool TanRequired
		{
			get { return m_fTanRequired; }
		}


		public FinOrderBuilder()
		{
		}


		/// <summary>
		/// Makes two passes over the candidates. The first considers only entries whose FinTS
		/// version equals the requested one. The second tries the others in array order. For
		/// example, if the matching entry's parameter segment is missing, the second pass still
		/// picks the first other entry the bank supports. It returns false when none fits and
		/// leaves the builder unselected.
		/// </summary>
		protected bool Init(FinBankParamData aBankParamData, int nFinTSVersion,
			FinOrderSegmentInfo[] vaSegmentInfos)
		{
			if (aBankParamData == null || vaSegmentInfos == null)
				throw new ArgumentNullException();
			if (nFinTSVersion < 0 || nFinTSVersion > 999)
				throw new ArgumentOutOfRangeException();
			if (aBankParamData.IsEmpty || vaSegmentInfos.Length < 1)
				throw new ArgumentException();

			for (int m = 0; m < vaSegmentInfos.Length; m++)
			{
				FinOrderSegmentInfo aSegInfo = vaSegmentInfos[m];
				if (aSegInfo.FinTSVersion == nFinTSVersion)
				{
					FinSegment aSegParams = _FindParameterSegment(aBankParamData, aSegInfo);
					if (aSegParams != null)
					{
						Init(aBankParamData, aSegInfo, aSegParams);
						return true;
					}
				}
			}

			for (int m = 0; m < vaSegmentInfos.Length; m++)
			{
				FinOrderSegmentInfo aSegInfo = vaSegmentInfos[m];
				if (aSegInfo.FinTSVersion != nFinTSVersion)
				{
					FinSegment aSegParams = _FindParameterSegment(aBankParamData, aSegInfo);
					if (aSegParams != null)
					{
						Init(aBankParamData, aSegInfo, aSegParams);
						return true;
					}
				}
			}

			return false;
		}


		protected void Init(FinBankParamData aBankParamData,
			FinOrderSegmentInfo aOrderSegmentInfo, FinSegment aBankParamSegment)
		{
			m_aSegmentInfo = aOrderSegmentInfo;
			m_aBankParamSegment = aBankParamSegment;


			// Maps the three-state TAN requirement to two flags. False means no TAN at all.
			// Unknown means TAN security is possible but not required. True means TAN security is
			// required.
			TriBool eTan = (TriBool)aBankParamData.TanRequired(aOrderSegmentInfo.OrderSegmentType);

			switch (eTan)
			{
				case TriBool.False:
					m_fTanSecuritySupported = false;
					m_fTanRequired = false;
					break;
				case TriBool.Unknown:
					m_fTanSecuritySupported = true;
					m_fTanRequired = false;
					break;
				case TriBool.True:
					m_fTanSecuritySupported = true;
					m_fTanRequired = true;
					break;
			}
		}


		private static FinSegment _FindParameterSegment(FinBankParamData aBankParamData,
			FinOrderSegmentInfo aSegInfo)
		{
			// The lookup result is discarded unless its version equals the requested one exactly.
			FinSegment aParamSegment = aBankParamData.FindParameterSegment
				(aSegInfo.ParamSegmentType, aSegInfo.SegmentVersion);

			if (aParamSegment != null)
			{
				if (aParamSegment.Version != aSegInfo.SegmentVersion)
					aParamSegment = null;
			}

			return aParamSegment;
		}


		private FinOrderSegmentInfo m_aSegmentInfo = null;
		private FinSegment m_aBankParamSegment = null;
		private bool m_fTanSecuritySupported = false;
		private bool m_fTanRequired = false;
	}
}
