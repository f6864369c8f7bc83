/*
 * Extends .NET RegionInfo with a German display name and a "symbol (ISO code)" currency label. The
 * static constructor builds a fixed table of 35 countries from two parallel arrays and picks out
 * the German region and the machine's current region. Static lookups map display names, country
 * codes and currency codes to table entries, and convert between currency codes and currency
 * labels. Instance methods validate a bank code and an account number, and build an IBAN for the
 * region's country.
 */
using System;
using System.Globalization;
using Galvira.Gosub;
using Galvira.Swift;

namespace Galvira.LanteNo
{
	//
	// AcctRegionInfo
	//
	internal class AcctRegionInfo : RegionInfo
	{
		internal AcctRegionInfo(string sCountryCode, string sDisplayName)
		: base(sCountryCode)
		{
			m_sDisplayName = sDisplayName;
			// For Germany this gives "€ (EUR)", the format that FromDisplayCurrency takes apart.
			m_sDisplayCurrency = this.CurrencySymbol + " (" + this.ISOCurrencySymbol + ")";
		}

		internal static AcctRegionInfo CurrentRegion
		{
			get { return (g_aCurrentRegionInfo); }
		}

		internal static AcctRegionInfo GermanRegion
		{
			get { return (g_aGermanRegionInfo); }
		}

		internal static GosubStringSet DisplayNameSet
		{
			get { return (g_vDisplayNameSet); }
		}

		internal static GosubStringSet DisplayCurrencySet
		{
			get { return (g_vDisplayCurrencySet); }
		}

		internal static AcctRegionInfo FromDisplayName(string sCountryName)
		{
			for (int nIndex = 0; nIndex < g_vRegionInfos.Length; nIndex++)
			{
				if (g_vRegionInfos[nIndex].DisplayName == sCountryName)
				{
					return (g_vRegionInfos[nIndex]);
				}
			}
			return (null);
		}

		internal static AcctRegionInfo FromCountryCode(string sCountryCode)
		{
			// Binary search needs g_vCountryCodes in sorted order. The returned index also selects
			// g_vRegionInfos, so both arrays and g_vDisplayNames must stay aligned when a code is
			// added.
			int nIndex = Array.BinarySearch(g_vCountryCodes, sCountryCode);
			if (nIndex < 0)
			{
				return (null);
			}
			return (g_vRegionInfos[nIndex]);
		}

		internal static AcctRegionInfo FromCurrencyCode(string sCurrencyCode)
		{
			// Several table countries use EUR, so without this the linear search would return the
			// first of them ("AT"). EUR is pinned to Germany instead.
			if (sCurrencyCode == "EUR")
			{
				return (g_aGermanRegionInfo);
			}
			for (int nIndex = 0; nIndex < g_vRegionInfos.Length; nIndex++)
			{
				if (g_vRegionInfos[nIndex].ISOCurrencySymbol == sCurrencyCode)
				{
					return (g_vRegionInfos[nIndex]);
				}
			}
			return (null);
		}

		internal static string FromDisplayCurrency(string sDisplayCurrency)
		{
			// Takes the three characters before the last one: for "€ (EUR)" (length 7),
			// Substring(3, 3) gives "EUR". Input shorter than 4 characters throws.
			return (sDisplayCurrency.Substring(sDisplayCurrency.Length - 4, 3));
		}

		internal static string ToDisplayCurrency(string sCurrencyCode)
		{
			AcctRegionInfo aRegion = FromCurrencyCode(sCurrencyCode);
			if (aRegion == null)
			{
				// Unknown codes are shown unchanged, for example "XYZ" stays "XYZ".
				return (sCurrencyCode);
			}
			return (aRegion.DisplayCurrency);
		}

		internal static string ToCurrencySymbol(string sCurrencyCode)
		{
			AcctRegionInfo aRegion = FromCurrencyCode(sCurrencyCode);
			if (aRegion == null)
			{
				// Falls back to the generic currency sign when the code is not in the table.
				return ("¤");
			}
			return (aRegion.CurrencySymbol);
		}

		internal string DisplayName
		{
			get { return (m_sDisplayName); }
		}

		internal string DisplayCurrency
		{
			get { return (m_sDisplayCurrency); }
		}

