using Reflector.CodeModel;
using Reflector.Common;

namespace Reflector.Documentation
{
    /// <summary>
    /// Finds the assembly an item belongs to; a namespace is placed by its first type.
    /// </summary>
    internal static class AssemblyLocator
    {
        public static IAssemblyReference GetAssembly(object value)
        {
            INamespace namespaceItem = value as INamespace;
            if (namespaceItem != null)
            {
                foreach (ITypeDeclaration type in namespaceItem.Types)
                {
                    return NameFormatter.GetAssembly(type);
                }
                return null;
            }
            return NameFormatter.GetAssembly(value);
        }
    }
}
