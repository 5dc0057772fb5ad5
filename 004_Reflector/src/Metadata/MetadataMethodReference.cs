/*
 * Describes a method referenced from module metadata and decodes its signature blob only on first
 * use. The constructor keeps the name, the declaring type and the blob offset. The first property
 * that needs the calling convention, generic count, return type or parameters calls MoveNext,
 * which reads the blob once and marks the offset as consumed. Resolve maps the reference to a
 * declaration by searching the declaring type and then each base type, caching the match through a
 * weak reference. Equality, ordering and display text are delegated to ReferenceComparer, and
 * nested read-only collections expose the decoded parameter types and the generic arguments.
 */
namespace Reflector.Metadata
{
	using System;
	using System.Collections;
	using Reflector.CodeModel;

	internal class MetadataMethodReference : IMethodReference
	{
		// fields
		private WeakReference m_methodDeclaration;
		private MetadataModule m_database;
		private int m_token;
		private IType m_declaringType;
		private string m_name;
		/// <summary>
		/// Offset of the signature in the module's blob data; set to -1 once MoveNext has decoded
		/// it, and a value of -1 means there is nothing to decode.
		/// </summary>
		private int m_signature;
		private IGenericArgumentProvider m_typeContext;
		private IGenericArgumentProvider m_methodContext;
		/// <summary>
		/// First value of the signature. The low four bits are the calling convention, 0x10 marks a
		/// generic method, 0x20 is HasThis and 0x40 is ExplicitThis, as read by the properties
		/// below.
		/// </summary>
		private byte m_flags;
		private int m_genericArgumentCount;
		/// <summary>
		/// Null after decoding means a void return; ReturnType maps it to the module's void return
		/// type.
		/// </summary>
		private IType m_returnType;
		/// <summary>
		/// Null when the signature declares no parameters; Parameters then returns the shared empty
		/// collection.
		/// </summary>
		private IType[] m_parameters;


		// constructors 
		public MetadataMethodReference(MetadataModule database, int token, IType declaringType, string name, int signature, IGenericArgumentProvider typeContext, IGenericArgumentProvider methodContext)
		{
			m_database = database;
			m_token = token;
			m_declaringType = declaringType;
			m_name = name;
			m_signature = signature;
			m_typeContext = typeContext;
			m_methodContext = methodContext;
		}


		// methods
		public int CompareTo(object obj)
		{
			if ((object) this == obj)
			{
				return 0;
			}

			IMethodReference reference = obj as IMethodReference;

			if (reference == null)
			{
				throw new ArgumentException("Argument must be method reference.", "obj");
			}

			return ReferenceComparer.CompareMethodReferences(this, reference);
		}

		public override bool Equals(object obj)
		{
			if ((object) this == obj)
			{
				return true;
			}

			IMethodReference method = obj as IMethodReference;
			return method != null && ReferenceComparer.AreMethodReferencesEqual(this, method);
		}

		/// <summary>
		/// Hashes only the name, so references with the same name share a hash and Equals separates
		/// them.
		/// </summary>
		public override int GetHashCode()
		{
			return m_name.GetHashCode();
		}

		/// <summary>
		/// Decodes the signature blob in order: flags, optional generic argument count, parameter
		/// count, return type, then each parameter type. Example: flags 0x30, generic count 1,
		/// count 2, then a return value of 1 give HasThis, one generic argument, a void return and
		/// two parameter types read from the rest of the blob.
		/// </summary>
		private void MoveNext()
		{
		    if (m_signature != -1)
		    {
		        BlobReader reader = m_database.AcquireBuffer(m_signature);
		        m_flags = (byte) reader.ReadCompressedInt();

		        // A calling convention above 5 in the low four bits is rejected before anything
		        // else is read.
		        if ((m_flags & 0xF) > 5)
		            throw new InvalidOperationException("Malformed method signature.");

		        if ((m_flags & 0x10) != 0)
		        {
		            m_genericArgumentCount = reader.ReadCompressedInt();
		        }

		        int count = reader.ReadCompressedInt();

		        IGenericArgumentProvider provider1 = DeclaringType as IGenericArgumentProvider;
		        IGenericArgumentProvider provider2 = this as IGenericArgumentProvider;


		        // For a method on an array whose element type is a generic argument, that
		        // argument's owner supplies the type context instead of the array type.
		        IArrayType arrayType = DeclaringType as IArrayType;

		        if (arrayType != null)
		        {
		            IGenericArgument argument = arrayType.ElementType as IGenericArgument;

		            if (argument != null)
		            {
		                provider1 = argument.Owner;
		            }
		        }

		        // Peeks at the return type. A leading compressed value of 1 is consumed and leaves
		        // the return type null (void); any other value rewinds the reader so
		        // ReadTypeSignature reads the full type.
		        int position = reader.Position;

		        if (reader.ReadCompressedInt() != 1)
		        {
		            reader.Position = position;
		            m_returnType = m_database.ReadTypeSignature(reader, provider1, provider2);
		        }

		        if (count != 0)
		        {
		            m_parameters = new IType[count];

		            for (int i = 0; i < count; i++)
		            {
		                m_parameters[i] = m_database.ReadTypeSignature(reader, provider1, provider2);
		            }
		        }

		        // Marks the blob as consumed so later property reads skip decoding, then hands the
		        // reader back to the module.
		        m_signature = -1;
		        m_database.ReleaseBuffer(reader);
		    }
		}

