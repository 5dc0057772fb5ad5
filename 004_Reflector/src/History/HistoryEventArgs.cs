using System;
using Reflector.Application.UserInterface.History;

namespace Reflector.History
{
    /// <summary>
    /// Tells history listeners which item was navigated to and what changed with it.
    /// </summary>
    internal class HistoryEventArgs<T> : EventArgs
    {
        private readonly T item;
        private readonly HistoryEventFlags flags;

        public HistoryEventArgs(T item, HistoryEventFlags flags)
        {
            this.item = item;
            this.flags = flags;
        }

        public HistoryEventFlags Flags
        {
            get { return this.flags; }
        }

        public T GetItem()
        {
            return this.item;
        }
    }
}
