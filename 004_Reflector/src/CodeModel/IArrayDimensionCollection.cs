/*
 * Typed list contract for the dimensions of an array type, with positional access and lookup or
 * removal by value.
 */
using System.Collections;

namespace Reflector.CodeModel
{
    public interface IArrayDimensionCollection : ICollection, IEnumerable
    {
        IArrayDimension this[int index] { get; set; }

        void Add(IArrayDimension value);
        /// <summary>
        /// AddRange takes an untyped ICollection, whose items must fit into an array of
        /// IArrayDimension.
        /// </summary>
        void AddRange(ICollection value);
        void Clear();
        bool Contains(IArrayDimension value);
        int IndexOf(IArrayDimension value);
        void Insert(int index, IArrayDimension value);
        void Remove(IArrayDimension value);
        void RemoveAt(int index);
    }
}
