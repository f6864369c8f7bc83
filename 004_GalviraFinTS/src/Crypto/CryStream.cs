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
	public class CryOutputStream : CryStream
	{
		public CryOutputStream(Stream aStream, byte[] vbKey) : base(aStream, vbKey, CryptoStreamMode.Write)
		{
		}

		public override void Write(byte[] vbBuffer, int nOffset, int nCount)
		{
			_Inner().Write(vbBuffer, nOffset, nCount);
		}
	}

	////////////////////////////////////////////////////////////////////////

	/// <summary>
	/// Reads what CryOutputStream wrote, without the padding.
	/// </summary>
	public class CryInputStream : CryStream
	{
		public CryInputStream(Stream aStream, byte[] vbKey) : base(aStream, vbKey, CryptoStreamMode.Read)
		{
		}

		public override int Read(byte[] vbBuffer, int nOffset, int nCount)
		{
			return _Inner().Read(vbBuffer, nOffset, nCount);
		}
	}

	////////////////////////////////////////////////////////////////////////

	/// <summary>
	/// What both directions share: the 3DES transform, one direction only, no seeking, and a
	/// Close that closes the inner stream once.
	/// </summary>
	public abstract class CryStream : Stream
	{
		// private member variables
		private CryptoStream m_aStream;
		private CryptoStreamMode m_nMode;
		private bool m_fClosed;

		////////////////

		protected CryStream(Stream aStream, byte[] vbKey, CryptoStreamMode nMode)
		{
			if (aStream == null || vbKey == null)
				throw new ArgumentNullException();
			TripleDES aDes = TripleDES.Create();
			aDes.Mode = CipherMode.CBC;
			aDes.Padding = PaddingMode.ANSIX923;
			byte[] vbIV = new byte[8];
			ICryptoTransform aTransform = nMode == CryptoStreamMode.Write ? aDes.CreateEncryptor(vbKey, vbIV) : aDes.CreateDecryptor(vbKey, vbIV);
			m_aStream = new CryptoStream(aStream, aTransform, nMode);
			m_nMode = nMode;
		}

		public override bool CanRead { get { return !m_fClosed && m_nMode == CryptoStreamMode.Read; } }
		public override bool CanSeek { get { return false; } }
		public override bool CanWrite { get { return !m_fClosed && m_nMode == CryptoStreamMode.Write; } }
		public override long Length { get { throw new NotSupportedException(); } }
		public override long Position
		{
			get { throw new NotSupportedException(); }
			set { throw new NotSupportedException(); }
		}

		public override void Flush()
		{
			// a partial block stays buffered until Close
		}

		public override int Read(byte[] vbBuffer, int nOffset, int nCount) { throw new NotSupportedException(); }
		public override void Write(byte[] vbBuffer, int nOffset, int nCount) { throw new NotSupportedException(); }
		public override long Seek(long nOffset, SeekOrigin nOrigin) { throw new NotSupportedException(); }
		public override void SetLength(long nLength) { throw new NotSupportedException(); }

		protected CryptoStream _Inner()
		{
			if (m_fClosed)
				throw new ObjectDisposedException(GetType().Name);
			return m_aStream;
		}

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
}
