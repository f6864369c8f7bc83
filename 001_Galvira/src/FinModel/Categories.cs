using System;
using System.Collections;
using System.Xml;

namespace Galvira.FinModel
{
    // ==================================================================================
    //! --------‑ internal Categories ---------------------------------------------
    /// <summary>
    /// The collection of Category objects for the entire Model. Expense and income
    /// categories are kept in two separate lists, each sorted by the full category
    /// name, so that sub-categories follow their parent category. The sorted lists
    /// allow binary search using the IComparable implementation of Category.
    /// </summary>
    internal class Categories: Persist
    {
        // ---- interface ------------------------------------------------
        /// <summary>
        /// Constructs a new Categories instance for the specified model.
        /// </summary>
        internal Categories(Model aParentModel): base(aParentModel, false)
        {
            m_aParentModel      = aParentModel;
            m_vExpenseCategories   = new ArrayList();
            m_vIncomeCategories = new ArrayList();
        }

        /// <summary>
        /// Returns an IList containing all expense categories.
        /// </summary>
        internal IList ExpenseCategories
        {
            get { return m_vExpenseCategories; }
        }

        /// <summary>
        /// Returns the number of expense categories.
        /// </summary>
        internal int ExpenseCategoriesCount
        {
            get { return m_vExpenseCategories.Count; }
        }

        /// <summary>
        /// Returns an IList containing all income categories.
        /// </summary>
        internal IList IncomeCategories
        {
            get { return m_vIncomeCategories; }
        }

        /// <summary>
        /// Returns the number of income categories.
        /// </summary>
        internal int IncomeCategoriesCount
        {
            get { return m_vIncomeCategories.Count; }
        }

        /// <summary>
        /// Returns the total number of categories (income and expense).
        /// </summary>
        internal int Count
        {
            get { return m_vExpenseCategories.Count + m_vIncomeCategories.Count; }
        }

        /// <summary>
        /// Returns the category at the specified index.
        /// </summary>
        internal Category this[int nIndex]
        {
            get
            {
                if (nIndex >= m_vExpenseCategories.Count)
                {
                    return (Category) m_vIncomeCategories[nIndex - m_vExpenseCategories.Count];
                }
                return (Category) m_vExpenseCategories[nIndex];
            }
        }

        /// <summary>
        /// Adds a new category. If the category is new, inserts it in its respective
        /// sorted position after any preceeding parent categories, if required.
        /// </summary>
        /// <returns>The index of the new category</returns>
        internal int AddCategory(Category aCategory)
        {
            int nIndex = _InsertCategory(aCategory);
            IsDirty = true;
            return nIndex;
        }

        /// <summary>
        /// Inserts a new category. Only creates a new category if it
        /// does not already exist.
        /// </summary>
        /// <returns>true if a new category was added, false if
        /// not because the category already existed.</returns>
        internal bool ImportCategory(Category aCategory)
        {
            // This is a lookup by name and type only, so an existing category is never replaced.
            ArrayList vCategories = aCategory.Income ? m_vIncomeCategories : m_vExpenseCategories;
            int nIndex = _FindCategory(vCategories, aCategory);
            if (nIndex >= 0)
            {
                return false; // already exists
            }
            _InsertCategory(aCategory);
            IsDirty = true;
            return true;
        }

        /// <summary>
        /// Finds and removes a category with the specified name and type.
        /// If the category has sub-categories, the sub-categories are also deleted.
        /// </summary>
        internal void DeleteCategory(Category aCategory)
        {
            ArrayList vCategories = aCategory.Income ? m_vIncomeCategories : m_vExpenseCategories;
            int nIndex = _FindCategory(vCategories, aCategory);
            if (nIndex >= 0)
            {
                vCategories.RemoveAt(nIndex);
                // The list is sorted by full name, so sub-categories come right after their
                // parent. Removal stops at the first entry that is not a descendant.
                while (nIndex < vCategories.Count)
                {
                    Category aSubCategory = (Category) vCategories[nIndex];
                    if (!aSubCategory.IsSubCategoryOf(aCategory))
                    {
                        break;
                    }
                    vCategories.RemoveAt(nIndex);
                }
                IsDirty = true;
            }
        }

        /// <summary>
        /// Deletes all categories.
        /// </summary>
        internal void DeleteAll()
        {
            m_vIncomeCategories.Clear();
            m_vExpenseCategories.Clear();
            IsDirty = true;
        }

        /// <summary>
        /// Finds a category matching the full category name and type. Returns the
        /// index of the matching category in the combined view.
        /// (Binary search used.)
        /// </summary>
        internal int FindCategory(Category aCategory)
        {
            ArrayList vCategories = aCategory.Income ? m_vIncomeCategories : m_vExpenseCategories;
            int nIndex = _FindCategory(vCategories, aCategory);
            if (aCategory.Income)
            {
                // If the category is not found, nIndex is negative and adding the expense count
                // makes the result meaningless, so callers must check membership first.
                return nIndex + m_vExpenseCategories.Count; // index in combined view
            }
            return nIndex;
        }

