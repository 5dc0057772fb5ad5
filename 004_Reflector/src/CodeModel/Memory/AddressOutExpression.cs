/*
 * Expression node that passes a value by out reference and prints as "out x". Two nodes are equal
 * when their inner expressions are equal.
 */
namespace Reflector.CodeModel.Memory
{
	public class AddressOutExpression : Expression, IAddressOutExpression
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
			IAddressOutExpression other = obj as IAddressOutExpression;
			return (other != null)
				&& object.Equals(this.Expression, other.Expression);
		}

		public override int GetHashCode()
		{
			// The hash comes from the same single part that Equals compares, so equal nodes hash
			// alike.
			return NodeHelper.Hash(this.Expression);
		}

		public override string ToString()
		{
			return "out " + this.Expression;
		}
	}
}
