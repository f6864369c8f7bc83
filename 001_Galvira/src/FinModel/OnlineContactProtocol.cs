/*
 * Online banking protocols, with the explicit codes 1, 2 and 19.
 */
namespace Galvira.FinModel
{
	/////////////////////////////////////////////////////////////////////////////
	// enum OnlineContactProtocol

	enum OnlineContactProtocol
	{
		FinTSTAN1			= 1,
		FinTSRDH1			= 2,
		FinTSDDV1			= 19
	}
}
