using System;
using System.Collections;
using System.IO;

namespace Galvira.FinTS
{
	/// <summary>
	/// A folder of contacts, one file each. Enumerating loads every file with the folder's
	/// extension; a contact added here keeps saving itself to its file.
	/// </summary>
	public class FinContactFolder : IEnumerable
	{
		private string m_sPath;
		private string m_sExtension;

		public FinContactFolder(string sPath, string sExtension)
		{
			if (sPath == null || sExtension == null)
				throw new ArgumentNullException();

			m_sPath = sPath;
			m_sExtension = sExtension;
		}

		/// <summary>
		/// Stores the contact, in a new file of its own if it has none yet.
		/// </summary>
		public void Add(FinContact aContact)
		{
			if (aContact == null)
				throw new ArgumentNullException();

			Directory.CreateDirectory(m_sPath);
			if (aContact.Filename == null)
			{
				aContact.Filename = Path.Combine(Path.GetFullPath(m_sPath),
					Guid.NewGuid().ToString("N") + m_sExtension);
			}
			aContact.SaveAs(aContact.Filename);
		}

		/// <summary>
		/// Deletes the contact's file; the contact saves itself no longer.
		/// </summary>
		public void Remove(FinContact aContact)
		{
			if (aContact == null)
				throw new ArgumentNullException();

			if (aContact.Filename != null)
			{
				File.Delete(aContact.Filename);
				aContact.Filename = null;
			}
		}

		public IEnumerator GetEnumerator()
		{
			ArrayList vaContacts = new ArrayList();
			if (Directory.Exists(m_sPath))
			{
				string[] vsFiles = Directory.GetFiles(Path.GetFullPath(m_sPath), "*" + m_sExtension);
				Array.Sort(vsFiles);
				foreach (string sFile in vsFiles)
				{
					FinContact aContact = new FinContact();
					// A file that cannot be read is left out, so the other contacts still load.
					try
					{
						aContact.Load(sFile);
					}
					catch (Exception x)
					{
						FinMonitor.Singleton.Trace(null, "FinContactFolder: " + sFile + ": " + x.Message);
						continue;
					}
					aContact.Filename = sFile;
					vaContacts.Add(aContact);
				}
			}
			return vaContacts.GetEnumerator();
		}
	}
}
