/*
 * Holds one type's identity, flags and member lists as plain settable state, with no checks
 * between them. Because Resolve returns this, code written against type references can treat a
 * declaration as a reference that is already resolved. Name feeds the hash, so it must be set
 * before the object is hashed. ValueType is the one derived property, and it is recomputed from
 * BaseType on every read.
 */
using System;
using Reflector.Comparison;

namespace Reflector.CodeModel.Memory
{
    /// <summary>
    /// In-memory type declaration. It compares and orders like any type reference through
    /// TypeEquivalence, and resolves to itself. The member lists are created on first read and
    /// edited in place.
    /// </summary>
    public class TypeDeclaration : ITypeDeclaration
    {
        private string name;
        private string namespaceName;
        private object owner;
        private int token;
        private ITypeReference baseType;
        private TypeVisibility visibility;
        private bool isAbstract;
        private bool isInterface;
        private bool isSealed;
        private bool specialName;
        private bool runtimeSpecialName;
        private bool beforeFieldInit;
        private string documentation;
        /// <summary>
        /// These collection fields stay null until their property is first read, so they must be
        /// reached through the properties and never read directly.
        /// </summary>
        private ICustomAttributeCollection attributes;
        private ITypeCollection genericArguments;
        private ITypeReferenceCollection interfaces;
        private IMethodDeclarationCollection methods;
        private IFieldDeclarationCollection fields;
        private IPropertyDeclarationCollection properties;
        private IEventDeclarationCollection events;
        private ITypeDeclarationCollection nestedTypes;

        public int CompareTo(object obj)
        {
            if (object.ReferenceEquals(this, obj))
            {
                // Identity returns 0 at once, before the structural comparison runs.
                return 0;
            }
            ITypeReference type = obj as ITypeReference;
            // Anything that is not a type reference, including null, sorts after this declaration.
            return (type != null) ? TypeEquivalence.CompareTypeReferences(this, type) : -1;
        }

        public override bool Equals(object obj)
        {
            if (object.ReferenceEquals(this, obj))
            {
                return true;
            }
            IType type = obj as IType;
            return ((type != null) && TypeEquivalence.AreTypesEquivalent(this, type));
        }

        public override int GetHashCode()
        {
            // Hashes the name only: a null Name throws here, and types with the same name in
            // different namespaces share a bucket.
            return this.name.GetHashCode();
        }

        public ITypeDeclaration Resolve()
        {
            return this;
        }

        public override string ToString()
        {
            // Shares the static formatter on TypeReference instead of building the text here.
            return TypeReference.ToString(this);
        }

        public bool Abstract
        {
            get { return this.isAbstract; }
            set { this.isAbstract = value; }
        }

        public ICustomAttributeCollection Attributes
        {
            get
            {
                // Created lazily like the other member lists; simply reading the property
                // allocates an empty collection.
                if (this.attributes == null)
                {
                    this.attributes = new CustomAttributeCollection();
                }
                return this.attributes;
            }
        }

        public ITypeReference BaseType
        {
            get { return this.baseType; }
            // BaseType drives ValueType, so changing it can flip that result.
            set { this.baseType = value; }
        }

        public bool BeforeFieldInit
        {
            get { return this.beforeFieldInit; }
            set { this.beforeFieldInit = value; }
        }

        public string Documentation
        {
            get { return this.documentation; }
            set { this.documentation = value; }
        }

        public IEventDeclarationCollection Events
        {
            get
            {
                if (this.events == null)
                {
                    this.events = new EventDeclarationCollection();
                }
                return this.events;
            }
        }

        public IFieldDeclarationCollection Fields
        {
            get
            {
                if (this.fields == null)
                {
                    this.fields = new FieldDeclarationCollection();
                }
                return this.fields;
            }
        }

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
        /// A declaration is never an instance of another generic type.
        /// </summary>
        public ITypeReference GenericType
        {
            get { return null; }
            // Assigning throws NotSupportedException, so code that copies every settable property
            // from a type reference must skip this one.
            set { throw new NotSupportedException(); }
        }

        public bool Interface
        {
            get { return this.isInterface; }
            set { this.isInterface = value; }
        }

        public ITypeReferenceCollection Interfaces
        {
            get
            {
                if (this.interfaces == null)
                {
                    this.interfaces = new TypeReferenceCollection();
                }
                return this.interfaces;
            }
        }

        public IMethodDeclarationCollection Methods
        {
            get
            {
                if (this.methods == null)
                {
                    this.methods = new MethodDeclarationCollection();
                }
                return this.methods;
            }
        }

        public string Name
        {
            get { return this.name; }
            set { this.name = value; }
        }

        public string Namespace
        {
            get { return this.namespaceName; }
            set { this.namespaceName = value; }
        }

        public ITypeDeclarationCollection NestedTypes
        {
            get
            {
                if (this.nestedTypes == null)
                {
                    // Adding a type here does not set its Owner, so whoever builds the model must
                    // keep both links in step.
                    this.nestedTypes = new TypeDeclarationCollection();
                }
                return this.nestedTypes;
            }
        }

        /// <summary>
        /// The module for a top-level type, the declaring type for a nested one.
        /// </summary>
        public object Owner
        {
            get { return this.owner; }
            set { this.owner = value; }
        }

        public IPropertyDeclarationCollection Properties
        {
            get
            {
                if (this.properties == null)
                {
                    // PropertyReference.Resolve searches this list, so a property must be added
                    // here before references to it can resolve.
                    this.properties = new PropertyDeclarationCollection();
                }
                return this.properties;
            }
        }

        public bool RuntimeSpecialName
        {
            get { return this.runtimeSpecialName; }
            set { this.runtimeSpecialName = value; }
        }

        public bool Sealed
        {
            get { return this.isSealed; }
            set { this.isSealed = value; }
        }

        public bool SpecialName
        {
            get { return this.specialName; }
            set { this.specialName = value; }
        }

        public int Token
        {
            get { return this.token; }
            set { this.token = value; }
        }

        /// <summary>
        /// Derived from the base type: a direct subclass of System.ValueType or System.Enum is a
        /// value type, except System.Enum itself. Setting it has no effect.
        /// </summary>
        public bool ValueType
        {
            get
            {
                ITypeReference type = this.baseType;
                // Only the base type's Namespace and Name are checked, by exact string equality.
                // For example, a type named Point with base System.ValueType gives true, and Color
                // with base System.Enum gives true. A base of System.Object gives false, as does
                // no base type at all or a base named Other.ValueType.
                if ((type == null) || (type.Namespace != "System") || ((type.Name != "ValueType") && (type.Name != "Enum")))
                {
                    return false;
                }
                // Excludes System.Enum itself, whose base is System.ValueType but which is a
                // reference type.
                return !((this.name == "Enum") && (this.namespaceName == "System"));
            }
            set
            {
            }
        }

        public TypeVisibility Visibility
        {
            get { return this.visibility; }
            set { this.visibility = value; }
        }
    }
}
