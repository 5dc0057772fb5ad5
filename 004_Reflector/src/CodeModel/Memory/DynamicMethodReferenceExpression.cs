namespace Reflector.CodeModel.Memory
{
	using System.Collections;

	/// <summary>
	/// Late-bound method named MethodName on Target, from a dynamic call site.
	/// CompileTimeTypePositions lists the arguments whose compile-time type is used for binding.
	/// </summary>
	public class DynamicMethodReferenceExpression : Expression, IDynamicMethodReferenceExpression, IElidedOffsetInfo
	{
		private readonly ArrayList elidedOffsets = new ArrayList();

		public int[] CompileTimeTypePositions { get; set; }
		public string MethodName { get; set; }
		public IExpression Target { get; set; }

		public void AddElidedOffset(int offset)
		{
			this.elidedOffsets.Add(offset);
		}

		/// <summary>
		/// Appends the offsets of from; a null source adds nothing.
		/// </summary>
		public void CopyElidedOffsets(IElidedOffsetInfo from)
		{
			if (from != null)
			{
				this.elidedOffsets.AddRange(from.GetElidedOffsets());
			}
		}

		public int[] GetElidedOffsets()
		{
			return (int[]) this.elidedOffsets.ToArray(typeof(int));
		}

		public override int StartIlOffset
		{
			get { return NodeHelper.Earliest(base.StartIlOffset, this.Target); }
		}

		public override bool Equals(object obj)
		{
			if (object.ReferenceEquals(this, obj))
			{
				return true;
			}
			IDynamicMethodReferenceExpression other = obj as IDynamicMethodReferenceExpression;
			return (other != null)
				&& (this.MethodName == other.MethodName)
				&& object.Equals(this.Target, other.Target);
		}

		public override int GetHashCode()
		{
			return NodeHelper.Hash(this.MethodName);
		}

		public override string ToString()
		{
			return NodeHelper.Member(this.Target, this.MethodName);
		}
	}
}
