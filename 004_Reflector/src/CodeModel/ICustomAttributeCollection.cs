/*
 * Mutable, index-addressable list of custom attributes with add, insert, remove, search and clear,
 * exposed as a non-generic ICollection.
 */
using System.Collections;

namespace Reflector.CodeModel
{
    public interface ICustomAttributeCollection : ICollection, IEnumerable
    {
        ICustomAttribute this[int index] { get; set; }

        void Add(ICustomAttribute value);

        /// <summary>
        /// AddRange takes a non-generic ICollection, so the compiler does not check whether each
        /// item is an ICustomAttribute.
        /// </summary>
        void AddRange(ICollection value);

        void Clear();

        bool Contains(ICustomAttribute value);

        int IndexOf(ICustomAttribute value);

        void Insert(int index, ICustomAttribute value);

        void Remove(ICustomAttribute value);

        void RemoveAt(int index);
    }
}
