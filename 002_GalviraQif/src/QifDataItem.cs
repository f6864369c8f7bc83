namespace Galvira.Qif
{
	#region QifDataItem
	/// <summary>
	/// QifDataItem is the base class for all items reader from and written to QIF (Quicken Interchange Format).
	/// </summary>
	public abstract class QifDataItem
	{
		/// <summary>
		/// Stores one field line; returns false when the letter is not one this item type
		/// recognises, and the reader ignores that result.
		/// </summary>
		internal abstract bool SetField(QifReader aReader, char chFieldLetter, string? sFieldValue);

		internal abstract void WriteFields(QifWriter aWriter);
	}
	#endregion
}
