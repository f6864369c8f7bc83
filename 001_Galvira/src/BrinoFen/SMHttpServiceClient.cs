/*
 * Sends one request segment to a fixed service URL as the body of an HTTP POST and reads a single
 * response segment back from the same exchange. PostSegment returns a result code together with
 * either the response segment or a message text. A normal reply gives 0 and a segment. An HIRMS
 * status reply gives the code of the chosen status. An empty reply or any exception gives 10000.
 * User agent and timeout are set by the constructor and shared by every call.
 */
using System;
using System.IO;
using System.Net;
using Galvira.FinTS;

namespace Galvira.BrinoFen
{
	/// <summary>
	/// HTTP-basierte MelvoVan-Web-Service-Implementierung.
	/// </summary>
	internal class SMHttpServiceClient
	{
		//--------------------------------------------------------------------
		// Felder
		//--------------------------------------------------------------------
		private Uri m_aServiceUrl;
		private string m_sUserAgent;
		private int m_nTimeout;

		//--------------------------------------------------------------------
		// Konstruktoren / Initialisierung
		//--------------------------------------------------------------------

		//--------------------------------------------------------------------
		/// <summary>
		/// Konstruiert mit Service-Url.
		/// </summary>
		//--------------------------------------------------------------------
		internal SMHttpServiceClient(Uri aServiceUrl)
		{
			m_aServiceUrl = aServiceUrl;
			m_sUserAgent = "MobileBankingClient";
			// HttpWebRequest takes the timeout in milliseconds, so each call waits up to 20
			// seconds.
			m_nTimeout = 20000;
		}

		//--------------------------------------------------------------------
		/// <summary>
		/// Führt einen Web-Service-Aufruf-Zyklus durch: POST eines FinSegment,
		/// GET eines FinSegment (oder FinStatusSegment).
		/// </summary>
		//--------------------------------------------------------------------
		internal int PostSegment(FinSegment aReqSegment,
			out FinSegment aRespSegment, out string sRespMessage)
		{
			int nResultCode = 0;
			aRespSegment = null;
			sRespMessage = null;

			// URL-Endpunkt; Response-Stream:
			WebRequest aWebRequest = WebRequest.Create(m_aServiceUrl);
			HttpWebRequest aHttpRequest = (HttpWebRequest)aWebRequest;
			aHttpRequest.Method = "POST";
			aHttpRequest.UserAgent = m_sUserAgent;
			aHttpRequest.ContentType = "application/octet-stream";
			// Each call opens its own connection, and nothing is reused between PostSegment calls.
			aHttpRequest.KeepAlive = false;
			aHttpRequest.Timeout = m_nTimeout;
			aHttpRequest.AllowWriteStreamBuffering = true;

			// Get Response-Stream:
			HttpWebResponse aHttpResponse = null;
			Stream aRequestStream = null;
			Stream aResponseStream = null;

			try 
			{
				// POST-Segment
				aRequestStream = aHttpRequest.GetRequestStream();
				aReqSegment.Write(aRequestStream);
				aRequestStream.Flush();
				// The body is complete and the stream closed before GetResponse is called. The
				// finally block disposes the stream again, which does no harm to a closed stream.
				aRequestStream.Close();

				// Get-Response
				aHttpResponse = (HttpWebResponse)aHttpRequest.GetResponse();
				aResponseStream = aHttpResponse.GetResponseStream();

				// das Response-Segment verarbeiten:
				aRespSegment = FinSegment.Read(aResponseStream, int.MaxValue, true);
				aResponseStream.Close();
				if (aRespSegment == null) 
				{
					sRespMessage = "Keine Antwortdaten";
					nResultCode = 10000;
				}
				if (aRespSegment != null && aRespSegment.Type == "HIRMS") 
				{
					FinStatusSegment aStatSegment = 
						new FinStatusSegment(aRespSegment);
					int nStatIndex = aStatSegment.FindMax(); // Max. Status
					nResultCode = aStatSegment[nStatIndex].Code;
					sRespMessage = aStatSegment.ToString();
					// A status reply reaches the caller only as code and text. Example: if the
					// status picked by FindMax has code 3010, the method returns 3010, the status
					// text, and no segment.
					aRespSegment = null;
				}
			}
			catch (WebException x)
			{
				if (x.Status == WebExceptionStatus.ProtocolError) 
				{
					HttpWebResponse aErrorResponse = 
						(HttpWebResponse)x.Response;
					sRespMessage = string.Format(
						"HTTP Fehler ({0} {1})",
						(int)aErrorResponse.StatusCode,
						aErrorResponse.StatusDescription);
				}
				else 
				{
					sRespMessage = string.Format("Datenübertragungsfehler ({0})", x.Status);
				}
				// Every transport failure, HTTP error statuses included, ends in the same code
				// 10000; only the message text tells them apart.
				nResultCode = 10000; // #WEB-EXCEPTION
				aRespSegment = null;
			}
			catch (Exception x) 
			{
				sRespMessage = string.Format("Unerwarteter Fehler ({0})", x.ToString());
				nResultCode = 10000;
				aRespSegment = null;
			}
			finally 
			{
				if (aRequestStream != null)
					aRequestStream.Dispose();
				if (aResponseStream != null)
					aResponseStream.Dispose();
			}
			return nResultCode;
		}
	}
}
