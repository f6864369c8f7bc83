/*
 * Round-trip tests for the ImportExport filters, each run against a fresh model in its own
 * temporary data directory. Statement, payee and TAN list filters export data and import it into a
 * new target; the tests compare the values and check that importing the same file again rejects
 * the duplicates or, when asked, renames them. Files that cannot be parsed must come back as
 * ImportExportResult.BadFile. ModelTests supplies the data path, the model and an account holding
 * two entries.
 */
using System;
using System.Collections;
using System.IO;
using Galvira.FinModel;
using Galvira.Swift;
using Xunit;

namespace Galvira.Tests
{
	public class ImportExportTests : IDisposable
	{
		/// <summary>
		/// Each test instance gets its own directory, which Dispose removes recursively.
		/// </summary>
		private readonly string m_sPath = ModelTests.NewDataPath();
		private readonly Model m_aModel;

		public ImportExportTests()
		{
			m_aModel = ModelTests.NewModel(m_sPath, "geheim");
			// As ImportForm and ExportForm do: list AllFilters (which builds them) before GetFilter.
			Assert.Equal(9, ImportExport.AllFilters.Length);
		}

		public void Dispose()
		{
			Directory.Delete(m_sPath, true);
		}

		private string PathOf(string sName)
		{
			return Path.Combine(m_sPath, sName);
		}

		// A fresh account with the same IBAN (the MT940 import checks it) that is not in the model.
		private Acct NewTarget()
		{
			Acct aAcct = new Acct(m_aModel);
			aAcct.Currency = "EUR";
			// The IBAN is split into country, bank code and account parts.
			aAcct.IBAN = new SwiftIBAN("DE", "37040044", "532013000");
			return aAcct;
		}

		/// <summary>
		/// Masking Supports with nSupports must give back every requested bit. A filter that lacks
		/// either capability fails the test here instead of failing later in a call.
		/// </summary>
		private static ImportExport Filter(string sName, ImportExportSupports nSupports)
		{
			ImportExport aFilter = ImportExport.GetFilter(sName);
			Assert.Equal(nSupports, aFilter.Supports & nSupports);
			return aFilter;
		}

		[Fact]
		public void StatementFiltersExportAndImportAgain()
		{
			Acct aAcct = ModelTests.NewAcct(m_aModel);
			foreach (string sName in new string[] { "Quicken QIF", "MS Money QIF", "Cash Organizer QIF", "BrinoFen",
				"SWIFT MT-940", "Omikron MT-940" })
			{
				ImportExport aFilter = Filter(sName, ImportExportSupports.ImportStmt | ImportExportSupports.ExportStmt);
				string sFilename = PathOf("stmt." + aFilter.FilterSuffix);
				ArrayList vEntries = new ArrayList();
				// Null dates on both ends export every entry. Export fills vEntries and returns
				// the opening balance.
				SwiftBalance aOpening = aAcct.Stmt.Export(SwiftDate.NullDate, SwiftDate.NullDate, vEntries);
				Assert.Equal(ImportExportResult.Success, aFilter.ExportStmt(sFilename, aAcct, aOpening, vEntries));

				Acct aTarget = NewTarget();
				int nAccepted, nRejected;
				Assert.Equal(ImportExportResult.Success, aFilter.ImportStmt(sFilename, aTarget, false, out nAccepted, out nRejected));
				// The two entries created by ModelTests.NewAcct, which fall on two separate days.
				Assert.Equal(2, nAccepted);
				Assert.Equal(2, aTarget.Stmt.DayCount);
				for (int i = 0; i < 2; i++)
				{
					AcctStmtEntry aSaved = ModelTests.Entry(aAcct, i), aRead = ModelTests.Entry(aTarget, i);
					Assert.Equal(aSaved.EntryDate, aRead.EntryDate);
					Assert.Equal(aSaved.DecValue, aRead.DecValue);
					// The BrinoFen file has one name column (AgName1) of 27 characters.
					Assert.Equal(sName == "BrinoFen" ? aSaved.PayeePayerName1 : aSaved.PayeePayerName, aRead.PayeePayerName);
					Assert.Equal(aSaved.PaymtPurpose, aRead.PaymtPurpose);
					// For the MT-940 filters the category is not compared.
					if (!sName.EndsWith("MT-940"))
						Assert.Equal(aSaved.Category, aRead.Category);
				}
				// Only the change between opening and closing amounts is compared, not the
				// absolute balances.
				Assert.Equal(aAcct.Stmt.ClosingAmount - aAcct.Stmt.OpeningAmount, aTarget.Stmt.ClosingAmount - aTarget.Stmt.OpeningAmount);

				Assert.Equal(ImportExportResult.Success, aFilter.ImportStmt(sFilename, aTarget, false, out nAccepted, out nRejected));
				// The same file imported again: both entries are recognised as already present,
				// giving 0 accepted and 2 rejected.
				Assert.Equal(new int[] { 0, 2 }, new int[] { nAccepted, nRejected });
			}
		}

