/*
 * Keeps instructions in an array that every change except the indexer setter replaces with a new
 * exact-size copy. Count is therefore the array length, and adding n items one by one copies on
 * the order of n squared elements. Duplicates and nulls are stored as given, and lookups return
 * the first match by Equals.
 */
namespace Reflector.CodeModel.Memory
{
	using System;
	using System.Collections;

	public class InstructionCollection : IInstructionCollection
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
		#region IInstructionCollection Members

		public void Add( IInstruction value )
		{
			int length = this.items.Length;
			IInstruction[] destinationArray = new IInstruction[length + 1];
			Array.Copy( this.items, 0, destinationArray, 0, length );
			destinationArray[length] = value;
			this.items = destinationArray;
		}

		public void AddRange( ICollection value )
		{
			int length = this.items.Length;
			IInstruction[] destinationArray = new IInstruction[length + value.Count];
			Array.Copy( this.items, 0, destinationArray, 0, length );
			value.CopyTo( destinationArray, length );
			this.items = destinationArray;
		}

		public void Clear()
		{
			this.items = new IInstruction[0];
		}

		public bool Contains( IInstruction value )
		{
			return Array.IndexOf( this.items, value, 0, this.items.Length ) != -1;
		}

		public void CopyTo( IInstruction[] array, int index )
		{
			Array.Copy( this.items, 0, array, index, this.items.Length );
		}

		/// <summary>
		/// Enumerates the array present at the call. A later Add, Insert, Remove or Clear installs
		/// a new array and does not affect it, but the indexer setter writes into it.
		/// </summary>
		public IEnumerator GetEnumerator()
		{
			return this.items.GetEnumerator();
		}

		public int IndexOf( IInstruction value )
		{
			return Array.IndexOf( this.items, value, 0, this.items.Length );
		}

		/// <summary>
		/// index may range from 0 to Count. Inserting x at 1 into [a, b] copies a, places x, then
		/// copies b after it to give [a, x, b].
		/// </summary>
		public void Insert( int index, IInstruction value )
		{
			IInstruction[] destinationArray = new IInstruction[this.items.Length + 1];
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

		public void Remove( IInstruction value )
		{
			int index = Array.IndexOf( this.items, value, 0, this.items.Length );
			if ( index >= 0 )
			{
				this.RemoveAt( index );
			}
		}

		/// <summary>
		/// Any out-of-range index, including any index on an empty collection, throws before items
		/// is replaced, so the collection is left as it was.
		/// </summary>
		public void RemoveAt( int index )
		{
			IInstruction[] destinationArray = new IInstruction[this.items.Length - 1];
			Array.Copy( this.items, 0, destinationArray, 0, index );
			Array.Copy( this.items, ( index + 1 ), destinationArray, index, ( ( this.items.Length - index ) - 1 ) );
			this.items = destinationArray;
		}

		public IInstruction this[int index]
		{
			get { return this.items[index];}
			set { this.items[index] = value;}
		}

		#endregion
		#region Class Variables

		private IInstruction[] items = new IInstruction[0];

		#endregion
	}
}
