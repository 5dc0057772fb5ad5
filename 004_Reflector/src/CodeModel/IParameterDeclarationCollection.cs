/*
 * Mutable, index-addressable list of parameter declarations with add, insert, remove, search and
 * clear, exposed as a non-generic ICollection.
 */
using System.Collections;

namespace Reflector.CodeModel
{
    public interface IParameterDeclarationCollection : ICollection, IEnumerable
    {
        IParameterDeclaration this[int index] { get; set; }

        void Add(IParameterDeclaration value);
        /// <summary>
        /// AddRange takes a non-generic ICollection, so the compiler does not check whether each
        /// item is an IParameterDeclaration.
        /// </summary>
        void AddRange(ICollection value);
        void Clear();
        bool Contains(IParameterDeclaration value);
        int IndexOf(IParameterDeclaration value);
        void Insert(int index, IParameterDeclaration value);
        void Remove(IParameterDeclaration value);
        void RemoveAt(int index);
    }

}
