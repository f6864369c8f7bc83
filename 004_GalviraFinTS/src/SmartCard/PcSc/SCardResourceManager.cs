using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Text;

namespace Galvira.SmartCard.PcSc
{
	/// <summary>
	/// A context of the system's PC/SC resource manager (winscard.dll; under Mono on Linux
	/// mapped to libpcsclite.so.1 by GalviraFinTS.dll.config).
	/// </summary>
	/// <remarks>
	/// pcsclite declares DWORD and LONG as C long, which is 64 bits wide on 64-bit Linux, while
	/// winscard's DWORD and LONG are always 32 bits; so there is one set of imports for each.
	/// Without the library the methods throw DllNotFoundException.
	/// </remarks>
	public class SCardResourceManager : IDisposable
	{
		private const int SCARD_S_SUCCESS = 0;

		private static readonly bool g_fPcscLite = Environment.OSVersion.Platform == PlatformID.Unix || Environment.OSVersion.Platform == PlatformID.MacOSX;

		private IntPtr m_hContext;
		private bool m_fContext;

		/// <summary>
		/// Establishes the context.
		/// </summary>
		/// <returns>True on success; false if the resource manager is not available.</returns>
		public bool EstablishContext(SCardContextScope nScope)
		{
			IntPtr hContext;
			int nResult;

			this.ReleaseContext();
			if (g_fPcscLite)
			{
				nResult = _Result(PcscLite.SCardEstablishContext((IntPtr)(int)nScope, IntPtr.Zero, IntPtr.Zero, out hContext));
			}
			else
			{
				nResult = WinSCard.SCardEstablishContext((int)nScope, IntPtr.Zero, IntPtr.Zero, out hContext);
			}
			if (nResult != SCARD_S_SUCCESS)
			{
				return false;
			}
			m_hContext = hContext;
			m_fContext = true;
			return true;
		}

		/// <summary>
		/// Adds the names of all readers to the list; adds none if there is no reader or the
		/// context fails.
		/// </summary>
		public void ListReaders(ArrayList vReaders)
		{
			if (!m_fContext)
			{
				throw new InvalidOperationException();
			}

			byte[] vbReaders = null;
			int nLength = 0;

			// The first call gets the length of the multi-string, the second one fills it.
			for (int nCall = 0; nCall < 2; nCall++)
			{
				int nResult;

				if (g_fPcscLite)
				{
					IntPtr nLongLength = (IntPtr)nLength;

					nResult = _Result(PcscLite.SCardListReaders(m_hContext, null, vbReaders, ref nLongLength));
					nLength = (int)nLongLength;
				}
				else
				{
					nResult = WinSCard.SCardListReaders(m_hContext, null, vbReaders, ref nLength);
				}
				if (nResult != SCARD_S_SUCCESS || nLength <= 0)
				{
					return;
				}
				if (vbReaders == null)
				{
					vbReaders = new byte[nLength];
				}
			}

			foreach (string sReader in Encoding.Default.GetString(vbReaders, 0, nLength).Split('\0'))
			{
				if (sReader.Length > 0)
				{
					vReaders.Add(sReader);
				}
			}
		}

		/// <summary>
		/// Releases the context; cards still connected through it are disconnected.
		/// </summary>
		public void ReleaseContext()
		{
			if (!m_fContext)
			{
				return;
			}
			m_fContext = false;
			if (g_fPcscLite)
			{
				PcscLite.SCardReleaseContext(m_hContext);
			}
			else
			{
				WinSCard.SCardReleaseContext(m_hContext);
			}
		}

		public void Dispose()
		{
			this.ReleaseContext();
		}

		internal bool Connect(string sReader, SCardAccessMode nMode, SCardProtocolIdentifiers nProtocols, out IntPtr hCard, out int nActiveProtocol)
		{
			int nResult;

			if (!m_fContext)
			{
				throw new InvalidOperationException();
			}
			if (g_fPcscLite)
			{
				IntPtr nLongProtocol;

				nResult = _Result(PcscLite.SCardConnect(m_hContext, sReader, (IntPtr)(int)nMode, (IntPtr)(int)nProtocols, out hCard, out nLongProtocol));
				nActiveProtocol = (int)nLongProtocol;
			}
			else
			{
				nResult = WinSCard.SCardConnect(m_hContext, sReader, (int)nMode, (int)nProtocols, out hCard, out nActiveProtocol);
			}
			return nResult == SCARD_S_SUCCESS;
		}

