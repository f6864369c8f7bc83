using System;
using System.Text;

using Galvira.Swift;

namespace Galvira.FinModel
{
  //===========================================================================
  /// <summary>
  /// Represents an account statement entry: one SWIFT statement line (:61:
  /// with its :86:) plus the local category, transaction code and the unread
  /// and collapsed flags.
  /// </summary>
  /// <remarks>
  /// The own statement file (AcctStmt) is MT940 text, written from StmtLine
  /// only. The local data therefore lives in the supplementary details of the
  /// :61: field (as the legacy .mt942 file kept its category there): one digit
  /// for the flags, one for the transaction code ('-' = taken from the bank
  /// text), then the category; nothing when there is no local data.
  /// </remarks>
  //===========================================================================
  internal class AcctStmtEntry
  {
    //-------------------------------------------------------------------------
    /// <summary>
    /// Initializes a new empty statement entry (manual, QIF and CSV entries).
    /// </summary>
    //-------------------------------------------------------------------------
    internal AcctStmtEntry() : this( new SwiftStatementLine() )
    {
      _StoreLocalData();
    }

    //-------------------------------------------------------------------------
    private AcctStmtEntry( SwiftStatementLine aStmtLine )
    {
      m_aStmtLine = aStmtLine;
      m_nTranCode = _TranCodeFromLine( aStmtLine );
    }

    //-------------------------------------------------------------------------
    /// <summary>
    /// Creates an entry from a statement line received from the bank or read
    /// from an imported MT940 file. Whatever the bank sent as supplementary
    /// details gives way to the (empty) local data.
    /// </summary>
    //-------------------------------------------------------------------------
    internal static AcctStmtEntry ImportStmtLine( SwiftStatementLine aStmtLine )
    {
      AcctStmtEntry aStmtEntry = new AcctStmtEntry( aStmtLine );
      aStmtEntry._StoreLocalData();
      return aStmtEntry;
    }

    //-------------------------------------------------------------------------
    /// <summary>
    /// Creates an entry from a statement line of the own statement file and
    /// restores its flags, transaction code and category.
    /// </summary>
    //-------------------------------------------------------------------------
    internal static AcctStmtEntry LoadStmtLine( SwiftStatementLine aStmtLine )
    {
      AcctStmtEntry aStmtEntry = new AcctStmtEntry( aStmtLine );

      string sLocal = aStmtLine.SupplementaryDetails;
      if ( sLocal != null && sLocal.Length >= 2 &&
        sLocal[0] >= '0' && sLocal[0] <= '3' )
      {
        aStmtEntry.m_nFlags = (AcctStmtEntryFlags)( sLocal[0] - '0' );
        if ( sLocal[1] >= '0' && sLocal[1] < '0' + (int)AcctStmtEntryTranCode._Count )
        {
          aStmtEntry.m_nTranCode = (AcctStmtEntryTranCode)( sLocal[1] - '0' );
          aStmtEntry.m_fTranCodeSet = true;
        }
        if ( sLocal.Length > 2 )
        {
          aStmtEntry.m_sCategory = sLocal.Substring( 2 );
        }
      }

      return aStmtEntry;
    }

    //-------------------------------------------------------------------------
    /// <summary>
    /// Gets the display texts of the transaction codes, indexed by
    /// AcctStmtEntryTranCode.
    /// </summary>
    //-------------------------------------------------------------------------
    internal static string[] StmtEntryTranTexts
    {
      get
      {
        if ( g_vsStmtEntryTranTexts == null )
        {
          string[] vsTexts = new string[(int)AcctStmtEntryTranCode._Count];
          for ( int ii = 0; ii < vsTexts.Length; ii++ )
          {
            vsTexts[ii] = Txt.Get( "AcctStmtEntryTranCode_" +
              ( (AcctStmtEntryTranCode)ii ).ToString() );
          }
          g_vsStmtEntryTranTexts = vsTexts;
        }
        return g_vsStmtEntryTranTexts;
      }
    }

