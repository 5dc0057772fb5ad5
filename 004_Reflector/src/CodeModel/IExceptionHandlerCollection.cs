/*
 * Mutable, index-addressable list of exception handlers with add, insert, remove, search and
 * clear, exposed as a non-generic ICollection.
 */
using System.Collections;

namespace Reflector.CodeModel
{
    public interface IExceptionHandlerCollection : ICollection, IEnumerable
    {
        IExceptionHandler this[int index] { get; set; }

        void Add(IExceptionHandler value);

        /// <summary>
        /// AddRange takes a non-generic ICollection, so the compiler does not check the item types.
        /// </summary>
        void AddRange(ICollection values);

        void Clear();

        bool Contains(IExceptionHandler value);

        int IndexOf(IExceptionHandler value);

        void Insert(int index, IExceptionHandler value);

        void Remove(IExceptionHandler value);

        void RemoveAt(int index);
    }
}
