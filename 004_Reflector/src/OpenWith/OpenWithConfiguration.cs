/*
 * Keeps the Open With entries as a list of NamePair values backed by the
 * "Reflector.PowerCommands.OpenWith" configuration section.
 */
using System;
using System.Collections.Generic;
using Reflector.Output;
using System.Windows.Forms;
using Reflector.AssemblyLoading;

namespace Reflector.OpenWith
{
	internal sealed class OpenWithConfiguration : Reflector.PowerCommands.Configuration.IAddinConfiguration
	{
		private List<NamePair> entries = new List<NamePair>();
		private IConfiguration configuration;
		#region IAddinConfiguration Members
		public OpenWithConfiguration(System.IServiceProvider serviceProvider)
		{
			IConfigurationManager configurationManager = (IConfigurationManager)serviceProvider.GetService(typeof(IConfigurationManager));
			configuration = configurationManager["Reflector.PowerCommands.OpenWith"];
		}

		/// <summary>
		/// Returns the live list, so caller edits are what Save writes.
		/// </summary>
		public List<NamePair> GetEntries()
		{
			return entries;
		}

		/// <summary>
		/// Rebuilds the list from the section's stored values, discarding unsaved edits.
		/// </summary>
		public void Populate()
		{
			entries.Clear();
			foreach (string value in Reflector.AssemblyLoading.ConfigurationReader.GetValues(configuration))
			{
				entries.Add(new NamePair(value));
			}
		}

		/// <summary>
		/// Replaces the whole section, storing each entry's delimited text under its position "0",
		/// "1" and so on.
		/// </summary>
		public void Save()
		{
			configuration.Clear();
			for (int index = 0; index < entries.Count; index++)
			{
				configuration.SetProperty(index.ToString(), entries[index].ToDelimitedString());
			}
		}

		#endregion
	}
}
