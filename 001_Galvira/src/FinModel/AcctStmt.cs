using System;
using System.Collections;
using System.Windows.Forms;

using Galvira.Swift;

namespace Galvira.FinModel
{
  //===========================================================================
  /// <summary>
  /// Represents an account statement.
  /// </summary>
  //===========================================================================
  internal class AcctStmt: Persist
  {
    //-------------------------------------------------------------------------
    /// <summary>
    /// Initializes a new empty account statement.
    /// </summary>
    //-------------------------------------------------------------------------
    internal AcctStmt( Model aModel, Acct aAcct ) : base( aModel, true )
    {
      // Set the model and account.

      m_aModel = aModel;
      m_aAcct  = aAcct;

      // Initialize the statement day collection.

      m_vStmtDays = new ArrayList();
    }

    //-------------------------------------------------------------------------
    /// <summary>
    /// Gets the parent model.
    /// </summary>
    //-------------------------------------------------------------------------
    internal Model Model
    {
      get { return m_aModel; }
    }

    //-------------------------------------------------------------------------
    /// <summary>
    /// Gets the parent account.
    /// </summary>
    //-------------------------------------------------------------------------
    internal Acct Acct
    {
      get { return m_aAcct; }
    }

    //-------------------------------------------------------------------------
    /// <summary>
    /// Gets and sets the opening amount for the statement.
    /// </summary>
    //-------------------------------------------------------------------------
    internal decimal OpeningAmount
    {
      get
      {
        // The opening amount is never stored; it is derived as closing minus change, e.g. closing
        // 1,250.00 with change 250.00 gives an opening of 1,000.00.
        return m_dClosingAmount - m_dChangeAmount;
      }
      set
      {
        // Setting the opening amount keeps the change fixed and shifts the closing amount, which
        // in turn shifts every day's balances.
        this.ClosingAmount = value + m_dChangeAmount;
      }
    }

    //-------------------------------------------------------------------------
    /// <summary>
    /// Gets the opening date for the statement. Returns SwiftDate.NullDate if
    /// the statement is empty.
    /// </summary>
    //-------------------------------------------------------------------------
    internal SwiftDate OpeningDate
    {
      get
      {
        AcctStmtDay aStmtDay = this.FirstDay;
        if ( aStmtDay == null ) return SwiftDate.NullDate;
        return aStmtDay.EntryDate;
      }
    }

    //-------------------------------------------------------------------------
    /// <summary>
    /// Gets the opening balance for the statement.
    /// </summary>
    //-------------------------------------------------------------------------
    internal SwiftBalance OpeningBalance
    {
      get
      {
        return new SwiftBalance
        (
          this.OpeningAmount, m_aAcct.Currency, this.OpeningDate
        );
      }
    }

    //-------------------------------------------------------------------------
    /// <summary>
    /// Gets and sets the closing amount for the statement.
    /// </summary>
    //-------------------------------------------------------------------------
    internal decimal ClosingAmount
    {
      get
      {
        return m_dClosingAmount;
      }
      set
      {
        if ( value != m_dClosingAmount )
        {
          m_dClosingAmount = value;

          this.IsDirty = true;

          // This affects all statement days (including the last one). Start
          // at the end and work backwards through all statement days.

          decimal dClosingAmount = m_dClosingAmount;

          // Walking backwards works because each day's opening amount equals its new closing
          // amount minus its own change, which then becomes the previous day's closing amount. For
          // example, a closing of 500 with a last-day change of 100 and a first-day change of 50
          // gives closings of 500 and 400, and a first-day opening of 350.
          for ( int ii = m_vStmtDays.Count - 1; ii >= 0; ii-- )
          {
            AcctStmtDay aStmtDay = (AcctStmtDay)m_vStmtDays[ii];

            aStmtDay.ClosingAmount = dClosingAmount;

            dClosingAmount = aStmtDay.OpeningAmount;
          }
        }
      }
    }

    //-------------------------------------------------------------------------
    /// <summary>
    /// Gets the closing date for the statement. Returns SwiftDate.NullDate if
    /// the statement is empty.
    /// </summary>
    //-------------------------------------------------------------------------
    internal SwiftDate ClosingDate
    {
      get
      {
        AcctStmtDay aStmtDay = this.LastDay;
        if ( aStmtDay == null ) return SwiftDate.NullDate;
        return aStmtDay.EntryDate;
      }
    }

