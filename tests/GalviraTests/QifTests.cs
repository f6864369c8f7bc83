/*
 * Tests the QIF reader and writer by parsing a two-record bank sample, writing the transactions
 * back out in both date formats and re-reading them, and expecting QifException for malformed
 * dates. ReadAll drives a reader to the end of the text and collects the transactions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Galvira.Qif;
using Xunit;

namespace Galvira.Tests
{
	public class QifTests
	{
		/// <summary>
		/// Two bank records: 3.5.04 is read month-first as 5 March 2004, the amount has a thousands
		/// separator, Haushalt/Strom splits at the slash into category and class, and [Giro] is an
		/// account category.
		/// </summary>
		private const string Sample =
			"!Type:Bank\r\nD3.5.04\r\nT-1,234.56\r\nPStadtwerke\r\nMStrom Maerz\r\nLHaushalt/Strom\r\n^\r\n" +
			"D12/31'2004\r\nT250.00\r\nPArbeitgeber\r\nMGehalt\r\nL[Giro]\r\n^\r\n";

		private static List<QifTransaction> ReadAll(string sText, QifDateFormat nFormat)
		{
			List<QifTransaction> aItems = new List<QifTransaction>();
			using (QifReader aReader = new QifReader(new StringReader(sText)))
			{
				// Set before the first Read so the D lines are parsed in this format.
				aReader.DateFormat = nFormat;
				while (aReader.Read() != QifReaderState.EndOfText)
				{
					// Items that are not transactions are skipped.
					if (aReader.DataItem is QifTransaction aTrans)
						aItems.Add(aTrans);
				}
			}
			return aItems;
		}

		[Fact]
		public void ReadWriteRoundTrip()
		{
			List<QifTransaction> aRead = ReadAll(Sample, QifDateFormat.Quicken2004);
			Assert.Equal(2, aRead.Count);
			Assert.Equal(new DateTime(2004, 3, 5), aRead[0].Date);
			Assert.Equal(-1234.56m, aRead[0].Amount);
			Assert.Equal("Stadtwerke", aRead[0].Payee);
			Assert.Equal("Strom Maerz", aRead[0].Memo);
			Assert.Equal("Haushalt", aRead[0].Category);
			Assert.Equal("Strom", aRead[0].CategoryClass);
			Assert.Equal(new DateTime(2004, 12, 31), aRead[1].Date);
			Assert.Equal("Giro", aRead[1].CategoryAccount);

			foreach (QifDateFormat nFormat in new[] { QifDateFormat.Quicken2004, QifDateFormat.MSMoney })
			{
				StringWriter aText = new StringWriter();
				using (QifWriter aWriter = new QifWriter(aText))
				{
					aWriter.DateFormat = nFormat;
					aWriter.WriteType(QifDataType.Bank);
					foreach (QifTransaction aTrans in aRead)
						aWriter.WriteDataItem(aTrans);
				}
				// The text is read back in the format it was written in, after the using block has
				// closed the writer.
				List<QifTransaction> aAgain = ReadAll(aText.ToString(), nFormat);
				Assert.Equal(aRead.Count, aAgain.Count);
				for (int i = 0; i < aRead.Count; i++)
				{
					Assert.Equal(aRead[i].Date, aAgain[i].Date);
					Assert.Equal(aRead[i].Amount, aAgain[i].Amount);
					Assert.Equal(aRead[i].Payee, aAgain[i].Payee);
					Assert.Equal(aRead[i].Memo, aAgain[i].Memo);
					Assert.Equal(aRead[i].Category, aAgain[i].Category);
					Assert.Equal(aRead[i].CategoryAccount, aAgain[i].CategoryAccount);
					Assert.Equal(aRead[i].CategoryClass, aAgain[i].CategoryClass);
				}
			}
		}

		[Fact]
		public void MalformedDateGivesQifException()
		{
			// Month 13, 30 February, a missing year, non-numeric parts and an empty date must each
			// throw.
			foreach (string sDate in new[] { "13.1.04", "2.30.04", "1.2", "a.b.04", "" })
			{
				Assert.Throws<QifException>(() => ReadAll("!Type:Bank\r\nD" + sDate + "\r\nT1.00\r\n^\r\n", QifDateFormat.Quicken2004));
			}
		}
	}
}
