using System.Windows.Forms;

namespace Galvira.FinModel
{
	/////////////////////////////////////////////////////////////////////////////
	// enum OnlineDocketIcon

	enum OnlineDocketIcon
	{
		/// <summary>
		/// None is -1, so that 0 to 3 stay available for the icons themselves.
		/// </summary>
		None			= -1,

		Success		    = 0,
		Info			= 1,
		Warning		    = 2,
		Critical		= 3
	}

	/////////////////////////////////////////////////////////////////////////////
	// interface IOnlineDocket
	//
	// NOTE: we don't like using forms in our business layer
	// NOTE: we hide thread specific code in this interface

	interface IOnlineDocket
	{
		// methods
		void Cancel();
		/// <summary>
		/// Adds one line with an icon to the docket shown to the user.
		/// </summary>
		void Append(OnlineDocketIcon nIcon, string sText);
		void Finish();

		// hidden thread methods
		void TraceAppend(string sText);
		/// <summary>
		/// These methods are called from the online worker thread, so implementations must marshal
		/// to the user interface themselves.
		/// </summary>
		void TraceAppendLine(string sText);
		bool ConnectToInternet();
		void DisconnectFromInternet();
		/// <summary>
		/// Asks the user for a PIN or TAN; the DialogResult tells whether the user cancelled.
		/// </summary>
		DialogResult GetCredential(OnlineCredential aCredential);

		// properties
		bool CancelFlag { get; }
	}
}
