namespace Reflector.NS040
{
	/// <summary>
	/// The product's key under HKEY_CURRENT_USER.
	/// </summary>
	internal static class RegistryPaths
	{
		public static string GetRegistryKeyPath()
		{
			return @"Software\Contoso Software\.NET Reflector";
		}
	}
}
