using System;
using System.Collections;

namespace Galvira.Swift
{
	////////////////////////////////////////////////////////////////////////

	/// <summary>
	/// Text broken into lines of limited length, packed into one element of n x 35 characters
	/// (the form of DTAZV text fields).
	/// </summary>
	public class SwiftTextLines
	{
		private ArrayList m_vsLines = new ArrayList();
		private int m_nLineLength = 35;

		public SwiftTextLines()
		{
		}

		public int Count
		{
			get { return m_vsLines.Count; }
		}

		public void Clear()
		{
			m_vsLines.Clear();
		}

		public void AddLine(string sLine)
		{
			m_vsLines.Add(sLine);
		}

		/// <summary>
		/// Splits sText at sSeparator and each part into lines of at most nLineLength characters,
		/// with fWordWrap at the last blank that fits. A null text adds nothing.
		/// </summary>
		public void AddText(string sText, string sSeparator, int nLineLength, bool fWordWrap)
		{
			if (sText == null)
				return;
			m_nLineLength = nLineLength;
			foreach (string sPart in sText.Split(new string[] { sSeparator }, StringSplitOptions.None))
			{
				string sRest = sPart;
				while (sRest.Length > nLineLength)
				{
					int nCut = fWordWrap ? sRest.LastIndexOf(' ', nLineLength) : -1;
					if (nCut <= 0)
						nCut = nLineLength;
					m_vsLines.Add(sRest.Substring(0, nCut));
					sRest = fWordWrap ? sRest.Substring(nCut).TrimStart(' ') : sRest.Substring(nCut);
				}
				m_vsLines.Add(sRest);
			}
		}

		/// <summary>
		/// All lines in one string, every line but the last padded with blanks to the line length.
		/// </summary>
		public string Pack()
		{
			string sPacked = "";
			for (int i = 0; i < m_vsLines.Count; i++)
			{
				string sLine = (string)m_vsLines[i];
				sPacked += (i < m_vsLines.Count - 1) ? sLine.PadRight(m_nLineLength) : sLine;
			}
			return sPacked;
		}
	}
}
