/*
 * Holds one catch clause of a try statement: the caught variable, an optional filter condition,
 * the body block and an IL offset. Equality compares variable, condition and body, and treats two
 * missing conditions as equal. The hash uses only the body, which stays consistent with that
 * equality.
 */
using System;
using Reflector;
using Reflector.CodeModel;

namespace Reflector.CodeModel.Memory
{
	public class CatchClause : ICatchClause
	{
        /// <summary>
        /// -1 marks an unknown offset; StartIlOffset then falls back to the body's offset.
        /// </summary>
        private int ilOffset = -1;
		private IVariableDeclaration variable;
		private IExpression condition;
		private IBlockStatement block;

		public override bool Equals(object obj)
		{
			if (object.ReferenceEquals(this, obj))
			{
				return true;
			}
			
			ICatchClause clause = obj as ICatchClause;
			if (clause != null)
			{
				// Variable and Body are dereferenced without null checks, so both must be set
				// before comparing or hashing.
				if (!this.Variable.Equals(clause.Variable))
				{
					return false;
				}
				
				if (this.Condition != null)
				{
					if (!this.Condition.Equals(clause.Condition))
					{
						return false;
					}
				}
				else if (clause.Condition != null)
				{
					return false;
				}
				
				if (!this.Body.Equals(clause.Body))
				{
					return false;
				}
				
				return true;
			}
				
			return false;
		}

		public override int GetHashCode()
		{
			return this.Body.GetHashCode();
		}

		public IBlockStatement Body
		{
			get
			{
				return this.block;
			}
			set
			{
				this.block = value;
			}
		}

		public IExpression Condition
		{
			get
			{
				return this.condition;
			}
			set
			{
				this.condition = value;
			}
		}

        public int IlOffset
        {
            get { return this.ilOffset;}
            set { this.ilOffset = value;}
        }

        public int StartIlOffset
        {
            get
            {
                // Example: ilOffset -1 and a body starting at 12 gives 12. ilOffset 5 gives 5
                // whatever the body holds. With no body, or a negative body offset, -1 is
                // returned.
                if (this.ilOffset < 0 && this.block!=null && this.block.StartIlOffset >= 0)
                {
                    return this.block.StartIlOffset;
                }
                return this.ilOffset;
            }
        }

		public IVariableDeclaration Variable
		{
			get
			{
				return this.variable;
			}
			set
			{
				this.variable = value;
			}
		}
	}
}
