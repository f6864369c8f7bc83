using System;
using System.Collections;
using System.IO;
using System.Xml;

namespace Galvira.FinTS
{
	/// <summary>
	/// One bank access: identity, protocol version, security procedure and medium, communication
	/// address, BPD/UPD, customer system ID, signature ID and a bag of string attributes. Once a
	/// FinContactFolder has given it a file, every change is saved to that file at once.
	/// </summary>
	public class FinContact : FinPersist
	{
		private string				m_sContactName;
		private string				m_sCountryCode		= "280";
		private string				m_sBankCode;
		private string				m_sUserID;
		private Hashtable			m_vAttributes		= new Hashtable();

		private int					m_nFinTSVersion;
		private string				m_sSecurityProcCode	= "PIN";
		private int					m_nSecurityProcVersion;
		private string				m_sTanProcedure;
		private string[]			m_vsAllowedSecurityFunctions;

		private FinCommService		m_nCommService		= FinCommService.Https;
		private string				m_sCommAddress;
		private string				m_sCommAddressSuffix;
		private string				m_sFilterFunction;

		private string				m_sCustSysID;
		private long				m_nSignatureID		= 1;
		private IFinSecurityMedia	m_aSecurityMedia;
		private FinSecurityMediaType m_nSecurityMediaType;
		private string				m_sSecurityMediaID;
		private ArrayList			m_vBankKeys			= new ArrayList();

		private FinBankParamData	m_aBPD;
		private FinUserParamData	m_aUPD;

		private string				m_sFilename;

		////////////////////////////////////////////////////////////////
		// construction
		////////////////////////////////////////////////////////////////

		public FinContact() : base("FinContact")
		{
		}

		/// <summary>
		/// A contact held on a security medium takes its procedure, medium type and ID from it.
		/// </summary>
		public FinContact(IFinSecurityMedia aSecurityMedia) : base("FinContact")
		{
			if (aSecurityMedia == null)
				throw new ArgumentNullException();

			m_aSecurityMedia		= aSecurityMedia;
			m_sSecurityProcCode		= aSecurityMedia.SecurityProcCode;
			m_nSecurityMediaType	= aSecurityMedia.SecurityMediaType;
			m_sSecurityMediaID		= aSecurityMedia.SecurityMediaID;
			m_nCommService			= FinCommService.TcpIp;
		}

		////////////////////////////////////////////////////////////////
		// identity
		////////////////////////////////////////////////////////////////

		public string ContactName
		{
			get { return m_sContactName; }
			set { m_sContactName = value; _Changed(); }
		}

		public string CountryCode
		{
			get { return m_sCountryCode; }
			set { m_sCountryCode = value; _Changed(); }
		}

		public string BankCode
		{
			get { return m_sBankCode; }
			set { m_sBankCode = value; _Changed(); }
		}

		public string UserID
		{
			get { return m_sUserID; }
			set { m_sUserID = value; _Changed(); }
		}

		/// <summary>
		/// Free attributes; null reads as absent, and setting null removes the entry.
		/// </summary>
		public string this[string sName]
		{
			get { return (string)m_vAttributes[sName]; }
			set
			{
				if (value == null)
					m_vAttributes.Remove(sName);
				else
					m_vAttributes[sName] = value;
				_Changed();
			}
		}

		public int GetInteger(string sName, int nDefault)
		{
			string s = this[sName];
			return (s == null) ? nDefault : Int32.Parse(s);
		}

		public void SetInteger(string sName, int nValue)
		{
			this[sName] = nValue.ToString();
		}

		////////////////////////////////////////////////////////////////
		// protocol
		////////////////////////////////////////////////////////////////

		/// <summary>
		/// A contact without a version of its own talks FinTS 2.20, the version FinDialog uses then.
		/// </summary>
		public int FinTSVersion
		{
			get { return (m_nFinTSVersion != 0) ? m_nFinTSVersion : 220; }
			set { m_nFinTSVersion = value; _Changed(); }
		}

		public bool HaveFinTSVersion
		{
			get { return m_nFinTSVersion != 0; }
		}

		public string SecurityProcCode
		{
			get { return m_sSecurityProcCode; }
			set { m_sSecurityProcCode = value; _Changed(); }
		}