    //-------------------------------------------------------------------------
    /// <summary>
    /// Gets the closing balance for the statement.
    /// </summary>
    //-------------------------------------------------------------------------
    internal SwiftBalance ClosingBalance
    {
      get
      {
        return new SwiftBalance
        (
          this.ClosingAmount, m_aAcct.Currency, this.ClosingDate
        );
      }
    }

    //-------------------------------------------------------------------------
    /// <summary>
    /// Gets the change amount for the statement.
    /// </summary>
    //-------------------------------------------------------------------------
    internal decimal ChangeAmount
    {
      get { return m_dChangeAmount; }
    }

    //-------------------------------------------------------------------------
    /// <summary>
    /// Gets the number of statement days in this statement.
    /// </summary>
    //-------------------------------------------------------------------------
    internal int DayCount
    {
      get { return m_vStmtDays.Count; }
    }

    //-------------------------------------------------------------------------
    /// <summary>
    /// Gets the collection of statement days.
    /// </summary>
    //-------------------------------------------------------------------------
    internal IList Days
    {
      get { return m_vStmtDays; }
    }

    //-------------------------------------------------------------------------
    /// <summary>
    /// Gets the specified statement day.
    /// </summary>
    //-------------------------------------------------------------------------
    internal AcctStmtDay GetDay( int nIndex )
    {
      return (AcctStmtDay)m_vStmtDays[nIndex];
    }

    //-------------------------------------------------------------------------
    /// <summary>
    /// Finds the statement day for the specified entry date. Returns a value
    /// that is less than zero if the statement day is not found (use bitwise
    /// complement operator on returned value if you need to insert a day).
    /// </summary>
    //-------------------------------------------------------------------------
    internal int FindDay( SwiftDate tEntryDate )
    {
      // The list must stay sorted by entry date for this search to be valid. Every insertion goes
      // through the index this method returns, and OnRead appends days in file order.
      return m_vStmtDays.BinarySearch
      (
        0, m_vStmtDays.Count, (object)tEntryDate, g_aComparer
      );
    }

    //-------------------------------------------------------------------------
    /// <summary>
    /// Gets the first day in the statement. Returns null if the statement
    /// is empty.
    /// </summary>
    //-------------------------------------------------------------------------
    internal AcctStmtDay FirstDay
    {
      get
      {
        if ( m_vStmtDays.Count == 0 ) return null;
        return (AcctStmtDay)m_vStmtDays[0];
      }
    }

    //-------------------------------------------------------------------------
    /// <summary>
    /// Gets the last day in the statement. Returns null if the statement
    /// is empty.
    /// </summary>
    //-------------------------------------------------------------------------
    internal AcctStmtDay LastDay
    {
      get
      {
        if ( m_vStmtDays.Count == 0 ) return null;
        return (AcctStmtDay)m_vStmtDays[m_vStmtDays.Count - 1];
      }
    }

    //-------------------------------------------------------------------------
    /// <summary>
    /// Purges old entries per options and saves the statement. Returns false
    /// if the user cancelled the purge. Returns true otherwise.
    /// </summary>
    //-------------------------------------------------------------------------
    internal bool Purge()
    {
      bool fResult = _InternalPurge();

      if ( fResult ) Save();

      return fResult;
    }

