/*
 * Shows a bordered popup list of icon and text entries over its parent and lets the caller wait
 * for a choice. GetSelection makes the list visible and spins a message loop until a pick, a
 * dismissal, lost focus or hiding ends it. Key and mouse handlers only move SelectedItem, or store
 * a result and set the done flag that the loop polls. OnPaint draws the icon margin, the
 * highlighted entry and the border.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace Galvira.Gosub
{
	public class GosubListMenuItem
	{
		public int IconIndex = -1;
		public string Text;
	}

	/// <summary>
	/// A popup list of icon/text entries shown over its parent; GetSelection shows it and waits
	/// until an entry is picked or the list is dismissed.
	/// </summary>
	public class GosubListMenu : Control
	{
		private ArrayList m_vIcons = new ArrayList();
		private ArrayList m_vItems = new ArrayList();
		private int m_nSelectedItem = -1;
		/// <summary>
		/// m_fRunning marks a GetSelection loop in progress, m_fDone ends it, and m_nResult is what
		/// it returns: -1 unless _Pick stored an index.
		/// </summary>
		private bool m_fRunning;
		private bool m_fDone;
		private int m_nResult;

		public Color SelectedBackColor = SystemColors.Highlight;
		public Color SelectedForeColor = SystemColors.HighlightText;
		public Color SelectedBorderColor = SystemColors.ControlDark;
		public Color IconMarginColor = SystemColors.Control;

		public GosubListMenu()
		{
			SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.DoubleBuffer | ControlStyles.Selectable, true);
			BackColor = SystemColors.Window;
		}

		public int SelectedItem
		{
			get { return m_nSelectedItem; }
			set { m_nSelectedItem = value; Invalidate(); }
		}

		public void AddIcon(Icon aIcon)
		{
			m_vIcons.Add(aIcon);
		}

		public void AddItem(GosubListMenuItem aItem)
		{
			m_vItems.Add(aItem);
		}

		/// <summary>
		/// Sizes the list to its entries.
		/// </summary>
		public new void Layout()
		{
			// `new` hides the inherited Layout member. Width is the widest text plus 32, which
			// covers the 24-pixel text offset. Height is one item per entry plus 2 for the border,
			// so five entries of height 20 give 102.
			int nWidth = 0;
			foreach (GosubListMenuItem aItem in m_vItems)
			{
				nWidth = Math.Max(nWidth, TextRenderer.MeasureText(aItem.Text ?? "", Font).Width);
			}
			Size = new Size(nWidth + 32, m_vItems.Count * _ItemHeight() + 2);
		}

		/// <summary>
		/// Shows the list and returns the picked index, or -1 when it was dismissed. A second call
		/// while the list is open closes it.
		/// </summary>
		public int GetSelection()
		{
			// A call while the loop already runs ends that loop, which keeps its current result,
			// and returns -1 itself at once.
			if (m_fRunning)
			{
				m_fDone = true;
				return -1;
			}
			m_fRunning = true;
			m_fDone = false;
			m_nResult = -1;
			Visible = true;
			BringToFront();
			Focus();
			// DoEvents keeps the window handling input while the caller waits, and the 10 ms sleep
			// keeps the loop from running at full speed.
			while (!m_fDone && Visible && !IsDisposed)
			{
				Application.DoEvents();
				Thread.Sleep(10);
			}
			Visible = false;
			m_fRunning = false;
			return m_nResult;
		}

		protected override bool IsInputKey(Keys nKeyData)
		{
			switch (nKeyData & Keys.KeyCode)
			{
				case Keys.Up:
				case Keys.Down:
				case Keys.Enter:
				case Keys.Escape:
					return true;
			}
			return base.IsInputKey(nKeyData);
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			base.OnKeyDown(e);
			switch (e.KeyCode)
			{
				case Keys.Up:
					// Up from no highlight lands on the first entry. Down stops at the last entry,
					// and with no entries leaves -1.
					SelectedItem = Math.Max(0, m_nSelectedItem - 1);
					break;
				case Keys.Down:
					SelectedItem = Math.Min(m_vItems.Count - 1, m_nSelectedItem + 1);
					break;
				case Keys.Enter:
					// Enter with nothing highlighted picks -1, the same as Escape.
					_Pick(m_nSelectedItem);
					break;
				case Keys.Escape:
					_Pick(-1);
					break;
			}
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			base.OnMouseMove(e);
			int nIndex = _ItemAt(e.Y);
			if (nIndex >= 0 && nIndex != m_nSelectedItem)
			{
				SelectedItem = nIndex;
			}
		}

		protected override void OnMouseUp(MouseEventArgs e)
		{
			base.OnMouseUp(e);
			// A release below the last entry picks -1 and so dismisses the list.
			_Pick(_ItemAt(e.Y));
		}

		protected override void OnLostFocus(EventArgs e)
		{
			base.OnLostFocus(e);
			// Ends the loop without touching the result, so clicking elsewhere returns -1 unless
			// an entry was picked first.
			m_fDone = true;
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			Graphics aGraphics = e.Graphics;
			int nItemHeight = _ItemHeight();
			aGraphics.Clear(BackColor);
			using (Brush aBrush = new SolidBrush(IconMarginColor))
			{
				aGraphics.FillRectangle(aBrush, 0, 0, 20, ClientSize.Height);
			}
			for (int i = 0; i < m_vItems.Count; i++)
			{
				GosubListMenuItem aItem = (GosubListMenuItem)m_vItems[i];
				Rectangle tItem = new Rectangle(1, 1 + i * nItemHeight, ClientSize.Width - 3, nItemHeight - 1);
				bool fSelected = (i == m_nSelectedItem);
				if (fSelected)
				{
					using (Brush aBrush = new SolidBrush(SelectedBackColor))
						aGraphics.FillRectangle(aBrush, tItem);
					using (Pen aPen = new Pen(SelectedBorderColor))
						aGraphics.DrawRectangle(aPen, tItem);
				}
				if (aItem.IconIndex >= 0 && aItem.IconIndex < m_vIcons.Count && m_vIcons[aItem.IconIndex] != null)
				{
					aGraphics.DrawIcon((Icon)m_vIcons[aItem.IconIndex], new Rectangle(2, tItem.Y + (nItemHeight - 16) / 2, 16, 16));
				}
				using (Brush aBrush = new SolidBrush(fSelected ? SelectedForeColor : ForeColor))
				using (StringFormat aFormat = new StringFormat(StringFormatFlags.NoWrap))
				{
					aFormat.LineAlignment = StringAlignment.Center;
					aGraphics.DrawString(aItem.Text ?? "", Font, aBrush, new RectangleF(24, tItem.Y, tItem.Width - 24, tItem.Height), aFormat);
				}
			}
			using (Pen aPen = new Pen(SystemColors.ControlDark))
			{
				aGraphics.DrawRectangle(aPen, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
			}
		}

		private void _Pick(int nIndex)
		{
			m_nResult = nIndex;
			m_fDone = true;
		}

		private int _ItemHeight()
		{
			return Math.Max(Font.Height, 16) + 4;
		}

		private int _ItemAt(int nY)
		{
			// Subtracts the 1-pixel top border: with item height 20, Y 21 is entry 1. Y 0 also
			// divides to 0, so only the nY >= 1 test excludes the border.
			int nIndex = (nY - 1) / _ItemHeight();
			return (nY >= 1 && nIndex < m_vItems.Count) ? nIndex : -1;
		}
	}
}
