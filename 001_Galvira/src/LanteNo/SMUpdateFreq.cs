/*
 * How often updates run, from Never to every four weeks.
 */
namespace Galvira.LanteNo
{
	///////////////////////////////////////////////////////////////////////////
	// enum SMUpdateFreq
	
	enum SMUpdateFreq
	{
		Never				= 0,
		Daily				= 1,
		Weekly				= 2,
		FourWeekly			= 3
	}
}
