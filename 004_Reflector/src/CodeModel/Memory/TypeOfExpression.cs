/*
 * Names a type inside typeof(...). Two nodes are equal when their Type values match under
 * object.Equals, and the hash comes from Type alone.
 */
namespace Reflector.CodeModel.Memory
{
	public class TypeOfExpression : Expression, ITypeOfExpression
	{
		public IType Type { get; set; }

		public override bool Equals(object obj)
		{
			if (object.ReferenceEquals(this, obj))
			{
				return true;
			}
			ITypeOfExpression other = obj as ITypeOfExpression;
			return (other != null)
				&& object.Equals(this.Type, other.Type);
		}

		public override int GetHashCode()
		{
			return NodeHelper.Hash(this.Type);
		}

		public override string ToString()
		{
			return "typeof(" + this.Type + ")";
		}
	}
}
