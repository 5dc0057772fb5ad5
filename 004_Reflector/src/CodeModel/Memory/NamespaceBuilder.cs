using Reflector.Collections;

namespace Reflector.CodeModel.Memory
{
    /// <summary>
    /// Builds a module's namespace view: its top-level types grouped by namespace name.
    /// </summary>
    public static class NamespaceBuilder
    {
        public static INamespaceCollection Convert(ITypeDeclarationCollection types)
        {
            return CreateNamespaces(types);
        }

        public static INamespaceCollection CreateNamespaces(ITypeDeclarationCollection types)
        {
            INamespaceCollection namespaces = new TypeDeclarationGroups();
            foreach (ITypeDeclaration type in types)
            {
                namespaces.AddTypeDeclaration(type);
            }
            return namespaces;
        }
    }
}
