/*
 * Describes a declared generic parameter by its name, owner, position, variance, constraint types
 * and custom attributes. Comparison, hashing and display rely on Name alone, while equality goes
 * through the shared type-equivalence check. Resolve returns null because a parameter stands for
 * no concrete type. Constraints and Attributes create empty collections on first read, so callers
 * can add to them without assigning anything first.
 */
using System;
using System.CodeDom;
using System.CodeDom.Compiler;
using Reflector.Comparison;

namespace Reflector.CodeModel.Memory
{
	public class GenericParameter : IGenericParameter
	{
		public int CompareTo(object obj)
		{
			if (this == obj)
			{
				return 0;
			}

			IGenericParameter target = obj as IGenericParameter;
			if (target != null)
			{
				int result;

				// Parameters are ordered by name only, with owner and position ignored, so
				// same-named parameters of different owners compare as 0.
				result = this.Name.CompareTo(target.Name);
				if (result != 0)
				{
					return result;
				}

				return 0;
			}

			// Returning -1 places this parameter before any object that is not a generic
			// parameter.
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
			// Hashing uses Name only, so Name must be set before the parameter goes into a hashed
			// collection.
			return this.Name.GetHashCode();
		}

		public IType Resolve()
		{
			return null;
		}

		public override string ToString()
		{
			return this.Name;
		}

        private IGenericArgumentProvider provider;
        private int position;
        private string name;
        private GenericParameterVariance variance;
        private ITypeCollection constraints;
        private ICustomAttributeCollection attributes;
        public ICustomAttributeCollection Attributes 
        { 
            get  
            { 
                if (this.attributes == null) 
                { 
                    this.attributes = new CustomAttributeCollection(); 
                } 
                return this.attributes;
            } 
        }
        
        public ITypeCollection Constraints 
        { 
            get  
            { 
                if (this.constraints == null) 
                { 
                    this.constraints = new TypeCollection(); 
                } 
                return this.constraints;
            } 
        }

        public string Name
        {
            get { return this.name; }
            set
            {
                if (this.name != value)
                {
                    this.name = value;
                }
            }
        }

        public IGenericArgumentProvider Owner
        {
            get { return this.provider; }
            set
            {
                if (this.provider != value)
                {
                    this.provider = value;
                }
            }
        }
        
        public int Position
        {
            get { return this.position; }
            set
            {
                if (this.position != value)
                {
                    this.position = value;
                }
            }
        }

        public GenericParameterVariance Variance
        {
            get { return this.variance; }
            set
            {
                if (this.variance != value)
                {
                    this.variance = value;
                }
            }
        }
	}
}
