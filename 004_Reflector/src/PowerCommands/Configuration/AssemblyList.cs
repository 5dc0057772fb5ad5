/*
 * Keeps named groups of assembly paths as a flat list of AssemblyItem entries, where a group is
 * all the items that share a list name. XmlSerializer saves and loads the list, and the Items
 * array is the serialized form.
 */
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml.Serialization;

namespace Reflector.PowerCommands.Configuration
{
    public sealed class AssemblyList
    {
        private List<AssemblyItem> itemList;

        public AssemblyList()
        {
            this.itemList = new List<AssemblyItem>();
        }

        /// <summary>
        /// Each string is either a bare path, which goes into the "Default" list, or
        /// "path|listName". For example, "a.dll|Tools" gives list "Tools" and path "a.dll". If
        /// there are extra '|' parts, only the first two are used.
        /// </summary>
        public AssemblyList(List<string> assemblyNames)
        {
            this.itemList = new List<AssemblyItem>();
            foreach (string assemblyName in assemblyNames)
            {
                if (assemblyName.IndexOf("|") < 0)
                    itemList.Add(new AssemblyItem("Default", assemblyName));
                else
                {
                    string[] pair = assemblyName.Split('|');
                    string listName = pair[1];
                    string assemblyPath = pair[0];
                    itemList.Add(new AssemblyItem(listName, assemblyPath));
                }
            }
        }
        
        /// <summary>
        /// The getter returns a new array, so changing that array does not change the list. The
        /// setter replaces the list with a copy of the given array, and this is how XmlSerializer
        /// fills it on load.
        /// </summary>
        [XmlArray("Items")]
        public AssemblyItem[] Items
        {
            get
            {
                return this.itemList.ToArray();
            }
            set
            {
                this.itemList = new List<AssemblyItem>(value);
            }
        }

        public void Add(string listName, string assemblyPath)
        {
            this.itemList.Add(new AssemblyItem(listName, assemblyPath));
        }

        /// <summary>
        /// Distinct keeps each list name once, in first-seen order.
        /// </summary>
        public List<string> GetListNames()
        {
            return this.itemList.Select(x => x.ListName).Distinct().ToList();
        }

        public static AssemblyList Load(string fileName)
        {
            var serializer = new XmlSerializer(typeof(AssemblyList));
            using (FileStream fromStream = new FileStream(fileName, FileMode.Open, FileAccess.Read))
                return (AssemblyList)serializer.Deserialize(fromStream);
        }

        /// <summary>
        /// Appends " (Copy)" to an item's list name when the name is in listNames or equals the
        /// name most recently renamed. The comparison uses the name from before renaming. With
        /// listNames ["Tools"], two items named "Tools" both become "Tools (Copy)".
        /// </summary>
        public void RenameDuplicates(List<string> listNames)
        {
            string previousItemName = string.Empty;
            foreach (var item in this.itemList)
            {
                if (item.ListName == previousItemName || listNames.Contains(item.ListName))
                {
                    previousItemName = item.ListName;
                    item.ListName += " (Copy)";
                }
            }
        }

        public void Save(string fileName)
        {
            var serializer = new XmlSerializer(typeof(AssemblyList));
            // FileMode.Create overwrites any existing file at fileName.
            using (FileStream toStream = new FileStream(fileName, FileMode.Create, FileAccess.ReadWrite))
                serializer.Serialize(toStream, this);
        }
    }
}
