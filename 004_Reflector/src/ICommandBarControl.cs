/*
 * A bar item that exposes a Click event and a PerformClick method.
 */
using System;

namespace Reflector
{
    public interface ICommandBarControl : ICommandBarItem, INotifyPropertyChanged
    {
        event EventHandler Click;

        void PerformClick();
    }
}
