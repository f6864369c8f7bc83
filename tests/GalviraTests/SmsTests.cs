/*
 * Drives the SMS edition's recommend and licence-purchase dialogs and the payment reminder helpers
 * end to end, and checks the results through files and task items. The constructor points
 * GALVIRA_SMS_DIR at a fresh temporary folder and puts a branding, registry key and licence into
 * the application singleton by reflection; Dispose deletes that folder. _Run shows a dialog
 * modally while two WinForms timers on the same message loop feed it steps and close any other
 * form that opens. _Sent then reads back what was sent, sorted by file name.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Galvira.BrinoFen;
using Galvira.FinLicense;
using Galvira.FinModel;
using Galvira.Gosub;
using Galvira.LanteNo;
using InTheHand.PocketOutlook;
using Xunit;

namespace Galvira.Tests
{
	/// <summary>
	/// SMS over the radio stand-in (stubs/Sms: sent SMS land in $GALVIRA_SMS_DIR/sent, files put into
	/// inbox/ arrive as received SMS) and payment reminders over the Pocket Outlook stand-in.
	/// </summary>
	public class SmsTests : IDisposable
	{
		/// <summary>
		/// A new GUID in "N" form gives each test class instance its own folder, and xUnit creates
		/// one instance per test.
		/// </summary>
		private string m_sSmsDir = Path.Combine(Path.GetTempPath(), "GalviraSms" + Guid.NewGuid().ToString("N"));

		/// <summary>
		/// Starts as FinApplication._Run does, with a branding for an SMS edition (NET2, BuySms).
		/// </summary>
		public SmsTests()
		{
			// Set first, so any later read of this variable in the process resolves to the
			// temporary folder.
			Environment.SetEnvironmentVariable("GALVIRA_SMS_DIR", m_sSmsDir);
			// Reads the private static g_aSingleton field; the fields set below change that
			// existing instance instead of creating a new one.
			object aApp = typeof(FinApplication).GetField("g_aSingleton", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
			LanteNoOEM aOEM = new LanteNoOEM();
			string sBranding = Path.Combine(m_sSmsDir, "Branding.xml");
			// The folder must exist before the branding file is written into it, and it is the
			// root that Dispose removes.
			Directory.CreateDirectory(m_sSmsDir);
			File.WriteAllText(sBranding, "<Branding><Brand>Test</Brand><ProductCode>NET2</ProductCode><BuySms>true</BuySms></Branding>");
			aOEM.LoadBranding(sBranding);
			string sRegKeyName = "Software" + @"\" + aOEM.AppPublisher + @"\" + aOEM.AppBaseName;
			// Create followed by Close makes sure the key exists without keeping a handle open.
			GosubRegistryKey.Create(GosubRegistryKey.HKEY_CURRENT_USER, sRegKeyName).Close();
			_Set(aApp, "m_aOEM", aOEM);
			_Set(aApp, "m_sRegKeyName", sRegKeyName);
			_Set(aApp, "m_aLicense", new License(aOEM.OemName, aOEM.Brand));
		}

		public void Dispose()
		{
			// The recursive delete also removes Branding.xml and the sent and inbox folders.
			Directory.Delete(m_sSmsDir, true);
		}

		/// <summary>
		/// Finds only non-public instance fields of the runtime type. A missing field makes
		/// GetField return null, and the chained call then throws NullReferenceException.
		/// </summary>
		private static void _Set(object aObject, string sName, object aValue)
		{
			aObject.GetType().GetField(sName, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(aObject, aValue);
		}

		private static T _Get<T>(object aObject, string sName)
		{
			return (T)aObject.GetType().GetField(sName, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(aObject);
		}

		private static void _Click(Form aForm)
		{
			// Invokes the private click handler with a null sender and empty event args, as a
			// button press would.
			aForm.GetType().GetMethod("ActionButton_Click", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(aForm, new object[] { null, EventArgs.Empty });
		}

		/// <summary>
		/// The sent SMS, oldest first: the address, a line break, the text.
		/// </summary>
		private string[] _Sent()
		{
			string sDir = Path.Combine(m_sSmsDir, "sent");
			// A missing sent folder means nothing has been sent yet, so the result is an empty
			// array. The sort is ordinal and does not depend on the culture.
			string[] vsFiles = Directory.Exists(sDir) ? Directory.GetFiles(sDir) : new string[0];
			Array.Sort(vsFiles, StringComparer.Ordinal);
			return Array.ConvertAll(vsFiles, File.ReadAllText);
		}

		/// <summary>
		/// Shows the dialog; while it is open, runs fStep on its message loop every 100 ms until it
		/// returns true, answers every message box with Yes/OK, and closes the dialog after 20 s.
		/// </summary>
		private static void _Run(Form aForm, Func<bool> fStep, Func<DialogResult> fShowDialog)
		{
			DateTime tEnd = DateTime.Now.AddSeconds(20);
			Timer aSteps = new Timer(), aAnswers = new Timer();
			aSteps.Interval = aAnswers.Interval = 100;
			// Stops itself first, so a slow step or a nested modal loop cannot re-enter it. It
			// restarts only while fStep returns false. Once tEnd has passed, Abort closes the
			// dialog and no further step runs.
			aSteps.Tick += delegate
			{
				aSteps.Stop();
				if (DateTime.Now > tEnd)
					aForm.DialogResult = DialogResult.Abort;
				else if (!fStep())
					aSteps.Start();
			};
			aAnswers.Tick += delegate
			{
				// The last open form is taken as the top one. If it is not the dialog itself,
				// setting Yes closes it, whether it asks Yes/No or only OK.
				Form aBox = Application.OpenForms[Application.OpenForms.Count - 1];
				if (aBox != aForm)
					aBox.DialogResult = DialogResult.Yes;
			};
			aSteps.Start();
			aAnswers.Start();
			// Blocks in the modal loop until the dialog closes; both timers tick inside that loop.
			fShowDialog();
			aSteps.Dispose();
			aAnswers.Dispose();
		}

		[Fact]
		public void RecommendSendsTheSmsToTheFriendsNumber()
		{
			Assert.True(SMBuySms.IsSmsAvailable());
			using (SMTellaFriendForm aForm = new SMTellaFriendForm())
			{
				// A single step: type the number, press the action button, close with OK, and
				// return true so no further step runs.
				_Run(aForm, delegate
				{
					_Get<Control>(aForm, "m_aNumberTextBox").Text = "0170 1234567";
					_Click(aForm);
					aForm.DialogResult = DialogResult.OK;
					return true;
				}, aForm.ShowDialog);
			}
			string[] vsSent = _Sent();
			Assert.Single(vsSent);
			Assert.Equal("0170 1234567\nBrinoFen Mobile: Empfehlung eines Freundes. Download der kostenlosen Testversion hier http://downloads.example/tafsf", vsSent[0]);
		}

		[Fact]
		public void LicenceBySmsSendsQuoteShowsTheRepliedPriceAndSendsTheOrder()
		{
			string sPrice = null;
			using (SMBuySmsForm aForm = new SMBuySmsForm())
			{
				Control aPrice = _Get<Control>(aForm, "m_aPriceTextBox");
				// nStep advances only after a branch has acted. Each later branch returns false
				// without advancing until the previous action shows its effect: first one sent
				// SMS, then a price text that contains MwSt.
				int nStep = 0;
				_Run(aForm, delegate
				{
					if (nStep == 0)
						_Click(aForm);
					else if (nStep == 1 && _Sent().Length == 1)
					{
						// The premium-SMS service is billing: its reply comes from the test.
						string sInbox = Path.Combine(m_sSmsDir, "inbox");
						Directory.CreateDirectory(sInbox);
						// The reply follows the same layout that _Sent reads: the sender on the
						// first line, then the text encoded as Base64 of its UTF-8 bytes.
						string sReply = Convert.ToBase64String(Encoding.UTF8.GetBytes("9,95+ABCD-EFGH+x+73915"));
						File.WriteAllText(Path.Combine(sInbox, ".reply"), "81015\n" + sReply);
						// Written under another name and then renamed, so the file named reply
						// never appears partly written.
						File.Move(Path.Combine(sInbox, ".reply"), Path.Combine(sInbox, "reply"));
					}
					else if (nStep == 2 && aPrice.Text.Contains("MwSt"))
					{
						sPrice = aPrice.Text;
						_Get<Control>(aForm, "m_aOrderPinTextBox").Text = "73915";
						_Click(aForm);
						return true;
					}
					else
						return false;
					nStep++;
					return false;
				}, aForm.ShowDialog);
				// OK shows that the order click closed the dialog before the 20-second Abort.
				Assert.Equal(DialogResult.OK, aForm.DialogResult);
			}
			string[] vsSent = _Sent();
			Assert.Equal(2, vsSent.Length);
			// The first SMS is the quote request: the product code from the branding, a number
			// that may be negative, and 40 lowercase hex digits.
			Assert.Matches(new Regex("^81015\nfreischalten NET2 WM -?[0-9]+ [0-9a-f]{40}$"), vsSent[0]);
			// N2 uses the current culture, so the expected text follows the machine's number
			// format.
			Assert.Equal(9.95m.ToString("N2") + " € inkl. MwSt.", sPrice);
			Assert.Equal("81015\nkauf ABCD-EFGH", vsSent[1]);
		}

		[Fact]
		public void ReminderTaskIsCreatedCompletedAndDeleted()
		{
			AcctPaymt aPaymt = new AcctPaymt();
			// The due date is ten days ahead, so the reminder time expected below, three days
			// earlier at 09:00, still lies in the future.
			aPaymt.Date = DateTime.Today.AddDays(10);
			aPaymt.Flags = AcctPaymtFlags.Reminder;
			aPaymt.Remitt.PaymtPurpose = new string[] { "Miete", "Juni" };
			PocketOutlook.CreateOutlookRemider(aPaymt, "Zahlung an Vermieter");
			// The create call sets OutlookOID, and the task is looked up by this id.
			int nOid = aPaymt.OutlookOID;
			using (OutlookApplication aOutlook = new OutlookApplication())
			{
				Task aTask = (Task)aOutlook.GetItemFromOid(nOid, ItemType.Task);
				Assert.Equal("Zahlung an Vermieter", aTask.Subject);
				Assert.Equal("Miete\r\nJuni", aTask.Body);
				Assert.True(aTask.ReminderSet);
				Assert.Equal(aPaymt.Date.AddDays(-3).AddHours(9), aTask.ReminderTime);
				Assert.False(aTask.Complete);

				PocketOutlook.CompleteOutlookReminder(aPaymt);
				Assert.True(((Task)aOutlook.GetItemFromOid(nOid, ItemType.Task)).Complete);

				PocketOutlook.DeleteOutlookReminder(aPaymt);
				Assert.Null(aOutlook.GetItemFromOid(nOid, ItemType.Task));
				// Deleting the reminder also resets the stored id to 0.
				Assert.Equal(0, aPaymt.OutlookOID);
			}
		}
	}
}
