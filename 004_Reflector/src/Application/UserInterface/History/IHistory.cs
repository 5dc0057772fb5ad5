/*
 * Describes a back/forward history over items of type T. Back and Forward each return an item,
 * CurrentItem can be read or set, and CanGoBack and CanGoForward report whether a move is
 * possible. Change notifications are add/remove method pairs rather than C# events, and Navigated
 * handlers receive Reflector.History.HistoryEventArgs<T>. Validate takes a predicate over items
 * and returns a bool.
 */
using System;
using System.Runtime.CompilerServices;

namespace Reflector.Application.UserInterface.History
{
    internal interface IHistory<T>
    {
        T Back();
        T Forward();
        [MethodImpl(MethodImplOptions.Synchronized)]
        void AddCanGoBackChanged(EventHandler func);
        [MethodImpl(MethodImplOptions.Synchronized)]
        void RemoveCanGoBackChanged(EventHandler func);
        [MethodImpl(MethodImplOptions.Synchronized)]
        void AddCanGoForwardChanged(EventHandler func);
        [MethodImpl(MethodImplOptions.Synchronized)]
        void RemoveCanGoForwardChanged(EventHandler func);
        [MethodImpl(MethodImplOptions.Synchronized)]
        void AddCurrentItemChanged(EventHandler func);
        [MethodImpl(MethodImplOptions.Synchronized)]
        void RemoveCurrentItemChanged(EventHandler func);
        [MethodImpl(MethodImplOptions.Synchronized)]
        void AddNavigated(EventHandler<Reflector.History.HistoryEventArgs<T>> func);
        [MethodImpl(MethodImplOptions.Synchronized)]
        void RemoveNavigated(EventHandler<Reflector.History.HistoryEventArgs<T>> func);
        bool Validate(Predicate<T> predicate);

        bool CanGoBack { get; }
        bool CanGoForward { get; }
        T CurrentItem { get; set; }
    }
}
