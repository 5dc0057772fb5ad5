/*
 * A menu entry definition read from an XML element. Its attributes give the id, text, shortcut
 * key, item type, image name, default state and an optional command class. An optional Placement
 * child gives its position, and each nested MenuItem element becomes a sub-item, read recursively
 * through the XElement constructor. Individual attributes are parsed by XmlAttributeReader, so the
 * values stored for missing attributes depend on that helper.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Reflector.AssemblyLoading;
using Reflector.PowerCommands.Common;
using System.Xml.Linq;

namespace Reflector.PowerCommands.Configuration.Addin
{
	public sealed class MenuItem
	{
        string id;
        string text;
        Keys keyBinding;
        Type commandType;
        MenuItemType type;
        Placement placement;
        string imageName;
        string _default;
        List<MenuItem> subItems;
		
        /// <summary>
        /// SubItems is created here and its setter is private, so callers can add to the list but
        /// cannot replace it.
        /// </summary>
        public MenuItem()
		{
			SubItems = new List<MenuItem>();
		}

        /// <summary>
        /// Chains to this() so that SubItems exists before Read adds children to it.
        /// </summary>
        public MenuItem(XElement element)
            : this()
        {
            this.Read(element);
        }
        
        public Type CommandType
        {
            get
            {
                return this.commandType;
            }
            set
            {
                this.commandType = value;
            }
        }

        /// <summary>
        /// CommandBarBuilder treats "checked" in any letter case as ticked.
        /// </summary>
        public string Default
        {
            get
            {
                return this._default;
            }
            set
            {
                this._default = value;
            }
        }

		public string Id
		{
			get
			{
				return this.id;
			}
			set
			{
				this.id = value;
			}
		}

		public string ImageName
		{
			get
			{
				return this.imageName;
			}
			set
			{
				this.imageName = value;
			}
		}

        public MenuItemType ItemType
        {
            get
            {
                return this.type;
            }
            set
            {
                this.type = value;
            }
        }

        public Keys KeyBinding
		{
			get
			{
				return this.keyBinding;
			}
			set
			{
				this.keyBinding = value;
			}
		}

        public Placement Placement
        {
            get
            {
                return this.placement;
            }
            set
            {
                this.placement = value;
            }
        }

		public List<MenuItem> SubItems
		{
			get
			{
				return this.subItems;
			}
			private set
			{
				this.subItems = value;
			}
        }

		public string Text
		{
			get
			{
				return this.text;
			}
			set
			{
				this.text = value;
			}
		}

        private void Read(XElement element)
        {
            this.Id = XmlAttributeReader.GetStringAttribute(element, "id");
            this.Text = XmlAttributeReader.GetStringAttribute(element, "text");
            this.KeyBinding = XmlAttributeReader.GetEnumAttribute<System.Windows.Forms.Keys>(element, "shortcut");
            this.ItemType = XmlAttributeReader.GetEnumAttribute<Reflector.PowerCommands.Common.MenuItemType>(element, "type");
            this.ImageName = XmlAttributeReader.GetStringAttribute(element, "image");
            this.Default = XmlAttributeReader.GetStringAttribute(element, "default");
            
            // Type.GetType with throwOnError false returns null for a class name that does not
            // resolve, so CommandType stays null both for an unknown class and when the attribute
            // is absent.
            if (element.Attribute("class") != null)
                this.CommandType = Type.GetType(XmlAttributeReader.GetStringAttribute(element, "class"), false); 
            
            if (element.Element("Placement") != null)
                this.Placement = new Placement(element.Element("Placement"));
            
            // Only direct MenuItem children are read here; deeper levels are read by each child's
            // own constructor.
            foreach (XElement subElement in element.Elements("MenuItem"))
                this.SubItems.Add(new MenuItem(subElement));
        }
	}
}