		/// <summary>
		/// Sends a command APDU and receives the response.
		/// </summary>
		/// <returns>The number of bytes received, or -1 on failure.</returns>
		internal int Transmit(IntPtr hCard, int nProtocol, byte[] vbSend, byte[] vbReceive)
		{
			int nResult;
			int nLength;

			if (g_fPcscLite)
			{
				// SCARD_IO_REQUEST: dwProtocol, cbPciLength.
				IntPtr[] vnSendPci = new IntPtr[] { (IntPtr)nProtocol, (IntPtr)(2 * IntPtr.Size) };
				IntPtr nLongLength = (IntPtr)vbReceive.Length;

				nResult = _Result(PcscLite.SCardTransmit(hCard, vnSendPci, vbSend, (IntPtr)vbSend.Length, IntPtr.Zero, vbReceive, ref nLongLength));
				nLength = (int)nLongLength;
			}
			else
			{
				int[] vnSendPci = new int[] { nProtocol, 8 };

				nLength = vbReceive.Length;
				nResult = WinSCard.SCardTransmit(hCard, vnSendPci, vbSend, vbSend.Length, IntPtr.Zero, vbReceive, ref nLength);
			}
			return nResult == SCARD_S_SUCCESS ? nLength : -1;
		}

		internal void Disconnect(IntPtr hCard, SCardDisposition nDisposition)
		{
			if (g_fPcscLite)
			{
				PcscLite.SCardDisconnect(hCard, (IntPtr)(int)nDisposition);
			}
			else
			{
				WinSCard.SCardDisconnect(hCard, (int)nDisposition);
			}
		}

		/// <summary>
		/// A pcsclite LONG result as the 32-bit code that winscard returns.
		/// </summary>
		private static int _Result(IntPtr nResult)
		{
			return unchecked((int)nResult.ToInt64());
		}

		/// <summary>
		/// winscard.dll on Windows: DWORD and LONG are 32 bits, handles pointer-sized.
		/// </summary>
		private static class WinSCard
		{
			[DllImport("winscard.dll")]
			public static extern int SCardEstablishContext(int dwScope, IntPtr pvReserved1, IntPtr pvReserved2, out IntPtr phContext);

			[DllImport("winscard.dll")]
			public static extern int SCardReleaseContext(IntPtr hContext);

			[DllImport("winscard.dll", EntryPoint = "SCardListReadersA", CharSet = CharSet.Ansi, ExactSpelling = true)]
			public static extern int SCardListReaders(IntPtr hContext, string mszGroups, [Out] byte[] mszReaders, ref int pcchReaders);

			[DllImport("winscard.dll", EntryPoint = "SCardConnectA", CharSet = CharSet.Ansi, ExactSpelling = true)]
			public static extern int SCardConnect(IntPtr hContext, string szReader, int dwShareMode, int dwPreferredProtocols, out IntPtr phCard, out int pdwActiveProtocol);

			[DllImport("winscard.dll")]
			public static extern int SCardTransmit(IntPtr hCard, int[] pioSendPci, byte[] pbSendBuffer, int cbSendLength, IntPtr pioRecvPci, [Out] byte[] pbRecvBuffer, ref int pcbRecvLength);

			[DllImport("winscard.dll")]
			public static extern int SCardDisconnect(IntPtr hCard, int dwDisposition);
		}

		/// <summary>
		/// pcsclite (through the dllmap): DWORD, LONG and the handles are all C long.
		/// </summary>
		private static class PcscLite
		{
			[DllImport("winscard.dll")]
			public static extern IntPtr SCardEstablishContext(IntPtr dwScope, IntPtr pvReserved1, IntPtr pvReserved2, out IntPtr phContext);

			[DllImport("winscard.dll")]
			public static extern IntPtr SCardReleaseContext(IntPtr hContext);

			[DllImport("winscard.dll", CharSet = CharSet.Ansi, ExactSpelling = true)]
			public static extern IntPtr SCardListReaders(IntPtr hContext, string mszGroups, [Out] byte[] mszReaders, ref IntPtr pcchReaders);

			[DllImport("winscard.dll", CharSet = CharSet.Ansi, ExactSpelling = true)]
			public static extern IntPtr SCardConnect(IntPtr hContext, string szReader, IntPtr dwShareMode, IntPtr dwPreferredProtocols, out IntPtr phCard, out IntPtr pdwActiveProtocol);

			[DllImport("winscard.dll")]
			public static extern IntPtr SCardTransmit(IntPtr hCard, IntPtr[] pioSendPci, byte[] pbSendBuffer, IntPtr cbSendLength, IntPtr pioRecvPci, [Out] byte[] pbRecvBuffer, ref IntPtr pcbRecvLength);

			[DllImport("winscard.dll")]
			public static extern IntPtr SCardDisconnect(IntPtr hCard, IntPtr dwDisposition);
		}
	}
}
