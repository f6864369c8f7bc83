/*
 * Runs the program's web service requests against a local service process. The constructor picks a
 * free loopback port, starts WebService.exe under mono on it, waits for its first output line and
 * sets GALVIRA_SERVICE_URL; Dispose clears the variable and kills the process. Each test executes
 * a request through _Run and checks its state, return value and parsed fields for a successful
 * case and a failing one.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Galvira.BrinoFen;
using Galvira.LanteNo;
using Xunit;

namespace GalviraTests
{
	/// <summary>
	/// The program's web service requests against the stand-in (stubs/WebService, built with the solution),
	/// started for each test on a free loopback port; GALVIRA_SERVICE_URL points the requests at it.
	/// </summary>
	public class WebServiceTests : IDisposable
	{
		private Process m_aService;

		public WebServiceTests()
		{
			// Binding port 0 lets the system choose a free port; the listener is stopped at once
			// so the service can bind that port.
			TcpListener aFree = new TcpListener(IPAddress.Loopback, 0);
			aFree.Start();
			int nPort = ((IPEndPoint) aFree.LocalEndpoint).Port;
			aFree.Stop();
			string sExe = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
				"../../../../../stubs/WebService/bin/Debug/net48/WebService.exe"));
			ProcessStartInfo aStart = new ProcessStartInfo("mono", "\"" + sExe + "\" " + nPort);
			aStart.UseShellExecute = false;
			aStart.RedirectStandardOutput = true;
			m_aService = Process.Start(aStart);
			// Reading the first output line blocks until the service reports that it is listening,
			// so no request is sent before startup.
			Assert.StartsWith("WebService listening", m_aService.StandardOutput.ReadLine());
			Environment.SetEnvironmentVariable("GALVIRA_SERVICE_URL", "http://127.0.0.1:" + nPort + "/");
		}

		public void Dispose()
		{
			// The variable is process-wide, so it is cleared before the next test's constructor
			// sets its own port.
			Environment.SetEnvironmentVariable("GALVIRA_SERVICE_URL", null);
			m_aService.Kill();
			m_aService.Dispose();
		}

		private static int _Run(SMHttpServiceRequest aRequest, out string sMessage)
		{
			// The client is built from the request's own ServiceUrl; the call returns a result
			// code and passes the message out.
			return aRequest.Execute(new SMHttpServiceClient(aRequest.ServiceUrl), out sMessage);
		}

		[Fact]
		public void BankAccessLookupFillsInKnownBankAndRefusesUnknown()
		{
			string sMessage;
			SMKeaRequest aKnown = new SMKeaRequest("LN", "12030000");
			Assert.Equal(0, _Run(aKnown, out sMessage));
			Assert.Equal(SMHttpServiceRequestState.Success, aKnown.State);
			Assert.Equal(3, aKnown.ServiceID);
			Assert.Equal("127.0.0.1:3000", aKnown.Url);
			Assert.Equal(5, aKnown.PinLength);
			Assert.False(aKnown.CustomerIDNeeded);
			Assert.Equal("Anmeldename", aKnown.UserIDLabel);

			SMKeaRequest aUnknown = new SMKeaRequest("LN", "99999999");
			// A return of 9000 or more goes with the Failed state here; the message names the
			// unknown bank code, and Url stays null.
			Assert.True(_Run(aUnknown, out sMessage) >= 9000);
			Assert.Equal(SMHttpServiceRequestState.Failed, aUnknown.State);
			Assert.Contains("99999999 unbekannt", sMessage);
			Assert.Null(aUnknown.Url);
		}

		[Fact]
		public void UpdateCheckReportsUpToDateAndUpdateAvailable()
		{
			string sMessage;
			SMUpdRequest aNewest = new SMUpdRequest("LN", "2.0.0.0", null);
			aNewest.AddBankCode("12030000");
			_Run(aNewest, out sMessage);
			Assert.Equal(SMHttpServiceRequestState.Success, aNewest.State);
			Assert.False(aNewest.UpdateAvailable);
			Assert.Contains("auf dem aktuellsten Stand", new SMCheckUpdate().GetUpdateMessage(aNewest));

			SMUpdRequest aOlder = new SMUpdRequest("LN", "1.5.0.0", "KEY");
			_Run(aOlder, out sMessage);
			Assert.Equal(SMHttpServiceRequestState.Success, aOlder.State);
			Assert.True(aOlder.UpdateAvailable);
			Assert.Contains("Es liegen neue Updates vor.", new SMCheckUpdate().GetUpdateMessage(aOlder));
			Assert.Equal("http://127.0.0.1/download/", aOlder.UpdateUrl);
		}

		[Fact]
		public void LicencePurchaseByRemittanceEndsRefused()
		{
			string sMessage;
			SMSmfRequest aQuote = new SMSmfRequest("LN", null, "12030000", "1234567890");
			// Both licence requests are expected to fail, and the failed quote sets no licence
			// key.
			Assert.True(_Run(aQuote, out sMessage) >= 9000);
			Assert.Equal(SMHttpServiceRequestState.Failed, aQuote.State);
			Assert.Null(aQuote.LicenseKey);

			SMAdrRequest aOrder = new SMAdrRequest("Erika Mustermann", "KEY", "Hauptstr. 1", "12345", "Köln", "erika@example.org");
			Assert.True(_Run(aOrder, out sMessage) >= 9000);
			Assert.Equal(SMHttpServiceRequestState.Failed, aOrder.State);
		}
	}
}
