/*
 * A pointer type given by the type it points to.
 */
using System;

namespace Reflector.CodeModel
{
    public interface IPointerType : IType, IComparable
    {
        IType ElementType { get; set; }
    }
}
