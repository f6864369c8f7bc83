using System;
using System.IO;


namespace Galvira.FinTS
{
	/// <summary>
	/// The bytes of exactly one segment in wire syntax, from the segment type up to and including the closing '\''.
	/// </summary>
	public class FinSegmentBuffer : FinByteBuffer
	{
		public FinSegmentBuffer()
		{
		}


		public FinSegmentBuffer(byte[] vbBytes, int nOffset, int nLength)
			: base(vbBytes, nOffset, nLength)
		{
		}


		/// <summary>
		/// The segment type from the head, e.g. "HNHBK", read without parsing the segment.
		/// </summary>
		public string SegmentType
		{
			get
			{
				byte[] vb = this.Bytes;
				int i0 = this.Offset;
				int n = 0;
				while (n < this.Length && vb[i0 + n] != (byte) ':' && vb[i0 + n] != (byte) '+' && vb[i0 + n] != (byte) '\'')
					n++;
				char[] vc = new char[n];
				for (int i = 0; i < n; i++)
					vc[i] = (char) vb[i0 + i];
				return new string(vc);
			}
		}


		/// <summary>
		/// The segment as ISO-8859-1 text, as the trace shows it.
		/// </summary>
		public override string ToString()
		{
			char[] vc = new char[this.Length];
			for (int i = 0; i < vc.Length; i++)
				vc[i] = (char) this.Bytes[this.Offset + i];
			return new string(vc);
		}


		/// <summary>
		/// Reads one segment from the stream, byte by byte, and stops right after its closing '\'', so that a
		/// network stream can stay open for the next one.  Escapes ('?') and binary data (@n@) are honoured.
		/// </summary>
		/// <param name="nMaxLength">The most bytes the segment may take.</param>
		/// <param name="fSkipWhitespace">Skip blanks and line breaks before the segment (files, HTTP bodies).</param>
		/// <returns>The segment, or null if the stream ends before it starts.</returns>
		/// <exception cref="FinParseException">The stream ends inside the segment, or the segment is too long.</exception>
		public static FinSegmentBuffer Read(Stream aStream, int nMaxLength, bool fSkipWhitespace)
		{
			if (aStream == null)
				throw new ArgumentNullException();

			int b = aStream.ReadByte();
			while (fSkipWhitespace && (b == ' ' || b == '\t' || b == '\r' || b == '\n'))
				b = aStream.ReadByte();
			if (b < 0)
				return null;

			FinSegmentBuffer aBuffer = new FinSegmentBuffer();
			bool fElementStart = false;
			while (true)
			{
				if (b < 0)
					throw new FinParseException(FinParseExceptionCode.BadSegment, "Data ends inside a segment.");
				if (aBuffer.Length >= nMaxLength)
					throw new FinParseException(FinParseExceptionCode.SegmentTooLong, "Segment is longer than allowed.");
				aBuffer.AppendByte((byte) b);

				if (b == '\'')
					return aBuffer;

				if (b == '?')
				{
					b = aStream.ReadByte();
					fElementStart = false;
					continue;
				}
				if (b == '@' && fElementStart)
				{
					// "@n@": read the length, then the n bytes in one go.
					int nLen = 0;
					int nDigits = 0;
					while ((b = aStream.ReadByte()) >= '0' && b <= '9' && ++nDigits <= 9)
					{
						aBuffer.AppendByte((byte) b);
						nLen = nLen * 10 + (b - '0');
					}
					if (b != '@' || nDigits == 0 || aBuffer.Length + 1 + nLen > nMaxLength)
						throw new FinParseException(FinParseExceptionCode.BadBinaryData, "Bad length of binary data.");
					aBuffer.AppendByte((byte) b);
					if (aBuffer.AppendByteStream(aStream, nLen) != nLen)
						throw new FinParseException(FinParseExceptionCode.BadSegment, "Data ends inside a segment.");
					fElementStart = false;
					b = aStream.ReadByte();
					continue;
				}

				fElementStart = b == '+' || b == ':';
				b = aStream.ReadByte();
			}
		}


		/// <summary>
		/// Takes the one segment that starts at vb[nStart] (e.g. in decrypted HNVSD data) without copying.
		/// </summary>
		/// <exception cref="FinParseException">No complete segment within nLength bytes.</exception>
		public static FinSegmentBuffer Scan(byte[] vb, int nStart, int nLength)
		{
			if (vb == null)
				throw new ArgumentNullException();
			if (nStart < 0 || nLength < 0 || nStart + nLength > vb.Length)
				throw new ArgumentOutOfRangeException();

			int nEnd = nStart + nLength;
			bool fElementStart = false;
			int i = nStart;
			while (i < nEnd)
			{
				byte b = vb[i++];
				if (b == (byte) '\'')
					return new FinSegmentBuffer(vb, nStart, i - nStart);
				if (b == (byte) '?')
				{
					i++;
					fElementStart = false;
				}
				else if (b == (byte) '@' && fElementStart)
				{
					int nLen = FinSegment._ParseBinaryLength(vb, ref i, nEnd);
					i += nLen;
					fElementStart = false;
				}
				else
				{
					fElementStart = b == (byte) '+' || b == (byte) ':';
				}
			}
			throw new FinParseException(FinParseExceptionCode.BadSegment, "Segment is not terminated.");
		}
	}
}
