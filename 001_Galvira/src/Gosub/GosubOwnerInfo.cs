using System;
using System.Text;
using Microsoft.Win32;

namespace Galvira.Gosub
{
	/// <summary>
	/// The device owner's record as the device keeps it: the binary value "Owner" under
	/// HKCU\ControlPanel\Owner, fixed UTF-16 fields (name at byte 0, 72 bytes; e-mail at byte
	/// 564, 74 bytes). Name and Email are null when unset.
	/// </summary>
	public class GosubOwnerInfo
	{
		public string Name;
		public string Email;

		/// <summary>
		/// False when there is no owner record.
		/// </summary>
		public bool Read()
		{
			Name = null;
			Email = null;
			try
			{
				using (RegistryKey aKey = Registry.CurrentUser.OpenSubKey(@"ControlPanel\Owner"))
				{
					byte[] vbOwner = (aKey != null) ? aKey.GetValue("Owner") as byte[] : null;
					if (vbOwner == null)
					{
						return false;
					}
					Name = _GetField(vbOwner, 0, 72);
					Email = _GetField(vbOwner, 564, 74);
					return true;
				}
			}
			catch
			{
				return false;
			}
		}

		private static string _GetField(byte[] vbOwner, int nOffset, int nLength)
		{
			nLength = Math.Min(nLength, vbOwner.Length - nOffset) & ~1;
			if (nLength <= 0)
			{
				return null;
			}
			string sField = Encoding.Unicode.GetString(vbOwner, nOffset, nLength);
			int nEnd = sField.IndexOf('\0');
			if (nEnd >= 0)
			{
				sField = sField.Substring(0, nEnd);
			}
			return (sField.Length > 0) ? sField : null;
		}
	}
}
