using System;
using System.Windows.Forms;
using System.Drawing;

using Microsoft.WindowsCE.Forms;

/// <summary>
/// Base form that recomputes child layout only when the usable client size changes or a relayout
/// was requested, and optionally shrinks that size to the area left visible by the on-screen
/// keyboard.
/// </summary>
internal abstract class LayoutForm : Form
{
    #region Declarations

    private int m_nLayoutSuspendCount;
    private int m_nLayoutWidth, m_nLayoutHeight;

    private bool m_fMustLayout;

    private InputPanel m_aInputPanel;
    private EventHandler m_aInputPanelEventHandler;

    #endregion

    #region Constructor

    /// <summary>
    /// With fFollowSIP false no input panel is created, so layout always uses the form's own client
    /// size.
    /// </summary>
    internal LayoutForm(bool fFollowSIP)
    {
        if (fFollowSIP)
        {
            m_aInputPanel = new InputPanel();
            m_aInputPanelEventHandler = new EventHandler(InputPanel_EnabledChanged);
        }
    }

    internal LayoutForm() : this(false)
    {
    }

    #endregion

    #region Protected methods

    internal abstract void OnLayout(int nWidth, int nHeight);

    protected override void Dispose(bool fDisposing)
    {
        if (fDisposing)
        {
            if (m_aInputPanel != null)
            {
                m_aInputPanel.Dispose();
                m_aInputPanel = null;
            }
        }

        base.Dispose(fDisposing);
    }

    #endregion

    #region Internal methods

    /// <summary>
    /// Calls nest: layout stays suspended until every SuspendLayout has been matched by a
    /// ResumeLayout.
    /// </summary>
    internal void SuspendLayout()
    {
        m_nLayoutSuspendCount++;
    }

    internal void ResumeLayout()
    {
        m_nLayoutSuspendCount--;
        _CheckLayout();
    }

    /// <summary>
    /// Forces OnLayout on the next check even if the size has not changed.
    /// </summary>
    internal void Layout()
    {
        m_fMustLayout = true;
        _CheckLayout();
    }

    #endregion

    #region Private methods

    private void InputPanel_EnabledChanged(object sender, EventArgs e)
    {
        _CheckLayout();
    }

    protected override void OnResize(EventArgs e)
    {
        // Resize events that arrive while the form is hidden do not trigger layout; OnActivated
        // catches up once it is shown.
        if (Visible)
            _CheckLayout();
        base.OnResize(e);
    }

    protected override void OnVisibleChanged(EventArgs e)
    {
        // Without a window manager (Xvfb) a shown form is never activated, so lay out here too.
        if (Visible)
            _CheckLayout();
        base.OnVisibleChanged(e);
    }

    protected override void OnActivated(EventArgs e)
    {
        if (m_aInputPanel != null)
        {
            // The keyboard handler is attached only while this form is active, so an inactive form
            // does not re-layout when the keyboard is toggled.
            m_aInputPanel.EnabledChanged += m_aInputPanelEventHandler;
        }

        _CheckLayout();
        base.OnActivated(e);
    }

    protected override void OnDeactivate(EventArgs e)
    {
        if (m_aInputPanel != null)
        {
            m_aInputPanel.EnabledChanged -= m_aInputPanelEventHandler;
        }

        base.OnDeactivate(e);
    }

    protected override void OnControlAdded(ControlEventArgs e)
    {
        // On the device a ToolBar sits in the menu bar; on a desktop it docks inside the client
        // area, so it goes below the layout, which keeps the full height.
        if (e.Control is ToolBar)
            e.Control.Dock = DockStyle.Bottom;
        base.OnControlAdded(e);
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        // The layouts assume a Pocket PC screen: 240 pixels wide, 268 high between title and
        // menu bar; sized once menu and toolbar are set.
        ClientSize = new Size(240, 268 + _GetToolBarHeight());
        base.OnHandleCreated(e);
    }

    private int _GetToolBarHeight()
    {
        int nHeight = 0;
        foreach (Control aControl in Controls)
        {
            if (aControl is ToolBar)
                nHeight += aControl.Height;
        }
        return nHeight;
    }

    private void _CheckLayout()
    {
        // Also stops re-entry: the count is raised around OnLayout, so any resize caused by
        // OnLayout returns here at once.
        if (m_nLayoutSuspendCount > 0)
            return;

        int nWidth, nHeight;

        // While the keyboard is up, the area above it is used, so controls laid out to this height
        // stay uncovered.
        if (m_aInputPanel != null && m_aInputPanel.Enabled)
        {
            Rectangle aVisibleDesktop = m_aInputPanel.VisibleDesktop;
            nWidth = aVisibleDesktop.Width;
            nHeight = aVisibleDesktop.Height;
        }
        else
        {
            nWidth = ClientSize.Width;
            nHeight = ClientSize.Height - _GetToolBarHeight();
        }

        // The first check always lays out unless the size is 0 x 0, because the stored size starts
        // at zero.
        if (m_nLayoutWidth != nWidth ||
            m_nLayoutHeight != nHeight ||
            m_fMustLayout)
        {
            m_nLayoutSuspendCount++;

            m_nLayoutWidth = nWidth;
            m_nLayoutHeight = nHeight;
            OnLayout(m_nLayoutWidth, m_nLayoutHeight);
            // Cleared only after OnLayout returns, so an exception in OnLayout leaves the relayout
            // request set.
            m_fMustLayout = false;

            m_nLayoutSuspendCount--;
        }
    }

    #endregion
}
