/*
 * Models a for loop with initializer, condition, increment and body; all four are compared in
 * Equals, while only Condition is hashed.
 */
namespace Reflector.CodeModel.Memory
{
	using System;

	public class ForStatement : Statement, IForStatement
	{
		public IStatement Initializer { get; set; }
		public IExpression Condition { get; set; }
		public IStatement Increment { get; set; }
		public IBlockStatement Body { get; set; }

		public override int StartIlOffset
		{
			// Only Initializer and Condition join the base offset; Increment and Body are not
			// consulted.
			get { return NodeHelper.Earliest(base.StartIlOffset, this.Initializer, this.Condition); }
		}

		public override bool Equals(object obj)
		{
			if (object.ReferenceEquals(this, obj))
			{
				return true;
			}
			IForStatement other = obj as IForStatement;
			return (other != null)
				&& object.Equals(this.Initializer, other.Initializer)
				&& object.Equals(this.Condition, other.Condition)
				&& object.Equals(this.Increment, other.Increment)
				&& object.Equals(this.Body, other.Body);
		}

		public override int GetHashCode()
		{
			return NodeHelper.Hash(this.Condition);
		}

		public override string ToString()
		{
			// The statements go through NodeHelper.Inline while Condition is concatenated
			// directly, so a null Condition prints as nothing between the semicolons.
			return "for (" + NodeHelper.Inline(this.Initializer) + "; " + this.Condition + "; " + NodeHelper.Inline(this.Increment) + ")" + Environment.NewLine + this.Body;
		}
	}
}
