/*
 * Loads the application's OEM branding from the embedded OEM.LanteNoOEM resources into public
 * fields when the object is built: names, info texts, icons, bitmaps, list colors, and the
 * remittance, SMS and password options. LoadBranding can then overlay part of these values from a
 * branding XML file. That file's elements are read in one fixed order. Colors from both sources go
 * through _FromHtml, which accepts only "#RRGGBB" or a transparent marker; _GetColor is its
 * resource-side wrapper.
 */
using System;
using System.Resources;
using System.Reflection;
using System.Xml;
using System.Drawing;
using System.Text;

using Galvira.FinLicense;
using Galvira.Swift;

namespace Galvira.LanteNo
{
	/// <summary>
	/// OEM customization of the LanteNo application.
	/// </summary>
	internal class LanteNoOEM
	{
		/// <summary>
		/// The constructor fills these fields from the OEM resources. LoadBranding may later
		/// overwrite Brand, ProductCode, RpnKey, the Buy* fields, ListGradient, the list colors and
		/// both info texts, while names, icons and bitmaps keep their resource values.
		/// </summary>
		internal string		AppPublisher;
		internal string		AppBaseName;
		internal string		AppShortName;
		internal string		AppFullName;
		internal string		AppCopyright;
		internal string		AppTrialInfo;
		internal string		AppInfo;
		internal string		AppRelease;
		internal Icon		AppIcon;
		internal Bitmap		AppBanner;
		internal Color		AppContrastColor;
		internal string		OemName;
		internal string		Brand;
		internal string		ProductCode;	// Product Code, aka Bindung
		internal int		RpnKey;			// Earmarking RPN Key
		internal bool		BuyRemitt;		// Enable Buy-Remitt
		internal string		BuyRemittPayee;
		internal string		BuyRemittAcctNo;
		internal string		BuyRemittBankCode;
		internal string		BuyRemittText;
		internal decimal	BuyRemittRRP;
		internal bool		BuySms;			// Enable SMS buying
		internal int		PasswordMinLength;
		internal int		PasswordMaxLength;
		internal Icon		HomeIcon;
		internal Icon		AcctIcon;
		internal Icon		PaymentsIcon;
		internal Icon		StandingOrderIcon;
		internal Icon		PayeesIcon;
		internal Icon		CategoriesIcon;
		internal Icon		OutboxIcon;
		internal Icon		FullOutboxIcon;
		internal Icon		TanListsIcon;
		internal Icon		ContactsIcon;
		internal Icon		SendReceiveIcon;
		internal Bitmap		WaitCursorAnim;
		internal Icon		OrderActiveIcon;
		internal Icon		OrderFailedIcon;
		internal Icon		OrderSucceededIcon;
		internal Icon		OrderSucceededInfoIcon;
		internal Icon		OrderSucceededWarningIcon;
		internal Icon		TanListFailureIcon;
		internal Icon		TanListSuccessIcon;
		internal Icon		TanListWarningIcon;
		internal Icon		RdhFileFailureIcon;
		internal Icon		RdhFileSuccessIcon;
		internal Icon		RdhFileWarningIcon;
		internal Icon		ChipFailureIcon;
		internal Icon		ChipSuccessIcon;
		internal Icon		ChipWarningIcon;
		internal Icon		CertgateFailureIcon;
		internal Icon		CertgateSuccessIcon;
		internal Icon		CertgateWarningIcon;
		internal Icon		PaymtIcon;
		internal Icon		PaymtReminderIcon;
		internal Icon		PaymtSentIcon;
		internal Icon		PaymtBankIcon;
		internal Icon		PaymtWarningIcon;
		internal Icon		PaymtSent2Icon;
		internal Icon		PaymtBank2Icon;
		internal Icon		StoIcon;
		internal Icon		StoSentIcon;
		internal Icon		StoBankIcon;
		internal Icon		StoWarningIcon;
		internal Icon		PrevIcon;
		internal Icon		NextIcon;
		internal bool		ListGradient;
		internal Color		ListBackColor;
		internal Color		ListAlternateBackColor;
		internal Color		ListForeColor;
		internal Color		ListRedForeColor;
		internal Color		ListGrayForeColor;
		internal Color		ListSelectedBackColor;
		internal Color		ListSelectedForeColor;
		internal Color		ListDarkDividerColor;
		internal Color		ListLightDividerColor;

