/*
 * Sends each FinTS message as one HTTP POST and reads the answer from the response body. Connect
 * only stores the address, suffix and filter and marks the service Connected. SendReceive requires
 * that state: it encodes the request through the optional filter, posts it, and decodes the reply
 * through the filter's input side. Disconnect clears the filter and state, so SendReceive fails
 * until Connect runs again.
 */
using System;
using System.IO;
using System.Net;

namespace Galvira.FinTS
{
	/// <summary>
	/// FinTS over HTTPS: every message is POSTed to the address and the reply is the response
	/// body. The filter (base64 for "MIM") codes both directions.
	/// </summary>
	public class FinCommServiceHttp : IFinCommService
	{
		private FinCommServiceState m_nState;
		private string m_sCommAddress;
		private string m_sCommAddressSuffix;
		private IFinFilter m_aFilter;

		public FinCommServiceHttp()
		{
		}

		public FinCommServiceState State
		{
			get { return m_nState; }
		}

		public string CommAddress
		{
			get { return m_sCommAddress; }
		}

		public string CommAddressSuffix
		{
			get { return m_sCommAddressSuffix; }
		}

		/// <summary>
		/// HTTP needs no connection of its own; this keeps the address and the filter and makes
		/// the certificate policy accept only cleanly validated server certificates.
		/// </summary>
		public void Connect(string sCommAddress, string sCommAddressSuffix, IFinFilter aFilter)
		{
			if (sCommAddress == null)
				throw new ArgumentNullException();
			if (sCommAddress.Length == 0)
				throw new ArgumentOutOfRangeException();
			if (m_nState == FinCommServiceState.Connected)
				throw new InvalidOperationException("CommService instance is already connected.");

			// ServicePointManager.CertificatePolicy is process-wide, so this policy also governs
			// every other web request in the process.
			ServicePointManager.CertificatePolicy = FinCommServiceHttpCertificatePolicy.Singleton;

			m_sCommAddress = sCommAddress;
			m_sCommAddressSuffix = sCommAddressSuffix;
			m_aFilter = aFilter;
			m_nState = FinCommServiceState.Connected;
		}

		public void Disconnect()
		{
			m_nState = FinCommServiceState.Disconnected;
			m_aFilter = null;
		}

		public FinMessageBuffer SendReceive(FinMessageBuffer aReqBuf, int nTimeout)
		{
			if (aReqBuf == null)
				throw new ArgumentNullException();
			if (nTimeout < 0)
				throw new ArgumentOutOfRangeException();
			if (m_nState != FinCommServiceState.Connected)
				throw new InvalidOperationException("There is no established connection.");

			try
			{
				// The body is built in memory first so that ContentLength is known before the
				// request stream opens.
				MemoryStream aBody = new MemoryStream();
				Stream aOutputStream = (m_aFilter != null) ? m_aFilter.OutputFilter(aBody) : aBody;
				aReqBuf.Write(aOutputStream);
				// Flush pushes out bytes the filter may still be holding, so aBody holds the whole
				// encoded message.
				aOutputStream.Flush();

				HttpWebRequest aRequest = (HttpWebRequest)WebRequest.Create(m_sCommAddress);
				aRequest.Method = "POST";
				aRequest.ContentType = "text/plain";
				// Both timeouts are in milliseconds and take the same value, so connecting and
				// each stream read get the full time.
				aRequest.Timeout = nTimeout;
				aRequest.ReadWriteTimeout = nTimeout;
				aRequest.ContentLength = aBody.Length;
				using (Stream aRequestStream = aRequest.GetRequestStream())
				{
					// GetBuffer may return a longer array than the data, so only Length bytes are
					// sent.
					aRequestStream.Write(aBody.GetBuffer(), 0, (int)aBody.Length);
				}

				using (WebResponse aResponse = aRequest.GetResponse())
				{
					Stream aInputStream = aResponse.GetResponseStream();
					if (m_aFilter != null)
						aInputStream = m_aFilter.InputFilter(aInputStream);
					return FinMessageBuffer.Read(aInputStream);
				}
			}
			catch (WebException x)
			{
				// Only the Timeout status maps to Timeout; every other web failure, including an
				// HTTP error reply, becomes ProtocolError.
				throw new FinCommServiceException((x.Status == WebExceptionStatus.Timeout) ?
					FinCommServiceExceptionCode.Timeout : FinCommServiceExceptionCode.ProtocolError,
					"HTTP Error", x);
			}
			catch (IOException x)
			{
				throw new FinCommServiceException(FinCommServiceExceptionCode.ProtocolError, "I/O Error", x);
			}
		}
	}
}
