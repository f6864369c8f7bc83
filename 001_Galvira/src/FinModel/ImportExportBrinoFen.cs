/*
 * Reads and writes statements and payees as semicolon-separated text with a German header row, by
 * overriding the ImportExportCsv hooks. On import, the first line of each file must carry the
 * expected header name and is then dropped, and each later row becomes an AcctStmtEntry or a
 * Payee. On export, InitStmtEntryToCsv or InitPayeeToCsv runs once before any row is written. It
 * writes the header and resets the running balance, currency or partner counter, which each
 * following StmtEntryToCsv or PayeeToCsv call reads and advances.
 */
namespace Galvira.FinModel {
  using System;
  using Galvira.Csv;
  using Galvira.Swift;

  internal partial class ImportExportBrinoFen : ImportExportCsv {
    // ------------------------------------------------------------------
    // Local enumerations
    // ------------------------------------------------------------------
    private enum CsvStmtIndex {
      /// <summary>
      /// Column order of the BrinoFen statement file. StmtEntryToCsv appends values in exactly
      /// this order, so the enum and that method must change together.
      /// </summary>
      Balance,
      BalanceCurrency,
      PayeeBankCode,
      PayeeAcctNo,
      PayeeName1,
      Reversal,
      OrigAmount,
      Amount,
      Currency,
      OcmtAmount,
      OcmtCurrency,
      TextKey,
      /// <summary>
      /// _CsvToStmtEntry reads purpose column i as PaymtPurpose1 + i, so these 14 members must stay
      /// consecutive and in this order.
      /// </summary>
      PaymtPurpose1, PaymtPurpose2, PaymtPurpose3,
      PaymtPurpose4, PaymtPurpose5, PaymtPurpose6,
      PaymtPurpose7, PaymtPurpose8, PaymtPurpose9,
      PaymtPurpose10, PaymtPurpose11, PaymtPurpose12,
      PaymtPurpose13, PaymtPurpose14,
      EntryDate, ValueDate, Primanota,
      Category, SubCategory, CostCenter,

      /// <summary>
      /// Column count, 32 here; it sizes the CsvFile and must stay the last member.
      /// </summary>
      NumValues,
    }

    /// <summary>
    /// Column order of the BrinoFen payee file, fixed by declaration order.
    /// </summary>
    private enum CsvPayeeIndex {
      PartnerId,
      AcctNo,
      BankCode,
      BankName,
      Title,
      Salutation,
      FamilyName,
      FirstName,
      Company,
      Department,
      Street,
      ZipCode,
      City,
      Country,
      Customer,
      Member,
      Comment,
      PrivatePhone,
      BusinessPhone,
      PrivateFax,
      BusinessFax,
      Homepage,
      EMail,

      /// <summary>
      /// Column count, 23 here; it sizes the payee CsvFile and must stay the last member.
      /// </summary>
      NumValues,
    }

    // ------------------------------------------------------------------
    // Member variables
    // ------------------------------------------------------------------

    decimal			m_dBalance;
    /// <summary>
    /// m_dBalance and m_sCurrency are taken from the opening balance in InitStmtEntryToCsv and are
    /// then used by every StmtEntryToCsv call of the same export.
    /// </summary>
    string			m_sCurrency;
    /// <summary>
    /// Value of the PartnerId column: InitPayeeToCsv sets it to 1 and PayeeToCsv adds one per
    /// payee, so exported rows are numbered 1, 2, 3 in list order.
    /// </summary>
    int				m_nPartnerId;


    // ------------------------------------------------------------------
    // Public part
    // ------------------------------------------------------------------
    internal ImportExportBrinoFen() :
      base (ImportExportSupports.ImportStmt
	    | ImportExportSupports.ExportStmt
	    | ImportExportSupports.ImportPayees
	    | ImportExportSupports.ExportPayees,
	    "BrinoFen", "txt") {
    }

    // ------------------------------------------------------------------
    // Payer/creditor account operations
    // ------------------------------------------------------------------
    protected override CsvFile CreateStmtCsv() {
      // Marks the numeric, key and date columns as unquoted strings; every other column keeps the
      // CsvFile default type.
      CsvFile aCsvFile = new CsvFile(';', (int) CsvStmtIndex.NumValues);
      aCsvFile[(int) CsvStmtIndex.Balance] = CsvValueType.UnquotedString;
      aCsvFile[(int) CsvStmtIndex.Reversal] = CsvValueType.UnquotedString;
      aCsvFile[(int) CsvStmtIndex.OrigAmount] = CsvValueType.UnquotedString;
      aCsvFile[(int) CsvStmtIndex.Amount] = CsvValueType.UnquotedString;
      aCsvFile[(int) CsvStmtIndex.OcmtAmount] = CsvValueType.UnquotedString;
      aCsvFile[(int) CsvStmtIndex.TextKey] = CsvValueType.UnquotedString;
      aCsvFile[(int) CsvStmtIndex.EntryDate] = CsvValueType.UnquotedString;
      aCsvFile[(int) CsvStmtIndex.ValueDate] = CsvValueType.UnquotedString;
      return aCsvFile;
    }

