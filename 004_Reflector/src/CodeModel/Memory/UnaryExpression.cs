/*
 * Pairs an operator with one operand. Equality compares both, but the hash is only the operator's
 * numeric value.
 */
namespace Reflector.CodeModel.Memory
{
	public class UnaryExpression : Expression, IUnaryExpression
	{
		public IExpression Expression { get; set; }
		public UnaryOperator Operator { get; set; }

		/// <summary>
		/// Both tables are indexed by the operator's numeric value: values 0 to 4 print before the
		/// operand, and 5 and 6 print after it. Value 5 with operand x gives (x++); any other value
		/// throws.
		/// </summary>
		private static readonly string[] Prefixes = { "-", "!", "~", "++", "--", "", "" };
		private static readonly string[] Suffixes = { "", "", "", "", "", "++", "--" };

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
			IUnaryExpression other = obj as IUnaryExpression;
			return (other != null)
				&& object.Equals(this.Expression, other.Expression)
				&& (this.Operator == other.Operator);
		}

		public override int GetHashCode()
		{
			return (int) this.Operator;
		}

		public override string ToString()
		{
			return "(" + Prefixes[(int) this.Operator] + this.Expression + Suffixes[(int) this.Operator] + ")";
		}
	}
}
