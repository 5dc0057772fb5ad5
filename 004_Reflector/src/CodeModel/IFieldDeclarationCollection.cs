/*
 * Mutable, index-addressable list of field declarations. It supports add, insert, remove by value
 * or position, search and clear, and is exposed as a non-generic ICollection.
 */
using System.Collections;

namespace Reflector.CodeModel
{
    public interface IFieldDeclarationCollection : ICollection, IEnumerable
    {
        IFieldDeclaration this[int index] { get; set; }

        void Add(IFieldDeclaration fieldDeclaration);

        /// <summary>
        /// AddRange takes a non-generic ICollection, so the compiler does not check whether each
        /// item is an IFieldDeclaration.
        /// </summary>
        void AddRange(ICollection fieldDeclarations);

        void Clear();

        bool Contains(IFieldDeclaration fieldDeclaration);

        int IndexOf(IFieldDeclaration fieldDeclaration);

        void Insert(int index, IFieldDeclaration fieldDeclaration);

        void Remove(IFieldDeclaration fieldDeclaration);

        void RemoveAt(int index);
    }
}
