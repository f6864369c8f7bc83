// Stands in for a bank's FinTS server: the business transactions (see FinTSBank.cs).
using System;
using System.Collections;
using System.IO;
using System.Xml;
using Galvira.FinTS;
using Galvira.Swift;

namespace FinTSBank
{
	public partial class FinTSBank
	{
		/// <summary>
		/// The orders that need a TAN, and those that don't (the pairs of HIPINS).
		/// </summary>
		private static readonly string[] g_vsTanJobs = { "HKUEB", "HKUMB", "HKLAS", "HKTUE", "HKTUL", "HKDAE", "HKDAN", "HKDAL" };
		private static readonly string[] g_vsFreeJobs = { "HKSAL", "HKKAZ", "HKDAB", "HKTUB", "HKTAN" };

		/// <summary>
		/// The parameter segments after HIBPA/HIPINS, by FinTS version (3.0: parameters in DEG 5, 2.2: DEG 4).
		/// The order segments the program builds from its syntax.xml need theirs in the same version.
		/// </summary>
		private static readonly string[] g_vsBPD300 = {
			"HITANS:0:1+1+1+1+J:N:0:0:900:2:iTAN:Indizierte TAN:6:1:TAN-Nummer:60:1:N:N'",
			"HISALS:0:6+1+1+1'",
			"HIKAZS:0:6+1+1+1+90:N:N'",
			"HIDABS:0:4+1+1+1+N'",
			"HITUBS:0:3+1+1+1+N'",
		};
		private static readonly string[] g_vsBPD220 = {
			"HITANS:0:1+1+1+1+J:N:0:0:900:2:iTAN:Indizierte TAN:6:1:TAN-Nummer:60:1:N:N'",
			"HISALS:0:5+1+1'",
			"HIKAZS:0:5+1+1+90:N:N'",
			"HIDABS:0:3+1+1+N'",
			"HITUBS:0:2+1+1+N'",
		};
		private static readonly string[] g_vsOrderParams = {
			"HIUEBS:0:5+1+1+1+14:51:53:54'",
			"HIUMBS:0:2+1+1+1+14:51'",
			"HILASS:0:5+1+1+1+14:04:05'",
			"HITUES:0:4+1+1+1+1:90:14:51'",
			"HITULS:0:3+1+1+1'",
			"HIDAES:0:5+1+1+1+14:1:90:0102030612:" + g_sMonthDays + ":01:1234567:52'",
			"HIDANS:0:5+1+1+1+J:1:90:J:J:J:J:J:J:J:J:J:J:14:0102030612:" + g_sMonthDays + ":01:1234567:52'",
			"HIDALS:0:4+1+1+1+1:90:N'",
		};

		private const string g_sMonthDays = "0102030405060708091011121314151617181920212223242526272829303199";

