/*
 * Mutable, index-addressable list of property declarations with add, insert, remove, search and
 * clear, exposed as a non-generic ICollection.
 */
using System.Collections;

namespace Reflector.CodeModel
{
    public interface IPropertyDeclarationCollection : ICollection, IEnumerable
    {
        IPropertyDeclaration this[int index] { get; set; }

        void Add(IPropertyDeclaration value);
        /// <summary>
        /// AddRange takes a non-generic ICollection, so the compiler does not check the item types.
        /// </summary>
        void AddRange(ICollection value);
        void Clear();
        bool Contains(IPropertyDeclaration value);
        int IndexOf(IPropertyDeclaration value);
        void Insert(int index, IPropertyDeclaration value);
        void Remove(IPropertyDeclaration value);
        void RemoveAt(int index);
    }

}