    protected override AcctStmtEntry CsvToStmtEntry(CsvValues aCsv) {
      AcctStmtEntry	aStmtEntry = null;
      if (aCsv.Line == 1) {
	if (aCsv[(int) CsvStmtIndex.Balance] != "Saldo") {
	  throw new FormatException();
	}
      } else {
	aStmtEntry = _CsvToStmtEntry(aCsv);
      }

      return aStmtEntry;
    }

    protected override void InitStmtEntryToCsv(CsvFile aCsvFile,
	SwiftBalance aOpeningBalance) {

      // The Balance column is a running total that starts here. For example, an opening balance of
      // 100.00 followed by entries of -30.00 and 5.50 gives 70.00 and then 75.50.
      m_dBalance = aOpeningBalance.DecValue;
      m_sCurrency = aOpeningBalance.Currency;

      // Header names follow the CsvStmtIndex order; on import only the first one is checked.
      CsvValues		aCsv = aCsvFile.CreateValues();
      aCsv.Add("Saldo");
      aCsv.Add("SdoWaehr");
      aCsv.Add("AgBlz");
      aCsv.Add("AgKto");
      aCsv.Add("AgName1");
      aCsv.Add("Storno");
      aCsv.Add("OrigBtg");
      aCsv.Add("Betrag");
      aCsv.Add("BtgWaehr");
      aCsv.Add("OCMTBetr");
      aCsv.Add("OCMTWaehr");
      aCsv.Add("Textschl");
      aCsv.Add("VWZ1");
      aCsv.Add("VWZ2");
      aCsv.Add("VWZ3");
      aCsv.Add("VWZ4");
      aCsv.Add("VWZ5");
      aCsv.Add("VWZ6");
      aCsv.Add("VWZ7");
      aCsv.Add("VWZ8");
      aCsv.Add("VWZ9");
      aCsv.Add("VWZ10");
      aCsv.Add("VWZ11");
      aCsv.Add("VWZ12");
      aCsv.Add("VWZ13");
      aCsv.Add("VWZ14");
      aCsv.Add("BuchDatum");
      aCsv.Add("WertDatum");
      aCsv.Add("Primanota");
      aCsv.Add("Kategorie");
      aCsv.Add("Unterkat");
      aCsv.Add("Kostenst");

      aCsvFile.WriteHeader(aCsv);
    }

    protected override void StmtEntryToCsv(AcctStmtEntry aStmtEntry,
	CsvValues aCsv) {

      // The entry is added before the balance is formatted, so each row shows the balance after
      // its own entry.
      m_dBalance += aStmtEntry.DecValue;

      string		sAmount;
      sAmount = SwiftAmt.Format(aStmtEntry.DecValue, ',', 2);

      aCsv.Add(SwiftAmt.Format(m_dBalance, ',', 2));	// CsvStmtIndex.Balance
      aCsv.Add(m_sCurrency);				// CsvStmtIndex.BalanceCurrency
      aCsv.Add(aStmtEntry.PayeePayerBankCode);		// CsvStmtIndex.PayeeBankCode
      aCsv.Add(aStmtEntry.PayeePayerAcctNo);		// CsvStmtIndex.PayeeAcctNo
      aCsv.Add(aStmtEntry.PayeePayerName1);		// CsvStmtIndex.PayeeName1
      // Reversal and TextKey are always "0". OrigAmount, Amount and OcmtAmount all get the same
      // formatted amount, and every currency column gets the currency of the opening balance.
      aCsv.Add("0");					// CsvStmtIndex.Reversal
      aCsv.Add(sAmount);				// CsvStmtIndex.OrigAmount
      aCsv.Add(sAmount);				// CsvStmtIndex.Amount
      aCsv.Add(m_sCurrency);				// CsvStmtIndex.Currency
      aCsv.Add(sAmount);				// CsvStmtIndex.OcmtAmount
      aCsv.Add(m_sCurrency);				// CsvStmtIndex.OcmtCurrency
      aCsv.Add("0");					// CsvStmtIndex.TextKey

      // Writes exactly 14 purpose columns, one for each PaymtPurpose member.
      for (int i = 0; i < 14; i++) {			// CsvStmtIndex.PaymtPurpose_
	aCsv.Add(aStmtEntry.GetPaymtPurpose(i));
      }

      // Dates are written as d.M.yyyy without leading zeros, which is the form _ParseDate reads
      // back.
      aCsv.Add(aStmtEntry.EntryDate.ToDateTime().ToString("d.M.yyyy"));
      aCsv.Add(aStmtEntry.ValueDate.ToDateTime().ToString("d.M.yyyy"));
      aCsv.Add(aStmtEntry.Primanota);			// CsvStmtIndex.Primanota
      if (aStmtEntry.Category == null) {
	aCsv.Add(null);					// CsvStmtIndex.Category
	aCsv.Add(null);					// CsvStmtIndex.SubCategory
      } else {
	// Category and subcategory are held in one string joined by ':'. "Car:Fuel" gives "Car" and
	// "Fuel", while "A:B:C" writes only "A" and "B".
	string[]	sa = aStmtEntry.Category.Split(new Char[] {':'});
	aCsv.Add(sa[0]);				// CsvStmtIndex.Category
	if (sa.Length > 1) {
	  aCsv.Add(sa[1]);				// CsvStmtIndex.SubCategory
	}
      }
    }

