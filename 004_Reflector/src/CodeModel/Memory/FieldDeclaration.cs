/*
 * Holds an in-memory, mutable description of a field: its name, declaring type, field type,
 * initializer, documentation, custom attributes and a generic-field link. Its boolean modifiers
 * and its visibility are packed into a single ushort of flags. Equality and ordering are delegated
 * to TypeEquivalence, so a declaration can be matched against any IFieldReference, while hashing
 * uses only the name. Resolve returns the instance itself, since a declaration needs no further
 * lookup.
 */
using System.Collections;
using Reflector.Comparison;

namespace Reflector.CodeModel.Memory
{
    public class FieldDeclaration : IFieldDeclaration, IFieldReference, IMemberDeclaration, ICustomAttributeProvider, IDocumentationProvider, IMemberReference, System.IComparable
    {
        private ICustomAttributeCollection attributes;
        private IType declaringType;
        private string name;
        private IType fieldType;
        private IExpression initializer;
        /// <summary>
        /// Bit layout used by the properties below: the low three bits (mask 7) hold Visibility,
        /// and 16, 32, 64, 512 and 1024 each hold one boolean. Example: starting from 0, setting
        /// Static gives 16, then setting ReadOnly gives 48, then clearing Static leaves 32.
        /// </summary>
        private ushort flags;
        private string documentation;
        private IFieldReference genericField;
        /// <summary>
        /// Created for each instance and replaceable through ConstructionIlOffset, whose setter
        /// accepts any value, including null.
        /// </summary>
        private Hashtable m_constructionOffset = new Hashtable();

        public int CompareTo(object obj) {
            IFieldReference fr = obj as IFieldReference;
            if (fr == null) {
                // Objects that are not field references, null included, cannot be ordered against
                // a field, so this raises NotSupportedException instead of returning a sign.
                throw new System.NotSupportedException();
            }
            return TypeEquivalence.CompareFieldReferences(this, fr);
        }

        public override bool Equals(object obj) {
            if (obj == this) {
                return true;
            }
            IFieldReference reference1 = obj as IFieldReference;
            return ((reference1 != null) && TypeEquivalence.AreFieldReferencesEqual(this, reference1));
        }

        public override int GetHashCode()
        {
            // Only the name feeds the hash, so fields that TypeEquivalence treats as equal must
            // share a name for hashing to stay consistent. A null Name throws here.
            return this.Name.GetHashCode();
        }

        public IFieldDeclaration Resolve() {
            return this;
        }

        public override string ToString(){
            return Name;
        }

        public ICustomAttributeCollection Attributes {
            get {
                // The collection is created on first access, so fields without attributes never
                // allocate one, and callers always receive a non-null collection.
                if (attributes == null) {
                    attributes = new CustomAttributeCollection();
                }
                return attributes;
            }
        }


        public Hashtable ConstructionIlOffset
        {
            get{return this.m_constructionOffset;}
            set{this.m_constructionOffset = value;}
        }


        public IType DeclaringType {
            get {
                return declaringType;
            }
            set {
                declaringType = value;
            }
        }


        public string Documentation {
            get {
                return documentation;
            }
            set {
                documentation = value;
            }
        }


        public IType FieldType {
            get {
                return fieldType;
            }
            set {
                fieldType = value;
            }
        }


        public IFieldReference GenericField {
            get {
                return genericField;
            }
            set {
                genericField = value;
            }
        }


        public IExpression Initializer {
            get {
                return initializer;
            }
            set {
                initializer = value;
            }
        }


        public bool Literal {
            get {
                return 0 != (flags & 64);
            }
            set {
                // Each boolean setter clears its own bit with the inverted mask and ORs it back
                // only when value is true, leaving every other bit unchanged.
                flags = (ushort) ((flags & ~64) | (value ? 64 : 0));
            }
        }


        public string Name {
            get {
                return name;
            }
            set {
                name = value;
            }
        }


        public bool ReadOnly {
            get {
                return 0 != (flags & 32);
            }
            set {
                flags = (ushort) ((flags & ~32) | (value ? 32 : 0));
            }
        }


        public bool RuntimeSpecialName {
            get {
                return 0 != (flags & 1024);
            }
            set
            {
                flags = (ushort) ((flags & ~1024) | (value ? 1024 : 0));
            }
        }


        public bool SpecialName {
            get {
                return 0 != (flags & 512);
            }
            set {
                flags = (ushort) ((flags & ~512) | (value ? 512 : 0));
            }
        }


        public bool Static {
            get {
                return 0 != (flags & 16);
            }
            set {
                flags = (ushort) ((flags & ~16) | (value ? 16 : 0));
            }
        }


        public FieldVisibility Visibility {
            get {
                return (FieldVisibility)(flags & 7);
            }
            set {
                // Only the low three bits are cleared, so value is expected to lie between 0 and
                // 7, and a larger value would also set bits read by Static, ReadOnly or Literal.
                // Example: flags 16 with a value of 3 gives 19, after which Visibility reads back
                // 3 and Static stays true.
                flags = (ushort) ((flags & ~7) | (int)value);
            }
        }
    }
}
