/*
 * Holds a buyer's name, license key, street, zip code, city and e-mail, and writes them into one
 * request segment for a fixed service URL, which the base class posts. No reply is expected. Any
 * response segment that does arrive is rejected, and the base Execute then marks the request
 * Failed.
 */
using Galvira.FinTS;

namespace Galvira.BrinoFen
{
	class SMAdrRequest : SMHttpServiceRequest
	{
		private const string ADRURL = "https://services.orderdesk.example/smmf/SMMFOnlineUebServlet";
		private const string ADRTITLE = "Bestellung abschicken";

		private string m_sName;
		private string m_sLicenseKey;
		private string m_sStreet;
		private string m_sZipCode;
		private string m_sCity;
		private string m_sEMail;

		internal SMAdrRequest(string sName, string sLicenseKey, string sStreet,
				string sZipCode, string sCity, string sEMail) : base(ADRURL, ADRTITLE)
		{
			m_sName = sName;
			m_sLicenseKey = sLicenseKey;
			m_sStreet = sStreet;
			m_sZipCode = sZipCode;
			m_sCity = sCity;
			m_sEMail = sEMail;
		}

		internal string Name
		{
			get { return m_sName; }
		}

		internal string LicenseKey
		{
			get { return m_sLicenseKey; }
		}

		internal string Street
		{
			get { return m_sStreet; }
		}

		internal string ZipCode
		{
			get { return m_sZipCode; }
		}

		internal string City
		{
			get { return m_sCity; }
		}

		internal string EMail
		{
			get { return m_sEMail; }
		}

		/// <summary>
		/// Elements 2 to 7 each take one component (index 1) in constructor order, so position
		/// alone tells which value is which; reordering these calls changes what is sent. Execute
		/// sets SegNo to 1 again after this returns.
		/// </summary>
		internal override FinSegment BuildRequest()
		{
			FinSegment aReqSegment = new FinSegment("IKADR", 1);

			aReqSegment.SegNo = 1;
			
			aReqSegment.SetStringElement(2, 1, m_sName);
			aReqSegment.SetStringElement(3, 1, m_sLicenseKey);
			aReqSegment.SetStringElement(4, 1, m_sStreet);
			aReqSegment.SetStringElement(5, 1, m_sZipCode);
			aReqSegment.SetStringElement(6, 1, m_sCity);
			aReqSegment.SetStringElement(7, 1, m_sEMail);

			return aReqSegment;
		}

		/// <summary>
		/// Rejecting every segment means a reply of any kind makes Execute return 10000 with state
		/// Failed. Success needs the client to return no segment and a code below 9000.
		/// </summary>
		internal override bool ParseResponse(FinSegment aRespSegment)
		{
			// No response segment expected:

			return false;
		}
	}
}
