/*
 * Extends a module with its types grouped into namespaces.
 */
using System;

namespace Reflector.CodeModel
{
    public interface IModule2 : IModule, ICustomAttributeProvider, IModuleReference, IComparable
    {

        INamespaceCollection Namespaces { get; }
    }
}
