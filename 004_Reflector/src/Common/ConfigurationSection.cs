namespace Reflector.Common
{
    using Reflector;
    using System;
    using System.Collections;
    using System.ComponentModel;
    using System.IO;

    /// <summary>
    /// One section of the configuration file: string values by name, written as name="value"
    /// lines under the section's [name] header.
    /// </summary>
    internal class ConfigurationSection : IConfiguration
    {
		private SortedList properties = new SortedList(StringComparer.Ordinal);

		public event PropertyChangedEventHandler PropertyChanged;

		public bool IsEmpty()
		{
			return (this.properties.Count == 0);
		}

		public void Clear()
		{
			if (this.properties.Count != 0)
			{
				this.properties.Clear();
				this.OnPropertyChanged(string.Empty);
			}
		}

		public void ClearProperty(string name)
		{
			if (this.properties.Contains(name))
			{
				this.properties.Remove(name);
				this.OnPropertyChanged(name);
			}
		}

		public string GetProperty(string name)
		{
			return (string)this.properties[name];
		}

		public string GetProperty(string name, string defaultValue)
		{
			string value = this.GetProperty(name);
			return (value != null) ? value : defaultValue;
		}

		public bool HasProperty(string name)
		{
			return this.properties.Contains(name);
		}

		public void SetProperty(string name, string value)
		{
			if (value == null)
			{
				this.ClearProperty(name);
			}
			else if (this.GetProperty(name) != value)
			{
				this.properties[name] = value;
				this.OnPropertyChanged(name);
			}
		}

		/// <summary>
		/// A value equal to the default is not stored, so the file keeps only what differs.
		/// </summary>
		public void SetProperty(string name, string value, string defaultValue)
		{
			this.SetProperty(name, (value == defaultValue) ? null : value);
		}

		/// <summary>
		/// Reads name="value" lines up to the next [section] line or the end of the file; the
		/// header line itself is left for ConfigurationStore.Load.
		/// </summary>
		public void Load(StreamReader reader)
		{
			while ((reader.Peek() != -1) && (reader.Peek() != '['))
			{
				string line = reader.ReadLine().Trim();
				int index = line.IndexOf('=');
				if (index > 0)
				{
					string value = line.Substring(index + 1).Trim();
					if ((value.Length >= 2) && value.StartsWith("\"") && value.EndsWith("\""))
					{
						value = value.Substring(1, value.Length - 2);
					}
					this.properties[line.Substring(0, index).Trim()] = value;
				}
			}
		}

		public void Save(StreamWriter writer)
		{
			foreach (DictionaryEntry entry in this.properties)
			{
				writer.Write((string)entry.Key);
				writer.Write("=\"");
				writer.Write((string)entry.Value);
				writer.WriteLine("\"");
			}
		}

		protected virtual void OnPropertyChanged(string name)
		{
			if (this.PropertyChanged != null)
			{
				this.PropertyChanged(this, new PropertyChangedEventArgs(name));
			}
		}
    }
}
