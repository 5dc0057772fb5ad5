/*
 * Mutable, index-addressable list of method declarations with add, insert, remove, search and
 * clear, exposed as a non-generic ICollection.
 */
using System.Collections;

namespace Reflector.CodeModel
{
    public interface IMethodDeclarationCollection : ICollection, IEnumerable
    {
        IMethodDeclaration this[int index] { get; set; }

        void Add(IMethodDeclaration value);
        /// <summary>
        /// AddRange takes a non-generic ICollection, so the compiler does not check the item types.
        /// </summary>
        void AddRange(ICollection value);
        void Clear();
        bool Contains(IMethodDeclaration value);
        int IndexOf(IMethodDeclaration value);
        void Insert(int index, IMethodDeclaration value);
        void Remove(IMethodDeclaration value);
        void RemoveAt(int index);
    }

}
