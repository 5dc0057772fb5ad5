/*
 * Mutable list of assemblies addressed by index. It supports add, insert, remove by value or
 * position, search and clear, and is exposed as a non-generic ICollection.
 */
using System.Collections;


namespace Reflector.CodeModel
{
    public interface IAssemblyCollection : ICollection, IEnumerable
    {
        IAssembly this[int index] { get; set; }

        void Add(IAssembly value);

        void Clear();

        bool Contains(IAssembly value);
        int IndexOf(IAssembly value);
        void Insert(int index, IAssembly value);
        void Remove(IAssembly value);
        void RemoveAt(int index);
    }
}
