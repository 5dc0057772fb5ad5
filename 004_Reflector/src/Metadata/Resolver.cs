namespace Reflector.Metadata
{
	using System;
	using System.Collections;
	using System.IO;
	using System.Linq;
	using System.Runtime.InteropServices;
	using Reflector.NS040;

	/// <summary>
	/// Finds assemblies in the global assembly cache through the Fusion API (fusion.dll) and in
	/// the cache folders of Windows and of the running runtime (Mono's gac and mscorlib).
	/// </summary>
	internal sealed class Resolver : IResolver
	{
		[DllImport("fusion.dll")]
		private static extern int CreateAssemblyCache(out IGACAssemblyCache cache, int reserved);

		/// <summary>
		/// Asks Fusion first; failing that, returns the file among Assemblies whose full assembly
		/// name is name.
		/// </summary>
		public string ResolveLocation(string name, ProcessorArchitecture architecture)
		{
			return QueryCache(name, architecture) ?? this.Assemblies.Cast<string>().FirstOrDefault(path =>
				string.Equals(Path.GetFileNameWithoutExtension(path), name.Split(',')[0], StringComparison.OrdinalIgnoreCase)
				&& string.Equals(System.Reflection.AssemblyName.GetAssemblyName(path).FullName, name, StringComparison.OrdinalIgnoreCase));
		}

		private static string QueryCache(string name, ProcessorArchitecture architecture)
		{
			try
			{
				IGACAssemblyCache cache;
				if (CreateAssemblyCache(out cache, 0) != 0 || cache == null)
				{
					return null;
				}
				string fullName = name;
				if (architecture != ProcessorArchitecture.None && name.IndexOf("processorArchitecture", StringComparison.OrdinalIgnoreCase) < 0)
				{
					fullName = name + ", processorArchitecture=" + architecture.ToString();
				}
				string location = QueryPath(cache, fullName);
				if (location == null && fullName != name)
				{
					location = QueryPath(cache, name);
				}
				return location;
			}
			catch (DllNotFoundException)
			{
				return null;
			}
			catch (EntryPointNotFoundException)
			{
				return null;
			}
		}

		private static string QueryPath(IGACAssemblyCache cache, string name)
		{
			AssemblyInfo info = new AssemblyInfo();
			info.InfoSize = Marshal.SizeOf(typeof(AssemblyInfo));
			info.PathCapacity = 1024;
			info.CurrentPath = new string('\0', info.PathCapacity);
			if (cache.QueryAssemblyInfo(0, name, ref info) != 0 || info.CurrentPath == null)
			{
				return null;
			}
			string path = info.CurrentPath.TrimEnd('\0');
			return (path.Length != 0) ? path : null;
		}

		/// <summary>
		/// The files of the global assembly cache folders of the Windows directory (that of .NET 4
		/// too) and, where the running mscorlib has a gac folder beside its own (Mono), that gac
		/// and mscorlib.
		/// </summary>
		public IEnumerable Assemblies
		{
			get
			{
				ArrayList list = new ArrayList();
				string windows = Environment.GetEnvironmentVariable("windir");
				string gac = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(typeof(object).Assembly.Location)), "gac");
				if (Directory.Exists(gac))
				{
					list.Add(typeof(object).Assembly.Location);
					list.AddRange(Directory.GetFiles(gac, "*.dll", SearchOption.AllDirectories));
				}
				if (windows != null)
				{
					foreach (string root in new string[] { Path.Combine(windows, "assembly"), Path.Combine(windows, "Microsoft.NET", "assembly") })
					foreach (string folder in new string[] { "GAC", "GAC_MSIL", "GAC_32", "GAC_64" })
					{
						string path = Path.Combine(root, folder);
						if (Directory.Exists(path))
						{
							list.AddRange(Directory.GetFiles(path, "*.dll", SearchOption.AllDirectories));
						}
					}
				}
				return list;
			}
		}
	}

	internal static class ResolverDirectories
	{
		/// <summary>
		/// The architecture of the running process, used to pick the matching cache entry.
		/// </summary>
		public static ProcessorArchitecture GetProcessorArchitecture()
		{
			return (IntPtr.Size == 8) ? ProcessorArchitecture.amd64 : ProcessorArchitecture.x86;
		}
	}
}
