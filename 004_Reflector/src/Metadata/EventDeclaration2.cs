/*
 * Models one event row from an assembly's metadata, holding only raw values (flags, a string-heap
 * index and a type token) and resolving the name and event type through the declaring type's
 * module on every read. After construction, the add, remove and invoke accessors are filled in
 * through the internal setters or the public properties. Custom attributes arrive through
 * AddAttribute, which runs when the module loads member attributes. Ordering and equality are both
 * delegated to ReferenceComparer.
 */
using System;
using System.Text;
using Reflector.CodeModel;

namespace Reflector.Metadata
{
	class EventDeclaration2 : IEventDeclaration, IComparable
	{
		public EventDeclaration2(MetadataTypeDeclaration declaringType, ushort flags, int nameIndex, int typeToken)
		{
			m_DeclaringType = declaringType;
			m_Flags = flags;
			m_NameIndex = nameIndex;
			m_TypeToken = typeToken;
			m_AddMethod = null;
			m_RemoveMethod = null;
			m_InvokeMethod = null;
		}
	
		#region IComparable Members

		/// <summary>
		/// Any argument that is not an IEventReference, including null, throws
		/// NotSupportedException instead of being ordered.
		/// </summary>
		public int CompareTo(object obj)
		{
			IEventReference event2 = obj as IEventReference;
			if (event2 == null)
			{
				throw new NotSupportedException();
			}
			return ReferenceComparer.CompareEventReferences(this, event2);
		}

		#endregion
	
		#region ICustomAttributeProvider Members

		public ICustomAttributeCollection Attributes
		{
			get 
			{
				// Loading the module's member attributes is what calls AddAttribute on this event,
				// so it has to run before m_Attributes is checked; otherwise an event whose
				// attributes were not yet loaded would report none.
				m_DeclaringType.GetModule().LoadMemberAttributes();
				if (m_Attributes == null)
				{
					return CustomAttributeCollection2.CreateEmpty();
				}
				return new CustomAttributeCollection2(m_Attributes);
			}
		}

		/// <summary>
		/// Grows the array by exactly one slot per call, copying the old contents each time. The
		/// first call creates a one-element array.
		/// </summary>
		internal void AddAttribute(ICustomAttribute attribute)
		{
			ICustomAttribute[] oldAttributes;
			if (m_Attributes == null)
			{
				m_Attributes = new ICustomAttribute[] { attribute };
				return;
			}
			oldAttributes = m_Attributes;
			m_Attributes = new ICustomAttribute[oldAttributes.Length + 1];
			oldAttributes.CopyTo(m_Attributes, 0);
			this.m_Attributes[oldAttributes.Length] = attribute;
		}

		#endregion

		internal void SetAddMethod(IMethodReference method)
		{
			m_AddMethod = method;
		}

		internal void SetRemoveMethod(IMethodReference method)
		{
			m_RemoveMethod = method;
		}

		internal void SetInvokeMethod(IMethodReference method)
		{
			m_InvokeMethod = method;
		}

		#region IMemberDeclaration Members

		public IType DeclaringType
		{
			get { return m_DeclaringType; }
			set { throw new NotSupportedException(); }
		}

		#endregion

		#region IDocumentationProvider Members

		public string Documentation
		{
			get { return m_DeclaringType.GetModule().FormatObject(this); }
			set { throw new NotSupportedException(); }
		}

		#endregion

		#region IMemberReference Members

		public ITypeReference EventType
		{
			// The token is resolved again on every read, in the context of the declaring type and
			// with no method context.
			get { return (ITypeReference) m_DeclaringType.GetModule().ResolveTypeToken(m_TypeToken, m_DeclaringType, null); }
			set { throw new NotSupportedException(); }
		}

		public IEventReference GenericEvent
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

		public string Name
		{
			get
			{
				// Looked up in the module's string table on every read; nothing is cached.
				return m_DeclaringType.GetModule().GetString(m_NameIndex);
			}
			set
			{
				throw new NotSupportedException();
			}
		}

		#endregion

		#region IEventReference Members

		public IMethodReference AddMethod
		{
			get { return m_AddMethod; }
			set { m_AddMethod = value; }
		}

		public IMethodReference InvokeMethod
		{
			get { return m_InvokeMethod; }
			set { m_InvokeMethod = value; }
		}

		public IMethodReference RemoveMethod
		{
			get { return m_RemoveMethod; }
			set { m_RemoveMethod = value; }
		}

		#endregion

		#region IEventDeclaration Members

		public bool RuntimeSpecialName
		{
			get
			{
				// Bit 1024 of the stored flags.
				return (this.m_Flags & 1024) != 0;
			}
			set
			{
				// 0xfbff clears only bit 1024, then the bit is re-added when value is true. For
				// example, flags 1536 set to false becomes 512.
				this.m_Flags = (ushort) ((this.m_Flags & 0xfbff) | (value ? 1024 : 0));
			}
		}

		public bool SpecialName
		{
			get
			{
				return (this.m_Flags & 512) != 0;
			}
			set
			{
				// 0xfdff clears only bit 512, leaving bit 1024 untouched. For example, flags 1536
				// set to false becomes 1024.
				this.m_Flags = (ushort) ((this.m_Flags & 0xfdff) | (value ? 512 : 0));
			}
		}
		#endregion

		#region IEventReference Members
		/// <summary>
		/// Resolves the current reference as a declaration.
		/// </summary>
		/// <returns>Returns the current event reference resolved as a
		/// declaration.</returns>
		public IEventDeclaration Resolve()
		{
			return this;
		}

		#endregion
	
		public override bool Equals(object obj)
		{
			if (this == obj) return true;
			IEventReference item = obj as IEventReference;
			// Same-instance matches short-circuit; otherwise any IEventReference is compared field
			// by field through ReferenceComparer.
			return (item != null) && ReferenceComparer.AreEventReferencesEqual(this, item);
		}
	
		public override int GetHashCode()
		{
			// Hashes by name alone, which costs a module string lookup on each call.
			return Name.GetHashCode();
		}
	
		public override string ToString()
		{
			// Produces the declaring type's text, a dot, then the event name.
			return this.DeclaringType.ToString() + '.' + this.Name;
		}
	
		private MetadataTypeDeclaration m_DeclaringType;
		private ushort m_Flags;
		private int m_NameIndex;
		private int m_TypeToken;
		private ICustomAttribute[] m_Attributes;
		private IMethodReference m_AddMethod;
		private IMethodReference m_RemoveMethod;
		private IMethodReference m_InvokeMethod;
	}
}
