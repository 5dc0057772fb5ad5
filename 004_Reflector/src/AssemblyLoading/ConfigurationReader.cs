using System.Collections.Generic;
using System.Globalization;

namespace Reflector.AssemblyLoading
{
	internal static class ConfigurationReader
	{
		/// <summary>
		/// The values of a section stored as a list under the keys "0", "1", ...; reading stops
		/// at the first missing key.
		/// </summary>
		public static List<string> GetValues(IConfiguration configuration)
		{
			List<string> values = new List<string>();
			for (int index = 0; configuration.HasProperty(index.ToString(CultureInfo.InvariantCulture)); index++)
			{
				values.Add(configuration.GetProperty(index.ToString(CultureInfo.InvariantCulture)));
			}
			return values;
		}
	}
}
