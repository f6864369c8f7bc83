using System;
using System.Xml;
using System.Windows.Forms;

using Galvira.FinTS;
using Galvira.FinModel;
using Galvira.BrinoFen;

namespace Galvira.LanteNo
{
	//------------------------------------------------------------------------

	/// <summary>
	/// Prüft auf BrinoFen-Software-Updates.
	/// Die jeweiligen Einstellungen werden in der Registry abgelegt.
	/// </summary>
	//------------------------------------------------------------------------
	internal class SMCheckUpdate
	{
		//--------------------------------------------------------------------
		internal SMUpdateFreq UpdateFreq
		{
			// The stored value is the enum's integer written by the setter; a missing entry means
			// every four weeks, and a non-numeric entry makes Int32.Parse throw.
			get	
			{
				string sRegValue = FinApplication.GetRegistryValue("SMUpdateFreq");
				if (sRegValue == null) return SMUpdateFreq.FourWeekly;
				return (SMUpdateFreq)System.Int32.Parse(sRegValue);
			}
			//....................................................................
			set	
			{
				FinApplication.SetRegistryValue("SMUpdateFreq", ((int)value).ToString());
			}
		}

		//--------------------------------------------------------------------
		internal System.DateTime LastUpdateCheck
		{
			get	
			{
				string sRegValue = FinApplication.GetRegistryValue("SMLastUpdateCheck");
				// MinValue when never checked, so the gap to today is huge and the first call
				// always triggers a check.
				if (sRegValue == null) return System.DateTime.MinValue;
				// Reads the XmlConvert string format written by the setter; both sides must keep
				// using XmlConvert.
				return XmlConvert.ToDateTime(sRegValue);
			}
			//....................................................................
			set	
			{
				FinApplication.SetRegistryValue("SMLastUpdateCheck",
					XmlConvert.ToString(value));
			}
		}

		//--------------------------------------------------------------------
		/// <summary>
		/// Prüft, ob eine Abfrage im Rahmen der eingestellten Frequenz
		/// notwendig wird.
		/// </summary>
		//--------------------------------------------------------------------
		internal bool ShallCheckUpdate()
		{
			// Both dates are taken at day precision (Today), so the gap counts whole calendar
			// days: last check on the 1st, today the 8th gives 7 days, enough for Weekly.
			DateTime dLast = LastUpdateCheck;
			DateTime dNow = System.DateTime.Today;
			TimeSpan dGap = dNow - dLast;
			int nGapDays = dGap.Days;

			bool fShall = false;
			// A frequency value outside the three cases leaves fShall false, so no automatic check
			// is ever made for it.
			switch (UpdateFreq)
			{
				case SMUpdateFreq.Daily:
					fShall = nGapDays >= 1;
					break;
				//....................................................................
				case SMUpdateFreq.Weekly:
					fShall = nGapDays >= 7;
					break;
				//....................................................................
				case SMUpdateFreq.FourWeekly:
					fShall = nGapDays >= 28;
					break;
			} // switch
			return fShall;
		}

		//--------------------------------------------------------------------
		/// <summary>
		/// Prüft die Notwendigkeit zur Abfrage, und führt sie gegebenenfalls
		/// durch. Zeigt Information im GUI an.
		/// </summary>
		//--------------------------------------------------------------------
		internal bool CheckUpdate()
		{
			// Returns true when nothing is due, so callers cannot tell a skipped check from a
			// successful one.
			if (!ShallCheckUpdate()) // Heut noch passiert?
				return true;
			return CheckUpdateNow();
		}

		//--------------------------------------------------------------------
		/// <summary>
		/// Führt unbedingt die Abfrage durch und zeigt Information im GUI an.
		/// </summary>
		//--------------------------------------------------------------------
		internal bool CheckUpdateNow()
		{
			// Abfrage ausführen
			SMUpdRequest aUpdRequest = _CreateUpdRequest();
			SMHttpServiceScript aScript = 
				new SMHttpServiceScript(aUpdRequest);

			// Live-Docket anzeigen
			OnlineDocketForm aForm = new OnlineDocketForm();
			// The form is disposed even if Init, RunScript or ShowDialog throws.
			try 
			{
				aForm.Init(aUpdRequest.Title);
				aScript.RunScript(aForm);
				aForm.ShowDialog();
			}
			finally
			{
				aForm.Dispose();
			}
			// The check date is only stored after a successful request, so a failed attempt is
			// repeated on the next start.
			if (aUpdRequest.State != SMHttpServiceRequestState.Success) 
				return false;
		
			LastUpdateCheck = System.DateTime.Today;

			// Ergebnis als Message-Box anzeigen
			string sMessage = GetUpdateMessage(aUpdRequest);
			FinApplication.ShowMessageBox(sMessage);
			return true;
		}