		/// <summary>
		/// HKVVB: BPD and UPD unless the client has this version, then the allowed TAN procedures.
		/// </summary>
		private void _SendParamData(Dialog aDialog, FinSegment aHKVVB, Reply aReply)
		{
			bool f300 = aDialog.m_nFinTSVersion >= 300;
			int nRef = aHKVVB.SegNo;
			ArrayList vsStatus = new ArrayList();
			if (aHKVVB.GetIntegerElement(2, 1) != Int32.Parse(_Bank.GetAttribute("BpdVersion")))
			{
				vsStatus.Add("3050::BPD nicht mehr aktuell, aktuelle Version enthalten.");
				FinSegment aHIBPA = new FinSegment("HIBPA", f300 ? 3 : 2);
				aHIBPA.SetStringElement(2, 1, _Bank.GetAttribute("BpdVersion"));
				aHIBPA.SetStringElement(3, 1, "280");
				aHIBPA.SetStringElement(3, 2, _Bank.GetAttribute("Code"));
				aHIBPA.SetStringElement(4, 1, _Bank.GetAttribute("Name"));
				aHIBPA.SetStringElement(5, 1, "0");
				aHIBPA.SetStringElement(6, 1, "1");
				aHIBPA.SetStringElement(7, 1, "220");
				aHIBPA.SetStringElement(7, 2, "300");
				aReply.Add(aHIBPA, nRef);
				FinSegment aHIPINS = new FinSegment("HIPINS", 1);
				aHIPINS.SetStringElement(2, 1, "1");
				aHIPINS.SetStringElement(3, 1, "1");
				aHIPINS.SetStringElement(4, 1, "0");
				aHIPINS.SetStringElement(5, 1, "5");
				aHIPINS.SetStringElement(5, 2, "20");
				aHIPINS.SetStringElement(5, 3, "6");
				aHIPINS.SetStringElement(5, 4, "Benutzerkennung");
				aHIPINS.SetStringElement(5, 5, "Kunden-ID");
				int nGD = 6;
				foreach (string[] vsJobs in new string[][] { g_vsTanJobs, g_vsFreeJobs })
				{
					foreach (string sType in vsJobs)
					{
						aHIPINS.SetStringElement(5, nGD++, sType);
						aHIPINS.SetBoolElement(5, nGD++, vsJobs == g_vsTanJobs);
					}
				}
				aReply.Add(aHIPINS, nRef);
				foreach (string s in f300 ? g_vsBPD300 : g_vsBPD220)
					aReply.Add(_Parse(s), nRef);
				foreach (string s in g_vsOrderParams)
					aReply.Add(_Parse(s), nRef);
			}
			XmlElement eUser = aDialog.m_eUser;
			if (aHKVVB.GetIntegerElement(3, 1) != Int32.Parse(eUser.GetAttribute("UpdVersion")))
			{
				vsStatus.Add("3050::UPD nicht mehr aktuell, aktuelle Version enthalten.");
				FinSegment aHIUPA = new FinSegment("HIUPA", f300 ? 4 : 2);
				aHIUPA.SetStringElement(2, 1, eUser.GetAttribute("Id"));
				aHIUPA.SetStringElement(3, 1, eUser.GetAttribute("UpdVersion"));
				aHIUPA.SetStringElement(4, 1, "0");	// orders not listed are not allowed
				if (f300)
					aHIUPA.SetStringElement(5, 1, eUser.GetAttribute("Name"));
				aReply.Add(aHIUPA, nRef);
				foreach (XmlElement eAcct in eUser.GetElementsByTagName("Acct"))
				{
					// 3.0 (HIUPD 6): account, IBAN, customer, type, currency, holder 1/2, name, limit, orders;
					// 2.2 (HIUPD 4): account, customer, currency, holder 1/2, name, limit, orders.
					FinSegment aHIUPD = new FinSegment("HIUPD", f300 ? 6 : 4);
					aHIUPD.SetAccount(2, true, new FinAcct(eAcct.GetAttribute("No"), "280", _Bank.GetAttribute("Code")));
					int nDEG = 3;
					if (f300)
						aHIUPD.SetStringElement(nDEG++, 1, new SwiftIBAN("DE", _Bank.GetAttribute("Code"), eAcct.GetAttribute("No")).IBAN);
					aHIUPD.SetStringElement(nDEG++, 1, eUser.GetAttribute("Id"));
					if (f300)
						aHIUPD.SetStringElement(nDEG++, 1, "1");
					aHIUPD.SetStringElement(nDEG++, 1, eAcct.GetAttribute("Currency"));
					aHIUPD.SetStringElement(nDEG++, 1, eAcct.GetAttribute("Holder"));
					nDEG++;
					aHIUPD.SetStringElement(nDEG++, 1, eAcct.GetAttribute("Name"));
					nDEG++;
					foreach (string[] vsJobs in new string[][] { g_vsTanJobs, g_vsFreeJobs })
					{
						foreach (string sType in vsJobs)
						{
							aHIUPD.SetStringElement(nDEG, 1, sType);
							aHIUPD.SetStringElement(nDEG++, 2, "1");
						}
					}
					aReply.Add(aHIUPD, nRef);
				}
			}
			vsStatus.Add("3920::Zugelassene TAN-Verfahren für den Benutzer.:999:900");
			vsStatus.Add("0020::Dialoginitialisierung erfolgreich.");
			aReply.Status(nRef, (string[]) vsStatus.ToArray(typeof(string)));
		}

