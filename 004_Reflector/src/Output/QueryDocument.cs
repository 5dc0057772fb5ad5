/*
 * Holds a saved query's fields as strings and moves them between an XML file and the
 * ReflectorQuery configuration object. The file has a "Query" root with one child element per
 * field, and the source code is stored in CDATA. Index is set to "-1" on Load, when built from a
 * ReflectorQuery, and in ToReflectorQuery, so a stored index is never read back. SourceCode
 * travels only through the XML file and is not copied to or from ReflectorQuery.
 */
using System.Linq;
using System.Xml.Linq;

namespace Reflector.Output
{
    sealed class QueryDocument
    {
        string name;
        string index;
        string outputType;
        string queryType;
        string showOnMenu;
        string sourceCode;
        
        /// <summary>
        /// Leaves every field null until it is set; Load uses this constructor and then fills the
        /// fields.
        /// </summary>
        public QueryDocument()
        { }

        public QueryDocument(Reflector.PowerCommands.Configuration.Query.ReflectorQuery reflectorQuery)
        {
            this.Name = reflectorQuery.Name;
            this.OutputType = reflectorQuery.OutputType;
            this.QueryType = reflectorQuery.QueryType;
            this.ShowOnMenu = reflectorQuery.ShowOnMenu;
            this.Index = "-1";
        }

        public string Name
        {
            get
            {
                return this.name;
            }
            set
            {
                this.name = value;
            }
        }

        public string Index
        {
            get
            {
                return this.index;
            }
            set
            {
                this.index = value;
            }
        }

        public string OutputType
        {
            get
            {
                return this.outputType;
            }
            set
            {
                this.outputType = value;
            }
        }

        public string QueryType
        {
            get
            {
                return this.queryType;
            }
            set
            {
                this.queryType = value;
            }
        }

        public string ShowOnMenu
        {
            get
            {
                return this.showOnMenu;
            }
            set
            {
                this.showOnMenu = value;
            }
        }

        public string SourceCode
        {
            get
            {
                return this.sourceCode;
            }
            set
            {
                this.sourceCode = value;
            }
        }

        public static QueryDocument Load(string path)
        {
            XDocument file = XDocument.Load(path);
            QueryDocument returnValue = new QueryDocument();
            // Takes the first child element with each name, so a missing element makes First()
            // throw InvalidOperationException. The file's Index element is not read.
            returnValue.Name = file.Root.Elements("Name").First().Value;
            returnValue.Index = "-1";
            returnValue.OutputType = file.Root.Elements("OutputType").First().Value;
            returnValue.QueryType = file.Root.Elements("QueryType").First().Value;
            returnValue.ShowOnMenu = file.Root.Elements("ShowOnMenu").First().Value;
            returnValue.SourceCode = file.Root.Elements("SourceCode").First().Value;
            return returnValue;
        }

        public void Save(string path)
        {
            // SourceCode is wrapped in XCData so that characters such as < and & stay unescaped in
            // the saved file.
            XDocument document = new XDocument(
               new XElement("Query",
                  new XElement("Name", this.Name),
                  new XElement("Index", this.Index),
                  new XElement("OutputType", this.OutputType),
                  new XElement("QueryType", this.QueryType),
                  new XElement("ShowOnMenu", this.ShowOnMenu),
                  new XElement("SourceCode", new XCData(this.SourceCode))
                )
            );
            document.Save(path);
        }

        /// <summary>
        /// The new ReflectorQuery gets Index "-1" whatever this document's Index holds.
        /// </summary>
        public Reflector.PowerCommands.Configuration.Query.ReflectorQuery ToReflectorQuery()
        {
            Reflector.PowerCommands.Configuration.Query.ReflectorQuery reflectorQuery = new Reflector.PowerCommands.Configuration.Query.ReflectorQuery();
            reflectorQuery.Index = "-1";
            reflectorQuery.Name = this.Name;
            reflectorQuery.OutputType = this.OutputType;
            reflectorQuery.QueryType = this.QueryType;
            reflectorQuery.ShowOnMenu = this.ShowOnMenu;
            return reflectorQuery;
        }
    }
}
