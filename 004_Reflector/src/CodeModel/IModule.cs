/*
 * A module within an assembly. It holds its location, the types it declares, assembly and module
 * references, unmanaged resources and a Guid version. It also exposes PE layout settings: file
 * alignment, PE32+, 32-bit required and target runtime version.
 */
using System;

namespace Reflector.CodeModel
{
    public interface IModule : ICustomAttributeProvider, IModuleReference, IComparable
{
        IAssembly Assembly { get; set; }

        IAssemblyReferenceCollection AssemblyReferences { get; }

        int FileAlignment { get; set; }

        /// <summary>
        /// Itanium has only a getter, while the other platform flags are settable.
        /// </summary>
        bool Itanium { get; }

        string Location { get; set; }

        IModuleReferenceCollection ModuleReferences { get; }

        bool Pe32Plus { get; set; }

        bool Required32Bit { get; set; }

        string TargetRuntimeVersion { get; set; }
        /// <summary>
        /// Types, AssemblyReferences, ModuleReferences and UnmanagedResources are read-only
        /// collection properties, so contents change through the collections themselves.
        /// </summary>
        ITypeDeclarationCollection Types { get; }
        IUnmanagedResourceCollection UnmanagedResources { get; }

        Guid Version { get; set; }
}

}
