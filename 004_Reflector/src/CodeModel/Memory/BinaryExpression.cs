/*
 * Expression node with two operands and an operator. Equality needs equal operands and the same
 * operator, and the node prints in full parentheses.
 */
namespace Reflector.CodeModel.Memory
{
	public class BinaryExpression : Expression, IBinaryExpression
	{
		public IExpression Left { get; set; }
		public BinaryOperator Operator { get; set; }
		public IExpression Right { get; set; }

		/// <summary>
		/// Indexed by the BinaryOperator value. ValueEquality (index 9) prints "==" just like
		/// IdentityEquality (index 7), and 10 and 8 both print "!=", so these pairs print alike yet
		/// stay unequal in Equals.
		/// </summary>
		private static readonly string[] Operators = { "+", "-", "*", "/", "%", "<<", ">>", "==", "!=", "==", "!=", "|", "&", "^", "||", "&&", "<", "<=", ">", ">=" };

		public override int StartIlOffset
		{
			get { return NodeHelper.Earliest(base.StartIlOffset, this.Left, this.Right); }
		}

		public override bool Equals(object obj)
		{
			if (object.ReferenceEquals(this, obj))
			{
				return true;
			}
			IBinaryExpression other = obj as IBinaryExpression;
			return (other != null)
				&& object.Equals(this.Left, other.Left)
				&& (this.Operator == other.Operator)
				&& object.Equals(this.Right, other.Right);
		}

		public override int GetHashCode()
		{
			// The hash is just the operator value, so all additions share hash 0 and the buckets
			// are told apart by Equals.
			return (int) this.Operator;
		}

		public override string ToString()
		{
			// Wraps every node in parentheses, so a + b * c prints as (a + (b * c)) and nesting
			// shows without precedence rules.
			return "(" + this.Left + " " + Operators[(int) this.Operator] + " " + this.Right + ")";
		}
	}
}
