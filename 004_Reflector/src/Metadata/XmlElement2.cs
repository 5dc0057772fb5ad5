/*
 * Holds an XML-like element as a name, an optional text value, attributes and child elements, and
 * renders it as indented markup through ToString. Children render themselves recursively, one tab
 * deeper per nesting level.
 */
using System.Xml;
using Reflector.CodeModel;
using System.Globalization;

namespace Reflector.Metadata
{
    class XmlElement2
    {
        public XmlElementCollection GetElements()
        {
            return m_elements;
        }

        /// <summary>
        /// An element with children writes its opening tag, each child's lines indented by a tab,
        /// and a closing tag. A childless element writes its value between tags, or "/&gt;" when
        /// the value is null. For example, a with child b of value x gives &lt;a&gt;, then a tab
        /// and &lt;b&gt;x&lt;/b&gt;, then &lt;/a&gt;.
        /// </summary>
        public override string ToString()
        {
            string resultString;
            using (System.IO.StringWriter builder = new System.IO.StringWriter( System.Globalization.CultureInfo.InvariantCulture ))
            {
                builder.Write( "<" );
                builder.Write( Name );

                // Each attribute is written by its own ToString, preceded by a space.
                foreach (XmlAttributeItem at in Attributes)
                {
                    builder.Write( " " );
                    builder.Write( at.ToString() );
                }

                if (GetElements().Count > 0)
                {
                    builder.Write( ">" );
                    builder.WriteLine();
                    foreach (XmlElement2 c in GetElements())
                    {
                        // Every line of the child's text gets another tab, including lines from
                        // grandchildren. Each rendering ends with a newline, so no blank line is
                        // added.
                        System.IO.StringReader reader = new System.IO.StringReader( c.ToString() );
                        while (reader.Peek() != -1)
                        {
                            builder.WriteLine( "\t" + reader.ReadLine() );
                        }
                    }
                    builder.Write( "</" + Name + ">" );
                    builder.WriteLine();
                }
                else
                {
                    // An empty-string value still produces <Name></Name>, not a self-closing tag.
                    if (Value != null)
                    {
                        builder.Write( ">" );
                        builder.Write( Value );
                        builder.Write( "</" + Name + ">" );
                        builder.WriteLine();
                    }
                    else
                    {
                        builder.Write( "/>" );
                        builder.WriteLine();
                    }
                }

                resultString= builder.ToString();
            }

            return resultString;
        }

        public XmlAttributeCollection Attributes
        {
            get
            {
                return m_attributes;
            }
        }

        public string Name
        {
            get
            {
                return m_name;
            }
            set
            {
                m_name = value;
            }
        }

        public string Value
        {
            get
            {
                return m_value;
            }
            set
            {
                m_value = value;
            }
        }

        private string m_name;
        private string m_value;
        private XmlElementCollection m_elements = new XmlElementCollection();
        private XmlAttributeCollection m_attributes = new XmlAttributeCollection();
    }
}
