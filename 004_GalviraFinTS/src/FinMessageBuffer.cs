using System;
using System.Collections;
using System.IO;
using Galvira.Swift;


namespace Galvira.FinTS
{
	/// <summary>
	/// Holds the raw segment buffers of an incoming or outgoing message: the HNHBK header, the
	/// enclosed segments and the HNHBS trailer.
	/// </summary>
	/// <remarks>
	/// <para>The HNHBK header contains the message size, the FinTS version, the dialog ID and the message
	/// number; the HNHBS trailer repeats the message number.  Whenever the enclosed segments change, the
	/// message size in the header is patched.</para>
	/// <para>An encrypted message encloses an HNVSK segment followed by an HNVSD segment whose binary data
	/// holds the encrypted segments.  A signed message begins with an HNSHK segment and ends with an HNSHA
	/// segment.</para>
	/// <para><c>Read</c> splits an incoming byte stream into its FinSegmentBuffers.  Outgoing messages are
	/// assembled by calling <c>Add</c> or <c>Insert</c>.</para>
	/// </remarks>
	public sealed class FinMessageBuffer
	{
		/// <summary>
		/// Read from HNHBK element 3 for incoming messages and fixed at construction for outgoing
		/// ones. A value of 220 or higher makes _CreateHNHBK use HNHBK segment version 3 instead of
		/// 2.
		/// </summary>
		public int FinTSVersion
		{
			get { return this.m_nFinTSVersion; }
		}


		/// <summary>
		/// Null is allowed and puts "unbekannt" into the header. Otherwise the ID must be 1 to 30
		/// characters.
		/// </summary>
		public string DialogID
		{
			get { return this.m_sDialogID; }
			set
			{
				if (value != null)
				{
					if (value.Length == 0
						|| value.Length > 30)
						throw new ArgumentOutOfRangeException();
				}
				this.m_sDialogID = value;
				// The header is regenerated with a zero size field and may change length, so the
				// size has to be patched again afterwards.
				this._CreateHNHBK();
				this._PatchMsgSize();
			}
		}


		/// <summary>
		/// Range 0 to 9999.
		/// </summary>
		public int MsgNo
		{
			get { return this.m_nMsgNo; }
			set
			{
				if (value < 0 || value > 9999)
					throw new ArgumentOutOfRangeException();
				this.m_nMsgNo = value;
				// Both the header and the trailer carry the message number, so both are rebuilt
				// before the size is patched.
				this._CreateHNHBK();
				this._CreateHNHBS();
				this._PatchMsgSize();
			}
		}


		/// <summary>
		/// When greater than zero, the header gets a reference element holding the dialog ID and
		/// this number.
		/// </summary>
		public int RefMsgNo
		{
			get { return this.m_nRefMsgNo; }
		}


		/// <summary>
		/// Segment number written into the HNHBS trailer. The constructor accepts 2 to 997.
		/// </summary>
		public int FinalSegNo
		{
			get { return this.m_nFinalSegNo; }
		}


		/// <summary>
		/// The total length (in bytes) of all FinSegmentBuffers and the HNHBK and HNHBS segments.
		/// </summary>
		public int MsgSize
		{
			// Example: a 60-byte header, a 15-byte trailer and two segments of 100 and 40 bytes
			// give 215.
			get
			{
				// Add up the lengths of all the FinSegmentBuffers, and the HNHBK and HNHBS segments.

				int n = this.m_aHeaderBuffer.Length + this.m_aTrailerBuffer.Length;
				foreach (FinSegmentBuffer aSegBuf in this.m_vaSegmentBuffers)
				{
					n += aSegBuf.Length;
				}
				return n;
			}
		}


		/// <summary>
		/// The header buffer of the message.  This is always an HNHBK segment.
		/// </summary>
		public FinSegmentBuffer HeaderBuffer
		{
			get { return this.m_aHeaderBuffer; }
		}


		/// <summary>
		/// The trailer buffer of the message.  This is always an HNHBS segment.
		/// </summary>
		public FinSegmentBuffer TrailerBuffer
		{
			get { return this.m_aTrailerBuffer; }
		}


		/// <summary>
		/// The first FinSegmentBuffer after the header buffer, or null if there is none.  In an encrypted
		/// message this is the HNVSK segment, in a signed message the HNSHK segment.
		/// </summary>
		public FinSegmentBuffer FirstBuffer
		{
			get { return this.m_vaSegmentBuffers.Count > 0 ? (FinSegmentBuffer) this.m_vaSegmentBuffers[0] : null; }
		}


