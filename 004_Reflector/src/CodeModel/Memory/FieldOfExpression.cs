/*
 * Models a fieldof operator naming a field; equality covers Field and Type, while the hash uses
 * only Field.
 */
namespace Reflector.CodeModel.Memory
{
	public class FieldOfExpression : Expression, IFieldOfExpression
	{
		public IFieldReference Field { get; set; }
		public ITypeReference Type { get; set; }

		public override bool Equals(object obj)
		{
			if (object.ReferenceEquals(this, obj))
			{
				return true;
			}
			IFieldOfExpression other = obj as IFieldOfExpression;
			return (other != null)
				&& object.Equals(this.Field, other.Field)
				&& object.Equals(this.Type, other.Type);
		}

		public override int GetHashCode()
		{
			return NodeHelper.Hash(this.Field);
		}

		public override string ToString()
		{
			// Field must be set because its Name is read; Type takes no part in the text.
			return "fieldof(" + this.Field.Name + ")";
		}
	}
}
