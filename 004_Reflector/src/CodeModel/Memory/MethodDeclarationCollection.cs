/*
 * Stores method declarations in a list backed by an array. Every change in size builds a new array
 * and swaps it in, so an enumerator taken earlier keeps walking the old array. Only the indexer
 * setter writes into the current array in place. Lookups use Array.IndexOf, which matches items by
 * Equals.
 */
using System.Collections;

namespace Reflector.CodeModel.Memory
{
	public class MethodDeclarationCollection : IMethodDeclarationCollection
	{
		/// <summary>
		/// Starts empty rather than null, so Count, the copy methods and lookups work before
		/// anything is added.
		/// </summary>
		private IMethodDeclaration[] items = new IMethodDeclaration[0];

		public void Add(IMethodDeclaration value)
		{
			int length = this.items.Length;
			IMethodDeclaration[] items = new IMethodDeclaration[length + 1];
			System.Array.Copy(this.items, 0, items, 0, length);
			items[length] = value;
			this.items = items;
		}

		public void AddRange(ICollection value)
		{
			int length = this.items.Length;
			IMethodDeclaration[] items = new IMethodDeclaration[length + value.Count];
			System.Array.Copy(this.items, 0, items, 0, length);
			// The incoming items fill the slots after the existing ones, so the old items keep
			// their order at the front.
			value.CopyTo(items, length);
			this.items = items;
		}

		public void Clear()
		{
			this.items = new IMethodDeclaration[0];
		}

		public bool Contains(IMethodDeclaration value)
		{
			return (System.Array.IndexOf(this.items, value, 0, this.items.Length) != -1);
		}

		public void CopyTo(System.Array array, int index)
		{
			System.Array.Copy(this.items, 0, array, index, this.items.Length);
		}

		public void CopyTo(IMethodDeclaration[] array, int index)
		{
			System.Array.Copy(this.items, 0, array, index, this.items.Length);
		}

		public IEnumerator GetEnumerator()
		{
			return this.items.GetEnumerator();
		}

		public int IndexOf(IMethodDeclaration value)
		{
			return System.Array.IndexOf(this.items, value, 0, this.items.Length);
		}

		public void Insert(int index, IMethodDeclaration value)
		{
			// For [A, B, C], Insert(1, X) copies A, places X at index 1 and shifts B and C to
			// indexes 2 and 3, giving [A, X, B, C]. An index equal to Count appends the value.
			IMethodDeclaration[] items = new IMethodDeclaration[this.items.Length + 1];
			if (index > 0)
			{
				System.Array.Copy(this.items, 0, items, 0, index);
			}
			items[index] = value;
			if (this.items.Length - index > 0)
			{
				System.Array.Copy(this.items, index, items, index + 1, this.items.Length - index);
			}
			this.items = items;
		}

		public void Remove(IMethodDeclaration value)
		{
			// A value that is not present leaves the collection unchanged.
			int index = System.Array.IndexOf(this.items, value, 0, this.items.Length);
			if (index >= 0)
			{
				this.RemoveAt(index);
			}
		}

		public void RemoveAt(int index)
		{
			IMethodDeclaration[] items = new IMethodDeclaration[this.items.Length - 1];
			System.Array.Copy(this.items, 0, items, 0, index);
			// Copies the tail after index down by one. For [A, B, C], RemoveAt(1) gives [A, C].
			System.Array.Copy(this.items, index + 1, items, index, this.items.Length - index - 1);
			this.items = items;
		}

		// ICollection

		public int Count
		{
			get { return this.items.Length; }
		}

		public bool IsSynchronized
		{
			get { return false; }
		}

		public IMethodDeclaration this[int index]
		{
			get { return this.items[index]; }
			set { this.items[index] = value; }
		}

		public object SyncRoot
		{
			// The collection itself serves as the lock object, and IsSynchronized reports false,
			// so callers must lock SyncRoot themselves.
			get { return this; }
		}

	}
}