		[Fact]
		public void PayeeFiltersExportAndImportAgain()
		{
			Payee aPayee = new Payee();
			aPayee.Name = "Jürgen Groß";
			aPayee.AcctNo = "1234567";
			aPayee.BankCode = "10020030";
			aPayee.Memo1 = "Kunde 17";
			aPayee.Memo2 = "Vertrag 9";
			aPayee.CountryCode = "DE";
			m_aModel.Payees.AddPayee(aPayee);

			foreach (string sName in new string[] { "Galvira XML", "BrinoFen", "Quicken" })
			{
				ImportExport aFilter = Filter(sName, ImportExportSupports.ImportPayees | ImportExportSupports.ExportPayees);
				string sFilename = PathOf("payees." + aFilter.FilterSuffix);
				Assert.Equal(ImportExportResult.Success, aFilter.ExportPayees(sFilename, m_aModel.Payees));

				Payees aPayees = new Payees(m_aModel);
				int nAccepted, nRejected;
				Assert.Equal(ImportExportResult.Success, aFilter.ImportPayees(sFilename, aPayees, false, out nAccepted, out nRejected));
				Assert.Equal(1, nAccepted);
				Payee aRead = aPayees.FindPayee("Jürgen Groß");
				Assert.Equal(new string[] { "1234567", "10020030" }, new string[] { aRead.AcctNo, aRead.BankCode });
				// Quicken is compared only on account number and bank code.
				if (sName != "Quicken")
					Assert.Equal(new string[] { "Kunde 17", "Vertrag 9", "DE" }, new string[] { aRead.Memo1, aRead.Memo2, aRead.CountryCode });

				Assert.Equal(ImportExportResult.Success, aFilter.ImportPayees(sFilename, aPayees, true, out nAccepted, out nRejected));
				// Importing with true adds the duplicate under a numbered name, "(2)", instead of
				// rejecting it.
				Assert.NotNull(aPayees.FindPayee("Jürgen Groß (2)"));
			}
		}

		[Fact]
		public void TanListFiltersImportAndExport()
		{
			TanList aTanList = new TanList(m_aModel.TanLists);
			aTanList.Number = "42";
			// The lengths fit the text file below: three-digit sequence numbers and six-digit
			// TANs. Two pairs may share a line, and the spacing between them varies.
			aTanList.SeqNoLength = 3;
			aTanList.TanLength = 6;
			m_aModel.TanLists.StoreTanList(aTanList);

			// This filter is looked up by its localized name through Txt.Get.
			ImportExport aText = Filter(Txt.Get("ImportExportTanList_FilterName"), ImportExportSupports.ImportTanList);
			File.WriteAllText(PathOf("tans.txt"), "TAN-Liste 42\r\n001  123456    002  234567\r\n003 345678\r\n");
			int nAccepted, nRejected;
			Assert.Equal(ImportExportResult.Success, aText.ImportTanList(PathOf("tans.txt"), aTanList, false, out nAccepted, out nRejected));
			Assert.Equal(3, nAccepted);
			// The index is zero-based: aTanList[1] holds sequence number 2.
			Assert.Equal(new object[] { 2, "234567" }, new object[] { aTanList[1].SeqNo, aTanList[1].Tan });
			// Changes one TAN's status, so the XML round trip has to carry Status as well as the
			// number and TAN.
			aTanList.ProcureTan(1);

			ImportExport aXml = Filter("Galvira XML", ImportExportSupports.ImportTanList | ImportExportSupports.ExportTanList);
			Assert.Equal(ImportExportResult.Success, aXml.ExportTanList(PathOf("tans.xml"), aTanList));
			TanList aRead = new TanList(m_aModel.TanLists);
			Assert.Equal(ImportExportResult.Success, aXml.ImportTanList(PathOf("tans.xml"), aRead, false, out nAccepted, out nRejected));
			Assert.Equal(3, nAccepted);
			for (int i = 0; i < 3; i++)
				Assert.Equal(new object[] { aTanList[i].SeqNo, aTanList[i].Tan, aTanList[i].Status },
					new object[] { aRead[i].SeqNo, aRead[i].Tan, aRead[i].Status });
			Assert.Equal(ImportExportResult.Success, aXml.ImportTanList(PathOf("tans.xml"), aRead, false, out nAccepted, out nRejected));
			// All three TANs are already present on the second import and are rejected.
			Assert.Equal(new int[] { 0, 3 }, new int[] { nAccepted, nRejected });
		}

		[Fact]
		public void BrokenFileIsReportedAsBad()
		{
			Acct aAcct = NewTarget();
			int nAccepted, nRejected;
			// Each file is cut short or holds a field its format cannot read: for example, "kein
			// Datum" is not a QIF date, ":61:kaputt" is not a statement line, and the XML is never
			// closed.
			File.WriteAllText(PathOf("bad.txt"), "Betrag;Datum\r\n1,00;1.1.2026\r\n");
			File.WriteAllText(PathOf("bad.qif"), "!Type:Bank\r\nDkein Datum\r\nT1.00\r\n^\r\n");
			File.WriteAllText(PathOf("bad.mt940"), ":20:STARTUMS\r\n:25:DE89370400440532013000\r\n:61:kaputt\r\n-\r\n");
			File.WriteAllText(PathOf("bad.xml"), "<Payees><Payee><Name>Anna</Name>");
			foreach (string[] vsCase in new string[][] { new string[] { "BrinoFen", "bad.txt" },
				new string[] { "Quicken QIF", "bad.qif" }, new string[] { "SWIFT MT-940", "bad.mt940" } })
			{
				Assert.Equal(ImportExportResult.BadFile,
					ImportExport.GetFilter(vsCase[0]).ImportStmt(PathOf(vsCase[1]), aAcct, false, out nAccepted, out nRejected));
			}
			// The same text file must also fail as a payee import.
			Assert.Equal(ImportExportResult.BadFile,
				ImportExport.GetFilter("BrinoFen").ImportPayees(PathOf("bad.txt"), new Payees(m_aModel), false, out nAccepted, out nRejected));
			Assert.Equal(ImportExportResult.BadFile,
				ImportExport.GetFilter("Galvira XML").ImportPayees(PathOf("bad.xml"), new Payees(m_aModel), false, out nAccepted, out nRejected));
			Assert.Equal(ImportExportResult.BadFile,
				ImportExport.GetFilter("Galvira XML").ImportTanList(PathOf("bad.xml"), new TanList(m_aModel.TanLists), false, out nAccepted, out nRejected));
		}
	}
}
