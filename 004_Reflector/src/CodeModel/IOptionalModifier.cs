/*
 * A type wrapped with an optional modifier given as a type reference.
 */
using System;

namespace Reflector.CodeModel
{
    public interface IOptionalModifier : IType, IComparable
    {
        IType ElementType { get; set; }

        ITypeReference Modifier { get; set; }
    }
}
