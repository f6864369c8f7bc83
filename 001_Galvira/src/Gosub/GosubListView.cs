/*
 * Draws a scrolling list whose rows all share one cell layout. _LayoutCells turns the added cells
 * into rectangles relative to a row and computes the row height. _Layout uses that height and the
 * row count to decide whether the vertical scroll bar is needed; its Value is a pixel offset.
 * Callers add cells and icons and call SetupComplete, then fill rows through the collection from
 * BeginUpdate and call EndUpdate to lay out again. Painting, hit-testing and EnsureVisible all
 * derive row positions from the row height and that offset, and derived views react through the
 * virtual hooks.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Galvira.Gosub
{
	/// <summary>
	/// Owner-drawn, scrolling list of multi-line rows. The cells are laid out once for all rows:
	/// in AddCell order, each cell (Indent + PreferredWidth) goes on the current line while it
	/// fits, else on a new one; the last cell of a line takes the rest of the line.
	/// </summary>
	public class GosubListView : Control
	{
		private ArrayList m_vCells = new ArrayList();
		private ArrayList m_vIcons = new ArrayList();
		private GosubListViewItemCollection m_vItems = new GosubListViewItemCollection();
		private VScrollBar m_aScrollBar;
		/// <summary>
		/// The menu whose Popup is attached, kept so the handler can be detached when ContextMenu
		/// changes.
		/// </summary>
		private ContextMenu m_aHookedMenu;

		/// <summary>
		/// One rectangle per cell, relative to a row's top-left and shared by every row; rebuilt by
		/// _LayoutCells.
		/// </summary>
		private Rectangle[] m_vCellBounds = new Rectangle[0];
		private int m_nRowHeight = 16;
		private int m_nSelectedIndex = -1;
		private string m_sEmptyListText;

		/// <summary>
		/// An empty AlternateBackColor turns off both odd-row shading and BackGradient.
		/// </summary>
		public Color AlternateBackColor = Color.Empty;
		public Color SelectedBackColor = SystemColors.Highlight;
		public Color SelectedForeColor = SystemColors.HighlightText;
		public Color DividerColor = Color.Empty;
		public bool BackGradient;

		public GosubListView()
		{
			SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.DoubleBuffer | ControlStyles.Selectable, true);
			m_aScrollBar = new VScrollBar();
			m_aScrollBar.Dock = DockStyle.Right;
			m_aScrollBar.Visible = false;
			m_aScrollBar.ValueChanged += new EventHandler(ScrollBar_ValueChanged);
			Controls.Add(m_aScrollBar);
		}

		public string EmptyListText
		{
			get { return m_sEmptyListText; }
			set { m_sEmptyListText = value; Invalidate(); }
		}

		public void AddCell(GosubListViewCell aCell)
		{
			m_vCells.Add(aCell);
		}

		public void AddIcon(Icon aIcon)
		{
			m_vIcons.Add(aIcon);
		}

		public void SetupComplete()
		{
			_Layout();
		}

		public GosubListViewItem CreateItem()
		{
			// The item gets the number of cells added so far; _PaintItem reads a sub-item at each
			// non-icon cell index.
			return new GosubListViewItem(m_vCells.Count);
		}

		public GosubListViewItemCollection BeginUpdate()
		{
			// Returns the live collection; changes take effect in layout and scrolling only after
			// EndUpdate.
			return m_vItems;
		}

		public void EndUpdate()
		{
			// A selection past the new end is dropped without raising OnSelectedIndexChanged. One
			// still in range keeps its index, even if another row now sits there.
			if (m_nSelectedIndex >= m_vItems.Count)
			{
				m_nSelectedIndex = -1;
			}
			_Layout();
		}

		public GosubListViewItem GetItem(int nIndex)
		{
			return (GosubListViewItem)m_vItems[nIndex];
		}

		public int ItemCount
		{
			get { return m_vItems.Count; }
		}

		/// <summary>
		/// Every assignment raises OnSelectedIndexChanged, also for the same index: the views
		/// re-read the item there after replacing rows.
		/// </summary>
		public int SelectedIndex
		{
			get { return m_nSelectedIndex; }
			set
			{
				m_nSelectedIndex = (value >= 0 && value < m_vItems.Count) ? value : -1;
				if (m_nSelectedIndex >= 0)
				{
					EnsureVisible(m_nSelectedIndex);
				}
				Invalidate();
				OnSelectedIndexChanged(EventArgs.Empty);
			}
		}

		public void SelectNext()
		{
			if (m_nSelectedIndex < m_vItems.Count - 1)
			{
				SelectedIndex = m_nSelectedIndex + 1;
			}
		}

		public void SelectPrevious()
		{
			if (m_nSelectedIndex > 0)
			{
				SelectedIndex = m_nSelectedIndex - 1;
			}
		}

		public void EnsureVisible(int nIndex)
		{
			if (!m_aScrollBar.Visible || nIndex < 0)
			{
				return;
			}
			// With rows 40 high and a client 100 high, row 3 has top 120. From Value 0 its bottom
			// at 160 is out of view, so Value becomes 60. The clamp keeps Value at or below
			// Maximum - LargeChange + 1, the highest the scroll bar reaches.
			int nTop = nIndex * m_nRowHeight;
			int nValue = m_aScrollBar.Value;
			if (nTop < nValue)
			{
				nValue = nTop;
			}
			else if (nTop + m_nRowHeight > nValue + ClientSize.Height)
			{
				nValue = nTop + m_nRowHeight - ClientSize.Height;
			}
			m_aScrollBar.Value = Math.Max(0, Math.Min(nValue, m_aScrollBar.Maximum - m_aScrollBar.LargeChange + 1));
		}

		/// <summary>
		/// Removes all items; the selection goes without an event.
		/// </summary>
		public void Clear()
		{
			m_vItems.Clear();
			m_nSelectedIndex = -1;
			_Layout();
		}

		protected virtual void OnSelectedIndexChanged(EventArgs e)
		{
		}

		protected virtual void OnItemActivate(EventArgs e)
		{
		}

		protected virtual void OnContextMenuPopup(EventArgs e)
		{
		}

		/// <summary>
		/// Raised after the selection moved to the clicked row; unless a view sets Handled, a tap
		/// on the row that was already selected activates it.
		/// </summary>
		protected virtual void OnCellClick(CellClickEventArgs e)
		{
		}

		protected override bool IsInputKey(Keys nKeyData)
		{
			switch (nKeyData & Keys.KeyCode)
			{
				case Keys.Up:
				case Keys.Down:
				case Keys.Enter:
					return true;
			}
			return base.IsInputKey(nKeyData);
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			switch (e.KeyCode)
			{
				case Keys.Down:
					if (m_nSelectedIndex < 0 && m_vItems.Count > 0)
						SelectedIndex = 0;
					else
						SelectNext();
					e.Handled = true;
					break;
				case Keys.Up:
					SelectPrevious();
					e.Handled = true;
					break;
				case Keys.Enter:
					if (m_nSelectedIndex >= 0)
						OnItemActivate(EventArgs.Empty);
					e.Handled = true;
					break;
			}
			// The base call comes last, so KeyDown subscribers see Handled already set.
			base.OnKeyDown(e);
		}

		protected override void OnMouseDown(MouseEventArgs e)
		{
			base.OnMouseDown(e);
			Focus();
			int nItemIndex = _ItemAt(e.Y);
			if (nItemIndex < 0)
			{
				return;
			}
			bool fWasSelected = (nItemIndex == m_nSelectedIndex);
			// Any button selects the row, so a right click selects it before the context menu
			// opens. fWasSelected is read first because this assignment changes it.
			SelectedIndex = nItemIndex;
			if (e.Button != MouseButtons.Left)
			{
				return;
			}
			// The cell is found from the pointer's position inside the row; a click in no cell
			// skips OnCellClick but can still activate.
			CellClickEventArgs aArgs = new CellClickEventArgs(nItemIndex, _CellAt(e.X, e.Y - _RowTop(nItemIndex)));
			if (aArgs.CellIndex >= 0)
			{
				OnCellClick(aArgs);
			}
			if (!aArgs.Handled && fWasSelected)
			{
				OnItemActivate(EventArgs.Empty);
			}
		}

		protected override void OnMouseWheel(MouseEventArgs e)
		{
			base.OnMouseWheel(e);
			if (m_aScrollBar.Visible)
			{
				// Moves one row per wheel event in the direction of Delta, whatever its size; a
				// positive Delta moves up.
				int nValue = m_aScrollBar.Value - Math.Sign(e.Delta) * m_nRowHeight;
				m_aScrollBar.Value = Math.Max(0, Math.Min(nValue, m_aScrollBar.Maximum - m_aScrollBar.LargeChange + 1));
			}
		}

		protected override void OnContextMenuChanged(EventArgs e)
		{
			if (m_aHookedMenu != null)
			{
				m_aHookedMenu.Popup -= new EventHandler(ContextMenu_Popup);
			}
			m_aHookedMenu = ContextMenu;
			if (m_aHookedMenu != null)
			{
				m_aHookedMenu.Popup += new EventHandler(ContextMenu_Popup);
			}
			base.OnContextMenuChanged(e);
		}

		protected override void OnFontChanged(EventArgs e)
		{
			base.OnFontChanged(e);
			_Layout();
		}

		protected override void OnResize(EventArgs e)
		{
			base.OnResize(e);
			_Layout();
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			Graphics aGraphics = e.Graphics;
			int nWidth = _RowWidth();
			aGraphics.Clear(BackColor);

			if (m_vItems.Count == 0)
			{
				if (m_sEmptyListText != null)
				{
					using (Brush aBrush = new SolidBrush(ForeColor))
					{
						aGraphics.DrawString(m_sEmptyListText, Font, aBrush, new RectangleF(4, 4, nWidth - 8, ClientSize.Height - 8));
					}
				}
				return;
			}

			using (Font aBoldFont = new Font(Font, FontStyle.Bold))
			using (StringFormat aFormat = new StringFormat(StringFormatFlags.NoWrap))
			{
				aFormat.Trimming = StringTrimming.EllipsisCharacter;
				// First row reaching into view: with Value 50 and rows 40 high, row 1 is first,
				// with its top at -10.
				int nFirst = Math.Max(0, -_RowTop(0) / m_nRowHeight);
				for (int i = nFirst; i < m_vItems.Count; i++)
				{
					int nTop = _RowTop(i);
					if (nTop >= ClientSize.Height)
					{
						break;
					}
					_PaintItem(aGraphics, i, new Rectangle(0, nTop, nWidth, m_nRowHeight), aBoldFont, aFormat);
				}
			}
		}

		private void _PaintItem(Graphics aGraphics, int nIndex, Rectangle tRow, Font aBoldFont, StringFormat aFormat)
		{
			GosubListViewItem aItem = GetItem(nIndex);
			bool fSelected = (nIndex == m_nSelectedIndex);

			// Background order: the selection colour, then a BackColor-to-AlternateBackColor
			// gradient on every row when BackGradient is set, then AlternateBackColor on odd rows.
			if (fSelected)
			{
				using (Brush aBrush = new SolidBrush(SelectedBackColor))
					aGraphics.FillRectangle(aBrush, tRow);
			}
			else if (BackGradient && !AlternateBackColor.IsEmpty)
			{
				using (Brush aBrush = new LinearGradientBrush(tRow, BackColor, AlternateBackColor, LinearGradientMode.Vertical))
					aGraphics.FillRectangle(aBrush, tRow);
			}
			else if ((nIndex & 1) == 1 && !AlternateBackColor.IsEmpty)
			{
				using (Brush aBrush = new SolidBrush(AlternateBackColor))
					aGraphics.FillRectangle(aBrush, tRow);
			}

			for (int nCell = 0; nCell < m_vCellBounds.Length; nCell++)
			{
				GosubListViewCell aCell = (GosubListViewCell)m_vCells[nCell];
				Rectangle tCell = m_vCellBounds[nCell];
				tCell.Offset(tRow.X, tRow.Y);

				if ((aCell.Flags & GosubListViewCellFlags.Icon) != 0)
				{
					if (aItem.IconIndex >= 0 && aItem.IconIndex < m_vIcons.Count && m_vIcons[aItem.IconIndex] != null)
					{
						aGraphics.DrawIcon((Icon)m_vIcons[aItem.IconIndex], new Rectangle(tCell.X, tCell.Y + 1, 16, 16));
					}
					continue;
				}

				GosubListViewSubItem aSubItem = aItem[nCell];
				if (!fSelected && !aSubItem.BackColor.IsEmpty)
				{
					using (Brush aBrush = new SolidBrush(aSubItem.BackColor))
						aGraphics.FillRectangle(aBrush, tCell);
				}
				if (aSubItem.Text == null)
				{
					continue;
				}

				Color tFore = fSelected ? SelectedForeColor : (aSubItem.ForeColor.IsEmpty ? ForeColor : aSubItem.ForeColor);
				aFormat.Alignment = _HorizontalAlignment(aCell.Alignment);
				// Regular and Bold reuse fonts made once per paint; any other style gets a
				// temporary font disposed right after drawing.
				Font aFont = (aSubItem.FontStyle == FontStyle.Regular) ? Font :
					(aSubItem.FontStyle == FontStyle.Bold) ? aBoldFont : null;
				using (Font aOwnFont = (aFont == null) ? new Font(Font, aSubItem.FontStyle) : null)
				using (Brush aBrush = new SolidBrush(tFore))
				{
					aGraphics.DrawString(aSubItem.Text, aFont ?? aOwnFont, aBrush, new RectangleF(tCell.X, tCell.Y + 1, tCell.Width, tCell.Height), aFormat);
				}
			}

			Color tDivider = aItem.DividerColor.IsEmpty ? DividerColor : aItem.DividerColor;
			// The item's divider colour overrides the view's; an empty or fully transparent colour
			// draws no line.
			if (!tDivider.IsEmpty && tDivider.A != 0)
			{
				using (Pen aPen = new Pen(tDivider))
					aGraphics.DrawLine(aPen, tRow.Left, tRow.Bottom - 1, tRow.Right, tRow.Bottom - 1);
			}
		}

		private static StringAlignment _HorizontalAlignment(ContentAlignment nAlignment)
		{
			switch (nAlignment)
			{
				case ContentAlignment.TopRight:
				case ContentAlignment.MiddleRight:
				case ContentAlignment.BottomRight:
					return StringAlignment.Far;
				case ContentAlignment.TopCenter:
				case ContentAlignment.MiddleCenter:
				case ContentAlignment.BottomCenter:
					return StringAlignment.Center;
			}
			return StringAlignment.Near;
		}

		private void ContextMenu_Popup(object sender, EventArgs e)
		{
			OnContextMenuPopup(e);
		}

		private void ScrollBar_ValueChanged(object sender, EventArgs e)
		{
			Invalidate();
		}

		private int _RowWidth()
		{
			return ClientSize.Width - (m_aScrollBar.Visible ? m_aScrollBar.Width : 0);
		}

		private int _RowTop(int nIndex)
		{
			return nIndex * m_nRowHeight - (m_aScrollBar.Visible ? m_aScrollBar.Value : 0);
		}

		private int _ItemAt(int nY)
		{
			// Converts a client Y to a position in the whole list: with Value 50 and rows 40 high,
			// Y 35 is offset 85, row 2.
			int nOffset = nY + (m_aScrollBar.Visible ? m_aScrollBar.Value : 0);
			if (nOffset < 0)
			{
				return -1;
			}
			int nIndex = nOffset / m_nRowHeight;
			return (nIndex < m_vItems.Count) ? nIndex : -1;
		}

		private int _CellAt(int nX, int nY)
		{
			for (int i = 0; i < m_vCellBounds.Length; i++)
			{
				if (m_vCellBounds[i].Contains(nX, nY))
				{
					return i;
				}
			}
			return -1;
		}

		private void _Layout()
		{
			// Lays out at full width first. Only if all rows together are taller than a non-empty
			// client does it lay out again without the scroll bar's width. That may wrap more
			// cells and raise the row height.
			bool fScroll = _LayoutCells(ClientSize.Width) * m_vItems.Count > ClientSize.Height && ClientSize.Height > 0;
			if (fScroll)
			{
				_LayoutCells(ClientSize.Width - m_aScrollBar.Width);
				// Maximum is the list's last pixel and LargeChange the visible height, so the last
				// row can scroll to the bottom edge.
				m_aScrollBar.Maximum = Math.Max(0, m_nRowHeight * m_vItems.Count - 1);
				m_aScrollBar.LargeChange = Math.Max(1, ClientSize.Height);
				m_aScrollBar.SmallChange = m_nRowHeight;
				m_aScrollBar.Value = Math.Min(m_aScrollBar.Value, Math.Max(0, m_aScrollBar.Maximum - m_aScrollBar.LargeChange + 1));
			}
			else
			{
				m_aScrollBar.Value = 0;
			}
			m_aScrollBar.Visible = fScroll;
			Invalidate();
		}

		/// <summary>
		/// Places the cells for a row of the given width; returns the row height.
		/// </summary>
		private int _LayoutCells(int nWidth)
		{
			// A line is the font height plus 2, at least 18 when any cell shows an icon, room for
			// the 16-pixel icon drawn one pixel down.
			int nLineHeight = Font.Height + 2;
			foreach (GosubListViewCell aCell in m_vCells)
			{
				if ((aCell.Flags & GosubListViewCellFlags.Icon) != 0)
				{
					nLineHeight = Math.Max(nLineHeight, 18);
				}
			}

			m_vCellBounds = new Rectangle[m_vCells.Count];
			int nX = 0;
			int nLine = 0;
			for (int i = 0; i < m_vCells.Count; i++)
			{
				GosubListViewCell aCell = (GosubListViewCell)m_vCells[i];
				if (nX > 0 && nX + aCell.Indent + aCell.PreferredWidth > nWidth)
				{
					nLine++;
					nX = 0;
				}
				m_vCellBounds[i] = new Rectangle(nX + aCell.Indent, nLine * nLineHeight, aCell.PreferredWidth, nLineHeight);
				nX += aCell.Indent + aCell.PreferredWidth;
			}
			for (int i = 0; i < m_vCellBounds.Length; i++)
			{
				// The last cell on each line stretches to the right edge, at least 1 pixel wide;
				// in the example the first cell grows to 200 and the third to 96.
				if (i == m_vCellBounds.Length - 1 || m_vCellBounds[i + 1].Y != m_vCellBounds[i].Y)
				{
					m_vCellBounds[i].Width = Math.Max(1, nWidth - m_vCellBounds[i].X);
				}
			}

			// Lines times line height, plus 1 for the divider on the bottom pixel: two lines of 15
			// give 31.
			m_nRowHeight = (nLine + 1) * nLineHeight + 1;
			return m_nRowHeight;
		}
	}
}