		/// <summary>
		/// Decodes first so any parameters from the signature are known. Only a reference whose
		/// signature has no parameters may receive the single given type; otherwise
		/// NotSupportedException is thrown.
		/// </summary>
		internal void SetParameterTypes(IType returnType)
		{
			MoveNext();
		    
			if (m_parameters != null && m_parameters.Length != 0)
				throw new NotSupportedException();
		    
			m_parameters = new IType[] { returnType };
		}

		/// <summary>
		/// Returns the cached declaration while it is still alive. Otherwise it walks the declaring
		/// type and its base types and takes the first method whose name and signature match. The
		/// walk ends with null when a type cannot be resolved or the base chain runs out.
		/// </summary>
		public IMethodDeclaration Resolve()
		{
			if (m_methodDeclaration != null && m_methodDeclaration.IsAlive)
			{
				return (IMethodDeclaration) m_methodDeclaration.Target;
			}

		    ITypeReference typeReference0 = DeclaringType as ITypeReference;

		    while (typeReference0 != null)
		    {
		        ITypeDeclaration typeDeclaration = typeReference0.Resolve();

		        if (typeDeclaration != null)
		        {
		            IMethodDeclarationCollection methods = typeDeclaration.Methods;

		            for (int i = 0; i < methods.Count; i++)
		            {
		                IMethodDeclaration method = methods[i];

		                if (ReferenceComparer.AreMethodNamesAndSignaturesEqual(this, method))
		                {
		                    m_methodDeclaration = new WeakReference(method);
		                    return (IMethodDeclaration) m_methodDeclaration.Target;
		                }
		            }
		        }

		        ITypeReference typeReference1 = (typeDeclaration == null) ? null : typeDeclaration.BaseType;
		        typeReference0 = typeReference1;
		    }
		        
			return null;
		}

		public override string ToString()
		{
			return ReferenceComparer.GetMethodDisplayString(this);
		}


		// properties
		public MethodCallingConvention CallingConvention
		{
			get
			{
				MoveNext();
				return (MethodCallingConvention) (m_flags & 0xF);
			}
			set { throw new NotSupportedException(); }
		}

		public IType DeclaringType
		{
			get { return m_declaringType; }
			set { throw new NotSupportedException(); }
		}

		public bool ExplicitThis
		{
			get
			{
				MoveNext();
				return (m_flags & 0x40) != 0;
			}
			set { throw new NotSupportedException(); }
		}

		/// <summary>
		/// The count comes from the decoded signature, while the arguments themselves are fetched
		/// from the resolved declaration on access.
		/// </summary>
		public ITypeCollection GenericArguments
		{
			get
			{
				MoveNext();
				return new GenericArgumentCollection(this, m_genericArgumentCount);
			}	
		}

		/// <summary>
		/// Only a reference on a type that has a GenericType has a generic method. That method is
		/// looked up again by token without any generic context; in every other case the result is
		/// null.
		/// </summary>
		public IMethodReference GenericMethod
		{
			get
			{
				ITypeReference reference = DeclaringType as ITypeReference;

				if (reference != null && reference.GenericType != null)
				{
					return (IMethodReference) m_database.ResolveMemberReference(m_token, null, null);
				}

				return null;
			}
			set { throw new NotSupportedException(); }
		}

		public bool HasThis
		{
			get
			{
				MoveNext();
				return (m_flags & 0x20) != 0;
			}
			set { throw new NotSupportedException(); }
		}

		public string Name
		{
			get { return m_name; }
			set { throw new NotSupportedException(); }
		}

		/// <summary>
		/// Builds a new wrapper collection on every read, over the same decoded array.
		/// </summary>
		public IParameterDeclarationCollection Parameters
		{
			get
			{
				MoveNext();

				if (m_parameters == null)
				{
					return ParameterTypeCollection.GetEmpty();
				}

				return new ParameterTypeCollection(m_parameters);
			}
		}

		public IMethodReturnType ReturnType
		{
			get
			{
				MoveNext();

				if (m_returnType == null)
				{
					return m_database.GetVoidReturnType();
				}

				return new MethodReturnTypeWrapper(m_returnType);
			}
			set { throw new NotSupportedException(); }
		}

		public int Token
		{
			get { return m_token; }
		}




		#region ParameterWrapper
		/// <summary>
		/// Minimal parameter built from a type alone: it has no name and no attributes, and Resolve
		/// returns the wrapper itself.
		/// </summary>
		private class ParameterWrapper : IParameterDeclaration
		{
			// fields
			private IType m_type;


			// constuctors
			public ParameterWrapper(IType type)
			{
				m_type = type;
			}


