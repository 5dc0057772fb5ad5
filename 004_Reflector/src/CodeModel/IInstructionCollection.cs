/*
 * Mutable, index-addressable list of IL instructions with add, insert, remove, search and clear,
 * exposed as a non-generic ICollection.
 */
using System.Collections;

namespace Reflector.CodeModel
{
    public interface IInstructionCollection : ICollection, IEnumerable
    {
        IInstruction this[int index] { get; set; }

        void Add(IInstruction value);

        /// <summary>
        /// AddRange takes a non-generic ICollection, so the compiler does not check whether each
        /// item is an IInstruction.
        /// </summary>
        void AddRange(ICollection values);

        void Clear();

        bool Contains(IInstruction value);

        int IndexOf(IInstruction value);

        void Insert(int index, IInstruction value);

        void Remove(IInstruction value);

        void RemoveAt(int index);
    }
}
