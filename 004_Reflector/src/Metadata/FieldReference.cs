/*
 * Reference to a field in a metadata module, identified by declaring type and name, with its type
 * read from the signature on demand. FieldType borrows a reader from the module and returns it
 * afterwards. Resolve uses the name and that type to find the matching declaration on the resolved
 * declaring type, and caches it through a weak reference. Every setter throws
 * NotSupportedException, so an instance never changes after construction.
 */
namespace Reflector.Metadata
{
	using System;
	using Reflector.CodeModel;
	
	class FieldReference : IFieldReference
	{
		private readonly int _fieldToken;
		private readonly IType _type;
		private readonly string _name;
		private readonly int _flags;
		private readonly IGenericArgumentProvider _typeProvider;
		private readonly IGenericArgumentProvider _methodProvider;
		private WeakReference _field;
		private MetadataModule root;
		
		public FieldReference(MetadataModule root, int fieldToken, IType declaringType, string name, int flags, IGenericArgumentProvider typeProvider, IGenericArgumentProvider methodProvider)
		{
			this.root = root;
			_fieldToken = fieldToken;
			_type = declaringType;
			_name = name;
			_flags = flags;
			_typeProvider = typeProvider;
			_methodProvider = methodProvider;
		}

		#region IFieldReference Members

		public IType FieldType
		{
			get
			{
				ITypeReference type = _type as ITypeReference;
				
				// _flags locates the signature blob, and each AcquireBuffer is paired with the
				// ReleaseBuffer below. The leading byte is skipped, so the reader starts at the
				// field's type.
				BlobReader reader = root.AcquireBuffer(_flags);
				reader.ReadByte();
				
				// The declaring type is passed as the type-level generic argument provider, and
				// null as the method-level one.
				IType fieldType = root.ReadTypeSignature(reader, (IGenericArgumentProvider) type, null);
				
				root.ReleaseBuffer(reader);
				
				return fieldType;
			}
			set
			{
				throw new NotSupportedException();
			}
		}

		public IFieldReference GenericField
		{
			get 
			{
				ITypeReference type = _type as ITypeReference;
				// Only a field on a generic type instance has a generic counterpart, found by
				// resolving the token again with no generic arguments.
				if (type != null && type.GenericType != null)
				{
					return (IFieldReference) root.ResolveMemberReference(_fieldToken, (IGenericArgumentProvider)null, (IGenericArgumentProvider)null);
				}

				return null; 
			}
			set
			{
				throw new NotSupportedException();
			}
		}

		#endregion
		#region IMemberReference Members

		public IType DeclaringType
		{
			get 
			{
				return _type;
			}
			set
			{
				throw new NotSupportedException();
			}
		}

		public string Name
		{
			get 
			{
				return _name;
			}
			set
			{
				throw new NotSupportedException();
			}
		}

		#endregion
		#region IReference Members

		public IFieldDeclaration Resolve()
		{
			// A live cached target returns at once; a collected target falls through to a fresh
			// search.
			if (_field != null && _field.IsAlive)
			{
				return (IFieldDeclaration) _field.Target;
			}
			
			ITypeDeclaration type = (_type as ITypeReference).Resolve();
			if (type != null)
			{
				IFieldDeclarationCollection fields = type.Fields;
				string name = this.Name;
				for (int i = 0; i < fields.Count; i++)
				{
					if (name == fields[i].Name)
					{
						// A matching name is not enough: the field type must also be equal, and it
						// is read from the signature again on each such check.
						if (this.FieldType.Equals(fields[i].FieldType))
						{
							_field = new WeakReference(fields[i]);
							return (IFieldDeclaration) _field.Target;
						}
					}
				}
			}
			
			return null;
		}

		#endregion
		#region IComparable Members

		public int CompareTo(object obj)
		{
			if (this == obj)
			{
				return 0;
			}
			
			IFieldReference other = obj as IFieldReference;
			if (other == null)
			{
				throw new NotSupportedException();
			}
			
			return ReferenceComparer.CompareFieldReferences(this, other);
		}

		#endregion

		public override int GetHashCode()
		{
			return this.Name.GetHashCode();
		}

		public override bool Equals(object obj)
		{
			if (this == obj)
			{
				return true;
			}
			else
			{
				IFieldReference field = obj as IFieldReference;
				return field != null && ReferenceComparer.AreFieldReferencesEqual(this, field);
			}
		}

		public override string ToString()
		{
			return this.DeclaringType.ToString() + "." + this.Name + " : " + FieldType.ToString();
		}
	}
}
