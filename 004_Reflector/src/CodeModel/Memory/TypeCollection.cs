/*
 * Stores types in an array that each add, insert or remove swaps for a freshly sized copy, keeping
 * Count equal to the array length with no spare slots. GetEnumerator walks whichever array was
 * current when it was called, so later changes do not disturb it, but writes through the indexer
 * land in the current array. Contains, IndexOf and Remove compare with Equals and stop at the
 * first match.
 */
namespace Reflector.CodeModel.Memory
{
    using Reflector.CodeModel;
    using System;
    using System.Collections;

    public class TypeCollection : ITypeCollection, ICollection, IEnumerable
    {
        private IType[] items = new IType[0];

        /// <summary>
        /// Example: with 2 items, a 3-slot array is made, both items are copied, and value is
        /// stored at index 2.
        /// </summary>
        public void Add(IType value)
        {
            int length = this.items.Length;
            IType[] destinationArray = new IType[length + 1];
            Array.Copy(this.items, 0, destinationArray, 0, length);
            destinationArray[length] = value;
            this.items = destinationArray;
        }

        public void AddRange(ICollection value)
        {
            int length = this.items.Length;
            IType[] destinationArray = new IType[length + value.Count];
            Array.Copy(this.items, 0, destinationArray, 0, length);
            value.CopyTo(destinationArray, length);
            this.items = destinationArray;
        }

        public void Clear()
        {
            // Replaces the array instead of zeroing it, so an enumerator already running still
            // sees the old items.
            this.items = new IType[0];
        }

        public bool Contains(IType value) =>
            (Array.IndexOf<IType>(this.items, value, 0, this.items.Length) != -1);

        public void CopyTo(Array array, int index)
        {
            Array.Copy(this.items, 0, array, index, this.items.Length);
        }

        public void CopyTo(IType[] array, int index)
        {
            Array.Copy(this.items, 0, array, index, this.items.Length);
        }

        public IEnumerator GetEnumerator()
        {
            return this.items.GetEnumerator();
        }

        public int IndexOf(IType value) =>
            Array.IndexOf<IType>(this.items, value, 0, this.items.Length);

        /// <summary>
        /// Inserting at Count appends. The first copy is skipped at index 0, and the second when
        /// nothing lies after index.
        /// </summary>
        public void Insert(int index, IType value)
        {
            IType[] destinationArray = new IType[this.items.Length + 1];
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

        public void Remove(IType value)
        {
            int index = Array.IndexOf<IType>(this.items, value, 0, this.items.Length);
            if (index >= 0)
            {
                this.RemoveAt(index);
            }
        }

        /// <summary>
        /// Every item after index moves down one slot. An index outside 0 to Count - 1 throws
        /// before the array is replaced.
        /// </summary>
        public void RemoveAt(int index)
        {
            IType[] destinationArray = new IType[this.items.Length - 1];
            Array.Copy(this.items, 0, destinationArray, 0, index);
            Array.Copy(this.items, index + 1, destinationArray, index, (this.items.Length - index) - 1);
            this.items = destinationArray;
        }

        public int Count =>
            this.items.Length;

        public bool IsSynchronized =>
            false;

        public IType this[int index]
        {
            get => 
                this.items[index];
            set => 
                this.items[index] = value;
        }

        public object SyncRoot =>
            this;
    }
}
