/*
 * Keeps type declarations in a private array and tells subscribers through CollectionChanged after
 * every mutation. Add, AddRange, Insert and RemoveAt each build the new array completely and
 * assign it before raising the event, so a handler reads the updated contents. If copying throws
 * partway, the old array stays in place. Remove finds the first match and passes its index to
 * RemoveAt. The indexer setter is the only change that writes into the current array rather than
 * replacing it.
 */
using System;
using System.Collections;

namespace Reflector.CodeModel.Memory
{
    /// <summary>
    /// Array-backed list: every change builds a new array of exact size and swaps it in. Each change
    /// raises CollectionChanged, which owners use to drop views built from the contents.
    /// </summary>
    public class TypeDeclarationCollection : ITypeDeclarationCollection2
    {
        /// <summary>
        /// Starts as an empty array, not null, so Count, enumeration and IndexOf work before the
        /// first Add.
        /// </summary>
        private ITypeDeclaration[] items = new ITypeDeclaration[0];

        public event EventHandler CollectionChanged;

        public void Add(ITypeDeclaration value)
        {
            int length = this.items.Length;
            ITypeDeclaration[] items = new ITypeDeclaration[length + 1];
            Array.Copy(this.items, 0, items, 0, length);
            items[length] = value;
            this.items = items;
            this.OnCollectionChanged();
        }

        public void AddRange(ICollection value)
        {
            int length = this.items.Length;
            // value.Count is read first, so a null argument throws with nothing changed. Elements
            // that are not ITypeDeclaration make CopyTo throw before the swap, which also leaves
            // the list as it was.
            ITypeDeclaration[] items = new ITypeDeclaration[length + value.Count];
            Array.Copy(this.items, 0, items, 0, length);
            value.CopyTo(items, length);
            this.items = items;
            this.OnCollectionChanged();
        }

        public void Clear()
        {
            // Raises the event even when the list was already empty.
            this.items = new ITypeDeclaration[0];
            this.OnCollectionChanged();
        }

        public bool Contains(ITypeDeclaration value)
        {
            // Array.IndexOf matches through the stored elements' Equals, not by identity, and a
            // null value finds the first null slot.
            return Array.IndexOf(this.items, value) != -1;
        }

        public void CopyTo(Array array, int index)
        {
            Array.Copy(this.items, 0, array, index, this.items.Length);
        }

        public IEnumerator GetEnumerator()
        {
            // The array enumerator does not detect changes. A loop started before Add or RemoveAt
            // keeps walking the old array, while indexer writes do show up in it.
            return this.items.GetEnumerator();
        }

        public int IndexOf(ITypeDeclaration value)
        {
            return Array.IndexOf(this.items, value);
        }

        public void Insert(int index, ITypeDeclaration value)
        {
            ITypeDeclaration[] items = new ITypeDeclaration[this.items.Length + 1];
            // index may run from 0 to Count. For Count 3 and index 1, slot 0 is copied, the value
            // goes into slot 1, and old slots 1 and 2 move to slots 2 and 3.
            Array.Copy(this.items, 0, items, 0, index);
            items[index] = value;
            Array.Copy(this.items, index, items, index + 1, this.items.Length - index);
            this.items = items;
            this.OnCollectionChanged();
        }

        public void Remove(ITypeDeclaration value)
        {
            int index = Array.IndexOf(this.items, value);
            if (index >= 0)
            {
                this.RemoveAt(index);
            }
        }

        public void RemoveAt(int index)
        {
            ITypeDeclaration[] items = new ITypeDeclaration[this.items.Length - 1];
            Array.Copy(this.items, 0, items, 0, index);
            // For Count 4 and index 1, slot 0 is kept and the two slots after the index shift down
            // to slots 1 and 2. An index outside 0..Count-1 throws before the swap.
            Array.Copy(this.items, index + 1, items, index, this.items.Length - index - 1);
            this.items = items;
            this.OnCollectionChanged();
        }

        public int Count
        {
            get { return this.items.Length; }
        }

        public bool IsSynchronized
        {
            get { return false; }
        }

        public ITypeDeclaration this[int index]
        {
            get { return this.items[index]; }
            set
            {
                // Writes in place without a new array, but still raises the event.
                this.items[index] = value;
                this.OnCollectionChanged();
            }
        }

        public object SyncRoot
        {
            get { return this; }
        }

        private void OnCollectionChanged()
        {
            // Reading the delegate into a local first means a handler removed on another thread
            // between the check and the call cannot cause a null invocation.
            EventHandler handler = this.CollectionChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
    }
}
