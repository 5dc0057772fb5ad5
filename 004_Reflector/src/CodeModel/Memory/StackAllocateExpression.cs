/*
 * Represents stackalloc of Expression elements of Type, printed for example as stackalloc int[n].
 * StartIlOffset is combined with the count expression's offset through NodeHelper.Earliest.
 */
namespace Reflector.CodeModel.Memory
{
	public class StackAllocateExpression : Expression, IStackAllocateExpression
	{
		public IExpression Expression { get; set; }
		public IType Type { get; set; }

		public override int StartIlOffset
		{
			get { return NodeHelper.Earliest(base.StartIlOffset, this.Expression); }
		}

		public override bool Equals(object obj)
		{
			if (object.ReferenceEquals(this, obj))
			{
				return true;
			}
			IStackAllocateExpression other = obj as IStackAllocateExpression;
			return (other != null)
				&& object.Equals(this.Expression, other.Expression)
				&& object.Equals(this.Type, other.Type);
		}

		public override int GetHashCode()
		{
			// Hashes the element type only, so allocations of different lengths share a hash.
			return NodeHelper.Hash(this.Type);
		}

		public override string ToString()
		{
			return "stackalloc " + this.Type + "[" + this.Expression + "]";
		}
	}
}
