/*
 * Dialog that edits one balance of an account statement, either opening or closing. Each balance
 * is shown as a read-only date, a sign choice and an unsigned amount. The two balances are linked
 * by the statement's change amount, closing = opening + change, and editing the enabled side
 * recomputes the other side on every change. m_fIgnoreTextChange is raised while code writes the
 * fields, so filling one side does not re-trigger the handlers. On OK the edited balance is
 * written back, and the account's balance is set to the statement's closing amount.
 */
using System;
using System.Windows.Forms;
using System.ComponentModel;
using Galvira.Gosub;
using Galvira.Swift;
using Galvira.FinModel;

namespace Galvira.LanteNo
{
	//
	// BalanceForm
	//
	internal class BalanceForm : BaseForm
	{
		internal BalanceForm()
		: base(Txt.Get("BalanceForm_Header"), null, false)
		{
			// The order of these texts pairs with the Sign.Negative and Sign.Positive values that
			// are stored in Choice below.
			m_vsSigns = new String[] { Txt.Get("BalanceForm_Negative"), Txt.Get("BalanceForm_Positive") };
			// ClosingBalanceSubHeader
			m_aClosingBalanceSubHeader.Label = Txt.Get("BalanceForm_ClosingBalanceSubHeader");
			m_aClosingBalanceSubHeader.ItemType = GosubFormItemType.SubHeader;
			// ClosingBalanceDate
			m_aClosingBalanceDateFormItem.Label = Txt.Get("BalanceForm_DateLabel");
			m_aClosingBalanceDateFormItem.Mandatory = true;
			m_aClosingBalanceDateFormItem.ItemType = GosubFormItemType.Date;
			// Dates are display-only; only sign and amount can be edited.
			m_aClosingBalanceDateFormItem.Enabled = false;
			// ClosingSign
			m_aClosingBalanceSignFormItem.Label = Txt.Get("BalanceForm_SignLabel");
			m_aClosingBalanceSignFormItem.ItemType = GosubFormItemType.Choice;
			m_aClosingBalanceSignFormItem.Mandatory = true;
			m_aClosingBalanceSignFormItem.DropDownTexts = m_vsSigns;
			// ClosingAmount
			m_aClosingBalanceAmountFormItem.Label = Txt.Get("BalanceForm_AmountLabel");
			m_aClosingBalanceAmountFormItem.Mandatory = true;
			m_aClosingBalanceAmountFormItem.MaxLength = 15;
			m_aClosingBalanceAmountFormItem.MaxDecimalPlaces = 2;
			m_aClosingBalanceAmountFormItem.ItemType = GosubFormItemType.Amount;
			// OpeningBalanceSubHeader
			m_aOpeningBalanceSubHeader.Label = Txt.Get("BalanceForm_OpeningBalanceSubHeader");
			m_aOpeningBalanceSubHeader.ItemType = GosubFormItemType.SubHeader;
			// OpeningBalanceDate
			m_aOpeningBalanceDateFormItem.Label = Txt.Get("BalanceForm_DateLabel");
			m_aOpeningBalanceDateFormItem.Mandatory = true;
			m_aOpeningBalanceDateFormItem.ItemType = GosubFormItemType.Date;
			m_aOpeningBalanceDateFormItem.Enabled = false;
			// OpeningSign
			m_aOpeningBalanceSignFormItem.Label = Txt.Get("BalanceForm_SignLabel");
			m_aOpeningBalanceSignFormItem.ItemType = GosubFormItemType.Choice;
			m_aOpeningBalanceSignFormItem.Mandatory = true;
			m_aOpeningBalanceSignFormItem.DropDownTexts = m_vsSigns;
			// OpeningAmount
			m_aOpeningBalanceAmountFormItem.Label = Txt.Get("BalanceForm_AmountLabel");
			m_aOpeningBalanceAmountFormItem.Mandatory = true;
			m_aOpeningBalanceAmountFormItem.MaxLength = 15;
			m_aOpeningBalanceAmountFormItem.MaxDecimalPlaces = 2;
			m_aOpeningBalanceAmountFormItem.ItemType = GosubFormItemType.Amount;
			// Events
			m_aClosingBalanceSignFormItem.TextChanged += new EventHandler(ClosingBalanceSignFormItem_TextChanged);
			m_aClosingBalanceAmountFormItem.TextChanged += new EventHandler(ClosingBalanceAmountFormItem_TextChanged);
			m_aOpeningBalanceSignFormItem.TextChanged += new EventHandler(OpeningBalanceSignFormItem_TextChanged);
			m_aOpeningBalanceAmountFormItem.TextChanged += new EventHandler(OpeningBalanceAmountFormItem_TextChanged);
			// Add
			AddFormItem(m_aClosingBalanceSubHeader);
			AddFormItem(m_aClosingBalanceDateFormItem);
			AddFormItem(m_aClosingBalanceSignFormItem);
			AddFormItem(m_aClosingBalanceAmountFormItem);
			AddFormItem(m_aOpeningBalanceSubHeader);
			AddFormItem(m_aOpeningBalanceDateFormItem);
			AddFormItem(m_aOpeningBalanceSignFormItem);
			AddFormItem(m_aOpeningBalanceAmountFormItem);
		}

