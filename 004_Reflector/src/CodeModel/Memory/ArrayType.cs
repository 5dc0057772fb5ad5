/*
 * Represents an array type as an element type plus a dimension collection that is created the
 * first time it is read. Comparison, equality and text are all handed to TypeEquivalence, so this
 * type and other type objects follow the same rules.
 */
using System;
using Reflector.Comparison;

namespace Reflector.CodeModel.Memory
{
	public class ArrayType : IArrayType
	{
		private IType elementType;
		private IArrayDimensionCollection dimensions;

		/// <summary>
		/// Any object that is not an IArrayType, null included, gives -1, so it sorts before this
		/// one.
		/// </summary>
		public int CompareTo(object obj)
		{
			IArrayType that = obj as IArrayType;
			if (that != null)
			{
				return TypeEquivalence.CompareArrayTypes(this, that);
			}
			return -1;
		}

		public override bool Equals(object obj)
		{
			if (ReferenceEquals(this, obj))
				return true;
			IType that = obj as IType;
			return ((that != null) && TypeEquivalence.AreTypesEquivalent(this, that));
		}

		public override int GetHashCode()
		{
			return this.ElementType.GetHashCode();
		}

		public override string ToString()
		{
			return TypeEquivalence.GetArrayTypeText(this);
		}

		public IArrayDimensionCollection Dimensions
		{
			get
			{
				if (this.dimensions == null)
				{
					this.dimensions = new ArrayDimensionCollection();
				}
				return this.dimensions;
			}
		}

		public IType ElementType
		{
			get { return this.elementType; }
			set { this.elementType = value; }
		}
	}
}
