/*
 * Holds the expression a typed reference is made from and prints it as __makeref(expr). Equals and
 * the hash are based on that expression only.
 */
namespace Reflector.CodeModel.Memory
{
	public class TypedReferenceCreateExpression : Expression, ITypedReferenceCreateExpression
	{
		public IExpression Expression { get; set; }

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
			ITypedReferenceCreateExpression other = obj as ITypedReferenceCreateExpression;
			// object.Equals treats two null operands as equal, so two nodes with no expression
			// compare equal.
			return (other != null)
				&& object.Equals(this.Expression, other.Expression);
		}

		public override int GetHashCode()
		{
			return NodeHelper.Hash(this.Expression);
		}

		public override string ToString()
		{
			return "__makeref(" + this.Expression + ")";
		}
	}
}
