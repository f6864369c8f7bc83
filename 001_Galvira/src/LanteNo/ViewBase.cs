/*
 * Base list view for the main form's views: it holds each view's identity and drives subclasses
 * through protected hooks. The identity is an id, an icon, a name, a help name, and whether the
 * account and new menus apply. ActivateView applies the OEM list colors, runs OnInitComponents and
 * SetupComplete, and parents the view to the controller only on the first activation. On every
 * activation it then resets font and selection and calls OnActivateView followed by OnRefreshView.
 * RefreshView and DeactivateView clear the list around their hooks, and the public forwarding
 * methods call hooks whose defaults do nothing.
 */
using System.Drawing;
using System.Windows.Forms;

using Galvira.FinModel;
using Galvira.Gosub;

namespace Galvira.LanteNo
{
///////////////////////////////////////////////////////////////////////////////

internal class ViewBase : GosubListView
{
    private ViewID     m_nViewID;
    private Icon       m_aViewIcon;
    private string     m_sViewName;
    private string     m_sViewHelpName;
    private bool       m_fAcctMenu;
    private bool       m_fNewMenu;

    /// <summary>
    /// Set by the first ActivateView so that the one-time setup never repeats.
    /// </summary>
    private bool       m_fIsInitialised = false;

    /// <summary>
    /// Assigned in ActivateView; DeactivateView and RefreshView use it, so they need a prior
    /// activation.
    /// </summary>
    protected LanteNoMainForm Controller;
    
///////////////////////////////////////////////////////////////////////////////

protected ViewBase(ViewID nViewID, Icon aViewIcon, string sViewName, string sViewHelpName, bool fAcctMenu, bool fNewMenu)
    {
    m_nViewID       = nViewID;
    m_aViewIcon     = aViewIcon;
    m_sViewName     = sViewName;
    m_sViewHelpName = sViewHelpName;
    m_fAcctMenu     = fAcctMenu;
    m_fNewMenu      = fNewMenu;
    }

///////////////////////////////////////////////////////////////////////////////

internal ViewID ViewID
    {
    get { return m_nViewID; }
    }

internal Icon ViewIcon
    {
    get { return m_aViewIcon; }
    }

internal string ViewName
    {
    get { return m_sViewName; }
    }

internal string ViewHelpName
    {
    get { return m_sViewHelpName; }
    }

internal bool AcctMenu
    {
    get { return m_fAcctMenu; }
    }

internal bool NewMenu
    {
    get { return m_fNewMenu; }
    }
    
internal bool SendReceiveEnabled
    {
    get { return OnSendReceiveEnabled(); }
    }

///////////////////////////////////////////////////////////////////////////////

internal void ActivateView(LanteNoMainForm aController)
    {
    Cursor.Current = Cursors.WaitCursor;
    
    Controller = aController;

    if (!m_fIsInitialised)
        {
        LanteNoOEM aOEM = FinApplication.OEM;
        
        BackColor            = aOEM.ListBackColor;
        AlternateBackColor   = aOEM.ListAlternateBackColor;
        BackGradient         = aOEM.ListGradient;
        ForeColor            = aOEM.ListForeColor;
        SelectedBackColor    = aOEM.ListSelectedBackColor;
        SelectedForeColor    = aOEM.ListSelectedForeColor;
        DividerColor         = aOEM.ListDarkDividerColor;

        Font = FinApplication.Model.Options.RegularFont;

        OnInitComponents(); 

        // Called after OnInitComponents, once the subclass has added its cells and icons.
        SetupComplete();

        Parent = aController;

        m_fIsInitialised = true;
        }

    // Reapplied on every activation, so a changed font option shows the next time the view is
    // activated.
    Font = FinApplication.Model.Options.RegularFont;

    // Selection is reset before the hooks run, so OnRefreshView starts with index -1.
    SelectedIndex = -1;

    OnActivateView();
    OnRefreshView();

    Cursor.Current = Cursors.Default;
    }

internal void DeactivateView()
    {
    OnDeactivateView();

    // The status text is cleared and the rows emptied once the subclass hook has run.
    Controller.SetStatusText(null);
    Clear();
    }

internal void RefreshView()
    {
    // The list is emptied first so OnRefreshView always fills it from nothing; the toolbar is then
    // updated to match.
    Clear();
    
    OnRefreshView();

    Controller.UpdateToolbar();
    }

internal void SelectAcct(Acct aAcct)
    {
    // The account argument is not passed on; overrides such as ViewAcct read the controller's
    // current account.
    OnSelectAcct();
    }

internal void DeselectAcct(Acct aAcct)
    {
    OnDeselectAcct();
    }

internal void New()
    {
    OnNew();
    }

internal void SendReceive()
    {
    OnSendReceive();
    }

///////////////////////////////////////////////////////////////////////////////

protected virtual void OnInitComponents()
    {
    }

protected virtual void OnActivateView()
    {
    }

protected virtual void OnDeactivateView()
    {
    }

protected virtual void OnRefreshView()
    {
    }

protected virtual void OnSelectAcct()
    {
    }

protected virtual void OnDeselectAcct()
    {
    }

protected virtual void OnNew()
    {
    }

protected virtual bool OnSendReceiveEnabled()
    {
    // Send/receive stays disabled unless a view overrides this.
    return false;
    }

protected virtual void OnSendReceive()
    {
    }

///////////////////////////////////////////////////////////////////////////////
} // class

///////////////////////////////////////////////////////////////////////////////
} // namespace
