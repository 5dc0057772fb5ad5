/*
 * Holds query clauses in a plain array that is replaced by a resized copy on every add, insert or
 * remove, so each such change costs a full copy. An enumerator keeps walking the array it started
 * on even if the collection changes meanwhile, although the indexer setter writes into the current
 * array in place. Lookups use Array.IndexOf, so they match by Equals and find the first
 * occurrence.
 */
namespace Reflector.CodeModel.Memory
{
    using Reflector.CodeModel;
    using System;
    using System.Collections;

    public class QueryClauseCollection : IQueryClauseCollection, ICollection, IEnumerable
    {
        private IQueryClause[] items = new IQueryClause[0];

        public void Add(IQueryClause value)
        {
            int length = this.items.Length;
            IQueryClause[] destinationArray = new IQueryClause[length + 1];
            Array.Copy(this.items, 0, destinationArray, 0, length);
            destinationArray[length] = value;
            this.items = destinationArray;
        }

        /// <summary>
        /// Grows once by value.Count and lets value.CopyTo fill the tail, so its elements must be
        /// storable as IQueryClause. Duplicates are kept.
        /// </summary>
        public void AddRange(ICollection value)
        {
            int length = this.items.Length;
            IQueryClause[] destinationArray = new IQueryClause[length + value.Count];
            Array.Copy(this.items, 0, destinationArray, 0, length);
            value.CopyTo(destinationArray, length);
            this.items = destinationArray;
        }

        public void Clear()
        {
            this.items = new IQueryClause[0];
        }

        public bool Contains(IQueryClause value) =>
            (Array.IndexOf<IQueryClause>(this.items, value, 0, this.items.Length) != -1);

        public void CopyTo(Array array, int index)
        {
            Array.Copy(this.items, 0, array, index, this.items.Length);
        }

        public void CopyTo(IQueryClause[] array, int index)
        {
            Array.Copy(this.items, 0, array, index, this.items.Length);
        }

        public IEnumerator GetEnumerator()
        {
            return this.items.GetEnumerator();
        }

        public int IndexOf(IQueryClause value) =>
            Array.IndexOf<IQueryClause>(this.items, value, 0, this.items.Length);

        /// <summary>
        /// index may range from 0 to Count, where Count appends. Example: [a, b, c] with Insert(1,
        /// x) copies a, places x, then shifts b and c to give [a, x, b, c].
        /// </summary>
        public void Insert(int index, IQueryClause value)
        {
            IQueryClause[] destinationArray = new IQueryClause[this.items.Length + 1];
            if (index > 0)
            {
                Array.Copy(this.items, 0, destinationArray, 0, index);
            }
            destinationArray[index] = value;
            if ((this.items.Length - index) > 0)
            {
                Array.Copy(this.items, index, destinationArray, index + 1, this.items.Length - index);
            }
            this.items = destinationArray;
        }

        /// <summary>
        /// Removes only the first matching element; no match leaves the array untouched.
        /// </summary>
        public void Remove(IQueryClause value)
        {
            int index = Array.IndexOf<IQueryClause>(this.items, value, 0, this.items.Length);
            if (index >= 0)
            {
                this.RemoveAt(index);
            }
        }

        /// <summary>
        /// Example: [a, b, c] with RemoveAt(1) copies a, then copies c into slot 1, giving [a, c].
        /// </summary>
        public void RemoveAt(int index)
        {
            IQueryClause[] destinationArray = new IQueryClause[this.items.Length - 1];
            Array.Copy(this.items, 0, destinationArray, 0, index);
            Array.Copy(this.items, index + 1, destinationArray, index, (this.items.Length - index) - 1);
            this.items = destinationArray;
        }

        public int Count =>
            this.items.Length;

        public bool IsSynchronized =>
            false;

        public IQueryClause this[int index]
        {
            get => 
                this.items[index];
            set => 
                this.items[index] = value;
        }

        /// <summary>
        /// Returns the collection itself, and IsSynchronized is false, so callers must do their own
        /// locking.
        /// </summary>
        public object SyncRoot =>
            this;
    }
}