		private static FinSegment _Parse(string sSegment)
		{
			byte[] vb = new byte[sSegment.Length];
			for (int i = 0; i < vb.Length; i++)
				vb[i] = (byte) sSegment[i];
			FinSegment aSegment = new FinSegment();
			aSegment.ParseBytes(vb, 0, vb.Length);
			return aSegment;
		}

		/// <summary>
		/// Runs one business transaction on an account of the dialog's user; its answer refers to nRef.
		/// </summary>
		private void _Order(Dialog aDialog, FinSegment aOrder, int nRef, Reply aReply)
		{
			FinAcct aAcct = aOrder.GetAccount(2, aOrder.MaxGD(2) >= 4);
			XmlElement eAcct = _FindAcct(aAcct.AcctNo, aAcct.BankCode);
			if (eAcct == null || eAcct.ParentNode != aDialog.m_eUser)
			{
				aReply.Status(nRef, "9210:2:Konto unbekannt.");
				return;
			}
			_BookDue(eAcct);
			string sId;
			XmlElement eOrder;
			switch (aOrder.Type)
			{
			case "HKSAL":
				FinSegment aHISAL = new FinSegment("HISAL", aOrder.Version);
				aHISAL.SetAccount(2, aOrder.Version >= 5, aAcct);
				aHISAL.SetStringElement(3, 1, eAcct.GetAttribute("Name"));
				aHISAL.SetStringElement(4, 1, eAcct.GetAttribute("Currency"));
				decimal dBalance = _Amount(eAcct, "Balance");
				aHISAL.SetStringElement(5, 1, dBalance < 0 ? "D" : "C");
				aHISAL[5, 2] = new FinDataElement(Math.Abs(dBalance));
				aHISAL.SetStringElement(5, 3, eAcct.GetAttribute("Currency"));
				aHISAL.SetDateElement(5, 4, SwiftDate.Now);
				aHISAL.SetTimeElement(5, 5, new SwiftTime(DateTime.Now));
				aReply.Add(aHISAL, nRef);
				break;
			case "HKKAZ":
				FinSegment aHIKAZ = new FinSegment("HIKAZ", aOrder.Version);
				aHIKAZ.SetBinaryElement(2, 1, _Statement(eAcct, aOrder.GetDateElement(4, 1), aOrder.GetDateElement(5, 1)));
				aReply.Add(aHIKAZ, nRef);
				break;
			case "HKDAB":
			case "HKTUB":
				bool fSto = aOrder.Type == "HKDAB";
				foreach (XmlElement e in _Children(eAcct, fSto ? "Sto" : "Remitt"))
				{
					FinSegment aResp = new FinSegment(fSto ? "HIDAB" : "HITUB", aOrder.Version);
					_WriteOrder(eAcct, e, aResp);
					aReply.Add(aResp, nRef);
				}
				break;
			case "HKUEB":
			case "HKUMB":
				_Transfer(eAcct, _ReadOrder(aOrder, "Remitt", 0), -1);
				break;
			case "HKLAS":
				_Transfer(eAcct, _ReadOrder(aOrder, "Remitt", 0), +1);
				break;
			case "HKTUE":
				eOrder = _ReadOrder(aOrder, "Remitt", 0);
				sId = "TU" + _NextId();
				eOrder.SetAttribute("Id", sId);
				eAcct.AppendChild(eOrder);
				aReply.Add(_OrderIdSegment("HITUE", aOrder.Version, sId), nRef);
				break;
			case "HKDAE":
				eOrder = _ReadOrder(aOrder, "Sto", 10);
				sId = "DA" + _NextId();
				eOrder.SetAttribute("Id", sId);
				eAcct.AppendChild(eOrder);
				aReply.Add(_OrderIdSegment("HIDAE", aOrder.Version, sId), nRef);
				break;
			case "HKDAN":
			case "HKDAL":
			case "HKTUL":
				fSto = aOrder.Type != "HKTUL";
				sId = aOrder.GetStringElement(11, 1);
				XmlElement eOld = null;
				foreach (XmlElement e in _Children(eAcct, fSto ? "Sto" : "Remitt"))
				{
					if (e.GetAttribute("Id") == sId)
						eOld = e;
				}
				if (eOld == null)
				{
					aReply.Status(nRef, "9210:11:Auftrag unbekannt.");
					return;
				}
				if (aOrder.Type == "HKDAN")
				{
					eOrder = _ReadOrder(aOrder, "Sto", 12);
					eOrder.SetAttribute("Id", sId);
					eAcct.ReplaceChild(eOrder, eOld);
					aReply.Add(_OrderIdSegment("HIDAN", aOrder.Version, sId), nRef);
				}
				else
					eAcct.RemoveChild(eOld);
				break;
			default:
				aReply.Status(nRef, "9120::Geschäftsvorfall nicht unterstützt.");
				return;
			}
			m_fChanged = true;
			aReply.Status(nRef, "0020::Auftrag ausgeführt.");
		}

