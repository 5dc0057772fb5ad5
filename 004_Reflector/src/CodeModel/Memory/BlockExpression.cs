/*
 * Expression node made of an ordered list of expressions. It is equal to another block when
 * NodeHelper.SameItems accepts both lists.
 */
namespace Reflector.CodeModel.Memory
{
	/// <summary>
	/// Brace-enclosed list of expressions, as in an array or collection initializer.
	/// </summary>
	public class BlockExpression : Expression, IBlockExpression
	{
		/// <summary>
		/// Get-only, so the collection is made with the node and filled in place rather than
		/// replaced.
		/// </summary>
		public IExpressionCollection Expressions { get; } = new ExpressionCollection();

		public override int StartIlOffset
		{
			get { return NodeHelper.Earliest(base.StartIlOffset, this.Expressions); }
		}

		public override bool Equals(object obj)
		{
			if (object.ReferenceEquals(this, obj))
			{
				return true;
			}
			IBlockExpression other = obj as IBlockExpression;
			return (other != null)
				&& NodeHelper.SameItems(this.Expressions, other.Expressions);
		}

		public override int GetHashCode()
		{
			// The hash is the item count, which changes as items are added, so a block should not
			// gain items while it sits in a hash table.
			return this.Expressions.Count;
		}

		public override string ToString()
		{
			// Example: a block of 1 and 2 prints as "{ 1, 2 }", and an empty block prints as "{
			// }".
			return "{ " + NodeHelper.Join(this.Expressions, ", ") + " }";
		}
	}
}