		/// <summary>
		/// Version 0 (as set by the program) means the default: PIN/TAN sends 1 for one-step and 2
		/// for two-step TAN, the other procedures the first version their medium offers, else 1.
		/// </summary>
		public int SecurityProcVersion
		{
			get
			{
				if (m_nSecurityProcVersion != 0)
					return m_nSecurityProcVersion;
				if (IsPinTan)
				{
					int nSecurityFunction = SecurityFunction;
					return (nSecurityFunction >= 900 && nSecurityFunction <= 997) ? 2 : 1;
				}
				if (m_aSecurityMedia != null && m_aSecurityMedia.SecurityProcVersions != null &&
					m_aSecurityMedia.SecurityProcVersions.Length > 0)
					return m_aSecurityMedia.SecurityProcVersions[0];
				return 1;
			}
			set { m_nSecurityProcVersion = value; _Changed(); }
		}

		public bool IsPinTan
		{
			get { return m_sSecurityProcCode == "PIN"; }
		}

		public bool IsRDH
		{
			get { return m_sSecurityProcCode == "RDH"; }
		}

		public bool IsDDV
		{
			get { return m_sSecurityProcCode == "DDV"; }
		}

		/// <summary>
		/// PIN/TAN: 999 (one-step) unless the TAN procedure names a two-step procedure of the BPD.
		/// RDH signs with 1 (non-repudiation), DDV with 2 (message origin authentication).
		/// </summary>
		public int SecurityFunction
		{
			get
			{
				if (IsDDV)
					return 2;
				if (!IsPinTan)
					return 1;
				if (m_sTanProcedure != null && m_sTanProcedure.Length > 0 && m_aBPD != null)
				{
					FinTanBuilder aTanBuilder = m_aBPD.TanBuilder;
					if (aTanBuilder.IsSupported)
					{
						FinTanProcessParameters aTanProc =
							aTanBuilder.FindTanProcessParameters(m_sTanProcedure, false);
						if (aTanProc != null)
							return aTanProc.SecurityFunction;
					}
				}
				return 999;
			}
		}

		/// <summary>
		/// Technical identification of the two-step TAN procedure; null means classic TAN.
		/// </summary>
		public string TanProcedure
		{
			get { return m_sTanProcedure; }
			set { m_sTanProcedure = value; _Changed(); }
		}

		/// <summary>
		/// Security functions the bank allows (parameters of status 3920); null if not known.
		/// </summary>
		public string[] AllowedSecurityFunctions
		{
			get { return m_vsAllowedSecurityFunctions; }
			set { m_vsAllowedSecurityFunctions = value; _Changed(); }
		}

		public bool IsAllowedSecurityFunction(int nSecurityFunction)
		{
			if (m_vsAllowedSecurityFunctions == null)
				return true;
			return Array.IndexOf(m_vsAllowedSecurityFunctions, nSecurityFunction.ToString()) >= 0;
		}

		////////////////////////////////////////////////////////////////
		// communication
		////////////////////////////////////////////////////////////////

		public FinCommService CommService
		{
			get { return m_nCommService; }
		}

		public string CommAddress
		{
			get { return m_sCommAddress; }
		}

		public string CommAddressSuffix
		{
			get { return m_sCommAddressSuffix; }
		}

		public void SetCommService(FinCommService nCommService, string sCommAddress, string sCommAddressSuffix)
		{
			m_nCommService			= nCommService;
			m_sCommAddress			= sCommAddress;
			m_sCommAddressSuffix	= sCommAddressSuffix;
			_Changed();
		}

		/// <summary>
		/// "MIM" wraps the messages in base64 (FinTS over HTTPS); null sends them as they are.
		/// </summary>
		public void SetFilterFunction(string sFilterFunction)
		{
			m_sFilterFunction = sFilterFunction;
			_Changed();
		}

		/// <summary>
		/// HTTPS contacts get the HTTP service, all others raw FinTS over TCP (port 3000 unless the
		/// address names one).
		/// </summary>
		public IFinCommService CreateCommService()
		{
			if (m_nCommService == FinCommService.Https)
				return new FinCommServiceHttp();
			return new FinCommServiceTcp();
		}

		public IFinFilter CreateFilter()
		{
			if (m_sFilterFunction == "MIM")
				return new FinFilterBase64();
			return null;
		}

		////////////////////////////////////////////////////////////////
		// security
		////////////////////////////////////////////////////////////////

