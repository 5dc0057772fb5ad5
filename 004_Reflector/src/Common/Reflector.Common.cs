/*
 * Contracts shared across the application: an export sink for errors, logs and progress, and
 * plugins with their manager. It also holds an item counter, a subscription source with its string
 * collection, and a router that is itself a command target while holding other targets.
 */
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;

namespace Reflector.Common
{
    internal interface IExport
    {
        void WriteError(string message);
        void WriteLog(string message);
        void ReportProgress(int percent);
    }

    /// <summary>
    /// Plugins are disposable, so whichever code unloads one must also dispose it.
    /// </summary>
    internal interface IPlugin : IDisposable
    {
        string Location { get; }

        string Name { get; }
    }

    internal interface IPluginManager
    {
        /// <summary>
        /// Load takes several paths at once, and GetPlugins returns a List that callers can walk
        /// after loading.
        /// </summary>
        void Load(string[] paths);
        List<IPlugin> GetPlugins();
        void Unload(IPlugin plugin);
    }

    internal delegate void ItemSelectionEventHandler(object sender, ItemSelectionEventArgs e);

    internal interface IItemCounter
    {
        int GetCount();
    }

    /// <summary>
    /// Subscribe and Unsubscribe register handlers; the two Remove methods take handlers off the
    /// subscribe and unsubscribe notifications. GetSubscriptions returns the current entries as
    /// strings.
    /// </summary>
    internal interface ISubscriptionSource
    {
        [MethodImpl(MethodImplOptions.Synchronized)]
        void Subscribe(EventHandler handler);
        [MethodImpl(MethodImplOptions.Synchronized)]
        void Unsubscribe(EventHandler handler);
        [MethodImpl(MethodImplOptions.Synchronized)]
        void RemoveSubscribeHandler(EventHandler handler);
        [MethodImpl(MethodImplOptions.Synchronized)]
        void RemoveUnsubscribeHandler(EventHandler handler);
        IStringCollection2 GetSubscriptions();
    }

    internal interface IStringCollection2 : System.Collections.ICollection, System.Collections.IEnumerable
    {
        void Add(string value);
        bool Contains(string value);
        void Remove(string value);

        /// <summary>
        /// The indexer is read-only, so entries change only through Add and Remove.
        /// </summary>
        string this[int index] { get; }
    }

    /// <summary>
    /// A router is a command target that also holds other targets, which are added and removed at
    /// run time.
    /// </summary>
    internal interface ICommandRouter : Reflector.Application.ICommandTarget
    {
        void AddTarget(Reflector.Application.ICommandTarget target);
        void RemoveTarget(Reflector.Application.ICommandTarget target);
    }
}
