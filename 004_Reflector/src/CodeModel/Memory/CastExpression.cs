/*
 * Type-conversion expression node that prints as ((T) x). Equality needs both the expression and
 * the target type to be equal.
 */
namespace Reflector.CodeModel.Memory
{
	public class CastExpression : Expression, ICastExpression
	{
		public IExpression Expression { get; set; }
		public IType TargetType { get; set; }

		public override int StartIlOffset
		{
			// The target type has no IL offset, so only the converted expression is passed to
			// Earliest.
			get { return NodeHelper.Earliest(base.StartIlOffset, this.Expression); }
		}

		public override bool Equals(object obj)
		{
			if (object.ReferenceEquals(this, obj))
			{
				return true;
			}
			ICastExpression other = obj as ICastExpression;
			return (other != null)
				&& object.Equals(this.Expression, other.Expression)
				&& object.Equals(this.TargetType, other.TargetType);
		}

		public override int GetHashCode()
		{
			// The hash uses only the converted expression, leaving the target type for Equals to
			// compare.
			return NodeHelper.Hash(this.Expression);
		}

		public override string ToString()
		{
			return "((" + this.TargetType + ") " + this.Expression + ")";
		}
	}
}