    //-------------------------------------------------------------------------
    /// <summary>
    /// Imports the specified statement's entries into this one. Returns the
    /// number that were added. If fAddDuplicates is false then duplicate lines
    /// are rejected, which means that the number added may be less than the
    /// number in the statement. Returns an out parameter containing the number
    /// that were rejected.
    /// </summary>
    //-------------------------------------------------------------------------
    internal int Import( SwiftStatement aStmt, bool fAddDuplicates,
      bool fAddPayees, out int nRejected )
    {
      int nAdded = 0;

      nRejected = 0;

      int nDayCount = m_vStmtDays.Count;

      // If we have no stmt days, init the opening amount with that in the
      // statement being imported.

      if ( nDayCount == 0 )
      {
        m_dChangeAmount = 0;
        // The statement is empty, so the change is zero and the closing amount is also the opening
        // amount. The imported opening balance therefore becomes the opening balance of this
        // statement.
        m_dClosingAmount = aStmt.OpeningBalance.DecValue;
      }

      // Abort if there are no entries to import.

      if ( aStmt.StatementLines.Count == 0 )
      {
        return 0;
      }

      // If we're not adding duplicates, see which entries already exist.

      if ( !fAddDuplicates )
      {
        SwiftStatementLine aStmtLine1 =
          (SwiftStatementLine)aStmt.StatementLines[0];

        SwiftDate tEntryDate1 = aStmtLine1.EntryDate;

        // We only need to check stmt days on or after the first day.

        AcctStmtDay aStmtDay;

        // The duplicate check assumes the imported lines are sorted by entry date. The break on a
        // later date relies on that order.
        for ( int ii = 0; ii < nDayCount; ii++ )
        {
          aStmtDay = (AcctStmtDay)m_vStmtDays[ii];

          if ( aStmtDay.EntryDate < tEntryDate1 )
          {
            continue;
          }
          else
          {
            // Remove imported entries that are already present in this stmt.

            IList aStmtLines = aStmt.StatementLines;

            foreach ( AcctStmtEntry aStmtEntry in aStmtDay.Entries )
            {
              // We only need to check stmt lines that are at or before the
              // current stmt entry.

              int nLineCount = aStmtLines.Count;

              for ( int jj = 0; jj < nLineCount; jj++ )
              {
                SwiftStatementLine aStmtLine =
                  (SwiftStatementLine)aStmtLines[jj];

                // Lines after this one are dated later than the stored entry, so none of them can
                // match it.
                if ( aStmtLine.EntryDate > aStmtEntry.EntryDate )
                {
                  break;
                }

                AcctStmtEntry aStmtEntry2 =
                  AcctStmtEntry.ImportStmtLine( aStmtLine );

                if ( aStmtEntry.IsOriginallyEqual( aStmtEntry2 ) )
                {
                  // Each stored entry removes at most one matching line, so two identical stored
                  // entries reject two identical lines, not more. Removing a line changes the list
                  // that the caller passed in.
                  aStmtLines.RemoveAt( jj );
                  nRejected++;
                  break;
                }
              }
            }
          }
        }
      }

      // Do the actual import.

      nAdded = aStmt.StatementLines.Count;

      if ( nAdded > 0 )
      {
        foreach ( SwiftStatementLine aStmtLine in aStmt.StatementLines )
        {
          // Each line is added with duplicates allowed, because any rejection has already been
          // done against the whole stored history above.
          _InternalImport( aStmtLine, fAddPayees );
        }

        // A cancelled purge is ignored here, and nothing is saved. Unlike Purge(), the caller is
        // left to save the statement.
        _InternalPurge();
      }

      return nAdded;
    }

    //-------------------------------------------------------------------------
    /// <summary>
    /// Exports the statement entries in the specified date range. If
    /// tFromDate is null or points to a NullDate, then the start date is
    /// open-ended. If tToDate is null or points to a NullDate, then the end
    /// date is open-ended.
    ///
    /// Returns a balance that contains the opening amount and opening date
    /// (this is the balance just before the from date, or the opening balance
    /// if the from date is open-ended).
    /// Returns null if the statement contains no days in the specified
    /// date range.
    /// </summary>
    //-------------------------------------------------------------------------
    internal SwiftBalance Export( SwiftDate tFromDate, SwiftDate tToDate,
      IList aExportCollection )
    {
      SwiftBalance aOpeningBalance;
      AcctStmtDay aStmtDay;

      int ii = 0;

      // Abort if statement is empty.

      if ( m_vStmtDays.Count == 0 )
      {
        return null;
      }

      // Find the first day that is in range.

      if ( !tFromDate.IsNull )
      {
        while ( true )
        {
          // Every day falls before the from date, so nothing is in range.
          if ( ii >= m_vStmtDays.Count ) return null;

          aStmtDay = (AcctStmtDay)m_vStmtDays[ii];

          if ( aStmtDay.EntryDate >= tFromDate )
          {
            break;
          }

          ii++;
        }
      }
      else
      {
        // Open ended start date.

        aStmtDay = this.FirstDay;
      }

      // The opening balance is the statement day opening balance, which will
      // either be the balance just before the from date...or the first
      // statement day, if the from date is open-ended.

      aOpeningBalance = aStmtDay.OpeningBalance;

      // Add each line that is in range to the export collection. Note that
      // the check for out-of-range is based on statement days, whereas the
      // export collection is based on statement entries. This saves us
      // iterating over all of the entries on the first statement day.

      for ( ; ii < m_vStmtDays.Count; ii++ )
      {
        aStmtDay = (AcctStmtDay)m_vStmtDays[ii];

        // Abort if the rest of the statement is out-of-range.

        if ( !tToDate.IsNull && aStmtDay.EntryDate > tToDate )
        {
          break;
        }

        foreach ( AcctStmtEntry aStmtEntry in aStmtDay.Entries )
        {
          aExportCollection.Add( aStmtEntry );
        }
      }

      return aOpeningBalance;
    }

