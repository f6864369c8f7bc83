/*
 * Outcome of an HTTP service request: still new, succeeded, or failed.
 */
namespace Galvira.BrinoFen
{
	/////////////////////////////////////////////////////////////////////////
	// enum SMHttpServiceRequestState
	
	enum SMHttpServiceRequestState
	{
		New				    = 0,
		Success			    = 1,
		Failed			    = 2
	}
}