		public string CustSysID
		{
			get { return m_sCustSysID; }
			set { m_sCustSysID = value; _Changed(); }
		}

		/// <summary>
		/// Non-zero when the bank needs a customer system ID: RDH always, PIN/TAN from FinTS 3.0
		/// (two-step TAN requires one), DDV never.
		/// </summary>
		public int CustSysStat
		{
			get
			{
				if (IsDDV || (IsPinTan && FinTSVersion < 300))
					return 0;
				return 1;
			}
		}

		public long SignatureID
		{
			get { return m_nSignatureID; }
			set { m_nSignatureID = value; _Changed(); }
		}

		public void CountSignature()
		{
			m_nSignatureID++;
			_Changed();
		}

		/// <summary>
		/// The medium of a key file or card contact; null for PIN/TAN and for a contact loaded
		/// from its file until Authenticate has selected the medium.
		/// </summary>
		public IFinSecurityMedia SecurityMedia
		{
			get { return m_aSecurityMedia; }
		}

		public FinSecurityMediaType SecurityMediaType
		{
			get { return m_nSecurityMediaType; }
			set { m_nSecurityMediaType = value; _Changed(); }
		}

		public string SecurityMediaID
		{
			get
			{
				// The medium forgets its ID when released, so the last one it had is kept.
				if (m_aSecurityMedia != null && m_aSecurityMedia.SecurityMediaID != null)
					m_sSecurityMediaID = m_aSecurityMedia.SecurityMediaID;
				return m_sSecurityMediaID;
			}
		}

		/// <summary>
		/// Opens the key file or card again if needed and authenticates with the PIN. PIN/TAN
		/// contacts need nothing here.
		/// </summary>
		public FinAuthenticateResult Authenticate(string sPin)
		{
			if (m_nSecurityMediaType == FinSecurityMediaType.Pin)
				return FinAuthenticateResult.Success;

			if (m_aSecurityMedia == null || m_aSecurityMedia.State == FinSecurityMediaState.Null)
			{
				FinAuthenticateResult nResult = _SelectSecurityMedia();
				if (nResult != FinAuthenticateResult.Success)
					return nResult;
			}

			return m_aSecurityMedia.Authenticate(this["UserName"], sPin);
		}

		/// <summary>
		/// Ends the use of the medium after a dialog and saves the contact.
		/// </summary>
		public void Release()
		{
			if (m_aSecurityMedia != null)
			{
				// Reading the ID keeps it in the contact before the medium forgets it.
				m_sSecurityMediaID = SecurityMediaID;
				m_aSecurityMedia.Release();
			}
			_Changed();
		}

		/// <summary>
		/// Bank keys received by HIISA come first, then those stored on the medium.
		/// </summary>
		public FinSecureKey GetBankKey(FinSecureKeyType nKeyType)
		{
			foreach (FinSecureKey aKey in m_vBankKeys)
			{
				if (aKey.KeyType == nKeyType)
					return aKey;
			}
			if (m_aSecurityMedia != null && m_aSecurityMedia.State == FinSecurityMediaState.Authenticated)
				return m_aSecurityMedia.ObtainKey(this, nKeyType, 999, 999);
			return null;
		}

		public void PutBankKey(FinSecureKey aKey)
		{
			if (aKey == null)
				throw new ArgumentNullException();

			if (m_aSecurityMedia != null &&
				(m_aSecurityMedia.Capabilities & FinSecurityMediaCaps.CanStoreBankKeys) != 0)
			{
				m_aSecurityMedia.StoreKey(this, aKey);
				return;
			}

			for (int i = m_vBankKeys.Count - 1; i >= 0; i--)
			{
				if (((FinSecureKey)m_vBankKeys[i]).KeyType == aKey.KeyType)
					m_vBankKeys.RemoveAt(i);
			}
			m_vBankKeys.Add(aKey);
			_Changed();
		}

		public IFinCipherAlgorithm CreateCipherAlgorithm()
		{
			return new FinCipherTrippleDES();
		}

		////////////////////////////////////////////////////////////////
		// parameter data
		////////////////////////////////////////////////////////////////

		public FinBankParamData BPD
		{
			get { return m_aBPD; }
			set { m_aBPD = value; _Changed(); }
		}

		public FinUserParamData UPD
		{
			get { return m_aUPD; }
			set { m_aUPD = value; _Changed(); }
		}