		/// <summary>
		/// Used for all of the constructor's GetString and GetObject calls and for _GetColor.
		/// </summary>
		private ResourceManager m_aOEMResource;

		/// <summary>
		/// Every lookup reads the "OEM.LanteNoOEM" resource set, so all resources the constructor
		/// reads must exist there: a missing string leaves a null, and Replace, int.Parse or
		/// _FromHtml then throws.
		/// </summary>
		internal LanteNoOEM ()
		{
			m_aOEMResource = new ResourceManager ("OEM.LanteNoOEM", Assembly.GetExecutingAssembly ());
			
			AppPublisher = m_aOEMResource.GetString ("AppPublisher");
			AppBaseName = m_aOEMResource.GetString ("AppBaseName");
			AppShortName = m_aOEMResource.GetString ("AppShortName");
			AppFullName = m_aOEMResource.GetString ("AppFullName");
			AppCopyright = m_aOEMResource.GetString ("AppCopyright");
			// Both info texts start from AppInfo. AppTrialInfo gets its own text only when that
			// resource is present and non-empty, so a missing trial text shows the normal info.
			string sInfo = m_aOEMResource.GetString ("AppInfo");
			AppInfo = AppTrialInfo = sInfo;
			string sTrialInfo = m_aOEMResource.GetString ("AppTrialInfo");
			if (sTrialInfo != null && sTrialInfo.Length > 0) {
				AppTrialInfo = sTrialInfo;
			}
			AppRelease = m_aOEMResource.GetString ("AppRelease");
			AppIcon = (Icon) m_aOEMResource.GetObject ("AppIcon");
			AppBanner = (Bitmap) m_aOEMResource.GetObject ("AppBanner");
			AppContrastColor = _GetColor ("AppContrastColor");

			// accept "\n" as carriage return (because '\\n' dislikes 2-byte carriage return)
			AppTrialInfo = AppTrialInfo.Replace ("\\n", "\r\n");
			AppInfo = AppInfo.Replace ("\\n", "\r\n");

			// Brand starts equal to OemName. LoadBranding may replace Brand, but OemName keeps the
			// resource value, and the remittance check in LoadBranding is keyed on it.
			Brand = OemName = m_aOEMResource.GetString ("OemName");
			ProductCode = m_aOEMResource.GetString ("ProductCode");
			
			// RpnKey stays 0 when the resource is missing or empty; a non-numeric value makes
			// int.Parse throw.
			string sRpnKey = m_aOEMResource.GetString ("RpnKey");
			if (sRpnKey != null && sRpnKey.Length > 0) {
				RpnKey = int.Parse (sRpnKey);
			}

			string sBuyRemitt = m_aOEMResource.GetString ("BuyRemitt");
			// Only the exact string "1" enables the option; "true" or a missing entry leaves it
			// off.
			BuyRemitt = (sBuyRemitt == "1");
			// The remittance details are read only when enabled; otherwise they stay null and
			// BuyRemittRRP stays 0.
			if (BuyRemitt) {
				BuyRemittPayee = m_aOEMResource.GetString ("BuyRemittPayee");
				BuyRemittAcctNo = m_aOEMResource.GetString ("BuyRemittAcctNo");
				BuyRemittBankCode = m_aOEMResource.GetString ("BuyRemittBankCode");
				BuyRemittText = m_aOEMResource.GetString ("BuyRemittText");
				BuyRemittRRP = SwiftAmt.Parse (m_aOEMResource.GetString ("BuyRemittRRP"));
			}
			
			string sBuySms = m_aOEMResource.GetString ("BuySms");
			BuySms = (sBuySms == "1");
			
			// Missing or empty length bounds fall back to 0 for the minimum and 256 for the
			// maximum.
			string sPwMinLen = m_aOEMResource.GetString ("PasswordMinLength");
			if (sPwMinLen != null && sPwMinLen.Length > 0) {
				PasswordMinLength = int.Parse (sPwMinLen);
			} else {
				PasswordMinLength = 0;
			}
			string sPwMaxLen = m_aOEMResource.GetString ("PasswordMaxLength");
			if (sPwMaxLen != null && sPwMaxLen.Length > 0) {
				PasswordMaxLength = int.Parse (sPwMaxLen);
			} else {
				PasswordMaxLength = 256;
			}
			
			HomeIcon = (Icon) m_aOEMResource.GetObject ("HomeIcon");
			AcctIcon = (Icon) m_aOEMResource.GetObject ("AcctIcon");
			PaymentsIcon = (Icon) m_aOEMResource.GetObject ("PaymentsIcon");
			StandingOrderIcon = (Icon) m_aOEMResource.GetObject ("StandingOrderIcon");
			PayeesIcon = (Icon) m_aOEMResource.GetObject ("PayeesIcon");
			CategoriesIcon = (Icon) m_aOEMResource.GetObject ("CategoriesIcon");
			OutboxIcon = (Icon) m_aOEMResource.GetObject ("OutboxIcon");
			FullOutboxIcon = (Icon) m_aOEMResource.GetObject ("FullOutboxIcon");
			TanListsIcon = (Icon) m_aOEMResource.GetObject ("TanListsIcon");
			ContactsIcon = (Icon) m_aOEMResource.GetObject ("ContactsIcon");
			SendReceiveIcon = (Icon) m_aOEMResource.GetObject ("SendReceiveIcon");
			OrderActiveIcon = (Icon) m_aOEMResource.GetObject ("OrderActiveIcon");
			OrderFailedIcon = (Icon) m_aOEMResource.GetObject ("OrderFailedIcon");
			OrderSucceededIcon = (Icon) m_aOEMResource.GetObject ("OrderSucceededIcon");
			OrderSucceededInfoIcon = (Icon) m_aOEMResource.GetObject ("OrderSucceededInfoIcon");
			OrderSucceededWarningIcon = (Icon) m_aOEMResource.GetObject ("OrderSucceededWarningIcon");
			TanListFailureIcon = (Icon) m_aOEMResource.GetObject ("TanListFailureIcon");
			TanListSuccessIcon = (Icon) m_aOEMResource.GetObject ("TanListSuccessIcon");
			TanListWarningIcon = (Icon) m_aOEMResource.GetObject ("TanListWarningIcon");
			RdhFileFailureIcon = (Icon) m_aOEMResource.GetObject ("RdhFileFailureIcon");
			RdhFileSuccessIcon = (Icon) m_aOEMResource.GetObject ("RdhFileSuccessIcon");
			RdhFileWarningIcon = (Icon) m_aOEMResource.GetObject ("RdhFileWarningIcon");
			ChipFailureIcon = (Icon) m_aOEMResource.GetObject ("ChipFailureIcon");
			ChipSuccessIcon = (Icon) m_aOEMResource.GetObject ("ChipSuccessIcon");
			ChipWarningIcon = (Icon) m_aOEMResource.GetObject ("ChipWarningIcon");
			CertgateFailureIcon = (Icon) m_aOEMResource.GetObject ("CertgateFailureIcon");
			CertgateSuccessIcon = (Icon) m_aOEMResource.GetObject ("CertgateSuccessIcon");
			CertgateWarningIcon = (Icon) m_aOEMResource.GetObject ("CertgateWarningIcon");
			PaymtIcon = (Icon) m_aOEMResource.GetObject ("PaymtIcon");
			PaymtReminderIcon = (Icon) m_aOEMResource.GetObject ("PaymtReminderIcon");
			PaymtSentIcon = (Icon) m_aOEMResource.GetObject ("PaymtSentIcon");
			PaymtBankIcon = (Icon) m_aOEMResource.GetObject ("PaymtBankIcon");
			PaymtWarningIcon = (Icon) m_aOEMResource.GetObject ("PaymtWarningIcon");
			PaymtSent2Icon = (Icon) m_aOEMResource.GetObject ("PaymtSent2Icon");
			PaymtBank2Icon = (Icon) m_aOEMResource.GetObject ("PaymtBank2Icon");
			StoIcon = (Icon) m_aOEMResource.GetObject ("StoIcon");
			StoSentIcon = (Icon) m_aOEMResource.GetObject ("StoSentIcon");
			StoBankIcon = (Icon) m_aOEMResource.GetObject ("StoBankIcon");
			StoWarningIcon = (Icon) m_aOEMResource.GetObject ("StoWarningIcon");
			PrevIcon = (Icon) m_aOEMResource.GetObject ("PrevIcon");
			NextIcon = (Icon) m_aOEMResource.GetObject ("NextIcon");
			WaitCursorAnim = (Bitmap) m_aOEMResource.GetObject ("WaitCursorAnim");
			
			string sGradient = m_aOEMResource.GetString ("ListGradient");
			// As with BuyRemitt, only "1" turns the gradient on.
			ListGradient = (sGradient == "1");
			ListBackColor = _GetColor ("ListBackColor");
			ListAlternateBackColor = _GetColor ("ListAlternateBackColor");
			ListForeColor = _GetColor ("ListForeColor");
			ListRedForeColor = _GetColor ("ListRedForeColor");
			ListGrayForeColor = _GetColor ("ListGrayForeColor");
			ListSelectedBackColor = _GetColor ("ListSelectedBackColor");
			ListSelectedForeColor = _GetColor ("ListSelectedForeColor");
			ListDarkDividerColor = _GetColor ("ListDarkDividerColor");
			ListLightDividerColor = _GetColor ("ListLightDividerColor");
		}

