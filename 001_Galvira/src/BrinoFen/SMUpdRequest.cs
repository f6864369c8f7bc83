/*
 * Builds an IKUPD query from product code, version, an optional license key and any number of bank
 * codes. It parses the IIUPD reply into an update flag, an update URL and a message. Bank codes
 * are collected through AddBankCode before BuildRequest runs, and each code is sent once, in the
 * order it was first added.
 */
using System;
using System.Collections;

using Galvira.FinTS;

namespace Galvira.BrinoFen
{
	/// <summary>
	/// MelvoVan-Web-Service-Request für Updatesuche.
	/// </summary>
	internal class SMUpdRequest : SMHttpServiceRequest
	{
		//--------------------------------------------------------------------
		internal const string UPDURL = "https://services.example/smmf/UpdateServlet";
		internal const string UPDTITLE = "Auf Update prüfen";

		//--------------------------------------------------------------------
		// Felder
		//--------------------------------------------------------------------
		private string m_sProductCode;
		private string m_sVersion;
		private string m_sLicense;
		/// <summary>
		/// Holds distinct bank code strings; AddBankCode keeps duplicates out.
		/// </summary>
		private ArrayList m_vsBankCodes; // string

		private bool m_fUpdateAvailable;
		private string m_sUpdateUrl;
		private string m_sMessage;

		//--------------------------------------------------------------------
		// Konstruktoren/Initialisierung
		//--------------------------------------------------------------------

		//--------------------------------------------------------------------
		internal SMUpdRequest(
			string sProductCode,
			string sVersion,
			string sLicense
			) :
			base(UPDURL, UPDTITLE)
		{
			m_sProductCode = sProductCode;
			m_sVersion = sVersion;
			m_sLicense = sLicense;
			m_vsBankCodes = new ArrayList();
		}

		//--------------------------------------------------------------------
		/// <summary>
		/// Das Array von Bankkennungen.
		/// </summary>
		//--------------------------------------------------------------------
		internal void AddBankCode(string sBankCode)
		{
			// ArrayList.Contains compares with Equals, so two equal strings count as the same code
			// even when they are different instances.
			if (!m_vsBankCodes.Contains(sBankCode))
			{
				m_vsBankCodes.Add(sBankCode);
			}
		}

		//--------------------------------------------------------------------
		/// <summary>
		/// Die empfangene Update-Ankündigung.
		/// </summary>
		//--------------------------------------------------------------------
		internal bool UpdateAvailable
		{
			get {return m_fUpdateAvailable;}
		}
		internal string UpdateUrl
		{
			get {return m_sUpdateUrl;}
		}
		internal string Message
		{
			get {return m_sMessage;}
		}

		//--------------------------------------------------------------------
		/// <summary>
		/// Bereitet das IKUPD-Segment auf.
		/// </summary>
		//--------------------------------------------------------------------
		internal override FinSegment BuildRequest()
		{
			FinSegment ikupd = new FinSegment("IKUPD", 1);

			// Produktkennung, Version, Lizenzschlüssel
			ikupd.SetStringElement(2, 1, m_sProductCode);
			ikupd.SetStringElement(3, 1, m_sVersion);
			// Without a license, element 4 is left unset, and the bank codes still start at
			// element 5.
			if (m_sLicense != null)
				ikupd.SetStringElement(4, 1, m_sLicense);

			// Bankkennungen:
			int nElement = 5;
			// Each bank code takes the first position of its own element. With codes A and B, A
			// goes to element 5 and B to element 6.
			foreach (string sBankCode in m_vsBankCodes)
			{
				ikupd.SetStringElement(nElement++, 1, sBankCode);
			}
			return ikupd;
		}

		//--------------------------------------------------------------------
		/// <summary>
		/// Verarbeitet das IIUPD-Segment.
		/// </summary>
		//--------------------------------------------------------------------
		internal override bool ParseResponse(FinSegment iiupd)
		{
			if (iiupd.Type != "IIUPD") return false;
			try
			{
				// Update ankündigen
				m_fUpdateAvailable = iiupd.GetBoolElement(2, 1);
				m_sUpdateUrl = iiupd.GetStringElement(3, 1);
				m_sMessage = iiupd.GetStringElement(4, 1);
			}
			catch
			{
				// Any exception while reading ends with false. Fields read before the exception
				// keep their new values.
				return false;
			}
			return true;
		}
	}
}
