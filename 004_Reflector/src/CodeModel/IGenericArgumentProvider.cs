/*
 * Implemented by methods and other items that carry a collection of generic arguments.
 */
using System;

namespace Reflector.CodeModel
{
    public interface IGenericArgumentProvider : IComparable
    {
        ITypeCollection GenericArguments { get; }
    }

}
