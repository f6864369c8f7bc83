using System;
using System.Text;
using System.Drawing;
using System.Windows.Forms;

namespace Galvira.LanteNo
{
    internal class AboutForm : OemForm
    {
        #region Declarations

        private MainMenu m_aDummyMainMenu;
        private Label m_aCopyrightLabel;
        private Panel m_aBackPanel;
        private TextBox m_aInfoTextBox;

        #endregion

        #region Constructor

        /// <summary>
        /// Passing false means LayoutForm creates no input panel, so OnLayout always gets the
        /// form's own client size, minus any toolbar height.
        /// </summary>
        internal AboutForm() : base(false)
        {
            _InitComponents();

            StringBuilder aInfoString = new StringBuilder();

            // The status is a flag set, so the licensed text is used whenever the Licensed bit is
            // present, whatever other bits are set. Otherwise the trial text is used.
            if ((FinApplication.License.GetLicenseStatus() & Galvira.FinLicense.LicenseStatus.Licensed) != 0)
            {
                aInfoString.Append(FinApplication.OEM.AppInfo);
            }
            else
            {
                aInfoString.Append(FinApplication.OEM.AppTrialInfo);
            }

            aInfoString.Append("\r\n");

            Version aBuild = FinApplication.Assembly.GetName().Version;
            aInfoString.Append("\r\nBuild:\t");
            aInfoString.Append(aBuild.ToString());

            Version aCF = Environment.Version;
            aInfoString.Append("\r\n.NETCF:\t");
            aInfoString.Append(aCF.ToString());

            aInfoString.Append("\r\nMemory:\t");
            // Bytes are divided by 1000 with integer division. For example, 2,345,678 bytes shows
            // as "2345 KB".
            aInfoString.Append((GC.GetTotalMemory(false) / 1000).ToString());
            aInfoString.Append(" KB");

            m_aInfoTextBox.Text = aInfoString.ToString();
        }

        #endregion

        #region Private methods

        protected override void OnActivated(EventArgs e)
        {
            // KeepAlive runs before the base handler, which then subscribes to the input panel (if
            // any) and re-checks the layout.
            FinApplication.Controller.KeepAlive();
            base.OnActivated(e);
        }

        internal override void OnLayout(int nWidth, int nHeight)
        {
            // With the usual width of 240, the label and panel are both 224 wide starting at x 8.
            // The panel then runs from y 69 to 180, which stays clear of the banner at y 196.
            m_aCopyrightLabel.Bounds = new Rectangle(8, 48, nWidth - 16, 13);
            m_aBackPanel.Bounds = new Rectangle(8, 69, nWidth - 16, 111);
            // The text box starts at -1,-1 and is 2 pixels wider and taller than its panel. With a
            // panel of 224 by 111 it is 226 by 113, so one pixel of it lies outside each panel
            // edge.
            m_aInfoTextBox.Bounds = new Rectangle(-1, -1, nWidth - 14, 113);
        }

        private void _InitComponents()
        {
            m_aDummyMainMenu = new MainMenu();
            m_aCopyrightLabel = new Label();
            m_aBackPanel = new Panel();
            m_aInfoTextBox = new TextBox();

            Font aFont = new Font("Tahoma", 8F, FontStyle.Regular);

            MinimizeBox = false;
            Font = aFont;
            Text = FinApplication.Caption;
            Menu = m_aDummyMainMenu;

            // The localized label is a format string with the release in slot {0}. The SubTitle
            // setter repaints only the subtitle strip of the header.
            SubTitle = String.Format(Txt.Get("AboutForm_VersionLabel"), FinApplication.OEM.AppRelease);

            m_aCopyrightLabel.Text = FinApplication.OEM.AppCopyright;
            m_aCopyrightLabel.Font = aFont;
            m_aCopyrightLabel.ForeColor = FinApplication.OEM.AppContrastColor;

            m_aInfoTextBox.Font = aFont;
            m_aInfoTextBox.Multiline = true;
            m_aInfoTextBox.ScrollBars = ScrollBars.Vertical;
            m_aInfoTextBox.WordWrap = true;

            m_aCopyrightLabel.Parent = this;
            m_aBackPanel.Parent = this;
            m_aInfoTextBox.Parent = m_aBackPanel;
        }

        #endregion
    }
}
