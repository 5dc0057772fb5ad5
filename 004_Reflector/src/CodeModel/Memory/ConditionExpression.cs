/*
 * Represents a ternary expression as three child expressions. Equality is structural against any
 * IConditionExpression, hashing uses only the condition, and ToString prints the whole thing in
 * parentheses.
 */
namespace Reflector.CodeModel.Memory
{
	public class ConditionExpression : Expression, IConditionExpression
	{
		public IExpression Condition { get; set; }
		public IExpression Then { get; set; }
		public IExpression Else { get; set; }

		public override int StartIlOffset
		{
			// The start offset only looks at Condition, which is evaluated before either branch.
			get { return NodeHelper.Earliest(base.StartIlOffset, this.Condition); }
		}

		public override bool Equals(object obj)
		{
			if (object.ReferenceEquals(this, obj))
			{
				return true;
			}
			IConditionExpression other = obj as IConditionExpression;
			return (other != null)
				&& object.Equals(this.Condition, other.Condition)
				&& object.Equals(this.Then, other.Then)
				&& object.Equals(this.Else, other.Else);
		}

		public override int GetHashCode()
		{
			return NodeHelper.Hash(this.Condition);
		}

		public override string ToString()
		{
			return "(" + this.Condition + " ? " + this.Then + " : " + this.Else + ")";
		}
	}
}
