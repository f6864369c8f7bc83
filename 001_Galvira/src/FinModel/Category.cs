using System;
using System.Xml;

namespace Galvira.FinModel
{
    // ==================================================================================
    //! ------- internal Category --------------------------------------------
    /// <summary>
    /// Represents a bank account category (entry class). Entry categories are hierarchical
    /// colon-separated strings. A category is of type income or expense.
    /// </summary>
    internal class Category: IComparable
    {
        // ---- constants ------------------------------------------------
        internal const char SeparatorChar = ':';
        internal const char AbbrevChar    = '-';
        internal static string ExpenseName;
        internal static string IncomeName;
        internal static string SubCategoryName;

        static Category()
        {
            // These texts are read once per process, so a language change later is not reflected.
            ExpenseName     = Txt.Get("Category_Expense");
            IncomeName      = Txt.Get("Category_Income");
            SubCategoryName = Txt.Get("Category_SubCategory");
        }

        // ---- interface ------------------------------------------------
        /// <summary>
        /// All the categories to which the Category objects belongs.
        /// </summary>
        internal Categories Categories
        {
            get { return m_aCategories; }
            set { m_aCategories = value; }
        }

        /// <summary>
        /// Complete, possibly hierarchical name ("X:Y:Z").
        /// </summary>
        internal string FullName
        {
            get { return m_sFullName; }
            set
            {
                if (value != m_sFullName)
                {
                    m_sFullName = value;
                    _UpdateSubInfo();
                    _SetDirty();
                }
            }
        }

        /// <summary>
        /// Name part only (full name minus hierarchical prefix).
        /// </summary>
        internal string Name
        {
            // This works because m_nLastSubIndex is -1 when there is no separator, so Substring(0)
            // returns the whole name.
            get { return m_sFullName.Substring(m_nLastSubIndex + 1); }
            set
            {
                // m_nLastSubIndex and m_nSubCount remain valid here because the new name part is
                // not scanned for separators.
                if (value != m_sFullName.Substring(m_nLastSubIndex + 1))
                {
                    if (m_nSubCount > 0) // sub category
                    {
                        m_sFullName = m_sFullName.Substring(0, m_nLastSubIndex + 1) + value;
                    }
                    else
                    {
                        m_sFullName = value;
                    }
                    m_sAbbrevName = null;
                    _SetDirty();
                }
            }
        }

        /// <summary>
        /// Like FullName, but abbreviated (one dash '-' per hierarchy level instead of
        /// 'parent:').
        /// </summary>
        internal string AbbrevName
        {
            get
            {
                if (m_sAbbrevName == null)
                {
                    if (m_nSubCount > 0) // sub category:
                    {
                        // Use leading dash(es) instead of "parent:name" (name only)
                        m_sAbbrevName = (new string(AbbrevChar, m_nSubCount))
                            + m_sFullName.Substring(m_nLastSubIndex + 1);
                    }
                    else
                    {
                        m_sAbbrevName = m_sFullName;
                    }
                }
                return m_sAbbrevName;
            }
        }

        /// <summary>
        /// This is a convenience function to allow convenient renaming of
        /// sub-categories, but it does not handle other issues such as creation
        /// of the parent category or renaming of other sub-categories.
        /// </summary>
        internal void SetName(Category aParentCategory, string sName)
        {
            if (aParentCategory != null)
            {
                FullName = aParentCategory.FullName + Category.SeparatorChar + sName;
            }
            else
            {
                FullName = sName;
            }
        }

        /// <summary>
        /// Income (true) or expense (false) category type.
        /// </summary>
        internal bool Income
        {
            get { return m_fIncome; }
            set
            {
                if (value != m_fIncome)
                {
                    m_fIncome = value;
                    _SetDirty();
                }
            }
        }

        /// <summary>
        /// 'I' for income, 'E' for expense.
        /// </summary>
        internal char Type
        {
            get { return m_fIncome ? 'I' : 'E'; }
            // Any character other than 'I', including lowercase 'i', means expense.
            set { Income = value == 'I'; }
        }

