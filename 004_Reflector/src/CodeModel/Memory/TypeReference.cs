/*
 * Stores a type's name, namespace, owner, value-type flag, token and optional generic type and
 * arguments as plain settable fields. Comparison, equality and resolution call into
 * TypeEquivalence. Hashing uses the name alone, and ToString appends the generic arguments when
 * there are any. The internal static ToString accepts any ITypeReference, not just this class.
 */
using System;
using System.Globalization;
using System.IO;
using Reflector.Comparison;

namespace Reflector.CodeModel.Memory
{
    /// <summary>
    /// A named type owned by an assembly, module or declaring type. Equality, order and resolution
    /// go through TypeEquivalence, so it matches any ITypeReference that names the same type.
    /// </summary>
    public class TypeReference : ITypeReference, IMetadataItem
    {
        private string name;
        private string namespaceName;
        private object owner;
        private bool valueType;
        private int token;
        private ITypeReference genericType;
        private ITypeCollection genericArguments;

        public int CompareTo(object obj)
        {
            if (object.ReferenceEquals(this, obj))
            {
                // Reference equality returns 0 without calling TypeEquivalence. A
                // non-ITypeReference, null included, yields -1.
                return 0;
            }
            ITypeReference type = obj as ITypeReference;
            return (type != null) ? TypeEquivalence.CompareTypeReferences(this, type) : -1;
        }

        public override bool Equals(object obj)
        {
            if (object.ReferenceEquals(this, obj))
            {
                return true;
            }
            // Accepts any IType, not only ITypeReference, and passes it on to TypeEquivalence.
            IType type = obj as IType;
            return ((type != null) && TypeEquivalence.AreTypesEquivalent(this, type));
        }

        public override int GetHashCode()
        {
            // Throws while Name is null. Types that share a name across namespaces collide here
            // and are separated by Equals.
            return this.name.GetHashCode();
        }

        public ITypeDeclaration Resolve()
        {
            return TypeEquivalence.ResolveTypeDeclaration(this);
        }

        public override string ToString()
        {
            return ToString(this);
        }

        /// <summary>
        /// The name, followed by the generic arguments in angle brackets when there are any.
        /// </summary>
        internal static string ToString(ITypeReference value)
        {
            ITypeCollection arguments = value.GenericArguments;
            if (arguments.Count == 0)
            {
                return value.Name;
            }
            using (StringWriter writer = new StringWriter(CultureInfo.InvariantCulture))
            {
                // Arguments are joined by a bare comma: Name "Dictionary" with arguments printing
                // as int and string gives Dictionary<int,string>. A null argument prints as ?.
                for (int i = 0; i < arguments.Count; i++)
                {
                    if (i != 0)
                    {
                        writer.Write(",");
                    }
                    writer.Write((arguments[i] != null) ? arguments[i].ToString() : "?");
                }
                return value.Name + "<" + writer.ToString() + ">";
            }
        }

        public ITypeCollection GenericArguments
        {
            get
            {
                // Created on first read, so a reference without generic arguments allocates no
                // list, yet the getter never returns null.
                if (this.genericArguments == null)
                {
                    this.genericArguments = new TypeCollection();
                }
                return this.genericArguments;
            }
        }

        public ITypeReference GenericType
        {
            get { return this.genericType; }
            set { this.genericType = value; }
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

        public object Owner
        {
            get { return this.owner; }
            set { this.owner = value; }
        }

        public int Token
        {
            get { return this.token; }
            set { this.token = value; }
        }

        public bool ValueType
        {
            get { return this.valueType; }
            set { this.valueType = value; }
        }
    }
}
