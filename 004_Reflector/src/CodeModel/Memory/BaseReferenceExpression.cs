namespace Reflector.CodeModel.Memory
{
	/// <summary>
	/// Every base reference equals every other, so the hash code is a constant.
	/// </summary>
	public class BaseReferenceExpression : Expression, IBaseReferenceExpression
	{
		public override bool Equals(object obj)
		{
			return object.ReferenceEquals(this, obj) || (obj is IBaseReferenceExpression);
		}

		public override int GetHashCode()
		{
			return 0;
		}

		public override string ToString()
		{
			return "base";
		}
	}
}
