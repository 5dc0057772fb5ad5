// Stand-in for the maker's core library (outside code that may not be used), written from its
// callers in 002_NewLifeSSOClient and 003_NewLifeSSOServer: only the members they call.
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace NewLife.Xml
{
    /// <summary>An entity read from and written to XML with XmlSerializer (root = the type name).</summary>
    public abstract class XmlEntity<T> where T : XmlEntity<T>, new()
    {
        /// <summary>Reads an entity from XML text; null for empty text.</summary>
        public static T Load(String xml)
        {
            if (String.IsNullOrEmpty(xml)) return null;

            using (StringReader reader = new StringReader(xml))
            {
                return new XmlSerializer(typeof(T)).Deserialize(reader) as T;
            }
        }

        /// <summary>Reads an entity from an XML file.</summary>
        public static T LoadFile(String file)
        {
            return Load(File.ReadAllText(file));
        }

        /// <summary>Writes the entity as XML with a utf-8 declaration.</summary>
        public String ToXml()
        {
            using (MemoryStream ms = new MemoryStream())
            {
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Encoding = new UTF8Encoding(false);
                settings.Indent = true;
                XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
                ns.Add("", "");
                using (XmlWriter writer = XmlWriter.Create(ms, settings))
                {
                    new XmlSerializer(typeof(T)).Serialize(writer, this, ns);
                }
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        /// <summary>Writes the entity to an XML file.</summary>
        public void Save(String file)
        {
            File.WriteAllText(file, ToXml());
        }
    }
}