    //-------------------------------------------------------------------------
    /// <summary>
    /// Gets the statement line that holds this entry.
    /// </summary>
    //-------------------------------------------------------------------------
    internal SwiftStatementLine StmtLine
    {
      get { return m_aStmtLine; }
    }

    //-------------------------------------------------------------------------
    /// <summary>
    /// Gets and sets the statement day this entry belongs to. Set by the day.
    /// </summary>
    //-------------------------------------------------------------------------
    internal AcctStmtDay ParentStmtDay
    {
      get { return m_aParentStmtDay; }
      set { m_aParentStmtDay = value; }
    }

    //-------------------------------------------------------------------------
    internal SwiftDate EntryDate
    {
      get { return m_aStmtLine.EntryDate; }
      set { m_aStmtLine.EntryDate = value; _Changed(); }
    }

    //-------------------------------------------------------------------------
    internal SwiftDate ValueDate
    {
      get { return m_aStmtLine.ValueDate; }
      set { m_aStmtLine.ValueDate = value; _Changed(); }
    }

    //-------------------------------------------------------------------------
    /// <summary>
    /// Gets and sets the signed amount (negative for an expense).
    /// </summary>
    //-------------------------------------------------------------------------
    internal decimal DecValue
    {
      get { return m_aStmtLine.DecValue; }
      set
      {
        m_aStmtLine.IsDebit = value < 0;
        this.Value = Math.Abs( value );
      }
    }

    //-------------------------------------------------------------------------
    /// <summary>
    /// Gets and sets the amount without sign; IsExpense gives the sign.
    /// </summary>
    //-------------------------------------------------------------------------
    internal decimal Value
    {
      get { return m_aStmtLine.Amount.Value; }
      set
      {
        m_aStmtLine.Amount = new SwiftAmt( value, m_aStmtLine.Amount.Currency );
        _Changed();
      }
    }

    //-------------------------------------------------------------------------
    internal bool IsExpense
    {
      get { return m_aStmtLine.IsDebit; }
    }

    //-------------------------------------------------------------------------
    /// <summary>
    /// Gets the transaction code: the one set locally, else derived from the
    /// bank's posting text (Unknown without one).
    /// </summary>
    //-------------------------------------------------------------------------
    internal AcctStmtEntryTranCode TransactionCode
    {
      get { return m_nTranCode; }
    }

    //-------------------------------------------------------------------------
    /// <summary>
    /// Sets the transaction code and whether the entry is an expense (debit).
    /// </summary>
    //-------------------------------------------------------------------------
    internal void SetTransactionCode( AcctStmtEntryTranCode nTranCode,
      bool fIsDebit )
    {
      m_nTranCode = nTranCode;
      m_fTranCodeSet = nTranCode != AcctStmtEntryTranCode.Unknown;
      m_aStmtLine.IsDebit = fIsDebit;
      _StoreLocalData();
      _Changed();
    }

    //-------------------------------------------------------------------------
    /// <summary>
    /// Gets and sets the full payee/payer name, kept in the two 27 character
    /// name parts (?32, ?33) of the statement line.
    /// </summary>
    //-------------------------------------------------------------------------
    internal string PayeePayerName
    {
      get
      {
        string sName1 = m_aStmtLine.PayeePayerName1;
        string sName2 = m_aStmtLine.PayeePayerName2;
        if ( sName2 == null ) return sName1;
        if ( sName1 == null ) return sName2;
        return sName1 + sName2;
      }
      set
      {
        string sName2 = null;
        if ( value != null && value.Length > 27 )
        {
          sName2 = value.Substring( 27 );
          value  = value.Substring( 0, 27 );
        }
        m_aStmtLine.PayeePayerName1 = value;
        m_aStmtLine.PayeePayerName2 = sName2;
        _Changed();
      }
    }

    //-------------------------------------------------------------------------
    internal string PayeePayerName1
    {
      get { return m_aStmtLine.PayeePayerName1; }
    }

    //-------------------------------------------------------------------------
    internal string PayeePayerAcctNo
    {
      get { return m_aStmtLine.PayeePayerAcctNo; }
      set { m_aStmtLine.PayeePayerAcctNo = value; _Changed(); }
    }

