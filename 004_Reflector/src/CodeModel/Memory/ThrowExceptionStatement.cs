/*
 * Holds the thrown expression, if there is one. Equality, hashing and StartIlOffset all work from
 * that single expression, so two rethrows compare equal.
 */
namespace Reflector.CodeModel.Memory
{
	using System;

	/// <summary>
	/// throw statement; a null Expression is a rethrow.
	/// </summary>
	public class ThrowExceptionStatement : Statement, IThrowExceptionStatement
	{
		public IExpression Expression { get; set; }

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
			IThrowExceptionStatement other = obj as IThrowExceptionStatement;
			return (other != null)
				&& object.Equals(this.Expression, other.Expression);
		}

		public override int GetHashCode()
		{
			return NodeHelper.Hash(this.Expression);
		}

		public override string ToString()
		{
			// Prints "throw x;" when there is an expression and "throw;" when there is none, each
			// followed by a newline.
			return ((this.Expression != null) ? "throw " + this.Expression : "throw") + ";" + Environment.NewLine;
		}
	}
}
