using System;
using System.Text;

using Galvira.Swift;

namespace Galvira.FinTS
{
	/// <summary>
	/// Builds the DTA files that batch orders carry: DTAUS (domestic, records A, C, E) and DTAZV
	/// (foreign, records Q, T, Z). Texts go through the DTA character set, upper case.
	/// </summary>
	public class FinDtaBuilder
	{
		public enum DtausType
		{
			CustomerCredit,
			CustomerDebit
		}

		private StringBuilder m_aData = new StringBuilder();

		private FinDtaBuilder()
		{
		}

		/// <summary>
		/// A DTAUS file with one C record for the remittance (GK) or direct debit (LK).
		/// </summary>
		public static FinDtaBuilder GenerateDTAUS(FinRemitt aRemitt, DtausType nType)
		{
			if (aRemitt == null)
				throw new ArgumentNullException();

			FinDtaBuilder aBuilder = new FinDtaBuilder();
			FinAcct aOrdering = aRemitt.OrderingCustAcct;
			FinAcct aPayee = aRemitt.PayeePayerAcct;
			string sOrderingName = (aOrdering.HolderName != null) ? aOrdering.HolderName : "";
			long nCents = (long)(aRemitt.Amount.Value * 100);

			// A record
			aBuilder._Text("0128A", 5);
			aBuilder._Text((nType == DtausType.CustomerDebit) ? "LK" : "GK", 2);
			aBuilder._Number(aOrdering.BankCode, 8);
			aBuilder._Number("0", 8);
			aBuilder._Text(sOrderingName, 27);
			aBuilder._Text(DateTime.Now.ToString("ddMMyy"), 6);
			aBuilder._Text("", 4);
			aBuilder._Number(aOrdering.AcctNo, 10);
			aBuilder._Number("0", 10);
			aBuilder._Text("", 15);
			aBuilder._Text(aRemitt.ScheduledDate.IsNull ? "" :
				aRemitt.ScheduledDate.ToDateTime().ToString("ddMMyyyy"), 8);
			aBuilder._Text("", 24);
			aBuilder._Text("1", 1);

			// C record: the fixed part of 187 bytes, then the extension parts of 29 bytes each
			// (01 second payee name, 02 further purpose lines, 03 second ordering name), never
			// split across the 128-byte sections.
			string[] vsPurpose = aRemitt.PaymtPurpose;
			StringBuilder aExtensions = new StringBuilder();
			int nExtensions = 0;
			if (aRemitt.PayeePayerName2 != null)
			{
				aExtensions.Append("01").Append(_Format(aRemitt.PayeePayerName2, 27));
				nExtensions++;
			}
			for (int i = 1; vsPurpose != null && i < vsPurpose.Length; i++)
			{
				aExtensions.Append("02").Append(_Format(vsPurpose[i], 27));
				nExtensions++;
			}

			aBuilder._Number((187 + 29 * nExtensions).ToString(), 4);
			aBuilder._Text("C", 1);
			aBuilder._Number("0", 8);
			aBuilder._Number(aPayee.BankCode, 8);
			aBuilder._Number(aPayee.AcctNo, 10);
			aBuilder._Number("0", 13);
			aBuilder._Text(aRemitt.TextKey, 2);
			aBuilder._Number((aRemitt.TextKeyExt != null) ? aRemitt.TextKeyExt : "0", 3);
			aBuilder._Text("", 1);
			aBuilder._Number("0", 11);
			aBuilder._Number(aOrdering.BankCode, 8);
			aBuilder._Number(aOrdering.AcctNo, 10);
			aBuilder._Number(nCents.ToString(), 11);
			aBuilder._Text("", 3);
			aBuilder._Text(aRemitt.PayeePayerName1, 27);
			aBuilder._Text("", 8);
			aBuilder._Text(sOrderingName, 27);
			aBuilder._Text((vsPurpose != null && vsPurpose.Length > 0) ? vsPurpose[0] : "", 27);
			aBuilder._Text("1", 1);
			aBuilder._Text("", 2);
			aBuilder._Number(nExtensions.ToString(), 2);
			for (int i = 0; i < nExtensions; i++)
			{
				// Section 2 holds two extensions after the fixed part, later sections four.
				if (i == 2 || (i > 2 && (i - 2) % 4 == 0))
					aBuilder._Text("", (i == 2) ? 11 : 12);
				aBuilder.m_aData.Append(aExtensions.ToString(29 * i, 29));
			}
			aBuilder._Text("", (128 - aBuilder.m_aData.Length % 128) % 128);

			// E record with the check sums
			aBuilder._Text("0128E", 5);
			aBuilder._Text("", 5);
			aBuilder._Number("1", 7);
			aBuilder._Number("0", 13);
			aBuilder._Number(_Digits(aPayee.AcctNo), 17);
			aBuilder._Number(_Digits(aPayee.BankCode), 17);
			aBuilder._Number(nCents.ToString(), 13);
			aBuilder._Text("", 51);
			return aBuilder;
		}

