/*
 * Steps of the startup storage and password dialog: None starts the sequence, and Done and Abort
 * end it.
 */
namespace Galvira.LanteNo
{
	/////////////////////////////////////////////////////////////////////////////
	// enum WelcomeStep

	enum WelcomeStep
	{
		None = 0,
		Welcome,
		SetupDataPath,
		MissingDataPath,
		MultipleDataPaths,
		ReadOnlyDataPath,
		SetupPassword,
		RepeatPassword,
		EnterPassword,
		Locked,
		Done,
		Abort
	}
}
