using System;
using System.Collections;

using Galvira.Swift;

namespace Galvira.FinModel
{
  //===========================================================================
  /// <summary>
  /// Represents a statement day.
  /// </summary>
  //===========================================================================
  internal class AcctStmtDay
  {
    //-------------------------------------------------------------------------
    /// <summary>
    /// Initializes a new empty statement day.
    /// </summary>
    //-------------------------------------------------------------------------
    internal AcctStmtDay( decimal dOpeningAmount, string sCurrency,
      SwiftDate tEntryDate )
    {
      m_dChangeAmount  = 0;
      // A new day has no entries, so its closing amount equals its opening amount and its change
      // is zero.
      m_dClosingAmount = dOpeningAmount;
      m_sCurrency      = sCurrency;
      m_tEntryDate     = tEntryDate;
      m_vaStmtEntries  = new ArrayList();
    }

    //-------------------------------------------------------------------------
    /// <summary>
    /// Gets and sets the parent statement. Used internally by the parent
    /// statement.
    /// </summary>
    //-------------------------------------------------------------------------
    internal AcctStmt Stmt
    {
      get
      {
        return m_aStmt;
      }

      set
      {
        m_aStmt = value;
      }
    }

    //-------------------------------------------------------------------------
    /// <summary>
    /// Gets the entry date.
    /// </summary>
    //-------------------------------------------------------------------------
    internal SwiftDate EntryDate
    {
      get
      {
        return m_tEntryDate;
      }
    }

    //-------------------------------------------------------------------------
    /// <summary>
    /// Gets and sets the opening amount for this statement day. Recomputes the
    /// closing amount based on the change amount.
    /// </summary>
    //-------------------------------------------------------------------------
    internal decimal OpeningAmount
    {
      get
      {
        return m_dClosingAmount - m_dChangeAmount;
      }

      set
      {
        // The change stays fixed and only the closing amount moves, so the day's entries keep
        // their total.
        this.ClosingAmount = value + m_dChangeAmount;
      }
    }

    //-------------------------------------------------------------------------
    /// <summary>
    /// Gets the opening balance.
    /// </summary>
    //-------------------------------------------------------------------------
    internal SwiftBalance OpeningBalance
    {
      get
      {
        return new SwiftBalance
        (
          this.OpeningAmount, m_sCurrency, m_tEntryDate
        );
      }
    }

