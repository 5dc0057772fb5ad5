using System;
using System.IO;

namespace Reflector.NS040
{
	/// <summary>
	/// Folders for per-user settings, under the company and product folder names CacheCleaner
	/// uses.
	/// </summary>
	internal static class SettingsPaths
	{
		/// <summary>
		/// Roaming user folder: the configuration file and persisted tabs.
		/// </summary>
		public static string GetDefaultSettingsPath()
		{
			return Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Contoso Software"), ".NET Reflector");
		}

		/// <summary>
		/// Local (non-roaming) user folder: caches.
		/// </summary>
		public static string GetSettingsFolder()
		{
			return Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Contoso Software"), ".NET Reflector");
		}
	}
}
