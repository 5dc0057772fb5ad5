/*
 * Reads the Menu, ContextMenu and ToolBar children of an element into three lists. MenuLocation
 * parses each child's attributes.
 */
using System.Collections.Generic;
using System.Xml.Linq;

namespace Reflector.PowerCommands.Configuration.Addin
{
	/// <summary>
	/// The Menu, ContextMenu and ToolBar children of a MenuItem's Placement element.
	/// </summary>
	public sealed class Placement
	{
		public Placement(XElement element)
		{
			this.Menus = Read(element, "Menu");
			this.ContextMenus = Read(element, "ContextMenu");
			this.ToolBars = Read(element, "ToolBar");
		}

		public List<MenuLocation> Menus { get; set; }

		public List<MenuLocation> ContextMenus { get; set; }

		public List<MenuLocation> ToolBars { get; set; }

		/// <summary>
		/// Children are kept in document order. When none of a given name exist, the result is an
		/// empty list, never null.
		/// </summary>
		private static List<MenuLocation> Read(XElement element, string name)
		{
			List<MenuLocation> locations = new List<MenuLocation>();
			foreach (XElement location in element.Elements(name))
				locations.Add(new MenuLocation(location));
			return locations;
		}
	}
}