    // ------------------------------------------------------------------
    // Payees operations
    // ------------------------------------------------------------------

    protected override CsvFile CreatePayeeCsv() {
      CsvFile aCsvFile = new CsvFile(';', (int) CsvPayeeIndex.NumValues);
      return aCsvFile;
    }

    protected override Payee CsvToPayee(CsvValues aCsv) {
      Payee	aPayee = null;
      if (aCsv.Line == 1) {
	// The payee header is recognised only by "PartnerId" in its first column; anything else ends
	// the import as BadFile.
	if (aCsv[(int) CsvPayeeIndex.PartnerId] != "PartnerId") {
	  throw new FormatException();
	}
      } else {
	aPayee = _CsvToPayee(aCsv);
      }

      return aPayee;
    }

    protected override void InitPayeeToCsv(CsvFile aCsvFile) {
      // Restarts the partner numbering for each export.
      m_nPartnerId = 1;

      CsvValues		aCsv = aCsvFile.CreateValues();
      aCsv.Add("PartnerId");
      aCsv.Add("KtoNummer");
      aCsv.Add("BLZ");
      aCsv.Add("Institut");
      aCsv.Add("Titel");
      aCsv.Add("Anrede");
      aCsv.Add("Nachname");
      aCsv.Add("Vorname");
      aCsv.Add("Firma");
      aCsv.Add("Abteilung");
      aCsv.Add("Strasse");
      aCsv.Add("PLZ");
      aCsv.Add("Ort");
      aCsv.Add("Land");
      aCsv.Add("Kunden-Nr.");
      aCsv.Add("Mitglied-Nr.");
      aCsv.Add("Kommentar");
      aCsv.Add("Tel. priv.");
      aCsv.Add("Tel. berufl.");
      aCsv.Add("FAX priv.");
      aCsv.Add("FAX berufl.");
      aCsv.Add("Homepage");
      aCsv.Add("E-Mail");

      aCsvFile.WriteHeader(aCsv);
    }

    protected override void PayeeToCsv(Payee aPayee, CsvValues aCsv) {
      string		sName;
      string		sFirstName;
      string		sFamilyName;

      sName = aPayee.Name;
      sFirstName = null;
      sFamilyName = null;

      // Splits Name at its first space: "X Y Z" gives first name "X" and family name "Y Z". A name
      // with no space, or one that starts with a space, goes entirely into the family name.
      int		i = sName.IndexOf(' ');
      if (i > 0) {
	sFirstName = sName.Substring(0, i);
	sFamilyName = sName.Substring(i+1);
      } else {
	sFamilyName = sName;
      }

      // Only these eight of the 23 columns are filled; the others stay unset in the row.
      aCsv[(int) CsvPayeeIndex.PartnerId] = m_nPartnerId.ToString();
      aCsv[(int) CsvPayeeIndex.AcctNo] = aPayee.AcctNo;
      aCsv[(int) CsvPayeeIndex.BankCode] = aPayee.BankCode;
      aCsv[(int) CsvPayeeIndex.FamilyName] = sFamilyName;
      aCsv[(int) CsvPayeeIndex.FirstName] = sFirstName;
      aCsv[(int) CsvPayeeIndex.Country] = aPayee.CountryCode;
      aCsv[(int) CsvPayeeIndex.Customer] = aPayee.Memo1;
      aCsv[(int) CsvPayeeIndex.Member] = aPayee.Memo2;

      m_nPartnerId++;
    }

