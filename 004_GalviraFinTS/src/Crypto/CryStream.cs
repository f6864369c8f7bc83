using System;
using System.IO;
using System.Security.Cryptography;

namespace Galvira.Crypto
{
	////////////////////////////////////////////////////////////////////////

	/// <summary>
	/// Writes 3DES-CBC (IV 0) with ANSI X9.23 padding (zeros and a count byte 1..8). Flush does
	/// not pad; the first Close pads, writes the last block and closes the inner stream.
	/// </summary>
	public class CryOutputStream : Stream
	{
		// private member variables
		private CryptoStream m_aStream;
		private bool m_fClosed;

		////////////////

		public CryOutputStream(Stream aStream, byte[] vbKey)
		{
			if (aStream == null || vbKey == null)
				throw new ArgumentNullException();
			m_aStream = new CryptoStream(aStream, CryStream._CreateTransform(vbKey, true), CryptoStreamMode.Write);
		}

		public override bool CanRead { get { return false; } }
		public override bool CanSeek { get { return false; } }
		public override bool CanWrite { get { return !m_fClosed; } }
		public override long Length { get { throw new NotSupportedException(); } }
		public override long Position
		{
			get { throw new NotSupportedException(); }
			set { throw new NotSupportedException(); }
		}

		public override void Write(byte[] vbBuffer, int nOffset, int nCount)
		{
			if (m_fClosed)
				throw new ObjectDisposedException("CryOutputStream");
			m_aStream.Write(vbBuffer, nOffset, nCount);
		}

		public override void Flush()
		{
			// a partial block stays buffered until Close
		}

		public override int Read(byte[] vbBuffer, int nOffset, int nCount) { throw new NotSupportedException(); }
		public override long Seek(long nOffset, SeekOrigin nOrigin) { throw new NotSupportedException(); }
		public override void SetLength(long nLength) { throw new NotSupportedException(); }

		protected override void Dispose(bool fDisposing)
		{
			if (fDisposing && !m_fClosed)
			{
				m_fClosed = true;
				m_aStream.Close();
			}
			base.Dispose(fDisposing);
		}
	}

	////////////////////////////////////////////////////////////////////////

	/// <summary>
	/// Reads what CryOutputStream wrote, without the padding.
	/// </summary>
	public class CryInputStream : Stream
	{
		// private member variables
		private CryptoStream m_aStream;
		private bool m_fClosed;

		////////////////

		public CryInputStream(Stream aStream, byte[] vbKey)
		{
			if (aStream == null || vbKey == null)
				throw new ArgumentNullException();
			m_aStream = new CryptoStream(aStream, CryStream._CreateTransform(vbKey, false), CryptoStreamMode.Read);
		}

		public override bool CanRead { get { return !m_fClosed; } }
		public override bool CanSeek { get { return false; } }
		public override bool CanWrite { get { return false; } }
		public override long Length { get { throw new NotSupportedException(); } }
		public override long Position
		{
			get { throw new NotSupportedException(); }
			set { throw new NotSupportedException(); }
		}

		public override int Read(byte[] vbBuffer, int nOffset, int nCount)
		{
			if (m_fClosed)
				throw new ObjectDisposedException("CryInputStream");
			return m_aStream.Read(vbBuffer, nOffset, nCount);
		}

		public override void Flush() { }
		public override void Write(byte[] vbBuffer, int nOffset, int nCount) { throw new NotSupportedException(); }
		public override long Seek(long nOffset, SeekOrigin nOrigin) { throw new NotSupportedException(); }
		public override void SetLength(long nLength) { throw new NotSupportedException(); }

		protected override void Dispose(bool fDisposing)
		{
			if (fDisposing && !m_fClosed)
			{
				m_fClosed = true;
				m_aStream.Close();
			}
			base.Dispose(fDisposing);
		}
	}

	////////////////////////////////////////////////////////////////////////

	internal static class CryStream
	{
		internal static ICryptoTransform _CreateTransform(byte[] vbKey, bool fEncrypt)
		{
			TripleDES aDes = TripleDES.Create();
			aDes.Mode = CipherMode.CBC;
			aDes.Padding = PaddingMode.ANSIX923;
			byte[] vbIV = new byte[8];
			return fEncrypt ? aDes.CreateEncryptor(vbKey, vbIV) : aDes.CreateDecryptor(vbKey, vbIV);
		}
	}
}
