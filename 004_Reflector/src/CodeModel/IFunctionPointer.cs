using System;

namespace Reflector.CodeModel
{
    /// <summary>
    /// A function pointer type, described by its method signature.
    /// </summary>
    public interface IFunctionPointer : IType, IMethodSignature, IComparable
    {
    }
}
