/*
 * Looks up the local variable names of one method in a PDB file through COM symbol-binder and
 * symbol-reader interfaces, returning a map from local slot to name. It also holds three metadata
 * helpers. The property reference decodes its type and parameter types from a signature blob when
 * constructed, and reads its name, attributes and documentation from its owning module on demand.
 * The default assembly cache finds assembly files through a local folder, an ASP.NET cache and a
 * resolver, and remembers each answer per reference string. The CLI header reads and writes its
 * fields in one fixed order so that a header read from a file can be written back unchanged.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Reflector.CodeModel;
using Reflector.NS040;

namespace Reflector.Metadata {
    internal sealed partial class PdbReader {
        /// <summary>
        /// Private constructor: the class is used only through its static members.
        /// </summary>
        private PdbReader() {
        }

        /// <summary>
        /// Returns a dictionary mapping each local's slot number (int) to its name, collected from
        /// every scope of the method with the given token. Returns null when fileName is null, when
        /// no .pdb sits beside the file, when no reader could be opened, or when the method or its
        /// root scope is not found. The binder objects are released in the finally block; the
        /// reader is released only after the names are read.
        /// </summary>
        public static IDictionary GetMethodNamespaces(string fileName, int methodToken) {
            IDictionary localNames = null;
            if (fileName != null) {
                // Environment variables are expanded first so that the .pdb existence check and
                // the binder see a real path.
                fileName = EnvironmentVariableExpander.ExpandEnvironmentVariables(fileName);
                if (!File.Exists(Path.ChangeExtension(fileName, ".pdb"))) {
                    return localNames;
                }
                PdbReader.ISymbolReader reader = null;
                PdbReader.SymbolBinderLegacy legacyBinder = null;
                PdbReader.SymbolBinder binder = null;
                try {
                    // The importer argument is an instance of the memberless DiaBinder; the binder
                    // receives it as an IUnknown.
                    object importer = new PdbReader.DiaBinder();
                    uint result = 0u;
                    try {
                        binder = new PdbReader.SymbolBinder();
                        PdbReader.ISymbolBinder2 binder2 = (PdbReader.ISymbolBinder2)(object)binder;
                        // Calls the int-returning OpenReader through the ISymbolBinder view, so a
                        // failing code comes back in result rather than as an exception; result
                        // then goes through the two checks below.
                        result = (uint)((PdbReader.ISymbolBinder)binder2).OpenReader(importer, fileName, null, out reader);
                    } catch (COMException exception) {
                        // Only this one COM error code triggers a second attempt with the legacy
                        // binder. Any other COMException is swallowed with result still 0 and
                        // reader still null, so the method returns null further down.
                        if (exception.ErrorCode == -2147221231) {
                            legacyBinder = new PdbReader.SymbolBinderLegacy();
                            PdbReader.ISymbolBinder binder1 = (PdbReader.ISymbolBinder)(object)legacyBinder;
                            result = (uint)binder1.OpenReader(importer, fileName, null, out reader);
                        }
                    } catch (DllNotFoundException) {
                        // Without COM (not Windows) there is no binder: no reader, no names.
                    }
                    // This specific result code is reported as an out-of-date PDB. It is raised
                    // only when the .pdb still exists at the moment of the check.
                    if (result == 2154627092u && File.Exists(Path.ChangeExtension(fileName, ".pdb"))) {
                        throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "The PDB file associated with '{0}' is out of date.", new object[]
                        {
                            fileName
                        }));
                    }
                    // Zero and this one other code are accepted. Any other code becomes a
                    // COMException whose message holds the code as eight hex digits, e.g.
                    // 2147500037 prints as "80004005".
                    if (result != 0u && result != 2154627077u) {
                        throw new COMException(string.Format(CultureInfo.InvariantCulture, "Symbol Reader COM error '{0}'", new object[]
                        {
                            result.ToString("X8", CultureInfo.InvariantCulture)
                        }));
                    }
                } finally {
                    // Both binders are released whether opening succeeded or threw. Fields are
                    // nulled so the RCWs are not used again.
                    if (legacyBinder != null) {
                        Marshal.ReleaseComObject(legacyBinder);
                        legacyBinder = null;
                    }
                    if (binder != null) {
                        Marshal.ReleaseComObject(binder);
                        binder = null;
                    }
                }
                // Reaching here with no reader means no binder could be created or opening failed
                // quietly; the caller gets null.
                if (reader == null) {
                    return localNames;
                }
                PdbReader.ISymbolMethod method = null;
                // GetMethod is PreserveSig and its HRESULT is ignored; a method missing from the
                // PDB shows up only as method staying null.
                reader.GetMethod((uint)methodToken, ref method);
                if (method != null) {
                    PdbReader.ISymbolScope rootScope = method.GetRootScope();
                    if (rootScope != null) {
                        // The dictionary is created only once a root scope exists, so a method
                        // without scopes still yields null rather than an empty map.
                        localNames = new Hashtable();
                        AddLocalNames(rootScope, localNames);
                        Marshal.ReleaseComObject(rootScope);
                    }
                    Marshal.ReleaseComObject(method);
                }
                Marshal.ReleaseComObject(reader);
                reader = null;
            }
            return localNames;
        }
        /// <summary>
        /// Adds the locals of scope to localNames, then recurses depth-first into each child scope.
        /// Slots are the keys, so a slot that appears in several scopes keeps the name from the
        /// scope visited last. Every raw pointer taken from the scope is released with
        /// Marshal.Release after its wrapper is handled.
        /// </summary>
        private static void AddLocalNames(PdbReader.ISymbolScope scope, IDictionary localNames) {
            uint localCount = scope.GetLocalCount();
            IntPtr[] locals = new IntPtr[(long)((ulong) localCount)];
            // GetLocalCount sizes the buffer, and GetLocals then writes the count it actually
            // filled back into localCount, which bounds the loop.
            scope.GetLocals((uint)locals.Length, out localCount, locals);
            for (int index = 0; index < (long)(ulong) localCount; index++) {
                // GetTypedObjectForIUnknown wraps the raw pointer in a runtime callable wrapper.
                // ReleaseComObject frees that wrapper, and Marshal.Release on the same pointer
                // below frees the reference held by the raw array entry itself.
                PdbReader.ISymbolVariable variable = (PdbReader.ISymbolVariable)Marshal.GetTypedObjectForIUnknown(locals[index], typeof(PdbReader.ISymbolVariable));
                if (variable != null) {
                    uint nameLength = 0u;
                    // First call with size 0 and a null buffer only asks for the name length; the
                    // second call fills a buffer of that length.
                    variable.GetName(0u, out nameLength, null);
                    char[] nameBuffer = new char[(long)((ulong) nameLength)];
                    variable.GetName((uint)nameBuffer.Length, out nameLength, nameBuffer);
                    // new char[1] is an array holding a single NUL character, so Trim strips NUL
                    // padding from both ends of the name buffer.
                    string name = new string(nameBuffer).Trim(new char[1]);
                    int key = (int)variable.GetSlot();
                    localNames[key] = name;
                    Marshal.ReleaseComObject(variable);
                }
                Marshal.Release(locals[index]);
            }
            uint childCount = 0u;
            // Same two-call pattern as for names: a size-0 call returns the child count, then the
            // array is allocated and filled.
            scope.GetChildren(0u, out childCount, null);
            IntPtr[] children = new IntPtr[(long)((ulong) childCount)];
            scope.GetChildren(childCount, out childCount, children);
            for (int i = 0; i < (long)(ulong) childCount; i++) {
                PdbReader.ISymbolScope childScope = (PdbReader.ISymbolScope)Marshal.GetTypedObjectForIUnknown(children[i], typeof(PdbReader.ISymbolScope));
                if (childScope != null) {
                    AddLocalNames(childScope, localNames);
                    Marshal.ReleaseComObject(childScope);
                }
                Marshal.Release(children[i]);
            }
        }

        /// <summary>
        /// Has no members of its own; an instance is passed as the importer object when opening a
        /// reader.
        /// </summary>
        private sealed class DiaBinder : PdbReader.IMetadataImport {
        }
        /// <summary>
        /// In ComImport interfaces the declaration order of methods fixes their vtable slots.
        /// Reordering, adding or removing members here or in the interfaces below changes which
        /// native method each call reaches.
        /// </summary>
        [ComImport]
        [Guid("AA544D42-28CB-11d3-BD22-0000F80849BD")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface ISymbolBinder {
            /// <summary>
            /// Returns the HRESULT as an int instead of throwing; GetMethodNamespaces relies on
            /// this to inspect the code itself.
            /// </summary>
            int OpenReader([MarshalAs(UnmanagedType.IUnknown)] object importer, string filename, string searchPath, out PdbReader.ISymbolReader reader);

            int OpenReaderFromStream([MarshalAs(UnmanagedType.IUnknown)] object importer, [MarshalAs(UnmanagedType.IUnknown)] object stream, out PdbReader.ISymbolReader reader);
        }
        /// <summary>
        /// Only the ISymbolBinder view of this interface is called; the cast to it confirms the
        /// created binder supports this interface.
        /// </summary>
        [ComImport]
        [ComVisible(false)]
        [Guid("ACCEE350-89AF-4ccb-8B40-1C2C4C6F9434")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface ISymbolBinder2 : PdbReader.ISymbolBinder {
            void OpenReader(IntPtr importer, [MarshalAs(UnmanagedType.LPWStr)] string filename, [MarshalAs(UnmanagedType.LPWStr)] string SearchPath, [MarshalAs(UnmanagedType.Interface)] out PdbReader.ISymbolReader retVal);

            void OpenReaderFromStreamUnmanaged(IntPtr importer, IntPtr stream, [MarshalAs(UnmanagedType.Interface)] out PdbReader.ISymbolReader retVal);

            /// <summary>
            /// PreserveSig returns the HRESULT directly; the other members without it throw on a
            /// failing HRESULT.
            /// </summary>
            [MethodImpl(MethodImplOptions.PreserveSig)]
            int OpenReaderWithPolicy([MarshalAs(UnmanagedType.IUnknown)] object importer, [MarshalAs(UnmanagedType.LPWStr)] string fileName, [MarshalAs(UnmanagedType.LPWStr)] string searchPath, int searchPolicy, [MarshalAs(UnmanagedType.Interface)] out PdbReader.ISymbolReader pRetVal);
        }
        /// <summary>
        /// Symbol-reader interface; only GetMethod is called in this file.
        /// </summary>
        [ComImport]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        [Guid("B4CE6286-2A6B-3712-A3B7-1EE1DAD467B5")]
        private interface ISymbolReader {
            PdbReader.ISymbolDocument GetDocument(string url, ref Guid language, ref Guid languageVendor, ref Guid documentType);

            void GetDocuments(uint size, out uint length, [MarshalAs(UnmanagedType.LPArray)] PdbReader.ISymbolDocument[] docs);

            uint GetDocumentCount();

            /// <summary>
            /// PreserveSig: a failure leaves method untouched (null) instead of throwing.
            /// </summary>
            [MethodImpl(MethodImplOptions.PreserveSig)]
            int GetMethod(uint token, ref PdbReader.ISymbolMethod method);

            PdbReader.ISymbolMethod GetMethodByVersion(uint token, int version);

            void GetVariables(uint parent, uint size, out uint length, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] PdbReader.ISymbolVariable[] vars);

            void GetGlobalVariables(uint size, out uint length, [MarshalAs(UnmanagedType.LPArray)] PdbReader.ISymbolVariable[] vars);

            PdbReader.ISymbolMethod GetMethodFromDocumentPosition(PdbReader.ISymbolDocument document, uint line, uint column);

            void UpdateSymbolStore(uint parent, string name, ulong size, ref uint length, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] byte[] buffer);

            void GetNamespaces(uint size, out uint length, [MarshalAs(UnmanagedType.LPArray)] IntPtr[] namespaces);

            void MergeSymbols([MarshalAs(UnmanagedType.IUnknown)] object importer, string filename, string searchPath, [MarshalAs(UnmanagedType.IUnknown)] object stream);

            void SetSymbolStream(string filename, [MarshalAs(UnmanagedType.IUnknown)] object stream);

            void SetSymbolStreamByName(string filename, [MarshalAs(UnmanagedType.IUnknown)] object stream);

            void GetSymbolStoreFileName(uint size, out uint length, [MarshalAs(UnmanagedType.LPArray)] char[] name);

            void GetMethodsFromDocumentPosition(PdbReader.ISymbolDocument document, uint line, uint column, uint size, out uint length, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3)] PdbReader.ISymbolMethod[] retval);

            void GetVersion(PdbReader.ISymbolDocument doc, out int version, out bool isLatest);

            void GetMethodVersion(PdbReader.ISymbolMethod method, out int version);
        }
        /// <summary>
        /// Only GetRootScope is called here; it is the entry point for the scope walk in
        /// AddLocalNames.
        /// </summary>
        [ComImport]
        [Guid("B62B923C-B500-3158-A543-24F307A8B7E1")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface ISymbolMethod {
            uint GetToken();

            uint GetSequencePointCount();

            PdbReader.ISymbolScope GetRootScope();

            PdbReader.ISymbolScope GetScopeFromOffset(uint offset);

            uint GetOffset(PdbReader.ISymbolDocument document, uint line, uint column);

            void GetRanges(PdbReader.ISymbolDocument document, uint line, uint column, uint size, out uint length, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3)] uint[] ranges);

            void GetParameters(uint size, out uint length, [MarshalAs(UnmanagedType.LPArray)] PdbReader.ISymbolVariable[] parms);

            IntPtr GetSignatureToken();

            bool GetStartEndPositions([MarshalAs(UnmanagedType.LPArray, SizeConst = 2)] PdbReader.ISymbolDocument[] docs, [MarshalAs(UnmanagedType.LPArray)] uint[] lines, [MarshalAs(UnmanagedType.LPArray)] uint[] columns);

            void GetSequencePoints(uint size, out uint length, [MarshalAs(UnmanagedType.LPArray)] uint[] offsets, [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.IUnknown)] IntPtr[] documents, [MarshalAs(UnmanagedType.LPArray)] uint[] lines, [MarshalAs(UnmanagedType.LPArray)] uint[] columns, [MarshalAs(UnmanagedType.LPArray)] uint[] endLines, [MarshalAs(UnmanagedType.LPArray)] uint[] endColumns);
        }
        [ComImport]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        [Guid("40DE4037-7C81-3E1E-B022-AE1ABFF2CA08")]
        private interface ISymbolDocument {
            void GetUrl(uint size, out uint length, [MarshalAs(UnmanagedType.LPArray)] char[] url);

            void GetLanguage(out Guid retval);

            void GetLanguageVendor(out Guid retval);

            void GetDocumentType(out Guid retval);

            void GetChecksumAlgorithm(out Guid retval);

            void GetChecksum(uint size, out uint length, [MarshalAs(UnmanagedType.LPArray)] byte[] data);

            uint FindClosestLine(uint line);

            bool HasEmbeddedSource();

            uint GetSourceLength();

            void GetEmbeddedSource(uint startLine, uint startColumn, uint endLine, uint endColumn, uint size, out uint length, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 4)] byte[] source);
        }
        /// <summary>
        /// Only GetName and GetSlot are used. The slot becomes the dictionary key and the name its
        /// value.
        /// </summary>
        [ComImport]
        [Guid("9F60EEBE-2D9A-3F7C-BF58-80BC991C60BB")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface ISymbolVariable {
            void GetName(uint size, out uint length, [MarshalAs(UnmanagedType.LPArray)] char[] name);

            uint GetAddressKind();

            void GetVariableSignature(uint size, out uint length, [MarshalAs(UnmanagedType.LPArray)] byte[] name);

            uint GetAddressField1();

            uint GetSlot();

            uint GetAddressField2();

            uint GetAddressField3();

            uint GetScopeStartOffset();

            uint GetScopeEndOffset();
        }
        /// <summary>
        /// GetChildren and GetLocals return raw IUnknown pointers rather than typed interfaces,
        /// which is why AddLocalNames wraps each pointer itself and releases it afterwards.
        /// </summary>
        [ComImport]
        [Guid("68005D0F-B8E0-3B01-84D5-A11A94154942")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface ISymbolScope {
            PdbReader.ISymbolMethod GetMethodOfScope();

            PdbReader.ISymbolScope GetParentScope();

            void GetChildren(uint size, out uint length, [MarshalAs(UnmanagedType.LPArray)] IntPtr[] children);

            uint GetScopeStartOffset();

            uint GetScopeEndOffset();

            uint GetLocalCount();

            void GetLocals(uint size, out uint length, [MarshalAs(UnmanagedType.LPArray)] IntPtr[] locals);

            void GetNamespaces(uint size, out uint length, [MarshalAs(UnmanagedType.LPArray)] IntPtr[] namespaces);
        }
    }
    /// <summary>
    /// Property read from metadata that serves as both its reference and its declaration. Name,
    /// attributes and documentation are fetched from the declaring type's module on each access.
    /// Type and parameter types come from the signature blob at construction, while parameter names
    /// arrive later through the GetMethod and SetMethod setters. flags holds attribute bits read by
    /// HasThis, SpecialName and RuntimeSpecialName.
    /// </summary>
    internal class PropertyReference : IPropertyDeclaration, IMemberDeclaration, ICustomAttributeProvider, IDocumentationProvider, IPropertyReference, IMemberReference, IComparable
    {
        // Fields
        private MetadataTypeDeclaration declaringType;
        /// <summary>
        /// Grows by one element per AddAttribute call; stays null while the property has no
        /// attributes.
        /// </summary>
        private ICustomAttribute[] customAttributes;
        private ushort flags;
        /// <summary>
        /// Index into the module's string heap; Name resolves it on every read.
        /// </summary>
        private int nameIndex;
        private IType propertyType;
        /// <summary>
        /// Null when the signature declares no parameters; each entry starts with only its type
        /// set.
        /// </summary>
        private IParameterDeclaration[] parameters;
        private IExpression initializer;
        private IMethodReference getMethod;
        private IMethodReference setMethod;

        // Methods
        public PropertyReference(MetadataTypeDeclaration declaringType, ushort flags, int nameIndex, int signatureIndex) {
            this.declaringType = declaringType;
            this.flags = flags;
            this.nameIndex = nameIndex;
            this.getMethod = null;
            this.setMethod = null;
            MetadataModule module = declaringType.GetModule();
            BlobReader reader = module.AcquireBuffer(signatureIndex);
            // The first compressed int is the signature header. Its low four bits must be 8 (a
            // property signature), and bit 32 marks an instance property. E.g. header 0x28: 0x28 &
            // 15 = 8 and 0x28 & 32 = 32, so HasThis becomes true. Any other kind leaves
            // propertyType and parameters null.
            int num = reader.ReadCompressedInt();
            if ((num & 15) == 8) {
                this.HasThis = ((num & 32) != 0);
                // Parameter count comes before the property type in the blob, so it must be read
                // first, and the types must be read in this order.
                int num2 = reader.ReadCompressedInt();
                this.propertyType = module.ReadTypeSignature(reader, this.declaringType, null);
                if (num2 > 0) {
                    this.parameters = new IParameterDeclaration[num2];
                    for (int i = 0; i < num2; i++) {
                        IType iType = module.ReadTypeSignature(reader, this.declaringType, null);
                        this.parameters[i] = new Reflector.CodeModel.Memory.ParameterDeclaration();
                        this.parameters[i].ParameterType = iType;
                    }
                }
            }
            // Runs on both paths so the acquired buffer is always handed back to the module.
            module.ReleaseBuffer(reader);
        }

        public int CompareTo(object obj) {
            IPropertyReference iPropertyReference = obj as IPropertyReference;
            if (iPropertyReference == null) {
                throw new ArgumentException("Argument must be property reference.", "obj");
            }
            // Throws for any argument that is not an IPropertyReference, including null.
            return ReferenceComparer.ComparePropertyReferences(this, iPropertyReference);
        }

        public override bool Equals(object obj) {
            if (this == obj) {
                return true;
            }
            IPropertyReference iPropertyReference = obj as IPropertyReference;
            return iPropertyReference != null && ReferenceComparer.ArePropertyReferencesEqual(this, iPropertyReference);
        }

        /// <summary>
        /// Uses only Name, so properties with equal names, such as overloaded indexers, share a
        /// hash code.
        /// </summary>
        public override int GetHashCode() {
            return this.Name.GetHashCode();
        }

        /// <summary>
        /// Copies into a new array one longer each time, so adding n attributes costs O(n²) copying
        /// in total.
        /// </summary>
        internal void AddAttribute(ICustomAttribute attribute) {
            if (this.customAttributes == null) {
                this.customAttributes = new ICustomAttribute[] {
                    attribute
                };
                return;
            }
            ICustomAttribute[] array = this.customAttributes;
            this.customAttributes = new ICustomAttribute[array.Length + 1];
            array.CopyTo(this.customAttributes, 0);
            this.customAttributes[array.Length] = attribute;
        }

        /// <summary>
        /// This object already carries the declaration data, so resolving returns itself.
        /// </summary>
        public IPropertyDeclaration Resolve() {
            return this;
        }

        /// <summary>
        /// Without parameters gives "Name : Type"; with parameters lists their types, e.g. a
        /// property Item with two parameters of types A and B and property type T gives "Item[A, B]
        /// : T", where each part is that type's ToString.
        /// </summary>
        public override string ToString() {
            IParameterDeclarationCollection parameters = this.Parameters;
            if (parameters.Count <= 0) {
                return this.Name + " : " + this.PropertyType.ToString();
            }
            string result;
            using (StringWriter stringWriter = new StringWriter(CultureInfo.InvariantCulture)) {
                for (int i = 0; i < parameters.Count; i++) {
                    if (i != 0) {
                        stringWriter.Write(", ");
                    }
                    stringWriter.Write(parameters[i].ParameterType.ToString());
                }
                result = this.Name + "[" + stringWriter.ToString() + "] : " + this.PropertyType.ToString();
            }
            return result;
        }

        // Properties
        public ICustomAttributeCollection Attributes {
            // Asks the module to load member attributes before reading customAttributes, so the
            // field is read after that load step.
            get {
                this.declaringType.GetModule().LoadMemberAttributes();
                if (this.customAttributes == null) {
                    return CustomAttributeCollection2.CreateEmpty();
                }
                return new CustomAttributeCollection2(this.customAttributes);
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
                // Documentation text is produced by the module's formatter for this property on
                // each read.
                return this.declaringType.GetModule().FormatObject(this);
            }
            set {
                throw new NotSupportedException();
            }
        }
        public IPropertyReference GenericProperty {
            get {
                return null;
            }
            set {
                throw new NotSupportedException();
            }
        }
        public IMethodReference GetMethod {
            get {
                return this.getMethod;
            }
            // Besides storing the getter, copies the getter's parameter names onto this property's
            // parameters. Names are copied only when the getter has at least as many parameters.
            // value must not be null when the property has parameters, since its Parameters is
            // read.
            set {
                this.getMethod = value;
                if (this.parameters != null && this.parameters.Length > 0) {
                    IParameterDeclarationCollection parameters = value.Parameters;
                    if (this.parameters.Length <= parameters.Count) {
                        for (int i = 0; i < this.parameters.Length; i++) {
                            this.parameters[i].Name = parameters[i].Name;
                        }
                    }
                }
            }
        }
        public bool HasThis {
            get {
                // Bit 8192 of flags. The setter clears it with the mask -8193 (all bits except
                // 8192) and sets it again when value is true.
                return (this.flags & 8192) != 0;
            }
            set {
                this.flags = (ushort)((int)this.flags & -8193 | (value ? 8192 : 0));
            }
        }
        public IExpression Initializer {
            get {
                return this.initializer;
            }
            set {
                this.initializer = value;
            }
        }
        public string Name {
            get {
                return this.declaringType.GetModule().GetString(this.nameIndex);
            }
            set {
                throw new NotSupportedException();
            }
        }
        public IParameterDeclarationCollection Parameters {
            get {
                // Null parameters map to a shared empty collection; otherwise a new read-only
                // wrapper over the same array is returned.
                if (this.parameters == null) {
                    return PropertyReference.ParameterDeclarationCollection2.GetEmpty();
                }
                return new PropertyReference.ParameterDeclarationCollection2(this.parameters);
            }
        }
        public IType PropertyType {
            get {
                return this.propertyType;
            }
            set {
                throw new NotSupportedException();
            }
        }
        public bool RuntimeSpecialName {
            get {
                // Bit 1024 of flags, cleared with mask -1025 and set when value is true.
                return (this.flags & 1024) != 0;
            }
            set {
                this.flags = (ushort)((int)this.flags & -1025 | (value ? 1024 : 0));
            }
        }
        public IMethodReference SetMethod {
            get {
                return this.setMethod;
            }
            // The setter's last parameter is the assigned value, so only Count - 1 leading
            // parameters match the property's. E.g. an indexer with 2 parameters and a setter with
            // 3: 2 <= 3 - 1, so names 0 and 1 are copied.
            set {
                this.setMethod = value;
                if (this.parameters != null && this.parameters.Length > 0) {
                    IParameterDeclarationCollection parameters = value.Parameters;
                    if (this.parameters.Length <= parameters.Count - 1) {
                        for (int i = 0; i < this.parameters.Length; i++) {
                            this.parameters[i].Name = parameters[i].Name;
                        }
                    }
                }
            }
        }
        public bool SpecialName {
            get {
                // Bit 512 of flags, cleared with mask -513 and set when value is true.
                return (this.flags & 512) != 0;
            }
            set {
                this.flags = (ushort)((int)this.flags & -513 | (value ? 512 : 0));
            }
        }

        /// <summary>
        /// Read-only view over a parameter array, where a null array acts as an empty collection.
        /// Every adding, inserting or removing member and the indexer setter throw
        /// NotSupportedException.
        /// </summary>
        private class ParameterDeclarationCollection2 : IParameterDeclarationCollection, ICollection, IEnumerable
        {
            // Fields
            private static readonly IParameterDeclarationCollection empty = new PropertyReference.ParameterDeclarationCollection2(null);
            private IParameterDeclaration[] items;

            // Methods
            public ParameterDeclarationCollection2(IParameterDeclaration[] items) {
                this.items = items;
            }

            public void Add(IParameterDeclaration value) {
                throw new NotSupportedException();
            }

            public void AddRange(ICollection value) {
                throw new NotSupportedException();
            }

            /// <summary>
            /// Only drops this wrapper's reference to the array; the owning property's array is
            /// unchanged.
            /// </summary>
            public void Clear() {
                this.items = null;
            }

            public bool Contains(IParameterDeclaration value) {
                if (this.items == null) {
                    return false;
                }
                return Array.IndexOf<IParameterDeclaration>(this.items, value, 0, this.items.Length) != -1;
            }

            public void CopyTo(Array array, int index) {
                if (this.items != null) {
                    this.items.CopyTo(array, index);
                }
            }

            public IEnumerator GetEnumerator() {
                if (this.items == null) {
                    // A null array yields the shared empty enumerator rather than throwing.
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
                return PropertyReference.ParameterDeclarationCollection2.empty;
            }

            public void Remove(IParameterDeclaration value) {
                throw new NotSupportedException();
            }

            public void RemoveAt(int index) {
                throw new NotSupportedException();
            }

            // Properties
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
                    return this.items != null && this.items.IsSynchronized;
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
            /// <summary>
            /// Null when the collection wraps no array.
            /// </summary>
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
    /// Finds assembly files for references. Lookups go first to the given local folder, then to the
    /// ASP.NET cache restricted to that folder, then to the general resolver. Every answer,
    /// including null, is cached per reference string.
    /// </summary>
    internal class DefaultAssemblyCache : IAssemblyCache
    {
        // Fields
        private readonly IResolver resolver;
        private readonly ASPNetAssemblyCache aspNetCache;
        private readonly Hashtable locationCache;

        // Methods
        public DefaultAssemblyCache() {
            this.resolver = new Resolver();
            this.aspNetCache = new ASPNetAssemblyCache();
            this.locationCache = new Hashtable();
        }

        /// <summary>
        /// The cache is keyed by value.ToString(), and a null result is cached too: ContainsKey is
        /// true for it, so a failed lookup is never retried by this instance.
        /// </summary>
        public string QueryLocation(IAssemblyReference value, string localPath) {
            string key = value.ToString();
            if (this.locationCache.ContainsKey(key)) {
                return (string)this.locationCache[key];
            }
            string text = null;
            if (localPath != null && localPath.Length > 0) {
                // First guess is "<localPath>/<Name>.dll". It is kept only if the file exists
                // (after variable expansion) and the ASP.NET cache confirms it matches the
                // reference; otherwise the ASP.NET cache searches localPath itself.
                text = Path.Combine(localPath, value.Name + ".dll");
                if (!File.Exists(EnvironmentVariableExpander.ExpandEnvironmentVariables(text)) || !this.aspNetCache.MatchesAssembly(text, value)) {
                    text = this.aspNetCache.QueryLocation(value, new string[] {
                        localPath
                    }, 1);
                }
            }
            if (text == null) {
                // Used only when there is no local path or the ASP.NET cache found nothing;
                // resolution depends on the current processor architecture.
                text = this.resolver.ResolveLocation(key, ResolverDirectories.GetProcessorArchitecture());
            }
            this.locationCache[key] = text;
            return text;
        }

        // Properties
        public IAssemblyLocationCollection Assemblies {
            get {
                // Wraps the resolver's path list; paths are turned into assembly locations only
                // while the collection is enumerated.
                return new DefaultAssemblyCache.AssemblyLocationCollection(this.resolver.Assemblies);
            }
        }
        public IStringCollection Directories {
            get {
                return this.aspNetCache.Directories;
            }
        }

        /// <summary>
        /// Lazy collection over file paths. Count, the indexer and CopyTo each enumerate all paths
        /// again and open each one as a metadata module, so each call costs a full scan, and
        /// results can change between calls if the files change.
        /// </summary>
        private class AssemblyLocationCollection : IAssemblyLocationCollection, ICollection, IEnumerable
        {
            // Fields
            private readonly IEnumerable paths;

            // Methods
            public AssemblyLocationCollection(IEnumerable paths) {
                this.paths = paths;
            }

            public void CopyTo(Array array, int index) {
                this.ToArray().CopyTo(array, index);
            }

            public IEnumerator GetEnumerator() {
                return new DefaultAssemblyCache.AssemblyLocationCollection.AssemblyLocationEnumerator(this.paths);
            }

            private IAssemblyLocation[] ToArray() {
                ArrayList arrayList = new ArrayList(0);
                foreach (IAssemblyLocation current in this) {
                    arrayList.Add(current);
                }
                IAssemblyLocation[] array = new IAssemblyLocation[arrayList.Count];
                arrayList.CopyTo(array, 0);
                return array;
            }

            // Properties
            public int Count {
                get {
                    return this.ToArray().Length;
                }
            }
            public bool IsSynchronized {
                get {
                    return false;
                }
            }
            public IAssemblyLocation this[int index] {
                get {
                    return this.ToArray()[index];
                }
            }
            public object SyncRoot {
                get {
                    return null;
                }
            }

            private class AssemblyLocationEnumerator : IEnumerator
            {
                // Fields
                private readonly IEnumerator pathEnumerator;
                private IAssemblyLocation current;

                // Methods
                public AssemblyLocationEnumerator(IEnumerable paths) {
                    this.pathEnumerator = paths.GetEnumerator();
                }

                /// <summary>
                /// Advances past paths that have no metadata or no assembly self-reference, so only
                /// real assemblies are returned. E.g. for paths [a.dll, x.txt, b.dll] where x.txt
                /// has no metadata, two locations are produced. At the end current is null and
                /// false is returned.
                /// </summary>
                public bool MoveNext() {
                    this.current = null;
                    while (this.current == null) {
                        if (!this.pathEnumerator.MoveNext()) {
                            return false;
                        }
                        string text = (string)this.pathEnumerator.Current;
                        MetadataModule module = new MetadataModule(null, null, text);
                        if (module.HasMetadata() && module.GetSelfAssemblyReference() != null) {
                            this.current = new AssemblyReference2(module.GetSelfAssemblyReference(), module.Location);
                        }
                    }
                    return true;
                }

                /// <summary>
                /// Resets only the path enumerator; Current keeps the previous value until the next
                /// MoveNext.
                /// </summary>
                public void Reset() {
                    this.pathEnumerator.Reset();
                }

                // Properties
                public object Current {
                    // Null before the first MoveNext and after enumeration ends.
                    get {
                        return this.current;
                    }
                }
            }
        }
    }
    /// <summary>
    /// CLI header of a managed image. It can be built fresh with fixed defaults or read from a
    /// stream, and Write emits the fields in the same order the reading constructor consumes them,
    /// so a read header writes back unchanged.
    /// </summary>
    internal sealed class CorHeader {
        private int size;
        private ushort majorRuntimeVersion;
        private ushort minorRuntimeVersion;
        private FileRange metadata;
        private uint flags;
        private int entryPointToken;
        private FileRange resources;
        private FileRange strongNameSignature;
        private FileRange codeManagerTable;
        private FileRange vtableFixups;
        private FileRange exportAddressTableJumps;
        private FileRange managedNativeHeader;

        public CorHeader() {
            // Defaults for a new header: size 72, runtime version 2.0, flags 1, no entry point,
            // and every range zero.
            this.size = 72;
            this.majorRuntimeVersion = 2;
            this.minorRuntimeVersion = 0;
            this.metadata = new FileRange(0u, 0);
            this.flags = 1u;
            this.entryPointToken = 0;
            this.resources = new FileRange(0u, 0);
            this.strongNameSignature = new FileRange(0u, 0);
            this.codeManagerTable = new FileRange(0u, 0);
            this.vtableFixups = new FileRange(0u, 0);
            this.exportAddressTableJumps = new FileRange(0u, 0);
            this.managedNativeHeader = new FileRange(0u, 0);
        }

        /// <summary>
        /// Reads fields in a fixed order; the reader must be positioned at the start of the header.
        /// Write must keep the same order.
        /// </summary>
        public CorHeader(BinaryReader reader) {
            this.size = (int)reader.ReadUInt32();
            this.majorRuntimeVersion = reader.ReadUInt16();
            this.minorRuntimeVersion = reader.ReadUInt16();
            this.metadata = new FileRange(reader);
            this.flags = reader.ReadUInt32();
            this.entryPointToken = reader.ReadInt32();
            this.resources = new FileRange(reader);
            this.strongNameSignature = new FileRange(reader);
            this.codeManagerTable = new FileRange(reader);
            this.vtableFixups = new FileRange(reader);
            this.exportAddressTableJumps = new FileRange(reader);
            this.managedNativeHeader = new FileRange(reader);
        }

        public int GetEntryPointToken() {
            return this.entryPointToken;
        }

        public void SetEntryPointToken(int value) {
            this.entryPointToken = value;
        }

        public FileRange GetMetadata() {
            return this.metadata;
        }

        public FileRange GetStrongNameSignature() {
            return this.strongNameSignature;
        }

        /// <summary>
        /// Field order mirrors the reading constructor exactly; changing one without the other
        /// breaks round-tripping.
        /// </summary>
        public void Write(BinaryWriter writer) {
            writer.Write(this.size);
            writer.Write(this.majorRuntimeVersion);
            writer.Write(this.minorRuntimeVersion);
            this.metadata.Write(writer);
            writer.Write(this.flags);
            writer.Write(this.entryPointToken);
            this.resources.Write(writer);
            this.strongNameSignature.Write(writer);
            this.codeManagerTable.Write(writer);
            this.vtableFixups.Write(writer);
            this.exportAddressTableJumps.Write(writer);
            this.managedNativeHeader.Write(writer);
        }

        public bool Required32Bit {
            get {
                // Bit 2 of flags.
                return (this.flags & 2u) != 0u;
            }
        }
        public FileRange Resources {
            get {
                return this.resources;
            }
        }
        public int Size {
            get {
                return this.size;
            }
        }
    }
}
