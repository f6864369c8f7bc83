/*
 * Base form that paints an OEM-branded header and banner around its subclass's controls. The
 * header holds the application icon at 8,4, a bold title and subtitle at x 48, and a black
 * separator line at y 40; the banner is drawn at 8,196. The constructor creates the font, brushes
 * and pen used by OnPaint, and Dispose releases them. Setting Title or SubTitle invalidates only
 * that text's 16-pixel strip, so only that strip is repainted.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Galvira.LanteNo
{
    internal abstract class OemForm : LayoutForm
    {
        #region Declarations

        private Font m_aTahomaBold;

        private Brush m_aTitleBrush, m_aSubTitleBrush;

        private Pen m_aBlackPen;

        private Icon m_aAppIcon;
        private Bitmap m_aAppBanner;

        private string m_sTitle, m_sSubTitle;

        #endregion

        #region Constructor

        internal OemForm(bool fFollowSIP) : base(fFollowSIP)
        {
            LanteNoOEM aOem = FinApplication.OEM;

            m_aTahomaBold = new Font("Tahoma", 8F, FontStyle.Bold);

            // The title is drawn in the OEM contrast color, and the subtitle in black.
            m_aTitleBrush = new SolidBrush(aOem.AppContrastColor);
            m_aSubTitleBrush = new SolidBrush(Color.Black);

            m_aBlackPen = new Pen(Color.Black);

            m_aAppIcon = aOem.AppIcon;
            m_aAppBanner = aOem.AppBanner;

            m_sTitle = aOem.AppFullName;
            m_sSubTitle = "";
        }

        #endregion

        #region Protected methods

        protected override void Dispose(bool fDisposing)
        {
            if (fDisposing)
            {
                if (m_aTahomaBold != null)
                {
                    m_aTahomaBold.Dispose();
                    m_aTahomaBold = null;
                }

                if (m_aTitleBrush != null)
                {
                    m_aTitleBrush.Dispose();
                    m_aTitleBrush = null;
                }

                if (m_aSubTitleBrush != null)
                {
                    m_aSubTitleBrush.Dispose();
                    m_aSubTitleBrush = null;
                }

                if (m_aBlackPen != null)
                {
                    m_aBlackPen.Dispose();
                    m_aBlackPen = null;
                }

                // The icon and banner came from the OEM object, so they are only dropped here, not
                // disposed. Each drawing object is checked for null before it is disposed, so a
                // second Dispose skips anything already released.
                m_aAppIcon = null;
                m_aAppBanner = null;

                m_sTitle = null;
                m_sSubTitle = null;
            }

            base.Dispose(fDisposing);
        }

        #endregion

        #region Internal properties

        internal string Title
        {
            get
            {
                return (m_sTitle);
            }
            set
            {
                m_sTitle = value;

                // The strip matches where OnPaint draws the title. On a form 240 wide it is 192 by
                // 16 at 48,4.
                Invalidate(new Rectangle(48, 4, Width - 48, 16));
            }
        }

        internal string SubTitle
        {
            get
            {
                return (m_sSubTitle);
            }
            set
            {
                m_sSubTitle = value;

                Invalidate(new Rectangle(48, 20, Width - 48, 16));
            }
        }

        #endregion

        #region Private methods

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics aGraph = e.Graphics;

            aGraph.DrawIcon(m_aAppIcon, 8, 4);

            aGraph.DrawString(m_sTitle, m_aTahomaBold, m_aTitleBrush, 48, 4);
            aGraph.DrawString(m_sSubTitle, m_aTahomaBold, m_aSubTitleBrush, 48, 20);

            // The separator line spans the full width at y 40. Subclass layouts place their
            // controls below it.
            aGraph.DrawLine(m_aBlackPen, 0, 40, Width, 40);

            aGraph.DrawImage(m_aAppBanner, 8, 196);

            base.OnPaint(e);
        }

        #endregion
    }
}
