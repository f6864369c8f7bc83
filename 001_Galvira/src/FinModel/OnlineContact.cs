/*
 * Base for a bank connection. Each internal method wraps a protected On... hook that subclasses
 * implement. Any exception is caught, its message is written to the docket as Critical, and false,
 * Disconnect or null outputs are returned instead. Connect stores the account that SendOrder and
 * the Download calls pass to their hooks, and Disconnect clears it, so those calls belong between
 * the two. The PIN and TAN helpers fetch credentials for subclasses from the saved PIN, a
 * short-lived cache, the model's TAN lists or a prompt shown through the docket.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using Galvira.Swift;
using Galvira.FinTS;

namespace Galvira.FinModel
{
	// Base class of an online connection to a bank.
	internal abstract class OnlineContact
	{
		internal const string TANPROC_ITAN = "iTAN";

		/// <summary>
		/// ParentContacts also leads to the Model whose HasPassword governs PIN saving and TAN list
		/// use.
		/// </summary>
		internal OnlineContact(OnlineContacts aParentContacts, OnlineContactFactory aFactory)
		{
			m_aParentContacts = aParentContacts;
			m_aFactory = aFactory;
		}

		// Abstract properties ----------------------------------------

		internal abstract string ContactName { get; set; }
		internal abstract string BankCode { get; set; }
		internal abstract string UserID { get; set; }
		internal abstract string CustomerID { get; set; }
		internal abstract string Pin { get; set; }
		internal abstract string Internet { get; set; }
		internal abstract OnlineContactProtocol Protocol { get; set; }
		internal abstract int Version { get; set; }
		internal abstract string TanProcedure { get; set; }
		internal abstract OnlineContactSecurityMediaType SecurityMediaType { get; }
		internal abstract string SecurityMediaID { get; }
		internal abstract int MaxStatementHistory { get; }

		// Abstract methods ----------------------------------------

		internal abstract bool SupportsBalance(Acct aAcct);
		internal abstract bool SupportsStatement(Acct aAcct);
		internal abstract bool SupportsStandingOrders(Acct aAcct);
		internal abstract bool SupportsPostdatedRemitts(Acct aAcct);
		internal abstract bool SupportsOrder(Acct aAcct, string sOrderTag);
		internal abstract bool OrderNeedsTAN(string sOrderTag);
		internal abstract int GetSupportedTanProcedures(IList vTanProcIDs, IList vTanProcNames);
		internal abstract string GetOrderParameter(string sOrderTag, string sParameterTag);

		protected abstract void OnSynchronise(IOnlineDocket aDocket, IList vaAcctList);
		protected abstract bool OnConnect(IOnlineDocket aDocket, Acct aAcct);
		protected abstract OnlineContactResult OnSendOrder(IOnlineDocket aDocket, Acct aAcct, Order aOrder);
		protected abstract OnlineContactResult OnDownloadStatement(IOnlineDocket aDocket, Acct aAcct, SwiftDate tFromDate, out SwiftStatement aStatement, out SwiftInterimTransRept aInterimTransRept);
		protected abstract OnlineContactResult OnDownloadBalance(IOnlineDocket aDocket, Acct aAcct, out SwiftBalance aBalance);
		protected abstract OnlineContactResult OnDownloadStandingOrders(IOnlineDocket aDocket, Acct aAcct, out FinSto[] vaStos);
		protected abstract OnlineContactResult OnDownloadRemitts(IOnlineDocket aDocket, Acct aAcct, out FinRemitt[] vaRemitts);
		protected abstract void OnDisconnect(IOnlineDocket aDocket);

		// Properties ----------------------------------------

		internal OnlineContacts ParentContacts
		{
			get { return m_aParentContacts; }
		}

		internal OnlineContactFactory Factory
		{
			get { return m_aFactory; }
		}

		internal OnlineContactState State
		{
			get { return m_nState; }
			set { m_nState = value; }
		}

		/// <summary>
		/// Holds the last Connect result and is reset by Disconnect.
		/// </summary>
		internal bool Connected
		{
			get { return m_fConnected; }
		}

		// Methods ----------------------------------------

		internal bool Synchronise(IOnlineDocket aDocket, IList vaAcctList)
		{
			// True only when OnSynchronise returns without throwing.
			bool fSuccess = false;
			try
			{
				OnSynchronise(aDocket, vaAcctList);
				fSuccess = true;
			}
			catch (Exception x)
			{
				aDocket.Append(OnlineDocketIcon.Critical, x.Message);
			}
			return fSuccess;
		}

		internal bool Connect(IOnlineDocket aDocket, Acct aAcct)
		{
			// The account is stored before OnConnect runs and stays set even if connecting fails,
			// until Disconnect clears it.
			m_aAcct = aAcct;
			bool fConnected = false;
			try
			{
				fConnected = OnConnect(aDocket, aAcct);
			}
			catch (Exception x)
			{
				aDocket.Append(OnlineDocketIcon.Critical, x.Message);
			}
			m_fConnected = fConnected;
			return fConnected;
		}

		internal OnlineContactResult SendOrder(IOnlineDocket aDocket, Order aOrder)
		{
			// Disconnect is both the result when the hook throws and the value that suppresses the
			// execution stamp.
			OnlineContactResult nResult = OnlineContactResult.Disconnect;
			try
			{
				nResult = OnSendOrder(aDocket, m_aAcct, aOrder);
				if (nResult != OnlineContactResult.Disconnect)
				{
					// One DateTime.Now feeds both date and time, so the two cannot straddle
					// midnight.
					DateTime tNow = DateTime.Now;
					aOrder.ExecutedDate = new SwiftDate(tNow);
					aOrder.ExecutedTime = new SwiftTime(tNow);
				}
			}
			catch (Exception x)
			{
				aDocket.Append(OnlineDocketIcon.Critical, x.Message);
			}
			return nResult;
		}

		internal OnlineContactResult DownloadStatement(IOnlineDocket aDocket, SwiftDate tFromDate, out SwiftStatement aStatement, out SwiftInterimTransRept aInterimTransRept)
		{
			OnlineContactResult nResult = OnlineContactResult.Disconnect;
			// The outputs are nulled first, so they are null when the hook throws before assigning
			// them.
			aStatement = null;
			aInterimTransRept = null;
			try
			{
				nResult = OnDownloadStatement(aDocket, m_aAcct, tFromDate, out aStatement, out aInterimTransRept);
			}
			catch (Exception x)
			{
				aDocket.Append(OnlineDocketIcon.Critical, x.Message);
			}
			return nResult;
		}

		internal OnlineContactResult DownloadBalance(IOnlineDocket aDocket, out SwiftBalance aBalance)
		{
			OnlineContactResult nResult = OnlineContactResult.Disconnect;
			// Nulled first for the same reason as in DownloadStatement.
			aBalance = null;
			try
			{
				nResult = OnDownloadBalance(aDocket, m_aAcct, out aBalance);
			}
			catch (Exception x)
			{
				aDocket.Append(OnlineDocketIcon.Critical, x.Message);
			}
			return nResult;
		}

		internal OnlineContactResult DownloadStandingOrders(IOnlineDocket aDocket, out FinSto[] vaStos)
		{
			OnlineContactResult nResult = OnlineContactResult.Disconnect;
			// Nulled first, so a throwing hook leaves no array behind unless it assigned one.
			vaStos = null;
			try
			{
				nResult = OnDownloadStandingOrders(aDocket, m_aAcct, out vaStos);
			}
			catch (Exception x)
			{
				aDocket.Append(OnlineDocketIcon.Critical, x.Message);
			}
			return nResult;
		}

		internal OnlineContactResult DownloadRemitts(IOnlineDocket aDocket, out FinRemitt[] vaRemitts)
		{
			OnlineContactResult nResult = OnlineContactResult.Disconnect;
			// Nulled first, as in the other download wrappers.
			vaRemitts = null;
			try
			{
				nResult = OnDownloadRemitts(aDocket, m_aAcct, out vaRemitts);
			}
			catch (Exception x)
			{
				aDocket.Append(OnlineDocketIcon.Critical, x.Message);
			}
			return nResult;
		}

		internal void Disconnect(IOnlineDocket aDocket)
		{
			try
			{
				// Account and flag are cleared even when OnDisconnect throws, so Connected reads
				// false afterwards in every case.
				OnDisconnect(aDocket);
			}
			catch (Exception x)
			{
				aDocket.Append(OnlineDocketIcon.Critical, x.Message);
			}
			m_aAcct = null;
			m_fConnected = false;
		}

		// PIN and TAN ----------------------------------------

		protected string GetPinForContact(IOnlineDocket aDocket)
		{
			// A PIN saved on the contact wins; otherwise a cached PIN younger than 300000 ms is
			// used; otherwise the user is asked.
			string sPin = this.Pin;
			if (sPin != null)
				return sPin;

			// A cached PIN is kept for five minutes since its last use.
			if (m_sPinCache != null)
			{
				if (Environment.TickCount - m_nPinAge < 300000)
				{
					m_nPinAge = Environment.TickCount;
					return m_sPinCache;
				}
				m_sPinCache = null;
			}

			OnlineCredential aCredential = new OnlineCredential();
			aCredential.Flags = OnlineCredentialFlags.SaveOption;
			aCredential.Caption = Txt.Get("OnlineContact_PinEntry");
			aCredential.Prompt = string.Format(Txt.Get("OnlineContact_PromptPin"), ContactName);
			aCredential.SecretLabel = Txt.Get("OnlineContact_PinLabel");
			aCredential.SaveOption = Txt.Get("OnlineContact_SavePin");
			// The option to save the PIN is offered only when the model has a password.
			if (!m_aParentContacts.ParentModel.HasPassword)
				aCredential.Flags &= ~OnlineCredentialFlags.SaveOption;

			DialogResult nResult = aDocket.GetCredential(aCredential);
			// Cancelling calls Cancel on the docket as well as logging the abort, then returns
			// null.
			if (nResult == DialogResult.Cancel)
			{
				aDocket.Append(OnlineDocketIcon.Info, Txt.Get("OnlineContact_Abort"));
				aDocket.Cancel();
				return null;
			}

			// The entered PIN is cached either way. It is stored on the contact only when the save
			// box was checked; otherwise Pin is set to null.
			m_nPinAge = Environment.TickCount;
			m_sPinCache = aCredential.SecretValue;
			if ((aCredential.Flags & OnlineCredentialFlags.SaveOptionChecked) != 0)
				Pin = aCredential.SecretValue;
			else
				Pin = null;

			return aCredential.SecretValue;
		}

		protected void ClearPinCache()
		{
			// The next GetPinForContact then prompts unless a PIN is saved on the contact.
			m_sPinCache = null;
		}

		protected string ProcureTanForContact(IOnlineDocket aDocket, string sChallenge)
		{
			// Stored TAN lists are used only when the model has a password; otherwise null tells
			// the caller to prompt.
			if (!m_aParentContacts.ParentModel.HasPassword)
				return null;

			// Take the first number in the challenge as the TAN index.
			int nTanIndex = -1;
			// For example, TAN no. 042 please gives index 42, and 7 then 8 gives 7, because
			// parsing stops at the first non-digit after a digit. A challenge with no digit
			// returns null, and a null challenge passes -1 to ProcureTan.
			if (sChallenge != null)
			{
				for (int i = 0; i < sChallenge.Length; i++)
				{
					char ch = sChallenge[i];
					if (ch >= '0' && ch <= '9')
					{
						if (nTanIndex < 0)
							nTanIndex = ch - '0';
						else
							nTanIndex = nTanIndex * 10 + (ch - '0');
					}
					else if (nTanIndex >= 0)
					{
						break;
					}
				}
				if (nTanIndex < 0)
					return null;
			}

			TanInfo aTanInfo = m_aParentContacts.ParentModel.TanLists.ProcureTan(ContactName, nTanIndex);
			// A TAN found in the lists is shown in the docket before it is returned.
			if (aTanInfo != null)
			{
				string sMessage = string.Format(Txt.Get("OnlineContact_UseTan"), aTanInfo.Tan);
				aDocket.Append(OnlineDocketIcon.Info, sMessage);
				return aTanInfo.Tan;
			}
			return null;
		}

		protected string GetTanForContact(IOnlineDocket aDocket)
		{
			// Tries the TAN lists with no challenge first and prompts only when they yield
			// nothing.
			string sTan = ProcureTanForContact(aDocket, null);
			if (sTan != null)
				return sTan;

			OnlineCredential aCredential = new OnlineCredential();
			// TAN input is shown in clear and must have at least one character.
			aCredential.Flags = OnlineCredentialFlags.VisibleInput;
			aCredential.Caption = Txt.Get("OnlineContact_TanEntry");
			aCredential.Prompt = string.Format(Txt.Get("OnlineContact_PromptTan"), ContactName);
			aCredential.SecretLabel = Txt.Get("OnlineContact_TanLabel");
			aCredential.SecretMinLength = 1;

			DialogResult nResult = aDocket.GetCredential(aCredential);
			// Cancelling logs the abort and returns null but, unlike the PIN prompt, does not
			// cancel the docket.
			if (nResult == DialogResult.Cancel)
			{
				aDocket.Append(OnlineDocketIcon.Info, Txt.Get("OnlineContact_Abort"));
				return null;
			}
			return aCredential.SecretValue;
		}

		// Member data ----------------------------------------

		private OnlineContacts m_aParentContacts;
		private OnlineContactFactory m_aFactory;
		private OnlineContactState m_nState;
		/// <summary>
		/// Account of the current connection, passed to every send and download hook.
		/// </summary>
		private Acct m_aAcct;
		private bool m_fConnected;
		private string m_sPinCache;
		/// <summary>
		/// Environment.TickCount at the last caching or use of m_sPinCache.
		/// </summary>
		private int m_nPinAge;
	}
}
