/*
 * A mutable in-memory method declaration. Equality, ordering and ToString are handed to
 * TypeEquivalence and work against any IMethodReference, while the hash uses only the name. The
 * boolean modifiers and the visibility are packed into one flags integer: visibility in the low
 * three bits and each modifier in its own higher bit. Attributes, parameters, generic arguments
 * and overrides are created on first read, and Resolve returns the declaration itself.
 */
using System;

using Reflector.CodeModel;
using Reflector;
using Reflector.Comparison;

namespace Reflector.CodeModel.Memory
{
	public class MethodDeclaration : IMethodDeclaration, IProxyMethod, IMethodIsIterator
	{
		private string documentation;
		
		public int CompareTo(object obj)
		{
			// Comparing to anything that is not an IMethodReference throws NotSupportedException
			// instead of ordering it.
			if (obj == this)
			{
				return 0;
			}
			IMethodReference reference = obj as IMethodReference;
			if (reference == null)
			{
				throw new NotSupportedException();
			}
			return TypeEquivalence.CompareMethodReferences(this, reference);
		}
		
		public override bool Equals(object obj)
		{
			if (object.ReferenceEquals(this, obj))
			{
				return true;
			}
			IMethodReference reference = obj as IMethodReference;
			return ((reference != null) && TypeEquivalence.AreMethodReferencesEqual(this, reference));
		}
		
		public override int GetHashCode()
		{
			// Hashes only the name, so overloads of one method share a hash code and Equals tells
			// them apart.
			return this.Name.GetHashCode();
		}
		
		/// <summary>
		/// Already a full declaration, so resolving returns the same instance.
		/// </summary>
		public IMethodDeclaration Resolve()
		{
			return this;
		}
		
		public override string ToString()
		{
			return TypeEquivalence.GetMethodSignatureText(this);
		}
		
		public bool Abstract
		{
			get
			{
				return ((this.flags & 0x400) != 0);
			}
			set
			{
				// Each flag setter clears its bit with the complement mask, here -1025, which is
				// ~0x400, then ORs the bit back in when value is true; with flags 0x406, setting
				// false gives 0x006 and the other bits remain.
				this.flags = (ushort)((this.flags & -1025) | (value ? ((ushort)0x400) : ((ushort)0x0000)));
			}
		}
		
		private ICustomAttributeCollection attributes;
		public ICustomAttributeCollection Attributes
		{
			get
			{
				// Created lazily, so the getter never returns null and callers add attributes to
				// the returned collection; GenericArguments, Overrides and Parameters work the
				// same way.
				if (this.attributes == null)
				{
					this.attributes = new CustomAttributeCollection();
				}
				return this.attributes;
			}
		}
		
		private object body;
		public object Body
		{
			get
			{
				return this.body;
			}
			set
			{
				this.body = value;
			}
		}
		
		private MethodCallingConvention callingConvention;
		public MethodCallingConvention CallingConvention
		{
			get
			{
				return this.callingConvention;
			}
			set
			{
				this.callingConvention = value;
			}
		}
		
		private IType declaringType;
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
		
		private bool explicitThis;
		public bool ExplicitThis
		{
			get
			{
				return this.explicitThis;
			}
			set
			{
				this.explicitThis = value;
			}
		}
		
		public bool Final
		{
			get
			{
				return ((this.flags & 0x20) != 0);
			}
			set
			{
				this.flags = (ushort)((this.flags & -33) | (value ? ((ushort)0x20) : ((ushort)0x0000)));
			}
		}
		
		private ITypeCollection genericArguments;
		public ITypeCollection GenericArguments
		{
			get
			{
				if (this.genericArguments == null)
				{
					this.genericArguments = new TypeCollection();
				}
				return this.genericArguments;
			}
		}
		
