/*
 * Models a block memory fill as a statement of offset, value and length expressions, compares
 * statements operand by operand and prints them as a memset call on its own line.
 */
namespace Reflector.CodeModel.Memory
{
	using System;

	/// <summary>
	/// Sets Length bytes at Offset to Value (the initblk instruction).
	/// </summary>
	public class MemoryInitializeStatement : Statement, IMemoryInitializeStatement
	{
		public IExpression Offset { get; set; }
		public IExpression Value { get; set; }
		public IExpression Length { get; set; }

		public override int StartIlOffset
		{
			// Earliest non-negative offset among the statement and its three operands; -1 when
			// none of them has one.
			get { return NodeHelper.Earliest(base.StartIlOffset, this.Offset, this.Value, this.Length); }
		}

		public override bool Equals(object obj)
		{
			if (object.ReferenceEquals(this, obj))
			{
				return true;
			}
			IMemoryInitializeStatement other = obj as IMemoryInitializeStatement;
			return (other != null)
				&& object.Equals(this.Offset, other.Offset)
				&& object.Equals(this.Value, other.Value)
				&& object.Equals(this.Length, other.Length);
		}

		public override int GetHashCode()
		{
			// Hashes Offset alone; statements equal by Equals share Offset, so their hashes match.
			return NodeHelper.Hash(this.Offset);
		}

		public override string ToString()
		{
			// The trailing semicolon and line break follow the form used by other statements.
			return "memset(" + this.Offset + ", " + this.Value + ", " + this.Length + ");" + Environment.NewLine;
		}
	}
}
