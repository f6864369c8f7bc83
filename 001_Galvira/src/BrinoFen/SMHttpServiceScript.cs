using Galvira.FinModel;

namespace Galvira.BrinoFen
{
	/// <summary>
	/// Onlinescript für die Ausführung von MelvoVan-Web-Service-Abfragen 
	/// auf der Basis von HTTP.
	/// </summary>
	internal class SMHttpServiceScript : OnlineScript
	{
		//--------------------------------------------------------------------
		// Felder
		//--------------------------------------------------------------------
		private SMHttpServiceClient m_aClient;
		private SMHttpServiceRequest m_aRequest;

		//--------------------------------------------------------------------
		// Konstruktoren / Initialisierung
		//--------------------------------------------------------------------

		//--------------------------------------------------------------------
		/// <summary>
		/// Konstruiert (mit Request).
		/// </summary>
		//--------------------------------------------------------------------
		internal SMHttpServiceScript(SMHttpServiceRequest aRequest) :
			base(FinApplication.Model)
		{
			// Each script owns its own client built from the request's service URL.
			m_aClient = new SMHttpServiceClient(aRequest.ServiceUrl);
			m_aRequest = aRequest;
		}

		//--------------------------------------------------------------------
		// Realisierung
		//--------------------------------------------------------------------

		//--------------------------------------------------------------------
		/// <summary>
		/// Ausführung einer MelvoVan-Web-Service-Abfrage.
		/// </summary>
		//--------------------------------------------------------------------
		protected override void Run()
		{
			if (!Docket.ConnectToInternet()) // Cancel im Connect-Dialog?
			{
				return;
			}
			// Checked after connecting because a cancel can arrive through the docket while the
			// connection dialog is open.
			if (Docket.CancelFlag) // Abbruch wegen weitergeleiteter Cancel?
			{
				return;
			}
			// Title ohne Datum/Uhrzeit:
			Docket.Append(OnlineDocketIcon.Info, m_aRequest.Title);

			string sError;
			int nError = m_aRequest.Execute(m_aClient, out sError);
			if (sError != null)
			{
				// Critical entries are appended but the docket is not closed here, so the caller
				// can still evaluate its close state.
				if (nError >= 9000) // Prozeßfehler
				{
					// Prozeßfehler direkt in Pin/Tan-Dialog anzeigen,
					// aber nicht hier schließen (CloseFlag muß ermittelt werden):
					Docket.Append(OnlineDocketIcon.Critical, sError);
				}
				else if (nError >= 3000) 
				{
					Docket.Append(OnlineDocketIcon.Warning, sError);
				}
				else 
				{
					// Codes below 3000 still carry a message, shown with the success icon.
					Docket.Append(OnlineDocketIcon.Success, sError);
				}
			}
		}
	}
}
