/*
 * Models access by name to a member of a target expression: a target printing as "x" with
 * PropertyName "Count" prints as "x.Count". Equality needs both the name and the target to match,
 * while the hash uses only the name. Elided IL offsets go into a list created on the first add.
 */
using System;
using System.Collections;

namespace Reflector.CodeModel.Memory
{
	public class DynamicPropertyReferenceExpression : Expression, IDynamicPropertyReferenceExpression, IElidedOffsetInfo
	{
		private IExpression target;
		private string propertyName;
		private int[] compileTimeTypePositions;
		private ArrayList elidedOffsets;

		/// <summary>
		/// Duplicates are kept, and the order follows the order of the calls.
		/// </summary>
		public void AddElidedOffset(int offset)
		{
			if (this.elidedOffsets == null)
			{
				this.elidedOffsets = new ArrayList();
			}
			this.elidedOffsets.Add(offset);
		}

		public void CopyElidedOffsets(IElidedOffsetInfo from)
		{
			if (from != null)
			{
				foreach (int offset in from.GetElidedOffsets())
				{
					this.AddElidedOffset(offset);
				}
			}
		}

		public override bool Equals(object obj)
		{
			if (ReferenceEquals(this, obj))
				return true;
			IDynamicPropertyReferenceExpression that = obj as IDynamicPropertyReferenceExpression;
			if (that != null)
			{
				if (!this.PropertyName.Equals(that.PropertyName))
					return false;
				if (!this.Target.Equals(that.Target))
					return false;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Returns an empty array when nothing was added; otherwise it returns a new array copied
		/// from the list.
		/// </summary>
		public int[] GetElidedOffsets()
		{
			if (this.elidedOffsets == null)
			{
				return new int[0];
			}
			return (int[]) this.elidedOffsets.ToArray(typeof(int));
		}

		public override int GetHashCode()
		{
			return this.PropertyName.GetHashCode();
		}

		public override string ToString()
		{
			return this.Target.ToString() + "." + this.PropertyName;
		}

		public int[] CompileTimeTypePositions
		{
			get { return this.compileTimeTypePositions; }
			set { this.compileTimeTypePositions = value; }
		}

		public string PropertyName
		{
			get { return this.propertyName; }
			set
			{
				if (this.propertyName != value)
				{
					this.propertyName = value;
				}
			}
		}

		/// <summary>
		/// A target offset of 0 or more wins, and a negative one such as -1 falls back to the base
		/// value. Target must be set before this is read, or the access throws.
		/// </summary>
		public override int StartIlOffset
		{
			get
			{
				int startOffset = this.target.StartIlOffset;
				if (startOffset >= 0)
				{
					return startOffset;
				}
				return base.StartIlOffset;
			}
		}

		public IExpression Target
		{
			get { return this.target; }
			set
			{
				if (!object.ReferenceEquals(this.target, value))
				{
					this.target = value;
				}
			}
		}
	}
}
