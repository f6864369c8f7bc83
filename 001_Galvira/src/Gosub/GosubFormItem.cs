using System;
using System.Collections;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace Galvira.Gosub
{
	/// <summary>
	/// Item kinds; the forms name the same seven kinds differently, so the other names are aliases.
	/// </summary>
	public enum GosubFormItemType
	{
		Text = 0, Edit = Text,
		SubHeader = 1, SubHeaderText = SubHeader, TextBoxSubHeader = SubHeader, Label = SubHeader,
		Choice = 2, ChoiceEmuListBox = Choice, ComboBox = Choice, ComboBoxItem = Choice, DropDown = Choice,
		Date = 3, DateText = Date, TextBoxDate = Date,
		Amount = 4, AmountText = Amount, TextBoxDecimal = Amount,
		Number = 5, Numeric = Number,
		Password = 6
	}

	/// <summary>
	/// Case rules in three roles: free text as typed, codes in upper case, names with capitalised
	/// words.
	/// </summary>
	public enum GosubFormItemCase
	{
		AsTyped = 0, Exact = AsTyped, Caps = AsTyped, NoCheck = AsTyped, UpperAll = AsTyped, UpperCase = AsTyped, AllFirstUpper = AsTyped,
		Code = 1, Uppercase = Code, Lower = Code,
		Name = 2, ProperCase = Name, Title = Name, TitleCase = Name, FirstUpper = Name, Upper = Name, Any = Name, CaseSensitive = Name
	}

	/// <summary>
	/// One row of a GosubForm: label, value and input rules. The form creates its editor.
	/// </summary>
	public class GosubFormItem
	{
		private const string DATEFORMAT = "dd.MM.yyyy";

		public string Label;
		public GosubFormItemType ItemType;
		public GosubFormItemCase ItemCase;
		public bool Mandatory;
		public int MaxLength;
		public int MinLength;
		public int MaxDecimalPlaces;
		public string Charset;
		/// <summary>
		/// Read each time it is used, so the list may be filled after it is set.
		/// </summary>
		public IList DropDownTexts;
		public DateTime MinDate = DateTime.MinValue;
		public DateTime MaxDate = DateTime.MinValue;

		public event EventHandler TextChanged;

		private string m_sText;
		private bool m_fEnabled = true;
		private bool m_fSyncing;
		private int m_nTypedLength;

		internal GosubForm m_aForm;
		internal System.Windows.Forms.Label m_aLabel;
		internal Control m_aEditor;

		/// <summary>
		/// Null when empty; setting a different value raises TextChanged.
		/// </summary>
		public string Text
		{
			get { return m_sText; }
			set { _SetText(value, true); }
		}

		/// <summary>
		/// Index of Text in DropDownTexts, -1 if it is not there.
		/// </summary>
		public int Choice
		{
			get
			{
				if (m_sText == null || DropDownTexts == null)
				{
					return -1;
				}
				for (int i = 0; i < DropDownTexts.Count; i++)
				{
					if (Convert.ToString(DropDownTexts[i]) == m_sText)
					{
						return i;
					}
				}
				return -1;
			}
			set
			{
				Text = (DropDownTexts != null && value >= 0 && value < DropDownTexts.Count) ? Convert.ToString(DropDownTexts[value]) : null;
			}
		}

		public bool Enabled
		{
			get { return m_fEnabled; }
			set
			{
				m_fEnabled = value;
				if (m_aForm != null)
				{
					m_aForm.UpdateEditor(this);
				}
			}
		}

		/// <summary>
		/// The date in Text, DateTime.MinValue when there is none.
		/// </summary>
		public DateTime GetDate()
		{
			DateTime dtDate;
			if (m_sText != null && DateTime.TryParseExact(m_sText, DATEFORMAT, CultureInfo.InvariantCulture, DateTimeStyles.None, out dtDate))
			{
				return dtDate;
			}
			return DateTime.MinValue;
		}

		public void SetDate(DateTime dtDate)
		{
			Text = dtDate.ToString(DATEFORMAT, CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Puts the focus on the editor and scrolls it into view.
		/// </summary>
		public void Select()
		{
			if (m_aForm != null && m_aEditor != null)
			{
				m_aForm.ScrollControlIntoView(m_aEditor);
				m_aEditor.Focus();
			}
		}

		/// <summary>
		/// Mandatory, lengths, charset, then the kind's own rule; disabled items and sub-headers
		/// are not checked.
		/// </summary>
		internal bool IsValid()
		{
			if (!m_fEnabled || ItemType == GosubFormItemType.SubHeader)
			{
				return true;
			}
			string sText = m_sText;
			if (sText == null)
			{
				return !Mandatory;
			}
			if ((MaxLength > 0 && sText.Length > MaxLength) || sText.Length < MinLength)
			{
				return false;
			}
			if (Charset != null)
			{
				foreach (char c in sText)
				{
					if (Charset.IndexOf(c) < 0)
					{
						return false;
					}
				}
			}
			switch (ItemType)
			{
				case GosubFormItemType.Choice:
					return Choice >= 0;
				case GosubFormItemType.Date:
					DateTime dtDate;
					if (!DateTime.TryParseExact(sText, DATEFORMAT, CultureInfo.InvariantCulture, DateTimeStyles.None, out dtDate))
					{
						return false;
					}
					return (MinDate == DateTime.MinValue || dtDate >= MinDate.Date) &&
						(MaxDate == DateTime.MinValue || dtDate <= MaxDate.Date);
				case GosubFormItemType.Amount:
					decimal dValue;
					int nComma = sText.IndexOf(',');
					if (nComma >= 0 && sText.Length - nComma - 1 > MaxDecimalPlaces)
					{
						return false;
					}
					return decimal.TryParse(sText, NumberStyles.Number, CultureInfo.GetCultureInfo("de-DE"), out dValue);
				case GosubFormItemType.Number:
					foreach (char c in sText)
					{
						if (c < '0' || c > '9')
						{
							return false;
						}
					}
					break;
			}
			return true;
		}

		/// <summary>
		/// Applies the case rule to the value (codes upper case, names capitalised).
		/// </summary>
		internal void ApplyCase()
		{
			if (m_sText == null)
			{
				return;
			}
			if (ItemCase == GosubFormItemCase.Code)
			{
				Text = m_sText.ToUpper();
			}
			else if (ItemCase == GosubFormItemCase.Name)
			{
				char[] vcText = m_sText.ToCharArray();
				for (int i = 0; i < vcText.Length; i++)
				{
					if (i == 0 || vcText[i - 1] == ' ' || vcText[i - 1] == '-')
					{
						vcText[i] = char.ToUpper(vcText[i]);
					}
				}
				Text = new string(vcText);
			}
		}

		/// <summary>
		/// Empties the value without raising TextChanged (GosubForm.ClearAllItems).
		/// </summary>
		internal void Reset()
		{
			m_sText = null;
			UpdateEditorText();
		}

		internal void Editor_TextChanged(object sender, EventArgs e)
		{
			if (m_fSyncing)
			{
				return;
			}
			ComboBox aComboBox = m_aEditor as ComboBox;
			if (aComboBox != null && aComboBox.DropDownStyle == ComboBoxStyle.DropDownList)
			{
				_SetText(aComboBox.SelectedIndex >= 0 ? Convert.ToString(aComboBox.SelectedItem) : null, false);
				return;
			}
			string sTyped = m_aEditor.Text;
			_SetText(sTyped, false);
			_Complete(sTyped);
		}

		internal void Editor_DropDown(object sender, EventArgs e)
		{
			FillDropDown();
		}

		internal void Editor_Leave(object sender, EventArgs e)
		{
			ApplyCase();
		}

		/// <summary>
		/// Loads the current DropDownTexts into a combo box editor.
		/// </summary>
		internal void FillDropDown()
		{
			ComboBox aComboBox = m_aEditor as ComboBox;
			if (aComboBox == null)
			{
				return;
			}
			m_fSyncing = true;
			string sText = aComboBox.Text;
			aComboBox.Items.Clear();
			if (DropDownTexts != null)
			{
				foreach (object aValue in DropDownTexts)
				{
					aComboBox.Items.Add(Convert.ToString(aValue));
				}
			}
			if (aComboBox.DropDownStyle == ComboBoxStyle.DropDownList)
			{
				aComboBox.SelectedIndex = Choice;
			}
			else
			{
				aComboBox.Text = sText;
			}
			m_fSyncing = false;
		}

		private void _SetText(string sText, bool fUpdateEditor)
		{
			if (sText != null && sText.Length == 0)
			{
				sText = null;
			}
			if (sText == m_sText)
			{
				return;
			}
			m_sText = sText;
			if (fUpdateEditor)
			{
				UpdateEditorText();
			}
			if (TextChanged != null)
			{
				TextChanged(this, EventArgs.Empty);
			}
		}

		internal void UpdateEditorText()
		{
			if (m_aEditor == null)
			{
				return;
			}
			m_fSyncing = true;
			ComboBox aComboBox = m_aEditor as ComboBox;
			if (aComboBox != null && aComboBox.DropDownStyle == ComboBoxStyle.DropDownList)
			{
				m_fSyncing = false;
				FillDropDown();
			}
			else
			{
				m_aEditor.Text = m_sText ?? "";
			}
			m_nTypedLength = (m_sText ?? "").Length;
			m_fSyncing = false;
		}

		/// <summary>
		/// Completes typed text from an IGosubStringSet list, selecting the added part; only while
		/// the text grows, so deleting is not undone.
		/// </summary>
		private void _Complete(string sTyped)
		{
			IGosubStringSet aSet = DropDownTexts as IGosubStringSet;
			int nTypedLength = m_nTypedLength;
			m_nTypedLength = sTyped.Length;
			if (aSet == null || sTyped.Length <= nTypedLength || !m_aEditor.ContainsFocus)
			{
				return;
			}
			string sFull = aSet.StartsWith(sTyped);
			if (sFull == null || sFull.Length <= sTyped.Length)
			{
				return;
			}
			Text = sFull;
			m_nTypedLength = sTyped.Length;
			ComboBox aComboBox = m_aEditor as ComboBox;
			if (aComboBox != null)
			{
				aComboBox.SelectionStart = sTyped.Length;
				aComboBox.SelectionLength = sFull.Length - sTyped.Length;
			}
			TextBox aTextBox = m_aEditor as TextBox;
			if (aTextBox != null)
			{
				aTextBox.Select(sTyped.Length, sFull.Length - sTyped.Length);
			}
		}
	}
}
