/*
 * Builds a help page URL from the executing assembly's title and minor version, optionally adds a
 * topic, and opens it with the system's default handler. The file-name part is computed once and
 * cached in a static field.
 */
using System;
using System.Reflection;

namespace Reflector.NS040
{
	internal sealed class HelpLauncher
	{
		public static void ShowHelpTopic(long topicID)
		{
			string url = string.Format("http://www.product-help.example/reflector/help/{0}?lang=en", GetHelpFileName());
			// -1 means no topic; other IDs are cast to int, so values outside the int range wrap.
			if (topicID != -1L)
			{
				url = string.Format("{0}&topic={1}", url, ((int)topicID).ToString());
			}
			System.Diagnostics.Process.Start(url);
		}

		private static string GetHelpFileName()
		{
			if (helpFileName == null)
			{
				string fileName = string.Empty;
				try
				{
					Assembly assembly = Assembly.GetExecutingAssembly();
					Version version = assembly.GetName().Version;
					int major = 6;
					int minor = version.Minor;
					// For example, the title "Sample Tool" with minor version 3 gives
					// "help/SampleTool6/help_3.aspx"; the major part is always 6.
					fileName = string.Format("help/{0}{1}/help_{2}.aspx", GetAssemblyName(assembly), major, minor);
				}
				catch { }
				// A failure leaves the name empty and still caches it, so later calls do not
				// retry.
				helpFileName = fileName;
			}
			return helpFileName;
		}

		private static string GetAssemblyName(Assembly assembly)
		{
			string name = string.Empty;
			object[] attributes = assembly.GetCustomAttributes(typeof(AssemblyTitleAttribute), false);
			if (attributes.Length > 0)
			{
				AssemblyTitleAttribute titleAttribute = attributes[0] as AssemblyTitleAttribute;
				if (titleAttribute != null)
				{
					name = titleAttribute.Title;
					if (name != null)
					{
						// Spaces are stripped so the title can form one path segment.
						name = name.Replace(" ", "");
					}
				}
			}
			return name;
		}

		private static string helpFileName;

	}
}
