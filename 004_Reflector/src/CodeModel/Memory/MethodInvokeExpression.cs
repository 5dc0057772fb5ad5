/*
 * Represents a call: a Method expression applied to an ordered list of argument expressions,
 * printed as "method(a, b)".
 */
namespace Reflector.CodeModel.Memory
{
	public class MethodInvokeExpression : Expression, IMethodInvokeExpression
	{
		public IExpressionCollection Arguments { get; } = new ExpressionCollection();
		public IExpression Method { get; set; }

		public override int StartIlOffset
		{
			// Starts at the earliest offset found in the method expression or in any argument;
			// with Method at 12 and arguments at 5 and 9 this gives 5.
			get { return NodeHelper.Earliest(base.StartIlOffset, this.Method, this.Arguments); }
		}

		public override bool Equals(object obj)
		{
			if (object.ReferenceEquals(this, obj))
			{
				return true;
			}
			IMethodInvokeExpression other = obj as IMethodInvokeExpression;
			// Arguments must match in count and order, item by item.
			return (other != null)
				&& NodeHelper.SameItems(this.Arguments, other.Arguments)
				&& object.Equals(this.Method, other.Method);
		}

		public override int GetHashCode()
		{
			return NodeHelper.Hash(this.Method);
		}

		public override string ToString()
		{
			return this.Method + "(" + NodeHelper.Join(this.Arguments, ", ") + ")";
		}
	}
}
