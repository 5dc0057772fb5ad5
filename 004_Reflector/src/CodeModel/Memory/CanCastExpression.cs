/*
 * Type-test expression node that prints as (x is T). It is equal to another node when both the
 * tested expression and the target type are equal.
 */
namespace Reflector.CodeModel.Memory
{
	public class CanCastExpression : Expression, ICanCastExpression
	{
		public IExpression Expression { get; set; }
		public IType TargetType { get; set; }

		public override int StartIlOffset
		{
			// Only the tested expression counts toward the start offset. The target type is an
			// IType, which carries no IL offset.
			get { return NodeHelper.Earliest(base.StartIlOffset, this.Expression); }
		}

		public override bool Equals(object obj)
		{
			if (object.ReferenceEquals(this, obj))
			{
				return true;
			}
			ICanCastExpression other = obj as ICanCastExpression;
			return (other != null)
				&& object.Equals(this.Expression, other.Expression)
				&& object.Equals(this.TargetType, other.TargetType);
		}

		public override int GetHashCode()
		{
			// The hash leaves out TargetType, so tests of one expression against different types
			// share a hash.
			return NodeHelper.Hash(this.Expression);
		}

		public override string ToString()
		{
			return "(" + this.Expression + " is " + this.TargetType + ")";
		}
	}
}
