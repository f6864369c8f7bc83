/*
 * Reads strings from the embedded "Text" resources, turns the written sequences \t, \r and \n into
 * real tab, CR and LF characters, and fills in placeholders with string.Format.
 */
using System;
using System.Resources;
using System.Reflection;

/// <summary>
/// Resource string retrieval.
/// </summary>
internal class Txt
{
	private static ResourceManager g_aTextResource;

	static Txt ()
	{
		g_aTextResource = new ResourceManager ("Text", Assembly.GetExecutingAssembly ());
	}

	/// <summary>
	/// Returns null for an unknown name; for example "A\nB" as written becomes A, LF, B.
	/// </summary>
	internal static string Get (string sResName)
	{
		string sResString = g_aTextResource.GetString (sResName);

		if (sResString != null) {
			sResString = sResString.Replace ("\\t", "\t");
			sResString = sResString.Replace ("\\r", "\r");
			sResString = sResString.Replace ("\\n", "\n");
		}
		
		return sResString;
	}

	/// <summary>
	/// A null parameter throws on ToString, and an unknown name passes a null format that
	/// string.Format rejects.
	/// </summary>
	internal static string Format (string sResName, object aParam)
	{
		string sResString = Get (sResName);
		return string.Format (sResString, aParam.ToString ());
	}
	
	internal static string Format (string sResName, object aParam1, object aParam2)
	{
		string sResString = Get (sResName);
		return string.Format (sResString, aParam1.ToString (), aParam2.ToString ());
	}
}
