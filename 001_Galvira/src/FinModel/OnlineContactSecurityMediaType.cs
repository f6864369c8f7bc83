/*
 * Kinds of security medium for an online contact, numbered from 0.
 */
namespace Galvira.FinModel
{
	/////////////////////////////////////////////////////////////////////////////
	// enum OnlineContactSecurityMediaType

	enum OnlineContactSecurityMediaType
	{
		TanList = 0,
		KeyFile,
		SmartCard,
		Certgate
	}
}
