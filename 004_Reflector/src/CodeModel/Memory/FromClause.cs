/*
 * Models one from clause of a query: a range variable bound to a source expression, equal to
 * another clause when both parts match.
 */
namespace Reflector.CodeModel.Memory
{
	public class FromClause : IFromClause
	{
		public IVariableDeclaration Variable { get; set; }
		public IExpression Expression { get; set; }

		public override bool Equals(object obj)
		{
			if (object.ReferenceEquals(this, obj))
			{
				return true;
			}
			IFromClause other = obj as IFromClause;
			return (other != null)
				&& object.Equals(this.Variable, other.Variable)
				&& object.Equals(this.Expression, other.Expression);
		}

		public override int GetHashCode()
		{
			return NodeHelper.Hash(this.Expression);
		}

		public override string ToString()
		{
			// Variable must be set because its Name is read; a null Expression prints as empty.
			return "from " + this.Variable.Name + " in " + this.Expression;
		}
	}
}
