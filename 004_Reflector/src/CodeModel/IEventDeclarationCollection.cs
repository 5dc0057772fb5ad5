/*
 * Mutable, index-addressable list of event declarations with add, insert, remove, search and
 * clear, exposed as a non-generic ICollection.
 */
using System.Collections;

namespace Reflector.CodeModel
{
    public interface IEventDeclarationCollection : ICollection, IEnumerable
    {
        IEventDeclaration this[int index] { get; set; }

        void Add(IEventDeclaration value);
        /// <summary>
        /// AddRange takes a non-generic ICollection, so the compiler does not check the type of the
        /// added items.
        /// </summary>
        void AddRange(ICollection value);
        void Clear();
        bool Contains(IEventDeclaration value);
        int IndexOf(IEventDeclaration value);
        void Insert(int index, IEventDeclaration value);
        void Remove(IEventDeclaration value);
        void RemoveAt(int index);
    }
}
