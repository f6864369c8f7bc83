/*
 * Exercises the FinTS segment codec. FinSegment builds segments element by element, GenerateBytes
 * serializes them, and ParseBytes or Read turns the wire bytes back into elements; each test
 * compares both the exact wire text and the values read back. FinMessageBuffer wraps segments
 * between a header and a trailer and patches the message size. FinSegments collects parsed
 * segments so they can be looked up by type and version. Every malformed input tested here must
 * surface as FinParseException.
 */
using System;
using System.IO;
using System.Text;
using Galvira.FinTS;
using Galvira.Swift;
using Xunit;

namespace GalviraTests
{
	public class FinTSSegmentTests
	{
		/// <summary>
		/// Decodes only the window Offset..Offset+Length of the buffer, so a buffer that shares a
		/// larger array is compared by its own bytes alone.
		/// </summary>
		static string Latin1(FinByteBuffer b) { return Encoding.GetEncoding("ISO-8859-1").GetString(b.Bytes, b.Offset, b.Length); }

		static byte[] Bytes(string s) { return Encoding.GetEncoding("ISO-8859-1").GetBytes(s); }

		[Fact]
		public void EscapedEmptyAndBinaryElementsRoundTrip()
		{
			// The expected wire text shows the escape rule: each of ? + : ' @ inside a text
			// element gets a ? in front, so "a?b+c:d'e@f" becomes "a??b?+c?:d?'e?@f". Element 2,2
			// is never set and shows as an empty slot between two colons.
			FinSegment seg = new FinSegment("HKTST", 2);
			seg.SegNo = 3;
			seg.SetStringElement(2, 1, "a?b+c:d'e@f");
			seg.SetStringElement(2, 3, "x");
			// Binary data goes out as @length@ followed by the raw bytes, here @5@ and the five
			// bytes unescaped. Group 3 stays empty and appears as "++".
			seg.SetBinaryElement(4, 1, Bytes("+:'?@"));
			seg.SetStringElement(4, 2, "Größe");

			FinSegmentBuffer buf = seg.GenerateBytes();
			// The header is type:segno:version, hence "HKTST:3:2".
			Assert.Equal("HKTST:3:2+a??b?+c?:d?'e?@f::x++@5@+:'?@:Größe'", Latin1(buf));

			FinSegment back = new FinSegment();
			// ParseBytes returns the bytes consumed, which here is the whole buffer because it
			// holds exactly one segment ending in '.
			Assert.Equal(buf.Length, back.ParseBytes(buf));
			Assert.Equal("HKTST", back.Type);
			Assert.Equal(3, back.SegNo);
			Assert.Equal(2, back.Version);
			Assert.Equal("a?b+c:d'e@f", back.GetStringElement(2, 1));
			// The empty slot reads back as absent, not as an empty string. The unset group 3 gives
			// MaxGD(3) == 0.
			Assert.False(back.ElementExists(2, 2));
			Assert.Equal("x", back.GetStringElement(2, 3));
			Assert.Equal(0, back.MaxGD(3));
			Assert.True(back[4, 1].IsBinaryData);
			Assert.Equal(Bytes("+:'?@"), back.GetBinaryElement(4, 1).ToArray());
			Assert.Equal("Größe", back.GetStringElement(4, 2));
			Assert.Equal(4, back.MaxDEG);
			// Generating again from the parsed segment must reproduce the same bytes.
			Assert.Equal(Latin1(buf), Latin1(back.GenerateBytes()));
		}

		[Fact]
		public void TypedElementsUseFinTSFormats()
		{
			// The decimal comma and trailing-zero rule trace as 12.50m → "12,5" and 100m → "100,",
			// where the comma stays even with no fraction. The date is written as YYYYMMDD and
			// true as "J".
			FinSegment seg = new FinSegment("HKTST", 1);
			seg.SetAmount(2, 1, new SwiftAmt(12.50m, "EUR"));
			seg.SetAmount(2, 3, new SwiftAmt(100m, "EUR"));
			seg.SetDateElement(3, 1, new SwiftDate(2024, 1, 31));
			seg.SetBoolElement(3, 2, true);
			seg.SetAccount(4, true, new FinAcct("1234", "280", "12345678"));
			seg.SetIntegerElement(5, 1, 42);
			// SegNo is never set, so the header carries 0. The account fills four elements with an
			// empty slot after "1234".
			Assert.Equal("HKTST:0:1+12,5:EUR:100,:EUR+20240131:J+1234::280:12345678+42'", Latin1(seg.GenerateBytes()));

			FinSegment back = new FinSegment();
			back.ParseBytes(seg.GenerateBytes());
			Assert.Equal(12.5m, back.GetAmount(2, 1).Value);
			Assert.Equal("EUR", back.GetAmount(2, 1).Currency);
			Assert.Equal(100m, back.GetDecimalElement(2, 3));
			Assert.Equal(new SwiftDate(2024, 1, 31), back.GetDateElement(3, 1));
			Assert.True(back.GetBoolElement(3, 2));
			FinAcct acct = back.GetAccount(4, true);
			Assert.Equal("1234", acct.AcctNo);
			// The empty sub-account slot reads back as null.
			Assert.Null(acct.SubAcctCharacteristic);
			Assert.Equal("12345678", acct.BankCode);
			Assert.Equal(42, back.GetIntegerElement(5, 1));

			// Absent elements read as empty values; a malformed number throws.
			Assert.Equal(0, back.GetIntegerElement(9, 1));
			// Group 9 does not exist, so each getter falls back to its empty value.
			Assert.True(back.GetDateElement(9, 1).IsNull);
			Assert.True(back.GetAmount(9, 1).IsNull);
			Assert.Null(back.GetBinaryElement(9, 1));
			// Element 2,2 holds "EUR", which is not an integer.
			Assert.Throws<FormatException>(() => back.GetIntegerElement(2, 2));
		}

