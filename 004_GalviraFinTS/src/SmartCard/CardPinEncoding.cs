namespace Galvira.SmartCard
{
	/// <summary>
	/// How a PIN is written into the data template of a PIN command.
	/// </summary>
	public enum CardPinEncoding
	{
		/// <summary>
		/// Packed BCD, two digits a byte, high nibble first; an odd last nibble keeps the template's
		/// filler (e.g. F).
		/// </summary>
		Bcd,
		/// <summary>
		/// Format 2 PIN block: control byte 0x2N (N = number of digits), then the digits as
		/// packed BCD; nibbles not used keep the template's filler.
		/// </summary>
		Fpin2,
		/// <summary>
		/// ASCII characters, one a byte; the rest keeps the template's filler (0x20).
		/// </summary>
		GnuG2
	}
}
