using System;
using System.Text;

namespace Galvira.SmartCard
{
	/// <summary>
	/// Conversion between byte arrays and hexadecimal strings (two upper-case digits a byte).
	/// </summary>
	public static class CardHex
	{
		private const string HexDigits = "0123456789ABCDEF";

		public static string FromByteArray(byte[] vbData)
		{
			return FromByteArray(vbData, 0, vbData.Length);
		}

		public static string FromByteArray(byte[] vbData, int nOffset, int nLength)
		{
			StringBuilder aBuilder = new StringBuilder(nLength * 2);

			for (int nPos = nOffset; nPos < nOffset + nLength; nPos++)
			{
				aBuilder.Append(HexDigits[vbData[nPos] >> 4]);
				aBuilder.Append(HexDigits[vbData[nPos] & 0x0F]);
			}
			return aBuilder.ToString();
		}

		/// <summary>
		/// Decodes a hexadecimal string of even length.
		/// </summary>
		public static byte[] ToByteArray(string sHex)
		{
			byte[] vbData = new byte[sHex.Length / 2];

			ToByteArray(sHex, vbData, 0);
			return vbData;
		}

		/// <summary>
		/// Decodes a hexadecimal string of even length into an existing array.
		/// </summary>
		public static void ToByteArray(string sHex, byte[] vbData, int nOffset)
		{
			if ((sHex.Length & 1) != 0)
			{
				throw new FormatException();
			}
			for (int nPos = 0; nPos < sHex.Length; nPos += 2)
			{
				vbData[nOffset + nPos / 2] = (byte)((_Nibble(sHex[nPos]) << 4) | _Nibble(sHex[nPos + 1]));
			}
		}

		/// <summary>
		/// Returns true if the string is not null and consists of hexadecimal digits only.
		/// </summary>
		public static bool IsHex(string sHex)
		{
			if (sHex == null)
			{
				return false;
			}
			foreach (char c in sHex)
			{
				if (HexDigits.IndexOf(char.ToUpperInvariant(c)) < 0)
				{
					return false;
				}
			}
			return true;
		}

		private static int _Nibble(char c)
		{
			int n = HexDigits.IndexOf(char.ToUpperInvariant(c));

			if (n < 0)
			{
				throw new FormatException();
			}
			return n;
		}
	}
}
