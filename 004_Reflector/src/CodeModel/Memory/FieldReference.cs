/*
 * Names a field by declaring type, name and type, and finds its declaration on demand. Resolve
 * resolves the declaring type, then scans its fields for one that TypeEquivalence calls equal.
 * Nothing is cached, so each Resolve call repeats the lookup.
 */
using System;
using Reflector.Comparison;

namespace Reflector.CodeModel.Memory
{
    /// <summary>
    /// A field named by declaring type, name and type. Equality and order go through
    /// TypeEquivalence; Resolve finds the matching field in the resolved declaring type.
    /// </summary>
    public class FieldReference : IFieldReference
    {
        private IType declaringType;
        private string name;
        private IType fieldType;
        private IFieldReference genericField;

        public int CompareTo(object obj)
        {
            // A null or non-field object cannot be ordered and throws NotSupportedException.
            IFieldReference reference = obj as IFieldReference;
            if (reference == null)
            {
                throw new NotSupportedException();
            }
            return TypeEquivalence.CompareFieldReferences(this, reference);
        }

        public override bool Equals(object obj)
        {
            if (object.ReferenceEquals(this, obj))
            {
                return true;
            }
            IFieldReference reference = obj as IFieldReference;
            return ((reference != null) && TypeEquivalence.AreFieldReferencesEqual(this, reference));
        }

        public override int GetHashCode()
        {
            // Name must be non-null, or this throws NullReferenceException.
            return this.name.GetHashCode();
        }

        public IFieldDeclaration Resolve()
        {
            // A declaring type that is not an ITypeReference, or one whose Resolve returns null,
            // ends in a null result.
            ITypeReference typeReference = this.declaringType as ITypeReference;
            ITypeDeclaration type = (typeReference != null) ? typeReference.Resolve() : null;
            if (type != null)
            {
                // A linear scan returns the first matching field; with no match, the loop ends and
                // null is returned.
                foreach (IFieldDeclaration field in type.Fields)
                {
                    if (TypeEquivalence.AreFieldReferencesEqual(this, field))
                    {
                        return field;
                    }
                }
            }
            return null;
        }

        public override string ToString()
        {
            // Prints only the name, without the declaring type.
            return this.name;
        }

        public IType DeclaringType
        {
            get { return this.declaringType; }
            set { this.declaringType = value; }
        }

        public IType FieldType
        {
            get { return this.fieldType; }
            set { this.fieldType = value; }
        }

        public IFieldReference GenericField
        {
            get { return this.genericField; }
            set { this.genericField = value; }
        }

        public string Name
        {
            get { return this.name; }
            set { this.name = value; }
        }
    }
}