    //-------------------------------------------------------------------------
    internal string PayeePayerBankCode
    {
      get { return m_aStmtLine.PayeePayerBankCode; }
      set { m_aStmtLine.PayeePayerBankCode = value; _Changed(); }
    }

    //-------------------------------------------------------------------------
    /// <summary>
    /// Gets and sets the payment purpose lines (null if none).
    /// </summary>
    //-------------------------------------------------------------------------
    internal string[] PaymtPurpose
    {
      get { return m_aStmtLine.PaymtPurpose; }
      set { m_aStmtLine.PaymtPurpose = value; _Changed(); }
    }

    //-------------------------------------------------------------------------
    internal int PaymtPurposeLines
    {
      get
      {
        string[] vsPaymtPurpose = m_aStmtLine.PaymtPurpose;
        return ( vsPaymtPurpose == null ) ? 0 : vsPaymtPurpose.Length;
      }
    }

    //-------------------------------------------------------------------------
    /// <summary>
    /// Gets a payment purpose line, or null beyond the last one.
    /// </summary>
    //-------------------------------------------------------------------------
    internal string GetPaymtPurpose( int nIndex )
    {
      string[] vsPaymtPurpose = m_aStmtLine.PaymtPurpose;
      if ( vsPaymtPurpose == null || nIndex < 0 ||
        nIndex >= vsPaymtPurpose.Length )
      {
        return null;
      }
      return vsPaymtPurpose[nIndex];
    }

    //-------------------------------------------------------------------------
    /// <summary>
    /// Gets and sets the bank's posting text (?00).
    /// </summary>
    //-------------------------------------------------------------------------
    internal string EntryText
    {
      get { return m_aStmtLine.EntryText; }
      set { m_aStmtLine.EntryText = value; _Changed(); }
    }

    //-------------------------------------------------------------------------
    internal string Primanota
    {
      get { return m_aStmtLine.Primanota; }
      set { m_aStmtLine.Primanota = value; _Changed(); }
    }

    //-------------------------------------------------------------------------
    internal string Category
    {
      get { return m_sCategory; }
      set
      {
        if ( value != m_sCategory )
        {
          m_sCategory = value;
          _StoreLocalData();
          _Changed();
        }
      }
    }

    //-------------------------------------------------------------------------
    internal bool Unread
    {
      get { return ( m_nFlags & AcctStmtEntryFlags.Unread ) != 0; }
      set { _SetFlag( AcctStmtEntryFlags.Unread, value ); }
    }

    //-------------------------------------------------------------------------
    internal bool Collapsed
    {
      get { return ( m_nFlags & AcctStmtEntryFlags.Collapsed ) != 0; }
      set { _SetFlag( AcctStmtEntryFlags.Collapsed, value ); }
    }

    //-------------------------------------------------------------------------
    /// <summary>
    /// Tells whether both entries came from the same booking: same dates,
    /// amount, and the same texts where both have one (names and accounts may
    /// have been filled in locally, QIF and CSV carry no bank texts).
    /// Category and flags are not compared.
    /// </summary>
    //-------------------------------------------------------------------------
    internal bool IsOriginallyEqual( AcctStmtEntry aStmtEntry )
    {
      return this.EntryDate == aStmtEntry.EntryDate &&
        this.ValueDate == aStmtEntry.ValueDate &&
        this.DecValue == aStmtEntry.DecValue &&
        _Same( this.PayeePayerName, aStmtEntry.PayeePayerName ) &&
        _Same( this.PayeePayerAcctNo, aStmtEntry.PayeePayerAcctNo ) &&
        _Same( this.PayeePayerBankCode, aStmtEntry.PayeePayerBankCode ) &&
        _Same( this.EntryText, aStmtEntry.EntryText ) &&
        _Same( this.Primanota, aStmtEntry.Primanota ) &&
        _Same( _JoinPaymtPurpose( this.PaymtPurpose ),
          _JoinPaymtPurpose( aStmtEntry.PaymtPurpose ) );
    }

