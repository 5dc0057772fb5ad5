/*
 * Mutable, index-addressable list of catch clauses with add, insert, remove, search and clear,
 * exposed as a non-generic ICollection.
 */
using System.Collections;

namespace Reflector.CodeModel
{
    public interface ICatchClauseCollection : ICollection, IEnumerable
    {
        ICatchClause this[int index] { get; set; }

        void Add(ICatchClause value);

        /// <summary>
        /// AddRange takes a non-generic ICollection, so the compiler does not check the item types.
        /// </summary>
        void AddRange(ICollection value);

        void Clear();

        bool Contains(ICatchClause value);

        int IndexOf(ICatchClause value);

        void Insert(int index, ICatchClause value);

        void Remove(ICatchClause value);

        void RemoveAt(int index);
    }
}
