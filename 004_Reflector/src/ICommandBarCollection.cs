/*
 * Holds command bars, looked up either by string identifier or by position. AddContextMenu,
 * AddMenuBar and AddToolBar each build a bar of that kind from an identifier and return it, while
 * Add returns an int.
 */
using System.Collections;

namespace Reflector
{
    public interface ICommandBarCollection : ICollection, IEnumerable
    {
        int Add(ICommandBar commandBar);
        ICommandBar AddContextMenu(string identifier);
        ICommandBar AddMenuBar(string identifier);
        ICommandBar AddToolBar(string identifier);
        void Clear();
        bool Contains(ICommandBar commandBar);
        int IndexOf(ICommandBar commandBar);
        void Remove(ICommandBar commandBar);
        void RemoveAt(int index);

        ICommandBar this[string identifier] { get; }
        ICommandBar this[int index] { get; }
    }
}
