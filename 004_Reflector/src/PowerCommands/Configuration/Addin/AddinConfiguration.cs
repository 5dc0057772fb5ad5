/*
 * Loads the add-in's menu definition from an XML file embedded in the assembly. It builds one
 * MenuItem per MenuItem element under the root; MenuItems stays unset until Read runs on the
 * shared Instance.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;

namespace Reflector.PowerCommands.Configuration.Addin
{
	/// <summary>
	/// The add-in's menu definition: the MenuItem elements of PowerCommands.xml, which ships
	/// inside the assembly.
	/// </summary>
	public sealed class AddinConfiguration
	{
		private const string ResourceName = "Reflector.PowerCommands.Configuration.Addin.PowerCommands.xml";
		private static AddinConfiguration instance = new AddinConfiguration();

		public static AddinConfiguration Instance
		{
			get { return instance; }
			set { instance = value; }
		}

		public List<MenuItem> MenuItems { get; set; }

		public void Read()
		{
			// The name must match the embedded resource exactly. A wrong name gives a null stream,
			// and loading then throws.
			using (Stream stream = typeof(AddinConfiguration).Assembly.GetManifestResourceStream(ResourceName))
			{
				List<MenuItem> items = new List<MenuItem>();
				foreach (XElement element in XDocument.Load(stream).Root.Elements("MenuItem"))
					items.Add(new MenuItem(element));
				// Assigned only after every element is parsed, so a failure part-way keeps the
				// previous list.
				this.MenuItems = items;
			}
		}
	}
}
