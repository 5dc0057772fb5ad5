/*
 * Pairs a typed-reference expression with a target type and renders them as __refvalue(expr,
 * type). Equals needs both parts to match, while the hash uses only the expression, so equal
 * instances still hash alike.
 */
namespace Reflector.CodeModel.Memory
{
	public class ValueOfTypedReferenceExpression : Expression, IValueOfTypedReferenceExpression
	{
		public IExpression Expression { get; set; }
		public IType TargetType { get; set; }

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
			IValueOfTypedReferenceExpression other = obj as IValueOfTypedReferenceExpression;
			// Any IValueOfTypedReferenceExpression implementation can match, not only this class.
			return (other != null)
				&& object.Equals(this.Expression, other.Expression)
				&& object.Equals(this.TargetType, other.TargetType);
		}

		public override int GetHashCode()
		{
			return NodeHelper.Hash(this.Expression);
		}

		public override string ToString()
		{
			return "__refvalue(" + this.Expression + ", " + this.TargetType + ")";
		}
	}
}
