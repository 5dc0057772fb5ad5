/*
 * Keeps expressions in a private array. Add, AddRange, Insert, RemoveAt and Clear each build a
 * replacement array, whereas the indexer setter changes an element of the existing one. Since the
 * expression classes here override Equals structurally, Contains, IndexOf and Remove (all through
 * Array.IndexOf) find an equal expression, not only the same instance.
 */
using System;
using System.Collections;

namespace Reflector.CodeModel.Memory
{
    /// <summary>
    /// Array-backed list: every change builds a new array of exact size and swaps it in.
    /// </summary>
    public class ExpressionCollection : IExpressionCollection
    {
        private IExpression[] items = new IExpression[0];

        public void Add(IExpression value)
        {
            int length = this.items.Length;
            IExpression[] items = new IExpression[length + 1];
            Array.Copy(this.items, 0, items, 0, length);
            items[length] = value;
            this.items = items;
        }

        public void AddRange(ICollection value)
        {
            int length = this.items.Length;
            // value.Count sizes the tail: with 1 expression and a 2-item value, the array grows to
            // 3 and indices 1 and 2 receive value's items.
            IExpression[] items = new IExpression[length + value.Count];
            Array.Copy(this.items, 0, items, 0, length);
            value.CopyTo(items, length);
            this.items = items;
        }

        public void Clear()
        {
            this.items = new IExpression[0];
        }

        public bool Contains(IExpression value)
        {
            return Array.IndexOf(this.items, value) != -1;
        }

        public void CopyTo(Array array, int index)
        {
            Array.Copy(this.items, 0, array, index, this.items.Length);
        }

        public IEnumerator GetEnumerator()
        {
            return this.items.GetEnumerator();
        }

        public int IndexOf(IExpression value)
        {
            return Array.IndexOf(this.items, value);
        }

        public void Insert(int index, IExpression value)
        {
            IExpression[] items = new IExpression[this.items.Length + 1];
            Array.Copy(this.items, 0, items, 0, index);
            items[index] = value;
            // Shifts items from index onward up by one slot; Insert(2, x) on [a,b] acts as an
            // append, giving [a,b,x].
            Array.Copy(this.items, index, items, index + 1, this.items.Length - index);
            this.items = items;
        }

        public void Remove(IExpression value)
        {
            // Removes the first expression equal to value, or does nothing if there is none.
            int index = Array.IndexOf(this.items, value);
            if (index >= 0)
            {
                this.RemoveAt(index);
            }
        }

        public void RemoveAt(int index)
        {
            // On an empty collection, or with an index outside 0..Count-1, the allocation or copy
            // throws before items is replaced, so the collection stays as it was.
            IExpression[] items = new IExpression[this.items.Length - 1];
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

        public IExpression this[int index]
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
