namespace Reflector.CodeModel.Memory
{
	public class VariableDeclarationExpression : Expression, IVariableDeclarationExpression
	{
		public IVariableDeclaration Variable { get; set; }

		public override bool Equals(object obj)
		{
			if (object.ReferenceEquals(this, obj))
			{
				return true;
			}
			// Any IVariableDeclarationExpression can compare equal, not only this class. Equality
			// rests on the declared variable alone.
			IVariableDeclarationExpression other = obj as IVariableDeclarationExpression;
			return (other != null)
				&& object.Equals(this.Variable, other.Variable);
		}

		public override int GetHashCode()
		{
			return NodeHelper.Hash(this.Variable);
		}

		public override string ToString()
		{
			return this.Variable.VariableType + " " + this.Variable.Name;
		}
	}
}
