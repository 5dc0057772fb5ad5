using System;
using System.Diagnostics;
using System.Reflection;

namespace Reflector.NS040
{
	internal static class AssemblyVersionHelper
	{
		public static Version GetAssemblyVersion(Assembly assembly)
		{
			if (assembly == null)
			{
				return new Version(999, 999, 999, 999);
			}
			Version version;
			try
			{
				FileVersionInfo info = FileVersionInfo.GetVersionInfo(assembly.Location);
				// A missing FileVersion string means there is no usable file version, so the
				// assembly name's version is used.
				version = (info.FileVersion == null)
					? assembly.GetName().Version
					: new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart);
			}
			catch (Exception)
			{
				try
				{
					version = assembly.GetName().Version;
				}
				catch (Exception)
				{
					version = new Version(888, 888, 888, 888);
				}
			}
			return version;
		}

		public static Version GetAssemblyVersion(Type type)
		{
			// A null type stands for the assembly running this code.
			return GetAssemblyVersion((type == null) ? Assembly.GetExecutingAssembly() : type.Assembly);
		}
	}
}