			// methods
			public IParameterDeclaration Resolve()
			{
				return this;
			}


			// properties
			public ICustomAttributeCollection Attributes
			{
				get { return CustomAttributeCollection2.CreateEmpty(); }
			}

			public string Name
			{
				get { return string.Empty; }
				set { throw new NotSupportedException(); }
			}

			public IType ParameterType
			{
				get { return m_type; }
				set { throw new NotSupportedException(); }
			}
		}
		#endregion

		#region ParameterTypeCollection
		/// <summary>
		/// Read-only view over decoded parameter types. Each read wraps the type in a new
		/// ParameterWrapper, so two reads of the same index give distinct objects. A null array
		/// behaves as empty, and Clear only drops the array.
		/// </summary>
		private class ParameterTypeCollection : IParameterDeclarationCollection
		{
			// fields
			private static readonly IParameterDeclarationCollection Empty = new ParameterTypeCollection(null);
			private IType[] m_types;


			// constructors
			public ParameterTypeCollection(IType[] types)
			{
				m_types = types;
			}


			// methods
			public static IParameterDeclarationCollection GetEmpty()
			{
				return Empty;
			}

			public void Add(IParameterDeclaration item)
			{
				throw new NotSupportedException();
			}

			public void AddRange(ICollection collection)
			{
				throw new NotSupportedException();
			}

			public void Clear()
			{
				m_types = null;
			}

			public bool Contains(IParameterDeclaration item)
			{
				throw new NotSupportedException();
			}

			public void CopyTo(Array array, int index)
			{
				if (m_types != null)
				{
					for (int i = 0; i < m_types.Length; i++)
					{
						array.SetValue(new ParameterWrapper(m_types[i]), index + i);
					}
				}
			}

			/// <summary>
			/// Wraps all the types into an array up front and enumerates that array.
			/// </summary>
			public IEnumerator GetEnumerator()
			{
				if (m_types != null)
				{
					IParameterDeclaration[] parameters = new IParameterDeclaration[m_types.Length];

					for (int i = 0; i < m_types.Length; i++)
					{
						parameters[i] = new ParameterWrapper(m_types[i]);
					}

					return parameters.GetEnumerator();
				}

				return EmptyEnumerator.GetInstance();
			}

			public int IndexOf(IParameterDeclaration item)
			{
				throw new NotSupportedException();
			}

			public void Insert(int index, IParameterDeclaration item)
			{
				throw new NotSupportedException();
			}

			public void Remove(IParameterDeclaration item)
			{
				throw new NotSupportedException();
			}

			public void RemoveAt(int index)
			{
				throw new NotSupportedException();
			}


			// properties
			public int Count
			{
				get
				{
					if (m_types == null)
					{
						return 0;
					}
					return m_types.Length;
				}
			}

			public bool IsSynchronized
			{
				get { return m_types != null && m_types.IsSynchronized; }
			}

			public IParameterDeclaration this[int index]
			{
				get { return new ParameterWrapper(m_types[index]); }
				set { throw new NotSupportedException(); }
			}

			public object SyncRoot
			{
				get
				{
					if (m_types != null)
					{
						return m_types.SyncRoot;
					}

					return null;
				}
			}
		}
		#endregion

		#region GenericArgumentCollection
		/// <summary>
		/// Generic arguments known only by count until they are accessed. Enumeration and indexing
		/// resolve the method declaration and read its arguments, and the indexer yields null when
		/// the declaration cannot be resolved.
		/// </summary>
		private class GenericArgumentCollection : ITypeCollection
		{
			// fields
			private int m_count;
			private IMethodReference m_method;


			// constructors
			public GenericArgumentCollection(IMethodReference method, int count)
			{
				m_count = count;
				m_method = method;
			}


			// methods
			public void Add(IType item)
			{
				throw new NotSupportedException();
			}

			public void AddRange(ICollection collection)
			{
				throw new NotSupportedException();
			}

			public void Clear()
			{
				throw new NotSupportedException();
			}

			public bool Contains(IType item)
			{
				throw new NotSupportedException();
			}

			public void CopyTo(Array array, int index)
			{
				throw new NotSupportedException();
			}

			public IEnumerator GetEnumerator()
			{
				return m_method.Resolve().GenericArguments.GetEnumerator();
			}

			public int IndexOf(IType item)
			{
				throw new NotSupportedException();
			}

			public void Insert(int index, IType item)
			{
				throw new NotSupportedException();
			}

			public void Remove(IType item)
			{
				throw new NotSupportedException();
			}

			public void RemoveAt(int index)
			{
				throw new NotSupportedException();
			}


			// properties
			public int Count
			{
				get { return m_count; }
			}

			public bool IsSynchronized
			{
				get { return false; }
			}

			public IType this[int index]
			{
				get
				{
					IMethodDeclaration declaration = m_method.Resolve();

					if (declaration != null)
					{
						return declaration.GenericArguments[index];
					}

					return null;
				}
				set { throw new NotSupportedException(); }
			}

			public object SyncRoot
			{
				get { return this; }
			}
		}
		#endregion
	}
}
