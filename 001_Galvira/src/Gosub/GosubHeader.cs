/*
 * Draws two custom title strips that paint themselves entirely in OnPaint. GosubTextHeader shows
 * bold text between an optional icon and an optional "?" strip at the right. GosubHeader splits
 * its width between a left and a right GosubHeaderItem. Each GosubHeaderItem keeps a
 * back-reference to the GosubHeader it was assigned to and repaints it on every change. A mouse
 * release becomes an event: Help for the "?" strip, or LeftClickEvent or RightClickEvent for the
 * halves of GosubHeader.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Galvira.Gosub
{
	/// <summary>
	/// The title strip of a form: bold text, an optional icon and an optional "?" button at the
	/// right that raises Help. Child controls (an animation) may sit on it.
	/// </summary>
	public class GosubTextHeader : Control
	{
		/// <summary>
		/// Width in pixels of the "?" strip, kept just left of RightMargin both for drawing and for
		/// hit-testing in OnMouseUp.
		/// </summary>
		private const int HELPWIDTH = 16;

		private bool m_fHelpButton;
		private int m_nRightMargin;
		private Icon m_aIcon;
		private ContentAlignment m_nIconAlign = ContentAlignment.MiddleLeft;

		public event EventHandler Help;

		public GosubTextHeader()
		{
			// With these styles OnPaint draws the whole control off screen, without a separate
			// background erase. ResizeRedraw repaints on every size change, since the layout
			// depends on the width.
			SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.DoubleBuffer | ControlStyles.ResizeRedraw, true);
			BackColor = SystemColors.Window;
		}

		public bool HelpButton
		{
			get { return m_fHelpButton; }
			set { m_fHelpButton = value; Invalidate(); }
		}

		public int RightMargin
		{
			get { return m_nRightMargin; }
			set { m_nRightMargin = value; Invalidate(); }
		}

		public Icon Icon
		{
			get { return m_aIcon; }
			set { m_aIcon = value; Invalidate(); }
		}

		public ContentAlignment IconAlign
		{
			get { return m_nIconAlign; }
			set { m_nIconAlign = value; Invalidate(); }
		}

		protected override void OnTextChanged(EventArgs e)
		{
			base.OnTextChanged(e);
			Invalidate();
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			Graphics aGraphics = e.Graphics;
			int nLeft = 4;
			// Text runs from 4 pixels in to the width less the margin and the "?" strip; with
			// width 200, margin 30 and the strip shown, nRight is 154, the same X that _HelpBounds
			// uses.
			int nRight = ClientSize.Width - m_nRightMargin;
			if (m_fHelpButton)
			{
				nRight -= HELPWIDTH;
			}
			if (m_aIcon != null)
			{
				// Only MiddleRight and TopRight put the icon at the right; every other alignment,
				// BottomRight too, puts it at the left. The 16-pixel icon reserves 20 pixels, so
				// with nRight 154 a right icon sits at 138 and text ends at 134.
				int nIconX = (m_nIconAlign == ContentAlignment.MiddleRight || m_nIconAlign == ContentAlignment.TopRight) ? nRight - 16 : nLeft;
				aGraphics.DrawIcon(m_aIcon, new Rectangle(nIconX, (ClientSize.Height - 16) / 2, 16, 16));
				if (nIconX == nLeft)
					nLeft += 20;
				else
					nRight -= 20;
			}
			using (Font aFont = new Font(Font, FontStyle.Bold))
			using (Brush aBrush = new SolidBrush(ForeColor))
			using (StringFormat aFormat = new StringFormat(StringFormatFlags.NoWrap))
			{
				aFormat.LineAlignment = StringAlignment.Center;
				aFormat.Trimming = StringTrimming.EllipsisCharacter;
				// Math.Max keeps the width at least 1 when icon and margins use up a narrow
				// control; the title stays on one line and ends in an ellipsis when too long.
				aGraphics.DrawString(Text, aFont, aBrush, new RectangleF(nLeft, 0, Math.Max(1, nRight - nLeft), ClientSize.Height), aFormat);
				if (m_fHelpButton)
				{
					// Alignment changes only after the title is drawn, so the title stays
					// left-aligned while the "?" is centred in its strip.
					aFormat.Alignment = StringAlignment.Center;
					aGraphics.DrawString("?", aFont, aBrush, _HelpBounds(), aFormat);
				}
			}
			using (Pen aPen = new Pen(SystemColors.ControlDark))
			{
				aGraphics.DrawLine(aPen, 0, ClientSize.Height - 1, ClientSize.Width, ClientSize.Height - 1);
			}
		}

		protected override void OnMouseUp(MouseEventArgs e)
		{
			base.OnMouseUp(e);
			// Only the release point is tested, not where the press began.
			if (m_fHelpButton && _HelpBounds().Contains(e.X, e.Y) && Help != null)
			{
				Help(this, EventArgs.Empty);
			}
		}

		private Rectangle _HelpBounds()
		{
			return new Rectangle(ClientSize.Width - m_nRightMargin - HELPWIDTH, 0, HELPWIDTH, ClientSize.Height);
		}
	}

	/// <summary>
	/// One side of a GosubHeader; changes repaint the header that shows it.
	/// </summary>
	public class GosubHeaderItem
	{
		private string m_sText;
		private Icon m_aIcon;
		private bool m_fDropDown;

		/// <summary>
		/// Set by GosubHeader's LeftHeaderItem or RightHeaderItem setter; while it is null,
		/// _Repaint does nothing.
		/// </summary>
		internal Control m_aHeader;

		public string Text
		{
			get { return m_sText; }
			set { m_sText = value; _Repaint(); }
		}

		public Icon Icon
		{
			get { return m_aIcon; }
			set { m_aIcon = value; _Repaint(); }
		}

		public bool DropDown
		{
			get { return m_fDropDown; }
			set { m_fDropDown = value; _Repaint(); }
		}

		private void _Repaint()
		{
			if (m_aHeader != null)
			{
				m_aHeader.Refresh();
			}
		}
	}

	/// <summary>
	/// The main window's title bar: a left and an optional right item, each clickable.
	/// </summary>
	public class GosubHeader : Control
	{
		private GosubHeaderItem m_aLeftHeaderItem;
		private GosubHeaderItem m_aRightHeaderItem;

		public event EventHandler LeftClickEvent;
		public event EventHandler RightClickEvent;

		public GosubHeader()
		{
			SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.DoubleBuffer | ControlStyles.ResizeRedraw, true);
			BackColor = SystemColors.Window;
			Height = Math.Max(20, Font.Height + 6);
		}

		public GosubHeaderItem LeftHeaderItem
		{
			get { return m_aLeftHeaderItem; }
			set { m_aLeftHeaderItem = value; if (value != null) value.m_aHeader = this; Invalidate(); }
		}

		public GosubHeaderItem RightHeaderItem
		{
			get { return m_aRightHeaderItem; }
			set { m_aRightHeaderItem = value; if (value != null) value.m_aHeader = this; Invalidate(); }
		}

		protected override void OnFontChanged(EventArgs e)
		{
			base.OnFontChanged(e);
			Height = Math.Max(20, Font.Height + 6);
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			Graphics aGraphics = e.Graphics;
			int nMiddle = ClientSize.Width / 2;
			if (m_aLeftHeaderItem != null)
			{
				// The left item takes the whole width when there is no right item, otherwise the
				// left half; the right item gets the remainder, including the odd pixel of an odd
				// width.
				_PaintItem(aGraphics, m_aLeftHeaderItem, new Rectangle(0, 0, m_aRightHeaderItem != null ? nMiddle : ClientSize.Width, ClientSize.Height), false);
			}
			if (m_aRightHeaderItem != null)
			{
				_PaintItem(aGraphics, m_aRightHeaderItem, new Rectangle(nMiddle, 0, ClientSize.Width - nMiddle, ClientSize.Height), true);
			}
			using (Pen aPen = new Pen(SystemColors.ControlDark))
			{
				aGraphics.DrawLine(aPen, 0, ClientSize.Height - 1, ClientSize.Width, ClientSize.Height - 1);
			}
		}

		protected override void OnMouseUp(MouseEventArgs e)
		{
			base.OnMouseUp(e);
			// The handlers open a menu that runs its own loop: release the mouse for it.
			Capture = false;
			// The split matches OnPaint. Without a right item every click counts as left, and a
			// left click raises nothing when there is no left item.
			bool fRight = (m_aRightHeaderItem != null && e.X >= ClientSize.Width / 2);
			EventHandler aHandler = fRight ? RightClickEvent : LeftClickEvent;
			if ((fRight || m_aLeftHeaderItem != null) && aHandler != null)
			{
				aHandler(this, EventArgs.Empty);
			}
		}

		private void _PaintItem(Graphics aGraphics, GosubHeaderItem aItem, Rectangle tBounds, bool fRight)
		{
			int nLeft = tBounds.Left + 2;
			int nRight = tBounds.Right - 2;
			// The arrow is a filled triangle 7 wide and 4 high at the right edge, with 10 pixels
			// kept for it: for bounds 100 to 200, nRight starts at 198, the arrow at 191 and text
			// ends at 188.
			if (aItem.DropDown)
			{
				int nX = nRight - 7;
				int nY = tBounds.Top + tBounds.Height / 2 - 2;
				using (Brush aBrush = new SolidBrush(ForeColor))
				{
					aGraphics.FillPolygon(aBrush, new Point[] { new Point(nX, nY), new Point(nX + 7, nY), new Point(nX + 3, nY + 4) });
				}
				nRight -= 10;
			}
			if (aItem.Icon != null)
			{
				aGraphics.DrawIcon(aItem.Icon, new Rectangle(nLeft, tBounds.Top + (tBounds.Height - 16) / 2, 16, 16));
				nLeft += 18;
			}
			if (aItem.Text != null)
			{
				using (Brush aBrush = new SolidBrush(ForeColor))
				using (StringFormat aFormat = new StringFormat(StringFormatFlags.NoWrap))
				{
					aFormat.LineAlignment = StringAlignment.Center;
					aFormat.Alignment = fRight ? StringAlignment.Far : StringAlignment.Near;
					aFormat.Trimming = StringTrimming.EllipsisCharacter;
					aGraphics.DrawString(aItem.Text, Font, aBrush, new RectangleF(nLeft, tBounds.Top, Math.Max(1, nRight - nLeft), tBounds.Height), aFormat);
				}
			}
		}
	}
}
