/*
 * Holds the selected item as a plain object and signals when it changes.
 */
using System;

namespace Reflector
{
    public interface IAssemblyBrowser
    {
        event EventHandler ActiveItemChanged;

        object ActiveItem
        {
            get;
            set;
        }
    }
}