    //-------------------------------------------------------------------------
    /// <summary>
    /// Deletes the specified statement day from this statement. Automatically
    /// recumputes amounts.
    /// </summary>
    //-------------------------------------------------------------------------
    internal void DeleteStmtDay( AcctStmtDay aStmtDay )
    {
      _RemoveStmtDay( aStmtDay );

      // The statement's opening amount is taken before recomputing, so removing a day changes the
      // balances of later days but never the opening amount.
      _RecomputeAllAmounts( m_dClosingAmount - m_dChangeAmount );

      this.IsDirty = true;
    }

    //-------------------------------------------------------------------------
    /// <summary>
    /// Deletes the specified statement entry from this statement. Automatically
    /// recumputes amounts.
    /// </summary>
    //-------------------------------------------------------------------------
    internal void DeleteStmtEntry( AcctStmtEntry aStmtEntry )
    {
      // Remove the entry from its parent stmt day. If the day is now empty then
      // remove that as well.

      AcctStmtDay aStmtDay = aStmtEntry.ParentStmtDay;

      aStmtDay.DeleteEntry( aStmtEntry );

      // A day is never left empty, so FirstDay, LastDay and the purge loop can assume each day has
      // entries.
      if ( aStmtDay.EntryCount == 0 )
      {
        _RemoveStmtDay( aStmtDay );
      }

      _RecomputeAllAmounts( m_dClosingAmount - m_dChangeAmount );

      this.IsDirty = true;
    }

    //-------------------------------------------------------------------------
    /// <summary>
    /// Adds the specified entry to this statement. If fAddDuplicates is
    /// false then an identical entry for the same date isn't added. Returns
    /// true if the entry was added, or false if it was rejected.
    /// </summary>
    //-------------------------------------------------------------------------
    internal bool AddStmtEntry( AcctStmtEntry aStmtEntry, bool fAddDuplicates )
    {
      // If a statement day already exists for the entry's date, then add the
      // statement entry to it.

      AcctStmtDay aStmtDay;

      int nDay = this.FindDay( aStmtEntry.EntryDate );

      if ( nDay >= 0 )
      {
        // Existing stmt day for same date.

        aStmtDay = (AcctStmtDay)m_vStmtDays[nDay];
      }
      else
      {
        // New stmt day on a new date. We need to fetch the previous day's
        // closing amount, so we can initialize the opening amount for this new
        // day.

        decimal dOpeningAmount;

        // A negative result is the complement of the insertion point that keeps the days sorted.
        // For example, -3 becomes index 2.
        nDay = ~nDay;

        if ( nDay == 0 )
        {
          // A day inserted at the front opens with the statement's current opening amount, so the
          // opening balance of the history is kept.
          dOpeningAmount = m_dClosingAmount - m_dChangeAmount;
        }
        else
        {
          AcctStmtDay aStmtDay2 = (AcctStmtDay)m_vStmtDays[nDay - 1];

          dOpeningAmount = aStmtDay2.ClosingAmount;
        }

        aStmtDay = new AcctStmtDay
        (
          dOpeningAmount, m_aAcct.Currency, aStmtEntry.EntryDate
        );

        m_vStmtDays.Insert( nDay, aStmtDay );

        // Stmt must be set before AddEntry so that changes to the day can mark this statement
        // dirty.
        aStmtDay.Stmt = this;
      }

      bool fResult = aStmtDay.AddEntry( aStmtEntry, fAddDuplicates );

      if ( fResult )
      {
        // Mark the statement entry as unread.

        aStmtEntry.Unread = true;

        // Auto-expand stmt days with new entries

        aStmtDay.Collapsed = false;

        // Recompute amounts and mark as dirty.

        _RecomputeAllAmounts( m_dClosingAmount - m_dChangeAmount );

        this.IsDirty = true;
      }

      return fResult;
    }

