using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Media;
using System.Windows.Forms;

namespace Galvira.Gosub
{
	public enum GosubShellFolder
	{
		Personal,
		ApplicationData
	}

	/// <summary>
	/// Help, the system fonts and the special folders.
	/// </summary>
	public static class GosubShell
	{
		private static Font g_aRegularFont = new Font("Tahoma", 9F, FontStyle.Regular);
		private static Font g_aSmallRegularFont = new Font("Tahoma", 8F, FontStyle.Regular);

		public static Font RegularFont
		{
			get { return g_aRegularFont; }
		}

		public static Font SmallRegularFont
		{
			get { return g_aSmallRegularFont; }
		}

		/// <summary>
		/// Opens "file.htm#anchor" from the program folder in the desktop's browser; a missing
		/// file or browser is ignored.
		/// </summary>
		public static void ShowHelp(string sHelpLink)
		{
			try
			{
				int nAnchor = sHelpLink.IndexOf('#');
				string sFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, nAnchor < 0 ? sHelpLink : sHelpLink.Substring(0, nAnchor));
				if (!File.Exists(sFile))
				{
					return;
				}
				string sUri = new Uri(sFile).AbsoluteUri + (nAnchor < 0 ? "" : sHelpLink.Substring(nAnchor));
				Process.Start(Environment.OSVersion.Platform == PlatformID.Unix ? "xdg-open" : sUri, Environment.OSVersion.Platform == PlatformID.Unix ? sUri : "");
			}
			catch
			{
			}
		}

		public static string GetSpecialFolderPath(GosubShellFolder nFolder)
		{
			return Environment.GetFolderPath(nFolder == GosubShellFolder.Personal ?
				Environment.SpecialFolder.Personal : Environment.SpecialFolder.ApplicationData);
		}
	}

	/// <summary>
	/// The on-screen keyboard; there is none on the desktop.
	/// </summary>
	public static class GosubSIP
	{
		public static void Hide()
		{
		}
	}

	/// <summary>
	/// Sounds; without a sound device nothing plays and nothing fails.
	/// </summary>
	public static class GosubSound
	{
		/// <summary>
		/// The device's sound settings; bit value 4 means program sounds are on.
		/// </summary>
		public static int Mute
		{
			get { return 4; }
		}

		public static void PlaySound(string sFileName)
		{
			try
			{
				using (SoundPlayer aPlayer = new SoundPlayer(sFileName))
				{
					aPlayer.Play();
				}
			}
			catch
			{
			}
		}

		public static void DefaultBeep()
		{
			try
			{
				SystemSounds.Beep.Play();
			}
			catch
			{
			}
		}
	}

	/// <summary>
	/// The edit menu of the form's text fields, with the labels the program sets.
	/// </summary>
	public static class GosubEditMenu
	{
		public static string UndoText = "Undo";
		public static string CutText = "Cut";
		public static string CopyText = "Copy";
		public static string PasteText = "Paste";
		public static string ClearText = "Clear";
		public static string SelectAllText = "Select All";

		internal static ContextMenu Create(TextBoxBase aTextBox)
		{
			ContextMenu aMenu = new ContextMenu();
			EventHandler aFill = delegate
			{
				bool fEditable = !aTextBox.ReadOnly;
				aMenu.MenuItems.Clear();
				aMenu.MenuItems.Add(UndoText, delegate { aTextBox.Undo(); }).Enabled = fEditable && aTextBox.CanUndo;
				aMenu.MenuItems.Add("-");
				aMenu.MenuItems.Add(CutText, delegate { aTextBox.Cut(); }).Enabled = fEditable;
				aMenu.MenuItems.Add(CopyText, delegate { aTextBox.Copy(); });
				aMenu.MenuItems.Add(PasteText, delegate { aTextBox.Paste(); }).Enabled = fEditable;
				aMenu.MenuItems.Add(ClearText, delegate { aTextBox.SelectedText = ""; }).Enabled = fEditable;
				aMenu.MenuItems.Add("-");
				aMenu.MenuItems.Add(SelectAllText, delegate { aTextBox.SelectAll(); });
			};
			// Filled now and again on each popup, so the labels and states are current.
			aFill(aMenu, EventArgs.Empty);
			aMenu.Popup += aFill;
			return aMenu;
		}
	}

	/// <summary>
	/// A colour as hue (degrees), saturation and value (0-100).
	/// </summary>
	public class GosubColorHSB
	{
		private float m_fHue;

		public byte Saturation;
		public byte Value;

		public static GosubColorHSB FromRgb(Color tColor)
		{
			GosubColorHSB aHSB = new GosubColorHSB();
			int nMax = Math.Max(tColor.R, Math.Max(tColor.G, tColor.B));
			int nMin = Math.Min(tColor.R, Math.Min(tColor.G, tColor.B));
			aHSB.m_fHue = tColor.GetHue();
			aHSB.Saturation = (byte)(nMax == 0 ? 0 : Math.Round(100.0 * (nMax - nMin) / nMax));
			aHSB.Value = (byte)Math.Round(100.0 * nMax / 255);
			return aHSB;
		}

		public Color ToRgb()
		{
			double dS = Saturation / 100.0;
			double dV = Value / 100.0 * 255;
			double dSector = m_fHue / 60.0;
			int nSector = (int)Math.Floor(dSector) % 6;
			double dF = dSector - Math.Floor(dSector);
			int nP = (int)Math.Round(dV * (1 - dS));
			int nQ = (int)Math.Round(dV * (1 - dS * dF));
			int nT = (int)Math.Round(dV * (1 - dS * (1 - dF)));
			int nV = (int)Math.Round(dV);
			switch (nSector)
			{
				case 0: return Color.FromArgb(nV, nT, nP);
				case 1: return Color.FromArgb(nQ, nV, nP);
				case 2: return Color.FromArgb(nP, nV, nT);
				case 3: return Color.FromArgb(nP, nQ, nV);
				case 4: return Color.FromArgb(nT, nP, nV);
			}
			return Color.FromArgb(nV, nP, nQ);
		}
	}
}
