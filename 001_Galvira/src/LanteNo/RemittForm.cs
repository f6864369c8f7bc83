/*
 * Edits a single remittance, or a single direct debit when built with the debit flag, held as a
 * FinRemitt. The constructor creates and configures the form items and adds them to the base form
 * in display order. ShowRemitt binds the account names, the remittance and the mode, then calls
 * ShowForm. The overrides fill the items from the current account or from the remittance, and
 * OnFormOK validates the entries, writes them back and stores the payee data in the model's memo
 * and payee lists. Changing the order account reads the account's online contact and sets the
 * purpose line limit and date range, which OnFormOK then relies on.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using Galvira.FinModel;
using Galvira.FinTS;
using Galvira.Gosub;
using Galvira.Swift;

namespace Galvira.LanteNo
{
	/// <summary>
	///		Remittance Form for LanteNo
	/// </summary>

	internal class RemittForm : BaseForm
	{
		private GosubFormItem  m_aAcctFormItem;
		private GosubFormItem  m_aPayeeSubHeader;
		private GosubFormItem  m_aPayeeNameFormItem;
		private GosubFormItem  m_aPayeeAcctNoFormItem;
		private GosubFormItem  m_aPayeeBankCodeFormItem;
		private GosubFormItem  m_aAmountSubHeader;
		private GosubFormItem  m_aAmountFormItem;
		private GosubFormItem  m_aDateSubHeader;
		private GosubFormItem  m_aDateFormItem;
		private GosubFormItem  m_aPurposeSubHeader;
		/// <summary>
		/// One item per purpose-of-payment line, MAXREMITTPURPOSELINES in all, each up to 27
		/// characters; lines beyond the contact's limit are disabled and cleared.
		/// </summary>
		private GosubFormItem[] m_vaPaymtPurposeFormItems;
		private LanteNoMainForm m_aMainForm;
		private bool		   m_fDebit;

		/// <summary>
		/// Number of purpose lines OnFormOK reads back; reset to MAXREMITTPURPOSELINES by
		/// ShowRemitt and by each order-account change, then replaced by the contact's
		/// MaxNo_PaymtPurposeLines parameter when that parses.
		/// </summary>
		private int m_nMaxRemittPurposeLines;
		private const int MAXREMITTPURPOSELINES = 14;

		/// <summary>
		/// Set by ShowRemitt and read and written by OnFillValues and OnFormOK, so it must be
		/// assigned before the form is shown.
		/// </summary>
		private FinRemitt m_aRemitt;

		internal RemittForm(LanteNoMainForm aMainForm,
			bool fDebit) : base (Txt.Get(fDebit ? "DebitForm_Header" : "RemittForm_Header"), null, false)
		{

			m_aMainForm = aMainForm;
			m_fDebit = fDebit;

			m_aAcctFormItem = new GosubFormItem();
			m_aPayeeSubHeader = new GosubFormItem();
			m_aPayeeNameFormItem = new GosubFormItem();
			m_aPayeeAcctNoFormItem = new GosubFormItem();
			m_aPayeeBankCodeFormItem = new GosubFormItem();
			m_aAmountSubHeader = new GosubFormItem();
			m_aAmountFormItem = new GosubFormItem();
			m_aDateSubHeader = new GosubFormItem();
			m_aDateFormItem = new GosubFormItem();
			m_aPurposeSubHeader = new GosubFormItem();
			// The date items are created in both modes, so ShowRemitt and the handlers can set
			// their properties even though a debit form never adds them.
			m_vaPaymtPurposeFormItems = new GosubFormItem[MAXREMITTPURPOSELINES];

			for (int i = 0; i < MAXREMITTPURPOSELINES; i++)
			{
				m_vaPaymtPurposeFormItems[i] = new GosubFormItem();
			}
			
			// Order Account

			m_aAcctFormItem.Label = Txt.Get(m_fDebit ? "DebitForm_AcctLabel" : "RemittForm_AcctLabel");
			m_aAcctFormItem.Mandatory = true;
			m_aAcctFormItem.ItemType = GosubFormItemType.ComboBox;

			// Payee

			m_aPayeeSubHeader.Label = Txt.Get(m_fDebit ? "DebitForm_PayeeSubHeader" : "RemittForm_PayeeSubHeader");
			m_aPayeeSubHeader.ItemType = GosubFormItemType.SubHeaderText;

			m_aPayeeNameFormItem.Label = Txt.Get("RemittForm_PayeeNameLabel");
			m_aPayeeNameFormItem.Mandatory = true;
			// Up to 54 characters, which OnFormOK splits into two name fields of at most 27.
			m_aPayeeNameFormItem.MaxLength = 54;
			m_aPayeeNameFormItem.ItemCase = GosubFormItemCase.Any;
			m_aPayeeNameFormItem.DropDownTexts = FinApplication.Model.Payees.PayeeNames;

			m_aPayeeAcctNoFormItem.Label = Txt.Get("RemittForm_PayeeAcctNoLabel");
			m_aPayeeAcctNoFormItem.Mandatory = true;
			// Account number takes 2 to 10 digits, while the bank code below must be exactly 8
			// digits.
			m_aPayeeAcctNoFormItem.MinLength = 2;
			m_aPayeeAcctNoFormItem.MaxLength = 10;
			m_aPayeeAcctNoFormItem.Charset = "0123456789";
			m_aPayeeAcctNoFormItem.DropDownTexts = FinApplication.Model.Memos.AcctNoMemo;

			m_aPayeeBankCodeFormItem.Label = Txt.Get("RemittForm_PayeeBankCodeLabel");
			m_aPayeeBankCodeFormItem.Mandatory = true;
			m_aPayeeBankCodeFormItem.MinLength = 8;
			m_aPayeeBankCodeFormItem.MaxLength = 8;
			m_aPayeeBankCodeFormItem.Charset = "0123456789";
			m_aPayeeBankCodeFormItem.DropDownTexts = FinApplication.Model.Memos.BankCodeMemo;

			// Amount

			m_aAmountSubHeader.Label = Txt.Get("RemittForm_AmountSubHeader");
			m_aAmountSubHeader.ItemType = GosubFormItemType.SubHeaderText;

			m_aAmountFormItem.Label = Txt.Get("RemittForm_AmountLabel");
			m_aAmountFormItem.Mandatory = true;
			// Up to 15 characters with 2 decimals; OnFormOK parses it with SwiftAmt.Parse.
			m_aAmountFormItem.MaxLength = 15;
			m_aAmountFormItem.MaxDecimalPlaces = 2;
			m_aAmountFormItem.ItemType = GosubFormItemType.AmountText;

			// Date (no date form item for debit form)

			if (!fDebit)
			{
				m_aDateSubHeader.Label = Txt.Get("RemittForm_DateSubHeader");
				m_aDateSubHeader.ItemType = GosubFormItemType.SubHeaderText;

				m_aDateFormItem.Label = Txt.Get("RemittForm_DateLabel");
				m_aDateFormItem.ItemType = GosubFormItemType.DateText;
			}

			// Purpose of Payment

			m_aPurposeSubHeader.Label = Txt.Get("RemittForm_PurposeSubHeader");
			m_aPurposeSubHeader.ItemType = GosubFormItemType.SubHeaderText;

			for (int i = 0; i < MAXREMITTPURPOSELINES; i++)
			{
				m_vaPaymtPurposeFormItems[i].MaxLength = 27;
				m_vaPaymtPurposeFormItems[i].ItemCase = GosubFormItemCase.UpperAll;
				m_vaPaymtPurposeFormItems[i].DropDownTexts = FinApplication.Model.Memos.PaymtPurposeMemo;
			}
				
			// Events
			
			m_aAcctFormItem.TextChanged += new EventHandler(OrderingCustAcct_TextChanged);
			// A recognised payee name fills in account number, bank code and the first two purpose
			// lines.
			m_aPayeeNameFormItem.TextChanged += new EventHandler(PayeeNameFormItem_TextChanged);

			// Add fields to form

			AddFormItem(m_aAcctFormItem);

			// Order of these calls is display order; in debit mode the date subheader and item are
			// not added.
			AddFormItem(m_aPayeeSubHeader);
			AddFormItem(m_aPayeeNameFormItem);
			AddFormItem(m_aPayeeAcctNoFormItem);
			AddFormItem(m_aPayeeBankCodeFormItem);

			AddFormItem(m_aAmountSubHeader);
			AddFormItem(m_aAmountFormItem);

			if (!fDebit)
			{
				AddFormItem(m_aDateSubHeader);
				AddFormItem(m_aDateFormItem);
			}

			AddFormItem(m_aPurposeSubHeader);

			for (int i = 0; i < MAXREMITTPURPOSELINES; i++)
			{
				AddFormItem(m_vaPaymtPurposeFormItems[i]);
			}
		}

		internal DialogResult ShowRemitt(string[] vsAcctNames, FinRemitt aRemitt, FormMode nFormMode)
		{
			m_nMaxRemittPurposeLines = MAXREMITTPURPOSELINES;

			m_aRemitt = aRemitt;
			m_aAcctFormItem.DropDownTexts = vsAcctNames;
			// The order account can only be chosen for a new remittance; OnFormOK uses this
			// Enabled state to decide whether to replace OrderingCustAcct.
			m_aAcctFormItem.Enabled = nFormMode == FormMode.New;
			// OnFormOK treats a date equal to MinDate as no date, and the account handler measures
			// MaxDate from it.
			m_aDateFormItem.MinDate = DateTime.Today;
			return this.ShowForm(nFormMode);
		}

		protected override void OnFillDefaults()
		{
			Acct aCurrentAcct = m_aMainForm.CurrentAcct;

			if (aCurrentAcct != null)
			{
				// Uses the main form's current account as the default order account, if there is
				// one.
				m_aAcctFormItem.Text = aCurrentAcct.AcctName;
			}
		}

		protected override void OnFillValues()
		{
			// Finds the ordering account by number and bank code; if none matches, the account
			// item keeps its text.
			Acct aOrdCustAcct = FinApplication.Model.Accts.GetAcctByAcctNo("DE",
				m_aRemitt.OrderingCustAcct.AcctNo, m_aRemitt.OrderingCustAcct.BankCode);

			if (aOrdCustAcct != null)
			{
				m_aAcctFormItem.Text = aOrdCustAcct.AcctName;
			}

			// The two stored name parts are joined with no separator, the reverse of the
			// 27-character split in OnFormOK.
			m_aPayeeNameFormItem.Text = Model.Trim(m_aRemitt.PayeePayerName1 + m_aRemitt.PayeePayerName2);

			if (m_aRemitt.PayeePayerAcct != null)
			{
				m_aPayeeAcctNoFormItem.Text = Model.Trim(m_aRemitt.PayeePayerAcct.AcctNo);
				m_aPayeeBankCodeFormItem.Text = Model.Trim(m_aRemitt.PayeePayerAcct.BankCode);
			}

			if (!m_aRemitt.Amount.IsNull)
			{
				// Formats with a comma as decimal separator and two places.
				m_aAmountFormItem.Text = SwiftAmt.Format(m_aRemitt.Amount.Value, ',', 2);
			}

			if (!m_fDebit)
			{
				if (!m_aRemitt.ScheduledDate.IsNull)
				{
					m_aDateFormItem.SetDate(m_aRemitt.ScheduledDate.ToDateTime());
				}
			}

			if (m_aRemitt.PaymtPurpose != null)
			{
				// At most MAXREMITTPURPOSELINES stored lines are shown; any further lines are
				// ignored.
				int iPaymtPurposeEnd = Math.Min(MAXREMITTPURPOSELINES, m_aRemitt.PaymtPurpose.Length);

				for (int i = 0; i < iPaymtPurposeEnd; i++)
				{
					m_vaPaymtPurposeFormItems[i].Text = Model.Trim(m_aRemitt.PaymtPurpose[i]);
				}
			}
		}

		protected override void OnFormOK(CancelEventArgs e)
		{
			// Looked up by its displayed name; used both to set the ordering account and to find
			// the minimum lead time.
			Acct aAcct = FinApplication.Model.Accts.GetAcctByName(m_aAcctFormItem.Text);

			//	Order Account (may not be changed in edit mode)
			if (m_aAcctFormItem.Enabled)
			{
				m_aRemitt.OrderingCustAcct = new FinAcct(aAcct.AcctNo, "280", aAcct.BankCode);

				m_aMainForm.SelectAcct(aAcct);
			}

			// Payee

			string sPayeePayerName = Model.Trim(m_aPayeeNameFormItem.Text);
			string sPayeePayerName1 = sPayeePayerName;
			string sPayeePayerName2 = null;

			// Example: a 40-character name gives name 1 from the first 27 characters and name 2
			// from the remaining 13, each trimmed; up to 27 characters stays whole in name 1 and
			// name 2 is null.
			if (sPayeePayerName.Length > 27)
			{
				sPayeePayerName1 = Model.Trim(sPayeePayerName.Substring(0, 27));
				sPayeePayerName2 = Model.Trim(sPayeePayerName.Substring(27));
			}

			m_aRemitt.PayeePayerName1 = sPayeePayerName1;
			m_aRemitt.PayeePayerName2 = sPayeePayerName2;

			string sPayeePayerAcctNo = Model.Trim(m_aPayeeAcctNoFormItem.Text);
			string sPayeePayerBankCode = Model.Trim(m_aPayeeBankCodeFormItem.Text);

			m_aRemitt.PayeePayerAcct = new FinAcct(sPayeePayerAcctNo, "280", sPayeePayerBankCode);


			// Amount

			decimal amtValue = SwiftAmt.Parse(m_aAmountFormItem.Text);

			// A zero amount shows a message and keeps the form open; the payee fields assigned
			// above are already written to m_aRemitt at this point.
			if (amtValue == 0)
			{
				FinApplication.ShowMessage("StoForm_ZeroAmt");
				e.Cancel = true;
				return;
			}

			m_aRemitt.Amount = new SwiftAmt(amtValue, "EUR");

			// Scheduled Date

			if (!m_fDebit && m_aDateFormItem.Enabled)
			{
				if (m_aDateFormItem.Text != null)
				{
					DateTime aDateTime = m_aDateFormItem.GetDate();
					// Earliest allowed postdate: today plus the contact's minimum lead days
					// (default 1). Example: today the 10th and a lead of 2 make any date before
					// the 12th, other than today, trigger the warning.
					DateTime aMinDate = m_aDateFormItem.MinDate.AddDays(_GetMinLead(aAcct));

					if (aDateTime.Date == m_aDateFormItem.MinDate)
					{
						// No date given, expecting immediate execution

						m_aRemitt.ScheduledDate = SwiftDate.NullDate;
					}
					else if (aDateTime.Date < aMinDate)
					{
						// Cancel keeps the form open; any other answer clears the scheduled date
						// so the order runs immediately.
						DialogResult res = FinApplication.ShowMessage("RemittForm_MinLeadWarning");
						
						if (res == DialogResult.Cancel)
						{
							e.Cancel = true;
							return;
						}

						m_aRemitt.ScheduledDate = SwiftDate.NullDate;
					}
					else
					{
						// "Postdated"
						DayOfWeek oDayOfWeek = aDateTime.DayOfWeek;

						// On a weekend date, answering No keeps the form open; any other answer
						// keeps the date.
						if (oDayOfWeek == DayOfWeek.Saturday || oDayOfWeek == DayOfWeek.Sunday)
						{
							DialogResult res = FinApplication.ShowMessage("RemittForm_WeekendWarning");

							if (res == DialogResult.No)
							{
								e.Cancel = true;
								return;
							}
						}

						m_aRemitt.ScheduledDate = new SwiftDate(aDateTime);
					}
				}
				else
				{
					m_aRemitt.ScheduledDate = SwiftDate.NullDate;
				}
			}

			// Purpose of Payment

			ArrayList vsPaymtPurpose = new ArrayList(m_nMaxRemittPurposeLines);

			for (int i = 0; i < m_nMaxRemittPurposeLines; i++)
			{
				string s = Model.Trim(m_vaPaymtPurposeFormItems[i].Text);

				if (s != null)
				{
					vsPaymtPurpose.Add(s);
				}
			}

			if (vsPaymtPurpose.Count > 0)
			{
				m_aRemitt.PaymtPurpose = (string[])vsPaymtPurpose.ToArray(typeof(string));
			}
			else
			{
				m_aRemitt.PaymtPurpose = null;
			}

			// Store
			if (sPayeePayerAcctNo != null  &&  sPayeePayerAcctNo != "")
			{
				// Entries are added to the memo lists that feed the drop-downs of these items.
				FinApplication.Model.Memos.AcctNoMemo.Add(sPayeePayerAcctNo);
			}

			if (sPayeePayerBankCode != null  &&  sPayeePayerBankCode != "")
			{
				FinApplication.Model.Memos.BankCodeMemo.Add(sPayeePayerBankCode);
			}

			for (int i = 0; i < vsPaymtPurpose.Count; i++)
			{
				FinApplication.Model.Memos.PaymtPurposeMemo.Add((string)vsPaymtPurpose[i]);
			}

			if (sPayeePayerName != null  &&  sPayeePayerName != "")
			{
				// The payee is stored with the first two purpose items as they stand, not with the
				// collected list.
				FinApplication.Model.Payees.StorePayee(sPayeePayerName, sPayeePayerAcctNo, sPayeePayerBankCode,
					Model.Trim(m_vaPaymtPurposeFormItems[0].Text), Model.Trim(m_vaPaymtPurposeFormItems[1].Text));
			}
		}

		private void OrderingCustAcct_TextChanged(object sender, EventArgs e)
		{
			// Reset first so that a missing account, contact or parameter leaves the full number
			// of lines.
			m_nMaxRemittPurposeLines = MAXREMITTPURPOSELINES;

			string sOrderingCustAcct = m_aAcctFormItem.Text;

			if (sOrderingCustAcct == null || sOrderingCustAcct == "")
			{
				return;
			}

			Acct aAcct = FinApplication.Model.Accts.GetAcctByName(sOrderingCustAcct);

			if (aAcct == null)
			{
				return;
			}

			if (aAcct.ContactName == null || aAcct.ContactName == "")
			{
				return;
			}

			OnlineContact aContact = FinApplication.Model.Contacts.FindContact(aAcct.ContactName);

			if (aContact == null)
			{
				return;
			}

			// Limit to max. no of lines if we have such a restriction 

			string sMaxNoLines = aContact.GetOrderParameter(
				m_fDebit ? "SingDirDeb" : "SingRemitt","MaxNo_PaymtPurposeLines");

			if (sMaxNoLines != null && sMaxNoLines != "")
			{
				try
				{
					// A value that fails to parse is ignored and the limit stays at
					// MAXREMITTPURPOSELINES.
					m_nMaxRemittPurposeLines = Int32.Parse(sMaxNoLines);
				}
				catch {}
			}

			// Post-dateable only for remittances: 
			if (!m_fDebit)
			{
				if (aContact.SupportsOrder(aAcct, "SubmitPostdatedSingRemitt"))
				{
					// Maximum lead of 365 days unless Max_LeadTime parses; MaxDate becomes MinDate
					// plus that many days.
					int nLeadTime = 365;

					string sMaxLeadTime = aContact.GetOrderParameter("SubmitPostdatedSingRemitt","Max_LeadTime");
				
					if (sMaxLeadTime != null && sMaxLeadTime != "")
					{
						try
						{
							nLeadTime = Int32.Parse(sMaxLeadTime);
						}
						catch {}
					}

					m_aDateFormItem.MaxDate = m_aDateFormItem.MinDate.AddDays(nLeadTime);
					m_aDateFormItem.Enabled = true;
				}
				else
				{
					// Without postdated support the date is disabled and cleared, and OnFormOK
					// then leaves ScheduledDate untouched.
					m_aDateFormItem.Enabled = false;
					m_aDateFormItem.Text = null;
				}
			}

			// Purpose of Payment

			for (int i = 0; i < MAXREMITTPURPOSELINES; i++)
			{
				// Example: a limit of 4 enables items 0 to 3 and disables and clears items 4 to
				// 13.
				if (i < m_nMaxRemittPurposeLines)
				{
					m_vaPaymtPurposeFormItems[i].Enabled = true;
				}
				else
				{
					m_vaPaymtPurposeFormItems[i].Enabled = false;
					m_vaPaymtPurposeFormItems[i].Text = null;
				}
			}
		}

		private void PayeeNameFormItem_TextChanged(object sender, EventArgs e)
		{
			string sPayeeName = Model.Trim(m_aPayeeNameFormItem.Text);

			if (sPayeeName != null)
			{
				Payee aPayee = FinApplication.Model.Payees.FindPayee(sPayeeName);

				if (aPayee != null)
				{
					// Overwrites whatever was in these items with the stored payee's values.
					m_aPayeeAcctNoFormItem.Text = aPayee.AcctNo;
					m_aPayeeBankCodeFormItem.Text = aPayee.BankCode;
					m_vaPaymtPurposeFormItems[0].Text = aPayee.Memo1;
					m_vaPaymtPurposeFormItems[1].Text = aPayee.Memo2;
				}
			}
		}

		/// <summary>
		/// Returns the contact's Min_LeadTime in days, or 1 when there is no account, contact name,
		/// contact or parameter, or when it fails to parse.
		/// </summary>
		private int _GetMinLead(Acct aAcct)
		{
			int nLeadTime = 1;

			if (aAcct != null  &&  aAcct.ContactName != null)
			{
				OnlineContact aContact = FinApplication.Model.Contacts.FindContact(aAcct.ContactName);
		
				if (aContact != null)
				{
					string sMinLeadTime = aContact.GetOrderParameter("SubmitPostdatedSingRemitt","Min_LeadTime");
				
					if (sMinLeadTime != null && sMinLeadTime.Length > 0)
					{
						try
						{
							nLeadTime = Int32.Parse(sMinLeadTime);
						}
						catch {}
					}
				}
			}

			return nLeadTime;
		}
	}
}
