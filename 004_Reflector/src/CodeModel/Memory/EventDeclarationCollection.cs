/*
 * An array-backed collection of event declarations. Each Add, AddRange, Insert, Remove and Clear
 * builds a new array of the exact new size and swaps it in, so Count is always the array length
 * and there is no spare capacity. Lookups use Array.IndexOf, which compares with Equals, and
 * enumeration walks the current array.
 */
using System;
using System.Collections;

namespace Reflector.CodeModel.Memory
{
	public class EventDeclarationCollection : IEventDeclarationCollection
	{
		private IEventDeclaration[] items = new IEventDeclaration[0];

		public void Add(IEventDeclaration value)
		{
			int length = this.items.Length;
			IEventDeclaration[] destinationArray = new IEventDeclaration[length + 1];
			Array.Copy(this.items, 0, destinationArray, 0, length);
			destinationArray[length] = value;
			this.items = destinationArray;
		}

		public void AddRange(ICollection value)
		{
			int length = this.items.Length;
			IEventDeclaration[] destinationArray = new IEventDeclaration[length + value.Count];
			Array.Copy(this.items, 0, destinationArray, 0, length);
			// The source collection copies itself into the tail, so its elements must be
			// assignable to IEventDeclaration or the copy throws.
			value.CopyTo(destinationArray, length);
			this.items = destinationArray;
		}

		public void Clear()
		{
			this.items = new IEventDeclaration[0];
		}

		public bool Contains(IEventDeclaration value)
		{
			return (Array.IndexOf<IEventDeclaration>(this.items, value, 0, this.items.Length) != -1);
		}

		public void CopyTo(Array array, int index)
		{
			Array.Copy(this.items, 0, array, index, this.items.Length);
		}

		public void CopyTo(IEventDeclaration[] array, int index)
		{
			Array.Copy(this.items, 0, array, index, this.items.Length);
		}

		public IEnumerator GetEnumerator()
		{
			return this.items.GetEnumerator();
		}

		public int IndexOf(IEventDeclaration value)
		{
			return Array.IndexOf<IEventDeclaration>(this.items, value, 0, this.items.Length);
		}

		public void Insert(int index, IEventDeclaration value)
		{
			IEventDeclaration[] destinationArray = new IEventDeclaration[this.items.Length + 1];
			// Copies the part before index, places the value, then shifts the rest one slot right;
			// inserting at 1 into [a, b] gives [a, value, b], and an index equal to Count appends.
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

		public void Remove(IEventDeclaration value)
		{
			// Removes only the first match; a value that is not found leaves the collection
			// unchanged.
			int index = Array.IndexOf<IEventDeclaration>(this.items, value, 0, this.items.Length);
			if (index >= 0)
			{
				this.RemoveAt(index);
			}
		}

		public void RemoveAt(int index)
		{
			// Copies the items before index, then moves the items after it one slot left;
			// RemoveAt(1) on [a, b, c] gives [a, c].
			IEventDeclaration[] destinationArray = new IEventDeclaration[this.items.Length - 1];
			Array.Copy(this.items, 0, destinationArray, 0, index);
			Array.Copy(this.items, index + 1, destinationArray, index, (this.items.Length - index) - 1);
			this.items = destinationArray;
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
			get
			{
				return false;
			}
		}

		public IEventDeclaration this[int index]
		{
			get
			{
				return this.items[index];
			}
			set
			{
				// The indexer writes into the current array in place, unlike the other mutators,
				// which replace the array.
				this.items[index] = value;
			}
		}

		public object SyncRoot
		{
			get
			{
				// Locks on the collection itself; IsSynchronized is false, so callers must do any
				// locking themselves.
				return this;
			}
		}
	}
}
