/*
 * Read-only view over an array of custom attributes, where a null array stands for an empty
 * collection and every member checks for it. Add, insert and remove operations throw
 * NotSupportedException, while Clear drops the array and the indexer setter writes straight into
 * it. CreateEmpty returns one shared instance built over null.
 */
namespace Reflector.Metadata
{
	using System;
	using System.Collections;
	
	///<summary>
	///Collection of CustomAttribute references.
	///</summary>
	class CustomAttributeCollection2 : Reflector.CodeModel.ICustomAttributeCollection
	{
		/// <summary>
		/// Every CreateEmpty caller gets this same instance; it holds null, so Clear on it changes
		/// nothing.
		/// </summary>
		private static readonly Reflector.CodeModel.ICustomAttributeCollection empty = new CustomAttributeCollection2(null);
		private Reflector.CodeModel.ICustomAttribute[] items;
		
		public CustomAttributeCollection2(Reflector.CodeModel.ICustomAttribute[] items)
		{
			// The array is kept by reference, not copied, so the indexer setter also changes the
			// caller's array.
			this.items = items;
		}

		#region ICustomAttributeCollection Members
		public static Reflector.CodeModel.ICustomAttributeCollection CreateEmpty()
		{
			return empty;
		}

		public void Add(Reflector.CodeModel.ICustomAttribute value)
		{
			throw new NotSupportedException();
		}

		public void AddRange(ICollection values)
		{
			throw new NotSupportedException();
		}

		public void Clear()
		{
			this.items = null;
		}

		public int Count
		{
			get 
			{
				return this.items == null ? 0 : this.items.Length;
			}
		}

		public bool Contains(Reflector.CodeModel.ICustomAttribute value)
		{
			return this.items == null ? false : Array.IndexOf(this.items, value, 0, this.items.Length) != -1;
		}

		public void CopyTo(Array array, int arrayIndex)
		{
			if (this.items != null)
			{
				this.items.CopyTo(array, arrayIndex);
			}
		}

		public IEnumerator GetEnumerator()
		{
			// With a null array, the shared empty enumerator is returned rather than throwing.
			return (this.items == null) ? EmptyEnumerator.GetInstance() : this.items.GetEnumerator();
		}

		public int IndexOf(Reflector.CodeModel.ICustomAttribute value)
		{
			return this.items == null ? -1 : Array.IndexOf(this.items, value, 0, this.items.Length);
		}

		public void Insert(int index, Reflector.CodeModel.ICustomAttribute value)
		{
			throw new NotSupportedException();
		}

		public bool IsSynchronized
		{
			get 
			{
				return this.items != null && this.items.IsSynchronized;
			}
		}

		public Reflector.CodeModel.ICustomAttribute this[int index]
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

		public void Remove(Reflector.CodeModel.ICustomAttribute value)
		{
			throw new NotSupportedException();
		}

		public void RemoveAt(int index)
		{
			throw new NotSupportedException();
		}

		public object SyncRoot
		{
			get 
			{
				// Delegates to the array's own SyncRoot; with no array it returns null.
				return this.items == null ? null : this.items.SyncRoot;
			}
		}
		#endregion
	}
}
