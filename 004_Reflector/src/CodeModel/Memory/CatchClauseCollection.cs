/*
 * Keeps catch clauses in an array that is replaced by a new copy on every add, insert, remove or
 * clear. The array therefore always has exactly Count slots and no spare capacity. Lookups go
 * through Array.IndexOf, which compares with Equals, so Contains, IndexOf and Remove match
 * structurally equal clauses and not only the same instance. The collection is not synchronized,
 * and SyncRoot is the collection itself.
 */
using System;
using System.Collections;
using System.Security.Permissions;
using Reflector;
using Reflector.CodeModel;

namespace Reflector.CodeModel.Memory
{
	public class CatchClauseCollection : ICatchClauseCollection
	{
		ICatchClause[] items = new ICatchClause[0];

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

		public ICatchClause this[int index]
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
			get
			{
				return this;
			}
		}

		public void Add(ICatchClause value)
		{
			int length = this.items.Length;
			// Each Add copies the whole array, so adding n clauses one at a time costs O(n²)
			// copying; AddRange grows the array once.
			ICatchClause[] destinationArray = new ICatchClause[length + 1];
			Array.Copy(this.items, 0, destinationArray, 0, length);
			destinationArray[length] = value;
			this.items = destinationArray;
		}

		public void AddRange(ICollection value)
		{
			int length = this.items.Length;
			ICatchClause[] destinationArray = new ICatchClause[length + value.Count];
			Array.Copy(this.items, 0, destinationArray, 0, length);
			// Elements of value are placed after the existing ones. CopyTo throws if any of them
			// cannot be stored as ICatchClause.
			value.CopyTo(destinationArray, length);
			this.items = destinationArray;
		}

		public void Clear()
		{
			this.items = new ICatchClause[0];
		}

		public bool Contains(ICatchClause value)
		{
			return Array.IndexOf(this.items, value, 0, this.items.Length) != -1;
		}

		public void CopyTo(Array array, int index)
		{
			Array.Copy(this.items, 0, array, index, this.items.Length);
		}

		public void CopyTo(ICatchClause[] array, int index)
		{
			Array.Copy(this.items, 0, array, index, this.items.Length);
		}

		public IEnumerator GetEnumerator()
		{
			return this.items.GetEnumerator();
		}

		public int IndexOf(ICatchClause value)
		{
			return Array.IndexOf(this.items, value, 0, this.items.Length);
		}

		public void Insert(int index, ICatchClause value)
		{
			// Example: on [a, b, c], Insert(1, x) copies a, writes x at slot 1, then shifts b and
			// c to slots 2 and 3, giving [a, x, b, c]. An index equal to Count appends; an index
			// outside 0..Count throws.
			ICatchClause[] destinationArray = new ICatchClause[this.items.Length + 1];
			if (index > 0)
			{
				Array.Copy(this.items, 0, destinationArray, 0, index);
			}
			destinationArray[index] = value;
			if (this.items.Length - index > 0)
			{
				Array.Copy(this.items, index, destinationArray, index + 1, this.items.Length - index);
			}
			this.items = destinationArray;
		}

		public void Remove(ICatchClause value)
		{
			int index = Array.IndexOf(this.items, value, 0, this.items.Length);
			// A clause that is not found is ignored, and only the first equal match is removed.
			if (index >= 0)
			{
				this.RemoveAt(index);
			}
		}

		public void RemoveAt(int index)
		{
			// Example: RemoveAt(1) on [a, b, c] copies a, then copies c into slot 1, giving [a,
			// c]. On an empty collection the negative array size throws.
			ICatchClause[] destinationArray = new ICatchClause[this.items.Length - 1];
			Array.Copy(this.items, 0, destinationArray, 0, index);
			Array.Copy(this.items, (index + 1), destinationArray, index, (this.items.Length - index) - 1);
			this.items = destinationArray;
		}
	}
}
