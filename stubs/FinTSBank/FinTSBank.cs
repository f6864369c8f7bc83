// Stands in for a bank's FinTS server (PIN/TAN, FinTS 3.0 and 2.2, raw FinTS over TCP as FinCommServiceTcp
// sends it), which can't be had here. It works on its own state, a small XML file (FinTSBank.xml beside the
// exe, or the path given) of users, TANs, accounts, bookings, standing orders and postdated remittances, and
// writes it back after every change.
//
//   mono FinTSBank.exe [port [data file]]      (port 3000 by default; 0 picks a free one)
//
// It prints "FinTSBank listening on 127.0.0.1:<port>" once it accepts connections.
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml;
using Galvira.FinTS;
using Galvira.Swift;

namespace FinTSBank
{
	/// <summary>
	/// The bank: one thread per connection, one dialog per connection; every message is answered under a
	/// lock on the data.
	/// </summary>
	public partial class FinTSBank
	{
		private string m_sDataFile;
		private XmlDocument m_xmlData = new XmlDocument();
		private bool m_fChanged;

		public static int Main(string[] vsArgs)
		{
			int nPort = vsArgs.Length > 0 ? Int32.Parse(vsArgs[0]) : 3000;
			string sDataFile = vsArgs.Length > 1 ? vsArgs[1]
				: Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FinTSBank.xml");
			FinTSBank aBank = new FinTSBank(sDataFile);
			TcpListener aListener = new TcpListener(IPAddress.Loopback, nPort);
			aListener.Start();
			Console.WriteLine("FinTSBank listening on 127.0.0.1:" + ((IPEndPoint) aListener.LocalEndpoint).Port);
			for (;;)
			{
				TcpClient aClient = aListener.AcceptTcpClient();
				Thread aThread = new Thread(aBank._Serve);
				aThread.IsBackground = true;
				aThread.Start(aClient);
			}
		}

		public FinTSBank(string sDataFile)
		{
			m_sDataFile = sDataFile;
			m_xmlData.Load(sDataFile);
		}

		/// <summary>
		/// What the bank knows of the dialog on one connection.
		/// </summary>
		private class Dialog
		{
			public string m_sDialogID;
			public int m_nFinTSVersion;
			public XmlElement m_eUser;
			public Hashtable m_aPending = new Hashtable();	// order reference -> object[] { order segment, TAN number }
		}

		/// <summary>
		/// The reply being built: the HIRMG statuses and the other segments, numbered when sent.
		/// </summary>
		private class Reply
		{
			public ArrayList m_vsGlobal = new ArrayList();
			public ArrayList m_vaSegments = new ArrayList();
			public bool m_fEnd;

			public void Add(FinSegment aSegment, int nRefSegNo)
			{
				aSegment.RefSegNo = nRefSegNo;
				m_vaSegments.Add(aSegment);
			}

			/// <summary>
			/// One HIRMS for a request segment; each status is "code:ref:text[:param...]".
			/// </summary>
			public void Status(int nRefSegNo, params string[] vsStatus)
			{
				Add(_StatusSegment("HIRMS", vsStatus), nRefSegNo);
			}
		}

		private static FinSegment _StatusSegment(string sType, IList vsStatus)
		{
			FinSegment aSegment = new FinSegment(sType, 2);
			for (int i = 0; i < vsStatus.Count; i++)
			{
				string[] vs = ((string) vsStatus[i]).Split(':');
				for (int j = 0; j < vs.Length; j++)
				{
					if (vs[j].Length > 0)
						aSegment.SetStringElement(2 + i, 1 + j, vs[j]);
				}
			}
			return aSegment;
		}

