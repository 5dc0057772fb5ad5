/*
 * Models a loaded assembly as a reference with a location and custom attributes. It adds the
 * manager that owns it, an optional entry point method, a hash algorithm, modules, resources and
 * an assembly type.
 */
using System;

namespace Reflector.CodeModel
{
    public interface IAssembly : IAssemblyLocation, IAssemblyReference, IComparable, ICustomAttributeProvider
    {

        IAssemblyManager AssemblyManager { get; set; }
        IMethodDeclaration EntryPoint { get; set; }
        HashAlgorithm HashAlgorithm { get; set; }
        IModuleCollection Modules { get; }
        IResourceCollection Resources { get; }
        /// <summary>
        /// Status has only a getter, so callers can read it but cannot set it through this
        /// interface.
        /// </summary>
        string Status { get; }
        AssemblyType Type { get; set; }
    }
}
