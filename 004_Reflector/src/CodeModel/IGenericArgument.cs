/*
 * Models a generic argument by its owner and its integer position; Resolve returns an IType.
 */
using System;

namespace Reflector.CodeModel
{
    public interface IGenericArgument : IType, IComparable
    {
        IGenericArgumentProvider Owner { get; set; }

        int Position { get; set; }
        IType Resolve();
    }
}
