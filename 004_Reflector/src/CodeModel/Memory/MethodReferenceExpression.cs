/*
 * Models a reference to a method through a target expression, printed as target.Method<args>,
 * together with a list of elided IL offsets. Offsets are collected lazily by AddElidedOffset, or
 * copied from another IElidedOffsetInfo, and handed out as a new int array. Equality needs an
 * equal method and an equal or both-null target. The hash uses only the method.
 */
using System;
using Reflector;
using Reflector.CodeModel;

namespace Reflector.CodeModel.Memory
{
	public class MethodReferenceExpression : Expression, IElidedOffsetInfo, IMethodReferenceExpression
	{
		private IMethodReference method;
		private IExpression target;
        /// <summary>
        /// Created on the first AddElidedOffset; while it is null, GetElidedOffsets returns an
        /// empty array.
        /// </summary>
        private System.Collections.ArrayList elidedOffsets;

		public MethodReferenceExpression()
		{
		}

        public void AddElidedOffset(int offset)
        {
            if (this.elidedOffsets==null)
            {
                this.elidedOffsets = new System.Collections.ArrayList();
            }
            this.elidedOffsets.Add(offset);
        }

        public void CopyElidedOffsets(IElidedOffsetInfo from)
        {
            if (from!=null)
            {
                // Copied offsets are appended after any already held, duplicates included; a null
                // source adds nothing.
                foreach (int o in from.GetElidedOffsets())
                {
                    this.AddElidedOffset(o);
                }
            }
        }

        public override bool Equals(object obj)
		{
			if (object.ReferenceEquals(this, obj))
			{
				return true;
			}
			
			IMethodReferenceExpression reference = obj as IMethodReferenceExpression;
			// object.Equals treats two null targets as equal, but Method itself must not be null.
			return reference != null &&
				this.Method.Equals(reference.Method) &&
				object.Equals(this.Target, reference.Target);
		}

        public int[] GetElidedOffsets()
        {
            if (this.elidedOffsets==null)
            {
                return new int[0];
            }
            else
            {
                // ToArray builds a new array, so callers can change the result without touching
                // this node's list.
                return (int[])this.elidedOffsets.ToArray(typeof(int));
            }
        }

        public override int GetHashCode()
		{
			return this.Method.GetHashCode();
		}

		public override string ToString()
		{
			using (System.IO.StringWriter writer = new System.IO.StringWriter())
			{
				// Target must be set, because its ToString is called without a null check.
				// Example: target x and method M with two generic arguments writes x.M<first,
				// second>, using each argument's ToString.
				writer.Write(this.Target.ToString());
				writer.Write(".");
				writer.Write(this.Method.Name);
                if (this.method.GenericArguments.Count > 0)
                {
                    writer.Write("<");
                    for (int i = 0; i < this.method.GenericArguments.Count; i++)
                    {
                        if (i != 0)
                        {
                            writer.Write(", ");
                        }
                        writer.Write(this.method.GenericArguments[i].ToString());
                    }
                    writer.Write(">");
                }
				return writer.ToString();
			}
		}

		public IMethodReference Method
		{
			get
			{
				return this.method;
			}
			set
			{
				if (!object.ReferenceEquals(this.method, value))
				{
					this.method = value;
				}
			}
		}

		public override int StartIlOffset
		{
			get
			{
				int offset = base.StartIlOffset;
				if (this.target == null)
				{
					return offset;
				}
				
				int operandOffset = this.target.StartIlOffset;
				// Picks the earlier known offset of this node and its target. Example: own 10 and
				// target 4 gives 4. Own 10 and target 12 gives 10. Own -1 and target 4 gives 4. A
				// target at -1 gives the node's own offset.
				if (operandOffset < 0 || offset >= 0 && operandOffset >= offset)
				{
					return offset;
				}
				
				return operandOffset;
			}
		}

		public IExpression Target
		{
			get
			{
				return this.target;
			}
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
