/*
 * Holds one array dimension as a settable lower and upper bound, with value equality on both
 * bounds against any IArrayDimension.
 */
using System;

using Reflector.CodeModel;
using Reflector.CodeModel.Memory;

namespace Reflector.CodeModel.Memory
{
	public class ArrayDimension : IArrayDimension
	{
		public override bool Equals(object obj)
		{
			if (ReferenceEquals(this, obj))
			{
				return true;
			}
			IArrayDimension dimension = obj as IArrayDimension;
			return (((dimension != null) && (this.LowerBound == dimension.LowerBound)) && (this.UpperBound == dimension.UpperBound));
		}
		
		public override int GetHashCode()
		{
			// Sums the bounds so that equal dimensions hash alike; bounds 0 and 9 give 9, and so
			// do 1 and 8, which only collide.
			return this.LowerBound + this.UpperBound;
		}
		
		private int lowerBound;
		public int LowerBound
		{
			get
			{
				return this.lowerBound;
			}
			set
			{
				this.lowerBound = value;
			}
		}
		
		private int upperBound;
		public int UpperBound
		{
			get
			{
				return this.upperBound;
			}
			set
			{
				this.upperBound = value;
			}
		}
	}
}
