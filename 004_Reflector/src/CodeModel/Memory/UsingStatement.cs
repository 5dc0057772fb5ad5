/*
 * Models a using block as a resource expression plus a body. Equality compares both parts, but the
 * hash uses only the expression.
 */
namespace Reflector.CodeModel.Memory
{
	using System;

	public class UsingStatement : Statement, IUsingStatement
	{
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
			IUsingStatement other = obj as IUsingStatement;
			return (other != null)
				&& object.Equals(this.Expression, other.Expression)
				&& object.Equals(this.Body, other.Body);
		}

		public override int GetHashCode()
		{
			return NodeHelper.Hash(this.Expression);
		}

		public override string ToString()
		{
			// Prints the body on the line after the header; a null Body adds nothing after the
			// newline.
			return "using (" + this.Expression + ")" + Environment.NewLine + this.Body;
		}
	}
}
