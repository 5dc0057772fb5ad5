/*
 * Keeps named configuration sections in a sorted list and reads and writes them as text, with a
 * [name] header before each section's own content. Sections are created on first lookup through
 * the indexer, which Load also uses. Save writes the sections in key order and skips empty ones.
 */
namespace Reflector.Common
{
    using Reflector;
    using System;
    using System.Collections;
    using System.IO;
    using System.Resources;

    internal class ConfigurationStore : IConfigurationManager
    {
		private SortedList sections = new SortedList();

		public void Load(Stream stream)
		{
			using (StreamReader reader = new StreamReader(stream))
			{
				while (reader.Peek() != -1)
				{
					string str = reader.ReadLine().Trim();
					if ((str.Length > 0) && str.StartsWith("[") && str.EndsWith("]"))
					{
						// Strips the brackets, so "[Window]" becomes Window, and the name
						// AssemblyLoader is mapped to AssemblyManager. Lines that are not headers
						// are skipped here; the section's Load is handed the same reader to read
						// its content.
						string key = str.Substring(1, str.Length - 2);
						if (key == "AssemblyLoader")
						{
							key = "AssemblyManager";
						}
						((ConfigurationSection)this[key]).Load(reader);
					}
				}
			}
		}

		public void Load(string fileName)
		{
			// A missing file is not an error; the store keeps the sections it already has.
			if (File.Exists(fileName))
			{
				using (Stream stream = File.OpenRead(fileName))
				{
					this.Load(stream);
				}
			}
		}

		public void Save(Stream stream)
		{
			StreamWriter writer = new StreamWriter(stream);
			IDictionaryEnumerator enumerator = sections.GetEnumerator();
			while (enumerator.MoveNext())
			{
                ConfigurationSection configuration = (ConfigurationSection)enumerator.Value;
				if (!configuration.IsEmpty())
				{
					writer.WriteLine();
					writer.Write("[");
					writer.Write((string)enumerator.Key);
					writer.Write("]");
					writer.WriteLine();
					configuration.Save(writer);
				}
			}
			// Flushes without closing the stream, which ToString needs so it can rewind the stream
			// and read it back.
			writer.Flush();
		}

		public void Save(string fileName)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(fileName));
			Stream stream = null;
			try
			{
				stream = File.Create(fileName);
				this.Save(stream);
			}
			finally
			{
				if (stream != null)
				{
					stream.Close();
				}
			}
		}

		public override string ToString()
		{
			string str = string.Empty;
			using (MemoryStream stream = new MemoryStream())
			{
				this.Save(stream);
				stream.Position = 0L;
				using (StreamReader reader = new StreamReader(stream))
				{
					str = reader.ReadToEnd();
				}
			}
			return str;
		}

		public IConfiguration this[string name]
		{
			get
			{
				if (!sections.Contains(name))
				{
					sections.Add(name, new ConfigurationSection());
				}
				return (IConfiguration)sections[name];
			}
		}
    }
}
