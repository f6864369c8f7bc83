/*
 * Describes one request to a fixed service that answers with a price, a license key and a number
 * of extra days. BuildRequest writes product code, optional platform, bank code and account number
 * into an IKSMF segment. ParseResponse reads the three answer values from an IISMF reply. The
 * inputs are fixed at construction, and the answer fields keep their defaults until a reply is
 * parsed.
 */
using System;

using Galvira.FinTS;

namespace Galvira.BrinoFen
{
	/// <summary>
	/// MelvoVan-Web-Service-Request für Updatesuche und Transaktionsfreischaltung.
	/// </summary>
	internal class SMSmfRequest : SMHttpServiceRequest
	{
		//--------------------------------------------------------------------
		private const string SMFURL = "https://services.example/smmf/SMMFOnlineUebServlet";
		private const string SMFTITLE = "Angebot abrufen";

		//--------------------------------------------------------------------
		// Felder
		//--------------------------------------------------------------------
		private string m_sProductCode;
		private string m_sPlatform;
		private string m_sBankCode;
		private string m_sAcctNo;

		/// <summary>
		/// The answer fields are set only by ParseResponse and are read through Price, LicenseKey
		/// and ExtraDays.
		/// </summary>
		private decimal m_dPrice;
		private string m_sLicenseKey;
		private int m_nExtraDays;

		//--------------------------------------------------------------------
		// Konstruktoren/Initialisierung
		//--------------------------------------------------------------------

		//--------------------------------------------------------------------
		internal SMSmfRequest(string sProductCode, string sPlatform,
			string sBankCode, string sAcctNo) :
			base(SMFURL, SMFTITLE)
		{
			m_sProductCode = sProductCode;
			m_sPlatform = sPlatform;
			m_sBankCode = sBankCode;
			m_sAcctNo = sAcctNo;
		}

		//--------------------------------------------------------------------
		/// <summary>
		/// Die Produktkennung.
		/// </summary>
		//--------------------------------------------------------------------
		internal string ProductCode
		{
			get {return m_sProductCode;}
		}
		internal string Platform
		{
			get {return m_sPlatform;}
		}
		internal string BankCode
		{
			get {return m_sBankCode;}
		}
		internal string AcctNo
		{
			get {return m_sAcctNo;}
		}

		//--------------------------------------------------------------------
		/// <summary>
		/// Die empfangene Preis-Antwort.
		/// </summary>
		//--------------------------------------------------------------------
		internal decimal Price
		{
			get {return m_dPrice;}
		}
		internal string LicenseKey
		{
			get {return m_sLicenseKey;}
		}
		internal int ExtraDays
		{
			get {return m_nExtraDays;}
		}

		//--------------------------------------------------------------------
		/// <summary>
		/// Bereitet das IKSMF-Segment auf.
		/// </summary>
		//--------------------------------------------------------------------
		internal override FinSegment BuildRequest()
		{
			// IKSMF aufbauen
			FinSegment iksmf = new FinSegment("IKSMF", 1);
			iksmf.SegNo = 1; // Platzhalter

			// Produktkennung, Plattform, Bankleitzahl, Kontonummer
			iksmf.SetStringElement(2, 1, m_sProductCode);
			// Without a platform, element 3 is left unset. Bank code and account number still go
			// to elements 4 and 5, so their positions never shift.
			if (m_sPlatform != null)
				iksmf.SetStringElement(3, 1, m_sPlatform);
			iksmf.SetStringElement(4, 1, m_sBankCode);
			iksmf.SetStringElement(5, 1, m_sAcctNo);
			return iksmf;
		}

		//--------------------------------------------------------------------
		/// <summary>
		/// Verarbeitet das IISMF-Segment.
		/// </summary>
		//--------------------------------------------------------------------
		internal override bool ParseResponse(FinSegment iismf)
		{
			// Only an IISMF reply is accepted; anything else returns false without changing a
			// field.
			if (iismf.Type != "IISMF") return false;
			try
			{
				// If a later read throws, the result is false, and Price may already hold the new
				// value while LicenseKey or ExtraDays keep their old ones.
				m_dPrice = iismf.GetDecimalElement(2, 1);
				m_sLicenseKey = iismf.GetStringElement(3, 1);
				m_nExtraDays = iismf.GetIntegerElement(4, 1);
			}
			catch (Exception)
			{
				return false;
			}
			return true;
		}
	}
}
