/*
 * Represents a generic type applied to concrete arguments, holding the generic type plus an
 * argument list that is created on first read. Name, Namespace, Owner and ValueType read through
 * genericType, so they and GetHashCode throw until GenericType is set. Equality goes to
 * TypeEquivalence and ordering to the static CompareTo. The internal static ToString renders the
 * generic name followed by its arguments. Resolve builds a fresh TypeInstanceDeclaration from the
 * same generic type and arguments.
 */
using System;
using System.Globalization;
using System.IO;
using Reflector.Comparison;

namespace Reflector.CodeModel.Memory
{
    /// <summary>
    /// A generic type with concrete arguments, such as List&lt;int&gt;. Name, namespace, owner and
    /// value-type flag come from GenericType and cannot be set here.
    /// </summary>
    public class TypeInstanceReference : ITypeReference
    {
        private ITypeReference genericType;
        private ITypeCollection genericArguments;

        public int CompareTo(object obj)
        {
            ITypeReference type = obj as ITypeReference;
            // Anything that is not an ITypeReference, null included, makes this instance sort
            // first.
            return (type != null) ? CompareTo(this, type) : -1;
        }

        public override bool Equals(object obj)
        {
            ITypeReference type = obj as ITypeReference;
            return ((type != null) && Equals(this, type));
        }

        public override int GetHashCode()
        {
            // Only the generic type's name is hashed, so List<int> and List<string> share a hash
            // code and are told apart by Equals.
            return this.Name.GetHashCode();
        }

        /// <summary>
        /// Builds the instance declaration, or returns null when the generic type cannot be
        /// resolved.
        /// </summary>
        public ITypeDeclaration Resolve()
        {
            // genericType.Resolve() serves only as an existence check, and its result is
            // discarded.
            if ((this.genericType == null) || (this.genericType.Resolve() == null))
            {
                return null;
            }
            // A new declaration is built on every call, so two calls return distinct objects.
            TypeInstanceDeclaration declaration = new TypeInstanceDeclaration();
            declaration.GenericType = this.genericType;
            // Reading GenericArguments creates an empty list if none exists yet, so AddRange
            // always receives a collection.
            declaration.GenericArguments.AddRange(this.GenericArguments);
            return declaration;
        }

        public override string ToString()
        {
            return ToString(this);
        }

        /// <summary>
        /// Orders a generic instance (p0) against any type reference: first by generic type, where
        /// a plain reference counts as its own generic type and sorts before its instances, then
        /// by argument count and by each argument.
        /// </summary>
        public static int CompareTo(ITypeReference p0, ITypeReference p1)
        {
            if (object.ReferenceEquals(p0, p1))
            {
                return 0;
            }
            // Comparing List<int> with a plain List reference, p0.GenericType compares 0 to p1, so
            // 1 is returned. A different plain type returns that comparison unchanged. p0 must
            // have a non-null GenericType.
            if (p1.GenericType == null)
            {
                int definition = p0.GenericType.CompareTo(p1);
                return (definition != 0) ? definition : 1;
            }
            int result = p0.GenericType.CompareTo(p1.GenericType);
            if (result != 0)
            {
                return result;
            }
            ITypeCollection arguments0 = p0.GenericArguments;
            ITypeCollection arguments1 = p1.GenericArguments;
            // Argument count decides first, so two arguments sort after one. Only when the counts
            // are equal are arguments compared pairwise, and the loop stops at the first nonzero
            // result.
            result = arguments0.Count.CompareTo(arguments1.Count);
            for (int i = 0; (result == 0) && (i < arguments0.Count); i++)
            {
                result = arguments0[i].CompareTo(arguments1[i]);
            }
            return result;
        }

        public static bool Equals(ITypeReference p0, ITypeReference p1)
        {
            return object.ReferenceEquals(p0, p1) || TypeEquivalence.AreTypeReferencesEqual(p0, p1);
        }

        internal static string ToString(ITypeReference value)
        {
            using (StringWriter writer = new StringWriter(CultureInfo.InvariantCulture))
            {
                writer.Write(value.GenericType.Name);
                ITypeCollection arguments = value.GenericArguments;
                if (arguments.Count > 0)
                {
                    writer.Write("<");
                    for (int i = 0; i < arguments.Count; i++)
                    {
                        if (i != 0)
                        {
                            writer.Write(", ");
                        }
                        // A null argument prints as "?", so List with a missing argument shows as
                        // List<?>. Several arguments are separated by ", ".
                        writer.Write((arguments[i] != null) ? arguments[i].ToString() : "?");
                    }
                    writer.Write(">");
                }
                return writer.ToString();
            }
        }

        public ITypeCollection GenericArguments
        {
            get
            {
                // Created on first read, so callers never get null.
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
            get { return this.genericType.Name; }
            // Assigning any of these four throws NotSupportedException. Changing GenericType is
            // the only way to change what they return.
            set { throw new NotSupportedException(); }
        }

        public string Namespace
        {
            get { return this.genericType.Namespace; }
            set { throw new NotSupportedException(); }
        }

        public object Owner
        {
            get { return this.genericType.Owner; }
            set { throw new NotSupportedException(); }
        }

        public bool ValueType
        {
            get { return this.genericType.ValueType; }
            set { throw new NotSupportedException(); }
        }
    }
}
