/*
 * Keeps the options dialog's property pages in one ordered list, reached through the
 * IPropertyPageCollection interface. The manager creates that collection once and returns the same
 * instance on every read, so pages that one caller adds or removes are seen by every later reader.
 */
namespace Reflector.Common
{
    using Reflector;
    using System.Collections;

    /// <summary>
    /// Holds the pages of the options dialog in display order.
    /// </summary>
    internal class PropertyPageManager : IPropertyPageManager
    {
        private PropertyPageCollection optionsPages = new PropertyPageCollection();

        public IPropertyPageCollection OptionsPages
        {
            get { return this.optionsPages; }
        }

        /// <summary>
        /// Wraps an untyped ArrayList. Order is insertion order as changed by Add, Insert and the
        /// two Remove methods, and the indexer casts each stored element back to IPropertyPage.
        /// </summary>
        private class PropertyPageCollection : IPropertyPageCollection
        {
            private ArrayList items = new ArrayList();

            public void Add(IPropertyPage value)
            {
                this.items.Add(value);
            }

            public void Insert(int index, IPropertyPage value)
            {
                this.items.Insert(index, value);
            }

            public void Remove(IPropertyPage value)
            {
                this.items.Remove(value);
            }

            public void RemoveAt(int index)
            {
                this.items.RemoveAt(index);
            }

            public IPropertyPage this[int index]
            {
                get { return (IPropertyPage)this.items[index]; }
            }

            public int Count
            {
                get { return this.items.Count; }
            }

            /// <summary>
            /// Reports false because the wrapper takes no lock of its own. SyncRoot returns the
            /// inner ArrayList's root object for callers that lock from outside.
            /// </summary>
            public bool IsSynchronized
            {
                get { return false; }
            }

            public object SyncRoot
            {
                get { return this.items.SyncRoot; }
            }

            public void CopyTo(System.Array array, int index)
            {
                this.items.CopyTo(array, index);
            }

            public IEnumerator GetEnumerator()
            {
                return this.items.GetEnumerator();
            }
        }
    }
}