    //-------------------------------------------------------------------------
    /// <summary>
    /// Removes the specified statement day from this statement.
    /// </summary>
    //-------------------------------------------------------------------------
    private void _RemoveStmtDay( AcctStmtDay aStmtDay )
    {
      // If this is the last statement day, then remove the statement date from
      // its parent account. The client is responsible for removing the stmt
      // itself from the account. It's done that way because lots of stuff can
      // change as a function of statement day removal, like the statement
      // status and statement date, and this should be done to all at the same
      // time.

      if ( aStmtDay == this.LastDay )
      {
        // Only the account's statement date is cleared here. Detaching the statement from the
        // account is left to the caller.
        m_aAcct.StmtDate = SwiftDate.NullDate;
      }

      m_vStmtDays.Remove( aStmtDay );

      // Clearing the back reference stops later edits to the removed day from marking this
      // statement dirty.
      aStmtDay.Stmt = null;
    }

    //-------------------------------------------------------------------------
    /// <summary>
    /// Recomputes all opening and closing amounts in this statement. The
    /// opening amount of the first stmt day is passed in as a parameter.
    /// </summary>
    //-------------------------------------------------------------------------
    private void _RecomputeAllAmounts( decimal dOpeningAmount )
    {
      decimal dClosingAmount = dOpeningAmount;

      for ( int ii = 0; ii < m_vStmtDays.Count; ii++ )
      {
        AcctStmtDay aStmtDay = (AcctStmtDay)m_vStmtDays[ii];

        // Each day keeps its own change, so this shifts its closing amount to match. For example,
        // an opening of 100 and a change of -30 gives a closing of 70, which becomes the next
        // day's opening.
        aStmtDay.OpeningAmount = dClosingAmount;

        dClosingAmount = aStmtDay.ClosingAmount;
      }

      // Update this stmt too.

      m_dClosingAmount = dClosingAmount;
      // For example, an opening of 1,000 with a final closing of 1,120 gives a change of 120.
      m_dChangeAmount  = dClosingAmount - dOpeningAmount;
    }

    //-------------------------------------------------------------------------
    /// <summary>
    /// Imports the specified statement line.
    /// </summary>
    //-------------------------------------------------------------------------
    private void _InternalImport( SwiftStatementLine aStmtLine,
      bool fAddPayees )
    {
      // Create the statement entry and add it to this statement.

      AcctStmtEntry aStmtEntry = AcctStmtEntry.ImportStmtLine( aStmtLine );

      // Duplicates are allowed here because Import has already rejected duplicate lines.
      this.AddStmtEntry( aStmtEntry, true );

      // Store the payee, even if we don't match on a payment. Stored if the
      // following are true.

      if ( fAddPayees &&
        aStmtEntry.IsExpense &&
        aStmtEntry.PayeePayerName != null &&
        aStmtEntry.PayeePayerName != "" &&
        (
          aStmtEntry.TransactionCode == AcctStmtEntryTranCode.Unknown ||
          aStmtEntry.TransactionCode == AcctStmtEntryTranCode.Other
        )
      )
      {
        m_aModel.Payees.StorePayee
        (
          Model.ToTitleCaps( aStmtEntry.PayeePayerName ),
          aStmtEntry.PayeePayerAcctNo, aStmtEntry.PayeePayerBankCode, null, null
        );
      }

      // Attempt to auto-match the payment and inherit its category. Match on
      // the statement line so we don't depend on the statement having been
      // purged at the current time.

      AcctPaymt aPaymt = m_aAcct.Paymts.FindBestMatch
      (
        aStmtLine, AcctPaymtState.All, 1
      );

      if ( aPaymt != null )
      {
        // Remove from the payments collection so it doesn't try auto-match
        // again, and mark this entry as imported.

        m_aAcct.Paymts.Remove( aPaymt );

        aStmtEntry.Category = aPaymt.Category;

        // Only fields the bank line left null are filled from the payment. An empty string counts
        // as present and is kept.
        if ( aStmtEntry.PayeePayerName == null )
        {
          aStmtEntry.PayeePayerName = aPaymt.PayeePayerName;
        }

        if ( aStmtEntry.PayeePayerAcctNo == null )
        {
          aStmtEntry.PayeePayerAcctNo = aPaymt.PayeePayerAcctNo;
        }

        if ( aStmtEntry.PayeePayerBankCode == null )
        {
          aStmtEntry.PayeePayerBankCode = aPaymt.PayeePayerBankCode;
        }

        // N.B.: we do not set aPaymt.Imported because that's only for the
        // case where the link was created manually by the user.
      }
    }