		private void _Serve(object oClient)
		{
			TcpClient aClient = (TcpClient) oClient;
			Dialog aDialog = new Dialog();
			try
			{
				NetworkStream aStream = aClient.GetStream();
				for (;;)
				{
					FinMessageBuffer aRequest;
					try
					{
						aRequest = FinMessageBuffer.Read(aStream);
					}
					catch (FinParseException)
					{
						break;	// the client closed the connection (or sent no FinTS)
					}
					FinMessageBuffer aResponse;
					lock (m_xmlData)
					{
						aResponse = _Answer(aDialog, aRequest);
						if (m_fChanged)
							m_xmlData.Save(m_sDataFile);
						m_fChanged = false;
					}
					aResponse.Write(aStream);
					aStream.Flush();
				}
			}
			catch (Exception x)
			{
				if (!(x is IOException))
					Console.Error.WriteLine(x);	// a message it can't read ends the connection, not the bank
			}
			finally
			{
				aClient.Close();
			}
		}

		/// <summary>
		/// Unwraps the request, runs its segments and wraps the reply the same way (HNVSK/HNVSD in plain text).
		/// </summary>
		private FinMessageBuffer _Answer(Dialog aDialog, FinMessageBuffer aRequest)
		{
			FinSegmentBuffer aHNVSK = aRequest.Encrypted ? aRequest.FirstBuffer : null;
			if (aHNVSK != null)
				aRequest.Decrypt(null, null);
			ArrayList vaRequest = new ArrayList();
			string sTypes = "";
			foreach (FinSegmentBuffer aBuffer in aRequest.Buffers)
			{
				FinSegment aSegment = new FinSegment();
				aSegment.ParseBytes(aBuffer);
				vaRequest.Add(aSegment);
				sTypes += " " + aSegment.Type;
			}

			Reply aReply = new Reply();
			if (aRequest.DialogID == "0")
			{
				aDialog.m_sDialogID = "D" + _NextId();
				aDialog.m_eUser = null;
				aDialog.m_aPending.Clear();
			}
			aDialog.m_nFinTSVersion = aRequest.FinTSVersion;
			if (aRequest.DialogID != "0" && aRequest.DialogID != aDialog.m_sDialogID)
			{
				aReply.m_vsGlobal.Add("9800::Dialog abgebrochen.");
				aReply.m_vsGlobal.Add("9010::Dialog-ID unbekannt.");
			}
			else
			{
				try
				{
					_Run(aDialog, vaRequest, aReply);
				}
				catch (Exception x)
				{
					Console.Error.WriteLine(x);
					aReply = new Reply();
					aReply.m_vsGlobal.Add("9800::Dialog abgebrochen.");
					aReply.m_vsGlobal.Add("9010::Verarbeitung nicht möglich.");
				}
			}

			// HIRMG: the worst status of the orders unless set already, or the end of the dialog.
			int nWorst = 0;
			foreach (FinSegment aSegment in aReply.m_vaSegments)
			{
				for (int i = 2; aSegment.Type == "HIRMS" && i <= aSegment.MaxDEG; i++)
					nWorst = Math.Max(nWorst, aSegment.GetIntegerElement(i, 1));
			}
			if (aReply.m_vsGlobal.Count == 0)
				aReply.m_vsGlobal.Add(nWorst >= 9000 ? "9050::Die Nachricht enthält Fehler."
					: nWorst >= 3000 ? "3060::Bitte beachten Sie die enthaltenen Warnungen/Hinweise."
					: aReply.m_fEnd ? "0100::Dialog beendet." : "0010::Nachricht entgegengenommen.");
			aReply.m_vaSegments.Insert(0, _StatusSegment("HIRMG", aReply.m_vsGlobal));
			string sDialogID = aRequest.DialogID == "0" ? aDialog.m_sDialogID : aRequest.DialogID;
			if (aReply.m_fEnd || aReply.m_vsGlobal.Contains("9800::Dialog abgebrochen."))
				aDialog.m_sDialogID = null;

			int nSegNo = 2;
			foreach (FinSegment aSegment in aReply.m_vaSegments)
				aSegment.SegNo = nSegNo++;
			FinMessageBuffer aResponse = new FinMessageBuffer(aRequest.FinTSVersion, sDialogID,
				aRequest.MsgNo, aRequest.MsgNo, nSegNo);
			foreach (FinSegment aSegment in aReply.m_vaSegments)
				aResponse.Add(aSegment.GenerateBytes());
			if (aHNVSK != null)
			{
				aResponse.Encrypt(null, null);
				aResponse.Insert(0, aHNVSK);
			}
			Console.WriteLine(aResponse.DialogID + "/" + aRequest.MsgNo + ":" + sTypes + " -> " + aReply.m_vsGlobal[0]);
			return aResponse;
		}

