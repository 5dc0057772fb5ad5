/*
 * Produces the C# source a new query starts from: a fixed using block followed by a GeneratedQuery
 * class. A query type that QueryTypeRegistry maps to an interface gets a class typed to that
 * interface, which hands back the active item. Any other name, including "Assembly Manager" and
 * unknown names, gets a class that lists the loaded assemblies. Both templates pass through
 * string.Format, which is why their braces are doubled.
 */
namespace Reflector.Output
{
    /// <summary>
    /// The source a new query starts from: a GeneratedQuery class for the query type, listing the
    /// loaded assemblies ("Assembly Manager") or the active item (any other type).
    /// </summary>
    internal static class QueryTemplate
    {
        /// <summary>
        /// Prepended to both templates so the generated class can use LINQ, the code model types,
        /// the query interfaces and CodeIdentifier.
        /// </summary>
        private const string Usings =
            "using System.Collections.Generic;\r\n" +
            "using System.Linq;\r\n" +
            "using Reflector.CodeModel;\r\n" +
            "using Reflector.PowerCommands.Configuration.Query;\r\n" +
            "using Reflector.Review.Data;\r\n\r\n";

        private const string AssemblyManagerQuery =
            "public class GeneratedQuery : IAssemblyManagerQuery\r\n{{\r\n" +
            "    public IAssemblyManager AssemblyManager {{ get; set; }}\r\n\r\n" +
            "    public IEnumerable<string> ExecuteQueryForConsole()\r\n    {{\r\n" +
            "        return from IAssembly assembly in this.AssemblyManager.Assemblies select assembly.ToString();\r\n    }}\r\n\r\n" +
            "    public IEnumerable<CodeIdentifier> ExecuteQueryForListView()\r\n    {{\r\n" +
            "        return from IAssembly assembly in this.AssemblyManager.Assemblies select new CodeIdentifier(assembly);\r\n    }}\r\n\r\n" +
            "    public string LinqText\r\n    {{\r\n        get {{ return \"from IAssembly assembly in AssemblyManager.Assemblies select assembly\"; }}\r\n    }}\r\n}}\r\n";

        /// <summary>
        /// {0} is replaced by the interface name; for example, "Method" gives
        /// IQuery&lt;IMethodDeclaration&gt;. SetActiveItem casts to that type, so an item of
        /// another kind makes the cast throw.
        /// </summary>
        private const string ActiveItemQuery =
            "public class GeneratedQuery : IQuery<{0}>\r\n{{\r\n" +
            "    public IAssemblyManager AssemblyManager {{ get; set; }}\r\n\r\n" +
            "    public {0} ActiveItem {{ get; private set; }}\r\n\r\n" +
            "    public void SetActiveItem(object activeItem)\r\n    {{\r\n        this.ActiveItem = ({0})activeItem;\r\n    }}\r\n\r\n" +
            "    public IEnumerable<string> ExecuteQueryForConsole()\r\n    {{\r\n" +
            "        return new string[] {{ this.ActiveItem.ToString() }};\r\n    }}\r\n\r\n" +
            "    public IEnumerable<CodeIdentifier> ExecuteQueryForListView()\r\n    {{\r\n" +
            "        return new CodeIdentifier[] {{ new CodeIdentifier(this.ActiveItem) }};\r\n    }}\r\n\r\n" +
            "    public string LinqText\r\n    {{\r\n        get {{ return \"ActiveItem\"; }}\r\n    }}\r\n}}\r\n";

        public static string GetSourceCode(string queryType)
        {
            string interfaceName;
            if (!QueryTypeRegistry.GetInterfaceNames().TryGetValue(queryType, out interfaceName))
            {
                // Formatting with no arguments still turns each "{{" and "}}" into a single brace.
                // Returning the constant unformatted would leave doubled braces that do not
                // compile.
                return Usings + string.Format(AssemblyManagerQuery);
            }
            return Usings + string.Format(ActiveItemQuery, interfaceName);
        }
    }
}
