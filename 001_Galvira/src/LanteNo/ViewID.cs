/*
 * Application views as plain identifiers numbered 0 to 8, with None (-1) meaning no view at all.
 */
namespace Galvira.LanteNo
{
	/////////////////////////////////////////////////////////////////////////////
	// enum ViewID

	enum ViewID
	{
		None					= -1,
		Home                    = 0,
		Acct                    = 1,
		Payments                = 2,
		StandingOrders          = 3,
		Payees                  = 4,
		Categories              = 5,
		Outbox                  = 6,
		TanLists                = 7,
		Contacts			    = 8
	}
}
