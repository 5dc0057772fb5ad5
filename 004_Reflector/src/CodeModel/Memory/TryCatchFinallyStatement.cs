/*
 * Models a protected block with its catch clauses and optional fault and finally blocks. Equality
 * checks all four parts, comparing the catch clauses as lists through NodeHelper.SameItems, while
 * the hash and StartIlOffset use the Try block only.
 */
namespace Reflector.CodeModel.Memory
{
	using System;

	/// <summary>
	/// try statement; Fault and Finally are null when absent.
	/// </summary>
	public class TryCatchFinallyStatement : Statement, ITryCatchFinallyStatement
	{
		public IBlockStatement Try { get; set; }
		/// <summary>
		/// Created with the statement and never replaced; an empty list means there are no catch
		/// clauses.
		/// </summary>
		public ICatchClauseCollection CatchClauses { get; } = new CatchClauseCollection();
		public IBlockStatement Fault { get; set; }
		public IBlockStatement Finally { get; set; }

		public override int StartIlOffset
		{
			get { return NodeHelper.Earliest(base.StartIlOffset, this.Try); }
		}

		public override bool Equals(object obj)
		{
			if (object.ReferenceEquals(this, obj))
			{
				return true;
			}
			ITryCatchFinallyStatement other = obj as ITryCatchFinallyStatement;
			return (other != null)
				&& object.Equals(this.Try, other.Try)
				&& NodeHelper.SameItems(this.CatchClauses, other.CatchClauses)
				&& object.Equals(this.Fault, other.Fault)
				&& object.Equals(this.Finally, other.Finally);
		}

		public override int GetHashCode()
		{
			return NodeHelper.Hash(this.Try);
		}

		public override string ToString()
		{
			// Sections print in the order try, catches, fault, finally; a null block adds neither
			// its keyword nor its body.
			return "try" + Environment.NewLine + this.Try + NodeHelper.Join(this.CatchClauses, "") + ((this.Fault != null) ? "fault" + Environment.NewLine + this.Fault : "") + ((this.Finally != null) ? "finally" + Environment.NewLine + this.Finally : "");
		}
	}
}
