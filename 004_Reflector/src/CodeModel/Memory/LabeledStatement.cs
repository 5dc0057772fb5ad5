namespace Reflector.CodeModel.Memory
{
	using System;

	/// <summary>
	/// A label Name placed in front of Statement, which may be null for a label alone.
	/// </summary>
	public class LabeledStatement : Statement, ILabeledStatement
	{
		public string Name { get; set; }
		public IStatement Statement { get; set; }

		public override int StartIlOffset
		{
			get { return NodeHelper.Earliest(base.StartIlOffset, this.Statement); }
		}

		public override bool Equals(object obj)
		{
			if (object.ReferenceEquals(this, obj))
			{
				return true;
			}
			ILabeledStatement other = obj as ILabeledStatement;
			return (other != null)
				&& object.Equals(this.Name, other.Name)
				&& object.Equals(this.Statement, other.Statement);
		}

		public override int GetHashCode()
		{
			return NodeHelper.Hash(this.Name);
		}

		public override string ToString()
		{
			return this.Name + ":" + Environment.NewLine + this.Statement;
		}
	}
}
