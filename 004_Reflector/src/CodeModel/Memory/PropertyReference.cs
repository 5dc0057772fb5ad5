/*
 * Describes a property by its declaring type, name, type and index parameters, with no link to a
 * declaration until Resolve is called. Resolve passes each candidate in the resolved type's
 * Properties to the same test that Equals uses, so any declaration it returns is one this
 * reference equals.
 */
using System;
using Reflector.Comparison;

namespace Reflector.CodeModel.Memory
{
    /// <summary>
    /// A property named by declaring type, name, type and index parameters. Equality and order go
    /// through TypeEquivalence; Resolve finds the matching property in the resolved declaring
    /// type.
    /// </summary>
    public class PropertyReference : IPropertyReference
    {
        private IType declaringType;
        private string name;
        private IType propertyType;
        private IPropertyReference genericProperty;
        private IParameterDeclarationCollection parameters;

        public int CompareTo(object obj)
        {
            IPropertyReference reference = obj as IPropertyReference;
            if (reference == null)
            {
                // Unlike PointerType and TypeDeclaration, which return -1, a non-property argument
                // throws NotSupportedException here, so a list mixing kinds cannot be sorted.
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
            // Hashes the name only, so Name must be set before hashing; references that differ
            // only in type or parameters fall into the same bucket.
            return this.name.GetHashCode();
        }

        public IPropertyDeclaration Resolve()
        {
            // Only a declaring type that is an ITypeReference can resolve; any other IType, or a
            // reference whose Resolve returns null, ends in null.
            ITypeReference typeReference = this.declaringType as ITypeReference;
            ITypeDeclaration type = (typeReference != null) ? typeReference.Resolve() : null;
            if (type != null)
            {
                foreach (IPropertyDeclaration property in type.Properties)
                {
                    // The first equal declaration wins; later duplicates are never returned.
                    if (TypeEquivalence.ArePropertyReferencesEqual(this, property))
                    {
                        return property;
                    }
                }
            }
            return null;
        }

        public override string ToString()
        {
            return this.name;
        }

        public IType DeclaringType
        {
            get { return this.declaringType; }
            set { this.declaringType = value; }
        }

        public IPropertyReference GenericProperty
        {
            get { return this.genericProperty; }
            set { this.genericProperty = value; }
        }

        public string Name
        {
            get { return this.name; }
            set { this.name = value; }
        }

        public IParameterDeclarationCollection Parameters
        {
            get
            {
                // Created on first read and has no setter, so callers add parameters to the
                // returned collection in place.
                if (this.parameters == null)
                {
                    this.parameters = new ParameterDeclarationCollection();
                }
                return this.parameters;
            }
        }

        public IType PropertyType
        {
            get { return this.propertyType; }
            set { this.propertyType = value; }
        }
    }
}
