/*
 * Represents sizeof applied to a type. Equality and hashing depend only on Type, and ToString
 * prints, for example, sizeof(int).
 */
namespace Reflector.CodeModel.Memory
{
	public class SizeOfExpression : Expression, ISizeOfExpression
	{
		public IType Type { get; set; }

		public override bool Equals(object obj)
		{
			if (object.ReferenceEquals(this, obj))
			{
				return true;
			}
			ISizeOfExpression other = obj as ISizeOfExpression;
			return (other != null)
				&& object.Equals(this.Type, other.Type);
		}

		public override int GetHashCode()
		{
			return NodeHelper.Hash(this.Type);
		}

		public override string ToString()
		{
			return "sizeof(" + this.Type + ")";
		}
	}
}
