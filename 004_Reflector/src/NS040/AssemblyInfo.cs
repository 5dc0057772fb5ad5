namespace Reflector.NS040 {
	using System;
	using System.Reflection;

	/// <summary>
	/// Builds title strings from attributes on the executing assembly.
	/// </summary>
	internal sealed class AssemblyTitleInfo {
		public static string GetVersionedTitle() {
			Assembly assembly = Assembly.GetExecutingAssembly();
			if (assembly != null) {
				return GetTitle() + " " + new Version((((AssemblyFileVersionAttribute) assembly.GetCustomAttributes(typeof(AssemblyFileVersionAttribute), true)[0]).Version)).Major;
			}
			return GetTitle();
		}

		public static string GetTitle() {
			Assembly assembly = Assembly.GetExecutingAssembly();
			if (assembly != null) {
				// Throws if the assembly has no AssemblyTitleAttribute.
				return (((AssemblyTitleAttribute) assembly.GetCustomAttributes(typeof(AssemblyTitleAttribute), true)[0])).Title;
			}
			return "Null Application";
		}
	}
}
