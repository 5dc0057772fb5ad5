namespace Reflector.CodeModel.Memory
{
	using System;

	/// <summary>
	/// Every break statement equals every other, so the hash code is a constant.
	/// </summary>
	public class BreakStatement : Statement, IBreakStatement
	{
		public override bool Equals(object obj)
		{
			return object.ReferenceEquals(this, obj) || (obj is IBreakStatement);
		}

		public override int GetHashCode()
		{
			return 0;
		}

		public override string ToString()
		{
			return "break;" + Environment.NewLine;
		}
	}
}
