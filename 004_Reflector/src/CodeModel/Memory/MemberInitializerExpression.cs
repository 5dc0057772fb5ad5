/*
 * Represents one member assignment inside an initializer; two are equal when both member and value
 * are equal, and each prints as "Name = value".
 */
namespace Reflector.CodeModel.Memory
{
	/// <summary>
	/// Assigns Value to a field or property named in an object initializer or attribute.
	/// </summary>
	public class MemberInitializerExpression : Expression, IMemberInitializerExpression
	{
		public IMemberReference Member { get; set; }
		public IExpression Value { get; set; }

		public override int StartIlOffset
		{
			// Member is a reference, not a node, so only Value can move the start offset earlier;
			// with no own offset (-1) and Value at 7 the result is 7.
			get { return NodeHelper.Earliest(base.StartIlOffset, this.Value); }
		}

		public override bool Equals(object obj)
		{
			if (object.ReferenceEquals(this, obj))
			{
				return true;
			}
			IMemberInitializerExpression other = obj as IMemberInitializerExpression;
			return (other != null)
				&& object.Equals(this.Member, other.Member)
				&& object.Equals(this.Value, other.Value);
		}

		public override int GetHashCode()
		{
			// Hashes Value alone; a null value gives 0.
			return NodeHelper.Hash(this.Value);
		}

		public override string ToString()
		{
			return this.Member.Name + " = " + this.Value;
		}
	}
}
