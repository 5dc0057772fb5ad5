/*
 * Represents a ?? expression: Condition is tested and Expression is the fallback; it prints in
 * parentheses.
 */
namespace Reflector.CodeModel.Memory
{
	public class NullCoalescingExpression : Expression, INullCoalescingExpression
	{
		public IExpression Condition { get; set; }
		public IExpression Expression { get; set; }

		public override int StartIlOffset
		{
			// Only Condition contributes to the start offset; Expression's offset is not
			// consulted.
			get { return NodeHelper.Earliest(base.StartIlOffset, this.Condition); }
		}

		public override bool Equals(object obj)
		{
			if (object.ReferenceEquals(this, obj))
			{
				return true;
			}
			INullCoalescingExpression other = obj as INullCoalescingExpression;
			return (other != null)
				&& object.Equals(this.Condition, other.Condition)
				&& object.Equals(this.Expression, other.Expression);
		}

		public override int GetHashCode()
		{
			// Hashes Condition alone; null gives 0.
			return NodeHelper.Hash(this.Condition);
		}

		public override string ToString()
		{
			return "(" + this.Condition + " ?? " + this.Expression + ")";
		}
	}
}
