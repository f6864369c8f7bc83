using System;
using System.Text;

using Galvira.Sms;
using Galvira.Swift;
using Galvira.Crypto;
using Galvira.LanteNo;

namespace Galvira.BrinoFen
{
	/*
	 * SMBuySmsQuote event handler
	 */
	internal delegate void SMBuySmsQuoteEventHandler(decimal dPrice,
		string sLicenseKey, string sOrderPin);
	
	/*
	 * This class allows performing a quote request or order request via
	 * premium SMS.
	 */
	internal class SMBuySms
	{
		/* SMS gateway number of the remote order service. */
		private const string SMSDESTADDRESS	= "81015";

		/* Dummy own phone number. */
		private const string SMSSOURCEADDRESS	= "0000";

		/* SMS receiver */
		private ISMRecvSms						m_aSmsRecvr;
		
		/* Allow others to subscribe to SMBuySmsQuote event */
		internal event SMBuySmsQuoteEventHandler Quote;
		
		// C'tor
		internal SMBuySms()
		{
			/* Create SMS receiver apropriate for target platform */
			Version aVersion = Environment.OSVersion.Version;
			
			if(aVersion.Major == 4 || Environment.OSVersion.Platform != PlatformID.WinCE)
			{
				m_aSmsRecvr = _CreateSmsRecvrWM2003();
			}
			else if(aVersion.Major > 4)
			{
				m_aSmsRecvr = _CreateSmsRecvrWM5();
			}
			
			m_aSmsRecvr.RecvSms += new SMRecvSmsEventHandler(SmsRecvr_RecvSms);
		}
		
		/* Create apropriate SMS receiver */
		private static ISMRecvSms _CreateSmsRecvrWM2003()
		{
			return(new SMRecvSmsWM2003());
		}

		/* Create apropriate SMS receiver */
		private static ISMRecvSms _CreateSmsRecvrWM5()
		{
			return(new SMRecvSmsWM5());
		}
		

		/*
		 * Release the SMS receiver
		 */
		internal void Dispose()
		{
			if(m_aSmsRecvr != null)
			{
				m_aSmsRecvr.Dispose();
				m_aSmsRecvr = null;
			}
		}
		/* Handle received SMS */
		private bool SmsRecvr_RecvSms(string sSmsSourceAddress, string sSmsBody)
		{
			try
			{
				// Convert SMS body from Base64 to plain text
				byte[] vbSmsBody = Convert.FromBase64String(sSmsBody);
			
				// Convert UT8 to text
				string sQuote = Encoding.UTF8.GetString(vbSmsBody,0, vbSmsBody.Length);
				
				string[] vsQuote = sQuote.Split('+');
				
				if(vsQuote.Length < 4)
				{
				 	return(false);
				}
				decimal dPrice		= SwiftAmt.Parse(vsQuote[0]);
				string sLicenseKey	= vsQuote[1];
				string sOrderPin	= vsQuote[3];
				
				// Fire SMBuySmsQuote event
				Quote(dPrice, sLicenseKey, sOrderPin);
				
				return(true);
			}
			catch(Exception)
			{
				return(false);
			}
		}
		
		/*
		 * Static function IsSmsAvailable() checks if SMS traffic is possible
		 * on target device. It returns TRUE if and only if SMS support is
		 * available on target platform and the device has an active SMS provider.
		 */
		internal static bool IsSmsAvailable()
		{
			/* First check if target platform is WM 2003 or newer */
			Version aVersion = Environment.OSVersion.Version;
			
			if(aVersion.Major < 4)
			{
				return(false);
			}
			
			/* Check if an SMS provider is active. */
			using(SmsHandle aSmsHandle = new SmsHandle())
			{
				try
				{
					aSmsHandle.Open(Galvira.Sms.SmsMessageModes.Send);
					aSmsHandle.Close();
				}
				catch(Exception)
				{
					return(false);
				}
			}
			
			/* We are fine! */
			return(true);
		}
		
		/*
		 * SendQuoteSms() sends a quote request SMS. In return for a quote
		 * request, the user will receive an SMS with the price, the license
		 * key and an order pin, which will be needed if an order is placed.
		 */
		internal bool SendQuoteSms(string sProductCode)
		{
			string sSms = _BuildQuoteSms(sProductCode);
			
			return(_SendSms(sSms, SMSDESTADDRESS));
		}
		
		/*
		 * SendOrderSms() sends an order request SMS for the quoted license key.
		 */
		internal bool SendOrderSms(string sLicenseKey)
		{
			string sSms = "kauf " + sLicenseKey;
			
			return(_SendSms(sSms, SMSDESTADDRESS));
		}

		/*
		 * SendTellaFriendSms() sends a tell-a-friend SMS to the given address.
		 */
		internal bool SendTellaFriendSms(string sProductCode, string sSmsDestAddress)
		{
			string sSms = null;

			switch(sProductCode)
			{
				case "NET2":
				case "NET1":
					sSms = "BrinoFen Mobile: Empfehlung eines Freundes. Download der kostenlosen Testversion hier http://downloads.example/tafsf";
					break;
				case "NET2P":
				case "NET1P":
					sSms = "BrinoFen Mobile: Empfehlung eines Freundes. Download der kostenlosen Testversion hier http://downloads.example/tafpb";
					break;
			}
					
			return(((sSms != null) && _SendSms(sSms, sSmsDestAddress)));
		}

		/* Send SMS */
		private bool _SendSms(string sSms, string sSmsDestAddress)
		{
			using(SmsHandle aSmsHandle = new SmsHandle())
			{
				try
				{
					aSmsHandle.Open(Galvira.Sms.SmsMessageModes.Send);
					aSmsHandle.Send(Galvira.Sms.SmsMessageClass.Class1, sSmsDestAddress, sSms);
					aSmsHandle.Close();
				}
				catch(Exception aException)
				{
					FinApplication.TraceException(aException, "_SendSms");
					return(false);
				}
			}
			return(true);
		}

		/* Build quote request SMS */
		private string _BuildQuoteSms(string sProductCode)
		{
			byte[] vbPepper = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
				0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
			
			/* Hash tick count together with pepper */
			int nTickCount = Environment.TickCount;
			string sTickCount = nTickCount.ToString();
			byte[] vbBody = Encoding.ASCII.GetBytes(sTickCount);
			
			CryRipeMD160 aCryHash = new CryRipeMD160();
			aCryHash.HashCore(vbBody);
			aCryHash.HashCore(vbPepper);
			
			byte[] vbDigest = aCryHash.HashFinal();
			string sDigest = _HexEncode(vbDigest);
	
			string sSms = string.Format("freischalten {0} WM {1} {2}",
				sProductCode, sTickCount, sDigest);

			return(sSms);
		}

		/* Url encoding */
		private string _UrlEncode(string s)
		{
			StringBuilder sb = new StringBuilder(s.Length + 20);
			
			for(int i = 0; i < s.Length; i++)
			{
				char c = s[i];
				
				if(";/?:@&=+$,".IndexOf(c) >= 0)
				{
					sb.Append(string.Format("%{0:X2}", (int)c));
				}
				else
				{
					sb.Append(c);
				}
			}
			
			return(sb.ToString());
		}

		/* Hex encoding */
		private string _HexEncode(byte[] vb)
		{
			StringBuilder sb = new StringBuilder(vb.Length * 2);
			
			for(int i = 0; i < vb.Length; i++)
			{
				sb.Append(string.Format("{0:x2}", (uint)vb[i]));
			}
			
			return(sb.ToString());
		}
	}
}
