namespace Reflector.CodeModel.Memory
{
	/// <summary>
	/// into part of a query: the result so far is named Variable and queried again by Body.
	/// </summary>
	public class QueryContinuation : IQueryContinuation
	{
		public IVariableDeclaration Variable { get; set; }
		public IQueryBody Body { get; set; }

		public override bool Equals(object obj)
		{
			if (object.ReferenceEquals(this, obj))
			{
				return true;
			}
			IQueryContinuation other = obj as IQueryContinuation;
			return (other != null)
				&& object.Equals(this.Variable, other.Variable)
				&& object.Equals(this.Body, other.Body);
		}

		public override int GetHashCode()
		{
			return NodeHelper.Hash(this.Body);
		}

		public override string ToString()
		{
			return "into " + this.Variable.Name + " " + this.Body;
		}
	}
}
