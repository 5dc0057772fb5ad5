namespace Reflector.CodeModel.Memory
{
	using System;

	/// <summary>
	/// foreach loop. NextOffset is the IL offset of the test that fetches the next item (the
	/// MoveNext call or the index check of the loop it was rebuilt from); -1 when unknown.
	/// </summary>
	public class ForEachStatement : Statement, IForEachStatement
	{
		public ForEachStatement(int nextOffset)
		{
			this.NextOffset = nextOffset;
		}

		public int NextOffset { get; }
		public IVariableDeclaration Variable { get; set; }
		public IExpression Expression { get; set; }
		public IBlockStatement Body { get; set; }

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
			IForEachStatement other = obj as IForEachStatement;
			return (other != null)
				&& object.Equals(this.Variable, other.Variable)
				&& object.Equals(this.Expression, other.Expression)
				&& object.Equals(this.Body, other.Body);
		}

		public override int GetHashCode()
		{
			return NodeHelper.Hash(this.Expression);
		}

		public override string ToString()
		{
			return "foreach (" + this.Variable.Name + " in " + this.Expression + ")" + Environment.NewLine + this.Body;
		}
	}
}
