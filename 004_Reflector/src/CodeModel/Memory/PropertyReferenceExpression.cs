/*
 * Reads a property on a target expression. The printed form comes from NodeHelper.Member with the
 * property's name, so Property must be set, and StartIlOffset also takes the target into account.
 */
namespace Reflector.CodeModel.Memory
{
	public class PropertyReferenceExpression : Expression, IPropertyReferenceExpression
	{
		public IPropertyReference Property { get; set; }
		public IExpression Target { get; set; }

		public override int StartIlOffset
		{
			get { return NodeHelper.Earliest(base.StartIlOffset, this.Target); }
		}

		public override bool Equals(object obj)
		{
			if (object.ReferenceEquals(this, obj))
			{
				return true;
			}
			IPropertyReferenceExpression other = obj as IPropertyReferenceExpression;
			return (other != null)
				&& object.Equals(this.Property, other.Property)
				&& object.Equals(this.Target, other.Target);
		}

		public override int GetHashCode()
		{
			// Hashes the property only, so the same property read on different targets collides;
			// Equals still compares Target.
			return NodeHelper.Hash(this.Property);
		}

		public override string ToString()
		{
			return NodeHelper.Member(this.Target, this.Property.Name);
		}
	}
}
