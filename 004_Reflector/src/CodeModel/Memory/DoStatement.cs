/*
 * Models a do-while loop, whose body runs before its condition is tested.
 */
namespace Reflector.CodeModel.Memory
{
	using System;

	public class DoStatement : Statement, IDoStatement
	{
		public IBlockStatement Body { get; set; }
		public IExpression Condition { get; set; }

		public override int StartIlOffset
		{
			// Body is passed instead of Condition because the loop body comes before the test.
			get { return NodeHelper.Earliest(base.StartIlOffset, this.Body); }
		}

		public override bool Equals(object obj)
		{
			if (object.ReferenceEquals(this, obj))
			{
				return true;
			}
			IDoStatement other = obj as IDoStatement;
			return (other != null)
				&& object.Equals(this.Body, other.Body)
				&& object.Equals(this.Condition, other.Condition);
		}

		public override int GetHashCode()
		{
			return NodeHelper.Hash(this.Condition);
		}

		public override string ToString()
		{
			// A null Condition prints as empty text between the parentheses, since string
			// concatenation treats null as empty.
			return "do" + Environment.NewLine + this.Body + "while (" + this.Condition + ");" + Environment.NewLine;
		}
	}
}
