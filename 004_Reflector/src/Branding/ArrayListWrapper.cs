/*
 * Exposes an ArrayList through the non-generic IList, ICollection and IEnumerable interfaces,
 * forwarding every member to a private list. The list is created empty in the constructor and is
 * never replaced, so each call and each flag such as IsReadOnly or IsSynchronized reports the
 * inner list's behaviour.
 */
namespace Reflector.Branding
{
	using System;
	using System.Collections;

	internal class ArrayListWrapper : IList, ICollection, IEnumerable
	{
		private ArrayList items;

		internal ArrayListWrapper()
		{
			items = new ArrayList();
		}

		public int Add(object value)
		{
			// Returns the index at which ArrayList stored the value.
			return items.Add(value);
		}

		public void Clear()
		{
			items.Clear();
		}

		public bool Contains(object value)
		{
			return items.Contains(value);
		}

		public void CopyTo(Array array, int index)
		{
			items.CopyTo(array, index);
		}

		public IEnumerator GetEnumerator()
		{
			return items.GetEnumerator();
		}

		public int IndexOf(object value)
		{
			return items.IndexOf(value);
		}

		public void Insert(int index, object value)
		{
			items.Insert(index, value);
		}

		public void Remove(object obj)
		{
			items.Remove(obj);
		}

		public void RemoveAt(int index)
		{
			items.RemoveAt(index);
		}

		public int Count
		{
			get
			{
				return items.Count;
			}
		}

		public bool IsFixedSize
		{
			get
			{
				return items.IsFixedSize;
			}
		}

		public bool IsReadOnly
		{
			get
			{
				return items.IsReadOnly;
			}
		}

		public bool IsSynchronized
		{
			get
			{
				return items.IsSynchronized;
			}
		}

		public object this[int index]
		{
			set
			{
				items[index] = value;
			}
			get
			{
				return items[index];
			}
		}

		public object SyncRoot
		{
			get
			{
				return items.SyncRoot;
			}
		}
	}
}