		//--------------------------------------------------------------------
		internal string GetUpdateMessage(SMUpdRequest aUpdRequest)
		{
			// The message text is also returned by CheckUpdateInternal, so both paths produce the
			// same wording.
			string sMessage = "BrinoFen Mobile Update-Information:\r\n\r\n";
			if (aUpdRequest.UpdateAvailable)
			{
				sMessage += "Es liegen neue Updates vor.";
			}
			else 
			{
				sMessage += "Ihre Version ist auf dem aktuellsten Stand. Neue Updates liegen nicht vor.";
			}
			if (aUpdRequest.Message != null)
			{
				sMessage += "\r\n\r\n" + aUpdRequest.Message;
			}
			if (aUpdRequest.UpdateUrl != null)
			{
				sMessage += "\r\n\r\nURL: " + aUpdRequest.UpdateUrl;
			}
			// Frage- oder Ausrufezeichen am Ende durch Punkt ersetzen
			if (sMessage.EndsWith("?") || sMessage.EndsWith("!"))
				sMessage = sMessage.Substring(0, sMessage.Length-1) + ".";
			return sMessage;
		}

		//--------------------------------------------------------------------
		/// <summary>
		/// Realisiert die Web-Service-Abfrage, die automatisch im Hintergrund
		/// laufen kann, und ohne grafische Oberfläche auskommt.
		/// Benutzt ein OnlineDocket für die Fortschrittsanzeige.
		/// </summary>
		//--------------------------------------------------------------------
		internal bool CheckUpdateInternal(IOnlineDocket aDocket, 
			out string sMessage)
		{
			// Stays null on every early return; callers get a message only after a successful
			// request.
			sMessage = null;

			//....................................................................
			// IKUPD-Request bauen
			SMUpdRequest iikupdRequest = _CreateUpdRequest();

			//....................................................................
			// Service vorbereiten:
			SMHttpServiceClient aClient =
				new SMHttpServiceClient(iikupdRequest.ServiceUrl);

			//....................................................................
			// Das Live-Docket zur Statusanzeige verwenden:
			// Erst Internet-Verbindung holen:
			if (!aDocket.ConnectToInternet()) 
				return false; // Cancel im Connect-Dialog?
			// Checked after connecting because a cancel can arrive through the docket while the
			// connection dialog is open.
			if (aDocket.CancelFlag) 
				return false; // Abbruch wegen weitergeleiteter Cancel?

			// Titel ohne Datum/Uhrzeit:
			aDocket.Append(OnlineDocketIcon.Info, iikupdRequest.Title);

			// Abruf durchführen
			string sError;
			int nError = iikupdRequest.Execute(aClient, out sError);
			if (sError != null)
			{
				// Thresholds match SMHttpServiceScript.Run: 9000 and up is critical, 3000 to 8999
				// a warning, below that shown with the success icon.
				if (nError >= 9000) 
				{
					// Prozeßfehler direkt in Pin/Tan-Dialog anzeigen,
					// aber nicht hier schließen (CloseFlag muß ermittelt werden):
					aDocket.Append(OnlineDocketIcon.Critical, sError);
				}
				else if (nError >= 3000) 
				{
					aDocket.Append(OnlineDocketIcon.Warning, sError);
				}
				else 
				{
					aDocket.Append(OnlineDocketIcon.Success, sError);
				}
			}

			//....................................................................
			if (iikupdRequest.State != SMHttpServiceRequestState.Success) 
				return true;
		
			//....................................................................
			// Letzte Frage festhalten
			LastUpdateCheck = System.DateTime.Today;

			// Update-Ankündigungen anzeigen
			if (iikupdRequest.UpdateAvailable)
			{
				aDocket.Append(OnlineDocketIcon.Warning, "Es liegen neue Updates vor.");
			}
			else 
			{
				aDocket.Append(OnlineDocketIcon.Warning, "Ihre Version ist aktuell.");
				aDocket.Append(OnlineDocketIcon.Warning, "Neue Updates liegen nicht vor.");
			}

			// Meldung anzeigen und als Message-Text geben
			if (iikupdRequest.Message != null)
				aDocket.Append(OnlineDocketIcon.Warning, iikupdRequest.Message);

			// Update-URL anzeigen
			if (iikupdRequest.UpdateUrl != null)
				aDocket.Append(OnlineDocketIcon.Warning, "URL: " + iikupdRequest.UpdateUrl);

			// Aufbau des sMessage wie GUI-Aufruf:
			sMessage = GetUpdateMessage(iikupdRequest);

			return true;
		}
	
		//--------------------------------------------------------------------
		//--------------------------------------------------------------------
		private SMUpdRequest _CreateUpdRequest()
		{
			// Produktkennung, Version, Lizenzschlüssel
			SMUpdRequest aUpdRequest = new SMUpdRequest(
				FinApplication.OEM.ProductCode, // #OFFLICENSE
				FinApplication.Assembly.GetName().Version.ToString(),
				FinApplication.License.LicenseKey // #OFFLICENSE
				);
			// Bankleitzahlen aller verbundenen Institute
			foreach (Acct aAcct in FinApplication.Model.Accts.AcctsList)
			{
				// Each account adds one code; AddBankCode ignores repeats, so five accounts at two
				// banks send two codes.
				aUpdRequest.AddBankCode(aAcct.BankCode);
			}
			return aUpdRequest;
		}
	}
}
