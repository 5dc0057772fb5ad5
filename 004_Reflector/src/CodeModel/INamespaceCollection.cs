/*
 * Namespaces looked up by name string rather than by index. It is filled by adding type
 * declarations one at a time and reports a count.
 */
using System.Collections;

namespace Reflector.CodeModel
{
    public interface INamespaceCollection : IEnumerable
    {
        void AddTypeDeclaration(ITypeDeclaration typeDeclaration);
        int Count
        {
            get; 
        }
        INamespace this[string namespaceName] { get; }
    }
}