		public int BPDVersion
		{
			get { return (m_aBPD == null) ? 0 : m_aBPD.Version; }
		}

		public int UPDVersion
		{
			get { return (m_aUPD == null) ? 0 : m_aUPD.Version; }
		}

		public bool IsSynchronised
		{
			get { return m_aBPD != null && m_aUPD != null && (CustSysStat == 0 || m_sCustSysID != null); }
		}

		/// <summary>
		/// Drops BPD and UPD, so that the next dialog asks for all of them (versions 0).
		/// </summary>
		public void ResetSynchronisation()
		{
			m_aBPD = null;
			m_aUPD = null;
			_Changed();
		}

		////////////////////////////////////////////////////////////////
		// persistence
		////////////////////////////////////////////////////////////////

		/// <summary>
		/// The file its folder gave the contact; null while it belongs to no folder.
		/// </summary>
		internal string Filename
		{
			get { return m_sFilename; }
			set { m_sFilename = value; }
		}

		private void _Changed()
		{
			if (m_sFilename != null)
				SaveAs(m_sFilename);
		}

		public override void WriteXml(XmlWriter aXmlWriter)
		{
			if (aXmlWriter == null)
				throw new ArgumentNullException();

			_WriteElement(aXmlWriter, "ContactName", m_sContactName);
			_WriteElement(aXmlWriter, "CountryCode", m_sCountryCode);
			_WriteElement(aXmlWriter, "BankCode", m_sBankCode);
			_WriteElement(aXmlWriter, "UserID", m_sUserID);
			aXmlWriter.WriteElementString("FinTSVersion", XmlConvert.ToString(m_nFinTSVersion));
			_WriteElement(aXmlWriter, "SecurityProcCode", m_sSecurityProcCode);
			aXmlWriter.WriteElementString("SecurityProcVersion", XmlConvert.ToString(m_nSecurityProcVersion));
			_WriteElement(aXmlWriter, "TanProcedure", m_sTanProcedure);
			if (m_vsAllowedSecurityFunctions != null)
				aXmlWriter.WriteElementString("AllowedSecurityFunctions", string.Join(":", m_vsAllowedSecurityFunctions));
			aXmlWriter.WriteElementString("CommService", XmlConvert.ToString((int)m_nCommService));
			_WriteElement(aXmlWriter, "CommAddress", m_sCommAddress);
			_WriteElement(aXmlWriter, "CommAddressSuffix", m_sCommAddressSuffix);
			_WriteElement(aXmlWriter, "FilterFunction", m_sFilterFunction);
			_WriteElement(aXmlWriter, "CustSysID", m_sCustSysID);
			aXmlWriter.WriteElementString("SignatureID", XmlConvert.ToString(m_nSignatureID));
			aXmlWriter.WriteElementString("SecurityMediaType", XmlConvert.ToString((int)m_nSecurityMediaType));
			_WriteElement(aXmlWriter, "SecurityMediaID", SecurityMediaID);

			foreach (DictionaryEntry aEntry in m_vAttributes)
			{
				aXmlWriter.WriteStartElement("Attribute");
				aXmlWriter.WriteAttributeString("Name", (string)aEntry.Key);
				aXmlWriter.WriteString((string)aEntry.Value);
				aXmlWriter.WriteEndElement();
			}

			// Segments go in wire syntax, base64-coded because they may hold binary data.
			MemoryStream aStream;
			foreach (FinSecureKey aKey in m_vBankKeys)
			{
				aStream = new MemoryStream();
				aKey.GenerateHIISA(2).Write(aStream);
				aXmlWriter.WriteStartElement("BankKey");
				aXmlWriter.WriteAttributeString("State", XmlConvert.ToString((int)aKey.KeyState));
				aXmlWriter.WriteString(Convert.ToBase64String(aStream.ToArray()));
				aXmlWriter.WriteEndElement();
			}
			if (m_aBPD != null)
			{
				aStream = new MemoryStream();
				m_aBPD.Write(aStream);
				aXmlWriter.WriteElementString("BPD", Convert.ToBase64String(aStream.ToArray()));
			}
			if (m_aUPD != null)
			{
				aStream = new MemoryStream();
				m_aUPD.Write(aStream);
				aXmlWriter.WriteElementString("UPD", Convert.ToBase64String(aStream.ToArray()));
			}
		}