		/// <summary>
		/// Checks the signature (user and PIN), then answers the segments in order. Orders that need a TAN get
		/// it from the signature (one-step, any unused TAN) or through HKTAN (two-step: process 4 holds the
		/// order and asks for TAN number n, process 2 with TAN number n runs it).
		/// </summary>
		private void _Run(Dialog aDialog, ArrayList vaRequest, Reply aReply)
		{
			FinSegment aHNSHK = _Find(vaRequest, "HNSHK");
			FinSegment aHNSHA = _Find(vaRequest, "HNSHA");
			if (aHNSHK == null || aHNSHA == null)
			{
				aReply.m_vsGlobal.Add("9800::Dialog abgebrochen.");
				aReply.m_vsGlobal.Add("9110::Nachricht ist nicht signiert.");
				return;
			}
			int nKeyName = aHNSHK.MaxDEG;	// country:bank code:user id:S:0:0
			XmlElement eUser = _FindUser(aHNSHK.GetStringElement(nKeyName, 2), aHNSHK.GetStringElement(nKeyName, 3));
			if (eUser == null || eUser.GetAttribute("Pin") != aHNSHA.GetStringElement(4, 1))
			{
				aReply.m_vsGlobal.Add("9050::Die Nachricht enthält Fehler.");
				aReply.m_vsGlobal.Add("9800::Dialog abgebrochen.");
				aReply.Status(aHNSHA.SegNo, "9931:4,1:Benutzerkennung oder PIN falsch.");
				return;
			}
			aDialog.m_eUser = eUser;
			string sTan = aHNSHA.GetStringElement(4, 2);
			FinSegment aHKTAN = _Find(vaRequest, "HKTAN");
			bool fTwoStep = aHKTAN != null && aHKTAN.GetIntegerElement(2, 1) == 4;
			bool fTanUsed = false;
			FinSegment aHeldOrder = null;

			foreach (FinSegment aSegment in vaRequest)
			{
				int nRef = aSegment.SegNo;
				switch (aSegment.Type)
				{
				case "HNSHK":
				case "HNSHA":
					break;
				case "HKIDN":
					if (aSegment.GetStringElement(2, 2) != _Bank.GetAttribute("Code"))
						aReply.Status(nRef, "9210:2,2:Bankleitzahl unbekannt.");
					else
						aReply.Status(nRef, "0020::Information fehlerfrei entgegengenommen.");
					break;
				case "HKVVB":
					_SendParamData(aDialog, aSegment, aReply);
					break;
				case "HKSYN":
					FinSegment aHISYN = new FinSegment("HISYN", aSegment.Version);
					aHISYN.SetStringElement(2, 1, "SYS" + _NextId());
					aReply.Add(aHISYN, nRef);
					aReply.Status(nRef, "0020::Auftrag ausgeführt.");
					break;
				case "HKEND":
					aReply.m_fEnd = true;
					aReply.Status(nRef, "0020::Auftrag ausgeführt.");
					break;
				case "HKTAN":
					if (aSegment.GetIntegerElement(2, 1) == 4 && aHeldOrder != null)
					{
						int nTanNo = _FreeTanNo(eUser);
						string sOrderRef = "A" + _NextId();
						aDialog.m_aPending[sOrderRef] = new object[] { aHeldOrder, nTanNo };
						FinSegment aHITAN = new FinSegment("HITAN", aSegment.Version);
						aHITAN.SetStringElement(2, 1, "4");
						aHITAN.SetStringElement(4, 1, sOrderRef);
						aHITAN.SetStringElement(5, 1, "Bitte TAN Nr. " + nTanNo + " eingeben.");
						aReply.Add(aHITAN, nRef);
						aReply.Status(nRef, "0030::Auftrag empfangen - TAN erforderlich.");
					}
					else if (aSegment.GetIntegerElement(2, 1) == 2)
					{
						string sOrderRef = aSegment.GetStringElement(4, 1);
						object[] va = (object[]) aDialog.m_aPending[sOrderRef ?? ""];
						aDialog.m_aPending.Remove(sOrderRef ?? "");
						if (va == null)
							aReply.Status(nRef, "9210:4:Auftragsreferenz unbekannt.");
						else if (!_UseTan(eUser, sTan, (int) va[1]))
							aReply.Status(aHNSHA.SegNo, "9941:4,2:TAN ungültig.");
						else
						{
							FinSegment aHITAN = new FinSegment("HITAN", aSegment.Version);
							aHITAN.SetStringElement(2, 1, "2");
							aHITAN.SetStringElement(4, 1, sOrderRef);
							aReply.Add(aHITAN, nRef);
							_Order(aDialog, (FinSegment) va[0], nRef, aReply);
						}
					}
					else
						aReply.Status(nRef, "0020::Auftrag ausgeführt.");
					break;
				default:
					if (Array.IndexOf(g_vsTanJobs, aSegment.Type) < 0)
						_Order(aDialog, aSegment, nRef, aReply);
					else if (fTwoStep)
					{
						aHeldOrder = aSegment;
						aReply.Status(nRef, "0030::Auftrag empfangen - TAN erforderlich.");
					}
					else if (fTanUsed || _UseTan(eUser, sTan, 0))
					{
						fTanUsed = true;
						_Order(aDialog, aSegment, nRef, aReply);
					}
					else
						aReply.Status(aHNSHA.SegNo, "9941:4,2:TAN ungültig.");
					break;
				}
			}
		}

