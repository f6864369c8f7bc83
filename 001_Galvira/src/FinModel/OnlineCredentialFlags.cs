using System;
using System.Windows.Forms;

namespace Galvira.FinModel
{
	/////////////////////////////////////////////////////////////////////////////
	// enum OnlineCredentialFlags

	[Flags]
	enum OnlineCredentialFlags
	{
		/// <summary>
		/// Bit flags; SaveOption allows saving the PIN, and SaveOptionChecked holds the user's
		/// current choice.
		/// </summary>
		None = 0, 
		VisibleInput = 1,						// input visible (PIN and TAN are supposed to be echoed)
		SaveOptionChecked = 2,				    // PIN may be saved (user's choice)
		NumericInput = 4,						// numeric input is preferred by bank (empty when not choice)
		SaveOption = 8,						    // PIN may be saved (versus for this transaction only)
		Challenge = 16							// challenge-data shown in credential
	}
}
