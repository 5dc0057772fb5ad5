/*
 * Typed list contract for type references. Contains, IndexOf and Remove find items by value, and
 * the other members work by index.
 */
using System.Collections;

namespace Reflector.CodeModel
{
    public interface ITypeReferenceCollection : ICollection, IEnumerable
    {
        ITypeReference this[int index] { get; set; }

        void Add(ITypeReference value);
        void AddRange(ICollection value);
        void Clear();
        /// <summary>
        /// Matching is by value, so two distinct reference objects that compare equal count as the
        /// same item.
        /// </summary>
        bool Contains(ITypeReference value);
        int IndexOf(ITypeReference value);
        void Insert(int index, ITypeReference value);
        void Remove(ITypeReference value);
        void RemoveAt(int index);
    }
}
