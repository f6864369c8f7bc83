/*
 * Base for requests posted to an HTTP service. A subclass builds one segment, Execute numbers it 1
 * and hands it to the client, then passes any reply segment back to the subclass to parse. The
 * outcome is kept in State, which callers read after Execute returns. The target URL comes from
 * the constructor, but an environment variable can move it to another host.
 */
using System;
using Galvira.FinTS;

namespace Galvira.BrinoFen
{
	abstract class SMHttpServiceRequest
	{
		private Uri m_aServiceUrl;
		private string m_sTitle;
		private SMHttpServiceRequestState m_nState;

		internal SMHttpServiceRequest(string sServiceUrl, string sTitle)
		{
			// new Uri throws here if the passed string is not a valid absolute URL.
			m_aServiceUrl = new Uri(sServiceUrl);
			// GALVIRA_SERVICE_URL (e.g. http://127.0.0.1:8090/) sends the request to another host; the path stays.
			string sBaseUrl = Environment.GetEnvironmentVariable("GALVIRA_SERVICE_URL");
			if (sBaseUrl != null)
				m_aServiceUrl = new Uri(new Uri(sBaseUrl), m_aServiceUrl.AbsolutePath);
			m_sTitle = sTitle;
		}

		internal Uri ServiceUrl
		{
			get { return m_aServiceUrl; }
		}

		internal string Title
		{
			get { return m_sTitle; }
		}

		internal SMHttpServiceRequestState State
		{
			get { return m_nState; }
		}

		/// <summary>
		/// Returns the client's code, or 10000 when a reply segment arrives and ParseResponse
		/// rejects it. Codes of 9000 and above mark the request Failed, so 9050 gives Failed and
		/// 3010 gives Success.
		/// </summary>
		internal int Execute(SMHttpServiceClient aClient, out string sRespMessage)
		{
			sRespMessage = null;

			// Build request segment:

			FinSegment aReqSegment = this.BuildRequest();

			aReqSegment.SegNo = 1;	// Service requests always start with segment no. 1

			// Post request segment to service URL:

			FinSegment aRespSegment;

			int nRetCode = aClient.PostSegment(aReqSegment,
					out aRespSegment, out sRespMessage);

			// A null reply skips parsing, so State then depends only on the return code.
			if(aRespSegment != null && !this.ParseResponse(aRespSegment))
			{
				m_nState = SMHttpServiceRequestState.Failed;
				
				return 10000;
			}

			if(nRetCode >= 9000)
				m_nState = SMHttpServiceRequestState.Failed;
			else
				m_nState = SMHttpServiceRequestState.Success;

			return nRetCode;
		}

		internal abstract FinSegment BuildRequest();
		internal abstract bool ParseResponse(FinSegment aRespSegment);
	}
}
