/*
 * Models a query group clause that groups Item by Key; equality compares both parts, while hashing
 * uses only Key.
 */
namespace Reflector.CodeModel.Memory
{
	public class GroupOperation : IGroupOperation
	{
		public IExpression Item { get; set; }
		public IExpression Key { get; set; }

		public override bool Equals(object obj)
		{
			if (object.ReferenceEquals(this, obj))
			{
				return true;
			}
			IGroupOperation other = obj as IGroupOperation;
			return (other != null)
				&& object.Equals(this.Item, other.Item)
				&& object.Equals(this.Key, other.Key);
		}

		public override int GetHashCode()
		{
			return NodeHelper.Hash(this.Key);
		}

		public override string ToString()
		{
			// Either part may be null, and then it prints as empty text.
			return "group " + this.Item + " by " + this.Key;
		}
	}
}
