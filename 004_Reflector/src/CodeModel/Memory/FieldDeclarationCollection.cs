/*
 * Ordered collection of field declarations backed by one array that is replaced by a newly sized
 * copy on each add, insert or remove. Lookups and copies go straight to the current array.
 */
using System;
using System.Collections;

namespace Reflector.CodeModel.Memory
{
	public class FieldDeclarationCollection : IFieldDeclarationCollection
	{
		/// <summary>
		/// A single zero-length array shared by all instances, used both as the starting value and
		/// after Clear.
		/// </summary>
		private static IFieldDeclaration[] empty = new IFieldDeclaration[] { };
		private IFieldDeclaration[] items = FieldDeclarationCollection.empty;
		
		/// <summary>
		/// With three items, a four-slot array is built, the three are copied, and the value is
		/// placed at index 3.
		/// </summary>
		public void Add(IFieldDeclaration value)
		{
			int count       = this.items.Length;
			IFieldDeclaration[] items = new IFieldDeclaration[count+1];
			Array.Copy(this.items, 0, items, 0, count);
			items[count] = value;
			this.items        = items;
		}

		/// <summary>
		/// The whole range is copied in one step after the existing items, so its order is kept.
		/// </summary>
		public void AddRange(ICollection value)
		{
			int count       = this.items.Length;
			IFieldDeclaration[] items = new IFieldDeclaration[count+value.Count];
			Array.Copy(this.items, 0, items, 0, count);
			value.CopyTo(items, count);
			this.items        = items;
		}
		
		public void Clear()
		{
			this.items = FieldDeclarationCollection.empty;
		}
		
		public bool Contains(IFieldDeclaration value)
		{
			return (Array.IndexOf(this.items, value, 0, this.items.Length) != -1);
		}
		
		public void CopyTo(Array array, int index)
		{
			Array.Copy(this.items, 0, array, index, this.items.Length);
		}
		
		public void CopyTo(IFieldDeclaration[] array, int index)
		{
			Array.Copy(this.items, 0, array, index, this.items.Length);
		}
		
		/// <summary>
		/// Enumerates the array current at this call, so later adds or removes, which swap in a new
		/// array, are not seen by a running enumerator.
		/// </summary>
		public IEnumerator GetEnumerator()
		{
			return this.items.GetEnumerator();
		}
		
		public int IndexOf(IFieldDeclaration value)
		{
			return Array.IndexOf(this.items, value, 0, this.items.Length);
		}
		
		/// <summary>
		/// With three items and index 1, item 0 is copied, the value goes to slot 1, and items 1
		/// and 2 move to slots 2 and 3.
		/// </summary>
		public void Insert(int index, IFieldDeclaration value)
		{
			IFieldDeclaration[] items = new IFieldDeclaration[this.items.Length+1];
			if (index > 0)
			{
				Array.Copy(this.items, 0, items, 0, index);
			}
			items[index] = value;
			if (this.items.Length - index > 0)
			{
				Array.Copy(this.items, index, items, index+1, this.items.Length-index);
			}
			this.items = items;
		}

		/// <summary>
		/// A value that is not present leaves the collection unchanged.
		/// </summary>
		public void Remove(IFieldDeclaration value)
		{
			int index = Array.IndexOf(this.items, value, 0, this.items.Length);
			if (index >= 0)
			{
				RemoveAt(index);
			}		
		}

		/// <summary>
		/// On an empty collection, allocating a length -1 array throws before any copy is made.
		/// </summary>
		public void RemoveAt(int index)
		{
			IFieldDeclaration[] items = new IFieldDeclaration[this.items.Length-1];
			Array.Copy(this.items, 0, items, 0, index);
			Array.Copy(this.items, index+1, items, index, this.items.Length-index-1);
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
			get
			{
				return false;
			}
		}

		public IFieldDeclaration this[int index]
		{
			get
			{
				return this.items[index];
			}
			// Unlike the other changes, this writes into the current array in place, so a running
			// enumerator sees the new value.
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
	}
}
