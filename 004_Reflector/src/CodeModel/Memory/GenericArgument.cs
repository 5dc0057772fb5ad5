/*
 * Represents a generic argument as an index into its owner's argument list. Resolve looks up the
 * type at Position in the Owner's GenericArguments, and both comparison and display go through
 * that lookup, so Owner and Position must be set before either is used.
 */
using System;
using System.CodeDom;
using System.CodeDom.Compiler;
using Reflector.Comparison;

namespace Reflector.CodeModel.Memory
{
	public class GenericArgument : IGenericArgument
	{
		public int CompareTo(object obj)
		{
			if (this == obj)
			{
				return 0;
			}

			IGenericArgument target = obj as IGenericArgument;
			if (target != null)
			{
				// Ordering is passed to the resolved types, so two arguments at different
				// positions compare as 0 when they resolve to the same type.
				IType left = this.Resolve();
				IType right = target.Resolve();
                return left.CompareTo(right);
            }

			return -1;
		}

		public override bool Equals(object obj)
		{
			if (this == obj)
			{
				return true;
			}

			IType target = obj as IType;
			if (target != null)
			{
				return TypeEquivalence.AreTypesEquivalent(this, target);
			}

			return false;
		}

		public override int GetHashCode()
		{
			return this.Position.GetHashCode();
		}

		public IType Resolve()
		{
			return this.provider.GenericArguments[this.position];
		}
		
		public override string ToString()
		{
			IType type = this.Resolve();
			if (type != null)
			{
				return type.ToString();
			}
			else
			{
				// "?" is shown when the owner's entry at this position is null.
				return "?";
			}
		}

        private IGenericArgumentProvider provider;
        private int position;
        public IGenericArgumentProvider Owner
        {
            get { return this.provider; }
            set { this.provider = value; }
        }

        public int Position
        {
            get { return this.position; }
            set { this.position = value; }
        }
	}
}