		/// <summary>
		/// Overlays values from a branding XML file on those already loaded. Children of the root
		/// Branding element are read strictly in the order below. Brand is required and the rest
		/// are optional, but each optional element is recognised only at its own place, since
		/// IsStartElement tests just the current element. An element that is out of order or
		/// unknown is left unread and makes ReadEndElement throw. Any exception reaches the caller
		/// after the fields read so far already hold their new values.
		/// </summary>
		internal void LoadBranding (string sBrandingFilename)
		{
			XmlTextReader aXmlReader = new XmlTextReader (sBrandingFilename);
			try {
				// With no resolver, external DTDs or entities are not fetched; whitespace between
				// elements is dropped rather than returned as nodes.
				aXmlReader.XmlResolver = null;
				aXmlReader.WhitespaceHandling = WhitespaceHandling.None;
				// MoveToContent skips a declaration or comments so ReadStartElement sees the root;
				// a root with another name throws.
				aXmlReader.MoveToContent ();
				aXmlReader.ReadStartElement ("Branding");
				
				// Brand has no IsStartElement guard, so a file without it as the first child
				// throws here.
				Brand = aXmlReader.ReadElementString ("Brand");
				
				if (aXmlReader.IsStartElement ("ProductCode")) {
					ProductCode = aXmlReader.ReadElementString ();
				}
			
				if (aXmlReader.IsStartElement ("RpnKey")) {
					RpnKey = XmlConvert.ToInt32 (aXmlReader.ReadElementString ());
				}
			
				if (aXmlReader.IsStartElement ("BuyRemitt")) {
					// XmlConvert.ToBoolean accepts "true", "false", "1" and "0", unlike the
					// constructor's "1" test. When true, each of the six elements below is
					// required and must follow in this order.
					BuyRemitt = XmlConvert.ToBoolean (aXmlReader.ReadElementString ());
					if (BuyRemitt) {
						BuyRemittPayee = aXmlReader.ReadElementString ("BuyRemittPayee");
						BuyRemittAcctNo = aXmlReader.ReadElementString ("BuyRemittAcctNo");
						BuyRemittBankCode = aXmlReader.ReadElementString ("BuyRemittBankCode");
						BuyRemittText = aXmlReader.ReadElementString ("BuyRemittText");
						// The raw RRP text is kept as well, because the check below uses the text
						// as written, not the parsed amount.
						string sRemittRRP = aXmlReader.ReadElementString ("BuyRemittRRP");
						BuyRemittRRP = SwiftAmt.Parse (sRemittRRP);
						string sRemittMD = aXmlReader.ReadElementString ("BuyRemittMD");
						// The concatenated remittance texts, keyed with OemName, must produce the
						// BuyRemittMD value. On a mismatch the option is switched off, while the
						// details just read remain in their fields.
						string sRemittCheck = License.ComputeLicenseKey (
								BuyRemittPayee + BuyRemittAcctNo + BuyRemittBankCode + BuyRemittText + sRemittRRP,
								OemName);
						if (sRemittMD != sRemittCheck) {
							BuyRemitt = false;
						}
					}
				}
				
				if (aXmlReader.IsStartElement ("BuySms")) {
					BuySms = XmlConvert.ToBoolean (aXmlReader.ReadElementString ());
				}
				
				// Background is consumed and discarded so the elements after it can still be
				// matched.
				if (aXmlReader.IsStartElement ("Background")) {
					aXmlReader.ReadElementString ();
				}
				
				if (aXmlReader.IsStartElement ("ListGradient")) {
					ListGradient = XmlConvert.ToBoolean (aXmlReader.ReadElementString ());
				}
				
				if (aXmlReader.IsStartElement ("ListBackColor")) {
					ListBackColor = _FromHtml (aXmlReader.ReadElementString ());
				}
				if (aXmlReader.IsStartElement ("ListAlternateBackColor")) {
					ListAlternateBackColor = _FromHtml (aXmlReader.ReadElementString ());
				}
				if (aXmlReader.IsStartElement ("ListForeColor")) {
					ListForeColor = _FromHtml (aXmlReader.ReadElementString ());
				}
				if (aXmlReader.IsStartElement ("ListRedForeColor")) {
					ListRedForeColor = _FromHtml (aXmlReader.ReadElementString ());
				}
				if (aXmlReader.IsStartElement ("ListGrayForeColor")) {
					ListGrayForeColor = _FromHtml (aXmlReader.ReadElementString ());
				}

				if (aXmlReader.IsStartElement ("ListSelectedBackColor")) {
					ListSelectedBackColor = _FromHtml (aXmlReader.ReadElementString ());
				}
				if (aXmlReader.IsStartElement ("ListSelectedForeColor")) {
					ListSelectedForeColor = _FromHtml (aXmlReader.ReadElementString ());
				}

				if (aXmlReader.IsStartElement ("ListDarkDividerColor")) {
					ListDarkDividerColor = _FromHtml (aXmlReader.ReadElementString ());
				}
				if (aXmlReader.IsStartElement ("ListLightDividerColor")) {
					ListLightDividerColor = _FromHtml (aXmlReader.ReadElementString ());
				}

				// AppInfo also resets AppTrialInfo, and a following AppTrialInfo then overrides
				// it. Unlike the constructor, no "\n" sequences are converted here.
				if (aXmlReader.IsStartElement ("AppInfo")) {
					AppInfo = aXmlReader.ReadElementString ();
					AppTrialInfo = AppInfo;
				}
				if (aXmlReader.IsStartElement ("AppTrialInfo")) {
					AppTrialInfo = aXmlReader.ReadElementString ();
				}
				
				// Requires the closing Branding tag next, which fails if any child was left
				// unread.
				aXmlReader.ReadEndElement ();
			}
			finally {
				// Closing in finally releases the file even when parsing throws.
				aXmlReader.Close ();
			}
		}

