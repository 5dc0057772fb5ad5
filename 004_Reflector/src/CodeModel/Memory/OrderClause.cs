/*
 * Holds one key of a query's orderby clause: Equals needs the same expression and the same
 * direction, but the hash uses only Expression, so ascending and descending clauses on one key
 * share a hash.
 */
namespace Reflector.CodeModel.Memory
{
	public class OrderClause : IOrderClause
	{
		public IExpression Expression { get; set; }
		public OrderDirection Direction { get; set; }

		public override bool Equals(object obj)
		{
			if (object.ReferenceEquals(this, obj))
			{
				return true;
			}
			IOrderClause other = obj as IOrderClause;
			return (other != null)
				&& object.Equals(this.Expression, other.Expression)
				&& (this.Direction == other.Direction);
		}

		public override int GetHashCode()
		{
			return NodeHelper.Hash(this.Expression);
		}

		public override string ToString()
		{
			return "orderby " + this.Expression + ((this.Direction == OrderDirection.Descending) ? " descending" : "");
		}
	}
}