		/// <summary>
		/// The last FinSegmentBuffer before the trailer buffer, or null if there is none.  In an encrypted
		/// message this is the HNVSD segment, in a signed message the HNSHA segment.
		/// </summary>
		public FinSegmentBuffer LastBuffer
		{
			get
			{
				int n = this.m_vaSegmentBuffers.Count;
				return n > 0 ? (FinSegmentBuffer) this.m_vaSegmentBuffers[n - 1] : null;
			}
		}


		/// <summary>
		/// Returns the number of buffers in the FinMessageBuffer, including the header and trailer buffers.
		/// </summary>
		public int Count
		{
			// An encrypted message (HNVSK and HNVSD) gives 4.
			get { return this.m_vaSegmentBuffers.Count + 2; }
		}


		/// <summary>
		/// List of the FinSegmentBuffers, not including the header (HNHBK) and trailer (HNHBS).
		/// </summary>
		public IList Buffers
		{
			// This is the live list. Changes made through it do not update the size field in the
			// header.
			get { return this.m_vaSegmentBuffers; }
		}


		public bool Encrypted
		{
			get
			{
				// Exactly two enclosed segments are required here, whereas Signed accepts any
				// count of two or more.
				return this.m_vaSegmentBuffers.Count == 2
					&& this.FirstBuffer.SegmentType == "HNVSK"
					&& this.LastBuffer.SegmentType == "HNVSD";
			}
		}


		public bool Signed
		{
			get
			{
				return this.m_vaSegmentBuffers.Count >= 2
					&& this.FirstBuffer.SegmentType == "HNSHK"
					&& this.LastBuffer.SegmentType == "HNSHA";
			}
		}


		private FinSegmentBuffer m_aHeaderBuffer = new FinSegmentBuffer();
		private ArrayList m_vaSegmentBuffers = new ArrayList();
		private FinSegmentBuffer m_aTrailerBuffer = new FinSegmentBuffer();
		private int m_nFinTSVersion;
		private string m_sDialogID;
		private int m_nMsgNo;
		private int m_nRefMsgNo;
		private int m_nFinalSegNo;


		/// <summary>
		/// Used only by Read, which fills every field from the stream.
		/// </summary>
		private FinMessageBuffer()
		{
			
		}


		public FinMessageBuffer(int nFinTSVersion, string sDialogID, int nMsgNo, int nRefMsgNo, int nFinalSegNo)
		{
			// The ranges match the protocol fields: version up to 3 digits, message numbers up to
			// 4 digits and a dialog ID of 1 to 30 characters.
			if (nFinTSVersion < 0 || nFinTSVersion > 999
				|| (sDialogID != null && (sDialogID.Length == 0 || sDialogID.Length > 30))
				|| nMsgNo < 0 || nMsgNo > 9999
				|| nRefMsgNo < 0 || nRefMsgNo > 9999
				|| nFinalSegNo < 2 || nFinalSegNo > 997)
				throw new ArgumentOutOfRangeException();

			this.m_nFinTSVersion = nFinTSVersion;
			this.m_sDialogID = sDialogID;
			this.m_nMsgNo = nMsgNo;
			this.m_nRefMsgNo = nRefMsgNo;
			this.m_nFinalSegNo = nFinalSegNo;

			// Header and trailer must both exist before patching, because MsgSize adds their
			// lengths.
			this._CreateHNHBK();
			this._CreateHNHBS();
			this._PatchMsgSize();
		}


		/// <summary>
		/// Writes all buffers with no transformations: no encryption or signing of the header and trailer buffers.
		/// This presumes that the header, contained buffers and trailer are correct and complete.
		/// </summary>
		/// <param name="aStream"></param>
		public void Write(Stream aStream)
		{
			if (aStream == null)
				throw new ArgumentNullException();

			// Offset and Length are used because a segment buffer may be a slice of a larger
			// array, such as one produced by Decrypt.
			aStream.Write(this.m_aHeaderBuffer.Bytes, this.m_aHeaderBuffer.Offset, this.m_aHeaderBuffer.Length);
			foreach (FinSegmentBuffer aSegBuf in this.m_vaSegmentBuffers)
			{
				aStream.Write(aSegBuf.Bytes, aSegBuf.Offset, aSegBuf.Length);
			}
			aStream.Write(this.m_aTrailerBuffer.Bytes, this.m_aTrailerBuffer.Offset, this.m_aTrailerBuffer.Length);
		}