    //-------------------------------------------------------------------------
    /// <summary>
    /// Updates this object with the contents of the specified stream.
    /// </summary>
    //-------------------------------------------------------------------------
    protected override bool OnRead( System.IO.Stream aStream )
    {
      try
      {
        SwiftReader aSwiftReader = new SwiftReader
        (
          aStream, SwiftOptions.All
        );

        SwiftStatementReader aStmtReader = new SwiftStatementReader
        (
          aSwiftReader, 940
        );

        AcctStmtDay aStmtDay = null;
        SwiftStatementLine aStmtLine = null;

        decimal dOpeningAmount = 0;

        bool fDone = false;

        while ( !fDone )
        {
          SwiftStatementReaderState nState = aStmtReader.ReadField();

          switch ( nState )
          {
            case SwiftStatementReaderState.StatementLine:

              aStmtLine = aStmtReader.StatementLine;

              AcctStmtEntry aStmtEntry = AcctStmtEntry.LoadStmtLine(aStmtLine);

              // Create a new statement day if necessary.

              if ( aStmtDay == null ||
                aStmtDay.EntryDate != aStmtLine.EntryDate )
              {
                // Days are created with an opening amount of 0. Real balances are assigned by the
                // recompute after the whole stream has been read.
                aStmtDay = new AcctStmtDay( 0, m_aAcct.Currency,
                  aStmtLine.EntryDate );

                // The collapsed state of a day is not written separately; it is restored from the
                // first entry read for that day.
                aStmtDay.Collapsed = aStmtEntry.Collapsed;
                aStmtDay.Stmt      = this;

                m_vStmtDays.Add( aStmtDay );
              }

              aStmtDay.AddEntry( aStmtEntry, true );
              break;

            case SwiftStatementReaderState.EndOfText:
            case SwiftStatementReaderState.EndOfStream:

              fDone = true;
              break;

            case SwiftStatementReaderState.OpeningBalance:

              // Only the opening balance is read. Any closing balance in the file is ignored, and
              // the closing amount is recomputed from the entries.
              SwiftBalance aOpeningBalance = aStmtReader.Field.ParseBalance();

              dOpeningAmount = aOpeningBalance.DecValue;
              break;
          }
        }

        // Compute the opening and closing amounts for all statement days. Do
        // this after reading so we're robust if statement days are out-of-order
        // in the file.

        _RecomputeAllAmounts( dOpeningAmount );

        return true;
      }
      catch ( ArgumentException aException )
      {
        FinApplication.TraceException( aException, "AcctStmt.OnRead" );
      }
      catch ( FormatException aException )
      {
        FinApplication.TraceException( aException, "AcctStmt.OnRead" );
      }
      catch ( SwiftException aException )
      {
        FinApplication.TraceException( aException, "AcctStmt.OnRead" );
      }

      // Parsing errors are traced and reported as a false result. Any days already added before
      // the error stay in the list.
      return false;
    }

    //-------------------------------------------------------------------------
    /// <summary>
    /// Saves the state of this object to the specified stream.
    /// </summary>
    //-------------------------------------------------------------------------
    protected override void OnWrite( System.IO.Stream aStream )
    {
      // An empty statement writes nothing, so the stream holds no MT940 text.
      if ( m_vStmtDays.Count == 0 ) return;

      SwiftWriter aSwiftWriter = new SwiftWriter
      (
        aStream, SwiftOptions.None
      );

      aSwiftWriter.WriteField( "20", "STARTUMS" );
      aSwiftWriter.WriteField( "25", m_aAcct.IBAN.IBAN );
      aSwiftWriter.WriteField( "28C", "0" );
      // Fields 20, 25 and 28C are written with fixed values. The opening and closing balances are
      // derived from the days rather than stored.
      aSwiftWriter.WriteField( "60F", this.OpeningBalance.ToString() );

      foreach ( AcctStmtDay aStmtDay in m_vStmtDays )
      {
        foreach ( AcctStmtEntry aStmtEntry in aStmtDay.Entries )
        {
          aSwiftWriter.WriteField( aStmtEntry.StmtLine.BuildField61() );
          aSwiftWriter.WriteField( aStmtEntry.StmtLine.BuildField86() );
        }
      }

      aSwiftWriter.WriteField( "62F", this.ClosingBalance.ToString() );
      aSwiftWriter.WriteEndOfText();
    }

