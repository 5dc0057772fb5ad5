using System;

namespace Reflector.CodeModel
{
    /// <summary>
    /// A named type; Owner is the declaring type, module or assembly reference it lives in.
    /// </summary>
    public interface ITypeReference : IType, IGenericArgumentProvider, IComparable
    {
        ITypeReference GenericType { get; set; }
        string Name { get; set; }
        string Namespace { get; set; }
        object Owner { get; set; }
        bool ValueType { get; set; }

        ITypeDeclaration Resolve();
    }
}
