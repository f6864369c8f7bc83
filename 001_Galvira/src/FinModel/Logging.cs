/*
 * Keeps timestamped text traces in one directory, one file per save, named by the local time to
 * the second and written and read as code page 1252 text. SaveTrace uses the newest-first list
 * from Traces to prune old files, so that with the new file at most MAXTRACEFILES remain.
 * LoadTrace and DeleteTrace rebuild the same file name from a timestamp that SaveTrace or Traces
 * returned. File errors are swallowed throughout, so callers get DateTime.MinValue, null or an
 * empty array instead of an exception.
 */
using System;
using System.Text;
using System.IO;
using System.Collections;
using System.Security.Cryptography;

namespace Galvira.FinModel
{
	//////////////////////////////////////////////////////////////////////
	// Logging

	internal class Logging
	{
		//////////////////////////////////////////////////////////////////
		// Traces

		private const int MAXTRACEFILES = 10;

		private Model				m_aParentModel;
		private string				m_sTracePath;

		/////////////////////////////////////////////////////////////////
		// Constructor

		internal Logging(Model aParentModel, string sLoggingPath)
		{
			m_aParentModel = aParentModel;
			m_sTracePath = sLoggingPath;
		}

		/////////////////////////////////////////////////////////////////

		internal DateTime SaveTrace(string sTrace)
		{
			// With tracing off nothing is pruned or written, and DateTime.MinValue is returned.
			if(!m_aParentModel.Options.LeaveTrace) return DateTime.MinValue;

			DateTime [] vOldTraces = this.Traces;
			// Traces is newest first, so deleting from index MAXTRACEFILES-1 upward keeps the nine
			// newest. For example, 12 traces lose indexes 11, 10 and 9, and the new file brings
			// the count to ten.
			for(int i = vOldTraces.Length - 1; i >= MAXTRACEFILES - 1; i--)
			{
				this.DeleteTrace(vOldTraces[i]);
			}

			DateTime tNow = DateTime.Now;
			string sFilename = this._MakeTraceFilename(tNow);

			try
			{
				// The file is overwritten, not appended to, so two saves within the same second
				// share one file.
				using(StreamWriter aFile = new StreamWriter(sFilename, false, g_aTraceEncoding))
				{
					aFile.Write(sTrace);
					aFile.Close();
				}
			}
			catch {}

			// The timestamp is returned whether or not the write succeeded.
			return tNow;
		}

		internal string LoadTrace(DateTime tTraceDateTime)
		{
			string sFilename = this._MakeTraceFilename(tTraceDateTime);

			// Stays null when the file is missing or unreadable.
			string sTrace = null;

			try
			{
				using(StreamReader aFile = new StreamReader(sFilename, g_aTraceEncoding))
				{
					sTrace = aFile.ReadToEnd();
					aFile.Close();
				}
			}
			catch {}

			return sTrace;
		}

		internal void DeleteTrace(DateTime tTraceDateTime)
		{
			string sFilename = this._MakeTraceFilename(tTraceDateTime);
			try {File.Delete(sFilename);} catch {}
		}

		/////////////////////////////////////////////////////////////////

		internal DateTime [] Traces
		{
			get 
			{
				string [] vFilenames = null;
				// A missing or unreadable directory yields an empty array.
				try {vFilenames = Directory.GetFiles(m_sTracePath, "*.txt");} 
				catch {return new DateTime[0];}
				
				ArrayList aTraceDateTimeList = new ArrayList(MAXTRACEFILES);

				for(int i = 0; i < vFilenames.Length; i++)
				{
					string sFilename = Path.GetFileNameWithoutExtension(vFilenames[i]);

					try
					{
						// Files whose names are not exactly a valid yyyyMMddHHmmss date throw here
						// and are skipped.
						DateTime tTraceDateTime = DateTime.ParseExact(sFilename, "yyyyMMddHHmmss", null);

						// Binary-search insertion keeps the list ascending, and the reversal below
						// turns it newest first, which SaveTrace relies on.
						int nIndex = aTraceDateTimeList.BinarySearch(tTraceDateTime);
						if(nIndex < 0) nIndex = ~nIndex;
						aTraceDateTimeList.Insert(nIndex, tTraceDateTime);
					}
					catch {}
				}

				aTraceDateTimeList.Reverse();
				return (DateTime [])aTraceDateTimeList.ToArray(typeof(DateTime));
			}
		}

		//////////////////////////////////////////////////////////////////
		// Private Methods

		private string _MakeTraceFilename(DateTime tTraceDateTime)
		{
			string sFilename = tTraceDateTime.ToString("yyyyMMddHHmmss") + ".txt";
			return Path.Combine(m_sTracePath, sFilename);
		}

		//////////////////////////////////////////////////////////////////
		// Class Data

		private static Encoding		g_aTraceEncoding = 
										Encoding.GetEncoding(1252);

		//////////////////////////////////////////////////////////////////
	}
}