		/// <summary>
		/// Always null for a declaration and can't be set; the setter throws NotSupportedException.
		/// </summary>
		public IMethodReference GenericMethod
		{
			get
			{
				return null;
			}
			set
			{
				throw new NotSupportedException("Unabled to set generic method of method declaration.");
			}
		}
		
		/// <summary>
		/// Backed by its own bool rather than a bit in flags, like ExplicitThis, so flag masks
		/// never touch it.
		/// </summary>
		public bool HasThis
		{
			get
			{
				return this.hasThis;
			}
			set
			{
				this.hasThis = value;
			}
		}
		
		public bool HideBySignature
		{
			get
			{
				return ((this.flags & 0x80) != 0);
			}
			set
			{
				this.flags = (ushort)((this.flags & -129) | (value ? ((ushort)0x80) : ((ushort)0x0000)));
			}
		}
		
		private bool methodIsIterator;
		public bool MethodIsIterator
		{
			get
			{
				return this.methodIsIterator;
			}
			set
			{
				this.methodIsIterator = value;
			}
		}
		
		private string name;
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
		
		public bool NewSlot
		{
			get
			{
				return ((this.flags & 0x100) != 0);
			}
			set
			{
				this.flags = (ushort)((this.flags & -257) | (value ? ((ushort)0x100) : ((ushort)0x0000)));
			}
		}
		
		private IMethodReferenceCollection overrides;
		public IMethodReferenceCollection Overrides
		{
			get
			{
				if (this.overrides == null)
				{
					this.overrides = new MethodReferenceCollection();
				}
				return this.overrides;
			}
		}
		
		private IParameterDeclarationCollection parameters;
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
		
		private IMethodReturnType returnType;
		public IMethodReturnType ReturnType
		{
			get
			{
				return this.returnType;
			}
			set
			{
				this.returnType = value;
			}
		}
		
		public bool RuntimeSpecialName
		{
			get
			{
				return ((this.flags & 0x1000) != 0);
			}
			set
			{
				this.flags = (ushort)((this.flags & -4097) | (value ? ((ushort)0x1000) : ((ushort)0x0000)));
			}
		}
		
		public bool SpecialName
		{
			get
			{
				return ((this.flags & 0x800) != 0);
			}
			set
			{
				this.flags = (ushort)((this.flags & -2049) | (value ? ((ushort)0x800) : ((ushort)0x0000)));
			}
		}
		
		public bool Static
		{
			get
			{
				return ((this.flags & 0x10) != 0);
			}
			set
			{
				this.flags = (ushort)((this.flags & -17) | (value ? ((ushort)0x10) : ((ushort)0x0000)));
			}
		}
		
		private IMethodDeclaration target;
		public IMethodDeclaration Target
		{
			get
			{
				return this.target;
			}
			set
			{
				this.target = value;
			}
		}
		
		private int token;
		public int Token
		{
			get
			{
				return this.token;
			}
			set
			{
				this.token = value;
			}
		}
		
		public bool Virtual
		{
			get
			{
				return ((this.flags & 0x40) != 0);
			}
			set
			{
				this.flags = (ushort)((this.flags & -65) | (value ? ((ushort)0x40) : ((ushort)0x0000)));
			}
		}
		
		public MethodVisibility Visibility
		{
			get
			{
				// The low three bits hold the visibility; flags 0x413 reads back as 3, and the
				// 0x10 and 0x400 bits are ignored.
				return (MethodVisibility) (this.flags & 0x7);
			}
			set
			{
				// Keeps only the low three bits of value and preserves the modifier bits above
				// them; setting 5 on 0x413 gives 0x415.
				this.flags = (this.flags & -8) | ((int) value & 0x7);
			}
		}
		/// <summary>
		/// The shared bit field behind Visibility and the Abstract, Final, Virtual, Static,
		/// HideBySignature, NewSlot, SpecialName and RuntimeSpecialName properties; zero means
		/// every modifier is off and visibility is 0.
		/// </summary>
		private int flags;
		private bool hasThis;
	}
}
