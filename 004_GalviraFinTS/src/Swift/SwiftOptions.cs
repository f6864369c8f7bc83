using System;

namespace Galvira.Swift
{
	////////////////////////////////////////////////////////////////////////

	/// <summary>
	/// What SwiftReader tolerates; the writer ignores them.
	/// </summary>
	[Flags]
	public enum SwiftOptions
	{
		None = 0,
		/// <summary>Reads "@@" as a line break, ends a text without "-" at the end of the stream,
		/// and skips fields that the statement type does not know.</summary>
		FixErrors = 0x0001,
		/// <summary>Skips the "{1:..}{2:..}{4:" block headers and reads "-}" as end of text.</summary>
		AllowParens = 0x0002,
		All = 0xFFFF
	}

	////////////////////////////////////////////////////////////////////////

	/// <summary>
	/// A SWIFT text that cannot be read.
	/// </summary>
	public class SwiftException : Exception
	{
		public SwiftException(string sMessage) : base(sMessage)
		{
		}

		public SwiftException(string sMessage, Exception aInner) : base(sMessage, aInner)
		{
		}
	}
}
