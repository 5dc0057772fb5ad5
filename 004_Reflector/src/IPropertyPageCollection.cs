/*
 * Ordered property pages with append, insert at an index, removal by value or by index, and index
 * lookup.
 */
using System.Collections;

namespace Reflector
{
    public interface IPropertyPageCollection : ICollection, IEnumerable
    {
        void Add(IPropertyPage value);
        void Insert(int index, IPropertyPage value);
        void Remove(IPropertyPage value);
        void RemoveAt(int index);

        IPropertyPage this[int index] { get; }
    }
}
