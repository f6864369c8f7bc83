using System;
using System.Collections;
using System.Drawing;

namespace Galvira.Gosub
{
	/// <summary>
	/// Cell flags. The views name the same three roles differently, so every name is an alias of
	/// one of three bits: a text cell that may take the rest of its line, a single-line cell that
	/// is not wrapped (amounts), and a cell that shows the item's icon.
	/// </summary>
	[Flags]
	public enum GosubListViewCellFlags
	{
		None = 0,
		Wide = 1, Expandable = 1, Important = 1, ElideText = 1,
		ShrinkToFit = 2, Fixed = 2, Title = 2, NoWordWrap = 2,
		Icon = 4, IconOnly = 4, ImageFixed = 4, NoHeader = 4
	}

	/// <summary>
	/// One column of a row: the AddCell order is the index of the item's values.
	/// </summary>
	public class GosubListViewCell
	{
		public int PreferredWidth;
		public int Indent;
		public ContentAlignment Alignment = ContentAlignment.TopLeft;
		public GosubListViewCellFlags Flags;

		public GosubListViewCell()
		{
		}

		public GosubListViewCell(int nPreferredWidth, ContentAlignment nAlignment, GosubListViewCellFlags nFlags)
		{
			PreferredWidth = nPreferredWidth;
			Alignment = nAlignment;
			Flags = nFlags;
		}
	}

	/// <summary>
	/// The value an item shows in one cell.
	/// </summary>
	public class GosubListViewSubItem
	{
		public string Text;
		public FontStyle FontStyle = FontStyle.Regular;
		public Color ForeColor = Color.Empty;
		public Color BackColor = Color.Empty;

		public void Set(string sText, FontStyle nFontStyle, Color tForeColor, Color tBackColor)
		{
			Text = sText;
			FontStyle = nFontStyle;
			ForeColor = tForeColor;
			BackColor = tBackColor;
		}
	}

	public class GosubListViewItem
	{
		private GosubListViewSubItem[] m_vSubItems;

		public int IconIndex = -1;
		public object Tag;
		public Color DividerColor = Color.Empty;

		internal GosubListViewItem(int nCellCount)
		{
			m_vSubItems = new GosubListViewSubItem[nCellCount];
			for (int i = 0; i < nCellCount; i++)
			{
				m_vSubItems[i] = new GosubListViewSubItem();
			}
		}

		public GosubListViewSubItem this[int nCellIndex]
		{
			get { return m_vSubItems[nCellIndex]; }
		}
	}

	public class GosubListViewItemCollection : ArrayList
	{
	}

	public class CellClickEventArgs : EventArgs
	{
		public int ItemIndex;
		public int CellIndex;
		public bool Handled;

		public CellClickEventArgs(int nItemIndex, int nCellIndex)
		{
			ItemIndex = nItemIndex;
			CellIndex = nCellIndex;
		}
	}
}
