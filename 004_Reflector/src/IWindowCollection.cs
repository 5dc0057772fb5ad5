/*
 * Windows keyed by a string identifier; Add builds one from content and caption and returns it.
 */
using System.Collections;
using System.Windows.Forms;

namespace Reflector
{
    public interface IWindowCollection : ICollection, IEnumerable
    {
        IWindow Add(string identifier, Control content, string caption);
        void Remove(string identifier);

        IWindow this[string identifier] { get; }
    }
}
