/*
 * Models an array type by its element type and its list of dimensions, and can be ordered through
 * IComparable.
 */
using System;

namespace Reflector.CodeModel
{
    public interface IArrayType : IType, IComparable
    {

        IArrayDimensionCollection Dimensions { get; }
        IType ElementType { get; set; }
    }
}
