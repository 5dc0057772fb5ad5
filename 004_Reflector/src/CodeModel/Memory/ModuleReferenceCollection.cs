/*
 * Keeps module references in a plain array that is replaced on each change rather than grown in
 * place. Add, AddRange, Insert and RemoveAt each allocate an array of the new size and copy the
 * old items across, while Clear swaps in an empty one. Contains, IndexOf and Remove use
 * Array.IndexOf, so they match by Equals and find the first equal entry. Enumerators and CopyTo
 * read whichever array is current when they are called.
 */
using System;
using System.Collections;

namespace Reflector.CodeModel.Memory
{
    public class ModuleReferenceCollection : IModuleReferenceCollection
    {
        private IModuleReference[] items = new IModuleReference[0];

        public void Add(IModuleReference value)
        {
            int length = this.items.Length;
            IModuleReference[] items = new IModuleReference[length + 1];
            Array.Copy(this.items, 0, items, 0, length);
            items[length] = value;
            this.items = items;
        }

        public void AddRange(System.Collections.ICollection value)
        {
            int length = this.items.Length;
            // value.Count sizes the new tail, and CopyTo fills it from the old length: 3 existing
            // items plus 2 new ones give a 5-slot array with the new ones at 3 and 4.
            IModuleReference[] items = new IModuleReference[length + value.Count];
            Array.Copy(this.items, 0, items, 0, length);
            value.CopyTo(items, length);
            this.items = items;
        }

        public void Clear()
        {
            this.items = new IModuleReference[0];
        }

        public bool Contains(IModuleReference value)
        {
            return Array.IndexOf(this.items, value, 0, this.items.Length) != -1;
        }

        public void CopyTo(Array array, int index)
        {
            Array.Copy(this.items, 0, array, index, this.items.Length);
        }

        public void CopyTo(IModuleReference[] array, int index)
        {
            Array.Copy(this.items, 0, array, index, this.items.Length);
        }


        public IEnumerator GetEnumerator()
        {
            return this.items.GetEnumerator();
        }

        public int IndexOf(IModuleReference value)
        {
            return Array.IndexOf(this.items, value, 0, this.items.Length);
        }

        public void Insert(int index, IModuleReference value)
        {
            IModuleReference[] items = new IModuleReference[this.items.Length + 1];
            // index may run from 0 to Count. With 3 items and index 1, item 0 is copied, the new
            // value lands at 1, and old items 1 and 2 move to 2 and 3.
            if (index > 0)
            {
                Array.Copy(this.items, 0, items, 0, index);
            }
            items[index] = value;
            if (this.items.Length - index > 0)
            {
                Array.Copy(this.items, index, items, index + 1, this.items.Length - index);
            }
            this.items = items;
        }

        public void Remove(IModuleReference value)
        {
            int index = Array.IndexOf(this.items, value, 0, this.items.Length);
            // A value that is not found is ignored, and only the first equal entry is removed.
            if (index >= 0)
            {
                this.RemoveAt(index);
            }
        }

        public void RemoveAt(int index)
        {
            // index must lie from 0 to Count-1, and the items after it shift down one place.
            IModuleReference[] items = new IModuleReference[this.items.Length - 1];
            Array.Copy(this.items, 0, items, 0, index);
            Array.Copy(this.items, index + 1, items, index, this.items.Length - index - 1);
            this.items = items;
        }

        public int Count
        {
            get
            {
                return this.items.Length;
            }
        }

        public bool IsSynchronized
        {
            get { return false; }
        }

        public IModuleReference this[int index]
        {
            get
            {
                return this.items[index];
            }
            set
            {
                this.items[index] = value;
            }
        }

        public object SyncRoot
        {
            get { return this; }
        }
    }
}
