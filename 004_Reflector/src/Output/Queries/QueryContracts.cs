// Stands in for Reflector.dll while the shipped query DLLs are built (Queries.targets): the
// code model types their source names, with the same full names and the members it calls, so
// at run time the DLLs bind to the real ones. Not part of the Reflector assembly.
using System.Collections;

namespace Reflector.CodeModel
{
    public interface IAssemblyManager
    {
        IAssemblyCollection Assemblies { get; }
    }

    public interface IAssemblyCollection : ICollection, IEnumerable
    {
    }

    public interface IAssembly
    {
    }

    public interface IModule
    {
    }

    public interface ITypeDeclaration
    {
    }

    public interface IMethodDeclaration
    {
    }
}

namespace Reflector.Review.Data
{
    public class CodeIdentifier
    {
        public CodeIdentifier(object value)
        {
        }
    }
}
