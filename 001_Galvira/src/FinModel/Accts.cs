/*
 * Holds the accounts found as XML files in one directory, sorted by account name without regard to
 * case. Each account's files share an IBAN-based name with the extensions .xml, .mt940, .paymts
 * and .sto. The constructor scans the directory at once, and AddAcct, UpdateAcct and DeleteAcct
 * keep the list and the files in step. Lookups by IBAN, name or account number are linear scans,
 * while the sorted order is used only for binary-search insertion, which also rejects duplicate
 * names.
 */
using System;
using System.Collections;
using System.IO;

using Galvira.Swift;

namespace Galvira.FinModel
{
    /// <summary>
    /// A list of accounts.
    /// </summary>
    internal class Accts
    {
        private Model     m_aModel;
        private string    m_sAcctsPath;
        /// <summary>
        /// Accounts in case-insensitive AcctName order, maintained by _InsertAcct.
        /// </summary>
        private ArrayList m_vAccts;

        /// <summary>
        /// Loads immediately; Directory.GetFiles throws if the path does not exist.
        /// </summary>
        internal Accts( Model aModel, string sAcctsPath )
        {
            m_aModel = aModel;
            m_sAcctsPath = sAcctsPath;
            m_vAccts = new ArrayList();
            UpdateAccts();
        }
        
        internal string AcctsPath
        {
            get { return m_sAcctsPath; }
        }
        
        internal int Count
        {
            get { return m_vAccts.Count; }
        }

        /// <summary>
        /// Returns the live list itself, so callers inserting into it bypass the name order.
        /// </summary>
        internal IList AcctsList
        {
            get { return m_vAccts; }
        }

        internal Acct GetAcct( int nIndex )
        {
            return (Acct)m_vAccts[ nIndex ];
        }
        
        internal Acct GetAcctByIBAN( SwiftIBAN aIBAN )
        {
            return _FindAcctByIBAN( aIBAN );
        }

        internal Acct GetAcctByName( string sName )
        {
            return _FindAcctByName( sName );
        }

        internal Acct GetAcctByAcctNo(
            string sCountryCode,
            string sAcctNo,
            string sBankCode
            )
        {
            return _FindAcctByAcctNo( sCountryCode, sAcctNo, sBankCode );
        }

        internal int GetAcctIndex( Acct aAcct )
        {
            return m_vAccts.IndexOf( aAcct );
        }

        /// <summary>
        /// Returns -1 if the IBAN is already present or another account has the same name, ignoring
        /// case. Otherwise it returns the sorted index, saves the account's XML, and sets the
        /// statement, payment and standing-order file names without writing those files.
        /// </summary>
        internal int AddAcct( Acct aAcct )
        {
            Acct aDupAcct = _FindAcctByIBAN( aAcct.IBAN );
            if ( aDupAcct != null )
            {
                return -1;
            }

            int nIndex = _InsertAcct( aAcct );
            if ( nIndex >= 0 )
            {
                string sFilenameBase = Path.Combine(
                    m_sAcctsPath,
                    aAcct.IBAN.IBAN
                    );
                
                string sFilename = sFilenameBase + ".xml";
                aAcct.SaveAs( sFilename );

                string sStmtFilename = sFilenameBase + ".mt940";
                aAcct.StmtFilename = sStmtFilename;

                string sPaymtsFilename = sFilenameBase + ".paymts";
                aAcct.PaymtsFilename = sPaymtsFilename;
                
                string sStosFilename = sFilenameBase + ".sto";
                aAcct.StosFilename = sStosFilename;
            }
            
            return nIndex;
        }

        /// <summary>
        /// Removes the account from the list and deletes its four files; each delete is tried on
        /// its own, so one failure does not stop the others.
        /// </summary>
        internal void DeleteAcct( Acct aAcct )
        {
            m_vAccts.Remove( aAcct );

            string sFilename = aAcct.Filename;
            try
            {
                File.Delete( sFilename );
            }
            catch
            {
                // Don't care.
            }

            string sStmtFilename = aAcct.StmtFilename;
            try
            {
                File.Delete( sStmtFilename );
            }
            catch
            {
                // Don't care.
            }

            string sPaymtsFilename = aAcct.PaymtsFilename;
            try
            {
                File.Delete( sPaymtsFilename );
            }
            catch
            {
                // Don't care.
            }
            
            string sStosFilename = aAcct.StosFilename;
            try
            {
                File.Delete( sStosFilename );
            }
            catch
            {
                // Don't care.
            }
        }

        /// <summary>
        /// A changed IBAN changes the expected XML path, so the files are moved to the new base
        /// name; otherwise the account is saved in place. The account is then removed and
        /// reinserted, since its name may have changed. If another account now has that name, -1 is
        /// returned and the account stays out of the list.
        /// </summary>
        internal int UpdateAcct( Acct aAcct )
        {
            string sFilename = Path.Combine( m_sAcctsPath, aAcct.IBAN.IBAN + ".xml" );

            if ( aAcct.Filename != sFilename )
            {
                File.Delete( aAcct.Filename );
                aAcct.SaveAs( sFilename );
                
                // Each old path must be read and deleted before its file name property is
                // reassigned, or the old file would be left behind.
                File.Delete( aAcct.Stmt.Filename );
                string sStmtFilename = Path.Combine( m_sAcctsPath, aAcct.IBAN.IBAN + ".mt940" );
                aAcct.StmtFilename = sStmtFilename;
                aAcct.Stmt.SaveAs( sStmtFilename );

                File.Delete( aAcct.Paymts.Filename );
                string sPaymtsFilename = Path.Combine( m_sAcctsPath, aAcct.IBAN.IBAN + ".paymts" );
                aAcct.PaymtsFilename = sPaymtsFilename;
                aAcct.Paymts.SaveAs( sPaymtsFilename );

                File.Delete( aAcct.Stos.Filename );
                string sStosFilename = Path.Combine( m_sAcctsPath, aAcct.IBAN.IBAN + ".sto" );
                aAcct.StosFilename = sStosFilename;
                aAcct.Stos.SaveAs( sStosFilename );
            }
            else
            {
                aAcct.Save();
            }

            m_vAccts.Remove( aAcct );

            int nIndex = _InsertAcct( aAcct );
            return nIndex;
        }

