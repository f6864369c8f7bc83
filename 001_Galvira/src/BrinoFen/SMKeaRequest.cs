/*
 * Describes one request to a fixed service. BuildRequest turns a bank code and a product code into
 * an IKKEA segment. ParseResponse fills the result fields from an IIKEA reply. The two inputs are
 * fixed at construction. ServiceID, PinLength, Url, the two flags, both labels and Legend keep
 * their default values until a reply has been parsed. Service URL and title are the constants
 * passed to the base class.
 */
using System;

using Galvira.FinTS;

namespace Galvira.BrinoFen
{
	/// <summary>
	/// MelvoVan-Web-Service-Request für Kontoeröffnung.
	/// </summary>
	internal class SMKeaRequest : SMHttpServiceRequest 
	{
		//--------------------------------------------------------------------
		private const string KEAURL = "https://services.example/ikea/IKEAServlet";
		private const string KEATITLE = "Zugangsdaten abrufen";

		//--------------------------------------------------------------------
		// Members
		//--------------------------------------------------------------------
		private string m_sProductCode;
		private string m_sBankCode;

		/// <summary>
		/// The fields below are written only by ParseResponse; until a successful parse they hold
		/// 0, false or null.
		/// </summary>
		private int m_nServiceID;
		private int m_nPinLength;
		private string m_sUrl;
		private bool m_fCustomerIDNeeded;
		private bool m_fNoUPD;
		private string m_sCustomerIDLabel;
		private string m_sUserIDLabel;
		private string m_sLegend;

		//--------------------------------------------------------------------
		// Konstruktoren/Initialisierung
		//--------------------------------------------------------------------

		//--------------------------------------------------------------------
		internal SMKeaRequest(string sProductCode, string sBankCode) :
			base(KEAURL, KEATITLE)
		{
			m_sProductCode = sProductCode;
			m_sBankCode = sBankCode;
		}

		//--------------------------------------------------------------------
		/// <summary>
		/// Die Produktkennung.
		/// </summary>
		//------------------------------------------------------------------------
		internal string ProductCode
		{
			get {return m_sProductCode;}
		}

		//--------------------------------------------------------------------
		/// <summary>
		/// Die einzureichende Bankkennung.
		/// </summary>
		//------------------------------------------------------------------------
		internal string BankCode
		{
			get {return m_sBankCode;}
		}

		//--------------------------------------------------------------------
		/// <summary>
		/// Das empfangene IIKEA.
		/// </summary>
		//------------------------------------------------------------------------
		internal int ServiceID
		{
			get {return m_nServiceID;}
		}
		internal int PinLength
		{
			get {return m_nPinLength;}
		}
		internal string Url
		{
			get {return m_sUrl;}
		}
		internal bool CustomerIDNeeded
		{
			get {return m_fCustomerIDNeeded;}
		}
		internal bool NoUPD
		{
			get {return m_fNoUPD;}
		}
		internal string CustomerIDLabel
		{
			get {return m_sCustomerIDLabel;}
		}
		internal string UserIDLabel
		{
			get {return m_sUserIDLabel;}
		}
		internal string Legend
		{
			get {return m_sLegend;}
		}

		//--------------------------------------------------------------------
		/// <summary>
		/// Bereitet das IKEA-Segment auf.
		/// </summary>
		//--------------------------------------------------------------------
		internal override FinSegment BuildRequest()
		{
			FinSegment ikea = new FinSegment("IKKEA", 1);
			// The request segment is numbered 1. The bank code goes into the first position of
			// data element 2 and the product code into element 3.
			ikea.SegNo = 1;
			ikea.SetStringElement(2, 1, m_sBankCode);
			ikea.SetStringElement(3, 1, m_sProductCode);
			return ikea;
		}

		//--------------------------------------------------------------------
		/// <summary>
		/// Verarbeitet das IIKEA-Segment.
		/// </summary>
		//--------------------------------------------------------------------
		internal override bool ParseResponse(FinSegment iikea)
		{
			// A reply of any other type is rejected before any field is touched, so earlier values
			// stay intact.
			if (iikea.Type != "IIKEA") return false;

			// Elements are read in order from 2 to 9. If one read throws, the method returns
			// false; fields assigned before the failure keep their new values and the rest keep
			// their old ones.
			try
			{
				// Felder besetzen
				m_nServiceID = iikea.GetIntegerElement(2, 1);
				m_nPinLength = iikea.GetIntegerElement(3, 1);
				m_sUrl = iikea.GetStringElement(4, 1);
				m_fCustomerIDNeeded = iikea.GetBoolElement(5, 1);
				m_fNoUPD = iikea.GetBoolElement(6, 1);
				m_sCustomerIDLabel = iikea.GetStringElement(7, 1);
				m_sUserIDLabel = iikea.GetStringElement(8, 1);
				m_sLegend = iikea.GetStringElement(9, 1);
			}
			catch (Exception)
			{
				return false;
			}
			return true;
		}
	}
}