		private static FinSegment _Find(ArrayList vaSegments, string sType)
		{
			foreach (FinSegment aSegment in vaSegments)
			{
				if (aSegment.Type == sType)
					return aSegment;
			}
			return null;
		}

		#region Data

		private XmlElement _Bank
		{
			get { return m_xmlData.DocumentElement; }
		}

		private string _NextId()
		{
			int n = Int32.Parse(_Bank.GetAttribute("NextId"));
			_Bank.SetAttribute("NextId", (n + 1).ToString());
			m_fChanged = true;
			return n.ToString();
		}

		private XmlElement _FindUser(string sBankCode, string sUserID)
		{
			if (sBankCode != _Bank.GetAttribute("Code"))
				return null;
			foreach (XmlElement eUser in _Bank.GetElementsByTagName("User"))
			{
				if (eUser.GetAttribute("Id") == sUserID)
					return eUser;
			}
			return null;
		}

		/// <summary>
		/// The account of any user of this bank, or null.
		/// </summary>
		private XmlElement _FindAcct(string sAcctNo, string sBankCode)
		{
			if (sAcctNo == null || sBankCode != _Bank.GetAttribute("Code"))
				return null;
			foreach (XmlElement eAcct in _Bank.GetElementsByTagName("Acct"))
			{
				if (eAcct.GetAttribute("No").TrimStart('0') == sAcctNo.TrimStart('0'))
					return eAcct;
			}
			return null;
		}

		/// <summary>
		/// The lowest number of an unused TAN; 0 when the list is used up.
		/// </summary>
		private static int _FreeTanNo(XmlElement eUser)
		{
			foreach (XmlElement eTan in eUser.GetElementsByTagName("Tan"))
			{
				if (eTan.GetAttribute("Used") != "1")
					return Int32.Parse(eTan.GetAttribute("No"));
			}
			return 0;
		}

