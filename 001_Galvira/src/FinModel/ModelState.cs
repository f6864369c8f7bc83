/*
 * Lifecycle states of the data model, numbered from Null at 0.
 */
namespace Galvira.FinModel
{
	/////////////////////////////////////////////////////////////////////////////
	// enum ModelState

	enum ModelState
	{
		Null    = 0,
		Init    ,
		Migrate ,
		Verify  ,
		Ready   ,
		Locked  
	}
}
