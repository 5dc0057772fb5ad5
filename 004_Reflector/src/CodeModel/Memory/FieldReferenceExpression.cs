/*
 * Models a field accessed through a target expression; Field and Target both take part in
 * equality, but only Field in the hash.
 */
namespace Reflector.CodeModel.Memory
{
	public class FieldReferenceExpression : Expression, IFieldReferenceExpression
	{
		public IFieldReference Field { get; set; }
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
			IFieldReferenceExpression other = obj as IFieldReferenceExpression;
			return (other != null)
				&& object.Equals(this.Field, other.Field)
				&& object.Equals(this.Target, other.Target);
		}

		public override int GetHashCode()
		{
			return NodeHelper.Hash(this.Field);
		}

		public override string ToString()
		{
			// Field must be non-null since its Name is read; Target goes to NodeHelper.Member
			// unchanged.
			return NodeHelper.Member(this.Target, this.Field.Name);
		}
	}
}
