/*
 * Outcome of an online contact: success, error, disconnect or abort.
 */
namespace Galvira.FinModel
{
	/////////////////////////////////////////////////////////////////////////////
	// enum OnlineContactResult

	enum OnlineContactResult
	{
		Success = 0,
		Error,
		Disconnect,
		Abort
	}
}