    // ------------------------------------------------------------------
    // Private part
    // ------------------------------------------------------------------
    private AcctStmtEntry _CsvToStmtEntry(CsvValues aCsv) {

      SwiftDate		aEntryDate;
      SwiftDate		aValueDate;
      // The booking date is required. A null or malformed value makes _ParseDate throw, and
      // ImportStmt turns that into BadFile.
      aEntryDate = _ParseDate(aCsv[(int) CsvStmtIndex.EntryDate]);
      aValueDate = aEntryDate;
      // BrinoFen leaves the value date out if it is the same as booking date.
      if (aCsv[(int) CsvStmtIndex.ValueDate] != null) {
	aValueDate = _ParseDate(aCsv[(int) CsvStmtIndex.ValueDate]);
      }

      decimal		dec;
      dec = SwiftAmt.Parse(aCsv[(int) CsvStmtIndex.Amount]);

      string		sCategory;
      sCategory = null;
      // Rebuilds the "Category:SubCategory" form that StmtEntryToCsv splits; a subcategory without
      // a category is dropped.
      if (aCsv[(int) CsvStmtIndex.Category] != null) {
	sCategory = aCsv[(int) CsvStmtIndex.Category];
	if (aCsv[(int) CsvStmtIndex.SubCategory] != null) {
	  sCategory += ':' + aCsv[(int) CsvStmtIndex.SubCategory];
	}
      }

      //
      // Separate the payment purpose strings
      // and do not count empty ones at the end.
      //
      string []		asPaymtPurpose;
      int		nPaymtPurpose;
      asPaymtPurpose = null;
      // Scans down from column 14 to the last non-null purpose. If only purposes 1 and 3 are
      // filled, nPaymtPurpose is 3 and the array is {p1, null, p3}, so gaps inside stay null. If
      // all 14 are null, PaymtPurpose stays null.
      for (nPaymtPurpose=14; nPaymtPurpose>0; nPaymtPurpose--) {
	if (aCsv[(int) CsvStmtIndex.PaymtPurpose1 + nPaymtPurpose - 1] != null) {
	  break;
	}
      }
      if (nPaymtPurpose > 0) {
	asPaymtPurpose = new string[nPaymtPurpose];
	for (int i=0; i<nPaymtPurpose; i++) {
	  asPaymtPurpose[i] = aCsv[(int) CsvStmtIndex.PaymtPurpose1 + i];
	}
      }

      AcctStmtEntry aStmtEntry = new AcctStmtEntry();
      aStmtEntry.EntryDate = aEntryDate;
      aStmtEntry.ValueDate = aValueDate;
      aStmtEntry.DecValue = dec;
      aStmtEntry.PayeePayerBankCode = aCsv[(int) CsvStmtIndex.PayeeBankCode];
      aStmtEntry.PayeePayerAcctNo = aCsv[(int) CsvStmtIndex.PayeeAcctNo];
      aStmtEntry.PayeePayerName = aCsv[(int) CsvStmtIndex.PayeeName1];
      aStmtEntry.Category = sCategory;
      aStmtEntry.PaymtPurpose = asPaymtPurpose;
      aStmtEntry.Primanota = aCsv[(int) CsvStmtIndex.Primanota];
      // Every imported row becomes a remittance, with true passed for negative amounts.
      aStmtEntry.SetTransactionCode(AcctStmtEntryTranCode.Remittance,
	  (dec < 0));

      return aStmtEntry;
    }

    /// <summary>
    /// Parses day.month.year by hand: digits add up into the current part, and each period moves on
    /// to the next part. Digits 1 then 2 before the first period give day 1*10+2 = 12. A two-digit
    /// year such as 24 stays 24. A third period or any non-digit throws FormatException, and the
    /// parts go to SwiftDate without a range check.
    /// </summary>
    private SwiftDate _ParseDate(string sDate) {
      int		day = 0;
      int		month = 0;
      int		year = 0;
      int		nPart = 0;
      int		i;
      int		c;

      for (i=0; i<sDate.Length; i++) {
	if (sDate[i] == '.') {
	  nPart++;
	  if (nPart > 2) {
	    throw new FormatException();
	  }
	  continue;
	}

	c = sDate[i] - '0';
	if ((c < 0) || (c > 9)) {
	  throw new FormatException();
	}

	switch (nPart) {
	case 0:
	  day = day*10 + c;
	  break;

	case 1:
	  month = month*10 + c;
	  break;

	case 2:
	  year = year*10 + c;
	  break;
	}
      }

      return new SwiftDate(year, month, day);
    }

    /// <summary>
    /// Prefers the company; otherwise it uses first and family name joined by a space, or whichever
    /// of the two is present. Returns null when all three are null, and otherwise cuts the result
    /// to at most 54 characters.
    /// </summary>
    private string _FindName(string sCompany, string sFirstName,
	string sFamiliyName) {
      string			sName;

      sName = null;
      if (sCompany != null) {
	sName = sCompany;
      } else if (sFirstName != null) {
	if (sFamiliyName != null) {
	  sName = sFirstName + ' ' + sFamiliyName;
	} else {
	  sName = sFirstName;
	}
      } else if (sFamiliyName != null) {
	sName = sFamiliyName;
      }

      if (sName == null) {
	return null;
      }
      if (sName.Length > 54) {
	sName = sName.Substring(0, 54);
      }

      return sName;
    }
  }
}
