namespace Reflector.CodeModel.Memory
{
	/// <summary>
	/// Text printed as it stands, for values the model cannot express.
	/// </summary>
	public class SnippetExpression : Expression, ISnippetExpression
	{
		public string Value { get; set; }

		public override bool Equals(object obj)
		{
			if (object.ReferenceEquals(this, obj))
			{
				return true;
			}
			ISnippetExpression other = obj as ISnippetExpression;
			return (other != null)
				&& object.Equals(this.Value, other.Value);
		}

		public override int GetHashCode()
		{
			return NodeHelper.Hash(this.Value);
		}

		public override string ToString()
		{
			return this.Value;
		}
	}
}
