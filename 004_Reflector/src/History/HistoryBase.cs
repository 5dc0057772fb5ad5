/*
 * Supplies the event half of IHistory<T> for generic histories: one delegate field per event, add
 * and remove methods, and protected raise methods that subclasses call after they change position.
 * Navigation itself (Back, Forward, Validate, CurrentItem, CanGoBack and CanGoForward) is left
 * abstract. Adding and removing handlers is serialized per instance, while raising takes no lock.
 */
using System;
using System.Runtime.CompilerServices;
using Reflector.Application.UserInterface.History;

namespace Reflector.History
{
    /// <summary>
    /// Base of the histories: keeps the handlers of the IHistory&lt;T&gt; events and raises them for
    /// the navigation its subclass does.
    /// </summary>
    internal abstract class HistoryBase<T> : IHistory<T>
    {
        /// <summary>
        /// Each field stays null until a first handler is added, and the raise methods treat null
        /// as no listeners.
        /// </summary>
        private EventHandler canGoBackChanged;
        private EventHandler canGoForwardChanged;
        private EventHandler currentItemChanged;
        private EventHandler<HistoryEventArgs<T>> navigated;

        public abstract T Back();
        public abstract T Forward();
        public abstract bool Validate(Predicate<T> predicate);
        public abstract bool CanGoBack { get; }
        public abstract bool CanGoForward { get; }
        public abstract T CurrentItem { get; set; }

        /// <summary>
        /// Synchronized on an instance method locks the instance itself, so concurrent += and -= on
        /// a field cannot lose a handler.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void AddCanGoBackChanged(EventHandler func) { this.canGoBackChanged += func; }
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void RemoveCanGoBackChanged(EventHandler func) { this.canGoBackChanged -= func; }
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void AddCanGoForwardChanged(EventHandler func) { this.canGoForwardChanged += func; }
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void RemoveCanGoForwardChanged(EventHandler func) { this.canGoForwardChanged -= func; }
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void AddCurrentItemChanged(EventHandler func) { this.currentItemChanged += func; }
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void RemoveCurrentItemChanged(EventHandler func) { this.currentItemChanged -= func; }
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void AddNavigated(EventHandler<HistoryEventArgs<T>> func) { this.navigated += func; }
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void RemoveNavigated(EventHandler<HistoryEventArgs<T>> func) { this.navigated -= func; }

        protected void OnCanGoBackChanged()
        {
            // The delegate is copied to a local before the null check. A handler removed on
            // another thread between the check and the call therefore cannot make the call fail.
            EventHandler handler = this.canGoBackChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        protected void OnCanGoForwardChanged()
        {
            EventHandler handler = this.canGoForwardChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        protected void OnCurrentItemChanged()
        {
            EventHandler handler = this.currentItemChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        /// <summary>
        /// Raises Navigated with the item and flags. The other events are raised by the caller
        /// where they apply (a wrapper forwards them one by one from its inner history).
        /// </summary>
        protected void OnItemChanged(T item, HistoryEventFlags flags)
        {
            // A new HistoryEventArgs is built on every raise, so listeners never share one
            // instance.
            EventHandler<HistoryEventArgs<T>> handler = this.navigated;
            if (handler != null) handler(this, new HistoryEventArgs<T>(item, flags));
        }
    }
}
