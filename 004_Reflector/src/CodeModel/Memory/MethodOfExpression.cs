/*
 * Represents a methodof operator naming a method and a type reference; both take part in equality.
 */
namespace Reflector.CodeModel.Memory
{
	public class MethodOfExpression : Expression, IMethodOfExpression
	{
		public IMethodReference Method { get; set; }
		public ITypeReference Type { get; set; }

		public override bool Equals(object obj)
		{
			if (object.ReferenceEquals(this, obj))
			{
				return true;
			}
			IMethodOfExpression other = obj as IMethodOfExpression;
			return (other != null)
				&& object.Equals(this.Method, other.Method)
				&& object.Equals(this.Type, other.Type);
		}

		public override int GetHashCode()
		{
			// Hashes the method alone; null gives 0.
			return NodeHelper.Hash(this.Method);
		}

		public override string ToString()
		{
			// Prints only the method name; Type is not shown, so two unequal expressions can print
			// alike.
			return "methodof(" + this.Method.Name + ")";
		}
	}
}