		private static FinSegment _OrderIdSegment(string sType, int nVersion, string sId)
		{
			FinSegment aSegment = new FinSegment(sType, nVersion);
			aSegment.SetStringElement(2, 1, sId);
			return aSegment;
		}

		/// <summary>
		/// Reads a remittance or standing order segment as the program's syntax.xml lays it out: 3 payee/payer
		/// account, 4/5 name, 6 amount, 7/8 text key, 9 purpose lines, 10 date, 11 order id, the standing order
		/// details at nDetailsDEG (first date, time unit, period, day, last date; HKDAE: 10, HKDAN: 12).
		/// </summary>
		private XmlElement _ReadOrder(FinSegment aOrder, string sName, int nDetailsDEG)
		{
			XmlElement e = m_xmlData.CreateElement(sName);
			FinAcct aPayee = aOrder.GetAccount(3, aOrder.MaxGD(3) >= 4);
			e.SetAttribute("AcctNo", aPayee.AcctNo);
			e.SetAttribute("BankCode", aPayee.BankCode);
			e.SetAttribute("Name", aOrder.GetStringElement(4, 1));
			if (aOrder.GetStringElement(5, 1) != null)
				e.SetAttribute("Name2", aOrder.GetStringElement(5, 1));
			e.SetAttribute("Amount", SwiftAmt.Format(aOrder.GetAmount(6, 1).Value));
			e.SetAttribute("TextKey", aOrder.GetStringElement(7, 1));
			string sPurpose = "";
			for (int i = 1; i <= aOrder.MaxGD(9); i++)
				sPurpose += (i > 1 ? "|" : "") + aOrder.GetStringElement(9, i);
			e.SetAttribute("Purpose", sPurpose);
			if (aOrder.ElementExists(10, 1) && nDetailsDEG != 10)
				e.SetAttribute("Date", aOrder.GetDateElement(10, 1).ToString(SwiftDateFormat.ISO_8601));
			if (nDetailsDEG > 0)
			{
				e.SetAttribute("First", aOrder.GetDateElement(nDetailsDEG, 1).ToString(SwiftDateFormat.ISO_8601));
				e.SetAttribute("Unit", aOrder.GetStringElement(nDetailsDEG, 2));
				e.SetAttribute("Period", aOrder.GetStringElement(nDetailsDEG, 3));
				e.SetAttribute("Day", aOrder.GetStringElement(nDetailsDEG, 4));
				if (aOrder.ElementExists(nDetailsDEG, 5))
					e.SetAttribute("Last", aOrder.GetDateElement(nDetailsDEG, 5).ToString(SwiftDateFormat.ISO_8601));
			}
			return e;
		}

		/// <summary>
		/// Writes a standing order (HIDAB) or postdated remittance (HITUB): 2 own account, 3 payee account,
		/// 4/5 name, 6 amount, 7 text key, 9 purpose lines, 10 date, 11 order id, 12 standing order details.
		/// </summary>
		private void _WriteOrder(XmlElement eAcct, XmlElement e, FinSegment aSegment)
		{
			aSegment.SetAccount(2, true, new FinAcct(eAcct.GetAttribute("No"), "280", _Bank.GetAttribute("Code")));
			aSegment.SetAccount(3, true, new FinAcct(e.GetAttribute("AcctNo"), "280", e.GetAttribute("BankCode")));
			aSegment.SetStringElement(4, 1, e.GetAttribute("Name"));
			if (e.HasAttribute("Name2"))
				aSegment.SetStringElement(5, 1, e.GetAttribute("Name2"));
			aSegment.SetAmount(6, 1, new SwiftAmt(_Amount(e, "Amount"), eAcct.GetAttribute("Currency")));
			aSegment.SetStringElement(7, 1, e.GetAttribute("TextKey"));
			string[] vsPurpose = e.GetAttribute("Purpose").Split('|');
			for (int i = 0; i < vsPurpose.Length; i++)
				aSegment.SetStringElement(9, 1 + i, vsPurpose[i]);
			aSegment.SetDateElement(10, 1, _Date(e, "Date"));
			aSegment.SetStringElement(11, 1, e.GetAttribute("Id"));
			if (e.Name == "Sto")
			{
				aSegment.SetDateElement(12, 1, _Date(e, "First"));
				aSegment.SetStringElement(12, 2, e.GetAttribute("Unit"));
				aSegment.SetStringElement(12, 3, e.GetAttribute("Period"));
				aSegment.SetStringElement(12, 4, e.GetAttribute("Day"));
				aSegment.SetDateElement(12, 5, _Date(e, "Last"));
			}
		}

