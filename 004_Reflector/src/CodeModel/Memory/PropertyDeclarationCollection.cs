/*
 * Holds property declarations in an array sized to the count, replaced by a fresh copy on every
 * Add, AddRange, Insert, RemoveAt and Clear, while the indexer setter overwrites a slot in place.
 * SyncRoot is the collection itself and IsSynchronized is false; no member here takes a lock.
 */
namespace Reflector.CodeModel.Memory
{
	using System;
	using System.Collections;

	public class PropertyDeclarationCollection : IPropertyDeclarationCollection
	{
		#region ICollection Members

		public bool IsSynchronized
		{
			get { return false;}
		}

		public int Count
		{
			get { return this.items.Length;}
		}

		public void CopyTo( Array array, int index)
		{
			Array.Copy( this.items, 0, array, index, this.items.Length);
		}

		public object SyncRoot
		{
			get { return this;}
		}

		#endregion
		#region IPropertyDeclarationCollection Members

		public void Add( IPropertyDeclaration value )
		{
			int length = this.items.Length;
			IPropertyDeclaration[] destinationArray = new IPropertyDeclaration[length + 1];
			Array.Copy( this.items, 0, destinationArray, 0, length );
			destinationArray[length] = value;
			this.items = destinationArray;
		}

		/// <summary>
		/// The new array is sized from value.Count before value.CopyTo fills it from the old length
		/// onward. Adding a two-item collection to three items therefore yields five, with the new
		/// ones at 3 and 4.
		/// </summary>
		public void AddRange( ICollection value )
		{
			int length = this.items.Length;
			IPropertyDeclaration[] destinationArray = new IPropertyDeclaration[length + value.Count];
			Array.Copy( this.items, 0, destinationArray, 0, length );
			value.CopyTo( destinationArray, length );
			this.items = destinationArray;
		}

		public void Clear()
		{
			this.items = new IPropertyDeclaration[0];
		}

		public bool Contains( IPropertyDeclaration value )
		{
			return Array.IndexOf( this.items, value, 0, this.items.Length ) != -1;
		}

		public void CopyTo( IPropertyDeclaration[] array, int index )
		{
			Array.Copy( this.items, 0, array, index, this.items.Length );
		}

		public IEnumerator GetEnumerator()
		{
			return this.items.GetEnumerator();
		}

		public int IndexOf( IPropertyDeclaration value )
		{
			return Array.IndexOf( this.items, value, 0, this.items.Length );
		}

		public void Insert( int index, IPropertyDeclaration value )
		{
			IPropertyDeclaration[] destinationArray = new IPropertyDeclaration[this.items.Length + 1];
			if ( index > 0 )
			{
				Array.Copy( this.items, 0, destinationArray, 0, index );
			}
			destinationArray[index] = value;
			if ( ( this.items.Length - index ) > 0 )
			{
				Array.Copy( this.items, index, destinationArray, index + 1, this.items.Length - index );
			}
			this.items = destinationArray;
		}

		/// <summary>
		/// Removes only the first element equal to value; an absent value leaves the array
		/// untouched.
		/// </summary>
		public void Remove( IPropertyDeclaration value )
		{
			int index = Array.IndexOf( this.items, value, 0, this.items.Length );
			if ( index >= 0 )
			{
				this.RemoveAt( index );
			}
		}

		/// <summary>
		/// Copies the part before index, then shifts the part after it down by one. Removing at 1
		/// from [a, b, c] copies a, then copies c into slot 1, giving [a, c].
		/// </summary>
		public void RemoveAt( int index )
		{
			IPropertyDeclaration[] destinationArray = new IPropertyDeclaration[this.items.Length - 1];
			Array.Copy( this.items, 0, destinationArray, 0, index );
			Array.Copy( this.items, ( index + 1 ), destinationArray, index, ( ( this.items.Length - index ) - 1 ) );
			this.items = destinationArray;
		}

		public IPropertyDeclaration this[int index]
		{
			get { return this.items[index];}
			set { this.items[index] = value;}
		}

		#endregion
		#region Class Variables

		private IPropertyDeclaration[] items = new IPropertyDeclaration[0];

		#endregion
	}
}
