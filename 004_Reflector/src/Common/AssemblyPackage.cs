/*
 * Wraps a loaded assembly as a plug-in. Load creates an instance of every non-abstract class in
 * the assembly that implements IPackage, loads it with the given service provider, and keeps it.
 * Unload and Dispose unload the kept packages in the order they were loaded.
 */
using System;
using System.Reflection;
using System.Collections.Generic;

namespace Reflector.Common
{
	internal class AssemblyPackage : IPlugin, IDisposable
	{
		public AssemblyPackage(string location, Assembly assembly)
		{
			this.location = location;
			this.assembly = assembly;
		}

		public void Dispose()
		{
			this.Unload();
		}

		public void Load(IServiceProvider serviceProvider)
		{
			IPackage package;
			foreach (Type type in this.assembly.GetTypes())
			{
				if (typeof(IPackage).IsAssignableFrom(type) && !type.IsAbstract && !type.IsInterface)
				{
					package = (IPackage)Activator.CreateInstance(type);
					package.Load(serviceProvider);
					// A package is kept only after its Load returns, so one whose Load throws is
					// never unloaded later.
					this.packages.Add(package);
				}
			}
		}

		public List<IPackage> GetPackages()
		{
			// Returns the live list rather than a copy.
			return this.packages;
		}

		public void Unload()
		{
			foreach (IPackage package in this.packages)
			{
				package.Unload();
			}
		}

		public string Location
		{
			get { return this.location; }
		}

		public string Name
		{
			get { return this.assembly.GetName().Name; }
		}

		string location;
		Assembly assembly;
		List<IPackage> packages = new List<IPackage>();
	}
}
