/*
 * Wraps a transport stream so FinTS messages go out and come in base64-coded. The output side
 * gathers the raw bytes and writes them encoded as one block on Flush. The input side decodes the
 * incoming text group by group as it is read. Both wrappers derive from a stream base that refuses
 * every operation, and each one enables only its own direction.
 */
using System;
using System.IO;
using System.Text;

namespace Galvira.FinTS
{
	/// <summary>
	/// The "MIM" filter of FinTS over HTTPS: messages travel base64-coded.
	/// </summary>
	public class FinFilterBase64 : IFinFilter
	{
		public Stream OutputFilter(Stream aStream)
		{
			return new _EncodeStream(aStream);
		}

		public Stream InputFilter(Stream aStream)
		{
			return new _DecodeStream(aStream);
		}

		/// <summary>
		/// Collects what is written and sends it coded on Flush, the end of a message.
		/// </summary>
		private sealed class _EncodeStream : _FilterStream
		{
			private MemoryStream m_aBuffer = new MemoryStream();

			public _EncodeStream(Stream aStream) : base(aStream) { }

			public override bool CanWrite { get { return true; } }

			public override void Write(byte[] vbBuffer, int nOffset, int nCount)
			{
				// Nothing reaches the transport yet; the bytes accumulate until Flush.
				m_aBuffer.Write(vbBuffer, nOffset, nCount);
			}

			public override void Flush()
			{
				// GetBuffer may be longer than the data, so only the first Length bytes are
				// encoded.
				byte[] vb = Encoding.ASCII.GetBytes(Convert.ToBase64String(m_aBuffer.GetBuffer(), 0, (int)m_aBuffer.Length));
				m_aStream.Write(vb, 0, vb.Length);
				m_aStream.Flush();
				// Emptying the buffer lets the next message start fresh on the same wrapper.
				m_aBuffer.SetLength(0);
			}
		}

		/// <summary>
		/// Decodes four characters at a time, so it reads no further than the message needs;
		/// line breaks and other white space are skipped.
		/// </summary>
		private sealed class _DecodeStream : _FilterStream
		{
			private byte[] m_vbDecoded = new byte[0];
			private int m_nDecoded;

			public _DecodeStream(Stream aStream) : base(aStream) { }

			public override bool CanRead { get { return true; } }

			public override int Read(byte[] vbBuffer, int nOffset, int nCount)
			{
				// Refills only once every decoded byte has been handed out; the empty starting
				// array makes the first call refill.
				if (m_nDecoded == m_vbDecoded.Length)
				{
					char[] vch = new char[4];
					int n = 0;
					while (n < 4)
					{
						int b = m_aStream.ReadByte();
						if (b < 0)
						{
							// End of input between groups is a normal end of stream; inside a
							// group it means the data was cut short.
							if (n == 0)
								return 0;
							throw new FormatException("Truncated base64 data.");
						}
						if (!char.IsWhiteSpace((char)b))
							vch[n++] = (char)b;
					}
					m_vbDecoded = Convert.FromBase64CharArray(vch, 0, 4);
					m_nDecoded = 0;
				}

				// A call returns at most one group, three bytes or fewer with padding, so callers
				// must loop to read more.
				int nCopy = Math.Min(nCount, m_vbDecoded.Length - m_nDecoded);
				Buffer.BlockCopy(m_vbDecoded, m_nDecoded, vbBuffer, nOffset, nCopy);
				m_nDecoded += nCopy;
				return nCopy;
			}
		}

		private abstract class _FilterStream : Stream
		{
			protected Stream m_aStream;

			protected _FilterStream(Stream aStream)
			{
				if (aStream == null)
					throw new ArgumentNullException();
				m_aStream = aStream;
			}

			public override bool CanRead { get { return false; } }
			public override bool CanSeek { get { return false; } }
			public override bool CanWrite { get { return false; } }
			public override long Length { get { throw new NotSupportedException(); } }
			public override long Position
			{
				get { throw new NotSupportedException(); }
				set { throw new NotSupportedException(); }
			}
			public override void Flush() { }
			public override int Read(byte[] vbBuffer, int nOffset, int nCount) { throw new NotSupportedException(); }
			public override void Write(byte[] vbBuffer, int nOffset, int nCount) { throw new NotSupportedException(); }
			public override long Seek(long nOffset, SeekOrigin nOrigin) { throw new NotSupportedException(); }
			public override void SetLength(long nLength) { throw new NotSupportedException(); }
		}
	}
}
