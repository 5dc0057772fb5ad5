/*
 * Models a method read from metadata as a compact record of token, name, signature-blob index and
 * a ushort flag word, with its signature parsed lazily from the declaring module.
 * EnsureSignatureLoaded reads only the signature header (calling convention, the two this-bits,
 * generic and parameter counts, and whether a return type exists) and allocates the parameter and
 * generic-argument slots. ResolveSignatureTypes reads the same blob again to fill in the return
 * and parameter types. The loader feeds the object through internal setters for attributes,
 * overrides, parameter names, parameter flags and generic parameters, and the setters that touch
 * slots force the header load first. Nested read-only wrappers expose the arrays, and
 * GenericParameterDefinition describes one generic parameter with its constraints.
 */
using System;
using Reflector.CodeModel;
using Reflector.CodeModel.Memory;

namespace Reflector.Metadata {
    /// <summary>
    /// Acts as both reference and declaration of the method: Resolve returns the object itself, and
    /// most setters either throw NotSupportedException or only toggle a flag bit.
    /// </summary>
    internal class MethodReference2 : IMethodDeclaration, IMemberDeclaration, ICustomAttributeProvider, IDocumentationProvider, IMethodReference, IGenericArgumentProvider, IMemberReference, IComparable, IMetadataItem, IMethodSignature {
        private int token;
        private string name;
        private int signatureIndex;
        /// <summary>
        /// Bit word shared by the boolean properties; besides the bits passed in, 0x8000 marks the
        /// signature header as loaded, 0x200 marks the signature types as resolved, and 0x2000 and
        /// 0x4000 hold HasThis and ExplicitThis taken from the signature.
        /// </summary>
        private ushort flags;
        private MetadataTypeDeclaration declaringType;
        private ICustomAttribute[] customAttributes;
        private MethodCallingConvention callingConvention;
        private MethodReturnTypeWrapper returnType;
        private IMethodReference[] overrides;
        private ParameterDeclaration2[] parameters;
        private GenericParameterDefinition[] genericArguments;
        /// <summary>
        /// When null the method has no body and Body returns null; otherwise each read of Body
        /// builds a new MethodBody2 from it.
        /// </summary>
        private object bodyData;
        public MethodReference2(MetadataTypeDeclaration declaringType, int token, ushort flags, string name, int signatureIndex, object bodyData) {
            this.declaringType = declaringType;
            this.token = token;
            this.name = name;
            this.signatureIndex = signatureIndex;
            this.bodyData = bodyData;
            // The mask 0x1df7 drops bits 0x8, 0x200, 0x2000, 0x4000 and 0x8000 from the incoming
            // flags, so both lazy-load markers start cleared and the two this-bits can only come
            // from the signature; an input of 0xFFFF is stored as 0x1DF7.
            this.flags = (ushort)(flags & 0x1df7);
        }
        /// <summary>
        /// Orders against any method reference through ReferenceComparer; a non-method argument,
        /// null included, throws ArgumentException instead of being sorted.
        /// </summary>
        public int CompareTo(object obj) {
            if (this == obj) {
                return 0;
            }
            if (!(obj is IMethodReference)) {
                throw new ArgumentException("Argument must be method reference.", "obj");
            }
            return ReferenceComparer.CompareMethodReferences(this, (IMethodReference)obj);
        }
        public override bool Equals(object obj) {
            if (this == obj) {
                return true;
            }
            return obj is IMethodReference && ReferenceComparer.AreMethodReferencesEqual(this, (IMethodReference)obj);
        }
        /// <summary>
        /// Hashes by name alone, so overloads share a hash and Equals, through ReferenceComparer,
        /// tells them apart.
        /// </summary>
        public override int GetHashCode() {
            return name.GetHashCode();
        }
        /// <summary>
        /// Grows the array by exactly one slot per call, copying the old entries, so attributes
        /// keep the order in which they were added.
        /// </summary>
        internal void AddCustomAttribute(ICustomAttribute attribute) {
            if (customAttributes == null) {
                customAttributes = new ICustomAttribute[] { attribute };
            } else {
                ICustomAttribute[] attributeArray = customAttributes;
                customAttributes = new ICustomAttribute[attributeArray.Length + 1];
                attributeArray.CopyTo(customAttributes, 0);
                customAttributes[attributeArray.Length] = attribute;
            }
        }
        /// <summary>
        /// The header load must run first because it allocates genericArguments with the count from
        /// the signature; index must be below that count, and slots never set stay null.
        /// </summary>
        internal void SetGenericArgument(int index, GenericParameterDefinition parameter) {
            this.EnsureSignatureLoaded();
            this.genericArguments[index] = parameter;
        }
        internal MetadataModule GetMetadata() {
            return this.declaringType.GetModule();
        }
        internal int GetParameterCount() {
            this.EnsureSignatureLoaded();
            if (this.parameters != null) {
                return this.parameters.Length;
            }
            return 0;
        }
        internal IParameterDeclaration GetParameter(int index) {
            this.EnsureSignatureLoaded();
            if ((this.parameters == null) || (index >= this.parameters.Length)) {
                throw new ArgumentException("index");
            }
            return this.parameters[index];
        }
        internal void SetParameterNameIndex(int sequence, int nameIndex) {
            this.EnsureSignatureLoaded();
            // sequence is 1-based here, so sequence 1 names parameters[0].
            sequence--;
            this.parameters[sequence].SetNameIndex(nameIndex);
        }
        internal void AddOverride(IMethodReference method) {
            if (this.overrides == null) {
                this.overrides = new IMethodReference[] { method };
            } else {
                IMethodReference[] referenceArray = this.overrides;
                this.overrides = new IMethodReference[referenceArray.Length + 1];
                referenceArray.CopyTo(this.overrides, 0);
                this.overrides[referenceArray.Length] = method;
            }
        }
        /// <summary>
        /// Sequence 0 addresses the return value; any other sequence addresses the parameter at
        /// sequence - 1.
        /// </summary>
        internal void SetParameterFlags(int sequence, ushort parameterFlags) {
            this.EnsureSignatureLoaded();
            // Bit 0x10 is folded into bit 4 before masking, because only the low three bits are
            // kept for the parameter's packed storage; for example 0x11 becomes 0x15 and then 5.
            if ((parameterFlags & 0x10) != 0) {
                parameterFlags = (ushort)(parameterFlags | 4);
            }
            parameterFlags = (ushort)(parameterFlags & 7);
            if (sequence != 0) {
                this.parameters[sequence - 1].SetFlags(parameterFlags);
            } else {
                // A method whose signature had no return type still gets a wrapper here, built on
                // the module's void return type, so the flag-derived attributes have a place to
                // go; from then on ReturnType returns this wrapper.
                if (this.returnType == null) {
                    this.returnType = new MethodReturnTypeWrapper(this.declaringType.GetModule().GetVoidReturnType().Type);
                }
                // Passing null as the parameter asks the module for attributes derived from the
                // flags alone; a null result adds nothing.
                ICustomAttribute[] attributeArray = this.declaringType.GetModule().GetParameterAttributesWithFlags(null, parameterFlags);
                if (attributeArray != null) {
                    for (int i = 0; i < attributeArray.Length; i++) {
                        this.returnType.AddCustomAttribute(attributeArray[i]);
                    }
                }
            }
        }
        /// <summary>
        /// Removes only the first attribute whose constructor equals the given one, copying the
        /// entries before and after it into a shorter array; returns false when nothing matches or
        /// there are no attributes.
        /// </summary>
        internal bool RemoveCustomAttribute(IMethodReference constructor) {
            ICustomAttribute[] attributeArray;
            if (this.customAttributes != null) {
                for (int i = 0; i < this.customAttributes.Length; i++) {
                    if (constructor.Equals(this.customAttributes[i].Constructor)) {
                        attributeArray = new ICustomAttribute[this.customAttributes.Length - 1];
                        Array.Copy(this.customAttributes, 0, attributeArray, 0, i);
                        Array.Copy(this.customAttributes, i + 1, attributeArray, i, this.customAttributes.Length - i - 1);
                        this.customAttributes = attributeArray;
                        return true;
                    }
                }
            }
            return false;
        }
        private void EnsureSignatureLoaded() {
            // Bit 0x8000 makes every call after the first a no-op.
            if ((this.flags & 0x8000) == 0) {
                MetadataModule module = this.declaringType.GetModule();
                BlobReader signature = module.AcquireBuffer(this.signatureIndex);
                // First compressed int of the header: its low four bits become the calling
                // convention, and bits 0x20 and 0x40 go through the HasThis and ExplicitThis
                // setters into flag bits 0x2000 and 0x4000.
                int num = signature.ReadCompressedInt();
                this.callingConvention = (MethodCallingConvention)(num & 15);
                this.HasThis = (num & 0x20) != 0;
                this.ExplicitThis = (num & 0x40) != 0;
                // When header bit 0x10 is set, a generic argument count comes before the parameter
                // count; otherwise the count is taken as zero.
                int num2 = ((num & 0x10) != 0) ? signature.ReadCompressedInt() : 0;
                int num3 = signature.ReadCompressedInt();
                // A count of zero leaves parameters null, which GetParameterCount, GetParameter
                // and Parameters treat as empty; otherwise each slot gets a ParameterDeclaration2
                // with no type yet.
                this.parameters = (num3 == 0) ? null : new ParameterDeclaration2[num3];
                for (int i = 0; i < num3; i++) {
                    this.parameters[i] = new ParameterDeclaration2(this);
                }
                this.genericArguments = (num2 == 0) ? null : new GenericParameterDefinition[num2];
                // The next value begins the return type: 1 leaves returnType null, which the
                // ReturnType getter maps to the module's void return type, and anything else
                // creates a wrapper whose type ResolveSignatureTypes fills in later.
                if (signature.ReadCompressedInt() != 1) {
                    this.returnType = new MethodReturnTypeWrapper(this);
                }
                module.ReleaseBuffer(signature);
                // The marker bit is set only after the whole header has been read, so an exception
                // during the read leaves it unset and the next call parses again.
                ushort num4 = this.flags;
                this.flags = (ushort)(num4 | 0x8000);
            }
        }
        /// <summary>
        /// Second pass over the same blob, guarded by bit 0x200: it loads the header first so the
        /// slots exist, skips the header values again, then reads the return type and each
        /// parameter type through the module's ReadTypeSignature with this method as context.
        /// </summary>
        internal void ResolveSignatureTypes() {
            if ((this.flags & 0x200) == 0) {
                this.EnsureSignatureLoaded();
                MetadataModule module = this.declaringType.GetModule();
                BlobReader signature = module.AcquireBuffer(this.signatureIndex);
                int num = signature.ReadCompressedInt();
                // A calling convention above 5 in the low four bits is rejected as malformed
                // before any type is read.
                if ((num & 15) > 5) {
                    throw new InvalidOperationException("Malformed method signature.");
                }
                if ((num & 0x10) != 0) {
                    signature.ReadCompressedInt();
                }
                int num2 = signature.ReadCompressedInt();
                // With a wrapper, the return type is read as a full type signature; without one
                // the return slot is the single byte EnsureSignatureLoaded read as 1, and it is
                // skipped.
                if (this.returnType != null) {
                    this.returnType.Type = module.ReadTypeSignature(signature, this.declaringType, this);
                } else {
                    signature.ReadByte();
                }
                for (int i = 0; i < num2; i++) {
                    IType type = module.ReadTypeSignature(signature, this.declaringType, this);
                    // A null type ends the loop, leaving that parameter and later ones untyped;
                    // their ParameterType getters then return null, because bit 0x200 is set below
                    // and blocks another attempt.
                    if (type == null) {
                        break;
                    }
                    this.parameters[i].SetParameterType(type);
                }
                module.ReleaseBuffer(signature);
                ushort num4 = this.flags;
                this.flags = (ushort)(num4 | 0x200);
            }
        }
        public IMethodDeclaration Resolve() {
            return this;
        }
        public override string ToString() {
            return ReferenceComparer.GetMethodDisplayString(this);
        }
        public bool Abstract {
            get {
                return ((this.flags & 0x400) != 0);
            }
            set {
                // Each boolean setter clears its own bit with the complement mask (-1025 is
                // ~0x400) and ORs the bit back in when value is true, leaving every other flag bit
                // as it was.
                this.flags = (ushort)((this.flags & -1025) | (value ? ((ushort)0x400) : ((ushort)0)));
            }
        }
        public ICustomAttributeCollection Attributes {
            get {
                // The module's LoadMemberAttributes runs before the array is read; with no
                // attributes the shared empty collection is returned, otherwise a new wrapper
                // around the array.
                this.declaringType.GetModule().LoadMemberAttributes();
                if (this.customAttributes == null) {
                    return CustomAttributeCollection2.CreateEmpty();
                }
                return new CustomAttributeCollection2(this.customAttributes);
            }
        }
        public object Body {
            get {
                if (this.bodyData != null) {
                    return new MethodBody2(this, this.bodyData);
                }
                return null;
            }
            set {
                throw new NotSupportedException();
            }
        }
        public MethodCallingConvention CallingConvention {
            get {
                this.EnsureSignatureLoaded();
                return this.callingConvention;
            }
            set {
                throw new NotSupportedException();
            }
        }
        public IType DeclaringType {
            get {
                return this.declaringType;
            }
            set {
                throw new NotSupportedException();
            }
        }
        public string Documentation {
            get {
                return this.GetMetadata().FormatObject(this);
            }
            set {
                throw new NotSupportedException();
            }
        }
        public bool ExplicitThis {
            get {
                this.EnsureSignatureLoaded();
                return ((this.flags & 0x4000) != 0);
            }
            set {
                this.flags = (ushort)((this.flags & -16385) | (value ? ((ushort)0x4000) : ((ushort)0)));
            }
        }
        public bool Final {
            get {
                return ((this.flags & 0x20) != 0);
            }
            set {
                this.flags = (ushort)((this.flags & -33) | (value ? ((ushort)0x20) : ((ushort)0)));
            }
        }
        public ITypeCollection GenericArguments {
            get {
                // Uses ResolveSignatureTypes rather than the header load alone, so reading the
                // generic arguments also resolves the whole signature.
                this.ResolveSignatureTypes();
                if (this.genericArguments == null) {
                    return TypeArrayCollection.GetEmpty();
                }
                return new TypeArrayCollection(this.genericArguments);
            }
        }
        public IMethodReference GenericMethod {
            get {
                // Returns null in every case and cannot be set.
                return null;
            }
            set {
                throw new NotSupportedException();
            }
        }
        public bool HasThis {
            get {
                this.EnsureSignatureLoaded();
                return ((this.flags & 0x2000) != 0);
            }
            set {
                this.flags = (ushort)((this.flags & -8193) | (value ? ((ushort)0x2000) : ((ushort)0)));
            }
        }
        public bool HideBySignature {
            get {
                return ((this.flags & 0x80) != 0);
            }
            set {
                this.flags = (ushort)((this.flags & -129) | (value ? ((ushort)0x80) : ((ushort)0)));
            }
        }
        public string Name {
            get {
                return this.name;
            }
            set {
                throw new NotSupportedException();
            }
        }
        public bool NewSlot {
            get {
                return ((this.flags & 0x100) != 0);
            }
            set {
                this.flags = (ushort)((this.flags & -257) | (value ? ((ushort)0x100) : ((ushort)0)));
            }
        }
        public IMethodReferenceCollection Overrides {
            get {
                if (this.overrides == null) {
                    return MethodReferenceCollection2.GetEmpty();
                }
                return new MethodReferenceCollection2(this.overrides);
            }
        }
        public IParameterDeclarationCollection Parameters {
            get {
                this.EnsureSignatureLoaded();
                if (this.parameters == null) {
                    return ParameterCollection.GetEmpty();
                }
                return new ParameterCollection(this.parameters);
            }
        }
        public IMethodReturnType ReturnType {
            get {
                this.EnsureSignatureLoaded();
                // A null returnType, left by a return marker of 1, maps to the module's shared
                // void return type instead of a per-method wrapper.
                if (this.returnType == null) {
                    return this.declaringType.GetModule().GetVoidReturnType();
                }
                return this.returnType;
            }
            set {
                throw new NotSupportedException();
            }
        }
        public bool RuntimeSpecialName {
            get {
                return ((this.flags & 0x1000) != 0);
            }
            set {
                this.flags = (ushort)((this.flags & -4097) | (value ? ((ushort)0x1000) : ((ushort)0)));
            }
        }
        public bool SpecialName {
            get {
                return ((this.flags & 0x800) != 0);
            }
            set {
                this.flags = (ushort)((this.flags & -2049) | (value ? ((ushort)0x800) : ((ushort)0)));
            }
        }
        public bool Static {
            get {
                return ((this.flags & 0x10) != 0);
            }
            set {
                this.flags = (ushort)((this.flags & -17) | (value ? ((ushort)0x10) : ((ushort)0)));
            }
        }
        public int Token {
            get {
                return this.token;
            }
        }
        public bool Virtual {
            get {
                return ((this.flags & 0x40) != 0);
            }
            set {
                this.flags = (ushort)((this.flags & -65) | (value ? ((ushort)0x40) : ((ushort)0)));
            }
        }
        public MethodVisibility Visibility {
            get {
                // Visibility is the low three bits of the flags, which the constructor's mask
                // keeps.
                return (MethodVisibility)(this.flags & 7);
            }
            set {
                throw new NotSupportedException();
            }
        }
        /// <summary>
        /// Holds one parameter's name index and three flag bits packed into one uint, with its type
        /// filled in later by the owning method.
        /// </summary>
        private class ParameterDeclaration2 : IParameterDeclaration, ICustomAttributeProvider, IParameterReference {
            /// <summary>
            /// Low 29 bits hold the name index, with all ones (0x1fffffff) meaning no name; the top
            /// three bits hold the parameter flags written by SetFlags.
            /// </summary>
            private uint nameIndexAndFlags = 0x1fffffff;
            private MethodReference2 owner;
            private IType parameterType;
            public ParameterDeclaration2(MethodReference2 owner) {
                this.owner = owner;
            }
            internal void SetNameIndex(int nameIndex) {
                // -1 restores the no-name value while keeping the flag bits.
                if (nameIndex == -1) {
                    this.nameIndexAndFlags |= 0x1fffffff;
                } else {
                    // An index needing more than 29 bits, negatives included, would overwrite the
                    // flag bits and throws; otherwise the old index is cleared and the new one
                    // ORed in.
                    if ((nameIndex & 0xe0000000) != 0) {
                        throw new NotSupportedException("Parameter name index out of range.");
                    }
                    this.nameIndexAndFlags &= 0xe0000000;
                    this.nameIndexAndFlags |= (uint)nameIndex;
                }
            }
            internal void SetFlags(ushort parameterFlags) {
                this.nameIndexAndFlags &= 0x1fffffff;
                // Shifting by 29 places the flags in the top three bits; the caller has already
                // masked them to 0 to 7, so 5 is stored as 0xA0000000 above the name index.
                this.nameIndexAndFlags |= (uint)(parameterFlags << 0x1d);
            }
            internal void SetParameterType(IType type) {
                this.parameterType = type;
            }
            public IParameterDeclaration Resolve() {
                return this;
            }
            public ICustomAttributeCollection Attributes {
                get {
                    ICustomAttribute[] attributeArray = this.owner.GetMetadata().GetParameterAttributes(this);
                    // Combines attributes from metadata with those the module derives from the
                    // packed flag bits; the flag-derived ones come first in the merged array, and
                    // when both are null the shared empty collection is returned.
                    ICustomAttribute[] attributeArray2 = this.owner.GetMetadata().GetParameterAttributesWithFlags(this, (int)(this.nameIndexAndFlags >> 0x1d));
                    if ((attributeArray == null) && (attributeArray2 == null)) {
                        return CustomAttributeCollection2.CreateEmpty();
                    }
                    if (attributeArray2 == null) {
                        return new CustomAttributeCollection2(attributeArray);
                    }
                    if (attributeArray == null) {
                        return new CustomAttributeCollection2(attributeArray2);
                    }
                    ICustomAttribute[] array = new ICustomAttribute[attributeArray.Length + attributeArray2.Length];
                    attributeArray2.CopyTo(array, 0);
                    attributeArray.CopyTo(array, attributeArray2.Length);
                    return new CustomAttributeCollection2(array);
                }
            }
            public string Name {
                get {
                    // Only a real index is looked up in the module's strings; the no-name value
                    // gives string.Empty.
                    if ((this.nameIndexAndFlags & 0x1fffffff) != 0x1fffffff) {
                        return this.owner.GetMetadata().GetString((int)(this.nameIndexAndFlags & 0x1fffffff));
                    }
                    return string.Empty;
                }
                set {
                    throw new NotSupportedException();
                }
            }
            public IType ParameterType {
                get {
                    // An untyped parameter triggers the owner's full signature resolution, which
                    // types every parameter in one pass.
                    if (this.parameterType == null) {
                        this.owner.ResolveSignatureTypes();
                    }
                    return this.parameterType;
                }
                set {
                    this.parameterType = value;
                }
            }
        }
        /// <summary>
        /// Read-only view over the parameter array; a null array stands for an empty list, and each
        /// member that would change the contents throws, except Clear.
        /// </summary>
        private class ParameterCollection : IParameterDeclarationCollection {
            /// <summary>
            /// Shared empty instance returned by GetEmpty, so methods without parameters need no
            /// new wrapper.
            /// </summary>
            private static readonly IParameterDeclarationCollection empty = new ParameterCollection(null);
            private IParameterDeclaration[] items;
            public ParameterCollection(IParameterDeclaration[] items) {
                this.items = items;
            }
            public void Add(IParameterDeclaration value) {
                throw new NotSupportedException();
            }
            public void AddRange(System.Collections.ICollection value) {
                throw new NotSupportedException();
            }
            /// <summary>
            /// Clear only drops this wrapper's reference, so it reports empty afterwards; the
            /// owning method's array is not touched.
            /// </summary>
            public void Clear() {
                this.items = null;
            }
            public bool Contains(IParameterDeclaration value) {
                if (this.items == null) {
                    return false;
                }
                return (Array.IndexOf<IParameterDeclaration>(this.items, value, 0, this.items.Length) != -1);
            }
            public void CopyTo(Array array, int index) {
                if (this.items != null) {
                    this.items.CopyTo(array, index);
                }
            }
            public System.Collections.IEnumerator GetEnumerator() {
                // A null array yields the shared EmptyEnumerator rather than enumerating a null
                // array.
                if (this.items == null) {
                    return EmptyEnumerator.GetInstance();
                }
                return this.items.GetEnumerator();
            }
            public int IndexOf(IParameterDeclaration value) {
                if (this.items == null) {
                    return -1;
                }
                return Array.IndexOf<IParameterDeclaration>(this.items, value, 0, this.items.Length);
            }
            public void Insert(int index, IParameterDeclaration value) {
                throw new NotSupportedException();
            }
            public static IParameterDeclarationCollection GetEmpty() {
                return empty;
            }
            public void Remove(IParameterDeclaration value) {
                throw new NotSupportedException();
            }
            public void RemoveAt(int index) {
                throw new NotSupportedException();
            }
            public int Count {
                get {
                    if (this.items == null) {
                        return 0;
                    }
                    return this.items.Length;
                }
            }
            public bool IsSynchronized {
                get {
                    return ((this.items != null) && this.items.IsSynchronized);
                }
            }
            public IParameterDeclaration this[int index] {
                get {
                    return this.items[index];
                }
                set {
                    throw new NotSupportedException();
                }
            }
            public object SyncRoot {
                get {
                    if (this.items != null) {
                        return this.items.SyncRoot;
                    }
                    return null;
                }
            }
        }
        /// <summary>
        /// Same read-only pattern for the override list, except that Clear throws as well.
        /// </summary>
        private class MethodReferenceCollection2 : IMethodReferenceCollection {
            private static readonly IMethodReferenceCollection empty = new MethodReferenceCollection2(null);
            private IMethodReference[] items;
            public MethodReferenceCollection2(IMethodReference[] items) {
                this.items = items;
            }
            public void Add(IMethodReference value) {
                throw new NotSupportedException();
            }
            public void AddRange(System.Collections.ICollection value) {
                throw new NotSupportedException();
            }
            public void Clear() {
                throw new NotSupportedException();
            }
            public bool Contains(IMethodReference value) {
                if (this.items == null) {
                    return false;
                }
                return (Array.IndexOf<IMethodReference>(this.items, value, 0, this.items.Length) != -1);
            }
            public void CopyTo(Array array, int index) {
                if (this.items != null) {
                    this.items.CopyTo(array, index);
                }
            }
            public System.Collections.IEnumerator GetEnumerator() {
                if (this.items == null) {
                    return EmptyEnumerator.GetInstance();
                }
                return this.items.GetEnumerator();
            }
            public int IndexOf(IMethodReference value) {
                if (this.items == null) {
                    return -1;
                }
                return Array.IndexOf<IMethodReference>(this.items, value, 0, this.items.Length);
            }
            public void Insert(int index, IMethodReference value) {
                throw new NotSupportedException();
            }
            public static IMethodReferenceCollection GetEmpty() {
                return empty;
            }
            public void Remove(IMethodReference value) {
                throw new NotSupportedException();
            }
            public void RemoveAt(int index) {
                throw new NotSupportedException();
            }
            public int Count {
                get {
                    if (this.items == null) {
                        return 0;
                    }
                    return this.items.Length;
                }
            }
            public bool IsSynchronized {
                get {
                    return ((this.items != null) && this.items.IsSynchronized);
                }
            }
            public IMethodReference this[int index] {
                get {
                    return this.items[index];
                }
                set {
                    throw new NotSupportedException();
                }
            }
            public object SyncRoot {
                get {
                    if (this.items != null) {
                        return this.items.SyncRoot;
                    }
                    return null;
                }
            }
        }
    }
    /// <summary>
    /// Describes one generic parameter built by the metadata loader from its owner, position, flag
    /// word and name; constraints and custom attributes are appended later through the internal Add
    /// methods.
    /// </summary>
    internal class GenericParameterDefinition : IGenericParameter, ICustomAttributeProvider, IGenericArgument, IType, IComparable {
        private ICustomAttribute[] customAttributes;
        private IGenericArgumentProvider owner;
        private int position;
        private ushort flags;
        private string name;
        private IType[] constraints;
        public GenericParameterDefinition(IGenericArgumentProvider owner, int position, ushort flags, string name) {
            this.owner = owner;
            this.position = position;
            this.flags = flags;
            this.name = name;
            this.constraints = null;
        }
        /// <summary>
        /// Compares by name only, so two parameters with equal names give 0 even when their owners
        /// differ; this object sorts before anything that is not a generic parameter, null
        /// included.
        /// </summary>
        public int CompareTo(object obj) {
            if (this == obj) {
                return 0;
            }
            if (obj is IGenericParameter) {
                int num = this.Name.CompareTo(((IGenericParameter)obj).Name);
                if (num != 0) {
                    return num;
                }
                return 0;
            }
            return -1;
        }
        public override bool Equals(object obj) {
            if (this == obj) {
                return true;
            }
            // Equality goes through ReferenceComparer.AreTypesEqual, while the hash uses the name
            // alone.
            return obj is IType && ReferenceComparer.AreTypesEqual(this, (IType)obj);
        }
        public override int GetHashCode() {
            return this.Name.GetHashCode();
        }
        internal void AddCustomAttribute(ICustomAttribute attribute) {
            if (this.customAttributes == null) {
                this.customAttributes = new ICustomAttribute[] { attribute };
            } else {
                ICustomAttribute[] attributeArray = this.customAttributes;
                this.customAttributes = new ICustomAttribute[attributeArray.Length + 1];
                attributeArray.CopyTo(this.customAttributes, 0);
                this.customAttributes[attributeArray.Length] = attribute;
            }
        }
        internal void AddConstraint(IType constraint) {
            if (this.constraints == null) {
                this.constraints = new IType[] { constraint };
            } else {
                IType[] typeArray = this.constraints;
                this.constraints = new IType[typeArray.Length + 1];
                typeArray.CopyTo(this.constraints, 0);
                this.constraints[typeArray.Length] = constraint;
            }
        }
        /// <summary>
        /// Returns null in every case, so resolving a parameter never yields a concrete type.
        /// </summary>
        public IType Resolve() {
            return null;
        }
        public override string ToString() {
            return this.Name;
        }
        public ICustomAttributeCollection Attributes {
            get {
                if (this.customAttributes == null) {
                    return CustomAttributeCollection2.CreateEmpty();
                }
                return new CustomAttributeCollection2(this.customAttributes);
            }
        }
        /// <summary>
        /// Builds a fresh array on each read: a ReferenceTypeConstraint for flag 4, a
        /// ValueTypeConstraint for flag 8, then the explicit constraints in the order added, then a
        /// DefaultConstructorConstraint for flag 0x10.
        /// </summary>
        public ITypeCollection Constraints {
            get {
                int count = ((this.flags & 4) != 0) ? 1 : 0;
                int num2 = ((this.flags & 8) != 0) ? 1 : 0;
                // The size is counted up front from the same flag tests; flags 0x14 with two
                // explicit constraints give 1 + 0 + 2 + 1 = 4 entries.
                int num3 = ((count + num2) + ((this.constraints != null) ? this.constraints.Length : 0)) + (((this.flags & 0x10) != 0) ? 1 : 0);
                IType[] typeArray = new IType[num3];
                int index = 0;
                if ((this.flags & 4) != 0) {
                    typeArray[index++] = new ReferenceTypeConstraint();
                }
                if ((this.flags & 8) != 0) {
                    typeArray[index++] = new ValueTypeConstraint();
                }
                if (this.constraints != null) {
                    for (int i = 0; i < this.constraints.Length; i++) {
                        typeArray[index++] = this.constraints[i];
                    }
                }
                if ((this.flags & 0x10) != 0) {
                    typeArray[index++] = new DefaultConstructorConstraint();
                }
                return new TypeArrayCollection(typeArray);
            }
        }
        public string Name {
            get {
                return this.name;
            }
            set {
                throw new NotSupportedException();
            }
        }
        public IGenericArgumentProvider Owner {
            get {
                return this.owner;
            }
            set {
                throw new NotSupportedException();
            }
        }
        public int Position {
            get {
                return this.position;
            }
            set {
                throw new NotSupportedException();
            }
        }
        public GenericParameterVariance Variance {
            get {
                // Variance is the low two bits of the flags.
                return (GenericParameterVariance)(this.flags & 3);
            }
            set {
                throw new NotSupportedException();
            }
        }
    }
}
