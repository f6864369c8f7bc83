/*
 * Standing-order intervals, from weekly up to annually.
 */
namespace Galvira.FinModel
{
	/////////////////////////////////////////////////////////////////////////////
	// enum AcctStoFreq

	enum AcctStoFreq
	{
		Weekly,
		BiWeekly,
		Monthly,
		BiMonthly,
		Quarterly,							// 3 months
		SemiAnnually,						// 6 months
		Annually,

		/// <summary>
		/// _Count is 7, the number of supported intervals; Unsupported lies outside that range.
		/// </summary>
		_Count,
		Unsupported = -1
	}
}
