/*
 * Declares the enumerations shared by reader and writer: the kind of data in a section, the
 * reader's state after each read, and the date layout used for dates.
 */
using System;

namespace Galvira.Qif
{
	#region QifDataType
	public enum QifDataType
	{
		Unknown,
		Bank,
		Cash,
		CCard,
		Invst,
		OthA,
		OthL,
		Cat,
		Class,
		Memorized,
	}
	#endregion

	#region QifReaderState
	public enum QifReaderState
	{
		Start,
		Type,
		Account,
		Option,
		Clear,
		UnknownHeader,
		Item,
		UnknownItem,
		EndOfText,
		Error
	}
	#endregion

	#region QifDateFormat
	/// <summary>
	/// Summary description for QifDateFormat.
	/// </summary>
	public enum QifDateFormat
	{
		Unknown,
		Quicken2004,
		MSMoney,
	}
	#endregion
}
