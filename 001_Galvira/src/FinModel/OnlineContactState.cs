/*
 * Setup state of an online contact, from Null through to Ready.
 */
namespace Galvira.FinModel
{
	/////////////////////////////////////////////////////////////////////////////
	// enum OnlineContactState

	enum OnlineContactState
	{
		Null					= 0,
		NeedSynchronisation,
		Ready
	}
}
