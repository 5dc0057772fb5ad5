/*
 * Mutable, index-addressable list of method references with add, insert, remove, search and clear,
 * exposed as a non-generic ICollection.
 */
using System.Collections;

namespace Reflector.CodeModel
{
    public interface IMethodReferenceCollection : ICollection, IEnumerable
    {
        IMethodReference this[int index] { get; set; }

        void Add(IMethodReference value);
        /// <summary>
        /// AddRange takes a non-generic ICollection, so the compiler does not check whether each
        /// item is an IMethodReference.
        /// </summary>
        void AddRange(ICollection value);
        void Clear();
        bool Contains(IMethodReference value);
        int IndexOf(IMethodReference value);
        void Insert(int index, IMethodReference value);
        void Remove(IMethodReference value);
        void RemoveAt(int index);
    }
}