    //-------------------------------------------------------------------------
    /// <summary>
    /// Purges old entries per options. Returns false if the user cancelled
    /// the purge. Returns true otherwise.
    /// </summary>
    //-------------------------------------------------------------------------
    private bool _InternalPurge()
    {
      if ( m_vStmtDays.Count == 0 ) return true;

      SwiftDate tPurgeDate = this._GetPurgeDate();

      SwiftDate tOpeningDate = this.OpeningDate;

      // Nothing is purged while the oldest day is on or after the purge date.
      if ( tOpeningDate.IsNull || tOpeningDate >= tPurgeDate )
      {
        return true;
      }

      // Warn the user before destroying the granddaddy of stmt days, if so
      // configured to do so.

      Options aOptions = m_aModel.Options;

      if ( aOptions.PurgeWarning )
      {
        string sMessage = string.Format( Txt.Get( "AcctStmt_Purge" ),
          aOptions.StoragePeriod );

        DialogResult nResult = FinApplication.ShowMessageBox( sMessage );

        if ( nResult == DialogResult.Cancel )
        {
          return false;
        }

        // The warning is shown only once. After the first confirmation it is switched off and
        // saved in the options.
        aOptions.PurgeWarning = false;
        aOptions.Save();
      }

      // A do-while is safe here because the check above guarantees at least one day older than the
      // purge date.
      do
      {
        AcctStmtDay aStmtDay = this.FirstDay;

        // The closing amount is left unchanged and the change shrinks by the removed day's change,
        // so the derived opening amount becomes that of the next day. For example, a closing of
        // 500 and a change of 300, after removing a day with a change of 100, gives a change of
        // 200 and an opening of 300.
        m_dChangeAmount -= aStmtDay.ChangeAmount;

        m_vStmtDays.RemoveAt( 0 );
        aStmtDay.Stmt = null;

        this.IsDirty = true;
      }
      while ( m_vStmtDays.Count > 0 && tPurgeDate > this.OpeningDate );

      return true;
    }

    //-------------------------------------------------------------------------
    /// <summary>
    /// Gets the purge date, which is calculated by subtracting the storage
    /// period from the current day. Anything that is earlier than this date is
    /// purged...i.e. stored statement days and payments that are now in the
    /// past are removed.
    /// </summary>
    //-------------------------------------------------------------------------
    private SwiftDate _GetPurgeDate()
    {
      int nStoragePeriod = m_aModel.Options.StoragePeriod;

      // For example, a storage period of 90 keeps only the days dated within the last 90 days. A
      // period of 0 purges every day before today.
      return new SwiftDate( DateTime.Today.AddDays( -nStoragePeriod ) );
    }

    //-------------------------------------------------------------------------
    private Model     m_aModel;
    private Acct      m_aAcct;
    private ArrayList m_vStmtDays;
    private decimal   m_dChangeAmount;
    private decimal   m_dClosingAmount;

    //-------------------------------------------------------------------------
    // This comparer is used for binary searches when a date must be found, or
    // when the statement day must be positioned in an insert operation. Check
    // the BinarySearch() method if you need more info on how this works.
    //-------------------------------------------------------------------------
    private class EntryDateComparer: IComparer
    {
      int IComparer.Compare( object x, object y )
      {
        AcctStmtDay aStmtDay = (AcctStmtDay)x;

        // BinarySearch passes the list element as x and the searched SwiftDate as y, so this
        // compares a day's date with a bare date.
        return aStmtDay.EntryDate.CompareTo( y );
      }
    }

    private static EntryDateComparer g_aComparer = new EntryDateComparer();
  }
}
