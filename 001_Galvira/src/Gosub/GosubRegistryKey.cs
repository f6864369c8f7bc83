using System;
using System.Text;
using Microsoft.Win32;

namespace Galvira.Gosub
{
	/// <summary>
	/// A registry key over Microsoft.Win32.Registry (Mono keeps it in files). Values set as
	/// binary or credentials hold UTF-16 text, which QueryStringValue decodes.
	/// </summary>
	public class GosubRegistryKey : IDisposable
	{
		public static readonly RegistryKey HKEY_CURRENT_USER = Registry.CurrentUser;

		public enum Type
		{
			String,
			Binary,
			Credentials
		}

		private RegistryKey m_aKey;

		/// <summary>
		/// Opens the key writable; it must exist (see Create).
		/// </summary>
		public GosubRegistryKey(RegistryKey aRoot, string sPath)
		{
			m_aKey = aRoot.OpenSubKey(sPath, true);
			if (m_aKey == null)
			{
				throw new ArgumentException("Registry key not found: " + sPath);
			}
		}

		private GosubRegistryKey(RegistryKey aKey)
		{
			m_aKey = aKey;
		}

		/// <summary>
		/// Opens or creates the key; null on failure.
		/// </summary>
		public static GosubRegistryKey Create(RegistryKey aRoot, string sPath)
		{
			try
			{
				RegistryKey aKey = aRoot.CreateSubKey(sPath);
				return (aKey != null) ? new GosubRegistryKey(aKey) : null;
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// The value as text, null if there is none.
		/// </summary>
		public string QueryStringValue(string sName)
		{
			object aValue = m_aKey.GetValue(sName);
			byte[] vbValue = aValue as byte[];
			if (vbValue != null)
			{
				return Encoding.Unicode.GetString(vbValue).TrimEnd('\0');
			}
			return aValue as string;
		}

		public void SetValue(string sName, Type nType, byte[] vbData)
		{
			if (nType == Type.String)
			{
				m_aKey.SetValue(sName, Encoding.Unicode.GetString(vbData).TrimEnd('\0'), RegistryValueKind.String);
			}
			else
			{
				m_aKey.SetValue(sName, vbData, RegistryValueKind.Binary);
			}
		}

		/// <summary>
		/// Deletes the value; a missing value is no error.
		/// </summary>
		public void DeleteValue(string sName)
		{
			m_aKey.DeleteValue(sName, false);
		}

		public void Close()
		{
			if (m_aKey != null)
			{
				m_aKey.Close();
				m_aKey = null;
			}
		}

		public void Dispose()
		{
			Close();
		}
	}
}
