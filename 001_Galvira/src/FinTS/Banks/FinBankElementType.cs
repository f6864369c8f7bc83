/*
 * Kinds of bank element: none, comm, server or label.
 */
namespace Galvira.FinTS.Banks
{
	/////////////////////////////////////////////////////////////////////////////
	// enum FinBankElementType
	
	public enum FinBankElementType
	{
		None,
		Comm,
		Server,
		Label
	}
}
