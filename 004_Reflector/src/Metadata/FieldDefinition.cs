/*
 * Wraps one field row of loaded metadata as an IFieldDeclaration. Its type is read from a
 * signature blob at construction, and its name is read lazily from the module's string heap. One
 * 16-bit attribute word answers the boolean and visibility queries. Most setters throw
 * NotSupportedException, so only FieldType, Initializer and ConstructionIlOffset can be changed.
 * Custom attributes are appended through AddCustomAttribute, and the Attributes getter has the
 * module load member attributes before it reads them.
 */
namespace Reflector.Metadata
{
	using Reflector.CodeModel;
	using System;
	using System.Collections;

	internal class FieldDefinition : IFieldDeclaration
	{
		private MetadataTypeDeclaration declaringType;
		private ICustomAttribute[] customAttributes;
		private ushort attributes;
		private int nameIndex;
		private IType type;
		private IExpression expression;
		private Hashtable constructionIlOffset = new Hashtable();

		public FieldDefinition(MetadataTypeDeclaration declaringType, ushort flags, int nameIndex, int typeIndex)
		{
			this.declaringType = declaringType;
			this.attributes = flags;
			this.nameIndex = nameIndex;
			MetadataModule assembly = this.declaringType.GetModule();
			// The buffer acquired here is handed back with ReleaseBuffer once the signature has
			// been read.
			BlobReader signature = assembly.AcquireBuffer(typeIndex);
			// A type is read only when the low four bits of the first compressed value equal 6;
			// for any other value FieldType stays null.
			if ((signature.ReadCompressedInt() & 15) == 6)
			{
				this.type = assembly.ReadTypeSignature(signature, this.declaringType, null);
			}
			assembly.ReleaseBuffer(signature);
		}

		public int CompareTo(object obj)
		{
			if (this == obj)
			{
				return (0);
			}

			IFieldReference candidate = obj as IFieldReference;
			if (candidate == null)
			{
				throw (new NotSupportedException());
			}

			// Any IFieldReference, including other implementations, is ordered by
			// ReferenceComparer; an object that is not a field reference throws instead of getting
			// an order.
			return (ReferenceComparer.CompareFieldReferences(this, candidate));
		}

		public override bool Equals(object obj)
		{
			if (this == obj)
			{
				return (true);
			}

			IFieldReference candidate = obj as IFieldReference;
			if (candidate == null)
			{
				return (false);
			}

			return (ReferenceComparer.AreFieldReferencesEqual(this, candidate));
		}

		public override int GetHashCode()
		{
			// Hashes on Name alone, which fetches the string from the module on every call.
			return (this.Name.GetHashCode());
		}

		/// <summary>
		/// Grows the array by exactly one slot per call and copies the old entries, so the order of
		/// addition is kept and n additions copy arrays of growing size.
		/// </summary>
		internal void AddCustomAttribute(ICustomAttribute customAttribute)
		{
			if (this.customAttributes == null)
			{		
				this.customAttributes = new ICustomAttribute[]{customAttribute};
				return;
			}

			ICustomAttribute[] tempArray = this.customAttributes;
			this.customAttributes = new ICustomAttribute[tempArray.Length + 1];
			tempArray.CopyTo(this.customAttributes, 0);
			this.customAttributes[tempArray.Length] = customAttribute;
		}

		public IFieldDeclaration Resolve()
		{
			return (this);
		}

		public override string ToString()
		{
			return (this.DeclaringType.ToString() + "." + this.Name + " : " + this.FieldType.ToString());
		}

		public ICustomAttributeCollection Attributes
		{
			get
			{
				// Member attribute loading runs on the module on every access, before
				// customAttributes is checked; when no attributes were added, a new empty
				// collection is returned.
				this.declaringType.GetModule().LoadMemberAttributes();

				if (this.customAttributes == null)
				{
					return (CustomAttributeCollection2.CreateEmpty());
				}
				return (new CustomAttributeCollection2(this.customAttributes));
			}
		}

		public Hashtable ConstructionIlOffset
		{
			get
			{
				return (this.constructionIlOffset);
			}
			set
			{
				this.constructionIlOffset = value;
			}
		}

		public IType DeclaringType
		{
			get
			{
				return (this.declaringType);
			}
			set
			{
				throw (new NotSupportedException());
			}
		}

		public string Documentation
		{
			get
			{
				return (this.declaringType.GetModule().FormatObject(this));
			}
			set
			{
				throw (new NotSupportedException());
			}
		}

		public IType FieldType
		{
			get
			{
				return (this.type);
			}
			set
			{
				this.type = value;
			}
		}

		public IFieldReference GenericField
		{
			get
			{
				return (null);
			}
			set
			{
				throw (new NotSupportedException());
			}
		}

		public IExpression Initializer
		{
			get
			{
				return (this.expression);
			}
			set
			{
				this.expression = value;
			}
		}

		public bool Literal
		{
			get
			{
				// Each boolean flag property tests one bit of the attribute word; for example,
				// flags 0x0031 make Static and ReadOnly true and Literal false.
				return ((this.attributes & 0x0040) != 0);
			}
			set
			{
				throw (new NotSupportedException());
			}
		}

		public string Name
		{
			get
			{
				return (this.declaringType.GetModule().GetString(this.nameIndex));
			}
			set
			{
				throw (new NotSupportedException());
			}
		}

		public bool ReadOnly
		{
			get
			{
				return ((this.attributes & 0x0020) != 0);
			}
			set
			{
				throw (new NotSupportedException());
			}
		}

		public bool RuntimeSpecialName
		{
			get
			{
				return ((this.attributes & 0x0400) != 0);
			}
			set
			{
				throw (new NotSupportedException());
			}
		}

		public bool SpecialName
		{
			get
			{
				return ((this.attributes & 0x0200) != 0);
			}
			set
			{
				throw (new NotSupportedException());
			}
		}

		public bool Static
		{
			get
			{
				return ((this.attributes & 0x0010) != 0);
			}
			set
			{
				throw (new NotSupportedException());
			}
		}

		public FieldVisibility Visibility
		{
			get
			{
				// The low three bits are cast straight to FieldVisibility, so flags 0x0031 give
				// the enum value 1.
				return ((FieldVisibility) (this.attributes & 0x0007));
			}
			set
			{
				throw (new NotSupportedException());
			}
		}
	}
}
