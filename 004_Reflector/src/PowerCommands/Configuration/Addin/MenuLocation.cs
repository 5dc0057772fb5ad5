using System.Xml.Linq;
using Reflector.AssemblyLoading;

namespace Reflector.PowerCommands.Configuration.Addin
{
	/// <summary>
	/// Where a command goes: the command bar Id, the position Index (-1 appends) and, for a
	/// top-level menu, the Identifier the new menu gets.
	/// </summary>
	public sealed class MenuLocation
	{
		public MenuLocation(XElement element)
		{
			this.Id = XmlAttributeReader.GetStringAttribute(element, "id");
			this.Index = XmlAttributeReader.GetIntAttribute(element, "index");
			this.Identifier = XmlAttributeReader.GetStringAttribute(element, "identifier");
		}

		public string Id { get; set; }

		public int Index { get; set; }

		public string Identifier { get; set; }
	}
}
