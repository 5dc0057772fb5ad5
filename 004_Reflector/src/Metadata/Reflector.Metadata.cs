/*
 * Models type references read from metadata, plus the small collections and section table that
 * support them. TypeReference2 keeps name, namespace, owner and token, and packs its generic
 * argument count and value-type state into one flags word. Anything beyond that count, such as the
 * arguments themselves, comes from resolving to the declaration, which is cached only weakly. Its
 * GenericArgumentList answers Count from the flags and forwards every other read to the resolved
 * declaration. TypeArrayCollection wraps a possibly null array as a fixed-size type list, and
 * SectionCollection maps relative virtual addresses to file offsets across sections read from a
 * binary stream.
 */
namespace Reflector.Metadata {
    internal class TypeReference2 : Reflector.CodeModel.ITypeReference, Reflector.CodeModel.IGenericArgumentProvider, Reflector.CodeModel.IMetadataItem, Reflector.CodeModel.IType, System.IComparable {
        /// <summary>
        /// Held weakly so the cached declaration can still be collected; Resolve resolves again
        /// once the target is gone.
        /// </summary>
        private System.WeakReference resolvedDeclaration;
        private object owner;
        private string name;
        private string namespaceName;
        /// <summary>
        /// Bits 0-29 hold the generic argument count (GenericArguments masks with 0x3FFFFFFF), bit
        /// 30 marks a value type and bit 31 records that ValueType has been set.
        /// </summary>
        private uint flags;
        private int token;
        /// <summary>
        /// Leaves every field unset; Initialize must run before name-based members such as
        /// GetHashCode or ToString are used.
        /// </summary>
        public TypeReference2() {
        }
        public TypeReference2(object owner, string namespaceName, string name) {
            Initialize(owner, namespaceName, name, -1);
        }
        public TypeReference2(object owner, string namespaceName, string name, bool valueType) {
            Initialize(owner, namespaceName, name, -1);
            // ValueType is set after Initialize so that Initialize's owner fallback, which runs
            // only while flags is zero, can still apply.
            ValueType = valueType;
        }
        /// <summary>
        /// The same instance gives 0 and another ITypeReference is ordered by ReferenceComparer.
        /// Anything else, including null, makes this instance sort first (-1).
        /// </summary>
        public int CompareTo(object obj) {
            if (object.ReferenceEquals(this, obj)) {
                return 0;
            }
            Reflector.CodeModel.ITypeReference other = obj as Reflector.CodeModel.ITypeReference;
            if (other != null) {
                return ReferenceComparer.CompareTypeReferences(this, other);
            }
            return -1;
        }
        public override bool Equals(object obj) {
            if (object.ReferenceEquals(this, obj)) {
                return true;
            }
            Reflector.CodeModel.IType other = obj as Reflector.CodeModel.IType;
            return other != null && ReferenceComparer.AreTypesEqual(this, other);
        }
        /// <summary>
        /// Hashes only the name, so references with the same name in different namespaces or owners
        /// share a hash code.
        /// </summary>
        public override int GetHashCode() {
            return Name.GetHashCode();
        }
        /// <summary>
        /// Can reinitialize an existing instance: it keeps the two value-type bits, clears the old
        /// count, then derives the count from a name suffix. For "Dictionary`2", the backtick sits
        /// at index 10, "2" parses, flags gains 2 and the name becomes "Dictionary". A name without
        /// "`" falls back to its last "!".
        /// </summary>
        internal void Initialize(object owner, string namespaceName, string name, int token) {
            this.owner = owner;
            flags &= 3221225472u;
            this.name = name;
            this.namespaceName = namespaceName;
            this.token = token;
            int separatorIndex = this.name.LastIndexOf('`');
            if (separatorIndex == -1) {
                separatorIndex = this.name.LastIndexOf('!');
            }
            if (separatorIndex != -1) {
                try {
                    // Only FormatException is caught: a non-numeric suffix such as "A`b" keeps the
                    // full name and adds no count.
                    flags |= uint.Parse(name.Substring(separatorIndex + 1), System.Globalization.CultureInfo.InvariantCulture);
                    this.name = name.Substring(0, separatorIndex);
                } catch (System.FormatException) {
                }
            }
            // With no parsed count and no value-type bits, the count is inherited from an owner
            // that is itself a type reference; an owner with two generic arguments gives 2.
            if (flags == 0u) {
                Reflector.CodeModel.ITypeReference ownerType = owner as Reflector.CodeModel.ITypeReference;
                if (ownerType != null) {
                    flags |= (uint)ownerType.GenericArguments.Count;
                }
            }
        }
        internal void AddCustomAttribute(Reflector.CodeModel.ICustomAttribute attribute) {
        }
        /// <summary>
        /// A failed resolution returns null without caching, so every later call tries again; a
        /// success stays cached in the weak reference until it is collected.
        /// </summary>
        public Reflector.CodeModel.ITypeDeclaration Resolve() {
            if (resolvedDeclaration == null || !resolvedDeclaration.IsAlive) {
                object declaration = ReferenceComparer.ResolveTypeReference(this);
                if (declaration == null) {
                    return null;
                }
                resolvedDeclaration = new System.WeakReference(declaration);
            }
            return (Reflector.CodeModel.ITypeDeclaration)resolvedDeclaration.Target;
        }
        /// <summary>
        /// With no generic arguments this returns the bare name. Otherwise it appends the arguments
        /// read through the declaration, printing "?" for each one that is unavailable; an
        /// unresolvable "Dictionary" with count 2 gives "Dictionary&lt;?,?&gt;".
        /// </summary>
        public override string ToString() {
            Reflector.CodeModel.ITypeCollection genericArguments = GenericArguments;
            if (genericArguments.Count == 0) {
                return Name;
            }
            using (System.IO.StringWriter writer = new System.IO.StringWriter(System.Globalization.CultureInfo.InvariantCulture)) {
                for (int index = 0; index < genericArguments.Count; index++) {
                    if (index != 0) {
                        writer.Write(",");
                    }
                    Reflector.CodeModel.IType argument = genericArguments[index];
                    writer.Write(argument != null ? argument.ToString() : "?");
                }
                return Name + "<" + writer.ToString() + ">";
            }
        }
        /// <summary>
        /// Builds a new list view on each call, sized from the low 30 bits of flags without
        /// resolving anything.
        /// </summary>
        public Reflector.CodeModel.ITypeCollection GenericArguments {
            get {
                return new TypeReference2.GenericArgumentList(this, (int)flags & 1073741823);
            }
        }
        /// <summary>
        /// Always null. This setter, like the setters of Name, Namespace and Owner, throws
        /// NotSupportedException, so those values can change only through Initialize.
        /// </summary>
        public Reflector.CodeModel.ITypeReference GenericType {
            get {
                return null;
            }
            set {
                throw new System.NotSupportedException();
            }
        }
        public string Name {
            get {
                return name;
            }
            set {
                throw new System.NotSupportedException();
            }
        }
        public string Namespace {
            get {
                return namespaceName;
            }
            set {
                throw new System.NotSupportedException();
            }
        }
        public object Owner {
            get {
                return owner;
            }
            set {
                throw new System.NotSupportedException();
            }
        }
        public int Token {
            get {
                return token;
            }
        }
        /// <summary>
        /// Reports false until a value has been set (bit 31), then returns the stored bit 30.
        /// </summary>
        public bool ValueType {
            get {
                if ((flags & 2147483648u) == 0u) {
                    return false;
                }
                return (flags & 1073741824u) != 0u;
            }
            // Clears both value-type bits while keeping the count, sets bit 30 only for true, and
            // always sets bit 31.
            set {
                flags &= 1073741823u;
                if (value) {
                    flags |= 1073741824u;
                }
                flags |= 2147483648u;
            }
        }
        /// <summary>
        /// Fixed-size view whose Count comes from the flags. Every mutating member throws
        /// NotSupportedException, and every read other than Count goes to the resolved declaration.
        /// </summary>
        internal class GenericArgumentList : Reflector.CodeModel.ITypeCollection, System.Collections.ICollection, System.Collections.IEnumerable {
            private int count;
            private Reflector.CodeModel.ITypeReference typeReference;
            public GenericArgumentList(Reflector.CodeModel.ITypeReference typeReference, int count) {
                this.count = count;
                this.typeReference = typeReference;
            }
            public void Add(Reflector.CodeModel.IType value) {
                throw new System.NotSupportedException();
            }
            public void AddRange(System.Collections.ICollection value) {
                throw new System.NotSupportedException();
            }
            public void Clear() {
                throw new System.NotSupportedException();
            }
            public bool Contains(Reflector.CodeModel.IType value) {
                return typeReference.Resolve().GenericArguments.Contains(value);
            }
            public void CopyTo(System.Array array, int index) {
                // Skipping the copy for an empty list avoids resolving the declaration at all.
                if (Count != 0) {
                    typeReference.Resolve().GenericArguments.CopyTo(array, index);
                }
            }
            public System.Collections.IEnumerator GetEnumerator() {
                return typeReference.Resolve().GenericArguments.GetEnumerator();
            }
            public int IndexOf(Reflector.CodeModel.IType value) {
                return typeReference.Resolve().GenericArguments.IndexOf(value);
            }
            public void Insert(int index, Reflector.CodeModel.IType value) {
                throw new System.NotSupportedException();
            }
            public void Remove(Reflector.CodeModel.IType value) {
                throw new System.NotSupportedException();
            }
            public void RemoveAt(int index) {
                throw new System.NotSupportedException();
            }
            public int Count {
                get {
                    return count;
                }
            }
            public bool IsSynchronized {
                get {
                    return false;
                }
            }
            public Reflector.CodeModel.IType this[int index] {
                get {
                    // Returns null when the declaration cannot be resolved, which ToString prints
                    // as "?".
                    Reflector.CodeModel.ITypeDeclaration declaration = typeReference.Resolve();
                    if (declaration != null) {
                        return declaration.GenericArguments[index];
                    }
                    return null;
                }
                set {
                    throw new System.NotSupportedException();
                }
            }
            public object SyncRoot {
                get {
                    return this;
                }
            }
        }
    }
    /// <summary>
    /// Adapter over an array that treats a null array as empty: Count is 0, Contains is false,
    /// IndexOf is -1, the enumerator is empty and SyncRoot is null.
    /// </summary>
    internal class TypeArrayCollection : Reflector.CodeModel.ITypeCollection, System.Collections.ICollection, System.Collections.IEnumerable {
        private Reflector.CodeModel.IType[] types;
        public TypeArrayCollection(Reflector.CodeModel.IType[] types) {
            // The array reference is stored, not copied, so the indexer setter writes into the
            // caller's array.
            this.types = types;
        }
        public void Add(Reflector.CodeModel.IType value) {
            throw new System.NotSupportedException();
        }
        public void AddRange(System.Collections.ICollection value) {
            throw new System.NotSupportedException();
        }
        public void Clear() {
            throw new System.NotSupportedException();
        }
        public bool Contains(Reflector.CodeModel.IType value) {
            if (types == null) {
                return false;
            }
            return System.Array.IndexOf<Reflector.CodeModel.IType>(types, value, 0, types.Length) != -1;
        }
        public void CopyTo(System.Array array, int index) {
            if (types != null) {
                types.CopyTo(array, index);
            }
        }
        public System.Collections.IEnumerator GetEnumerator() {
            if (types == null) {
                return EmptyEnumerator.GetInstance();
            }
            return types.GetEnumerator();
        }
        public int IndexOf(Reflector.CodeModel.IType value) {
            if (types == null) {
                return -1;
            }
            return System.Array.IndexOf<Reflector.CodeModel.IType>(types, value, 0, types.Length);
        }
        public void Insert(int index, Reflector.CodeModel.IType value) {
            throw new System.NotSupportedException();
        }
        /// <summary>
        /// Returns the one shared instance built over a null array, so no empty collection is
        /// allocated per call.
        /// </summary>
        public static Reflector.CodeModel.ITypeCollection GetEmpty() {
            return emptyCollection;
        }
        public void Remove(Reflector.CodeModel.IType value) {
            throw new System.NotSupportedException();
        }
        public void RemoveAt(int index) {
            throw new System.NotSupportedException();
        }
        public int Count {
            get {
                if (types == null) {
                    return 0;
                }
                return types.Length;
            }
        }
        public bool IsSynchronized {
            get {
                return types != null && types.IsSynchronized;
            }
        }
        public Reflector.CodeModel.IType this[int index] {
            get {
                return types[index];
            }
            set {
                types[index] = value;
            }
        }
        public object SyncRoot {
            get {
                if (types != null) {
                    return types.SyncRoot;
                }
                return null;
            }
        }
        private static readonly Reflector.CodeModel.ITypeCollection emptyCollection = new TypeArrayCollection(null);
    }
    internal sealed class SectionCollection {
        private Section[] sections;
        public SectionCollection() {
            sections = new Section[0];
        }
        /// <summary>
        /// Reads count section entries one after another from the reader's current position.
        /// </summary>
        public SectionCollection(System.IO.BinaryReader reader, int count) {
            sections = new Section[count];
            for (int index = 0; index < count; index++) {
                sections[index] = new Section(reader);
            }
        }
        /// <summary>
        /// Grows by copying into a new array one element longer, so each Add costs time in
        /// proportion to the number of sections.
        /// </summary>
        public void Add(Section section) {
            Section[] extended = new Section[sections.Length + 1];
            System.Array.Copy(sections, extended, sections.Length);
            extended[sections.Length] = section;
            sections = extended;
        }
        /// <summary>
        /// Returns the offset from the first section that does not answer -1, then swaps that
        /// section to index 0 so the next lookup in the same section succeeds at once. This
        /// reorders the array seen by the int indexer and by Write. An address no section covers
        /// throws InvalidOperationException; 0x2000 is reported as "Invalid RVA address
        /// '00002000'."
        /// </summary>
        public int GetFileOffset(uint address) {
            for (int index = 0; index < sections.Length; index++) {
                Section section = sections[index];
                int result = section.GetFileOffset(address);
                if (result != -1) {
                    if (index != 0) {
                        sections[index] = sections[0];
                        sections[0] = section;
                    }
                    return result;
                }
            }
            string formattedAddress = address.ToString("x8", System.Globalization.CultureInfo.InvariantCulture);
            throw new System.InvalidOperationException(string.Format(System.Globalization.CultureInfo.InvariantCulture, "Invalid RVA address '{0}'.", formattedAddress));
        }
        /// <summary>
        /// Same scan as GetFileOffset, but without reordering the sections.
        /// </summary>
        public bool ContainsAddress(uint address) {
            for (int index = 0; index < sections.Length; index++) {
                Section section = sections[index];
                if (section.GetFileOffset(address) != -1) {
                    return true;
                }
            }
            return false;
        }
        public void Write(System.IO.BinaryWriter writer) {
            for (int index = 0; index < sections.Length; index++) {
                sections[index].Write(writer);
            }
        }
        public int Count {
            get {
                return sections.Length;
            }
        }
        public Section this[int index] {
            get {
                return sections[index];
            }
        }
        /// <summary>
        /// Returns the first section whose name matches exactly, or null.
        /// </summary>
        public Section this[string name] {
            get {
                for (int index = 0; index < sections.Length; index++) {
                    if (sections[index].Name == name) {
                        return sections[index];
                    }
                }
                return null;
            }
        }
        /// <summary>
        /// Sum of every section's Size, recomputed on each call.
        /// </summary>
        public int Size {
            get {
                int size = 0;
                for (int index = 0; index < sections.Length; index++) {
                    size += sections[index].Size;
                }
                return size;
            }
        }
    }
}
