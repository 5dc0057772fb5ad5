/*
 * Mutable, index-addressable list of assembly references with add, insert, remove, search and
 * clear, exposed as a non-generic ICollection.
 */
using System.Collections;

namespace Reflector.CodeModel
{
    public interface IAssemblyReferenceCollection : ICollection, IEnumerable
    {
        IAssemblyReference this[int index] { get; set; }

        void Add(IAssemblyReference value);
        /// <summary>
        /// AddRange takes a non-generic ICollection, so the compiler does not check the type of the
        /// items passed in.
        /// </summary>
        void AddRange(ICollection value);
        void Clear();
        bool Contains(IAssemblyReference value);
        int IndexOf(IAssemblyReference value);
        void Insert(int index, IAssemblyReference value);
        void Remove(IAssemblyReference value);
        void RemoveAt(int index);
    }
}
