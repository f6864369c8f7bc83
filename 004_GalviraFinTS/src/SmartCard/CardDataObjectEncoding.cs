namespace Galvira.SmartCard
{
	/// <summary>
	/// Coding rules for card data objects.
	/// </summary>
	public enum CardDataObjectEncoding
	{
		/// <summary>
		/// BER-TLV (ISO/IEC 7816-4): tags of one or more bytes, definite lengths of the short
		/// form or 81 xx / 82 xx xx.
		/// </summary>
		Berlitz
	}
}
