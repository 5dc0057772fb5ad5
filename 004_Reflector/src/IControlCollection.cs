/*
 * A non-generic collection of WinForms controls with add, remove, membership test and index
 * lookup.
 */
using System.Collections;
using System.Windows.Forms;

namespace Reflector
{
    public interface IControlCollection : ICollection, IEnumerable
    {
        void Add(Control value);
        bool Contains(Control value);
        void Remove(Control value);

        Control this[int index] { get; }
    }
}
