/*
 * Which program's QIF transaction format is meant, numbered 0 to 2.
 */
namespace Galvira.FinModel
{
	/////////////////////////////////////////////////////////////////////////////
	// enum ImportExportQifType

	enum ImportExportQifType
	{
		QuickenTransactions = 0,
		MSMoneyTransactions = 1,
		CashOrganizerTransactions = 2
	}
}
