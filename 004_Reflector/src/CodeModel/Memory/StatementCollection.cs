/*
 * Keeps an ordered, mutable list of statements. Each change allocates an exact-size array and
 * replaces this.items as its last step, so adding n statements one at a time copies 0+1+...+(n-1)
 * elements, while AddRange does a single copy for a whole batch.
 */
using System;
using System.Collections;

namespace Reflector.CodeModel.Memory
{
    /// <summary>
    /// Array-backed list: every change builds a new array of exact size and swaps it in.
    /// </summary>
    public class StatementCollection : IStatementCollection
    {
        private IStatement[] items = new IStatement[0];

        public void Add(IStatement value)
        {
            int length = this.items.Length;
            IStatement[] items = new IStatement[length + 1];
            Array.Copy(this.items, 0, items, 0, length);
            items[length] = value;
            this.items = items;
        }

        public void AddRange(ICollection value)
        {
            int length = this.items.Length;
            IStatement[] items = new IStatement[length + value.Count];
            Array.Copy(this.items, 0, items, 0, length);
            // Relies on the given collection's own CopyTo; if that copy throws, this.items is left
            // as it was.
            value.CopyTo(items, length);
            this.items = items;
        }

        public void Clear()
        {
            this.items = new IStatement[0];
        }

        public bool Contains(IStatement value)
        {
            return Array.IndexOf(this.items, value) != -1;
        }

        public void CopyTo(Array array, int index)
        {
            // Copies every item into array starting at index; the target must have room for Count
            // items from that point.
            Array.Copy(this.items, 0, array, index, this.items.Length);
        }

        public IEnumerator GetEnumerator()
        {
            // The enumerator walks the array that exists now, so adding or removing while
            // iterating neither throws nor shows the change.
            return this.items.GetEnumerator();
        }

        public int IndexOf(IStatement value)
        {
            return Array.IndexOf(this.items, value);
        }

        public void Insert(int index, IStatement value)
        {
            IStatement[] items = new IStatement[this.items.Length + 1];
            Array.Copy(this.items, 0, items, 0, index);
            items[index] = value;
            Array.Copy(this.items, index, items, index + 1, this.items.Length - index);
            this.items = items;
        }

        public void Remove(IStatement value)
        {
            int index = Array.IndexOf(this.items, value);
            // Only the first match, found through the elements' Equals, is removed; a missing
            // value is ignored.
            if (index >= 0)
            {
                this.RemoveAt(index);
            }
        }

        public void RemoveAt(int index)
        {
            // For [a,b,c] and RemoveAt(0), the head copy is empty and b and c move to indexes 0
            // and 1, giving [b,c].
            IStatement[] items = new IStatement[this.items.Length - 1];
            Array.Copy(this.items, 0, items, 0, index);
            Array.Copy(this.items, index + 1, items, index, this.items.Length - index - 1);
            this.items = items;
        }

        public int Count
        {
            get { return this.items.Length; }
        }

        public bool IsSynchronized
        {
            get { return false; }
        }

        public IStatement this[int index]
        {
            get { return this.items[index]; }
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