		/// <summary>
		/// Read a message from the given input stream.  The stream position is advanced to the start of the next message.
		/// </summary>
		/// <param name="aStream"></param>
		/// <returns></returns>
		public static FinMessageBuffer Read(Stream aStream)
		{
			if (aStream == null)
				throw new ArgumentNullException();

			FinMessageBuffer aMsgBuf = new FinMessageBuffer();
			aMsgBuf._Read(aStream);
			return aMsgBuf;
		}


		private void _Read(Stream aStream)
		{
			// Read and parse the header (HNHBK) segment that all FinTS messages must start with

			this.m_aHeaderBuffer = FinSegmentBuffer.Read(aStream, 1000, false);
			if (this.m_aHeaderBuffer == null)
				throw new FinParseException(FinParseExceptionCode.NoData, "No data input stream.");

			// Counts the bytes consumed so far, starting with the header. It is compared with the
			// nominal size once HNHBS is reached.
			int nMsgLen = this.m_aHeaderBuffer.Length;

			FinSegment aSegment = new FinSegment();
			int nOffset = aSegment.ParseBytes(this.m_aHeaderBuffer);

			if (aSegment.Type != "HNHBK" || aSegment.SegNo != 1)
				throw new FinParseException(FinParseExceptionCode.NoHNHBK, "FinMessage does not start with \"HNHBK:1:\".");

			this.m_nFinTSVersion = aSegment.GetIntegerElement(3, 1);
			this.m_sDialogID = aSegment.GetStringElement(4, 1);
			this.m_nMsgNo = aSegment.GetIntegerElement(5, 1);
			// Element 6, group 2 holds the reference message number.
			this.m_nRefMsgNo = aSegment.GetIntegerElement(6, 2);

			// The size field of the HNHBK segment gives the nominal length of the entire message.

			int nMsgEnd = aSegment.GetIntegerElement(2, 1);

			while (true)
			{
				// Read and store subsequent segments until we hit the HNHBS segment which terminates the message.

				FinSegmentBuffer aSegBuf = FinSegmentBuffer.Read(aStream, nMsgEnd - nMsgLen, false);
				if (aSegBuf == null)
					throw new FinParseException(FinParseExceptionCode.NoHNHBS, "FinMessage does not end with HNHBS segment.");

				nMsgLen += aSegBuf.Length;

				if (aSegBuf.SegmentType == "HNHBS")
				{
					// Parse the end (HNHBS) segment that all FinTS input messages must end with

					this.m_aTrailerBuffer = aSegBuf;

					FinSegment aEndSegment = new FinSegment();
					nOffset = aEndSegment.ParseBytes(aSegBuf);

					if (aEndSegment.GetIntegerElement(2, 1) != this.m_nMsgNo)
						throw new FinParseException(FinParseExceptionCode.WrongHNHBS, "FinMessage number in HNHBS does not match HNHBK");

					this.m_nFinalSegNo = aEndSegment.SegNo;

					// The length check happens only after the trailer is found. A stream ending
					// early fails with NoHNHBS instead.
					if (nMsgLen != nMsgEnd)
						throw new FinParseException(FinParseExceptionCode.WrongMsgLen, "Nominal message length from HNHBS does not match the actual message length.");

					break;
				}

				// Otherwise, store the buffer away

				this.m_vaSegmentBuffers.Add(aSegBuf);
			}
		}


		public void Add(FinSegmentBuffer aSegmentBuffer)
		{
			if (aSegmentBuffer == null)
				throw new ArgumentNullException();
			this.m_vaSegmentBuffers.Add(aSegmentBuffer);
			this._PatchMsgSize();
		}


		public void Insert(int i, FinSegmentBuffer aSegmentBuffer)
		{
			if (aSegmentBuffer == null)
				throw new ArgumentNullException();
			if (i < 0 || i > this.m_vaSegmentBuffers.Count)
				throw new ArgumentOutOfRangeException();
			this.m_vaSegmentBuffers.Insert(i, aSegmentBuffer);
			this._PatchMsgSize();
		}


		public void RemoveAt(int i)
		{
			if (i < 0 || i >= this.m_vaSegmentBuffers.Count)
				throw new ArgumentOutOfRangeException();
			this.m_vaSegmentBuffers.RemoveAt(i);
		}