		/* "Open" / "Edit" */

		internal DialogResult ShowBalance(AcctStmt aAcctStmt, bool fOpening, BaseForm.FormMode nFormMode)
		{
			m_fOpening = fOpening;
			// Items
			m_aClosingBalanceSignFormItem.Enabled  = !fOpening;
			m_aClosingBalanceAmountFormItem.Enabled  = !fOpening;
			m_aOpeningBalanceSignFormItem.Enabled  = fOpening;
			m_aOpeningBalanceAmountFormItem.Enabled  = fOpening;
			// Show
			m_aAcctStmt = aAcctStmt;
			return base.ShowForm(nFormMode);
		}

		protected override void OnFillValues()
		{
			// Dates
			m_aClosingBalanceDateFormItem.SetDate(m_aAcctStmt.ClosingDate.ToDateTime());
			m_aOpeningBalanceDateFormItem.SetDate(m_aAcctStmt.OpeningDate.ToDateTime());
			// ClosingBalance
			_FillClosingBalance(m_aAcctStmt.ClosingAmount);
			// OpeningBalance
			_FillOpeningBalance(m_aAcctStmt.OpeningAmount);
		}

		protected override void OnFormOK(CancelEventArgs e)
		{
			if (m_fOpening)
			{
				// In opening mode only the opening amount is assigned here.
				m_aAcctStmt.OpeningAmount = _ReadOpeningBalance();
			}
			else
			{
				m_aAcctStmt.ClosingAmount = _ReadClosingBalance();
			}
			// The account balance always follows the statement's closing amount, whichever side
			// was edited.
			m_aAcctStmt.Acct.BalanceAmount = m_aAcctStmt.ClosingAmount;
		}

		private void ClosingBalanceSignFormItem_TextChanged(object sender, EventArgs e)
		{
			if (!m_fIgnoreTextChange)
			{
				// OpeningBalance
				_FillOpeningBalance(_ReadClosingBalance() - m_aAcctStmt.ChangeAmount);
			}
		}

		private void ClosingBalanceAmountFormItem_TextChanged(object sender, EventArgs e)
		{
			if (!m_fIgnoreTextChange)
			{
				// OpeningBalance
				_FillOpeningBalance(_ReadClosingBalance() - m_aAcctStmt.ChangeAmount);
			}
		}

		private void OpeningBalanceSignFormItem_TextChanged(object sender, EventArgs e)
		{
			if (!m_fIgnoreTextChange)
			{
				// ClosingBalance
				_FillClosingBalance(_ReadOpeningBalance() + m_aAcctStmt.ChangeAmount);
			}
		}