    //-------------------------------------------------------------------------
    /// <summary>
    /// Gets and sets the closing amount for this statement day.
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
        // The dirty flag is set only on a real change, so recomputing unchanged balances does not
        // trigger a save.
        if ( value != m_dClosingAmount )
        {
          m_dClosingAmount = value;

          this._SetDirty();
        }
      }
    }

    //-------------------------------------------------------------------------
    /// <summary>
    /// Gets the closing balance.
    /// </summary>
    //-------------------------------------------------------------------------
    internal SwiftBalance ClosingBalance
    {
      get
      {
        return new SwiftBalance
        (
          this.ClosingAmount, m_sCurrency, m_tEntryDate
        );
      }
    }

    //-------------------------------------------------------------------------
    /// <summary>
    /// Gets the change amount for this statement day.
    /// </summary>
    //-------------------------------------------------------------------------
    internal decimal ChangeAmount
    {
      get { return m_dChangeAmount; }
    }

    //-------------------------------------------------------------------------
    /// <summary>
    /// Gets the number of entries in this statement day.
    /// </summary>
    //-------------------------------------------------------------------------
    internal int EntryCount
    {
      get { return m_vaStmtEntries.Count; }
    }

    //-------------------------------------------------------------------------
    /// <summary>
    /// Gets the collection of account statement entries.
    /// </summary>
    //-------------------------------------------------------------------------
    internal IList Entries
    {
      get { return m_vaStmtEntries; }
    }

    //-------------------------------------------------------------------------
    /// <summary>
    /// Informs the statement day that an entry has been changed, so that it can
    /// recompute amounts. Note that this method is internal and used by parent
    /// objects only.
    /// </summary>
    //-------------------------------------------------------------------------
    internal void EntryChanged()
    {
      this._SetDirty();
    }

    //-------------------------------------------------------------------------
    /// <summary>
    /// Gets the specified account statement entry.
    /// </summary>
    //-------------------------------------------------------------------------
    internal AcctStmtEntry GetEntry( int nIndex )
    {
      if ( nIndex < 0 || nIndex >= m_vaStmtEntries.Count )
      {
        throw new ArgumentOutOfRangeException();
      }

      return (AcctStmtEntry)m_vaStmtEntries[nIndex];
    }

    //-------------------------------------------------------------------------
    /// <summary>
    /// Gets the first entry in the statement day. Returns null if empty.
    /// </summary>
    //-------------------------------------------------------------------------
    internal AcctStmtEntry FirstEntry
    {
      get
      {
        if ( m_vaStmtEntries.Count == 0 ) return null;
        return (AcctStmtEntry)m_vaStmtEntries[0];
      }
    }

    //-------------------------------------------------------------------------
    /// <summary>
    /// Gets the last entry in the statement day. Returns null if empty.
    /// </summary>
    //-------------------------------------------------------------------------
    internal AcctStmtEntry LastEntry
    {
      get
      {
        if ( m_vaStmtEntries.Count == 0 ) return null;
        return (AcctStmtEntry)m_vaStmtEntries[m_vaStmtEntries.Count - 1];
      }
    }

    //-------------------------------------------------------------------------
    /// <summary>
    /// Adds an entry to the statement day. Note that this method is internal and
    /// used by parent objects only. Automatically recomputes amounts.
    /// </summary>
    //-------------------------------------------------------------------------
    internal bool AddEntry( AcctStmtEntry aStmtEntry, bool fAddDuplicates )
    {
      // Duplicates are checked only within this day, which works because entries on other dates
      // belong to other days.
      if ( !fAddDuplicates )
      {
        // Disallow an exact duplicate of an entry already in this stmt day.

        foreach ( AcctStmtEntry aStmtEntry2 in m_vaStmtEntries )
        {
          bool fDuplicate = aStmtEntry.IsOriginallyEqual( aStmtEntry2 );

          if ( fDuplicate )
          {
            return false;
          }
        }
      }

      decimal dAmount = aStmtEntry.DecValue;

      // Both the change and the closing amount move by the entry's value, so the opening amount
      // stays where it was. For example, an opening of 100 plus an entry of -20 gives a change of
      // -20 and a closing of 80.
      m_dChangeAmount += dAmount;
      m_dClosingAmount += dAmount;

      m_vaStmtEntries.Add( aStmtEntry );

      aStmtEntry.ParentStmtDay = this;
      // New entries take the day's collapsed state, so a day's entries are either all shown or all
      // hidden.
      aStmtEntry.Collapsed = m_fCollapsed;

      return true;
    }

    //-------------------------------------------------------------------------
    /// <summary>
    /// Deletes an entry from the statement day. Note that this method is
    /// internal and used by parent objects only. Automatically recomputes
    /// amounts.
    /// </summary>
    //-------------------------------------------------------------------------
    internal void DeleteEntry( AcctStmtEntry aEntry )
    {
      // The amounts are reduced even when the entry is not in this day, so callers must pass an
      // entry whose ParentStmtDay is this day.
      m_vaStmtEntries.Remove( aEntry );

      decimal dAmount = aEntry.DecValue;

      // This does not mark the statement dirty; the parent statement does that after recomputing.
      m_dChangeAmount -= dAmount;
      m_dClosingAmount -= dAmount;
    }

    //-------------------------------------------------------------------------
    /// <summary>
    /// Gets and sets a flag that indicates whether the date is collapsed. If
    /// this is set to true then the child nodes are hidden from view.
    /// </summary>
    //-------------------------------------------------------------------------
    internal bool Collapsed
    {
      get
      {
        return m_fCollapsed;
      }

      set
      {
        if ( value != m_fCollapsed )
        {
          m_fCollapsed = value;

          this._SetDirty();

          // The new state is pushed to every entry. OnRead later reads it back from an entry to
          // restore the day's state.
          foreach ( AcctStmtEntry aStmtEntry in m_vaStmtEntries )
          {
            aStmtEntry.Collapsed = value;
          }
        }
      }
    }

    //-------------------------------------------------------------------------
    /// <summary>
    /// Defers to the parent statement to set the "dirty bit" for itself, which
    /// causes the parent to add itself to the auto-save collection.
    /// </summary>
    //-------------------------------------------------------------------------
    private void _SetDirty()
    {
      // A day that is not attached to a statement, either before insertion or after removal, marks
      // nothing dirty.
      if ( m_aStmt != null ) m_aStmt.IsDirty = true;
    }

    //-------------------------------------------------------------------------
    private AcctStmt  m_aStmt;
    private decimal   m_dChangeAmount;
    private decimal   m_dClosingAmount;
    private string    m_sCurrency;
    private SwiftDate m_tEntryDate;
    private ArrayList m_vaStmtEntries;
    private bool      m_fCollapsed;
  }
}
