using System.IO;

namespace Galvira.LanteNo
{
	/// <summary>
	/// The WelcomeDataPath class represents a single directory that contains
    /// BrinoFen data files on a device.
	/// </summary>
	internal class WelcomeDataPath
	{
        /// <summary>
        /// The logical name of this data path.
        /// </summary>
        private string m_sName;

        /// <summary>
        /// The directory path of this data path.
        /// </summary>
        private string m_sPath;

		/// <summary>
		/// Leaves both name and path null until they are set. With a null path, Exists returns
		/// false and IsWritable returns false.
		/// </summary>
		internal WelcomeDataPath()
		{
		}

        internal WelcomeDataPath(string sName, string sPath)
        {
            m_sName = sName;
            m_sPath = sPath;
        }

        /// <summary>
        /// Gets or sets the logical name of this data path.
        /// </summary>
        internal string Name
        {
            get { return m_sName; }
            set { m_sName = value; }
        }

        /// <summary>
        /// Gets or sets the directory path of this data path.
        /// </summary>
        internal string Path
        {
            get { return m_sPath; }
            set { m_sPath = value; }
        }

        /// <summary>
        /// Checks if the current directory path exists. If it does, it is assumed that
        /// it contains or can contain BrinoFen data files.
        /// </summary>
        internal bool Exists
        {
            // Only tests whether the directory exists, not whether it can be written to.
            get { return Directory.Exists(m_sPath); }
        }

        /// <summary>
        /// Checks if the current directory path exists and is writable. If this is the case,
        /// it is assumed that it contains or can contain BrinoFen data files.
        /// </summary>
        internal bool IsWritable
        {
            get 
            { 
                bool bWritable;

                try
                {
                    // Creates the directory if it is missing, so reading this property can change
                    // the file system. If the directory already exists this call does nothing.
                    Directory.CreateDirectory(m_sPath);

                    // A file named "WriteTest" that is already in the directory is overwritten and
                    // then deleted by this check.
                    string sPath = System.IO.Path.Combine(m_sPath, "WriteTest");
                    FileStream aStream = File.Create(sPath);
                    aStream.Close();
                    File.Delete(sPath);

                    bWritable = true;
                }
                catch
                {
                    bWritable = false;
                }

                return bWritable; 
            }
        }
	}
}
