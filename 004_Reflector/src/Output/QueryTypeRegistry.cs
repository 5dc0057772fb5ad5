/*
 * Keeps one table of query types and serves two of its columns as dictionaries keyed by display
 * name. One gives command bar ids for the "Run Query" menus; the other gives code model interface
 * names for QueryTemplate. Each call builds a new dictionary from the table, so callers may change
 * what they get back without affecting the table.
 */
using System.Collections.Generic;

namespace Reflector.Output
{
    /// <summary>
    /// Per query type (the choices of the save dialog): the context menu whose "Run Query" submenu
    /// lists its queries, and the code model interface the browser's active item must have.
    /// </summary>
    internal static class QueryTypeRegistry
    {
        /// <summary>
        /// The columns are display name, command bar id and interface name. "Assembly Manager" has
        /// a null interface, so GetInterfaceNames returns 10 entries without it, while
        /// GetCommandBarNames returns all 11.
        /// </summary>
        private static readonly string[,] types = new string[,]
        {
            { "Assembly Manager", "Tools", null },
            { "Assembly", "Browser.Assembly", "IAssembly" },
            { "Assembly Reference", "Browser.AssemblyReference", "IAssemblyReference" },
            { "Module Reference", "Browser.ModuleReference", "IModuleReference" },
            { "Module", "Browser.Module", "IModule" },
            { "Resource", "Browser.Resource", "IResource" },
            { "Type", "Browser.TypeDeclaration", "ITypeDeclaration" },
            { "Field", "Browser.FieldDeclaration", "IFieldDeclaration" },
            { "Method", "Browser.MethodDeclaration", "IMethodDeclaration" },
            { "Event", "Browser.EventDeclaration", "IEventDeclaration" },
            { "Property", "Browser.PropertyDeclaration", "IPropertyDeclaration" }
        };

        public static Dictionary<string, string> GetCommandBarNames()
        {
            return GetColumn(1);
        }

        public static Dictionary<string, string> GetInterfaceNames()
        {
            return GetColumn(2);
        }

        private static Dictionary<string, string> GetColumn(int column)
        {
            Dictionary<string, string> names = new Dictionary<string, string>();
            for (int row = 0; row < types.GetLength(0); row++)
            {
                if (types[row, column] != null)
                {
                    // Dictionary.Add throws on a repeated key, so display names must stay unique
                    // across rows.
                    names.Add(types[row, 0], types[row, column]);
                }
            }
            return names;
        }
    }
}
