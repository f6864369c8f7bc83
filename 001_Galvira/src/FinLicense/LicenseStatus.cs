using System;

namespace Galvira.FinLicense
{
	/////////////////////////////////////////////////////////////////////////////
	// enum LicenseStatus

	[Flags]
	enum LicenseStatus
	{
		/////////
		// no status known
		Unknown				    = 0,

		/////////
		// set if app is running in trial period
		TrialPeriod			    = 1,

		/////////
		// set if owner name is set correctly
		OwnerName			    = 2,

		/////////
		// set if license key is set
		LicenseKey			    = 4,

		/////////
		// set if status is valid for further operation
		Licensed			    = 8
	}
}
