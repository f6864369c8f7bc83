/*
 * Shows the progress of an online run as a list of icon-tagged messages, and acts as the
 * IOnlineDocket that the running script calls. Append, Finish, ConnectToInternet,
 * DisconnectFromInternet and GetCredential first store their arguments in fields. They then Invoke
 * a prebuilt handler, so the work runs on the form's thread and results come back through fields
 * once Invoke returns. Init resets state, clears the list and starts the wait animation. Finish
 * saves the collected trace text, and the severest icon seen decides whether the dialog closes
 * itself or waits for the user's OK.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Text;
using System.Diagnostics;
using System.Threading;
using System.ComponentModel;

using Galvira.Swift;
using Galvira.Gosub;
using Galvira.FinModel;

namespace Galvira.LanteNo
{
/// <summary>
/// Zeigt den Fortschritt von Online-Aktionen an.
/// </summary>
////////////////////////////////////////////////////////////////////////

internal class OnlineDocketForm : LayoutForm, IOnlineDocket
{
	/// <summary>
	/// Images are added in _InitComponents in the order Success, Info, Warning, Critical. An item's
	/// ImageIndex is the numeric value of its OnlineDocketIcon, so that order has to match the
	/// enum.
	/// </summary>
	private ImageList m_aImageList;
	private Icon m_aSuccessIcon;
	private Icon m_aInfoIcon;
	private Icon m_aWarningIcon;
	private Icon m_aCriticalIcon;

	private GosubTextHeader m_aTextHeader;
	private GosubAnimation m_aWaitCursorAnimation;
	private ListView m_aListView;

	private MainMenu m_aMainMenu;
	private MenuItem m_aOKMenuItem;
	private MenuItem m_aCancelMenuItem;

	private SecretCredentialForm m_aSecretForm;
	private GosubConnMgr m_aConnMgr;

	/// <summary>
	/// The handlers below are built once in the constructor and reused for every Invoke. Invoke
	/// passes them no parameters, so the fields between them carry arguments in and results out.
	/// </summary>
	private EventHandler m_aAppendEventHandler;
	private OnlineDocketIcon m_nAppendScriptIcon;
	private String m_sAppendScriptText;
	private EventHandler m_aFinishEventHandler;
	private EventHandler m_aGetSecretEventHandler;
	private DialogResult m_nGetSecretResult;
	private OnlineCredential m_aGetSecretCredential;
	private EventHandler m_aConnectEventHandler;
	private EventHandler m_aDisconnectEventHandler;

	/// <summary>
	/// Set by Delegate_Connect on the form's thread and read by ConnectToInternet after its Invoke
	/// returns.
	/// </summary>
	private bool m_fHaveConnection;
	/// <summary>
	/// Set by _Cancel, which runs for the Cancel menu item, a dial-up cancelled by the connection
	/// manager, or the script itself. The script polls it through CancelFlag, and the connect loop
	/// checks it between status polls.
	/// </summary>
	private bool m_fCancelFlag;
	private StringBuilder m_sTrace;
	
	private OnlineDocketState m_nState;
	/// <summary>
	/// Severest icon appended since Init, compared in the enum's numeric order. Delegate_Finish
	/// uses it to decide whether the dialog closes by itself.
	/// </summary>
	private OnlineDocketIcon m_nWorstIcon;

	// Konstruktor
	//////////////////////////////////////////////////////////////////////

	/// <summary>
	/// Konstruktor
	/// </summary>
	
	internal OnlineDocketForm() : base(false)
	{
		m_nWorstIcon = OnlineDocketIcon.None;

		m_aAppendEventHandler = new System.EventHandler(Delegate_Append);
		m_aFinishEventHandler = new System.EventHandler(Delegate_Finish);
		m_aGetSecretEventHandler = new System.EventHandler(Delegate_GetSecret);
		m_aConnectEventHandler = new System.EventHandler(Delegate_Connect);
		m_aDisconnectEventHandler = new System.EventHandler(Delegate_Disconnect);
		
		// Starts with room for 10000 characters. Init and Delegate_Finish set the length back to
		// zero, so the same buffer serves every run.
		m_sTrace = new StringBuilder(10000); // das ist der Trace-Puffer

		_InitComponents();
	}

	/////////////////////////////////////////////////////////////////////
	/// <summary>
	/// Vorbereiten.
	/// </summary>
	
	internal void Init(String sCaption)
	{
		// The script's Invoke calls may come before ShowDialog, and a closed dialog has lost its
		// window handle (Mono).
		if (!IsHandleCreated) CreateHandle();
		// While the state is Running, OnClosing refuses to close the form; Finish switches it.
		m_nState = OnlineDocketState.Running;
		m_nWorstIcon = OnlineDocketIcon.None;

		GosubSIP.Hide();

		m_fCancelFlag = false;
		m_sTrace.Length = 0;
		m_aListView.Items.Clear();

		m_aWaitCursorAnimation.ImageIndex = 0;
		m_aWaitCursorAnimation.Visible = true;
		m_aWaitCursorAnimation.Start();
		// The close box stays hidden while running. Delegate_Finish shows it again only when the
		// user has to confirm the result.
		base.ControlBox = false;

		// Only Cancel is usable while running. Delegate_Finish swaps the two when it leaves the
		// dialog open.
		m_aOKMenuItem.Enabled = false;
		m_aCancelMenuItem.Enabled = true;

		m_aTextHeader.Text = sCaption;
	}

	/////////////////////////////////////////////////////////////////////

	protected override void Dispose(bool fDisposing)
	{
		if (fDisposing)
		{
			// The credential form is created lazily by _GetSecretForm and reused across calls, so
			// it is disposed only here.
			if (m_aSecretForm != null)
			{
				m_aSecretForm.Dispose();
				m_aSecretForm = null;
			}
		}
		base.Dispose(fDisposing);
	}

	/////////////////////////////////////////////////////////////////////

	// Interface IOnlineDocket /////////////////////////////////////////

	bool IOnlineDocket.CancelFlag
	{
		get { return m_fCancelFlag; }
	}

	//////////////////////////////////////////////////////////////////////

	void IOnlineDocket.Cancel()
	{
		_Cancel();
	}

	//////////////////////////////////////////////////////////////////////

	void IOnlineDocket.Append
	(
		OnlineDocketIcon nScriptIcon, 
		String sScriptText
	)
	{
		// Invoke blocks until Delegate_Append has run on the form's thread, so both fields are
		// consumed before this method returns.
		m_nAppendScriptIcon = nScriptIcon;
		m_sAppendScriptText = sScriptText;
		this.Invoke(m_aAppendEventHandler);
	}

	//////////////////////////////////////////////////////////////////////

	void IOnlineDocket.Finish()
	{
		// The state is set before the Invoke. When Delegate_Finish then sets DialogResult and the
		// form starts closing, OnClosing no longer sees Running and lets it close.
		m_nState = OnlineDocketState.Finished;
		this.Invoke(m_aFinishEventHandler);
	}

	//////////////////////////////////////////////////////////////////////

	void IOnlineDocket.TraceAppend
	(
		String sText
	)
	{
		// Trace text goes straight into the buffer on the caller's thread, without Invoke.
		// Delegate_Finish saves and empties it.
		m_sTrace.Append(sText);
	}

	//////////////////////////////////////////////////////////////////////

	void IOnlineDocket.TraceAppendLine
	(
		String sText
	)
	{
		m_sTrace.Append(sText);
		// Each traced line ends with CR LF.
		m_sTrace.Append("\r\n");
	}

	//////////////////////////////////////////////////////////////////////

	bool IOnlineDocket.ConnectToInternet()
	{
		// Delegate_Connect sets m_fHaveConnection on the form's thread; its value is read only
		// after Invoke has returned.
		this.Invoke(m_aConnectEventHandler);
		return m_fHaveConnection;
	}

	//////////////////////////////////////////////////////////////////////

	void IOnlineDocket.DisconnectFromInternet()
	{
		this.Invoke(m_aDisconnectEventHandler);
	}

	//////////////////////////////////////////////////////////////////////

	DialogResult IOnlineDocket.GetCredential(OnlineCredential aCredential)
	{
		// The credential goes in through m_aGetSecretCredential and the dialog result comes back
		// through m_nGetSecretResult. The credential reference is cleared again once Invoke
		// returns.
		m_nGetSecretResult = DialogResult.None;
		m_aGetSecretCredential = aCredential;
		this.Invoke(m_aGetSecretEventHandler);
		m_aGetSecretCredential = null;
		return m_nGetSecretResult;
	}

	// Eventhandler ////////////////////////////////////////////////////

	/////////////////////////////////////////////////////////////////////

	private void Delegate_Append
	(
		Object sender, 
		EventArgs e
	)
	{
		// Aufgabe ist mit Eventhandler delegiert worden.
		_DelegateAppendItem(m_nAppendScriptIcon, m_sAppendScriptText);
	}

	/////////////////////////////////////////////////////////////////////

	private void Delegate_Finish
	(
		Object sender, 
		EventArgs e
	)
	{
		// Releases any connection request made by Delegate_Connect before the run ends.
		// Delegate_Disconnect does nothing if no connection manager was ever created, as when
		// AutoDial has always been off.
		Delegate_Disconnect(sender, e);

		m_aWaitCursorAnimation.Stop();
		m_aWaitCursorAnimation.Visible = false;

		// The whole buffer is handed to the logging model as one trace and then emptied.
		FinApplication.Model.Logging.SaveTrace(m_sTrace.ToString());
		m_sTrace.Length = 0;

		// Any icon ranking above Info, such as a Critical from a failed connection, keeps the
		// dialog open. It adds a close hint, enables the close box and OK, and disables Cancel, so
		// the user can read the list. Otherwise setting DialogResult closes the dialog at once.
		if (m_nWorstIcon > OnlineDocketIcon.Info)
		{
			_DelegateAppendItem(OnlineDocketIcon.Info, Txt.Get("DocketForm_Close"));

			base.ControlBox = true;
			m_aOKMenuItem.Enabled = true;
			m_aCancelMenuItem.Enabled = false;
		}
		else
		{
			this.DialogResult = DialogResult.OK;
		}
	}

	/////////////////////////////////////////////////////////////////////

	private void Delegate_GetSecret
	(
		Object sender, 
		EventArgs e
	)
	{
		// The animation pauses while the modal credential form is up and restarts after it
		// returns.
		m_aWaitCursorAnimation.Stop();

		SecretCredentialForm aSecretForm = _GetSecretForm();
		m_nGetSecretResult = aSecretForm.GetCredential(m_aGetSecretCredential);
		
		m_aWaitCursorAnimation.Start();

		GosubSIP.Hide(); // Sicherstellen, dass die Soft-SIP nicht eingeblendet bleibt.
	}

	/////////////////////////////////////////////////////////////////////

	private void Delegate_Connect(Object sender, EventArgs e)
	{
		// In that case m_aConnMgr is not created here, so Delegate_Disconnect later does nothing
		// unless an earlier call already created a manager.
		if (FinApplication.Model.Options.AutoDial == false)
		{
			// Wenn der Nutzer selbst mit der GRPS-Verbindung hantieren will, 
			// tun wir nichts.

			m_fHaveConnection = true;
			return;
		}

		if (m_aConnMgr == null)
		{
			m_aConnMgr = new GosubConnMgr();
		}

		// An existing connection is used as it is; dialing runs only when the manager reports
		// none.
		m_fHaveConnection = m_aConnMgr.HaveConnection;

		if (m_fHaveConnection == false)
		{
			_DelegateAppendItem(OnlineDocketIcon.Info, Txt.Get("DocketForm_Connect"));

			Boolean fStarted = m_aConnMgr.EstablishConnection
			(
				GosubConnMgrPriority.High,
				false, // fForceNetworkConnection
				false  // this.Poll
			);

			// If the request could not even be started, -1 goes into the message in place of a
			// status code. The method then returns with m_fHaveConnection still false.
			if (fStarted == false)
			{
				String sScript = String.Format(Txt.Get("DocketForm_NoConnection"), -1);
				_DelegateAppendItem(OnlineDocketIcon.Critical, sScript);
				return;
			}

			GosubConnMgrStatus nStatus = m_aConnMgr.Status;
			// Polls once a second while the manager is connecting or waiting. Application.DoEvents
			// lets the form process input between polls, which is how a tap on Cancel can set
			// m_fCancelFlag and end the loop. Because the thread sleeps in between, the form
			// reacts at most about once a second.
			while	(
						(nStatus == GosubConnMgrStatus.Connecting) 
					||	(nStatus == GosubConnMgrStatus.WaitingConnection)
					)
			{
				if (m_fCancelFlag)
				{
					break;
				}
				Application.DoEvents();
				Thread.Sleep(1000);
				nStatus = m_aConnMgr.Status;
			} 

			// A cancel by the user releases the request and returns with m_fHaveConnection false.
			if (m_fCancelFlag)
			{
				_DelegateAppendItem(OnlineDocketIcon.Info, Txt.Get("DocketForm_Abort"));
				m_aConnMgr.ReleaseConnection();
				return;
			}

			// Only ConnectionSuccessful sets m_fHaveConnection. A cancel reported by the manager
			// also raises the cancel flag so the script stops. Any other status is shown as
			// critical, with its numeric value in the message.
			switch (nStatus)
			{
				case GosubConnMgrStatus.ConnectionSuccessful:
				{
					m_fHaveConnection = true;
					break;
				}

				case GosubConnMgrStatus.ConnectionCancelled:
				case GosubConnMgrStatus.WaitingConnectionAbort:
				{
					_DelegateAppendItem(OnlineDocketIcon.Info, Txt.Get("DocketForm_Abort"));
					_Cancel();
					break;
				}	

				default:
				{
					String sScript = String.Format(Txt.Get("DocketForm_NoConnection"), (int)nStatus);
					_DelegateAppendItem(OnlineDocketIcon.Critical, sScript);
					break;
				}

			}
		}

		// Reached after dialing ended in a final status, or when a connection already existed.
		// Every outcome except success releases the request.
		if (m_fHaveConnection == false)
		{
			m_aConnMgr.ReleaseConnection();
		}
	}

	/////////////////////////////////////////////////////////////////////

	private void Delegate_Disconnect(Object sender, EventArgs e)
	{
		// Acts only when Delegate_Connect has created a manager. It then logs a disconnect line in
		// the list before releasing.
		if (m_aConnMgr != null)
		{
			_DelegateAppendItem(OnlineDocketIcon.Info, Txt.Get("DocketForm_Disconnect"));
			m_aConnMgr.ReleaseConnection(1);
		}
	}

	/////////////////////////////////////////////////////////////////////

	private void OKMenuItem_Click
	(
		Object sender, 
		EventArgs oArgs
	)
	{
		// OK closes only after Finish has set the state; until then the item is also disabled.
		if (m_nState == OnlineDocketState.Finished)
		{
			this.DialogResult = DialogResult.OK;
		}
	}

	/////////////////////////////////////////////////////////////////////

	private void CancelMenuItem_Click
	(
		Object sender, 
		EventArgs oArgs
	)
	{
		_Cancel();
	}

	// LayoutForm-Overrides ////////////////////////////////////////////

	/////////////////////////////////////////////////////////////////////

	protected override void OnActivated(EventArgs e)
	{
		FinApplication.Controller.KeepAlive();
		GosubSIP.Hide();

		base.OnActivated(e);
	}
	
	/////////////////////////////////////////////////////////////////////

	protected override void OnGotFocus(EventArgs e)
	{
		// While the credential form is shown, focus is passed to it so the docket does not take
		// input away from it; otherwise focus goes to the list.
		if	(
				(m_aSecretForm != null) 
			&&	(m_aSecretForm.Visible)
			)
		{
			m_aSecretForm.Focus();
		}
		else
		{
			// Listview
			m_aListView.Focus();
		}

		base.OnGotFocus(e);
	}

	/////////////////////////////////////////////////////////////////////

	protected override void OnClosing(CancelEventArgs e)
	{
		base.OnClosing (e);
	
		if (m_nState == OnlineDocketState.Running)
		{
			// Das Pocket Outlook Kontextmenü greift hier ein und beendet
			// ohne DialogResult-OK-Rückgabewert die Form. Deshalb verbieten
			// wir die Beendigung solange die Verarbeitug noch läuft.
			// Ich habe getestet, ob das der letze Handler ist, der das 
			// Schließen überhaupt noch stoppen kann und er ist es leider 
			// nicht.

			e.Cancel = true;
		}
	}

	/////////////////////////////////////////////////////////////////////

	protected override void OnClosed(EventArgs e)
	{
		base.OnClosed(e);
		// Stays Closed until the next Init sets Running again.
		m_nState = OnlineDocketState.Closed;
	}

	// private Methoden ================================================

	/////////////////////////////////////////////////////////////////////

	private void _Cancel()
	{
		// The flag only signals, so the script and the connect loop must check it. Disabling the
		// item keeps a second cancel from being requested.
		m_fCancelFlag = true;
		m_aCancelMenuItem.Enabled = false;
	}

	/////////////////////////////////////////////////////////////////////

	private void _DelegateAppendItem
	(
		OnlineDocketIcon nAppendScriptIcon, 
		String sAppendScriptText
	)
	{
		// Keeps the severest icon so far; for example, Info, then Critical, then Info leaves
		// Critical.
		if (nAppendScriptIcon > m_nWorstIcon)
		{
			m_nWorstIcon = nAppendScriptIcon;
		}

		ListViewItem aListViewItem = new ListViewItem();
		// The image index equals the icon's numeric value, matching the image list order.
		aListViewItem.ImageIndex = (int)nAppendScriptIcon;
		aListViewItem.Text = sAppendScriptText;

		m_aListView.Items.Add(aListViewItem);
		m_aListView.Columns[0].Width = -1; // damit Item komplett lesbar
		// Scrolls so the newest entry is always in view.
		m_aListView.EnsureVisible(m_aListView.Items.Count-1);
	}

	/////////////////////////////////////////////////////////////////////

	private void _InitComponents()
	{
		m_aTextHeader = new GosubTextHeader();
		m_aWaitCursorAnimation = new GosubAnimation();
		m_aImageList = new ImageList();
		m_aListView = new ListView();

		// MainMenu
		m_aMainMenu = new MainMenu();
		m_aOKMenuItem = new MenuItem();
		m_aCancelMenuItem = new MenuItem();
		m_aOKMenuItem.Text = Txt.Get("OK");
		m_aCancelMenuItem.Text = Txt.Get("Cancel");
		m_aMainMenu.MenuItems.Add(m_aOKMenuItem);
		m_aMainMenu.MenuItems.Add(m_aCancelMenuItem);
		
		// The order in which these icons are added to the image list below fixes each severity's
		// ImageIndex.
		m_aSuccessIcon = new Icon(FinApplication.GetResourceStream("Images.Success.ico"));
		m_aInfoIcon = new Icon(FinApplication.GetResourceStream("Images.Info.ico"));
		m_aWarningIcon = new Icon(FinApplication.GetResourceStream("Images.Warning.ico"));
		m_aCriticalIcon = new Icon(FinApplication.GetResourceStream("Images.Critical.ico"));

		m_aImageList.Images.Add(m_aSuccessIcon);
		m_aImageList.Images.Add(m_aInfoIcon);
		m_aImageList.Images.Add(m_aWarningIcon);
		m_aImageList.Images.Add(m_aCriticalIcon);

		base.MinimizeBox = false;
		this.Text = FinApplication.Caption;
		this.Font = GosubShell.RegularFont;
		base.Menu = m_aMainMenu;
		
		Color cBack = Color.FromArgb(240, 240, 240);

		// The 48-pixel right margin leaves room for the 32-pixel animation, which OnLayout places
		// 40 pixels from the right edge inside the header.
		m_aTextHeader.RightMargin = 48;
		m_aTextHeader.BackColor = cBack;

		m_aWaitCursorAnimation.Image = FinApplication.OEM.WaitCursorAnim;
		m_aWaitCursorAnimation.ImageWidth = 32;
		// The animation runs 16 frames, each 32 pixels wide, one every 100 ms, so a full cycle
		// takes 16 × 100 ms = 1.6 s.
		m_aWaitCursorAnimation.ImageCount = 16;
		m_aWaitCursorAnimation.BackColor = cBack;
		m_aWaitCursorAnimation.FrameInterval = 100; // 100 ms
		
		m_aListView.Font = GosubShell.RegularFont;
		m_aListView.FullRowSelect = true;
		m_aListView.HeaderStyle = ColumnHeaderStyle.None;
		m_aListView.View = View.Details;
		m_aListView.SmallImageList = m_aImageList;
		// A single headerless column; _DelegateAppendItem resizes it to fit its content after each
		// add.
		m_aListView.Columns.Add("", -2, HorizontalAlignment.Left);
		
		m_aTextHeader.Parent = this;
		m_aListView.Parent = this;
		m_aWaitCursorAnimation.Parent = m_aTextHeader; // halt immer NEBEN dem Label

		m_aOKMenuItem.Click += new EventHandler(OKMenuItem_Click);
		m_aCancelMenuItem.Click += new EventHandler(CancelMenuItem_Click);
	}

	/////////////////////////////////////////////////////////////////////

	internal override void OnLayout(int nWidth, int nHeight)
	{
		// The header takes the top 40 pixels and the list fills the rest with 8-pixel margins. For
		// example, 240 by 268 gives the list (8, 48, 224, 212) and puts the animation at (200, 4)
		// inside the header.
		int nHeaderSpace = 40;

		m_aTextHeader.Bounds = new Rectangle(0, 0, nWidth, nHeaderSpace);

		m_aWaitCursorAnimation.Bounds = new Rectangle(nWidth-40, 4, 32, 32);

		m_aListView.Bounds = new Rectangle(8, nHeaderSpace+8, nWidth-16, nHeight-nHeaderSpace-16);
	}
	
	/////////////////////////////////////////////////////////////////////

	/// <summary>
	/// Die Dialógform
	/// </summary>
	private SecretCredentialForm _GetSecretForm()
	{
		// Created on first use and kept for later credential requests; Dispose releases it.
		if (m_aSecretForm == null)
		{
			m_aSecretForm = new SecretCredentialForm();
		}
		return m_aSecretForm;		
	}

	// Lokale Typen /////////////////////////////////////////////////

	/// <summary>
	/// Zustand der Ausführung
	/// </summary>

	enum OnlineDocketState
	{
		/// <summary>
		/// Null before the first Init, Running from Init until Finish, Finished until the form has
		/// closed, then Closed.
		/// </summary>
		Null, Running, Finished, Closed
	}
}	
}