		internal bool IsValidBankCode(string sBankCode)
		{
			// BankCode
			if (sBankCode == null || sBankCode.Length == 0 || sBankCode.Length > 30 || !SwiftCharset.IsAlphaNumeric(sBankCode))
			{
				return (false);
			}
			return (true);
		}

		internal bool IsValidAcctNo(string sAcctNo)
		{
			// AcctNo
			if (sAcctNo == null || sAcctNo.Length < 2 || sAcctNo.Length > 30 || !SwiftCharset.IsAlphaNumeric(sAcctNo))
			{
				return (false);
			}
			return (true);
		}

		/// <summary>
		/// Takes the account number first but passes the bank code first to SwiftIBAN; callers must
		/// keep this order.
		/// </summary>
		internal SwiftIBAN GenerateIBAN(string sAcctNo, string sBankCode)
		{
			// AcctNo and BankCode
			if (!this.IsValidAcctNo(sAcctNo) || !this.IsValidBankCode(sBankCode))
			{
				// Invalid input yields NullIBAN rather than an exception, which callers test with
				// IsNull.
				return (SwiftIBAN.NullIBAN);
			}
			// IBAN
			SwiftIBAN aIBAN = new SwiftIBAN(this.TwoLetterISORegionName, sBankCode, sAcctNo);
			return (aIBAN);
		}

		static AcctRegionInfo()
		{
			// CountryCodes
			g_vCountryCodes = new String[] { "AT", "BE", "BG", "CA", "CH", "CZ", "DE", "DK", "EE", "ES", "FI", "FR", "GB", "GR", "HR", "HU", "IE", "IS", "IT", "JP", "LI", "LT", "LU", "LV", "NL", "NO", "PL", "PT", "RO", "RU", "SE", "SI", "SK", "TR", "US" };
			g_vDisplayNames = new String[] { "Österreich", "Belgien", "Bulgarien", "Kanada", "Schweiz", "Tschechien", "Deutschland", "Dänemark", "Estland", "Spanien", "Finnland", "Frankreich", "Großbritannien", "Griechenland", "Kroatien", "Ungarn", "Irland", "Island", "Italien", "Japan", "Liechtenstein", "Litauen", "Luxemburg", "Lettland", "Niederlande", "Norwegen", "Polen", "Portugal", "Rumänien", "Russland", "Schweden", "Slowenien", "Slowakei", "Türkei", "USA" };
			g_vRegionInfos = new AcctRegionInfo[g_vCountryCodes.Length];
			g_vDisplayNameSet = new GosubStringSet();
			g_vDisplayCurrencySet = new GosubStringSet();
			// Fill
			String sCurrentCountryCode = RegionInfo.CurrentRegion.TwoLetterISORegionName;
			for (int nIndex = 0; nIndex < g_vRegionInfos.Length; nIndex++)
			{
				String sCountryCode = g_vCountryCodes[nIndex];
				AcctRegionInfo aRegionInfo = new AcctRegionInfo(sCountryCode, g_vDisplayNames[nIndex]);
				g_vRegionInfos[nIndex] = aRegionInfo;
				g_vDisplayNameSet.Add(aRegionInfo.DisplayName);
				g_vDisplayCurrencySet.Add(aRegionInfo.DisplayCurrency);
				if (sCountryCode == sCurrentCountryCode)
				{
					g_aCurrentRegionInfo = aRegionInfo;
				}
				if (sCountryCode == "DE")
				{
					g_aGermanRegionInfo = aRegionInfo;
				}
			}
			// Current
			if (g_aCurrentRegionInfo == null)
			{
				// If the machine's country is not in the table, the German entry becomes the
				// current region.
				g_aCurrentRegionInfo = g_aGermanRegionInfo;
			}
		}

		private static readonly String[] g_vCountryCodes;
		private static readonly String[] g_vDisplayNames;
		/// <summary>
		/// Index-aligned with g_vCountryCodes and g_vDisplayNames.
		/// </summary>
		private static readonly AcctRegionInfo[] g_vRegionInfos;
		private static GosubStringSet g_vDisplayNameSet;
		private static GosubStringSet g_vDisplayCurrencySet;
		private static AcctRegionInfo g_aCurrentRegionInfo;
		private static AcctRegionInfo g_aGermanRegionInfo;
		private String m_sDisplayName;
		private String m_sDisplayCurrency;
	}
}
