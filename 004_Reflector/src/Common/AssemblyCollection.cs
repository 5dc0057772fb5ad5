namespace Reflector.Common
{
    using Reflector;
    using Reflector.Documentation;
    using System;
    using System.Collections;
    using System.Globalization;
    using System.IO;

    /// <summary>
    /// The named assembly lists and which one is active. In the configuration the section
    /// "AssemblyManager" holds the list names as keys "0", "1", ... and the index of the active
    /// list as "ActiveList"; list i keeps its locations as keys "0", "1", ... in section
    /// "AssemblyList" + i.
    /// </summary>
    internal class AssemblyCollection : IEnumerable
    {
		private ArrayList lists = new ArrayList();
		private NamedStringList selected;

		public void Add(NamedStringList value)
		{
			this.lists.Add(value);
		}

		public void Clear()
		{
			this.lists.Clear();
			this.selected = null;
		}

		public IEnumerator GetEnumerator()
		{
			return this.lists.GetEnumerator();
		}

		public NamedStringList GetSelected()
		{
			return this.selected;
		}

		public void SetSelected(NamedStringList value)
		{
			this.selected = value;
		}

		/// <summary>
		/// Null only when lists were added without one being selected.
		/// </summary>
		public NamedStringList GetActiveList()
		{
			return this.selected;
		}

		/// <summary>
		/// Always leaves an active list: an empty default list when the configuration holds none,
		/// and the first list when the stored index is missing or out of range.
		/// </summary>
		public void Load(ConfigurationStore configuration)
		{
			this.Clear();
			IConfiguration index = configuration["AssemblyManager"];
			for (int i = 0; index.HasProperty(Key(i)); i++)
			{
				NamedStringList list = new NamedStringList();
				list.Name = index.GetProperty(Key(i));
				IConfiguration section = configuration["AssemblyList" + Key(i)];
				for (int j = 0; section.HasProperty(Key(j)); j++)
				{
					list.GetLocations().Add(section.GetProperty(Key(j)));
				}
				this.lists.Add(list);
			}
			if (this.lists.Count == 0)
			{
				this.lists.Add(new NamedStringList());
			}
			int active;
			if (!int.TryParse(index.GetProperty("ActiveList", "0"), NumberStyles.None, CultureInfo.InvariantCulture, out active) || (active >= this.lists.Count))
			{
				active = 0;
			}
			this.selected = (NamedStringList)this.lists[active];
		}

		/// <summary>
		/// Sections of lists beyond the new count are cleared, so a shorter collection leaves no
		/// stale list behind (ConfigurationStore does not write empty sections).
		/// </summary>
		public void Save(ConfigurationStore configuration)
		{
			IConfiguration index = configuration["AssemblyManager"];
			int oldCount = 0;
			while (index.HasProperty(Key(oldCount)))
			{
				oldCount++;
			}
			index.Clear();
			for (int i = 0; i < this.lists.Count; i++)
			{
				NamedStringList list = (NamedStringList)this.lists[i];
				index.SetProperty(Key(i), list.Name);
				IConfiguration section = configuration["AssemblyList" + Key(i)];
				section.Clear();
				for (int j = 0; j < list.GetLocations().Count; j++)
				{
					section.SetProperty(Key(j), list.GetLocations()[j]);
				}
			}
			for (int i = this.lists.Count; i < oldCount; i++)
			{
				configuration["AssemblyList" + Key(i)].Clear();
			}
			if (this.selected != null && this.lists.Contains(this.selected))
			{
				index.SetProperty("ActiveList", Key(this.lists.IndexOf(this.selected)));
			}
		}

		/// <summary>
		/// Reads a list file (.reflector, in the configuration file format) and makes its active
		/// list the active one here. An unnamed list takes the file name; a list of the same name
		/// is replaced. A file name with wildcards imports each matching file.
		/// </summary>
		public void Import(string fileName)
		{
			string pattern = Path.GetFileName(fileName);
			if (pattern.IndexOfAny(new char[] { '*', '?' }) != -1)
			{
				string directory = Path.GetDirectoryName(fileName);
				foreach (string file in Directory.GetFiles((directory.Length == 0) ? Environment.CurrentDirectory : directory, pattern))
				{
					this.Import(file);
				}
				return;
			}
			ConfigurationStore configuration = new ConfigurationStore();
			configuration.Load(fileName);
			AssemblyCollection imported = new AssemblyCollection();
			imported.Load(configuration);
			NamedStringList list = imported.GetActiveList();
			if (list.Name.Length == 0)
			{
				list.Name = Path.GetFileNameWithoutExtension(fileName);
			}
			for (int i = this.lists.Count - 1; i >= 0; i--)
			{
				if (((NamedStringList)this.lists[i]).Name == list.Name)
				{
					this.lists.RemoveAt(i);
				}
			}
			this.lists.Add(list);
			this.selected = list;
		}

		/// <summary>
		/// The framework sets offered for populating an empty list; the first is selected.
		/// </summary>
		public static AssemblyCollection CreateDefault()
		{
			string[] names = new string[] { "mscorlib", "System", "System.Data", "System.Drawing", "System.Web", "System.Windows.Forms", "System.Xml" };
			string framework2 = @"%SystemRoot%\Microsoft.NET\Framework\v2.0.50727\";
			string framework4 = @"%SystemRoot%\Microsoft.NET\Framework\v4.0.30319\";
			string referenceAssemblies35 = @"%ProgramFiles%\Reference Assemblies\Microsoft\Framework\v3.5\";
			AssemblyCollection collection = new AssemblyCollection();
			NamedStringList net40 = CreateList(".NET 4.0", framework4, names);
			net40.GetLocations().Add(framework4 + "System.Core.dll");
			net40.GetLocations().Add(framework4 + "System.Xml.Linq.dll");
			collection.Add(net40);
			NamedStringList net35 = CreateList(".NET 3.5", framework2, names);
			net35.GetLocations().Add(referenceAssemblies35 + "System.Core.dll");
			net35.GetLocations().Add(referenceAssemblies35 + "System.Xml.Linq.dll");
			collection.Add(net35);
			collection.Add(CreateList(".NET 2.0", framework2, names));
			collection.SetSelected(net40);
			return collection;
		}

		private static NamedStringList CreateList(string name, string directory, string[] assemblyNames)
		{
			NamedStringList list = new NamedStringList();
			list.Name = name;
			foreach (string assemblyName in assemblyNames)
			{
				list.GetLocations().Add(directory + assemblyName + ".dll");
			}
			return list;
		}

		private static string Key(int value)
		{
			return value.ToString(CultureInfo.InvariantCulture);
		}
    }
}