		public override void ReadXml(XmlReader aXmlReader)
		{
			if (aXmlReader == null)
				throw new ArgumentNullException();

			while (aXmlReader.IsStartElement())
			{
				string sName = aXmlReader.Name;
				string sAttribute = aXmlReader.GetAttribute((sName == "BankKey") ? "State" : "Name");
				string s = aXmlReader.ReadElementString();

				switch (sName)
				{
					case "ContactName":			m_sContactName = s;				break;
					case "CountryCode":			m_sCountryCode = s;				break;
					case "BankCode":			m_sBankCode = s;				break;
					case "UserID":				m_sUserID = s;					break;
					case "FinTSVersion":		m_nFinTSVersion = XmlConvert.ToInt32(s);		break;
					case "SecurityProcCode":	m_sSecurityProcCode = s;		break;
					case "SecurityProcVersion":	m_nSecurityProcVersion = XmlConvert.ToInt32(s);	break;
					case "TanProcedure":		m_sTanProcedure = s;			break;
					case "AllowedSecurityFunctions": m_vsAllowedSecurityFunctions = s.Split(':');	break;
					case "CommService":			m_nCommService = (FinCommService)XmlConvert.ToInt32(s);	break;
					case "CommAddress":			m_sCommAddress = s;				break;
					case "CommAddressSuffix":	m_sCommAddressSuffix = s;		break;
					case "FilterFunction":		m_sFilterFunction = s;			break;
					case "CustSysID":			m_sCustSysID = s;				break;
					case "SignatureID":			m_nSignatureID = XmlConvert.ToInt64(s);			break;
					case "SecurityMediaType":	m_nSecurityMediaType = (FinSecurityMediaType)XmlConvert.ToInt32(s);	break;
					case "SecurityMediaID":		m_sSecurityMediaID = s;			break;
					case "Attribute":			m_vAttributes[sAttribute] = s;	break;

					case "BankKey":
						FinSecureKey aKey = FinSecureKey.ParseHIISA(FinSegment.Read(
							new MemoryStream(Convert.FromBase64String(s)), Int32.MaxValue, true));
						aKey.KeyState = (FinSecureKeyState)XmlConvert.ToInt32(sAttribute);
						m_vBankKeys.Add(aKey);
						break;

					case "BPD":
						m_aBPD = FinBankParamData.Read(new MemoryStream(Convert.FromBase64String(s)));
						break;

					case "UPD":
						m_aUPD = FinUserParamData.Read(new MemoryStream(Convert.FromBase64String(s)));
						break;
				}
			}
		}

		private static void _WriteElement(XmlWriter aXmlWriter, string sName, string sValue)
		{
			if (sValue != null)
				aXmlWriter.WriteElementString(sName, sValue);
		}

		////////////////////////////////////////////////////////////////

		private FinAuthenticateResult _SelectSecurityMedia()
		{
			string sSecurityMediaID = SecurityMediaID;
			if (sSecurityMediaID == null)
				return FinAuthenticateResult.BadSecurityMediaID;

			// A released medium is selected again; a contact loaded from its file has none yet,
			// and its type tells which kinds to try.
			if (m_aSecurityMedia != null)
				return m_aSecurityMedia.Select(sSecurityMediaID);

			IFinSecurityMedia[] vaMedia;
			switch (m_nSecurityMediaType)
			{
				case FinSecurityMediaType.KeyFile:
					m_aSecurityMedia = FinSecurityMediaKeyFile.SelectKeyFile(sSecurityMediaID);
					return (m_aSecurityMedia != null) ? FinAuthenticateResult.Success :
						FinAuthenticateResult.NoSecurityMedia;

				case FinSecurityMediaType.SmartCard:
					vaMedia = new IFinSecurityMedia[] { new FinSecurityMediaDDV(), new FinSecurityMediaGDM(),
						new FinSecurityMediaVRN(), new FinSecurityMediaZKA() };
					break;

				default:
					vaMedia = new IFinSecurityMedia[] { new FinSecurityMediaCertgate() };
					break;
			}

			foreach (IFinSecurityMedia aMedia in vaMedia)
			{
				if (aMedia.Select(sSecurityMediaID) == FinAuthenticateResult.Success)
				{
					m_aSecurityMedia = aMedia;
					return FinAuthenticateResult.Success;
				}
			}
			return FinAuthenticateResult.NoSecurityMedia;
		}
	}
}