		private void OpeningBalanceAmountFormItem_TextChanged(object sender, EventArgs e)
		{
			if (!m_fIgnoreTextChange)
			{
				// ClosingBalance
				_FillClosingBalance(_ReadOpeningBalance() + m_aAcctStmt.ChangeAmount);
			}
		}

		private void _FillClosingBalance(decimal dClosingAmount)
		{
			// Raised while Choice and Text are written, because both writes raise TextChanged and
			// would otherwise recompute the other side from half-updated fields.
			m_fIgnoreTextChange = true;
			// Value
			if (dClosingAmount < 0m)
			{
				m_aClosingBalanceSignFormItem.Choice = (int)Sign.Negative;
				// The amount field holds only the absolute value; the sign lives in the choice
				// item.
				dClosingAmount = -dClosingAmount;
			}
			else
			{
				m_aClosingBalanceSignFormItem.Choice = (int)Sign.Positive;
			}
			// Value
			m_aClosingBalanceAmountFormItem.Text = SwiftAmt.Format(dClosingAmount, ',', 2);
			m_fIgnoreTextChange = false;
		}

		private decimal _ReadClosingBalance()
		{
			decimal dClosingAmount = 0m;
			// A null amount text reads as 0, whatever sign is chosen.
			if (m_aClosingBalanceAmountFormItem.Text != null)
			{
				// Amount and Sign
				dClosingAmount = SwiftAmt.Parse(m_aClosingBalanceAmountFormItem.Text);
				if (m_aClosingBalanceSignFormItem.Choice == (int)Sign.Negative)
				{
					dClosingAmount = -dClosingAmount;
				}
			}
			return (dClosingAmount);
		}

		private void _FillOpeningBalance(decimal dOpeningAmount)
		{
			m_fIgnoreTextChange = true;
			// Value
			if (dOpeningAmount < 0m)
			{
				m_aOpeningBalanceSignFormItem.Choice = (int)Sign.Negative;
				dOpeningAmount = -dOpeningAmount;
			}
			else
			{
				m_aOpeningBalanceSignFormItem.Choice = (int)Sign.Positive;
			}
			// Value
			m_aOpeningBalanceAmountFormItem.Text = SwiftAmt.Format(dOpeningAmount, ',', 2);
			m_fIgnoreTextChange = false;
		}

		/// <summary>
		/// Mirror of _ReadClosingBalance: the parsed amount is negated when the negative sign is
		/// chosen.
		/// </summary>
		private decimal _ReadOpeningBalance()
		{
			decimal dOpeningAmount = 0m;
			if (m_aOpeningBalanceAmountFormItem.Text != null)
			{
				// Amount and Sign
				dOpeningAmount = SwiftAmt.Parse(m_aOpeningBalanceAmountFormItem.Text);
				if (m_aOpeningBalanceSignFormItem.Choice == (int)Sign.Negative)
				{
					dOpeningAmount = -dOpeningAmount;
				}
			}
			return (dOpeningAmount);
		}

		private String[] m_vsSigns;

		private GosubFormItem m_aClosingBalanceSubHeader = new GosubFormItem();
		private GosubFormItem m_aClosingBalanceDateFormItem = new GosubFormItem();
		private GosubFormItem m_aClosingBalanceSignFormItem = new GosubFormItem();
		private GosubFormItem m_aClosingBalanceAmountFormItem = new GosubFormItem();

		private GosubFormItem m_aOpeningBalanceSubHeader = new GosubFormItem();
		private GosubFormItem m_aOpeningBalanceDateFormItem = new GosubFormItem();
		private GosubFormItem m_aOpeningBalanceSignFormItem = new GosubFormItem();
		private GosubFormItem m_aOpeningBalanceAmountFormItem = new GosubFormItem();

		private AcctStmt m_aAcctStmt;
		private bool m_fOpening;
		/// <summary>
		/// True only while a fill helper is writing fields; every handler checks it before
		/// recomputing.
		/// </summary>
		private bool m_fIgnoreTextChange;
	}
}
