/*
 * Window and assembly-browser contracts. A notifier raises ActiveItemChanged, and a browser adds
 * SetActiveItem with a flag for selecting the item. A window factory builds windows from a control
 * with a caption, visibility and close handler, and closeable windows report CanClose.
 */
using System;
using System.Collections;
using System.Windows.Forms;

namespace Reflector.Images
{
    internal interface IActiveItemNotifier : IAssemblyBrowser
    {
        event EventHandler<AssemblyTreeViewActiveItemChangedEventArgs> ActiveItemChanged;
    }

    internal interface IActiveItemBrowser : IActiveItemNotifier, IAssemblyBrowser
    {
        void SetActiveItem(object item, bool select);
    }

    internal interface IWindowDescriptor
    {
        bool IsCloseable();
        string GetTitle();
    }

    internal interface IWindowFactory : IWindowCollection, ICollection, IEnumerable
    {
        /// <summary>
        /// Add returns the new IWindow, so callers keep a handle to the window it built.
        /// </summary>
        IWindow Add(string identifier, Control content, string caption, bool visible, ICloseable closeable);
    }

    internal interface ICloseableWindow : ICloseable, IWindow
    {
        bool CanClose();
    }
}