        /// <summary>
        /// Finds an income category matching the specified full category name.
        /// Returns the index of the matching income category, or a negative number
        /// if not found. (Binary search used.)
        /// </summary>
        internal int FindIncomeCategory(string sFullName)
        {
            Category aCategory = new Category();
            aCategory.FullName = sFullName;
            aCategory.Income   = true;
            int nIndex = _FindCategory(m_vIncomeCategories, aCategory);
            return nIndex;
        }

        /// <summary>
        /// Finds an expense category matching the specified full category name.
        /// Returns the index of the matching expense category, or a negative number
        /// if not found. (Binary search used.)
        /// </summary>

        internal int FindExpenseCategory(string sFullName)
        {
            Category aCategory = new Category();
            aCategory.FullName = sFullName;
            aCategory.Income   = false;
            int nIndex = _FindCategory(m_vExpenseCategories, aCategory);
            return nIndex;
        }

        // ---- Persist implementation -----------------------------------------
        protected override bool OnReadXml(XmlReader aXmlReader)
        {
            // Reading replaces everything, while merging adds to the existing lists.
            m_vExpenseCategories.Clear();
            m_vIncomeCategories.Clear();
            int nAccepted, nRejected;
            return OnMergeXml(aXmlReader, false, out nAccepted, out nRejected);
        }

        protected override bool OnMergeXml(XmlReader aXmlReader, bool fAddDuplicates,
            out int nAccepted, out int nRejected)
        {
            nAccepted = 0;
            nRejected = 0;
            try
            {
                aXmlReader.ReadStartElement("Categories");
                if (!aXmlReader.EOF)
                {
                    while (aXmlReader.IsStartElement("Category"))
                    {
                        Category aCategory = Category.ReadCategoryXml(aXmlReader);
                        // Duplicates in the file are silently ignored by _InsertCategory but still
                        // counted as accepted. fAddDuplicates is not used.
                        _InsertCategory(aCategory);
                        ++nAccepted;
                    }
                    aXmlReader.ReadEndElement();
                }
            }
            catch (ArgumentException aEx)
            {
                // ArgumentException is rethrown as XmlException so that callers see a single
                // failure type for bad data.
                throw new XmlException(null, aEx);
            }
            return true;
        }

        protected override void OnWriteXml(XmlWriter aXmlWriter)
        {
            aXmlWriter.WriteStartElement("Categories");
            foreach (Category aCategory in m_vExpenseCategories)
            {
                aCategory.WriteCategoryXml(aXmlWriter);
            }
            foreach (Category aCategory in m_vIncomeCategories)
            {
                aCategory.WriteCategoryXml(aXmlWriter);
            }
            aXmlWriter.WriteEndElement();
        }

        // ---- implementation -------------------------------------------

        // Calculates the correct index of aCategory and inserts it into
        // the appropriate category list (or return the existing index)
        private int _InsertCategory(Category aCategory)
        {
            ArrayList vCategories = aCategory.Income ? m_vIncomeCategories : m_vExpenseCategories;
            // The parent is created first and recursively, so every level of "A:B:C" exists before
            // "A:B:C" itself is inserted.
            if (aCategory.IsSubCategory)
            {
                // Add missing parent categories
                Category aParentCategory = new Category();
                aParentCategory.FullName = aCategory.Parent;
                aParentCategory.Income   = aCategory.Income;
                _InsertCategory(aParentCategory);
            }
            int nFound = _FindCategory(vCategories, aCategory);
            if (nFound < 0) // not found
            {
                // A negative BinarySearch result is the complement of the insertion point, and ~
                // turns it back into that point.
                nFound = ~nFound; // bitwise complement of index
                vCategories.Insert(nFound, aCategory);
                aCategory.Categories = this;
            }
            if (aCategory.Income) // return index in combined view
            {
                return nFound + m_vExpenseCategories.Count;
            }
            return nFound;
        }

        // Binary searches the given category list using the IComparable
        // implementation of Category.
        private int _FindCategory(ArrayList vCategories, Category aCategory)
        {
            // Passing a null comparer makes BinarySearch use Category's IComparable, which
            // compares case-insensitively, so "Food" and "food" count as the same category.
            return vCategories.BinarySearch(0, vCategories.Count, aCategory, null);
        }


        // ---- member data ----------------------------------------------
        private Model     m_aParentModel;
        private ArrayList m_vExpenseCategories;
        private ArrayList m_vIncomeCategories;

    } // Categories
}
