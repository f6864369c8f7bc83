using System.IO;


namespace Galvira.FinTS
{
	/// <summary>
	/// Transforms the byte streams of a transport, e.g. base64 for FinTS over HTTPS.
	/// </summary>
	public interface IFinFilter
	{
		Stream OutputFilter(Stream aStream);
		Stream InputFilter(Stream aStream);
	}
}