		/// <summary>
		/// Replaces all enclosed segments with a single HNVSD segment and does not add HNVSK. With
		/// a null cipher the payload stays cleartext but is still wrapped as binary data.
		/// </summary>
		public void Encrypt(byte[] vbSessionKey, IFinCipherAlgorithm aCipherAlgorithm)
		{
			// Compute the size of all the message payload buffers, i.e. the stuff we will encrypt.

			int nUnpaddedLength = 0;
			foreach (FinSegmentBuffer aSegBuf in this.m_vaSegmentBuffers)
			{
				nUnpaddedLength += aSegBuf.Length;
			}

			int nPaddedLength = aCipherAlgorithm != null ? aCipherAlgorithm.PaddedLength(nUnpaddedLength) : nUnpaddedLength;

			// Format the encrypted data (i.e. now "binary data"), e.g. "HNVSD:999:1+@22@abc..."

			string sPaddedLen = nPaddedLength.ToString();
			// Header bytes, length digits, '@', payload and the terminating quote. Example: a
			// 13-byte header and a padded length of 22 give 13 + 2 + 1 + 22 + 1 = 39.
			int nTotalLength = FinMessageBuffer.HNVSDHEADER.Length + sPaddedLen.Length + 1 + nPaddedLength + 1;

			// We now write the encrypted segments directly into this flat byte array.  There is no allocation or grouping
			// of the segments into another data structure.

			byte[] vb = new byte[nTotalLength];

			// "HNVSD:999:1+@" only (no data)

			Buffer.BlockCopy(FinMessageBuffer.HNVSDHEADER, 0, vb, 0, FinMessageBuffer.HNVSDHEADER.Length);
			int i = FinMessageBuffer.HNVSDHEADER.Length;

			// "123@" where 123 is the length of the padded payload.
			for (int j = 0; j < sPaddedLen.Length; j++)
			{
				vb[i++] = (byte) sPaddedLen[j];
			}
			vb[i++] = (byte) '@';

			// The payload (i.e. the binary data) starts here
			int iStart = i;

			foreach (FinSegmentBuffer aSegBuf in this.m_vaSegmentBuffers)
			{
				// Copy the cleartext segments directly into the data buffer
				Buffer.BlockCopy(aSegBuf.Bytes, aSegBuf.Offset, vb, i, aSegBuf.Length);
				i += aSegBuf.Length;
			}

			// Only nUnpaddedLength bytes are passed to the cipher. The padding bytes up to
			// nPaddedLength start as zeros from the new array.
			if (aCipherAlgorithm != null)
			{
				// Encrypt the payload in place
				aCipherAlgorithm.Encrypt(vbSessionKey, vb, iStart, nUnpaddedLength);
			}

			// Write the segment terminator after the end of the payload.
			vb[iStart + nPaddedLength] = (byte) '\'';

			// Finally, set up the rest of the class with the new buffer
			FinSegmentBuffer aAppBuf = new FinSegmentBuffer(vb, 0, nTotalLength);
			this.m_vaSegmentBuffers.Clear();
			this.m_vaSegmentBuffers.Add(aAppBuf);
			this._PatchMsgSize();
		}


		/// <summary>
		/// Requires Encrypted to be true. Afterwards the list holds only the decrypted segments,
		/// and HNVSK is discarded.
		/// </summary>
		public void Decrypt(byte[] vbSessionKey, IFinCipherAlgorithm aCipherAlgorithm)
		{
			if (false == this.Encrypted)
				throw new InvalidOperationException("Cannot decrypt because the FinMessageBuffer is not encrypted.");

			// Presume HNVSK is first and HNVSD second, if present.
			FinSegmentBuffer aAppBuf = (FinSegmentBuffer) this.m_vaSegmentBuffers[1];

			FinSegment aAppSeg = new FinSegment();
			aAppSeg.ParseBytes(aAppBuf);

			FinDataElement aCipherDataElem = aAppSeg[2, 1];
			if (aCipherDataElem == null || !aCipherDataElem.IsBinaryData)
				throw new FinParseException(FinParseExceptionCode.BadHNVSD, "HNVSD segment does not contain encrypted binary data.");

			byte[] vb = aCipherDataElem.BinaryDataArray;
			int iStart = aCipherDataElem.BinaryDataOffset;
			int iLength = aCipherDataElem.BinaryDataLength;

			// The encrypted data has to be disassembled into its original FinSegmentBuffers.
			// Remove the encrypted segment so that we can build them back up as un-encrypted
			this.m_vaSegmentBuffers.Clear();

			// Decrypt the payload (if present)
			if (aCipherAlgorithm != null)
				iLength = aCipherAlgorithm.Decrypt(vbSessionKey, vb, iStart, iLength);

			// Each Scan consumes exactly one segment, so the loop ends when the decrypted bytes
			// are used up.
			while (iLength > 0)
			{
				FinSegmentBuffer aBuf = FinSegmentBuffer.Scan(vb, iStart, iLength);
				this.m_vaSegmentBuffers.Add(aBuf);
				iStart += aBuf.Length;
				iLength -= aBuf.Length;
			}
		}


