using System;

namespace Galvira.Qif
{
	#region QifException
	/// <summary>
	/// Summary description for QifException.
	/// </summary>
	public class QifException : ApplicationException
	{
		/// <summary>
		/// Carries no message or line number, so callers cannot tell which input caused it.
		/// </summary>
		public QifException()
		{
		}
	}
	#endregion
}
