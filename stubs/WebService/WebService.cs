// Stands in for the program maker's web service, which can't be had here: the HTTP service SMHttpServiceClient
// posts one FinTS segment to and reads one back. It answers the bank access lookup (IKKEA) from its own table of
// banks, the update check (IKUPD) against the newest version it is configured with, and the licence purchase by
// remittance (IKSMF quote, IKADR order), a billing service: as none is paid here, it refuses both unless started
// with --paid (which only a test passes). Its table is WebService.xml beside the exe, or the path given.
//
//   mono WebService.exe [port [data file]] [--paid]      (port 8090 by default)
//
// It prints "WebService listening on http://127.0.0.1:<port>/" once it accepts requests; the program sends its
// requests there when GALVIRA_SERVICE_URL is set to that address.
using System;
using System.IO;
using System.Net;
using System.Xml;
using Galvira.FinTS;

namespace WebService
{
	public class WebService
	{
		private XmlDocument m_xmlData = new XmlDocument();
		private bool m_fPaid;

		public static int Main(string[] vsArgs)
		{
			bool fPaid = Array.IndexOf(vsArgs, "--paid") >= 0;
			string[] vs = Array.FindAll(vsArgs, s => s != "--paid");
			int nPort = vs.Length > 0 ? Int32.Parse(vs[0]) : 8090;
			string sDataFile = vs.Length > 1 ? vs[1]
				: Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WebService.xml");
			WebService aService = new WebService(sDataFile, fPaid);
			string sPrefix = "http://127.0.0.1:" + nPort + "/";
			HttpListener aListener = new HttpListener();
			aListener.Prefixes.Add(sPrefix);
			aListener.Start();
			Console.WriteLine("WebService listening on " + sPrefix);
			for (;;)
			{
				HttpListenerContext aContext = aListener.GetContext();
				FinSegment aReply;
				try
				{
					aReply = aService.Answer(FinSegment.Read(aContext.Request.InputStream, 100000, true));
				}
				catch (Exception x)
				{
					Console.Error.WriteLine(x);
					aReply = _Status(9010, "Verarbeitung nicht möglich.");
				}
				MemoryStream aBody = new MemoryStream();
				aReply.Write(aBody);
				aContext.Response.ContentType = "application/octet-stream";
				aContext.Response.ContentLength64 = aBody.Length;
				aContext.Response.OutputStream.Write(aBody.GetBuffer(), 0, (int) aBody.Length);
				aContext.Response.Close();
			}
		}

		public WebService(string sDataFile, bool fPaid)
		{
			m_xmlData.Load(sDataFile);
			m_fPaid = fPaid;
		}

		/// <summary>
		/// The one reply segment to a request segment: a data segment, or HIRMS with a status.
		/// </summary>
		public FinSegment Answer(FinSegment aRequest)
		{
			switch (aRequest != null ? aRequest.Type : null)
			{
			case "IKKEA":
				return _Kea(aRequest.GetStringElement(2, 1));
			case "IKUPD":
				return _Upd(aRequest.GetStringElement(3, 1));
			case "IKSMF":
				if (!m_fPaid)
					return _Status(9210, "Kauf per Überweisung abgelehnt: kein Abrechnungsdienst.");
				XmlElement eLicence = (XmlElement) m_xmlData.DocumentElement.SelectSingleNode("Licence");
				return _Reply("IISMF", eLicence.GetAttribute("Price"), eLicence.GetAttribute("Key"),
					eLicence.GetAttribute("ExtraDays"));
			case "IKADR":
				if (!m_fPaid)
					return _Status(9210, "Bestellung abgelehnt: kein Abrechnungsdienst.");
				return _Status(10, "Bestellung entgegengenommen.");
			}
			return _Status(9010, "Auftrag unbekannt.");
		}

		private FinSegment _Kea(string sBankCode)
		{
			foreach (XmlElement eBank in m_xmlData.DocumentElement.SelectNodes("Bank"))
			{
				if (eBank.GetAttribute("Code") == sBankCode)
					return _Reply("IIKEA", eBank.GetAttribute("ServiceID"), eBank.GetAttribute("PinLength"),
						eBank.GetAttribute("Url"), eBank.GetAttribute("CustomerIDNeeded"), eBank.GetAttribute("NoUPD"),
						eBank.GetAttribute("CustomerIDLabel"), eBank.GetAttribute("UserIDLabel"),
						eBank.GetAttribute("Legend"));
			}
			return _Status(9210, "Bankleitzahl " + sBankCode + " unbekannt: keine Zugangsdaten.");
		}

		private FinSegment _Upd(string sVersion)
		{
			XmlElement eUpdate = (XmlElement) m_xmlData.DocumentElement.SelectSingleNode("Update");
			if (new Version(sVersion) >= new Version(eUpdate.GetAttribute("Version")))
				return _Reply("IIUPD", "N");
			return _Reply("IIUPD", "J", eUpdate.GetAttribute("Url"), eUpdate.GetAttribute("Message"));
		}

		/// <summary>
		/// A reply segment with the given values in DEG 2, 3, ...; an empty value is left out.
		/// </summary>
		private static FinSegment _Reply(string sType, params string[] vsValues)
		{
			FinSegment aSegment = new FinSegment(sType, 1);
			aSegment.SegNo = 1;
			for (int i = 0; i < vsValues.Length; i++)
			{
				if (vsValues[i].Length > 0)
					aSegment.SetStringElement(2 + i, 1, vsValues[i]);
			}
			return aSegment;
		}

		private static FinSegment _Status(int nCode, string sText)
		{
			FinSegment aSegment = new FinSegment("HIRMS", 2);
			aSegment.SegNo = 1;
			aSegment.SetStringElement(2, 1, nCode.ToString("D4"));
			aSegment.SetStringElement(2, 3, sText);
			return aSegment;
		}
	}
}
