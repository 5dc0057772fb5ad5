using System;
using System.Reflection;

namespace Reflector.NS040
{
	/// <summary>
	/// Version facts of the product assembly.
	/// </summary>
	internal static class ProductVersionInfo
	{
		/// <summary>
		/// The mode the assembly declares in its AssemblyConfiguration attribute (an Assembly, or
		/// the assembly of the object's type; null means the product assembly). Only the exact
		/// names Global and Download count; a missing attribute or any other text is Local.
		/// </summary>
		public static DistributionMode GetDistributionMode(object source)
		{
			Assembly assembly = (source == null) ? typeof(ProductVersionInfo).Assembly : (source as Assembly ?? source.GetType().Assembly);
			object[] attributes = assembly.GetCustomAttributes(typeof(AssemblyConfigurationAttribute), false);
			if (attributes.Length != 0)
			{
				string configuration = ((AssemblyConfigurationAttribute)attributes[0]).Configuration;
				if (configuration == DistributionMode.Global.ToString())
				{
					return DistributionMode.Global;
				}
				if (configuration == DistributionMode.Download.ToString())
				{
					return DistributionMode.Download;
				}
			}
			return DistributionMode.Local;
		}

		/// <summary>
		/// The product version as text, used to mark the first run of each version.
		/// </summary>
		public static string GetProductVersion()
		{
			return AssemblyVersionHelper.GetAssemblyVersion(typeof(ProductVersionInfo).Assembly).ToString();
		}
	}
}
