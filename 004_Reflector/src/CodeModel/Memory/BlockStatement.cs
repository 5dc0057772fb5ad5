/*
 * Statement node made of an ordered list of statements. Two blocks are equal when
 * NodeHelper.SameItems accepts both lists, and the node prints inside braces on their own lines.
 */
namespace Reflector.CodeModel.Memory
{
	using System;

	public class BlockStatement : Statement, IBlockStatement
	{
		/// <summary>
		/// Created with the node and never replaced. Callers add statements to this instance.
		/// </summary>
		public IStatementCollection Statements { get; } = new StatementCollection();

		public override int StartIlOffset
		{
			get { return NodeHelper.Earliest(base.StartIlOffset, this.Statements); }
		}

		public override bool Equals(object obj)
		{
			if (object.ReferenceEquals(this, obj))
			{
				return true;
			}
			IBlockStatement other = obj as IBlockStatement;
			return (other != null) && NodeHelper.SameItems(this.Statements, other.Statements);
		}

		public override int GetHashCode()
		{
			// The hash is the statement count, so adding statements changes it. Don't grow a block
			// that is stored as a hash key.
			return this.Statements.Count;
		}

		public override string ToString()
		{
			// Items are joined with no separator, since each statement's own text already ends in
			// a newline.
			return "{" + Environment.NewLine + NodeHelper.Join(this.Statements, "") + "}" + Environment.NewLine;
		}
	}
}
