/*
 * Lays out a vertical list of GosubFormItem rows on an auto-scrolling panel. AddItem gives each
 * item a Label and, through _CreateEditor, an editor control chosen by its type, wires the item's
 * handlers to it and stores back references on the item. UpdateEditor applies fonts, colours and
 * the editable state to one item and requests a layout. OnLayout then stacks labels and editors
 * from the top, shifted by the scroll position, and OnPaint draws the optional underlines. The
 * font, style and read-only setters rerun UpdateEditor for every item.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;

namespace Galvira.Gosub
{
	public enum GosubFormStyle
	{
		Plain,
		Color
	}

	/// <summary>
	/// A scrolling form of label/value rows: each GosubFormItem gets a label and, unless it is a
	/// sub-header, an editor that fits its kind.
	/// </summary>
	public class GosubForm : Panel
	{
		private ArrayList m_vItems = new ArrayList();
		/// <summary>
		/// Index stored by the setter; the getter only falls back to it when no editor holds the
		/// focus.
		/// </summary>
		private int m_nSelectedItem = -1;
		private bool m_fReadOnly;
		private Font m_aSubHeaderFont;
		private Font m_aLabelFont;
		private Font m_aValueFont;

		public GosubFormStyle Style;
		public ContentAlignment LabelAlign = ContentAlignment.TopLeft;
		public Color ValueUnderlineColor = Color.Empty;
		public Color ValueBackColor = Color.Empty;

		public GosubForm()
		{
			AutoScroll = true;
			BackColor = SystemColors.Window;
		}

		public Font SubHeaderFont
		{
			// Each of the three fonts falls back to the panel's own Font while it is unset (null).
			get { return m_aSubHeaderFont ?? Font; }
			set { m_aSubHeaderFont = value; _UpdateAll(); }
		}

		public Font LabelFont
		{
			get { return m_aLabelFont ?? Font; }
			set { m_aLabelFont = value; _UpdateAll(); }
		}

		public Font ValueFont
		{
			get { return m_aValueFont ?? Font; }
			set { m_aValueFont = value; _UpdateAll(); }
		}

		public bool ReadOnly
		{
			get { return m_fReadOnly; }
			set { m_fReadOnly = value; _UpdateAll(); }
		}

		/// <summary>
		/// Index of the item being edited, -1 for none.
		/// </summary>
		public int SelectedItem
		{
			get
			{
				// Focus wins over the stored index: the first item whose editor contains the focus
				// is reported, so clicking into an editor changes the result without the setter
				// being called.
				for (int i = 0; i < m_vItems.Count; i++)
				{
					Control aEditor = ((GosubFormItem)m_vItems[i]).m_aEditor;
					if (aEditor != null && aEditor.ContainsFocus)
					{
						return i;
					}
				}
				return m_nSelectedItem;
			}
			set
			{
				m_nSelectedItem = value;
				if (value >= 0 && value < m_vItems.Count)
				{
					((GosubFormItem)m_vItems[value]).Select();
				}
				else
				{
					// Any out-of-range value, -1 included, resets the selection to none and, if
					// the focus is inside the form, moves it to the panel itself so that no editor
					// keeps it.
					m_nSelectedItem = -1;
					if (ContainsFocus)
					{
						Focus();
					}
				}
			}
		}

		public void AddItem(GosubFormItem aItem)
		{
			aItem.m_aForm = this;
			aItem.m_aLabel = new Label();
			aItem.m_aLabel.Text = aItem.Label;
			aItem.m_aEditor = _CreateEditor(aItem);
			Controls.Add(aItem.m_aLabel);
			if (aItem.m_aEditor != null)
			{
				Controls.Add(aItem.m_aEditor);
			}
			// The item goes into the list before UpdateEditor, because the PerformLayout it
			// triggers positions only rows found in m_vItems.
			m_vItems.Add(aItem);
			UpdateEditor(aItem);
			aItem.UpdateEditorText();
		}

		/// <summary>
		/// Empties every value; the items stay.
		/// </summary>
		public void ClearAllItems()
		{
			foreach (GosubFormItem aItem in m_vItems)
			{
				aItem.Reset();
			}
			// Scrolls back to the top after the values are emptied.
			AutoScrollPosition = Point.Empty;
		}

		public void RemoveAllItems()
		{
			foreach (GosubFormItem aItem in m_vItems)
			{
				Controls.Remove(aItem.m_aLabel);
				aItem.m_aLabel.Dispose();
				if (aItem.m_aEditor != null)
				{
					Controls.Remove(aItem.m_aEditor);
					aItem.m_aEditor.Dispose();
				}
				// The back references are cleared so a removed item no longer points at its
				// disposed controls; it needs AddItem again to be shown.
				aItem.m_aForm = null;
				aItem.m_aLabel = null;
				aItem.m_aEditor = null;
			}
			m_vItems.Clear();
			m_nSelectedItem = -1;
		}

		/// <summary>
		/// Ends editing: the case rules are applied to every value.
		/// </summary>
		public void Finish()
		{
			foreach (GosubFormItem aItem in m_vItems)
			{
				aItem.ApplyCase();
			}
		}

		/// <summary>
		/// Returns the first item whose value breaks its rules, or null.
		/// </summary>
		public GosubFormItem Validate()
		{
			// Case rules run first, so values are checked in their final form; items are tested in
			// the order they were added.
			Finish();
			foreach (GosubFormItem aItem in m_vItems)
			{
				if (!aItem.IsValid())
				{
					return aItem;
				}
			}
			return null;
		}

		internal void UpdateEditor(GosubFormItem aItem)
		{
			bool fSubHeader = (aItem.ItemType == GosubFormItemType.SubHeader);
			aItem.m_aLabel.Text = aItem.Label;
			aItem.m_aLabel.Font = fSubHeader ? SubHeaderFont : LabelFont;
			aItem.m_aLabel.TextAlign = fSubHeader ? ContentAlignment.MiddleLeft : LabelAlign;
			// Only sub-headers in Color style get ValueBackColor; every other label is
			// transparent.
			aItem.m_aLabel.BackColor = (fSubHeader && Style == GosubFormStyle.Color) ? ValueBackColor : Color.Transparent;

			Control aEditor = aItem.m_aEditor;
			if (aEditor == null)
			{
				return;
			}
			bool fEditable = aItem.Enabled && !m_fReadOnly;
			aEditor.Font = ValueFont;
			TextBox aTextBox = aEditor as TextBox;
			if (aTextBox != null)
			{
				// Text boxes stay enabled but become read-only and leave the tab order; other
				// editors, such as combo boxes, are disabled instead.
				aTextBox.ReadOnly = !fEditable;
				aTextBox.TabStop = fEditable;
			}
			else
			{
				aEditor.Enabled = fEditable;
			}
			// ValueBackColor is used only for an editable value in Color style when that colour is
			// set; otherwise the editor is Window-coloured.
			aEditor.BackColor = (fEditable && Style == GosubFormStyle.Color && !ValueBackColor.IsEmpty) ? ValueBackColor : SystemColors.Window;
			PerformLayout();
		}

		protected override void OnLayout(LayoutEventArgs e)
		{
			base.OnLayout(e);
			int nWidth = ClientSize.Width;
			// Room for the vertical scroll bar, which Mono keeps inside the client area (else a
			// horizontal one appears).
			nWidth -= SystemInformation.VerticalScrollBarWidth;
			// AutoScrollPosition.Y is zero or negative, so when scrolled down the rows start above
			// the visible area; 2 pixels are kept as a top margin.
			int nY = AutoScrollPosition.Y + 2;
			foreach (GosubFormItem aItem in m_vItems)
			{
				Label aLabel = aItem.m_aLabel;
				// Sub-header labels get 6 extra pixels, other labels 1: with a 13-pixel font that
				// is 19 and 14.
				int nLabelHeight = aLabel.Font.Height + ((aItem.ItemType == GosubFormItemType.SubHeader) ? 6 : 1);
				aLabel.Bounds = new Rectangle(2, nY, Math.Max(1, nWidth - 4), nLabelHeight);
				nY += nLabelHeight;
				if (aItem.m_aEditor != null)
				{
					// With nWidth 300 after the scroll bar allowance, the label spans x 2 to 298
					// and the editor x 4 to 296; the editor takes its preferred height and 4
					// pixels follow as a gap.
					aItem.m_aEditor.Bounds = new Rectangle(4, nY, Math.Max(1, nWidth - 8), aItem.m_aEditor.PreferredSize.Height);
					nY += aItem.m_aEditor.Height + 4;
				}
			}
			// Repaints the panel so the underlines follow the editors' new positions.
			Invalidate();
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			if (ValueUnderlineColor.IsEmpty)
			{
				return;
			}
			using (Pen aPen = new Pen(ValueUnderlineColor))
			{
				foreach (GosubFormItem aItem in m_vItems)
				{
					if (aItem.m_aEditor != null)
					{
						Rectangle tBounds = aItem.m_aEditor.Bounds;
						// The underline runs 1 pixel below the editor's bottom edge, inside the
						// 4-pixel gap left by OnLayout.
						e.Graphics.DrawLine(aPen, tBounds.Left, tBounds.Bottom + 1, tBounds.Right, tBounds.Bottom + 1);
					}
				}
			}
		}

		private Control _CreateEditor(GosubFormItem aItem)
		{
			Control aEditor;
			switch (aItem.ItemType)
			{
				case GosubFormItemType.SubHeader:
					// Sub-headers have no editor; AddItem, UpdateEditor, layout and painting all
					// skip the missing one.
					return null;
				case GosubFormItemType.Choice:
					ComboBox aChoice = new ComboBox();
					aChoice.DropDownStyle = ComboBoxStyle.DropDownList;
					// A Choice allows only the listed entries, and a selection change is routed to
					// the item's text-changed handler; returning here means it gets no TextChanged
					// or Leave handler.
					aChoice.DropDown += new EventHandler(aItem.Editor_DropDown);
					aChoice.SelectedIndexChanged += new EventHandler(aItem.Editor_TextChanged);
					return aChoice;
			}

			// Text items with suggestion texts get an editable combo box, so free text and the
			// drop-down list both work.
			if (aItem.ItemType == GosubFormItemType.Text && aItem.DropDownTexts != null)
			{
				ComboBox aComboBox = new ComboBox();
				aComboBox.DropDownStyle = ComboBoxStyle.DropDown;
				aComboBox.DropDown += new EventHandler(aItem.Editor_DropDown);
				if (aItem.MaxLength > 0)
				{
					aComboBox.MaxLength = aItem.MaxLength;
				}
				aEditor = aComboBox;
			}
			else
			{
				TextBox aTextBox = new TextBox();
				aTextBox.ContextMenu = GosubEditMenu.Create(aTextBox);
				if (aItem.MaxLength > 0)
				{
					aTextBox.MaxLength = aItem.MaxLength;
				}
				if (aItem.ItemCase == GosubFormItemCase.Code)
				{
					// Code-case items are upper-cased as they are typed.
					aTextBox.CharacterCasing = CharacterCasing.Upper;
				}
				switch (aItem.ItemType)
				{
					case GosubFormItemType.Password:
						aTextBox.PasswordChar = '*';
						break;
					case GosubFormItemType.Amount:
						aTextBox.TextAlign = HorizontalAlignment.Right;
						break;
					case GosubFormItemType.Date:
						// Date items get a fixed length of 10, replacing any MaxLength set above.
						aTextBox.MaxLength = 10;
						break;
					case GosubFormItemType.Number:
						// Digits and control characters only, the same rule as the NumericOnly
						// style of GosubTextBox.
						aTextBox.KeyPress += new KeyPressEventHandler(Number_KeyPress);
						break;
				}
				aEditor = aTextBox;
			}
			// Text boxes and editable combo boxes share the item's text-changed and leave
			// handlers.
			aEditor.TextChanged += new EventHandler(aItem.Editor_TextChanged);
			aEditor.Leave += new EventHandler(aItem.Editor_Leave);
			return aEditor;
		}

		private void Number_KeyPress(object sender, KeyPressEventArgs e)
		{
			if (!char.IsDigit(e.KeyChar) && !char.IsControl(e.KeyChar))
			{
				e.Handled = true;
			}
		}

		private void _UpdateAll()
		{
			foreach (GosubFormItem aItem in m_vItems)
			{
				UpdateEditor(aItem);
			}
		}
	}
}
