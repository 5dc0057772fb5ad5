/*
 * A mutable in-memory property declaration. Comparison and equality are handed to TypeEquivalence
 * and work against any IPropertyReference, the hash and ToString use the name, and HasThis,
 * SpecialName and RuntimeSpecialName are bits in a ushort flags field. Attributes and parameters
 * are created on first read, and Resolve returns the declaration itself.
 */
using System;

using Reflector.CodeModel;
using Reflector;
using Reflector.CodeModel.Memory;
using Reflector.Comparison;

namespace Reflector.CodeModel.Memory
{
	public class PropertyDeclaration : IPropertyDeclaration
	{
		private ICustomAttributeCollection attributes;
		private IType declaringType;
		private string name;
		
		public int CompareTo(object obj)
		{
			// Unlike Equals, this does no reference check first; comparing to anything that is not
			// an IPropertyReference, null included, throws NotSupportedException.
			IPropertyReference reference = obj as IPropertyReference;
			if (reference == null)
			{
				throw new NotSupportedException();
			}
			return TypeEquivalence.ComparePropertyReferences(this, reference);
		}
		
		public override bool Equals(object obj)
		{
			if (object.ReferenceEquals(this, obj))
			{
				return true;
			}
			IPropertyReference reference = obj as IPropertyReference;
			return ((reference != null) && TypeEquivalence.ArePropertyReferencesEqual(this, reference));
		}
		
		public override int GetHashCode()
		{
			// Hashes only the name, so properties with the same name, such as overloaded indexers,
			// share a hash code.
			return this.Name.GetHashCode();
		}
		
		public IPropertyDeclaration Resolve()
		{
			return this;
		}
		
		public override string ToString()
		{
			return this.Name;
		}
		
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
		
		public IType DeclaringType
		{
			get
			{
				return this.declaringType;
			}
			set
			{
				this.declaringType = value;
			}
		}
		
		public string Documentation
		{
			get
			{
				return this.documentation;
			}
			set
			{
				this.documentation = value;
			}
		}
		
		public IPropertyReference GenericProperty
		{
			get
			{
				return this.genericProperty;
			}
			set
			{
				this.genericProperty = value;
			}
		}
		
		public IMethodReference GetMethod
		{
			get
			{
				return this.getMethod;
			}
			set
			{
				this.getMethod = value;
			}
		}
		
		public bool HasThis
		{
			get
			{
				return ((this.flags & 0x2000) != 0);
			}
			set
			{
				// Clears 0x2000 with its complement -8193, then sets it when value is true; flags
				// 0x2200 set to false become 0x0200, and SpecialName is kept.
				this.flags = (ushort)((this.flags & -8193) | (value ? ((ushort)0x2000) : ((ushort)0x0000)));
			}
		}
		
		public IExpression Initializer
		{
			get
			{
				return this.initializer;
			}
			set
			{
				this.initializer = value;
			}
		}
		
		public string Name
		{
			get
			{
				return this.name;
			}
			set
			{
				this.name = value;
			}
		}
		
		/// <summary>
		/// Created on first read, so parameters can be added to the returned collection without a
		/// null check.
		/// </summary>
		public IParameterDeclarationCollection Parameters
		{
			get
			{
				if (this.parameters == null)
				{
					this.parameters = new ParameterDeclarationCollection();
				}
				return this.parameters;
			}
		}
		
		private IType propertyType;
		public IType PropertyType
		{
			get
			{
				return this.propertyType;
			}
			set
			{
				this.propertyType = value;
			}
		}
		
		public bool RuntimeSpecialName
		{
			get
			{
				// These bits differ from MethodDeclaration's layout: here 0x400 is
				// RuntimeSpecialName and 0x200 is SpecialName.
				return ((this.flags & 0x400) != 0);
			}
			set
			{
				this.flags = (ushort)((this.flags & -1025) | (value ? ((ushort)0x400) : ((ushort)0x0000)));
			}
		}
		
		public IMethodReference SetMethod
		{
			get
			{
				return this.setMethod;
			}
			set
			{
				this.setMethod = value;
			}
		}
		
		public bool SpecialName
		{
			get
			{
				return ((this.flags & 0x200) != 0);
			}
			set
			{
				this.flags = (ushort)((this.flags & -513) | (value ? ((ushort)0x200) : ((ushort)0x0000)));
			}
		}
		/// <summary>
		/// Holds only the three boolean bits 0x200, 0x400 and 0x2000; the masks give int results
		/// that are cast back to ushort, which loses none of these bits.
		/// </summary>
		private ushort flags;
		private IParameterDeclarationCollection parameters;
		private IExpression initializer;
		private IMethodReference getMethod;
		private IMethodReference setMethod;
		private string documentation;
		
		private IPropertyReference genericProperty;
	}
}
