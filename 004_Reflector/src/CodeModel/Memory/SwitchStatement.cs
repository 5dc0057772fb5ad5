/*
 * Represents a switch over Expression with an ordered list of cases. Equality needs equal
 * selectors and the same cases by NodeHelper.SameItems, while the hash uses the selector alone.
 */
namespace Reflector.CodeModel.Memory
{
	using System;

	public class SwitchStatement : Statement, ISwitchStatement
	{
		public IExpression Expression { get; set; }
		/// <summary>
		/// Created with the statement and has no setter, so callers add cases to it.
		/// </summary>
		public ISwitchCaseCollection Cases { get; } = new SwitchCaseCollection();

		public override int StartIlOffset
		{
			get { return NodeHelper.Earliest(base.StartIlOffset, this.Expression); }
		}

		public override bool Equals(object obj)
		{
			if (object.ReferenceEquals(this, obj))
			{
				return true;
			}
			ISwitchStatement other = obj as ISwitchStatement;
			return (other != null)
				&& object.Equals(this.Expression, other.Expression)
				&& NodeHelper.SameItems(this.Cases, other.Cases);
		}

		public override int GetHashCode()
		{
			return NodeHelper.Hash(this.Expression);
		}

		public override string ToString()
		{
			// Cases are joined with an empty separator, so any line breaks between cases come from
			// each case's own ToString.
			return "switch (" + this.Expression + ")" + Environment.NewLine + "{" + Environment.NewLine + NodeHelper.Join(this.Cases, "") + "}" + Environment.NewLine;
		}
	}
}
