/*
 * Describes a new-object expression, compares it on arguments, constructor, initializer and type,
 * and prints it as source.
 */
namespace Reflector.CodeModel.Memory
{
	/// <summary>
	/// Object creation: constructor call on Type with Arguments, and an optional member Initializer.
	/// </summary>
	public class ObjectCreateExpression : Expression, IObjectCreateExpression
	{
		public IExpressionCollection Arguments { get; } = new ExpressionCollection();
		public IMethodReference Constructor { get; set; }
		public IBlockExpression Initializer { get; set; }
		public IType Type { get; set; }

		public override int StartIlOffset
		{
			// Only the arguments are searched for an earlier offset; Constructor, Type and
			// Initializer are not.
			get { return NodeHelper.Earliest(base.StartIlOffset, this.Arguments); }
		}

		public override bool Equals(object obj)
		{
			if (object.ReferenceEquals(this, obj))
			{
				return true;
			}
			IObjectCreateExpression other = obj as IObjectCreateExpression;
			// Arguments must match in count and order.
			return (other != null)
				&& NodeHelper.SameItems(this.Arguments, other.Arguments)
				&& object.Equals(this.Constructor, other.Constructor)
				&& object.Equals(this.Initializer, other.Initializer)
				&& object.Equals(this.Type, other.Type);
		}

		public override int GetHashCode()
		{
			// Hashes the created type alone, so every creation of one type shares a hash.
			return NodeHelper.Hash(this.Type);
		}

		public override string ToString()
		{
			// For a type printing as Point with arguments 1 and 2 and no initializer this gives
			// "new Point(1, 2)"; an initializer follows after one space.
			return "new " + this.Type + "(" + NodeHelper.Join(this.Arguments, ", ") + ")" + ((this.Initializer != null) ? " " + this.Initializer : "");
		}
	}
}
