using System.Collections.Generic;

namespace ZalriLio.Licensing.NS003
{
	/// <summary>
	/// Shared table from a resource file extension to its kind, filled on first use by
	/// ImageIndexResolver.GetResourceImageIndex.
	/// </summary>
	internal static class ExtensionTable
	{
		internal static Dictionary<string, int> ResourceExtensions;
	}
}
