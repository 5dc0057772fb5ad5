/*
 * Models a jump to a named label. Two gotos are equal when their names match by ordinal string
 * equality, and a null name equals only another null name.
 */
namespace Reflector.CodeModel.Memory
{
	using System;

	public class GotoStatement : Statement, IGotoStatement
	{
		public string Name { get; set; }

		public override bool Equals(object obj)
		{
			if (object.ReferenceEquals(this, obj))
			{
				return true;
			}
			IGotoStatement other = obj as IGotoStatement;
			return (other != null)
				&& object.Equals(this.Name, other.Name);
		}

		public override int GetHashCode()
		{
			return NodeHelper.Hash(this.Name);
		}

		public override string ToString()
		{
			return "goto " + this.Name + ";" + Environment.NewLine;
		}
	}
}