		/// <summary>
		/// Returns the hash check value for this message using the given hash algorithm.
		/// </summary>
		/// <param name="aHashAlgorithm"></param>
		/// <returns></returns>
		public byte[] Hash(IFinHashAlgorithm aHashAlgorithm)
		{
			if (aHashAlgorithm == null)
				throw new ArgumentNullException();
			// Only the enclosed segments are hashed, never the header or the trailer.
			aHashAlgorithm.Initialise();
			foreach (FinSegmentBuffer aSegBuf in this.m_vaSegmentBuffers)
			{
				aHashAlgorithm.Hash(aSegBuf);
			}
			return aHashAlgorithm.Finalise();
		}


		/// <summary>
		/// Generates the header segment (HNHBK:1:).  The message size field is filled with zeros and
		/// is patched later by _PatchMsgSize.
		/// </summary>
		private void _CreateHNHBK()
		{
			FinSegment aHeaderSegment = new FinSegment("HNHBK", this.m_nFinTSVersion >= 220 ? 3 : 2);

			aHeaderSegment.SegNo = 1;
			// Twelve-digit placeholder that _PatchMsgSize overwrites in place. Its fixed width
			// keeps the header length independent of the size.
			aHeaderSegment.SetStringElement(2, 1, "000000000000");
			aHeaderSegment.SetIntegerElement(3, 1, this.m_nFinTSVersion);
			aHeaderSegment.SetStringElement(4, 1, (this.m_sDialogID != null ? this.m_sDialogID : "unbekannt"));
					// Legal to use "unbekannt" for profile retrieval.
			aHeaderSegment.SetIntegerElement(5, 1, this.m_nMsgNo);
			// When RefMsgNo is 0, element 6 is left out entirely.
			if (this.m_nRefMsgNo > 0)
			{
				aHeaderSegment.SetStringElement(6, 1, this.m_sDialogID);
				aHeaderSegment.SetIntegerElement(6, 2, this.m_nRefMsgNo);
			}
			this.m_aHeaderBuffer = aHeaderSegment.GenerateBytes();
		}


		/// <summary>
		/// Generates the trailer segment (HNHBS).
		/// </summary>
		private void _CreateHNHBS()
		{
			FinSegment aTrailerSegment = new FinSegment("HNHBS", 1);

			// Segment number taken from FinalSegNo, not from the count of enclosed segments.
			aTrailerSegment.SegNo = this.m_nFinalSegNo;
			aTrailerSegment.SetIntegerElement(2, 1, this.m_nMsgNo);
			this.m_aTrailerBuffer = aTrailerSegment.GenerateBytes();
		}


		/// <summary>
		/// Given a FinMessageBuffer with an HNHBK:1 header, calculate the MsgSize of the entire message and
		/// patch the HNHBK data element 2 from zeros to the correct value.
		/// </summary>
		private void _PatchMsgSize()
		{
			int n = this.MsgSize;

			byte[] vb = this.m_aHeaderBuffer.Bytes;
			int i0 = this.m_aHeaderBuffer.Offset;

			// Lay the decimal digits backwards in the HNHBK MsgSize field.

			for (int i = 21; i >= 10; i--)
			{
				vb[i0 + i] = (byte) ('0' + (n % 10));
				n /= 10;
				if (0 == n)
					break;  // No more patching required, the size has been set
			}
		}


		private static byte[] HNVSDHEADER	= { 0x48, 0x4e, 0x56, 0x53, 0x44, 0x3a, 0x39, 0x39, 0x39, 0x3a, 0x31, 0x2b, 0x40 };
	}
}