    //-------------------------------------------------------------------------
    /// <summary>
    /// Gets the two texts of the entry's list row: the label (payee/payer
    /// name, else the posting text, else the transaction text) and the memo
    /// (the payment purpose lines).
    /// </summary>
    //-------------------------------------------------------------------------
    internal void GetStmtText( out string sLabel, out string sMemo )
    {
      sLabel = Model.ToTitleCaps( this.PayeePayerName );
      if ( sLabel == null )
      {
        sLabel = Model.ToTitleCaps( this.EntryText );
      }
      if ( sLabel == null && m_nTranCode != AcctStmtEntryTranCode.Unknown )
      {
        sLabel = StmtEntryTranTexts[(int)m_nTranCode];
      }

      sMemo = _JoinPaymtPurpose( this.PaymtPurpose );
    }

    //-------------------------------------------------------------------------
    // Private
    //-------------------------------------------------------------------------

    private void _SetFlag( AcctStmtEntryFlags nFlag, bool fSet )
    {
      AcctStmtEntryFlags nFlags = fSet ? ( m_nFlags | nFlag ) : ( m_nFlags & ~nFlag );
      if ( nFlags != m_nFlags )
      {
        m_nFlags = nFlags;
        _StoreLocalData();
        _Changed();
      }
    }

    //-------------------------------------------------------------------------
    // Writes flags, transaction code and category into the supplementary
    // details of the statement line (see the class remarks).
    //-------------------------------------------------------------------------
    private void _StoreLocalData()
    {
      if ( m_nFlags == AcctStmtEntryFlags.None && !m_fTranCodeSet && m_sCategory == null )
      {
        m_aStmtLine.SupplementaryDetails = null;
        return;
      }
      char chTranCode = m_fTranCodeSet ? (char)( '0' + (int)m_nTranCode ) : '-';
      m_aStmtLine.SupplementaryDetails =
        (char)( '0' + (int)m_nFlags ) + chTranCode.ToString() + m_sCategory;
    }

    //-------------------------------------------------------------------------
    // A changed entry makes its statement dirty, so that it gets saved.
    //-------------------------------------------------------------------------
    private void _Changed()
    {
      if ( m_aParentStmtDay != null ) m_aParentStmtDay.EntryChanged();
    }

    //-------------------------------------------------------------------------
    // Derives the code of a bank booking from its reversal mark and posting
    // text. Remittance and Debit are only ever set locally.
    //-------------------------------------------------------------------------
    private static AcctStmtEntryTranCode _TranCodeFromLine( SwiftStatementLine aStmtLine )
    {
      string sText = aStmtLine.EntryText;
      if ( sText != null ) sText = sText.ToUpper();

      if ( aStmtLine.IsReversal || ( sText != null && sText.IndexOf( "EORD" ) >= 0 ) )
        return AcctStmtEntryTranCode.Reversal;
      if ( sText == null ) return AcctStmtEntryTranCode.Unknown;
      if ( sText.IndexOf( "DAUERAUFTRAG" ) >= 0 ) return AcctStmtEntryTranCode.StandingOrder;
      return AcctStmtEntryTranCode.Other;
    }

    //-------------------------------------------------------------------------
    private static bool _Same( string s1, string s2 )
    {
      return s1 == null || s2 == null || s1 == s2;
    }

    //-------------------------------------------------------------------------
    private static string _JoinPaymtPurpose( string[] vsPaymtPurpose )
    {
      if ( vsPaymtPurpose == null ) return null;

      StringBuilder sb = new StringBuilder();
      foreach ( string sLine in vsPaymtPurpose )
      {
        if ( sLine == null || sLine.Length == 0 ) continue;
        if ( sb.Length > 0 ) sb.Append( ' ' );
        sb.Append( sLine );
      }
      return ( sb.Length == 0 ) ? null : sb.ToString();
    }

    //-------------------------------------------------------------------------
    private SwiftStatementLine    m_aStmtLine;
    private AcctStmtDay           m_aParentStmtDay;
    private AcctStmtEntryFlags    m_nFlags;
    private AcctStmtEntryTranCode m_nTranCode;
    private bool                  m_fTranCodeSet;
    private string                m_sCategory;

    private static string[]       g_vsStmtEntryTranTexts;
  }
}
