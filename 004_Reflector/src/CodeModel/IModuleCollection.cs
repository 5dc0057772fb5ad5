/*
 * Mutable, index-addressable list of modules with add, insert, remove, search and clear, exposed
 * as a non-generic ICollection.
 */
using System.Collections;

namespace Reflector.CodeModel
{
    public interface IModuleCollection : ICollection, IEnumerable
    {
        IModule this[int index] { get; set; }

        void Add(IModule value);

        /// <summary>
        /// AddRange takes a non-generic ICollection, so the compiler does not check the item types.
        /// </summary>
        void AddRange(ICollection value);

        void Clear();

        bool Contains(IModule value);

        int IndexOf(IModule value);


        void Insert(int index, IModule value);

        void Remove(IModule value);


        void RemoveAt(int index);
    }

}
