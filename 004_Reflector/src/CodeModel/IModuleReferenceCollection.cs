/*
 * Mutable, index-addressable list of module references with add, insert, remove, search and clear,
 * exposed as a non-generic ICollection.
 */
using System.Collections;

namespace Reflector.CodeModel
{
    public interface IModuleReferenceCollection : ICollection, IEnumerable
    {
        IModuleReference this[int index] { get; set; }

        void Add(IModuleReference value);

        /// <summary>
        /// AddRange takes a non-generic ICollection, so the compiler does not check whether each
        /// item is an IModuleReference.
        /// </summary>
        void AddRange(ICollection value);

        void Clear();

        bool Contains(IModuleReference value);

        int IndexOf(IModuleReference value);

        void Insert(int index, IModuleReference value);

        void Remove(IModuleReference value);


        void RemoveAt(int index);
    }

}
