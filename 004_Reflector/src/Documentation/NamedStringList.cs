using System.Collections.Generic;

namespace Reflector.Documentation
{
	/// <summary>
	/// One named assembly list: the file locations of its assemblies, in load order. The default
	/// list has an empty name.
	/// </summary>
	internal sealed class NamedStringList
	{
		private string name = string.Empty;
		private List<string> locations = new List<string>();

		public string Name
		{
			get { return this.name; }
			set { this.name = value; }
		}

		public List<string> GetLocations()
		{
			return this.locations;
		}
	}
}
