/*
 * Provides small owner-drawn WinForms controls and two thin subclasses of standard controls. The
 * Control-based ones turn on UserPaint, AllPaintingInWmPaint and DoubleBuffer and do all their
 * drawing in OnPaint, so each setter that changes the picture calls Invalidate to get a repaint.
 * The animation advances its frame index on each tick of a WinForms timer, the text box filters
 * key presses, and the date picker maps its own format enum and a checked flag onto
 * DateTimePicker.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Galvira.Gosub
{
	/// <summary>
	/// One-line status strip; text after a tab run is drawn right-aligned.
	/// </summary>
	public class GosubStatusBar : Control
	{
		public GosubStatusBar()
		{
			// ResizeRedraw repaints the whole strip on every resize, which the right-aligned part
			// needs because its position depends on the width.
			SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.DoubleBuffer | ControlStyles.ResizeRedraw, true);
		}

		public int MinHeight
		{
			// Never below 16 pixels: a 13-pixel font gives 16, a 20-pixel font gives 22.
			get { return Math.Max(16, Font.Height + 2); }
		}

		protected override void OnTextChanged(EventArgs e)
		{
			base.OnTextChanged(e);
			Invalidate();
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			Graphics aGraphics = e.Graphics;
			aGraphics.Clear(BackColor);
			using (Pen aPen = new Pen(SystemColors.ControlDark))
			{
				aGraphics.DrawLine(aPen, 0, 0, ClientSize.Width, 0);
			}
			string sText = Text ?? "";
			// Only the first tab splits the text: "Ready\t\t12 items" draws "Ready" on the left
			// and "12 items" on the right, because TrimStart removes the whole run of tabs.
			int nTab = sText.IndexOf('\t');
			// Insets the text 2 pixels from both sides and 1 pixel from the top separator line;
			// the width is kept at 1 or more so a very narrow control still gives a valid
			// rectangle.
			RectangleF tBounds = new RectangleF(2, 1, Math.Max(1, ClientSize.Width - 4), ClientSize.Height - 1);
			using (Brush aBrush = new SolidBrush(ForeColor))
			using (StringFormat aFormat = new StringFormat(StringFormatFlags.NoWrap))
			{
				aFormat.LineAlignment = StringAlignment.Center;
				aGraphics.DrawString(nTab < 0 ? sText : sText.Substring(0, nTab), Font, aBrush, tBounds, aFormat);
				if (nTab >= 0)
				{
					// The same bounds and format are reused with only the alignment switched to
					// Far, so the second part ends at the right edge on the same centred line.
					aFormat.Alignment = StringAlignment.Far;
					aGraphics.DrawString(sText.Substring(nTab).TrimStart('\t'), Font, aBrush, tBounds, aFormat);
				}
			}
		}
	}

	/// <summary>
	/// A button showing only an icon, drawn with a frame while pressed.
	/// </summary>
	public class GosubIconButton : Control
	{
		private Icon m_aIcon;
		private bool m_fDown;

		public Size IconOffset;
		public Color DownBackColor = SystemColors.Highlight;
		public Color DownBorderColor = SystemColors.ControlDark;

		public GosubIconButton()
		{
			SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.DoubleBuffer, true);
		}

		public Icon Icon
		{
			get { return m_aIcon; }
			set { m_aIcon = value; Invalidate(); }
		}

		protected override void OnMouseDown(MouseEventArgs e)
		{
			base.OnMouseDown(e);
			// The pressed look lasts from mouse down to mouse up, wherever the pointer is when the
			// button is released.
			m_fDown = true;
			Invalidate();
		}

		protected override void OnMouseUp(MouseEventArgs e)
		{
			base.OnMouseUp(e);
			m_fDown = false;
			Invalidate();
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			Graphics aGraphics = e.Graphics;
			aGraphics.Clear(m_fDown ? DownBackColor : BackColor);
			if (m_fDown)
			{
				using (Pen aPen = new Pen(DownBorderColor))
					aGraphics.DrawRectangle(aPen, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
			}
			if (m_aIcon != null)
			{
				// The icon is drawn at 16x16 pixels, shifted by IconOffset from the top-left
				// corner, and is not scaled to the control's size.
				aGraphics.DrawIcon(m_aIcon, new Rectangle(IconOffset.Width, IconOffset.Height, 16, 16));
			}
		}
	}

	/// <summary>
	/// Shows one icon.
	/// </summary>
	public class GosubIconBox : Control
	{
		private Icon m_aIcon;

		public GosubIconBox()
		{
			SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.DoubleBuffer, true);
		}

		public Icon Icon
		{
			get { return m_aIcon; }
			set { m_aIcon = value; Invalidate(); }
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			e.Graphics.Clear(BackColor);
			if (m_aIcon != null)
			{
				// Unlike the icon button, the icon is stretched over the whole client area.
				e.Graphics.DrawIcon(m_aIcon, ClientRectangle);
			}
		}
	}

	/// <summary>
	/// Plays the frames of a horizontal image strip (ImageCount frames of ImageWidth pixels).
	/// </summary>
	public class GosubAnimation : Control
	{
		private Timer m_aTimer = new Timer();
		private int m_nImageIndex;

		public Bitmap Image;
		public int ImageWidth;
		public int ImageCount;

		public GosubAnimation()
		{
			SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.DoubleBuffer, true);
			m_aTimer.Interval = 100;
			m_aTimer.Tick += new EventHandler(Timer_Tick);
		}

		public int ImageIndex
		{
			get { return m_nImageIndex; }
			set { m_nImageIndex = value; Invalidate(); }
		}

		public int FrameInterval
		{
			get { return m_aTimer.Interval; }
			set { m_aTimer.Interval = value; }
		}

		public void Start()
		{
			m_aTimer.Start();
		}

		public void Stop()
		{
			m_aTimer.Stop();
		}

		protected override void Dispose(bool fDisposing)
		{
			if (fDisposing)
			{
				m_aTimer.Dispose();
			}
			base.Dispose(fDisposing);
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			e.Graphics.Clear(BackColor);
			if (Image != null && ImageWidth > 0)
			{
				// Frame n starts at n times ImageWidth in the strip: with ImageWidth 32 and index
				// 3 the source is x 96 to 128. It is drawn unscaled at the top-left corner.
				Rectangle tSource = new Rectangle(m_nImageIndex * ImageWidth, 0, ImageWidth, Image.Height);
				e.Graphics.DrawImage(Image, new Rectangle(0, 0, ImageWidth, Image.Height), tSource, GraphicsUnit.Pixel);
			}
		}

		private void Timer_Tick(object sender, EventArgs e)
		{
			// Wraps after the last frame, so with ImageCount 8 index 7 becomes 0; with ImageCount
			// 0 the index stays 0. Going through the ImageIndex setter triggers the repaint.
			ImageIndex = (ImageCount > 0) ? (m_nImageIndex + 1) % ImageCount : 0;
		}
	}

	public enum GosubTextBoxStyle
	{
		None,
		NumericOnly
	}

	/// <summary>
	/// A TextBox whose NumericOnly style takes digits only (the device's numeric keyboard mode).
	/// </summary>
	public class GosubTextBox : TextBox
	{
		public GosubTextBoxStyle Style;

		protected override void OnKeyPress(KeyPressEventArgs e)
		{
			// Control characters such as backspace still pass so the text stays editable; setting
			// Handled drops every other non-digit before the base class sees it.
			if (Style == GosubTextBoxStyle.NumericOnly && !char.IsDigit(e.KeyChar) && !char.IsControl(e.KeyChar))
			{
				e.Handled = true;
			}
			base.OnKeyPress(e);
		}
	}

	public enum GosubDatePickerFormat
	{
		Long,
		Short
	}

	/// <summary>
	/// A DateTimePicker whose check box says whether a date is set.
	/// </summary>
	public class GosubDatePicker : DateTimePicker
	{
		public new GosubDatePickerFormat Format
		{
			// Any base format other than Long is reported as Short.
			get { return (base.Format == DateTimePickerFormat.Long) ? GosubDatePickerFormat.Long : GosubDatePickerFormat.Short; }
			set { base.Format = (value == GosubDatePickerFormat.Long) ? DateTimePickerFormat.Long : DateTimePickerFormat.Short; }
		}

		/// <summary>
		/// Returns whether the box is checked; dtDate is the shown date either way.
		/// </summary>
		public bool GetDate(out DateTime dtDate)
		{
			// The time of day is dropped, so only the calendar date comes back.
			dtDate = Value.Date;
			return Checked;
		}

		public void SetDate(bool fChecked, DateTime dtDate)
		{
			Value = dtDate;
			Checked = fChecked;
		}
	}
}
