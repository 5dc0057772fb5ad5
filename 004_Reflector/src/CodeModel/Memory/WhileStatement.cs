namespace Reflector.CodeModel.Memory
{
	using System;

	public class WhileStatement : Statement, IWhileStatement
	{
		public IExpression Condition { get; set; }
		public IBlockStatement Body { get; set; }

		public override int StartIlOffset
		{
			// Takes the earlier of the statement's own offset and the condition's offset.
			get { return NodeHelper.Earliest(base.StartIlOffset, this.Condition); }
		}

		public override bool Equals(object obj)
		{
			if (object.ReferenceEquals(this, obj))
			{
				return true;
			}
			IWhileStatement other = obj as IWhileStatement;
			return (other != null)
				&& object.Equals(this.Condition, other.Condition)
				&& object.Equals(this.Body, other.Body);
		}

		public override int GetHashCode()
		{
			// The body is left out of the hash. Equal statements still hash alike, because Equals
			// also requires equal conditions.
			return NodeHelper.Hash(this.Condition);
		}

		public override string ToString()
		{
			return "while (" + this.Condition + ")" + Environment.NewLine + this.Body;
		}
	}
}