        /// <summary>
        /// Loads every *.xml file whose base name is a valid IBAN and is not already listed; files
        /// that fail to load are skipped. Accounts whose files have disappeared are never removed,
        /// and an account whose name duplicates an existing one is silently not added.
        /// </summary>
        internal void UpdateAccts()
        {
            string[] vFilenames = Directory.GetFiles( m_sAcctsPath, "*.xml" );
            foreach ( string sFilename in vFilenames )
            {
                string sIBAN = Path.GetFileNameWithoutExtension( sFilename );
                if ( SwiftIBAN.IsValid( sIBAN ) )
                {
                    SwiftIBAN aIBAN = new SwiftIBAN( sIBAN );
                    Acct aAcct = _FindAcctByIBAN( aIBAN );
                    if ( aAcct == null )
                    {
                        aAcct = new Acct( m_aModel );
                        if ( aAcct.Load( sFilename ) )
                        {
                            aAcct.StmtFilename = Path.Combine( m_sAcctsPath, sIBAN + ".mt940" );
                            aAcct.PaymtsFilename = Path.Combine( m_sAcctsPath, sIBAN + ".paymts" );
                            aAcct.StosFilename = Path.Combine( m_sAcctsPath, sIBAN + ".sto" );
                            _InsertAcct( aAcct );
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Purges statements in list order and stops at the first Purge that returns false, leaving
        /// later accounts unpurged.
        /// </summary>
        internal void PurgeAllAccts()
        {
            for ( int n = 0; n < m_vAccts.Count; n++ )
            {
                Acct aAcct = (Acct)m_vAccts[ n ];
                if ( !aAcct.Stmt.Purge() )
                {
                    break;
                }
            }
        }
        
        /// <summary>
        /// Sums balances of accounts whose currency string equals sCurrency exactly; returns 0 when
        /// none match.
        /// </summary>
        internal decimal TotalAmount( string sCurrency )
        {
            decimal nAmount = 0;
            
            foreach ( Acct aAcct in m_vAccts )
            {
                if ( aAcct.Currency == sCurrency )
                {
                    nAmount += aAcct.BalanceAmount;
                }
            }

            return nAmount;
        }
        
        private class AcctNameComparer : IComparer
        {
            int IComparer.Compare( object x, object y )
            {
                Acct xAcct = (Acct)x;
                Acct yAcct = (Acct)y;
                return String.Compare( xAcct.AcctName, yAcct.AcctName, true );
            }
        }
        private static AcctNameComparer g_aComparer = new AcctNameComparer();
        
        /// <summary>
        /// A non-negative BinarySearch result means an account with the same name exists, so -1 is
        /// returned. Otherwise the complement is the insertion point. Example: [Alpha, Gamma] with
        /// "beta" gives ~1, so it is inserted at 1.
        /// </summary>
        private int _InsertAcct( Acct aAcct )
        {
            int nIndex = _FindAcct( aAcct );
            if ( nIndex >= 0 )
            {
                return -1;
            }
            nIndex = ~nIndex;
            m_vAccts.Insert( nIndex, aAcct );
            return nIndex;
        }

        private int _FindAcct( Acct aAcct )
        {
            return m_vAccts.BinarySearch( 0, m_vAccts.Count, aAcct, g_aComparer );
        }

        private Acct _FindAcctByIBAN( SwiftIBAN aIBAN )
        {
            for ( int n = 0; n < m_vAccts.Count; n++ )
            {
                Acct aAcct = (Acct)m_vAccts[ n ];
                if ( aAcct.IBAN == aIBAN )
                {
                    return aAcct;
                }
            }
            return null;
        }

        /// <summary>
        /// Exact, case-sensitive comparison, unlike the case-insensitive order used for sorting and
        /// duplicate checks.
        /// </summary>
        private Acct _FindAcctByName( string sName )
        {
            for ( int n = 0; n < m_vAccts.Count; n++ )
            {
                Acct aAcct = (Acct)m_vAccts[ n ];
                if ( aAcct.AcctName == sName )
                {
                    return aAcct;
                }
            }
            return null;
        }

        /// <summary>
        /// Country and bank codes must match exactly, while account numbers are compared through
        /// Model.SameAcctNo.
        /// </summary>
        private Acct _FindAcctByAcctNo(
            string sCountryCode,
            string sAcctNo,
            string sBankCode
            )
        {
            for ( int n = 0; n < m_vAccts.Count; n++ )
            {
                Acct aAcct = (Acct)m_vAccts[ n ];
                if ( ( aAcct.CountryCode == sCountryCode )
                &&   ( aAcct.BankCode == sBankCode ) 
                &&   Model.SameAcctNo( aAcct.AcctNo, sAcctNo ) )
                {
                    return aAcct;
                }
            }
            return null;
        }
    }
}
