/*
 * Models calling a delegate value with arguments; the argument list exists from construction and
 * cannot be replaced, only filled.
 */
namespace Reflector.CodeModel.Memory
{
	public class DelegateInvokeExpression : Expression, IDelegateInvokeExpression
	{
		public IExpressionCollection Arguments { get; } = new ExpressionCollection();
		public IExpression Target { get; set; }

		public override int StartIlOffset
		{
			get { return NodeHelper.Earliest(base.StartIlOffset, this.Target, this.Arguments); }
		}

		public override bool Equals(object obj)
		{
			if (object.ReferenceEquals(this, obj))
			{
				return true;
			}
			IDelegateInvokeExpression other = obj as IDelegateInvokeExpression;
			// Argument lists are compared item by item through NodeHelper.SameItems, while the
			// hash uses only Target, which equal instances share.
			return (other != null)
				&& NodeHelper.SameItems(this.Arguments, other.Arguments)
				&& object.Equals(this.Target, other.Target);
		}

		public override int GetHashCode()
		{
			return NodeHelper.Hash(this.Target);
		}

		public override string ToString()
		{
			return this.Target + "(" + NodeHelper.Join(this.Arguments, ", ") + ")";
		}
	}
}