		[Fact]
		public void MessageSizeIsPatchedAndMessageParsesBack()
		{
			FinSegment seg = new FinSegment("HKTST", 1);
			seg.SegNo = 2;
			// The payload contains a quote and text shaped like a trailer, so reading must follow
			// the @length@ prefix and not stop at the first ' or HNHBS.
			seg.SetBinaryElement(2, 1, Bytes("a'b+HNHBS:9:1+1'"));
			FinMessageBuffer msg = new FinMessageBuffer(300, "D1", 1, 0, 3);
			msg.Add(seg.GenerateBytes());

			MemoryStream ms = new MemoryStream();
			msg.Write(ms);
			string wire = Encoding.GetEncoding("ISO-8859-1").GetString(ms.ToArray());
			// The size field is the total message length as twelve zero-padded digits; it is
			// filled in after all segments are known.
			Assert.StartsWith("HNHBK:1:3+" + wire.Length.ToString("D12") + "+300+D1+1'", wire);
			Assert.EndsWith("'HNHBS:3:1+1'", wire);

			ms.Position = 0;
			FinMessageBuffer back = FinMessageBuffer.Read(ms);
			// Read must consume exactly the message and nothing beyond it.
			Assert.Equal(ms.Length, ms.Position);
			Assert.Equal("D1", back.DialogID);
			Assert.Equal(1, back.MsgNo);
			// Count includes the header, HKTST and the trailer.
			Assert.Equal(3, back.Count);
			Assert.Equal(Latin1(seg.GenerateBytes()), Latin1(back.FirstBuffer));

			// Plain-text wrapping in HNVSD is taken apart again by Scan.
			back.Encrypt(null, null);
			back.Insert(0, new FinSegment("HNVSK", 3).GenerateBytes());
			// Encrypted is asserted only after an HNVSK segment has been put in front. Decrypt
			// then restores the three segments with HKTST first again.
			Assert.True(back.Encrypted);
			back.Decrypt(null, null);
			Assert.Equal(3, back.Count);
			Assert.Equal("HKTST", back.FirstBuffer.SegmentType);

			// A wrong size in the header is refused.
			byte[] bad = ms.ToArray();
			// "HNHBK:1:3+" is 10 bytes, so the size digits run from 10 to 21 and byte 21 is the
			// last digit. Flipping it between '0' and '1' makes the stated size disagree with the
			// actual message.
			bad[21] = (byte) (bad[21] == '0' ? '1' : '0');
			Assert.Throws<FinParseException>(() => FinMessageBuffer.Read(new MemoryStream(bad)));
		}

		[Fact]
		public void FindSegmentPicksHighestVersionNotAboveMax()
		{
			FinSegments bpd = new FinSegments();
			// The versions are added out of order, so the lookup cannot rely on insertion order.
			foreach (int v in new int[] { 4, 6, 5 })
				bpd.Add(new FinSegment("HIKAZS", v));
			bpd.Add(new FinSegment("HISALS", 7));
			MemoryStream ms = new MemoryStream();
			bpd.Write(ms, true);

			// Read back from the "file" until the end, as BPD/UPD are loaded.
			ms.Position = 0;
			FinSegments back = new FinSegments();
			FinSegment s;
			// Read returns null at end of stream, which ends the loop. Int32.MaxValue lifts the
			// length limit.
			while ((s = FinSegment.Read(ms, Int32.MaxValue, true)) != null)
				back.Add(s);
			Assert.Equal(4, back.Count);

			// Traces: a maximum of 0 means no limit and gives 6; 5 gives 5; 9 gives 6. A maximum
			// of 3 is below the lowest version 4 and gives null, and an unknown type gives null as
			// well.
			Assert.Equal(6, back.FindSegment("HIKAZS", 0).Version);
			Assert.Equal(5, back.FindSegment("HIKAZS", 5).Version);
			Assert.Equal(6, back.FindSegment("HIKAZS", 9).Version);
			Assert.Null(back.FindSegment("HIKAZS", 3));
			Assert.Null(back.FindSegment("HITANS", 0));
		}

		[Fact]
		public void MalformedSegmentGivesFinParseException()
		{
			// Each case breaks one rule: the closing ' is missing; the segment number is not
			// numeric; the version is missing; the binary length exceeds the data (5 vs 2); the
			// length is not numeric; bytes are left over after the binary data; the input ends on
			// an escape character.
			foreach (string bad in new string[] { "HIRMS:1:2+0010", "HIRMS:x:2+0010'", "HIRMS:1+0010'",
				"HITST:1:1+@5@ab'", "HITST:1:1+@x@a'", "HITST:1:1+@2@abc'", "HITST:1:1+a?" })
			{
				byte[] vb = Bytes(bad);
				Assert.Throws<FinParseException>(() => new FinSegment().ParseBytes(vb, 0, vb.Length));
			}
			// The stream ends inside a segment, or the segment is longer than allowed.
			Assert.Throws<FinParseException>(() => FinSegmentBuffer.Read(new MemoryStream(Bytes("HITST:1:1+@9@ab'")), 100, false));
			// The segment is 14 bytes long, which exceeds the limit of 8.
			Assert.Throws<FinParseException>(() => FinSegmentBuffer.Read(new MemoryStream(Bytes("HITST:1:1+abc'")), 8, false));
			// "?'" escapes the quote, so the 13 bytes contain no terminator.
			Assert.Throws<FinParseException>(() => FinSegmentBuffer.Scan(Bytes("HITST:1:1+a?'"), 0, 13));
		}
	}
}
