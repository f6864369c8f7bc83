/*
 * Exercises the SWIFT statement library end to end. MT940 text is written to a temporary
 * ISO-8859-1 file and loaded, and the parsed statement is checked field by field. The statement is
 * then extended with lines built in code, written again through SwiftWriter and read back twice,
 * once with SwiftStatementReader and once via Save and Load, with AssertSameLine comparing every
 * line. Further tests read an MT942 interim report, build and validate IBANs, parse and format
 * comma-decimal amounts, and round-trip dates through ISO 8601. The last test checks that
 * malformed MT940 input raises SwiftException.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using Galvira.Swift;
using Xunit;

namespace Galvira.Tests
{
	public class SwiftTests
	{
		// GVC 166 with all 14 purpose lines, broken into lines of 65 characters as banks send it
		private static string Long86()
		{
			// The field opens with GVC 166, then the entry text in ?00 and the primanota in ?10;
			// every subfield is '?' followed by two digits.
			StringBuilder s = new StringBuilder("166?00GUTSCHRIFT?10931");
			for (int i = 0; i < 14; i++)
				s.Append('?').Append(i < 10 ? 20 + i : 50 + i).Append(("Zweck " + (i + 1)).PadRight(27, '.'));
			// Subfields ?30 to ?33 carry the bank code, the account number and the two payee name
			// parts.
			s.Append("?3037040044?319999999?32ARBEITGEBER GMBH?33PERSONAL");
			string sFlat = s.ToString(), sText = "";
			// Cuts the flat text into 65-character chunks joined by CRLF; Math.Min keeps the last,
			// shorter chunk from overrunning Substring. Reading it back must rejoin these
			// continuation lines into one :86: field, which the 14 purpose lines of l1 check.
			for (int i = 0; i < sFlat.Length; i += 65)
				sText += (i == 0 ? "" : "\r\n") + sFlat.Substring(i, Math.Min(65, sFlat.Length - i));
			return sText;
		}

		/// <summary>
		/// Holds two statements of one account. The first runs 1000 - 50 + 1200 = 2150, and the
		/// second opens at 2150 and runs 2150 - 10 - 25,5 = 2114,50. The second statement lists the
		/// 12-31 line before the 12-11 line, so Load must sort to pass the test.
		/// </summary>
		private static readonly string Mt940 =
			"\r\n:20:STARTUMS\r\n:25:37040044/0532013000\r\n:28C:00001/001\r\n:60F:C261210EUR1000,00\r\n" +
			":61:2612101210DR50,00NDDTNONREF//BANKREF1\r\nLastschrift\r\n" +
			":86:105?00LASTSCHRIFT?10931?20Strom Dezember?21Kunde 4711?3037050198?311234567?32STADTWERKE?33MUSTERSTADT\r\n" +
			":61:261210C1200,00NTRFNONREF\r\n:86:" + Long86() + "\r\n:62F:C261210EUR2150,00\r\n-\r\n" +
			":20:STARTUMS\r\n:25:37040044/0532013000\r\n:28C:00002/001\r\n:60F:C261210EUR2150,00\r\n" +
			":61:2701021231D10,NMSCNONREF\r\n:86:Freitext ohne Struktur\r\n" +
			":61:2612111211RC25,5NMSCNONREF\r\n:86:105?20Storno\r\n:62F:C270102EUR2114,50\r\n-\r\n";

		/// <summary>
		/// Load is given a file name here, so the text goes through a fresh temp file. The finally
		/// deletes that file whether Load returns or throws, which matters in
		/// BadMt940GivesSwiftException, where every load throws.
		/// </summary>
		private static SwiftStatement LoadText(string sText)
		{
			string sFilename = Path.GetTempFileName();
			try
			{
				File.WriteAllText(sFilename, sText, Encoding.GetEncoding("iso-8859-1"));
				return SwiftStatement.Load(sFilename);
			}
			finally
			{
				File.Delete(sFilename);
			}
		}

		/// <summary>
		/// Compares two lines field by field, joining several string fields with '|' so that one
		/// failed assertion shows them together. When the expected line has no value date, its
		/// entry date is what must come back. Amount is compared only through DecValue and
		/// Currency.
		/// </summary>
		private static void AssertSameLine(SwiftStatementLine a, SwiftStatementLine b)
		{
			Assert.Equal(a.EntryDate, b.EntryDate);
			Assert.Equal(a.ValueDate.IsNull ? a.EntryDate : a.ValueDate, b.ValueDate);
			Assert.Equal(a.DecValue, b.DecValue);
			Assert.Equal(a.Amount.Currency, b.Amount.Currency);
			Assert.Equal(a.OwnerRef + "|" + a.BankRef + "|" + a.SupplementaryDetails, b.OwnerRef + "|" + b.BankRef + "|" + b.SupplementaryDetails);
			Assert.Equal(a.BusinessTransactionCode, b.BusinessTransactionCode);
			Assert.Equal(a.EntryText + "|" + a.Primanota + "|" + a.PayeePayerBankCode + "|" + a.PayeePayerAcctNo,
				b.EntryText + "|" + b.Primanota + "|" + b.PayeePayerBankCode + "|" + b.PayeePayerAcctNo);
			Assert.Equal(a.PayeePayerName1 + "|" + a.PayeePayerName2, b.PayeePayerName1 + "|" + b.PayeePayerName2);
			Assert.Equal(a.PaymtPurpose, b.PaymtPurpose);
		}

		[Fact]
		public void Mt940ReadWriteReadRoundTrip()
		{
			// Load is expected to merge both statements of the fixture into one: the opening
			// balance of the first, the closing balance of the last and all four lines.
			SwiftStatement aStmt = LoadText(Mt940);
			Assert.Equal("37040044/0532013000", aStmt.AccountIdentification);
			Assert.Equal(1000m, aStmt.OpeningBalance.DecValue);
			Assert.Equal(2114.50m, aStmt.ClosingBalance.DecValue);
			Assert.Equal(4, aStmt.StatementLines.Count);

			SwiftStatementLine l0 = (SwiftStatementLine)aStmt.StatementLines[0];
			Assert.Equal(-50m, l0.DecValue);
			// The "//BANKREF1" suffix of :61: becomes BankRef, and the text line after :61:
			// becomes SupplementaryDetails.
			Assert.Equal("BANKREF1", l0.BankRef);
			Assert.Equal("Lastschrift", l0.SupplementaryDetails);
			Assert.Equal("105|LASTSCHRIFT|931", l0.BusinessTransactionCode + "|" + l0.EntryText + "|" + l0.Primanota);
			Assert.Equal(new[] { "Strom Dezember", "Kunde 4711" }, l0.PaymtPurpose);
			Assert.Equal("37050198|1234567|STADTWERKE|MUSTERSTADT", l0.PayeePayerBankCode + "|" + l0.PayeePayerAcctNo + "|" + l0.PayeePayerName1 + "|" + l0.PayeePayerName2);
			SwiftStatementLine l1 = (SwiftStatementLine)aStmt.StatementLines[1];
			Assert.Equal(1200m, l1.DecValue);
			Assert.Equal(14, l1.PaymtPurpose.Length);
			Assert.Equal("Zweck 14".PadRight(27, '.'), l1.PaymtPurpose[13]);
			Assert.Equal("PERSONAL", l1.PayeePayerName2);
			// sorted by entry date: the reversal of a credit (RC) on 12-11 is a debit
			SwiftStatementLine l2 = (SwiftStatementLine)aStmt.StatementLines[2];
			Assert.Equal(new SwiftDate(2026, 12, 11), l2.EntryDate);
			Assert.True(l2.IsDebit && l2.IsReversal);
			Assert.Equal(-25.5m, l2.DecValue);
			// booked on 12-31 with a value date in the new year; unstructured :86:
			SwiftStatementLine l3 = (SwiftStatementLine)aStmt.StatementLines[3];
			Assert.Equal(new SwiftDate(2026, 12, 31), l3.EntryDate);
			// Value date 270102 stays in 2027, while entry date "1231" is expected in 2026, the
			// year before.
			Assert.Equal(new SwiftDate(2027, 1, 2), l3.ValueDate);
			// A :86: with no leading GVC digits comes back whole as a single purpose line.
			Assert.Equal(new[] { "Freitext ohne Struktur" }, l3.PaymtPurpose);

			// a line built in code (as from QIF): no GVC, no :86: apart from the name; and one without any
			SwiftStatementLine aBuilt = new SwiftStatementLine();
			aBuilt.ValueDate = new SwiftDate(2026, 12, 10);
			aBuilt.Amount = new SwiftAmt(3m, "EUR");
			aBuilt.PayeePayerName1 = "KIOSK";
			aBuilt.OwnerRef = "NONREF";
			aStmt.AddStatementLine(aBuilt);
			SwiftStatementLine aEmpty = new SwiftStatementLine();
			aEmpty.EntryDate = new SwiftDate(2027, 1, 3);	// no value date: written as the entry date
			aEmpty.Amount = new SwiftAmt(0m, "EUR");
			aEmpty.OwnerRef = "NONREF";
			aStmt.AddStatementLine(aEmpty);
			// aBuilt, which has only a value date of 12-10, is expected after the two 12-10 lines
			// and before the 12-11 line.
			Assert.Same(aBuilt, aStmt.StatementLines[2]);
			// the closing balance read stays; a statement built for export sums its lines
			Assert.Equal(2114.50m, aStmt.ClosingBalance.DecValue);
			// The export statement starts at -10 with a null date. Adding l0 (-50) and aBuilt (+3)
			// gives -57, written as D, the lines' date 261210, EUR and comma decimals.
			SwiftStatement aExport = new SwiftStatement("X", new SwiftBalance(-10m, "EUR", SwiftDate.NullDate));
			aExport.AddStatementLine(l0);
			aExport.AddStatementLine(aBuilt);
			Assert.Equal("D261210EUR57,00", aExport.ClosingBalance.ToString());

			// write as the account statement file does (the writer is never flushed by its caller)
			MemoryStream aStream = new MemoryStream();
			// Field 25 is written as an IBAN and 28C as "0"; the read loop below compares neither,
			// only the opening balance and the lines.
			SwiftWriter aWriter = new SwiftWriter(aStream, SwiftOptions.None);
			aWriter.WriteField("20", "STARTUMS");
			aWriter.WriteField("25", "DE89370400440532013000");
			aWriter.WriteField("28C", "0");
			aWriter.WriteField("60F", aStmt.OpeningBalance.ToString());
			// Each line emits its :61: and then its :86:, the same pairing the fixture uses.
			foreach (SwiftStatementLine aLine in aStmt.StatementLines)
			{
				aWriter.WriteField(aLine.BuildField61());
				aWriter.WriteField(aLine.BuildField86());
			}
			aWriter.WriteField("62F", aStmt.ClosingBalance.ToString());
			// The '-' terminator lets the read loop stop on EndOfText, which is asserted below.
			aWriter.WriteEndOfText();

			// Reading starts at the beginning of the unflushed stream, so every written field must
			// already be in it.
			aStream.Position = 0;
			// ReadField returns one state per field. The loop keeps the parsed opening balance and
			// each completed statement line, and stops at either end state.
			SwiftStatementReader aReader = new SwiftStatementReader(new SwiftReader(aStream, SwiftOptions.All), 940);
			ArrayList vLines = new ArrayList();
			decimal dOpening = 0;
			SwiftStatementReaderState nState;
			while ((nState = aReader.ReadField()) != SwiftStatementReaderState.EndOfText && nState != SwiftStatementReaderState.EndOfStream)
			{
				if (nState == SwiftStatementReaderState.OpeningBalance)
					dOpening = aReader.Field.ParseBalance().DecValue;
				if (nState == SwiftStatementReaderState.StatementLine)
					vLines.Add(aReader.StatementLine);
			}
			Assert.Equal(SwiftStatementReaderState.EndOfText, nState);
			Assert.Equal(1000m, dOpening);
			// Six lines are expected: the four loaded plus aBuilt and aEmpty, in the statement's
			// order.
			Assert.Equal(6, vLines.Count);
			for (int i = 0; i < 6; i++)
				AssertSameLine((SwiftStatementLine)aStmt.StatementLines[i], (SwiftStatementLine)vLines[i]);

			// and through Save and Load
			string sFilename = Path.GetTempFileName();
			aStmt.Save(sFilename);
			SwiftStatement aAgain = SwiftStatement.Load(sFilename);
			File.Delete(sFilename);
			// Balances are compared as their SWIFT text, so sign, date, currency and amount must
			// all survive the file round trip.
			Assert.Equal(aStmt.OpeningBalance.ToString(), aAgain.OpeningBalance.ToString());
			Assert.Equal(aStmt.ClosingBalance.ToString(), aAgain.ClosingBalance.ToString());
			for (int i = 0; i < 6; i++)
				AssertSameLine((SwiftStatementLine)aStmt.StatementLines[i], (SwiftStatementLine)aAgain.StatementLines[i]);
		}

		/// <summary>
		/// Written on one line with "@@" where line breaks would stand. Besides two :61:/:86: pairs
		/// it carries the MT942 fields 34F (floor limit), 13D (creation date and time with UTC
		/// offset), and 90D and 90C (count and sum of debits and credits).
		/// </summary>
		private const string Mt942 =
			":20:STARTDISPE@@:25:37040044/0532013000@@:28C:00000/001@@:34F:EURD0,@@:13D:2612121430+0100@@" +
			":61:2612121212D99,99NTRFNONREF//OB20261212143000@@:86:116?00UEBERWEISUNG?20Miete Januar?3010020030?310123456789?32VERMIETER@@" +
			":61:261212C10,NTRF4711@@:86:051?20Erstattung@@:90D:1EUR99,99@@:90C:1EUR10,@@-@@";

		/// <summary>
		/// Each call builds a new stream and reader, so both passes in Mt942Read start from the
		/// beginning.
		/// </summary>
		private static SwiftStatementReader Mt942Reader()
		{
			MemoryStream aStream = new MemoryStream(Encoding.ASCII.GetBytes(Mt942));
			return new SwiftStatementReader(new SwiftReader(aStream, SwiftOptions.FixErrors | SwiftOptions.AllowParens), 942);
		}

		[Fact]
		public void Mt942Read()
		{
			SwiftInterimTransRept aRept = SwiftInterimTransRept.ReadMT942(Mt942Reader(), true);
			Assert.Equal(2, aRept.StatementLines.Count);
			SwiftStatementLine l0 = (SwiftStatementLine)aRept.StatementLines[0];
			Assert.Equal(new SwiftAmt(99.99m, "EUR"), l0.Amount);
			Assert.True(l0.IsDebit);
			// The "//OB..." suffix of the first :61: becomes BankRef; on the second line "4711" in
			// the reference position becomes OwnerRef.
			Assert.Equal("OB20261212143000", l0.BankRef);
			Assert.Equal(new[] { "Miete Januar" }, l0.PaymtPurpose);
			Assert.Equal("VERMIETER", l0.PayeePayerName1);
			SwiftStatementLine l1 = (SwiftStatementLine)aRept.StatementLines[1];
			Assert.Equal(10m, l1.DecValue);
			Assert.Equal("4711", l1.OwnerRef);

			// the payments migration waits for Trailer or End: the same states as EndOfText/EndOfStream
			SwiftStatementReader aReader = Mt942Reader();
			int nLines = 0, nReads = 0;
			SwiftStatementReaderState nState;
			// nReads caps the loop at 100 fields, so a reader that reaches no end state fails the
			// assertions instead of hanging.
			while ((nState = aReader.ReadField()) != SwiftStatementReaderState.EndOfText && nState != SwiftStatementReaderState.EndOfStream && ++nReads < 100)
			{
				if (nState == SwiftStatementReaderState.StatementLine)
					nLines++;
			}
			Assert.Equal(2, nLines);
			Assert.Equal(SwiftStatementReaderState.EndOfText, nState);
			// After EndOfText, every further call is expected to report EndOfStream, so a caller
			// looping until EndOfStream terminates.
			Assert.Equal(SwiftStatementReaderState.EndOfStream, aReader.ReadField());
			Assert.Equal(SwiftStatementReaderState.EndOfStream, aReader.ReadField());
		}

		[Fact]
		public void IbanFromGermanBankCodeAndAccount()
		{
			// The German account number is padded to ten digits, so "532013000" and "0532013000"
			// give the same IBAN, as the equality below also checks.
			Assert.Equal("DE89370400440532013000", new SwiftIBAN("DE", "37040044", "532013000").IBAN);
			// the fallback country and other countries join bank code and account number
			SwiftIBAN aXX = new SwiftIBAN("XX", "37040044", "532013000");
			Assert.True(SwiftIBAN.IsValid(aXX.IBAN));
			Assert.Equal("XX", aXX.CountryCode);
			Assert.EndsWith("37040044532013000", aXX.IBAN);
			Assert.True(SwiftIBAN.IsValid(new SwiftIBAN("AT", "19043", "234573201").IBAN));
			Assert.Equal(new SwiftIBAN("DE89370400440532013000"), new SwiftIBAN("DE", "37040044", "0532013000"));
			// A numeric country code is refused with ArgumentException rather than being mapped.
			Assert.Throws<ArgumentException>(() => new SwiftIBAN("280", "37040044", "532013000"));
		}

		[Fact]
		public void InvalidIbanRefused()
		{
			// The test expects Capture to upper-case the text and drop the spaces; the same text
			// uncaptured, in lower case or with a hyphen, fails IsValid.
			Assert.True(SwiftIBAN.IsValid(SwiftIBAN.Capture("de89 3704 0044 0532 0130 00")));
			Assert.False(SwiftIBAN.IsValid("DE88370400440532013000"));	// check digits
			Assert.False(SwiftIBAN.IsValid("de89370400440532013000"));	// not captured
			Assert.False(SwiftIBAN.IsValid("DE89-370400440532013000"));
			Assert.False(SwiftIBAN.IsValid(null));
			// The constructor validates too: check digits 88 instead of 89 make it throw.
			Assert.Throws<ArgumentException>(() => new SwiftIBAN("DE88370400440532013000"));
		}

		[Fact]
		public void AmountParseAndFormatWithCommaDecimals()
		{
			// Parse accepts comma or point decimals, trims spaces and returns 0 for null. The
			// optional second argument sets how many decimals are allowed: "12,505" throws by
			// default, while five decimals pass with 5.
			Assert.Equal(12.50m, SwiftAmt.Parse("12,50"));
			Assert.Equal(-30.50m, SwiftAmt.Parse(" -30,50 "));
			Assert.Equal(100m, SwiftAmt.Parse("100,", 5));
			Assert.Equal(0.12345m, SwiftAmt.Parse("0.12345", 5));
			Assert.Equal(0m, SwiftAmt.Parse(null));
			Assert.Equal("1234,50", SwiftAmt.Format(1234.5m, ',', 2));
			// Format rounds away from zero, so -0.005 becomes -0,01 and not -0,00. Passing -1
			// drops trailing zeros and a bare decimal point, giving "-12.5" and "100".
			Assert.Equal("-0,01", SwiftAmt.Format(-0.005m, ',', 2));
			Assert.Equal("-12.5", SwiftAmt.Format(-12.50m, '.', -1));
			Assert.Equal("100", SwiftAmt.Format(100.00m, '.', -1));
			foreach (string s in new[] { "12,505", "1.234,56", "12a", "-", "1 000" })
				Assert.Throws<FormatException>(() => SwiftAmt.Parse(s));
		}

		[Fact]
		public void DefaultsAreNullAndOrderDatesParseAsIso8601()
		{
			// The default of each struct is its null value, so an unset field reads as null rather
			// than as a real date, time, amount or IBAN.
			Assert.True(default(SwiftDate).IsNull && default(SwiftTime).IsNull && default(SwiftAmt).IsNull && default(SwiftIBAN).IsNull);
			Assert.Equal(SwiftIBAN.NullIBAN, default(SwiftIBAN));
			SwiftDate t = new SwiftDate(2008, 7, 3);
			// Every listed output format must parse back through ISO_8601 to the same date.
			foreach (SwiftDateFormat n in new[] { SwiftDateFormat.Date, SwiftDateFormat.ISO8601WithZero, SwiftDateFormat.YYYYMMDD, SwiftDateFormat.Default })
				Assert.Equal(t, SwiftDate.Parse(t.ToString(n), SwiftDateFormat.ISO_8601));
			Assert.Equal(DateTime.MinValue, SwiftDate.NullDate.ToDateTime());
			// An impossible but well-formed date throws ArgumentOutOfRangeException; a wrong
			// layout throws FormatException.
			Assert.Throws<ArgumentOutOfRangeException>(() => SwiftDate.Parse("2008-02-30", SwiftDateFormat.ISO_8601));
			Assert.Throws<FormatException>(() => SwiftDate.Parse("3.7.2008", SwiftDateFormat.ISO_8601));
			Assert.Equal("14:30:05", SwiftTime.Parse("143005").ToString(true));
		}

		[Fact]
		public void BadMt940GivesSwiftException()
		{
			// Each case breaks one rule after this common header, and each must surface from Load
			// as SwiftException rather than as another exception type.
			string sHead = ":20:STARTUMS\r\n:25:37040044/0532013000\r\n:60F:C261210EUR1000,00\r\n";
			foreach (string sText in new[] {
				sHead + ":61:2613101310D50,00NTRFNONREF\r\n-\r\n",	// month 13
				sHead + ":61:261210X50,00NTRFNONREF\r\n-\r\n",		// no C or D
				sHead + ":61:261210D50,00\r\n-\r\n",				// no booking key
				":20:STARTUMS\r\n:60F:C26121EUR1000,00\r\n-\r\n",	// short date
				":20:STARTUMS\r\n:25:X\r\n-\r\n",					// no opening balance
				"Kein MT940\r\n" + sHead + "-\r\n" })
			{
				Assert.Throws<SwiftException>(() => LoadText(sText));
			}
			// without FixErrors a text must end with "-" and fields must belong to the type
			foreach (string sText in new[] { sHead, sHead + ":90D:1EUR5,\r\n-\r\n" })
			{
				SwiftStatementReader aReader = new SwiftStatementReader(
					new SwiftReader(new MemoryStream(Encoding.ASCII.GetBytes(sText)), SwiftOptions.None), 940);
				// Drains the reader, expecting the exception on the way: from the missing '-' in
				// the first text, and from the 90D field, an MT942 field, in the second.
				Assert.Throws<SwiftException>(() => { while (aReader.ReadField() != SwiftStatementReaderState.EndOfStream) ; });
			}
		}
	}
}
