/*
 * A stateless marker for a default-constructor constraint: every instance equals any
 * IDefaultConstructorConstraint, hashes to 0, and CompareTo always returns -1.
 */
using System;

using Reflector.CodeModel;
using Reflector.CodeModel.Memory;

namespace Reflector.CodeModel.Memory
{
	public class DefaultConstructorConstraint : IDefaultConstructorConstraint, IComparable
	{
		public int CompareTo(object value)
		{
			return -1;
		}
		
		public override bool Equals(object obj)
		{
			return ((this == obj) || (obj is IDefaultConstructorConstraint));
		}
		
		public override int GetHashCode()
		{
			return 0;
		}
	}
}
