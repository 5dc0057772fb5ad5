namespace Reflector.CodeModel.Memory
{
	/// <summary>
	/// Use of a local variable. Two uses are equal when their variables resolve to equal
	/// declarations.
	/// </summary>
	public class VariableReferenceExpression : Expression, IVariableReferenceExpression
	{
		public IVariableReference Variable { get; set; }

		public override bool Equals(object obj)
		{
			if (object.ReferenceEquals(this, obj))
			{
				return true;
			}
			IVariableReferenceExpression other = obj as IVariableReferenceExpression;
			return (other != null) && object.Equals(this.Variable.Resolve(), other.Variable.Resolve());
		}

		public override int GetHashCode()
		{
			return NodeHelper.Hash(this.Variable.Resolve());
		}

		public override string ToString()
		{
			return this.Variable.Resolve().Name;
		}
	}
}
