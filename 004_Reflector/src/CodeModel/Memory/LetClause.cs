/*
 * Holds one let clause of a query, a variable bound to an expression, compares clauses by both
 * parts and prints them as "let name = expression".
 */
namespace Reflector.CodeModel.Memory
{
	public class LetClause : ILetClause
	{
		public IVariableDeclaration Variable { get; set; }
		public IExpression Expression { get; set; }

		public override bool Equals(object obj)
		{
			if (object.ReferenceEquals(this, obj))
			{
				return true;
			}
			ILetClause other = obj as ILetClause;
			return (other != null)
				&& object.Equals(this.Variable, other.Variable)
				&& object.Equals(this.Expression, other.Expression);
		}

		public override int GetHashCode()
		{
			// Hashes only the expression, so clauses that differ only in variable share a hash; a
			// null expression gives 0.
			return NodeHelper.Hash(this.Expression);
		}

		public override string ToString()
		{
			return "let " + this.Variable.Name + " = " + this.Expression;
		}
	}
}
