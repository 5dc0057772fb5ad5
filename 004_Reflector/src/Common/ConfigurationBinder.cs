/*
 * Keeps a list of strings, which Add keeps free of duplicates, and mirrors it into a configuration
 * section whose property keys are the list positions. LoadFrom fills the list from the section.
 * After that, every Add or Remove on the collection returned by GetSubscriptions goes through
 * OnChanged, which rewrites the whole section and then raises the matching handler. Handler
 * registration and removal lock on the instance.
 */
namespace Reflector.Common
{
    using System;
    using System.Collections;
    using System.Globalization;
    using System.Runtime.CompilerServices;

    /// <summary>
    /// The bookmarks: a list of code identifiers kept in a configuration section, one per
    /// property named by its position ("0", "1", ...). Every change is written back to the
    /// section at once, and handlers hear of each bookmark added (Subscribe) or removed
    /// (Unsubscribe) until they are taken off again.
    /// </summary>
    internal class ConfigurationBinder : ISubscriptionSource
    {
        private readonly BookmarkCollection bookmarks;
        private IConfiguration configuration;
        private EventHandler added;
        private EventHandler removed;

        public ConfigurationBinder()
        {
            this.bookmarks = new BookmarkCollection(this);
        }

        public void LoadFrom(IConfiguration configuration)
        {
            // The section is attached only after the loop, so until then OnChanged writes nothing
            // to the old or the new section.
            this.configuration = null;
            this.bookmarks.Items.Clear();
            // Reads keys "0", "1", ... and stops at the first missing one. With properties 0, 1
            // and 3, only two items load, and an empty section leaves the list empty.
            for (int i = 0; configuration.HasProperty(Key(i)); i++)
            {
                // Goes straight to the ArrayList, so no duplicate check runs and no handler fires
                // during the load.
                this.bookmarks.Items.Add(configuration.GetProperty(Key(i)));
            }
            this.configuration = configuration;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void Subscribe(EventHandler handler)
        {
            this.added += handler;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void Unsubscribe(EventHandler handler)
        {
            this.removed += handler;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void RemoveSubscribeHandler(EventHandler handler)
        {
            this.added -= handler;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void RemoveUnsubscribeHandler(EventHandler handler)
        {
            this.removed -= handler;
        }

        public IStringCollection2 GetSubscriptions()
        {
            return this.bookmarks;
        }

        private static string Key(int index)
        {
            return index.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Rewrites the whole section instead of patching one key, so the keys stay contiguous:
        /// removing the middle of three items leaves keys 0 and 1. Without a loaded configuration
        /// nothing is written, but the handler still runs.
        /// </summary>
        private void OnChanged(EventHandler handler)
        {
            if (this.configuration != null)
            {
                this.configuration.Clear();
                for (int i = 0; i < this.bookmarks.Items.Count; i++)
                {
                    this.configuration.SetProperty(Key(i), (string) this.bookmarks.Items[i]);
                }
            }
            if (handler != null)
            {
                // The delegate is the field value the caller passed in, so a handler registered
                // while this call runs is not invoked this time.
                handler(this, EventArgs.Empty);
            }
        }

        private sealed class BookmarkCollection : IStringCollection2
        {
            private readonly ConfigurationBinder owner;
            /// <summary>
            /// Public so the binder can fill and rewrite it; changes made here directly skip both
            /// persistence and the handlers.
            /// </summary>
            public readonly ArrayList Items = new ArrayList();

            public BookmarkCollection(ConfigurationBinder owner)
            {
                this.owner = owner;
            }

            public void Add(string value)
            {
                // ArrayList.Contains compares strings by value, so an exact duplicate is ignored
                // silently, with no write and no event.
                if (!this.Items.Contains(value))
                {
                    this.Items.Add(value);
                    this.owner.OnChanged(this.owner.added);
                }
            }

            public bool Contains(string value)
            {
                return this.Items.Contains(value);
            }

            public void Remove(string value)
            {
                if (this.Items.Contains(value))
                {
                    // ArrayList.Remove drops only the first equal entry.
                    this.Items.Remove(value);
                    this.owner.OnChanged(this.owner.removed);
                }
            }

            public string this[int index]
            {
                get { return (string) this.Items[index]; }
            }

            public int Count
            {
                get { return this.Items.Count; }
            }

            public bool IsSynchronized
            {
                get { return false; }
            }

            public object SyncRoot
            {
                get { return this.Items.SyncRoot; }
            }

            public void CopyTo(Array array, int index)
            {
                this.Items.CopyTo(array, index);
            }

            public IEnumerator GetEnumerator()
            {
                return this.Items.GetEnumerator();
            }
        }
    }
}
