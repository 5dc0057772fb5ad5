/*
 * Switch case node that pairs a condition expression with a body block. Equality compares both
 * parts, while the hash uses only the condition.
 */
namespace Reflector.CodeModel.Memory
{
	using System;

	/// <summary>
	/// case label of a switch with the statements under it.
	/// </summary>
	public class ConditionCase : IConditionCase
	{
		public IExpression Condition { get; set; }
		public IBlockStatement Body { get; set; }

		public override bool Equals(object obj)
		{
			if (object.ReferenceEquals(this, obj))
			{
				return true;
			}
			IConditionCase other = obj as IConditionCase;
			return (other != null)
				&& object.Equals(this.Condition, other.Condition)
				&& object.Equals(this.Body, other.Body);
		}

		public override int GetHashCode()
		{
			// Cases with equal conditions but different bodies share a hash, and Equals still
			// separates them.
			return NodeHelper.Hash(this.Condition);
		}

		public override string ToString()
		{
			// Prints "case X:" and a newline, then the body's own text, which for a block starts
			// with its brace.
			return "case " + this.Condition + ":" + Environment.NewLine + this.Body;
		}
	}
}