        /// <summary>
        /// "Income" or "Expense", useful for UI.
        /// </summary>
        internal string TypeName
        {
            get { return m_fIncome ? IncomeName : ExpenseName; }
        }

        /// <summary>
        /// Returns true if this category is a sub-category of another, false
        /// otherwise.
        /// </summary>
        internal bool IsSubCategory
        {
            get { return m_nSubCount > 0; }
        }

        /// <summary>
        /// Returns the full name of the parent category. Returns null if
        /// this category does not have a parent.
        /// </summary>
        internal string Parent
        {
            get
            {
                return (m_nSubCount == 0) ? null : m_sFullName.Substring(0, m_nLastSubIndex);
            }
        }

        /// <summary>
        /// Returns true if this category is a sub-category of the specified parent category
        /// or one of its sub-categories.
        /// </summary>
        internal bool IsSubCategoryOf(Category aParentCategory)
        {
            // Appending the separator stops "Car" from matching "Carpet". Deeper levels also
            // match.
            return m_sFullName.StartsWith(aParentCategory.FullName + Category.SeparatorChar);
        }

        /// <summary>
        /// Returns a new Category with the same name and type.
        /// </summary>
        internal Category Clone()
        {
            Category aClone = new Category();
            aClone.m_sFullName   = m_sFullName;
            aClone.m_fIncome     = m_fIncome;
            aClone.m_nLastSubIndex = m_nLastSubIndex;
            aClone.m_nSubCount   = m_nSubCount;
            // The clone has no owning Categories, so changes to it mark nothing dirty.
            aClone.m_sAbbrevName = m_sAbbrevName;
            return aClone;
        }


        // ---- XML ------------------------------------------------------
        /// <summary>
        /// Reads XML data from the current element into a newly constructed Category object.
        /// </summary>
        internal static Category ReadCategoryXml(XmlReader aXmlReader)
        {
            Category aCategory = new Category();
            aXmlReader.ReadStartElement();
            aCategory.FullName = aXmlReader.ReadElementString("FullName");
            // An empty Type element makes [0] throw, and that exception is not caught by the
            // ArgumentException handler in OnMergeXml.
            aCategory.Type     = aXmlReader.ReadElementString("Type")[0];
            aXmlReader.ReadEndElement();
            return aCategory;
        }

        /// <summary>
        /// Converts the category into XML text fomat.
        /// </summary>
        internal void WriteCategoryXml(XmlWriter aXmlWriter)
        {
            aXmlWriter.WriteStartElement("Category");
            aXmlWriter.WriteElementString("FullName", FullName);
            aXmlWriter.WriteElementString("Type",     Type.ToString());
            aXmlWriter.WriteEndElement();
        }


        // ---- IComparable ----------------------------------------------
        /// <summary>
        /// Implements the IComparable interface to allow sorting by full name
        /// (case-insensitive).
        /// </summary>
        int IComparable.CompareTo(object aObject)
        {
            // Sorting places "A" before "A:x", and every key must be a string FullName. A null
            // name sorts first.
            return String.Compare(m_sFullName, ((Category) aObject).m_sFullName, true);
        }


        // ---- System.Object --------------------------------------------
        public override string ToString()
        {
            return AbbrevName;
        }


        // ---- implementation -------------------------------------------
        private void _UpdateSubInfo()
        {
            // This also clears the cached abbreviation, since the level count may have changed.
            m_nLastSubIndex = -1;
            m_nSubCount = 0;
            m_sAbbrevName = null;
            for (int i = 0; i < m_sFullName.Length; ++i)
            {
                if (m_sFullName[i] == Category.SeparatorChar)
                {
                    m_nLastSubIndex = i;
                    ++m_nSubCount;
                }
            }
        }

        private void _SetDirty()
        {
            if (m_aCategories != null)
            {
                m_aCategories.IsDirty = true;
            }
        }

        // ---- member data ----------------------------------------------
        private Categories m_aCategories;
        private string  m_sFullName;
        private bool    m_fIncome;
        private int     m_nLastSubIndex; // index of last occurence of Separator char
        private int     m_nSubCount;     // number of sub categories in full name
        private string  m_sAbbrevName;

    } // class Category
}
