/*
 * Keeps assemblies in an ArrayList, with every member forwarding to that list; indexed reads cast
 * the stored object back to IAssembly.
 */
using System;
using System.Collections;

using Reflector;
using Reflector.CodeModel;

namespace Reflector.CodeModel.Memory
{
	public class AssemblyCollection : IAssemblyCollection
	{
		private ArrayList items = new ArrayList(0);
		
		#region ICollection Members
		
		public void Add(IAssembly value)
		{
			this.items.Add(value);
		}
		
		/// <summary>
		/// Adds every element of any ICollection in its enumeration order; the indexer later casts
		/// each one to IAssembly.
		/// </summary>
		public void AddRange(System.Collections.ICollection value)
		{
			this.items.AddRange(value);
		}
		
		public void Clear()
		{
			// Removes from the end back to index zero through RemoveAt, so each removal takes the
			// last element and no later items need shifting.
			for (int i = this.items.Count - 1; i >= 0; i--)
			{
				this.RemoveAt(i);
			}
		}
		
		public bool Contains(IAssembly value)
		{
			return this.items.Contains(value);
		}
		
		public void CopyTo(Array array, int index)
		{
			this.items.CopyTo(array, index);
			return;
		}
		
		public void CopyTo(IAssembly[] array, int index)
		{
			this.items.CopyTo(array, index);
		}
		
		public IEnumerator GetEnumerator()
		{
			return this.items.GetEnumerator();
		}
		
		public int IndexOf(IAssembly value)
		{
			return this.items.IndexOf(value);
		}
		
		public void Insert(int index, IAssembly value)
		{
			this.items.Insert(index, value);
		}
		
		/// <summary>
		/// Deletes only the first match found by Equals and does nothing when none is found.
		/// </summary>
		public void Remove(IAssembly value)
		{
			this.items.Remove(value);
		}
		
		public void RemoveAt(int index)
		{
			this.items.RemoveAt(index);
		}

		public int Count
		{
			get { return this.items.Count; }
		}
		
		public bool IsSynchronized
		{
			get { return this.items.IsSynchronized; }
		}
		
		public IAssembly this[int index] 
		{
			get { return (IAssembly)this.items[index]; }
			set { this.items[index] = value; }
		}
		
		public object SyncRoot
		{
			get { return this.items.SyncRoot; }
		}
		
		#endregion
	}
}
