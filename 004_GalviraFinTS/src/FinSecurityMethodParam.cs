/*
 * Turns a HISHV segment into a list of pairs of security procedure code and version, and answers
 * whether a given pair is offered; FinSecurityProfile holds one checked pair.
 */
using System;
using System.Collections;


namespace Galvira.FinTS
{
    /// <summary>
    /// Instanz-Segment das die unterstützten Sicherheitsverfahren beschreibt
    /// </summary>
    public class FinSecurityMethodParam
    {
        private FinSegment              m_aHISHV;
        private FinSecurityProfile[]    m_vProfiles;

        /// <summary>
        /// Each element from 3 to 11 holds one procedure, with its code at sub-element 1 and its
        /// versions at sub-elements 2 to 10. The scan stops at the first element without a code,
        /// and within an element at the first version of 0, so code ABC with versions 3 and 5 gives
        /// the profiles (ABC, 3) and (ABC, 5). A code that is not 3 characters long, or a version
        /// above 999, makes FinSecurityProfile throw and the constructor fails.
        /// </summary>
        public FinSecurityMethodParam(FinSegment aHISHV)
        {
            if (aHISHV == null)
            {
                throw new ArgumentNullException();
            }
            if (aHISHV.Type != "HISHV")
            {
                throw new ArgumentException();
            }
            m_aHISHV = aHISHV;
            System.Collections.ArrayList vList = new ArrayList(10);
            // unterstützte Schlüsselverwaltungsverfahren
            for (int i = 3; i <= 11; i++)
            {
                string sSecurityProcCode = m_aHISHV.GetStringElement(i, 1);
                if (sSecurityProcCode == null)
                {
                    break;
                }
                // ZKA spezifiziert Version als numerisch
                for (int j = 2; j <= 10; j++)
                {
                    int iSecurityProcVersion = m_aHISHV.GetIntegerElement(i, j);
                    if (iSecurityProcVersion == 0)
                    {
                        break;
                    }
                    vList.Add(new FinSecurityProfile(sSecurityProcCode, iSecurityProcVersion));
                }
            }
            m_vProfiles = (FinSecurityProfile[])vList.ToArray(typeof(FinSecurityProfile));
        }

        public FinSegment HISHV
        {
            get
            {
                return m_aHISHV;
            }
        }

        public bool SecurityProfilesMixingAllowed
        {
            get
            {
                // Read from element 2, sub-element 1 of the segment on every access.
                return m_aHISHV.GetBoolElement(2, 1);
            }
        }

        public FinSecurityProfile[] SecurityProfiles
        {
            get
            {
                // Returns a copy of the array so callers cannot change the stored list; the
                // profile objects are shared, and they expose no setters.
                return (FinSecurityProfile[])m_vProfiles.Clone();
            }
        }

        /// <summary>
        /// Prüft ob das angegebene Niveau unterstützt wird
        /// </summary>
        /// <param name="sSecurityProcCode">3 stelliger Verfahrenscode</param>
        /// <param name="nSecurityProcVersion">Verfahrensversion</param>
        /// <returns></returns>
        public bool IsSupported(string sSecurityProcCode, int nSecurityProcVersion)
        {
            // The arguments are checked with the same rules as the FinSecurityProfile constructor,
            // so a query that could never match throws instead of returning false.
            if (sSecurityProcCode == null)
            {
                throw new System.ArgumentNullException();
            }
            if (sSecurityProcCode.Length != 3)
            {
                throw new System.ArgumentException();
            }

            if (nSecurityProcVersion < 0 || nSecurityProcVersion > 999)
            {
                throw new System.ArgumentOutOfRangeException();
            }

            // A linear search with ordinal string comparison; the first match returns, so
            // duplicate profiles make no difference.
            for (int i = 0; i < m_vProfiles.Length; i++)
            {
                FinSecurityProfile aProfile = (FinSecurityProfile)m_vProfiles[i];
                if (aProfile.SecurityProcCode == sSecurityProcCode && aProfile.SecurityProcVersion == nSecurityProcVersion)
                {
                    return true;
                }
            }
            return false;
        }
    }

    /// <summary>
    /// A read-only pair of a 3-character procedure code and a version from 0 to 999; invalid values
    /// throw when the object is built.
    /// </summary>
    public class FinSecurityProfile
    {
        private string  m_sSecure;
        private int     m_nProcVersion;

        public FinSecurityProfile(string sSecurityProcCode, int nSecurityProcVersion)
        {
            if (sSecurityProcCode == null)
            {
                throw new ArgumentNullException();
            }
            if (sSecurityProcCode.Length != 3)
            {
                throw new ArgumentException();
            }

            if (nSecurityProcVersion < 0 || nSecurityProcVersion > 999)
            {
                throw new ArgumentOutOfRangeException();
            }
            m_sSecure = sSecurityProcCode;
            m_nProcVersion = nSecurityProcVersion;
        }

        /// <summary>
        /// 3-stelliger Sicherheitsprozedur-Code
        /// </summary>
        public string SecurityProcCode
        {
            get
            {
                return m_sSecure;
            }
        }

        /// <summary>
        /// 3-stellige Sicherheitsversion
        /// </summary>
        public int SecurityProcVersion
        {
            get
            {
                return m_nProcVersion;
            }
        }
    }
}
