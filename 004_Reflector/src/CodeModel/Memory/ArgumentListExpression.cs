namespace Reflector.CodeModel.Memory
{
	/// <summary>
	/// The variable argument list of a varargs method (__arglist); all are equal.
	/// </summary>
	public class ArgumentListExpression : Expression, IArgumentListExpression
	{
		public override bool Equals(object obj)
		{
			return object.ReferenceEquals(this, obj) || (obj is IArgumentListExpression);
		}

		public override int GetHashCode()
		{
			return 0;
		}

		public override string ToString()
		{
			return "__arglist";
		}
	}
}