		/// <summary>
		/// Spends the TAN if it is an unused one of the user's list (with number nTanNo unless 0).
		/// </summary>
		private bool _UseTan(XmlElement eUser, string sTan, int nTanNo)
		{
			foreach (XmlElement eTan in eUser.GetElementsByTagName("Tan"))
			{
				if (eTan.InnerText == sTan && eTan.GetAttribute("Used") != "1"
					&& (nTanNo == 0 || eTan.GetAttribute("No") == nTanNo.ToString()))
				{
					eTan.SetAttribute("Used", "1");
					m_fChanged = true;
					return true;
				}
			}
			return false;
		}

		private static decimal _Amount(XmlElement e, string sAttr)
		{
			return SwiftAmt.Parse(e.GetAttribute(sAttr));
		}

		private static SwiftDate _Date(XmlElement e, string sAttr)
		{
			return SwiftDate.Parse(e.GetAttribute(sAttr), SwiftDateFormat.ISO_8601);
		}

		/// <summary>
		/// Books an amount (negative = debit) on the account today.
		/// </summary>
		private void _Book(XmlElement eAcct, decimal dAmount, string sName, string sAcctNo, string sBankCode,
			string sPurpose, string sTextKey)
		{
			eAcct.SetAttribute("Balance", SwiftAmt.Format(_Amount(eAcct, "Balance") + dAmount));
			XmlElement eBooking = m_xmlData.CreateElement("Booking");
			eBooking.SetAttribute("Date", SwiftDate.Now.ToString(SwiftDateFormat.ISO_8601));
			eBooking.SetAttribute("Amount", SwiftAmt.Format(dAmount));
			eBooking.SetAttribute("Name", sName);
			eBooking.SetAttribute("AcctNo", sAcctNo);
			eBooking.SetAttribute("BankCode", sBankCode);
			eBooking.SetAttribute("Purpose", sPurpose);
			eBooking.SetAttribute("TextKey", sTextKey);
			XmlNodeList vBookings = eAcct.GetElementsByTagName("Booking");
			eAcct.InsertAfter(eBooking, vBookings.Count > 0 ? vBookings[vBookings.Count - 1] : null);
			m_fChanged = true;
		}

		/// <summary>
		/// Books a payment of the order (nSign -1: to the payee, +1: a debit from the payer) on the account,
		/// and the other side too when that account is in this bank.
		/// </summary>
		private void _Transfer(XmlElement eAcct, XmlElement eOrder, int nSign)
		{
			decimal dAmount = nSign * _Amount(eOrder, "Amount");
			_Book(eAcct, dAmount, eOrder.GetAttribute("Name"), eOrder.GetAttribute("AcctNo"),
				eOrder.GetAttribute("BankCode"), eOrder.GetAttribute("Purpose"), eOrder.GetAttribute("TextKey"));
			XmlElement eOther = _FindAcct(eOrder.GetAttribute("AcctNo"), eOrder.GetAttribute("BankCode"));
			if (eOther != null)
				_Book(eOther, -dAmount, eAcct.GetAttribute("Holder"), eAcct.GetAttribute("No"),
					_Bank.GetAttribute("Code"), eOrder.GetAttribute("Purpose"), eOrder.GetAttribute("TextKey"));
		}

		/// <summary>
		/// Books the postdated remittances of the account that are due.
		/// </summary>
		private void _BookDue(XmlElement eAcct)
		{
			foreach (XmlElement eRemitt in _Children(eAcct, "Remitt"))
			{
				if (_Date(eRemitt, "Date") <= SwiftDate.Now)
				{
					_Transfer(eAcct, eRemitt, -1);
					eAcct.RemoveChild(eRemitt);
				}
			}
		}

		private static ArrayList _Children(XmlElement eParent, string sName)
		{
			ArrayList va = new ArrayList();
			foreach (XmlElement e in eParent.GetElementsByTagName(sName))
				va.Add(e);
			return va;
		}

		#endregion Data
	}
}
