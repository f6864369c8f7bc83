// Stand-in for IICS.Certgate, the vendor SDK of the certgate microSD smart card, which exists only
// for the device. This machine has no such card: EnumerateCards finds none and everything that
// needs a card throws CertgateException (NoCard). Only the members the project calls.
using System;
using System.Text;

namespace IICS.Certgate
{
	/// <summary>
	/// Data objects of the card; INI, MEM, KEY and KEYPAIR take the slot (1 to 8) added.
	/// </summary>
	public enum CertgateTag
	{
		CARD_ID = 0x01,
		UserPin = 0x02,
		AdminPin = 0x03,
		INI = 0x100,
		MEM = 0x200,
		KEY = 0x300,
		KEYPAIR = 0x400
	}

	public enum CertgateFilter
	{
		ExactDrive
	}

	public enum CertgateResult
	{
		Success,
		AccessRejectedOneTry,
		AccessRejectedTwoTries,
		AccessRejectedThreeTries,
		AccessRejectedLifecycle,
		AccessRejectedCIEXB,
		NoCard
	}

	public class CertgateException : Exception
	{
		private CertgateResult m_nResult;

		public CertgateException(CertgateResult nResult) : base("Certgate: " + nResult)
		{
			m_nResult = nResult;
		}

		public CertgateResult Result
		{
			get { return m_nResult; }
		}
	}

	public class Certgate : IDisposable
	{
		public Version LibraryVersion
		{
			get { return new Version(0, 0); }
		}

		public int[] EnumerateCards()
		{
			return new int[0];
		}

		public void Open(int nCard)
		{
			throw new CertgateException(CertgateResult.NoCard);
		}

		public void Close()
		{
		}

		public void Dispose()
		{
			this.Close();
		}

		public static byte[] EncodePin(string sPin)
		{
			return Encoding.ASCII.GetBytes(sPin);
		}

		public byte[] Read(CertgateTag nTag)
		{
			throw new CertgateException(CertgateResult.NoCard);
		}

		public void Write(CertgateTag nTag, byte[] vbData)
		{
			throw new CertgateException(CertgateResult.NoCard);
		}

		public void Delete(CertgateTag nTag)
		{
			throw new CertgateException(CertgateResult.NoCard);
		}

		public CertgateResult Verify(CertgateTag nTag, string sPin)
		{
			throw new CertgateException(CertgateResult.NoCard);
		}

		public void Create(CertgateTag nTag, int nLength)
		{
			throw new CertgateException(CertgateResult.NoCard);
		}

		public byte[] Decrypt(CertgateTag nTag, byte[] vbData)
		{
			throw new CertgateException(CertgateResult.NoCard);
		}

		public int[] Find(CertgateTag nTag, CertgateFilter nFilter)
		{
			throw new CertgateException(CertgateResult.NoCard);
		}
	}
}