		/// <summary>
		/// A DTAZV file with one T record. The fields filled here are laid out alike in the
		/// handbook versions 2003 and later, so the version does not change the file.
		/// </summary>
		public static FinDtaBuilder GenerateDTAZV(FinIntRemitt aIntRemitt, int nHandbookVersion)
		{
			if (aIntRemitt == null)
				throw new ArgumentNullException();

			FinDtaBuilder aBuilder = new FinDtaBuilder();
			FinAcct aOrdering = aIntRemitt.OrderingCustAcct;
			FinAcct aPayee = aIntRemitt.PayeeAcct;
			string sToday = DateTime.Now.ToString("yyMMdd");
			decimal dAmount = aIntRemitt.Amount.Value;

			// Q record
			aBuilder._Text("0256Q", 5);
			aBuilder._Number(aOrdering.BankCode, 8);
			aBuilder._Number(aOrdering.AcctNo, 10);
			aBuilder._Text(aIntRemitt.OrderingCustName.Pack(), 140);
			aBuilder._Text(sToday, 6);
			aBuilder._Text("01", 2);
			aBuilder._Text(sToday, 6);
			aBuilder._Text("N", 1);
			aBuilder._Number("0", 2);
			aBuilder._Number("0", 8);
			aBuilder._Text("", 68);

			// T record
			aBuilder._Text("0768T", 5);
			aBuilder._Number(aOrdering.BankCode, 8);
			aBuilder._Text("EUR", 3);
			aBuilder._Number(aOrdering.AcctNo, 10);
			aBuilder._Number("0", 6);
			aBuilder._Number("0", 8);
			aBuilder._Text("", 3);
			aBuilder._Number("0", 10);
			aBuilder._Text(aPayee.BIC, 11);
			aBuilder._Text((aPayee.BIC != null) ? SwiftBIC.GetCountryCode(aPayee.BIC) : "", 3);
			aBuilder._Text(aIntRemitt.PayeeInstName.Pack(), 140);
			aBuilder._Text((aPayee.CountryCode != null) ? FinIntRemitt.GetAlphaCountryCode(aPayee.CountryCode) : "", 3);
			aBuilder._Text(aIntRemitt.PayeeName.Pack(), 140);
			aBuilder._Text("", 70);
			aBuilder._Text("/" + ((aPayee.IBAN != null) ? aPayee.IBAN : aPayee.AcctNo), 35);
			aBuilder._Text(aIntRemitt.Amount.Currency, 3);
			aBuilder._Number(((long)decimal.Truncate(dAmount)).ToString(), 14);
			aBuilder._Text(((long)((dAmount - decimal.Truncate(dAmount)) * 1000)).ToString("000"), 3);
			aBuilder._Text(aIntRemitt.PaymtPurpose.Pack(), 140);
			aBuilder._Number("0", 8);
			aBuilder._Text("", 25);
			// Charges: 00 shared (SHA), 01 all by the ordering customer (OUR), 02 all by the payee.
			aBuilder._Number((aIntRemitt.CostBearer == FinIntRemittCostBearer.OUR) ? "1" :
				(aIntRemitt.CostBearer == FinIntRemittCostBearer.BEN) ? "2" : "0", 2);
			aBuilder._Number(aIntRemitt.IsValidEuStdRemitt ? "13" : "0", 2);
			aBuilder._Text("", 27);
			aBuilder._Text("", 35);
			aBuilder._Number("0", 1);
			aBuilder._Text("", 53);

			// Z record
			aBuilder._Text("0256Z", 5);
			aBuilder._Number(((long)decimal.Truncate(dAmount)).ToString(), 15);
			aBuilder._Number("1", 15);
			aBuilder._Text("", 221);
			return aBuilder;
		}

		/// <summary>
		/// The file bytes; the umlauts and ß take the 7-bit DTA codes, other non-ASCII characters
		/// become spaces.
		/// </summary>
		public byte[] ToBytes()
		{
			byte[] vb = new byte[m_aData.Length];
			for (int i = 0; i < vb.Length; i++)
			{
				char c = m_aData[i];
				switch (c)
				{
					case '\u00C4':	vb[i] = 0x5B;	break;
					case '\u00D6':	vb[i] = 0x5C;	break;
					case '\u00DC':	vb[i] = 0x5D;	break;
					case '\u00DF':	vb[i] = 0x7E;	break;
					default:		vb[i] = (c < 0x80) ? (byte)c : (byte)' ';	break;
				}
			}
			return vb;
		}

		////////////////////////////////////////////////////////////////

		private void _Text(string s, int nLength)
		{
			m_aData.Append(_Format(s, nLength));
		}

		/// <summary>
		/// Digits right-aligned and zero-filled.
		/// </summary>
		private void _Number(string s, int nLength)
		{
			s = _Digits(s);
			if (s.Length > nLength)
				throw new ArgumentOutOfRangeException();
			m_aData.Append(s.PadLeft(nLength, '0'));
		}

		private static string _Format(string s, int nLength)
		{
			if (s == null)
				s = "";
			s = FinConvert.ToDta(s, true);
			return (s.Length > nLength) ? s.Substring(0, nLength) : s.PadRight(nLength);
		}

		private static string _Digits(string s)
		{
			StringBuilder aBuilder = new StringBuilder();
			if (s != null)
			{
				foreach (char c in s)
				{
					if (c >= '0' && c <= '9')
						aBuilder.Append(c);
				}
			}
			return aBuilder.ToString();
		}
	}
}