		/// <summary>
		/// Reads a color resource; a missing name passes null on, and _FromHtml then throws on its
		/// Length check.
		/// </summary>
		private Color _GetColor (string sName)
		{
			string sHtmlColor = m_aOEMResource.GetString (sName);
			return _FromHtml (sHtmlColor);
		}

		/// <summary>
		/// Parses exactly "#RRGGBB" in hexadecimal with full opacity; for example "#FF8000" gives
		/// red 255, green 128, blue 0. "#------" yields Color.Transparent.
		/// </summary>
		private static Color _FromHtml (string sHtmlColor)
		{
			// Any other length or a missing '#' is a FormatException; non-hex digits later throw
			// one from Convert.ToInt32.
			if (sHtmlColor.Length != 7 || sHtmlColor [0] != '#') {
				throw new FormatException ();
			}

			// Checked after the shape test, since these dashes would fail the hex parse below.
			if (sHtmlColor == "#------") {
				return Color.Transparent;
			}
			
			int nRed = Convert.ToInt32 (sHtmlColor.Substring (1, 2), 16);
			int nGreen = Convert.ToInt32 (sHtmlColor.Substring (3, 2), 16);
			int nBlue = Convert.ToInt32 (sHtmlColor.Substring (5, 2), 16);
			return Color.FromArgb (nRed, nGreen, nBlue);
		}
	}
}
