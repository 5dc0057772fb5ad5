/*
 * Models a block memory copy as a statement of three operand expressions, compares statements
 * operand by operand and prints them as a memcpy call on its own line.
 */
namespace Reflector.CodeModel.Memory
{
	using System;

	/// <summary>
	/// Copies Length bytes from Source to Destination (the cpblk instruction).
	/// </summary>
	public class MemoryCopyStatement : Statement, IMemoryCopyStatement
	{
		public IExpression Destination { get; set; }
		public IExpression Source { get; set; }
		public IExpression Length { get; set; }

		public override int StartIlOffset
		{
			// Earliest non-negative offset among the statement and its three operands; with no own
			// offset and operands at 4, 2 and 6 this gives 2.
			get { return NodeHelper.Earliest(base.StartIlOffset, this.Destination, this.Source, this.Length); }
		}

		public override bool Equals(object obj)
		{
			if (object.ReferenceEquals(this, obj))
			{
				return true;
			}
			IMemoryCopyStatement other = obj as IMemoryCopyStatement;
			return (other != null)
				&& object.Equals(this.Destination, other.Destination)
				&& object.Equals(this.Source, other.Source)
				&& object.Equals(this.Length, other.Length);
		}

		public override int GetHashCode()
		{
			// Hashes Destination alone, so copies into the same destination share a hash; null
			// gives 0.
			return NodeHelper.Hash(this.Destination);
		}

		public override string ToString()
		{
			// Ends with a semicolon and line break, as statements print.
			return "memcpy(" + this.Destination + ", " + this.Source + ", " + this.Length + ");" + Environment.NewLine;
		}
	}
}