		/// <summary>
		/// MT940 of the bookings from tFrom to tTo (null: all / until today): opening balance worked back
		/// from the balance, one :61:/:86: per booking, closing balance.
		/// </summary>
		private byte[] _Statement(XmlElement eAcct, SwiftDate tFrom, SwiftDate tTo)
		{
			string sCurrency = eAcct.GetAttribute("Currency");
			decimal dOpening = _Amount(eAcct, "Balance");
			ArrayList vaLines = new ArrayList();
			SwiftDate tFirst = tFrom.IsNull ? SwiftDate.Now : tFrom;
			foreach (XmlElement eBooking in eAcct.GetElementsByTagName("Booking"))
			{
				SwiftDate tDate = _Date(eBooking, "Date");
				decimal dAmount = _Amount(eBooking, "Amount");
				if (tDate >= tFrom)
					dOpening -= dAmount;
				if (tDate < tFrom || (!tTo.IsNull && tDate > tTo))
					continue;
				if (tDate < tFirst)
					tFirst = tDate;
				SwiftStatementLine aLine = new SwiftStatementLine();
				aLine.ValueDate = tDate;
				aLine.EntryDate = tDate;
				aLine.IsDebit = dAmount < 0;
				aLine.Amount = new SwiftAmt(Math.Abs(dAmount), sCurrency);
				// Every line gets the booking's one date as both value and entry date, and type
				// NTRF with code 020 or 051 chosen only by the amount's sign, whereas a bank's
				// MT940 carries each booking's own dates and business transaction code.
				aLine.TransactionType = "NTRF";
				aLine.BusinessTransactionCode = dAmount < 0 ? "020" : "051";
				aLine.EntryText = dAmount < 0 ? "UEBERWEISUNG" : "GUTSCHRIFT";
				aLine.PaymtPurpose = eBooking.GetAttribute("Purpose").Split('|');
				aLine.PayeePayerBankCode = eBooking.GetAttribute("BankCode");
				aLine.PayeePayerAcctNo = eBooking.GetAttribute("AcctNo");
				aLine.PayeePayerName1 = eBooking.GetAttribute("Name");
				vaLines.Add(aLine);
			}
			SwiftStatement aStatement = new SwiftStatement(_Bank.GetAttribute("Code") + "/" + eAcct.GetAttribute("No"),
				new SwiftBalance(dOpening, sCurrency, tFirst));
			foreach (SwiftStatementLine aLine in vaLines)
				aStatement.AddStatementLine(aLine);

			MemoryStream aStream = new MemoryStream();
			SwiftWriter aWriter = new SwiftWriter(aStream, SwiftOptions.None);
			aWriter.WriteField("20", "STARTUMS");
			aWriter.WriteField("25", aStatement.AccountIdentification);
			aWriter.WriteField("28C", "0");
			aWriter.WriteField("60F", aStatement.OpeningBalance.ToString());
			foreach (SwiftStatementLine aLine in aStatement.StatementLines)
			{
				aWriter.WriteField(aLine.BuildField61());
				aWriter.WriteField(aLine.BuildField86());
			}
			aWriter.WriteField("62F", aStatement.ClosingBalance.ToString());
			aWriter.WriteEndOfText();
			return aStream.ToArray();
		}
	}
}
