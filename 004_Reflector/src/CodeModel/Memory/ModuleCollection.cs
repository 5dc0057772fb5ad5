/*
 * An array-backed list of modules. Each Add, AddRange, Insert, RemoveAt and Clear replaces the
 * array with a new copy of exactly the right size, so Count is always the array length. Contains,
 * IndexOf and Remove search with Array.IndexOf and therefore use Equals.
 */
using System;
using System.Collections;

namespace Reflector.CodeModel.Memory
{
	public class ModuleCollection : IModuleCollection
	{
		private IModule[] items = new IModule[0];

		public void Add(IModule value)
		{
			int length = this.items.Length;
			IModule[] destinationArray = new IModule[length + 1];
			Array.Copy(this.items, 0, destinationArray, 0, length);
			// The new element goes at index length, the old Count; adding to two items places it
			// in slot 2.
			destinationArray[length] = value;
			this.items = destinationArray;
		}

		public void AddRange(ICollection value)
		{
			int length = this.items.Length;
			IModule[] destinationArray = new IModule[length + value.Count];
			Array.Copy(this.items, 0, destinationArray, 0, length);
			// Copies the source after the existing items; an empty source still produces a fresh
			// array of the same length.
			value.CopyTo(destinationArray, length);
			this.items = destinationArray;
		}

		public void Clear()
		{
			this.items = new IModule[0];
		}

		public bool Contains(IModule value)
		{
			return (Array.IndexOf<IModule>(this.items, value, 0, this.items.Length) != -1);
		}

		public void CopyTo(Array array, int index)
		{
			Array.Copy(this.items, 0, array, index, this.items.Length);
		}

		public void CopyTo(IModule[] array, int index)
		{
			Array.Copy(this.items, 0, array, index, this.items.Length);
		}

		public IEnumerator GetEnumerator()
		{
			return this.items.GetEnumerator();
		}

		public int IndexOf(IModule value)
		{
			return Array.IndexOf<IModule>(this.items, value, 0, this.items.Length);
		}

		public void Insert(int index, IModule value)
		{
			IModule[] destinationArray = new IModule[this.items.Length + 1];
			if (index > 0)
			{
				Array.Copy(this.items, 0, destinationArray, 0, index);
			}
			// Inserting at Count appends; inserting at 0 into [a, b] copies no prefix and shifts
			// both items, giving [value, a, b].
			destinationArray[index] = value;
			if ((this.items.Length - index) > 0)
			{
				Array.Copy(this.items, index, destinationArray, index + 1, this.items.Length - index);
			}
			this.items = destinationArray;
		}

		public void Remove(IModule value)
		{
			// Only the first Equals match is removed; values that are not present are ignored.
			int index = Array.IndexOf<IModule>(this.items, value, 0, this.items.Length);
			if (index >= 0)
			{
				this.RemoveAt(index);
			}
		}

		public void RemoveAt(int index)
		{
			IModule[] destinationArray = new IModule[this.items.Length - 1];
			Array.Copy(this.items, 0, destinationArray, 0, index);
			// The tail after index moves one slot left; RemoveAt(0) on [a, b] leaves [b].
			Array.Copy(this.items, index + 1, destinationArray, index, ((this.items.Length - index) - 1));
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

		public IModule this[int index]
		{
			get
			{
				return this.items[index];
			}
			set
			{
				// Assigns into the existing array instead of replacing it, so an enumerator over
				// the current array sees the change.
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
