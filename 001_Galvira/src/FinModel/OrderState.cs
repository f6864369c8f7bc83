/*
 * Processing state of an order, from Active through three success variants to Failed or Deleted.
 */
namespace Galvira.FinModel
{
	/////////////////////////////////////////////////////////////////////////////
	// enum OrderState

	enum OrderState
	{
		Active = 0,
		Succeeded,
		SucceededInfo,
		SucceededWarning,
		Failed,
		Deleted
	}
}
