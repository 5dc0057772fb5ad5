using Reflector.CodeModel;
using Reflector.CodeModel.Memory;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace Reflector.Metadata
{
	/// <summary>
	/// Read-only view of one type definition row. Member arrays are filled once by the module
	/// loader, and the setters on the public properties throw.
	/// </summary>
	internal class MetadataTypeDeclaration : ITypeDeclaration, ICustomAttributeProvider, IDocumentationProvider, ITypeReference, IGenericArgumentProvider, IMetadataItem, IType, IComparable
	{
		private MetadataModule module;
		private ICustomAttribute[] attributes;
		private ITypeDeclaration declaringType;
		private ITypeDeclarationCollection nestedTypes;
		private IMethodDeclaration[] methods;
		private IFieldDeclaration[] fields;
		private IPropertyDeclaration[] properties;
		private IEventDeclaration[] events;
		private ITypeReferenceCollection interfaces;
		private IGenericParameter[] genericParameters;
		private uint flags;	// TypeFlags
		private string name;	// name
		private string typeNamespace;	// namespace
		private int extendsIndex;	// extends index
		private int token;	// token

		public MetadataTypeDeclaration(MetadataModule module, int token, uint flags, string name, string typeNamespace, int extendsIndex)
		{
			this.module = module;
			this.declaringType = null;
			this.nestedTypes = null;
			this.flags = flags;
			this.token = token;
			this.name = name;
			this.typeNamespace = typeNamespace;
			this.extendsIndex = extendsIndex;
		}

		/// <summary>
		/// Any object that is not a type reference sorts before this one (-1). Type references are
		/// ordered by ReferenceComparer.
		/// </summary>
		public int CompareTo(object obj)
		{
			if (this == obj) return 0;

			ITypeReference that = obj as ITypeReference;
			return (that != null) ? ReferenceComparer.CompareTypeReferences(this, that) : -1;
		}

		/// <summary>
		/// Equality is structural through ReferenceComparer, so a different object that describes
		/// the same type compares equal.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (this == obj) return true;

			IType that = obj as IType;
			return (that != null) && ReferenceComparer.AreTypesEqual(this, that);
		}

		/// <summary>
		/// Hashes only the display name with the generic arity suffix removed, so types that differ
		/// only in namespace or arity share a bucket. That stays consistent with Equals as long as
		/// equal types always have equal names.
		/// </summary>
		public override int GetHashCode()
		{
			return this.Name.GetHashCode();
		}

		/// <summary>
		/// Grows the array by one slot per call, copying every earlier attribute, to keep
		/// attributes in the order they were added.
		/// </summary>
		internal void AddCustomAttribute(ICustomAttribute attribute)
		{
			if (this.attributes == null)
			{
				attributes = new ICustomAttribute[] { attribute };
			}
			else
			{
				ICustomAttribute[] items = this.attributes;
				this.attributes = new ICustomAttribute[items.Length + 1];
				items.CopyTo(this.attributes, 0);
				this.attributes[items.Length] = attribute;
			}
		}

		/// <summary>
		/// Generic parameters can arrive in any order. The array is grown to index + 1 on demand,
		/// and slots that are not set yet stay null. For example, setting index 2 first gives a
		/// length-3 array with two null slots.
		/// </summary>
		internal void SetGenericParameter(int index, IGenericParameter parameter)
		{
			if (this.genericParameters == null)
			{
				this.genericParameters = new IGenericParameter[index + 1];
			}
			if (index >= this.genericParameters.Length)
			{
				IGenericParameter[] items = this.genericParameters;
				this.genericParameters = new IGenericParameter[index + 1];
				items.CopyTo(this.genericParameters, 0);
			}
			this.genericParameters[index] = parameter;
		}

		internal MetadataModule GetModule()
		{
			return this.module;
		}

		/// <summary>
		/// Each member list may be assigned only once. A second call throws, so a reload cannot
		/// silently replace what callers already hold.
		/// </summary>
		internal void SetFields(IFieldDeclaration[] fields)
		{
			if (this.fields != null)
			{
				throw new InvalidOperationException();
			}
			this.fields = fields;
		}

		internal void SetMethods(IMethodDeclaration[] methods)
		{
			if (this.methods != null)
			{
				throw new InvalidOperationException();
			}
			this.methods = methods;
		}

		internal void SetProperties(IPropertyDeclaration[] properties)
		{
			if (this.properties != null)
			{
				throw new InvalidOperationException();
			}
			this.properties = properties;
		}

		internal void SetEvents(IEventDeclaration[] events)
		{
			if (this.events != null)
			{
				throw new InvalidOperationException();
			}
			this.events = events;
		}

		internal void SetDeclaringType(ITypeDeclaration declaration)
		{
			this.declaringType = declaration;
		}

		/// <summary>
		/// The nested type collection is created on first use, so a type with no nested types holds
		/// no collection.
		/// </summary>
		internal void AddNestedType(ITypeDeclaration declaration)
		{
			if (this.nestedTypes == null)
			{
				this.nestedTypes = new TypeDeclarationCollection();
			}
			this.nestedTypes.Add(declaration);
		}

		internal void AddInterface(ITypeReference reference)
		{
			if (this.interfaces == null)
			{
				this.interfaces = new TypeReferenceCollection();
			}
			this.interfaces.Add(reference);
		}

		/// <summary>
		/// Resolves a type reference to a type declaration.
		/// </summary>
		public ITypeDeclaration Resolve()
		{
			return this;
		}

		/// <summary>
		/// Gets the textual representation of this object.
		/// </summary>
		public override string ToString()
		{
			ITypeCollection generics = this.GenericArguments;
			if (generics.Count > 0)
			{
				System.IO.StringWriter writer = new System.IO.StringWriter(System.Globalization.CultureInfo.InvariantCulture);
				for (int index = 0; index < generics.Count; index++)
				{
					if (index != 0) writer.Write(",");
					writer.Write(generics[index].ToString());
				}
				return this.Name + "<" + writer.ToString() + ">";
			}
			else
			{
				return this.Name;
			}
		}

		/// <summary>
		/// Gets or sets the declaration is abstract or not.
		/// </summary>
		public bool Abstract
		{
			get
			{
				return (this.flags & 0x80) != 0;
			}
			set
			{
				throw new NotSupportedException();
			}
		}

		/// <summary>
		/// Gets or sets the custon attributes associated with the declaration.
		/// </summary>
		/// <remarks>If no custom attributes are associated with the declaration, an empty collection is returned.</remarks>
		public ICustomAttributeCollection Attributes
		{
			get
			{
				// Attributes are loaded lazily for the whole module. The load must run before
				// this.attributes is read, or the array may still be null or partial.
				this.GetModule().LoadTypeAttributes();
				if (this.attributes != null)
				{
					return new CustomAttributeCollection2(this.attributes);
				}
				else
				{
					return CustomAttributeCollection2.CreateEmpty();
				}
			}
		}

		/// <summary>
		/// Gets or sets the base type for this type.
		/// </summary>
		public ITypeReference BaseType
		{
			get
			{
				// extendsIndex is kept raw and resolved on every read. A new reference may be
				// returned each time.
				return (ITypeReference)this.module.ResolveTypeToken(extendsIndex, this, null);
			}
			set
			{
				throw new NotSupportedException();
			}
		}

		/// <summary>
		/// Gets or sets the <c>BeforeFieldInit</c> attribute.
		/// </summary>
		public bool BeforeFieldInit
		{
			get
			{
				return (this.flags & 0x00100000) != 0;
			}
			set
			{
				throw new NotSupportedException();
			}
		}

		/// <summary>
		/// Gets or sets the declaration documentation.
		/// </summary>
		public string Documentation
		{
			get
			{
				return this.GetModule().FormatObject(this);
			}
			set
			{
				throw new NotSupportedException();
			}
		}

		/// <summary>
		/// Gets a collection containing the events.
		/// </summary>
		/// <remarks>If no events are defined, an empty collection is returned.</remarks>
		public IEventDeclarationCollection Events
		{
			get
			{
				// A null member array means nothing was assigned, so an empty array is wrapped
				// instead and callers never see null.
				return new MetadataTypeDeclaration.EventDeclarationCollection2(this.events != null ? this.events : new IEventDeclaration[0]);
			}
		}

		/// <summary>
		/// Gets a collection containing the fields.
		/// </summary>
		/// <remarks>If no fields are defined, an empty collection is returned.</remarks>
		public IFieldDeclarationCollection Fields
		{
			get
			{
				return new MetadataTypeDeclaration.FieldDeclarationCollection2(this.fields != null ? this.fields : new IFieldDeclaration[0]);
			}
		}

		#region IGenericArgumentProvider Members

		/// <summary>
		/// Gets the types with which the current type is parameterizable.
		/// </summary>
		/// <value>The collection containing the generic arguments.</value>
		/// <remarks>For generic types, generic methods or generic type/method references a collection is returned; 
		/// otherwise an empty collection is returned.</remarks>
		public ITypeCollection GenericArguments
		{
			get
			{
				if (this.genericParameters != null)
				{
					return new TypeArrayCollection(this.genericParameters);
				}
				else
				{
					return TypeArrayCollection.GetEmpty();
				}
			}
		}

		/// <summary>
		/// Gets or sets the parameterizable type.
		/// </summary>
		/// <value>The parameterizable type.</value>
		public ITypeReference GenericType
		{
			get
			{
				return null;
			}
			set
			{
				throw new NotSupportedException();
			}
		}

		#endregion
		/// <summary>
		/// Gets or sets the declaration is an interface or not.
		/// </summary>
		public bool Interface
		{
			get
			{
				return (this.flags & 0x20) != 0;
			}
			set
			{
				throw new NotSupportedException();
			}
		}

		/// <summary>
		/// Gets or sets the associated interfaces.
		/// </summary>
		/// <remarks>If no interfaces are associated with the declaration, an empty collection is returned.</remarks>
		public ITypeReferenceCollection Interfaces
		{
			get
			{
				if (this.interfaces != null)
				{
					// Returns the stored collection itself when there is one. The empty fallback
					// is a new instance each time, so anything added to it is lost.
					return this.interfaces;
				}
				else
				{
					return new TypeReferenceCollection();
				}
			}
		}

		/// <summary>
		/// Gets a collection containing the methods.
		/// </summary>
		/// <remarks>If no methods are defined, an empty collection is returned.</remarks>
		public IMethodDeclarationCollection Methods
		{
			get
			{
				return new MetadataTypeDeclaration.MethodDeclarationCollection2(this.methods != null ? this.methods : new IMethodDeclaration[0]);
			}
		}

		/// <summary>
		/// Gets or sets the declaration name.
		/// </summary>
		public string Name
		{
			get
			{
				// The arity suffix is removed only for generic types, and only when the text after
				// the last backtick (or, failing that, '!') parses as an integer. For example,
				// "List`1" gives "List", while "A`b" is returned unchanged.
				if (this.genericParameters != null && this.genericParameters.Length > 0)
				{
					int index = this.name.LastIndexOf('`');
					if (index == -1) index = this.name.LastIndexOf('!');
					if (index != -1)
					{
						try
						{
							// The parsed value is discarded; the call only checks that the suffix
							// is numeric. A FormatException falls through to the raw name.
							int.Parse(this.name.Substring(index + 1), CultureInfo.InvariantCulture);
							return this.name.Substring(0, index);
						}
						catch (FormatException)
						{
						}
					}
				}
				return this.name;
			}
			set
			{
				throw new NotSupportedException();
			}
		}

		/// <summary>
		/// Gets or sets the declaration namespace.
		/// </summary>
		public string Namespace
		{
			get
			{
				return this.typeNamespace;
			}
			set
			{
				throw new NotSupportedException();
			}
		}

		/// <summary>
		/// Gets a collection containing the nested types.
		/// </summary>
		/// <remarks>If no nested types are defined, an empty collection is returned.</remarks>
		public ITypeDeclarationCollection NestedTypes
		{
			get
			{
				if (this.nestedTypes != null)
				{
					// As with Interfaces, the live collection is returned when present, and
					// otherwise a throwaway empty one.
					return this.nestedTypes;
				}
				else
				{
					return new TypeDeclarationCollection();
				}
			}
		}

		/// <summary>
		/// Gets or sets the type containing this member.
		/// </summary>
		public object Owner
		{
			get
			{
				// Top-level types report their module as owner, and nested types report their
				// declaring type.
				if (this.declaringType != null)
				{
					return this.declaringType;
				}
				else
				{
					return this.module;
				}
			}
			set
			{
				throw new NotSupportedException();
			}
		}

		/// <summary>
		/// Gets or sets the declaration properties.
		/// </summary>
		/// <remarks>If no properties are defined, an empty collection is returned.</remarks>
		public IPropertyDeclarationCollection Properties
		{
			get
			{
				return new MetadataTypeDeclaration.PropertyDeclarationCollection2(this.properties != null ? this.properties : new IPropertyDeclaration[0]);
			}
		}

		/// <summary>
		/// Gets or sets the declaration has <c>RuntimeSpecialName</c> or not.
		/// </summary>
		public bool RuntimeSpecialName
		{
			get
			{
				return (this.flags & 0x0800) != 0;
			}
			set
			{
				throw new NotSupportedException();
			}
		}

		/// <summary>
		/// Gets or sets the declaration is sealed or not.
		/// </summary>
		public bool Sealed
		{
			get
			{
				return (this.flags & 0x0100) != 0;
			}
			set
			{
				throw new NotSupportedException();
			}
		}

		/// <summary>
		/// Gets or sets the declaration has <c>SpecialName</c> or not.
		/// </summary>
		public bool SpecialName
		{
			get
			{
				return (this.flags & 0x00000400) != 0;
			}
			set
			{
				throw new NotSupportedException();
			}
		}

		/// <summary>
		/// Gets the metadata table index.
		/// </summary>
		public int Token
		{
			get
			{
				return this.token;
			}
		}

		/// <summary>
		/// Gets or sets the declaration is a value type or not.
		/// </summary>
		public bool ValueType
		{
			get
			{
				// A type is a value type when its base is the non-generic System.ValueType or
				// System.Enum. System.Enum itself derives from System.ValueType but is excluded,
				// since it is a class.
				ITypeReference type = this.BaseType;
				if (type != null)
				{
					if (type.Name == "ValueType" || type.Name == "Enum")
					{
						if (type.Namespace == "System" && type.GenericArguments.Count == 0)
						{
							if (this.Name == "Enum" && this.Namespace == "System" && this.GenericArguments.Count == 0)
							{
								return false;
							}

							return true;
						}
					}
				}
				return false;
			}
			set
			{
				// ignore set mothod
			}
		}

		/// <summary>
		/// Gets or sets the type visibility.
		/// </summary>
		public TypeVisibility Visibility
		{
			get
			{
				// The low three flag bits hold the visibility value and are cast directly to
				// TypeVisibility.
				return (TypeVisibility)(this.flags & 0x7);
			}
			set
			{
				throw new NotSupportedException();
			}
		}

		/// <summary>
		/// Fixed-size wrapper over the member array. Mutating members throw NotSupportedException,
		/// and indexing past Count throws like the underlying array.
		/// </summary>
		internal class EventDeclarationCollection2 : IEventDeclarationCollection, System.Collections.ICollection, System.Collections.IEnumerable
		{
			private IEventDeclaration[] queue;
			public EventDeclarationCollection2(IEventDeclaration[] queue)
			{
				this.queue = queue;
			}

			public void Add(IEventDeclaration value)
			{
				throw new NotSupportedException();
			}

			public void AddRange(System.Collections.ICollection collection)
			{
				throw new NotSupportedException();
			}

			public void Clear()
			{
				throw new NotSupportedException();
			}

			public bool Contains(IEventDeclaration value)
			{
				throw new NotSupportedException();
			}

			public void CopyTo(Array array, int index)
			{
				this.queue.CopyTo(array, index);
			}

			public System.Collections.IEnumerator GetEnumerator()
			{
				return this.queue.GetEnumerator();
			}

			public int IndexOf(IEventDeclaration value)
			{
				throw new NotSupportedException();
			}

			public void Insert(int index, IEventDeclaration value)
			{
				throw new NotSupportedException();
			}

			public void Remove(IEventDeclaration value)
			{
				throw new NotSupportedException();
			}

			public void RemoveAt(int index)
			{
				throw new NotSupportedException();
			}

			public int Count
			{
				get
				{
					return this.queue.Length;
				}
			}

			public bool IsSynchronized
			{
				get
				{
					return this.queue.IsSynchronized;
				}
			}

			public IEventDeclaration this[int index]
			{
				get
				{
					return this.queue[index];
				}
				set
				{
					throw new NotSupportedException();
				}
			}

			public object SyncRoot
			{
				get
				{
					return this.queue.SyncRoot;
				}
			}
		}

		internal class FieldDeclarationCollection2 : IFieldDeclarationCollection, System.Collections.ICollection, System.Collections.IEnumerable
		{
			private IFieldDeclaration[] queue;
			public FieldDeclarationCollection2(IFieldDeclaration[] queue)
			{
				this.queue = queue;
			}

			public void Add(IFieldDeclaration value)
			{
				throw new NotSupportedException();
			}

			public void AddRange(System.Collections.ICollection collection)
			{
				throw new NotSupportedException();
			}

			public void Clear()
			{
				throw new NotSupportedException();
			}

			public bool Contains(IFieldDeclaration value)
			{
				throw new NotSupportedException();
			}

			public void CopyTo(Array array, int index)
			{
				this.queue.CopyTo(array, index);
			}

			public System.Collections.IEnumerator GetEnumerator()
			{
				return this.queue.GetEnumerator();
			}

			public int IndexOf(IFieldDeclaration value)
			{
				throw new NotSupportedException();
			}

			public void Insert(int index, IFieldDeclaration value)
			{
				throw new NotSupportedException();
			}

			public void Remove(IFieldDeclaration value)
			{
				throw new NotSupportedException();
			}

			public void RemoveAt(int index)
			{
				throw new NotSupportedException();
			}

			public int Count
			{
				get
				{
					return this.queue.Length;
				}
			}

			public bool IsSynchronized
			{
				get
				{
					return this.queue.IsSynchronized;
				}
			}

			public IFieldDeclaration this[int index]
			{
				get
				{
					return this.queue[index];
				}
				set
				{
					throw new NotSupportedException();
				}
			}

			public object SyncRoot
			{
				get
				{
					return this.queue.SyncRoot;
				}
			}
		}

		internal class MethodDeclarationCollection2 : IMethodDeclarationCollection, System.Collections.ICollection, System.Collections.IEnumerable
		{
			private IMethodDeclaration[] queue;
			public MethodDeclarationCollection2(IMethodDeclaration[] queue)
			{
				this.queue = queue;
			}

			public void Add(IMethodDeclaration value)
			{
				throw new NotSupportedException();
			}

			public void AddRange(System.Collections.ICollection collection)
			{
				throw new NotSupportedException();
			}

			public void Clear()
			{
				throw new NotSupportedException();
			}

			/// <summary>
			/// Unlike the other wrappers, methods support lookup through Array.IndexOf, which uses
			/// each element's Equals.
			/// </summary>
			public bool Contains(IMethodDeclaration value)
			{
				return System.Array.IndexOf<IMethodDeclaration>(this.queue, value, 0, this.queue.Length) != -1;
			}

			public void CopyTo(Array array, int index)
			{
				this.queue.CopyTo(array, index);
			}

			public System.Collections.IEnumerator GetEnumerator()
			{
				return this.queue.GetEnumerator();
			}

			public int IndexOf(IMethodDeclaration value)
			{
				return System.Array.IndexOf<IMethodDeclaration>(this.queue, value, 0, this.queue.Length);
			}

			public void Insert(int index, IMethodDeclaration value)
			{
				throw new NotSupportedException();
			}

			public void Remove(IMethodDeclaration value)
			{
				throw new NotSupportedException();
			}

			public void RemoveAt(int index)
			{
				throw new NotSupportedException();
			}

			public int Count
			{
				get
				{
					return this.queue.Length;
				}
			}

			public bool IsSynchronized
			{
				get
				{
					return this.queue.IsSynchronized;
				}
			}

			public IMethodDeclaration this[int index]
			{
				get
				{
					return this.queue[index];
				}
				set
				{
					throw new NotSupportedException();
				}
			}

			public object SyncRoot
			{
				get
				{
					return this.queue.SyncRoot;
				}
			}
		}

		internal class PropertyDeclarationCollection2 : IPropertyDeclarationCollection, System.Collections.ICollection, System.Collections.IEnumerable
		{
			private IPropertyDeclaration[] queue;
			public PropertyDeclarationCollection2(IPropertyDeclaration[] queue)
			{
				this.queue = queue;
			}

			public void Add(IPropertyDeclaration value)
			{
				throw new NotSupportedException();
			}

			public void AddRange(System.Collections.ICollection collection)
			{
				throw new NotSupportedException();
			}

			public void Clear()
			{
				throw new NotSupportedException();
			}

			public bool Contains(IPropertyDeclaration value)
			{
				throw new NotSupportedException();
			}

			public void CopyTo(Array array, int index)
			{
				this.queue.CopyTo(array, index);
			}

			public System.Collections.IEnumerator GetEnumerator()
			{
				return this.queue.GetEnumerator();
			}

			public int IndexOf(IPropertyDeclaration value)
			{
				throw new NotSupportedException();
			}

			public void Insert(int index, IPropertyDeclaration value)
			{
				throw new NotSupportedException();
			}

			public void Remove(IPropertyDeclaration value)
			{
				throw new NotSupportedException();
			}

			public void RemoveAt(int index)
			{
				throw new NotSupportedException();
			}

			public int Count
			{
				get
				{
					return this.queue.Length;
				}
			}

			public bool IsSynchronized
			{
				get
				{
					return this.queue.IsSynchronized;
				}
			}

			public IPropertyDeclaration this[int index]
			{
				get
				{
					return this.queue[index];
				}
				set
				{
					throw new NotSupportedException();
				}
			}

			public object SyncRoot
			{
				get
				{
					return this.queue.SyncRoot;
				}
			}
		}
	}
}
