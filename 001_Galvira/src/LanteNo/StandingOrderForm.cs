/*
 * Dialog for creating or editing a standing order. ShowSto stores the order and the mode, the base
 * form fills defaults or existing values, and OnFormOK writes the fields back into the same
 * AcctSto object. Account, frequency, first date and execution day are editable only for a new
 * order, and their Enabled flags later decide which of them OnFormOK writes. Changing the account
 * reloads order parameters from the account's contact, choosing a known payee copies its stored
 * details, and picking a date sets the matching execution day.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Collections;
using Galvira.Gosub;
using Galvira.Swift;
using Galvira.FinTS;
using Galvira.FinModel;

namespace Galvira.LanteNo
{
	internal class StandingOrderForm : BaseForm
	{
		/// <summary>
		/// Index order matches the Choice switch in OnFormOK (0 Monthly through 4 Annually), so the
		/// two must change together. The texts are looked up once, when the class is initialized.
		/// </summary>
		static private string[] g_vsFreqStrings =
			new string [] {
							Txt.Get("AcctSto_Monthly"),
							Txt.Get("AcctSto_BiMonthly"),
							Txt.Get("AcctSto_Quarterly"),
							Txt.Get("AcctSto_SemiAnnually"),
							Txt.Get("AcctSto_Annually")
						  };

		private GosubFormItem m_aAcctFormItem;
		private GosubFormItem m_aPayeeSubHeader;
		private GosubFormItem m_aPayeeNameFormItem;
		private GosubFormItem m_aPayeeAcctNoFormItem;
		private GosubFormItem m_aPayeeBankCodeFormItem;
		private GosubFormItem m_aAmountSubHeader;
		private GosubFormItem m_aAmountFormItem;
		private GosubFormItem m_aScheduleSubHeader;
		private GosubFormItem m_aFreqFormItem;
		private GosubFormItem m_aNextDateFormItem;
		private GosubFormItem m_aExecDayFormItem;
		private GosubFormItem m_aPurposeSubHeader;
		private GosubFormItem m_aPaymtPurpose1FormItem;
		private GosubFormItem m_aPaymtPurpose2FormItem;
		
		private LanteNoMainForm m_aMainForm;
		private AcctSto m_aSto;
		/// <summary>
		/// True in New mode; it also selects the order type used to read contact parameters.
		/// </summary>
		private bool m_fNew;


		internal StandingOrderForm(LanteNoMainForm aMainForm) :
				base(Txt.Get("StoForm_Header"), null, false)
		{
			m_aMainForm = aMainForm;

			m_aAcctFormItem = new GosubFormItem();

			m_aPayeeSubHeader = new GosubFormItem();
			m_aPayeeNameFormItem = new GosubFormItem();
			m_aPayeeAcctNoFormItem = new GosubFormItem();
			m_aPayeeBankCodeFormItem = new GosubFormItem();

			m_aAmountSubHeader = new GosubFormItem();
			m_aAmountFormItem = new GosubFormItem();

			m_aScheduleSubHeader = new GosubFormItem();
			m_aFreqFormItem = new GosubFormItem();
			m_aNextDateFormItem = new GosubFormItem();
			m_aExecDayFormItem = new GosubFormItem();

			m_aPurposeSubHeader = new GosubFormItem();
			m_aPaymtPurpose1FormItem = new GosubFormItem();
			m_aPaymtPurpose2FormItem = new GosubFormItem();

			// From-Account:

			m_aAcctFormItem.Label = Txt.Get("StoForm_FromAcctLabel");
			m_aAcctFormItem.Mandatory = true;
			m_aAcctFormItem.ItemType = GosubFormItemType.DropDown;

			// Payee:

			m_aPayeeSubHeader.Label = Txt.Get("StoForm_PayeeSubHeader");
			m_aPayeeSubHeader.ItemType = GosubFormItemType.SubHeader;

			m_aPayeeNameFormItem.Label = Txt.Get("StoForm_PayeeNameLabel");
			m_aPayeeNameFormItem.Mandatory = true;
			m_aPayeeNameFormItem.MaxLength = 54;
			m_aPayeeNameFormItem.ItemCase = GosubFormItemCase.CaseSensitive;
			m_aPayeeNameFormItem.DropDownTexts = FinApplication.Model.Payees.PayeeNames;

			m_aPayeeAcctNoFormItem.Label = Txt.Get("StoForm_PayeeAcctNoLabel");
			m_aPayeeAcctNoFormItem.Mandatory = true;
			// Account number must be 2 to 10 digits and bank code exactly 8, both limited to the
			// digit charset.
			m_aPayeeAcctNoFormItem.MinLength = 2;
			m_aPayeeAcctNoFormItem.MaxLength = 10;
			m_aPayeeAcctNoFormItem.Charset = "0123456789";
			m_aPayeeAcctNoFormItem.DropDownTexts = FinApplication.Model.Memos.AcctNoMemo;

			m_aPayeeBankCodeFormItem.Label = Txt.Get("StoForm_PayeeBankCodeLabel");
			m_aPayeeBankCodeFormItem.Mandatory = true;
			m_aPayeeBankCodeFormItem.MinLength = 8;
			m_aPayeeBankCodeFormItem.MaxLength = 8;
			m_aPayeeBankCodeFormItem.Charset = "0123456789";
			m_aPayeeBankCodeFormItem.DropDownTexts = FinApplication.Model.Memos.BankCodeMemo;

			// Amount:

			m_aAmountSubHeader.Label = Txt.Get("StoForm_AmountSubHeader");
			m_aAmountSubHeader.ItemType = GosubFormItemType.SubHeader;

			m_aAmountFormItem.Label = Txt.Get("StoForm_AmountLabel");
			m_aAmountFormItem.Mandatory = true;
			m_aAmountFormItem.MaxLength = 15;
			// Up to 15 characters with at most two decimals; a zero amount is rejected later in
			// OnFormOK, not by the item.
			m_aAmountFormItem.MaxDecimalPlaces = 2;
			m_aAmountFormItem.ItemType = GosubFormItemType.Amount;
			
			// Schedule:

			m_aScheduleSubHeader.Label = Txt.Get("StoForm_ScheduleSubHeader");
			m_aScheduleSubHeader.ItemType = GosubFormItemType.SubHeader;

			m_aFreqFormItem.Label = Txt.Get("StoForm_FreqLabel");
			m_aFreqFormItem.Mandatory = true;
			m_aFreqFormItem.ItemType = GosubFormItemType.DropDown;
			// OnFormOK maps the Choice index, not the displayed text, to AcctStoFreq.
			m_aFreqFormItem.DropDownTexts = g_vsFreqStrings;

			// No label is set here; ShowSto sets a first-date or next-date label depending on the
			// mode.
			m_aNextDateFormItem.Mandatory = true;
			m_aNextDateFormItem.ItemType = GosubFormItemType.Date;

			m_aExecDayFormItem.Label = Txt.Get("StoForm_ExecDayLabel");
			m_aExecDayFormItem.Mandatory = true;
			// AcctFormItem_TextChanged fills this list from the contact's allowed month days.
			m_aExecDayFormItem.ItemType = GosubFormItemType.DropDown;

			// Purpose:

			m_aPurposeSubHeader.Label = Txt.Get("StoForm_PurposeSubHeader");
			m_aPurposeSubHeader.ItemType = GosubFormItemType.SubHeader;

			// The purpose lines have no label of their own and allow 27 characters each.
			m_aPaymtPurpose1FormItem.MaxLength = 27;
			m_aPaymtPurpose1FormItem.ItemCase = GosubFormItemCase.NoCheck;
			m_aPaymtPurpose1FormItem.DropDownTexts = FinApplication.Model.Memos.PaymtPurposeMemo;

			m_aPaymtPurpose2FormItem.MaxLength = 27;
			m_aPaymtPurpose2FormItem.ItemCase = GosubFormItemCase.NoCheck;
			m_aPaymtPurpose2FormItem.DropDownTexts = FinApplication.Model.Memos.PaymtPurposeMemo;
			
			// Intercept events:

			m_aAcctFormItem.TextChanged += new System.EventHandler(this.AcctFormItem_TextChanged);
			m_aPayeeNameFormItem.TextChanged += new System.EventHandler(this.PayeeNameFormItem_TextChanged);
			m_aNextDateFormItem.TextChanged += new System.EventHandler(this.NextDateFormItem_TextChanged);

			// Add Form Items:

			this.AddFormItem(m_aAcctFormItem);

			this.AddFormItem(m_aPayeeSubHeader);
			this.AddFormItem(m_aPayeeNameFormItem);
			this.AddFormItem(m_aPayeeAcctNoFormItem);
			this.AddFormItem(m_aPayeeBankCodeFormItem);

			this.AddFormItem(m_aAmountSubHeader);
			this.AddFormItem(m_aAmountFormItem);

			this.AddFormItem(m_aScheduleSubHeader);
			this.AddFormItem(m_aFreqFormItem);
			this.AddFormItem(m_aNextDateFormItem);
			this.AddFormItem(m_aExecDayFormItem);

			this.AddFormItem(m_aPurposeSubHeader);
			this.AddFormItem(m_aPaymtPurpose1FormItem);
			this.AddFormItem(m_aPaymtPurpose2FormItem);
		}

		/// <summary>
		/// aSto is edited in place, so on OK the caller's object already holds the new values.
		/// </summary>
		internal DialogResult ShowSto(string[] vsAcctNames, AcctSto aSto, FormMode nFormMode)
		{
			m_aSto = aSto;

			// Set up from-account selection:

			m_aAcctFormItem.DropDownTexts = vsAcctNames;

			// Only allow to modify account, frequency and dates for a new standing order:

			m_fNew = nFormMode == FormMode.New;

			// These flags must be set before ShowForm, because the TextChanged handlers and
			// OnFormOK test them.
			m_aAcctFormItem.Enabled = m_fNew;
			m_aFreqFormItem.Enabled = m_fNew;
			m_aNextDateFormItem.Enabled = m_fNew;
			m_aExecDayFormItem.Enabled = m_fNew;

			// Change caption depending on mode:

			if(m_fNew)
				m_aNextDateFormItem.Label = Txt.Get("StoForm_FirstDateLabel");
			else
				m_aNextDateFormItem.Label = Txt.Get("StoForm_NextDateLabel");

			// Show the form:

			return this.ShowForm(nFormMode);
		}

		protected override void OnFillDefaults()
		{
			// With no account selected in the main window, Choice 0 picks the first entry of
			// vsAcctNames instead.
			Acct aAcct = m_aMainForm.CurrentAcct;
			if(aAcct != null)
			{
				// Pre-select the account in the main window as default:

				m_aAcctFormItem.Text = aAcct.AcctName;
			}
			else
			{
				// Pre-select the first account in the selection list as default:

				m_aAcctFormItem.Choice = 0;
			}
			// Choice 0 is Monthly in g_vsFreqStrings.
			m_aFreqFormItem.Choice = 0; // pre-select
		}

		/// <summary>
		/// Loads an existing order. The account is looked up by country DE plus the ordering
		/// account and bank code; if none matches, the account item is left unset.
		/// </summary>
		protected override void OnFillValues()
		{
			// From-Account (depending on changeable value):

			Acct aAcct = FinApplication.Model.Accts.GetAcctByAcctNo("DE", m_aSto.OrderingAcctNo, m_aSto.OrderingBankCode);

			if(aAcct != null)
				m_aAcctFormItem.Text = aAcct.AcctName;

			// Payee:

			m_aPayeeNameFormItem.Text = m_aSto.PayeeName;
			m_aPayeeAcctNoFormItem.Text = m_aSto.PayeeAcctNo;
			m_aPayeeBankCodeFormItem.Text = m_aSto.PayeeBankCode;

			// Amount:

			if(m_aSto.Value != 0)
				m_aAmountFormItem.Text = SwiftAmt.Format(m_aSto.Value, ',', 2);

			// Purpose:

			if(m_aSto.PaymtPurpose != null)
			{
				string[] vsLines = m_aSto.PaymtPurpose;

				// Only the first two purpose lines are shown. OnFormOK rebuilds PaymtPurpose from
				// these two fields, so any further lines are not kept when saved.
				if(vsLines.Length >= 1)
					m_aPaymtPurpose1FormItem.Text = Model.Trim(vsLines[0]);

				if(vsLines.Length >= 2)
					m_aPaymtPurpose2FormItem.Text = Model.Trim(vsLines[1]);
			}

			// Schedule:

			m_aFreqFormItem.Text = m_aSto.GetFreqString();
			m_aNextDateFormItem.SetDate(m_aSto.ScheduledDate);
			m_aExecDayFormItem.Text = m_aSto.GetExecDayString();
		}

		/// <summary>
		/// Writes the form into m_aSto in place. Account and payee are written before the
		/// zero-amount check, so they stay changed on the object even when that check cancels.
		/// </summary>
		protected override void OnFormOK(CancelEventArgs e)
		{
			Acct aAcct;

			// From-Account:

			if(m_aAcctFormItem.Enabled)
			{
				// Setting the ordering account also moves the main window's selection to it.
				aAcct = FinApplication.Model.Accts.GetAcctByName(m_aAcctFormItem.Text);

				m_aSto.OrderingAcctNo = aAcct.AcctNo;
				m_aSto.OrderingBankCode = aAcct.BankCode;

				// Update Current Account in Main Window:

				m_aMainForm.SelectAcct(aAcct);
			}

			// Payee:

			string sPayeeName = Model.Trim(m_aPayeeNameFormItem.Text);
			
			m_aSto.PayeeName = sPayeeName;

			string sPayeeAcctNo = Model.Trim(m_aPayeeAcctNoFormItem.Text);

			m_aSto.PayeeAcctNo = sPayeeAcctNo;

			string sPayeeBankCode = Model.Trim(m_aPayeeBankCodeFormItem.Text);

			m_aSto.PayeeBankCode = sPayeeBankCode;

			// Amount:

			decimal dValue = SwiftAmt.Parse(m_aAmountFormItem.Text);
			// A parsed amount of zero shows StoForm_ZeroAmt and cancels; the amount and all later
			// fields are not written.
			if(dValue == 0)
			{
				FinApplication.ShowMessage("StoForm_ZeroAmt");
				e.Cancel = true;
				return;
			}

			m_aSto.Value = dValue;

			// Purpose:

			string sPaymtPurpose1 = Model.Trim(m_aPaymtPurpose1FormItem.Text);
			string sPaymtPurpose2 = Model.Trim(m_aPaymtPurpose2FormItem.Text);

			// 14 is only the initial capacity; at most two lines are added.
			ArrayList alLines = new ArrayList(14);

			// A null trimmed value skips that line, so a filled second line alone becomes
			// PaymtPurpose[0].
			if(sPaymtPurpose1 != null) alLines.Add(sPaymtPurpose1);
			if(sPaymtPurpose2 != null) alLines.Add(sPaymtPurpose2);

			// No lines stores null rather than an empty array.
			if(alLines.Count > 0)
				m_aSto.PaymtPurpose = (string[])alLines.ToArray(typeof(string));
			else
				m_aSto.PaymtPurpose = null;

			// Standing Order Frequency:

			if(m_aFreqFormItem.Enabled)
			{
				AcctStoFreq nFreq;
				// Any index outside 0 to 4, for example -1, gives Unsupported.
				switch(m_aFreqFormItem.Choice)
				{
				case 0: nFreq = AcctStoFreq.Monthly; break;
				case 1: nFreq = AcctStoFreq.BiMonthly; break;
				case 2: nFreq = AcctStoFreq.Quarterly; break;
				case 3: nFreq = AcctStoFreq.SemiAnnually; break;
				case 4: nFreq = AcctStoFreq.Annually; break;
				default: nFreq = AcctStoFreq.Unsupported; break;
				} // switch

				m_aSto.Freq = nFreq;
			}

			// Date of first execution:

			if(m_aNextDateFormItem.Enabled)
			{
				// Only new orders set the first execution date; an existing order keeps its
				// schedule.
				m_aSto.ExecuteFirstTimeOn = m_aNextDateFormItem.GetDate();
			}

			// Day of month for execution of transfer:

			if(m_aExecDayFormItem.Enabled)
			{
				string sExecDay = m_aExecDayFormItem.Text;
				// The first two characters are read as a two-digit day, so "15." gives 1*10+5 =
				// 15. The text must start with two digits, as BuildMonthDaysStrings and the date
				// handler produce.
				m_aSto.ExecDay = ((int) (sExecDay[0] - '0') * 10) + ((int) (sExecDay[1] - '0'));
			}

			// Store new memos:

			if(sPayeeAcctNo != null && sPayeeAcctNo != "")
			{
				// Non-empty account numbers and bank codes are added to the drop-down memos, and a
				// named payee is stored with its account data and purpose lines.
				FinApplication.Model.Memos.AcctNoMemo.Add(sPayeeAcctNo);
			}

			if(sPayeeBankCode != null && sPayeeBankCode != "")
			{
				FinApplication.Model.Memos.BankCodeMemo.Add(sPayeeBankCode);
			}

			// Store new payee:

			if(sPayeeName != null && sPayeeName != "")
			{
				FinApplication.Model.Payees.StorePayee(sPayeeName,
						sPayeeAcctNo, sPayeeBankCode, sPaymtPurpose1, sPaymtPurpose2);
			}
		}

		/// <summary>
		/// Runs on every account text change, including the default set in OnFillDefaults. For
		/// existing orders the item is disabled and nothing is recomputed.
		/// </summary>
		private void AcctFormItem_TextChanged(object sender, EventArgs e)
		{
			if(m_aAcctFormItem.Enabled == false)
				return;	// executed only for newly created standing orders

			// Values used when there is no contact or parameter: earliest date today, MaxDate
			// DateTime.MinValue, any day of the month, and two purpose lines.
			DateTime dtMin = DateTime.Today;
			DateTime dtMax = DateTime.MinValue;
			string sMonthDays = null;
			int nMaxPurposeLines = 2;

			string sAcctName = Model.Trim(m_aAcctFormItem.Text);
			if(sAcctName != null)
			{
				Acct aAcct = FinApplication.Model.Accts.GetAcctByName(sAcctName);
				OnlineContact aContact = FinApplication.Model.Contacts.FindContact(aAcct.ContactName);

				if(aContact != null)
				{
					// ShowSto sets Enabled to m_fNew and disabled items return early above, so
					// this selects SetupStandingOrder.
					string sOrderType = m_fNew ? "SetupStandingOrder" : "ModifyStandingOrder";

					string sMinLeadTime = aContact.GetOrderParameter(sOrderType, "Min_LeadTime");
					string sMaxLeadTime = aContact.GetOrderParameter(sOrderType, "Max_LeadTime");

					// Lead times are day offsets from today, so Min_LeadTime "3" makes the
					// earliest date three days ahead. int.Parse throws on non-numeric text.
					if(sMinLeadTime != null && sMinLeadTime != "")
						dtMin = DateTime.Today.AddDays(int.Parse(sMinLeadTime));
					if(sMaxLeadTime != null && sMaxLeadTime != "")
						dtMax = DateTime.Today.AddDays(int.Parse(sMaxLeadTime));

					sMonthDays = aContact.GetOrderParameter(sOrderType, "Month_Days_Available");

					string sMaxNoPaymtPurposeLines =
						aContact.GetOrderParameter(sOrderType, "MaxNo_PaymtPurposeLines");

					if(sMaxNoPaymtPurposeLines != null && sMaxNoPaymtPurposeLines != "")
					{
						nMaxPurposeLines = int.Parse(sMaxNoPaymtPurposeLines);
					}
				}
			}

			m_aNextDateFormItem.Text = null;	// MinDate and MaxDate have no effect on displayed value
			m_aNextDateFormItem.MinDate = dtMin;
			m_aNextDateFormItem.MaxDate = dtMax;

			m_aExecDayFormItem.DropDownTexts = BuildMonthDaysStrings(sMonthDays);

			// Number of purpose lines available:

			if(nMaxPurposeLines == 1)
			{
				// With one allowed line, the second field is cleared and disabled. Any other
				// count, including 0 or more than 2, leaves it enabled.
				m_aPaymtPurpose2FormItem.Text = null;
				m_aPaymtPurpose2FormItem.Enabled = false;
			}
			else
			{
				m_aPaymtPurpose2FormItem.Enabled = true;
			}
		}

		/// <summary>
		/// Only a stored payee with a matching name overwrites account number, bank code and both
		/// purpose lines; unknown names leave the fields as typed.
		/// </summary>
		private void PayeeNameFormItem_TextChanged(object sender, EventArgs e)
		{
			string sPayeeName = Model.Trim(m_aPayeeNameFormItem.Text);
			if(sPayeeName != null)
			{
				Payee aPayee = FinApplication.Model.Payees.FindPayee(sPayeeName);

				if(aPayee != null)
				{
					m_aPayeeAcctNoFormItem.Text = aPayee.AcctNo;
					m_aPayeeBankCodeFormItem.Text = aPayee.BankCode;
					m_aPaymtPurpose1FormItem.Text = aPayee.Memo1;
					m_aPaymtPurpose2FormItem.Text = aPayee.Memo2;
				}
			}
		}

		private void NextDateFormItem_TextChanged(object sender, EventArgs e)
		{
			// For a new order the chosen date's day becomes the execution day, so the 7th gives
			// "07.", the same format BuildMonthDaysStrings produces.
			if(m_aNextDateFormItem.Enabled == true && m_aNextDateFormItem.Text != null)
			{
				// Adjust "Day of month for execution" to next execution date:

				DateTime dt = m_aNextDateFormItem.GetDate();

				string sDay = dt.Day.ToString("D2") + ".";

				m_aExecDayFormItem.Text = sDay;
			}
		}

		/// <summary>
		/// The parameter is a run of two-digit day numbers, and each pair is kept when it is 1 to
		/// 30, so "011530" gives "01.", "15." and "30.". Null, empty or "00" lists days 1 to 30.
		/// </summary>
		private string[] BuildMonthDaysStrings(string sMonthDaysParam)
		{
			ArrayList alMonthDaysStrings = new ArrayList(30);

			if(sMonthDaysParam == null || sMonthDaysParam == "" || sMonthDaysParam == "00")
			{
				// Any day of month is allowed:

				for(int i = 1; i < 31; i++)
					alMonthDaysStrings.Add(i.ToString("D2") + ".");
			}
			else
			{
				// Only certain days are allowed:

				for(int i = 0; i < sMonthDaysParam.Length; i += 2)
				{
					int nDay = ((int)(sMonthDaysParam[i] - '0') * 10) + ((int)(sMonthDaysParam[i + 1] - '0'));

					if(nDay > 0 && nDay < 31)
						alMonthDaysStrings.Add(nDay.ToString("D2") + ".");
				}
			}

			return (string[])alMonthDaysStrings.ToArray(typeof(string));
		}
	}
}
