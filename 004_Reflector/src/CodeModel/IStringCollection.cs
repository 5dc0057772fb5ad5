/*
 * Typed list contract for strings. Contains, IndexOf and Remove find items by value, and the other
 * members work by position.
 */
using System.Collections;

namespace Reflector.CodeModel
{
    public interface IStringCollection : ICollection, IEnumerable
    {
        string this[int index] { get; set; }

        void Add(string value);
        void AddRange(ICollection value);
        void Clear();
        bool Contains(string value);
        int IndexOf(string value);
        void Insert(int index, string value);
        void Remove(string value);
        void RemoveAt(int index);
    }
}
