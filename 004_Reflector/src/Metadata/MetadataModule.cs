/*
 * Reads a managed PE module from disk and turns its metadata tables, heaps and signatures into the
 * code-model objects exposed through IModule: types, members, references, resources and custom
 * attributes. The constructor parses the PE and CLI headers and reads the assembly and module
 * rows. When an owning assembly is given, it also runs Read(BlobReader) to collect references,
 * files, resources, method bodies and field data. Type and member definitions are built later,
 * once, by EnsureDefinitions. Custom attributes load lazily in three tiers (module, type, member),
 * and each tier first runs the one before it. Tokens carry the table number in the top byte and a
 * one-based row in the low 24 bits, and most setup steps read a table from m_tables and then call
 * Remove on it, so a step has to run before any step that removes a table it still reads.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using Reflector.CodeModel;
using Reflector.CodeModel.Memory;
using ElementType = Reflector.CodeModel.Assembly.ElementType;

namespace Reflector.Metadata {
/// <summary>
/// One instance per loaded file; it is both the module and a reference to itself, so Resolve
/// returns this, and equality, hashing and ordering all go by Name alone.
/// </summary>
internal class MetadataModule : IModule2, IModule, ICustomAttributeProvider, IModuleReference, IComparable {
	/// <summary>
	/// Everything needed later is captured while the file stream is open: headers, heaps, tables,
	/// method bodies, field data and resources. Errors in the file surface as
	/// InvalidOperationException or NotSupportedException from this constructor.
	/// </summary>
	public MetadataModule(IAssemblyManager manager, Assembly2 owner, string file) {
		m_file    = file;
		m_owner   = owner;
		m_manager = manager;
		m_assembly = null;
		m_types = null;
		m_customAttributes = null;
		// The path is expanded through EnvironmentVariableExpander before opening, while m_file
		// and Location keep the unexpanded form.
		using (Stream stream = new FileStream(EnvironmentVariableExpander.ExpandEnvironmentVariables(file), FileMode.Open, FileAccess.Read)) {
			Read(stream);
			// A file without a CLI header directory keeps only the PE facts gathered by
			// Read(Stream). HasMetadata then stays false, so Types yields an empty collection and
			// Attributes yields none.
			if (HasMetadata()) {
				stream.Position = 0;
				Seek(stream);
				MetadataTable assemblyTable  = m_tables[32];
				MetadataTable processorTable = m_tables[33];
				MetadataTable osTable        = m_tables[34];
				// More than one row in either of the two tables after the assembly table is
				// rejected before any assembly data is read.
				if (processorTable.Count > 1 || osTable.Count > 1)
					throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "Module '{0}' contains multiple assembly definitions.", file));
				// Columns are read in row order: hash algorithm, four version parts, a flags word
				// (discarded at the next step), public key blob, name and culture. A module with
				// no assembly row gets no self reference, and GetSelfAssemblyReference returns
				// null.
				if (assemblyTable.Count > 0) {
					m_hashAlgorithm = (HashAlgorithm)(int)assemblyTable.ReadUInt32();
					IAssemblyReference reference = new AssemblyReference();
					reference.Context = this;
					reference.Version = new Version((int)assemblyTable.ReadUInt16(), (int)assemblyTable.ReadUInt16(), (int)assemblyTable.ReadUInt16(), (int)assemblyTable.ReadUInt16());
					assemblyTable.ReadUInt32();
					reference.PublicKey = GetBlob(assemblyTable.ReadBlobIndex());
					reference.Name      = GetString(assemblyTable.ReadStringIndex());
					reference.Culture   = GetString(assemblyTable.ReadStringIndex());
					// The hash value is the strong-name signature gathered by Seek. It stays an
					// empty array when the header has none or every signature byte is zero.
					reference.HashValue = m_strongNameSignature;
					m_assembly = reference;
				}
				MetadataTable moduleTable = m_tables[0];
				// The module table has to supply at least one row, because name, version Guid and
				// the two Guids after it come only from there.
				if (moduleTable.Count < 1)
					throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "Module '{0}' contains zero module definitions.", file));
				m_generation = moduleTable.ReadUInt16();
				m_name       = GetString(moduleTable.ReadStringIndex());
				m_version    = GetGuid(moduleTable.ReadGuidIndex());
				m_encId      = GetGuid(moduleTable.ReadGuidIndex());
				m_encBaseId  = GetGuid(moduleTable.ReadGuidIndex());
				m_tables.Remove(0);
				// Assembly returns m_owner, so this branch runs only when an owner was passed.
				// Only then are references, files, resources, method bodies, field data and the
				// cached attribute constructors set up.
				if (Assembly != null) {
					// The BlobReader is built over the stream from offset zero, so file offsets
					// from m_sections can be used directly as its positions.
					stream.Position = 0;
					BlobReader data = new BlobReader(stream);
					Read(data);
					// Unmanaged resources are read only when the PE resource directory has a
					// nonzero address that maps to a file offset inside the data. Otherwise the
					// collection is left cleared or untouched.
					if (m_resourceAddress > 0) {
						UnmanagedResources.Clear();
						int position = m_sections.GetFileOffset(m_resourceAddress);
						if (position < data.Length) {
							data.Position = position;
							UnmanagedResourceReader resourceReader = new UnmanagedResourceReader(data, m_sections);
							UnmanagedResources.AddRange(resourceReader.UnmanagedResources);
						}
					}
				}
				// These four tables are dropped without being read; nothing later in this class
				// looks them up.
				m_tables.Remove(33);
				m_tables.Remove(34);
				m_tables.Remove(36);
				m_tables.Remove(37);
			}
		}
	}

	#region IComparable Members

	/// <summary>
	/// Ordering uses string.CompareTo on the two names, which is culture-sensitive. Any argument
	/// that is not an IModuleReference, including null, throws ArgumentException.
	/// </summary>
	public int CompareTo(object o) {
		IModuleReference other = o as IModuleReference;
		if (other == null)
			throw new ArgumentException("Argument must be module name", "obj");
		return Name.CompareTo(other.Name);
	}

	#endregion

	#region IModuleReference Members

	public IModule Resolve() {
		return this;
	}

	/// <summary>
	/// Two modules with the same Name are equal even if they come from different files or
	/// assemblies. GetHashCode below hashes the same Name, so the two stay consistent for Hashtable
	/// keys.
	/// </summary>
	public override bool Equals(object other) {
		IModuleReference module = other as IModuleReference;
		return module != null && Name.Equals(module.Name);
	}

	public override int GetHashCode() {
		return Name.GetHashCode();
	}
	#endregion

	/// <summary>
	/// The array is filled only by SetupResources, which runs only when an owner was given. Before
	/// that, or without an owner, this returns null.
	/// </summary>
	internal IResource[] GetResources() {
		return m_resources;
	}

	internal IAssemblyReference GetSelfAssemblyReference() {
		return m_assembly;
	}

	/// <summary>
	/// Finds the declaration behind a reference. For a nested reference it resolves the owner
	/// recursively and matches among that declaration's NestedTypes. For a reference owned by an
	/// assembly reference, it scans the manager's loaded assemblies. Returns null when nothing
	/// matches, including when a nested owner resolves but no nested type equals the reference.
	/// </summary>
	private ITypeDeclaration ResolveTypeDeclaration(ITypeReference type) {
		ITypeReference ownerType = type.Owner as ITypeReference;
		if (ownerType != null) {
			ITypeDeclaration ownerDeclaration = ResolveTypeDeclaration(ownerType);
			if (ownerDeclaration != null) {
				ITypeDeclarationCollection nestedTypes = ownerDeclaration.NestedTypes;
				for (int j = 0; j < nestedTypes.Count; j++) {
					if (type.Equals(nestedTypes[j])) {
						return nestedTypes[j];
					}
				}
			}
		}
		IAssemblyReference reference = type.Owner as IAssemblyReference;
		if (reference != null && m_manager != null) {
			for (int i = 0; i < m_manager.Assemblies.Count; i++) {
				// Only loaded assemblies whose Status is null or empty are considered. Each
				// candidate has to equal the reference before all of its modules' types are
				// scanned with Equals.
				if (m_manager.Assemblies[i].Status == null || m_manager.Assemblies[i].Status.Length == 0) {
					if (reference.Equals(m_manager.Assemblies[i])) {
						IAssembly assembly = m_manager.Assemblies[i];
						if (assembly != null) {
							foreach (IModule module in assembly.Modules) {
								foreach (ITypeDeclaration declaration in module.Types) {
									if (type.Equals(declaration)) {
										return declaration;
									}
								}
							}
						}
					}
				}
			}
		}
		return null;
	}

	#region References related

	private IAssemblyReference ParseAssemblyName(string name) {
		IAssemblyReference reference = new AssemblyReference();
		reference.Context = this;
		string[] parts = name.Split(new char[] { ',' });
		for (int index = 0; index < parts.Length; index++) {
			string part = parts[index].Trim();
			string key = string.Empty;
			string value = part;
			int separator = part.IndexOf("=");
			if (separator != -1) {
				key = part.Substring(0, separator);
				value = part.Substring(separator + 1);
			}
			switch (key.ToLower(CultureInfo.InvariantCulture)) {
				case "": {
					reference.Name = value;
					break;
				}
				case "version": {
					reference.Version = new Version(value);
					break;
				}
				case "culture": {
					reference.Culture = (value == "neutral") ? string.Empty : value;
					break;
				}
				case "publickeytoken": {
					if (value != null && value != "null")
						reference.PublicKeyToken = ParseHexBytes(value);
					break;
				}
				case "publickey": {
					if (value != null && value != "null")
						reference.PublicKey = ParseHexBytes(value);
					break;
				}
				case "retargetable": {
					if (value.ToLower(CultureInfo.InvariantCulture) == "yes")
						reference.Retargetable = true;
					break;
				}
				default: {
					if (key.Length != 0)
						throw new NotSupportedException(string.Format("Unknown attribute '{0}' in module '{1}' in assembly name '{2}'.", key, m_name, name));
					reference.Name = value;
					break;
				}
			}
		}
		return reference;
	}

	/// <summary>
	/// Converts hex text two characters at a time, for example "0aFF" to {0x0A, 0xFF}. With odd
	/// length the last character is ignored: "abc" gives {0xAB}. A non-hex pair makes byte.Parse
	/// throw FormatException.
	/// </summary>
	private static byte[] ParseHexBytes(string str) {
		int cursor = 0;
		byte[] buffer = new byte[str.Length / 2];
		for (int i = 0; i < buffer.Length; i++) {
			string s = new string(new char[] { str[cursor++], str[cursor++] }, 0, 2);
			buffer[i] = byte.Parse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
		}
		return buffer;
	}
	#endregion

	#region Heap reading helpers

	/// <summary>
	/// Offsets at or past the end of the string heap yield an empty string instead of reading out
	/// of range.
	/// </summary>
	internal string GetString(int offset) {
		if (offset < m_stringHeap.Length)
			return BlobReader2.ReadString(m_stringHeap, offset);
		else
			return string.Empty;
	}

	/// <summary>
	/// Blob index 0 yields a new empty array; any other offset is read from the blob heap.
	/// </summary>
	internal byte[] GetBlob(int offset) {
		if (offset != 0)
			return BlobReader2.ReadBlob(m_blobHeap, offset);
		else
			return new byte[0];
	}

	/// <summary>
	/// Value formatting is delegated to the owning assembly, so it needs the constructor to have
	/// been given an owner.
	/// </summary>
	internal string FormatObject(object data) {
		return m_owner.FormatObject(data);
	}
	#endregion

	#region Custom attribute helpers

	/// <summary>
	/// The array grows by exactly one slot per call through a copy, keeping attributes in the order
	/// they were added.
	/// </summary>
	private void AddCustomAttribute(ICustomAttribute attribute) {
		if (m_customAttributes == null) {
			m_customAttributes = new ICustomAttribute[] { attribute };
		} else {
			ICustomAttribute[] array = m_customAttributes;
			m_customAttributes = new ICustomAttribute[array.Length + 1];
			array.CopyTo(m_customAttributes, 0);
			m_customAttributes[array.Length] = attribute;
		}
	}

	/// <summary>
	/// Parameter attributes live in a Hashtable keyed by the declaration object. Each added
	/// attribute replaces the stored array with a copy one slot longer, and GetParameterAttributes
	/// reads it back.
	/// </summary>
	private void AddParameterAttribute(IParameterDeclaration declaration, ICustomAttribute attribute) {
		if (m_parameterAttributes.Contains(declaration)) {
			ICustomAttribute[] attributeArray = (ICustomAttribute[])m_parameterAttributes[declaration];
			ICustomAttribute[] attributeArray2 = new ICustomAttribute[attributeArray.Length + 1];
			attributeArray.CopyTo(attributeArray2, 0);
			attributeArray2[attributeArray.Length] = attribute;
			m_parameterAttributes[declaration] = attributeArray2;
		} else {
			m_parameterAttributes.Add(declaration, new ICustomAttribute[] { attribute });
		}
	}
	#endregion

	#region Object creation helpers

	/// <summary>
	/// Every literal made here, like every expression from CreateEnumFieldExpression, carries
	/// IlOffset -2.
	/// </summary>
	private static ILiteralExpression CreateLiteral(object value) {
		ILiteralExpression expression = new LiteralExpression();
		expression.Value = value;
		expression.IlOffset = -2;
		return expression;
	}
	#endregion

	#region Heap reading helpers

	/// <summary>
	/// An offset past the heap yields null, and an empty blob yields an empty string. Otherwise the
	/// blob bytes are decoded as UTF-16 little-endian by DecodeUnicode, which drops any odd
	/// trailing byte.
	/// </summary>
	internal string GetUserString(int offset) {
		if (offset >= m_userStringHeap.Length)
			return null;
		byte[] buffer = BlobReader2.ReadBlob(m_userStringHeap, offset);
		if (buffer == null || buffer.Length == 0)
			return string.Empty;
		return DecodeUnicode(buffer);
	}

	/// <summary>
	/// Guid indices are one-based and each entry is 16 bytes. For example, offset 3 becomes index 2
	/// and reads bytes 32 to 47. Index 0 yields Guid.Empty.
	/// </summary>
	internal Guid GetGuid(int offset) {
		if (offset != 0) {
			offset--;
			return new Guid(BlobReader2.ReadBlob(m_guidHeap, offset << 4, 16));
		} else {
			return Guid.Empty;
		}
	}
	#endregion

	#region Information resource helpers

	/// <summary>
	/// Metadata presence is decided only by a nonzero CLI header address from Read(Stream).
	/// </summary>
	internal bool HasMetadata() {
		return (m_cliHeaderAddress != 0);
	}

	/// <summary>
	/// Takes a token or row number, masks to the low 24 bits and converts to a zero-based index.
	/// m_standAloneSignatures is only filled by EnsureDefinitions, so this depends on that having
	/// run.
	/// </summary>
	internal int GetStandAloneSignature(int rid) {
		int index = (rid & 0xFFFFFF) - 1;
		return m_standAloneSignatures[index];
	}

	/// <summary>
	/// Two passes over m_files: one counts the entries flagged as containing metadata, the next
	/// copies their names into an array of exactly that size. No file table gives an empty array.
	/// </summary>
	internal string[] GetModuleFileNames() {
		if (m_files != null) {
			int count = 0;
			for (int i = 0; i < m_files.Length; i++) {
				if (m_files[i].HasMetadata())
					count++;
			}
			string[] assemblies = new string[count];
			int index = 0;
			for (int i = 0; i < m_files.Length; i++) {
				if (m_files[i].HasMetadata())
					assemblies[index++] = m_files[i].Name;
			}
			return assemblies;
		}
		return new string[0];
	}
	#endregion

	#region Reading helpers

	/// <summary>
	/// Order matters. Assembly references have to exist before GetCoreAssembly looks for the core
	/// library below. SetupMethodBodies and SetupFieldData have to run before EnsureDefinitions,
	/// which consumes and then clears m_methodBodies and m_fieldData.
	/// </summary>
	private void Read(BlobReader data) {
		SetupAssemblyReferences();
		SetupModuleReferences();
		SetupFiles();
		SetupResources(data);
		SetupAssemblyAttributes();
		SetupMethodBodies(data);
		SetupFieldData(data);

		// These constructor references are built once and reused by the synthetic attributes
		// created from flags, layouts, impl maps, marshal blobs and security blobs. Each gets a
		// Void return type and the listed parameter types.
		IAssemblyReference coreLibrary = GetCoreAssembly(CoreAssembly.CoreLib);
		m_dllImportConstructor      = CreateConstructorReference(new TypeReference2(coreLibrary, "System.Runtime.InteropServices", "DllImportAttribute"), GetCoreType(ElementType.Void), new IType[] { GetCoreType(ElementType.String) });
		m_fieldOffsetConstructor    = CreateConstructorReference(new TypeReference2(coreLibrary, "System.Runtime.InteropServices", "FieldOffsetAttribute"), GetCoreType(ElementType.Void), new IType[] { GetCoreType(ElementType.Int32) });
		m_inConstructor             = CreateConstructorReference(new TypeReference2(coreLibrary, "System.Runtime.InteropServices", "InAttribute"), GetCoreType(ElementType.Void), new IType[0]);
		m_outConstructor            = CreateConstructorReference(new TypeReference2(coreLibrary, "System.Runtime.InteropServices", "OutAttribute"), GetCoreType(ElementType.Void), new IType[0]);
		m_optionalConstructor       = CreateConstructorReference(new TypeReference2(coreLibrary, "System.Runtime.InteropServices", "OptionalAttribute"), GetCoreType(ElementType.Void), new IType[0]);
		m_comImportConstructor      = CreateConstructorReference(new TypeReference2(coreLibrary, "System.Runtime.InteropServices", "ComImportAttribute"), GetCoreType(ElementType.Void), new IType[0]);
		m_preserveSigConstructor    = CreateConstructorReference(new TypeReference2(coreLibrary, "System.Runtime.InteropServices", "PreserveSigAttribute"), GetCoreType(ElementType.Void), new IType[0]);
		m_serializableConstructor   = CreateConstructorReference(new TypeReference2(coreLibrary, "System", "SerializableAttribute"), GetCoreType(ElementType.Void), new IType[0]);
		m_nonSerializedConstructor  = CreateConstructorReference(new TypeReference2(coreLibrary, "System", "NonSerializedAttribute"), GetCoreType(ElementType.Void), new IType[0]);
		m_marshalAsConstructor      = CreateConstructorReference(new TypeReference2(coreLibrary, "System.Runtime.InteropServices", "MarshalAsAttribute"), GetCoreType(ElementType.Void), new IType[] { GetCoreEnumType(CoreEnumType.UnmanagedType) });
		m_structLayoutConstructor   = CreateConstructorReference(new TypeReference2(coreLibrary, "System.Runtime.InteropServices", "StructLayoutAttribute"), GetCoreType(ElementType.Void), new IType[] { GetCoreEnumType(CoreEnumType.LayoutKind) });
		m_methodImplConstructor     = CreateConstructorReference(new TypeReference2(coreLibrary, "System.Runtime.CompilerServices", "MethodImplAttribute"), GetCoreType(ElementType.Void), new IType[] { GetCoreEnumType(CoreEnumType.MethodImplOptions) });
		m_permissionSetConstructor  = CreateConstructorReference(new TypeReference2(coreLibrary, "System.Security.Permissions", "PermissionSetAttribute"), GetCoreType(ElementType.Void), new IType[] { GetCoreEnumType(CoreEnumType.SecurityAction) });
		m_typeForwardedToConstructor = CreateConstructorReference(new TypeReference2(coreLibrary, "System.Runtime.CompilerServices", "TypeForwardedToAttribute"), GetCoreType(ElementType.Void), new IType[] { GetCoreType(ElementType.Type) });
		// DefaultParameterValueAttribute is placed in the System assembly rather than the core
		// library, so it goes through the second GetCoreAssembly slot.
		IAssemblyReference systemAssembly = GetCoreAssembly(CoreAssembly.SystemAssembly);
		m_defaultParameterValueConstructor = CreateConstructorReference(new TypeReference2(systemAssembly, "System.Runtime.InteropServices", "DefaultParameterValueAttribute"), GetCoreType(ElementType.Void), new IType[] { GetCoreType(ElementType.Object) });
	}

	/// <summary>
	/// Clears and refills AssemblyReferences from table 35, one reference per row and in row order.
	/// ResolveScope and SetupResources index this list by row.
	/// </summary>
	private void SetupAssemblyReferences() {
		AssemblyReferences.Clear();
		MetadataTable table = m_tables[35];
		int count = table.Count;
		for (int i = 0; i < count; i++) {
			IAssemblyReference reference = new AssemblyReference();
			reference.Context = this;
			reference.Version = new Version((int)table.ReadUInt16(), (int)table.ReadUInt16(), (int)table.ReadUInt16(), (int)table.ReadUInt16());
			uint flags = table.ReadUInt32();
			// Bit 0x1 of the row flags decides whether the blob is stored as the full PublicKey or
			// as the PublicKeyToken. Bit 0x100 sets Retargetable.
			if ((flags & 0x00000001) != 0)
				reference.PublicKey = GetBlob(table.ReadBlobIndex());
			else
				reference.PublicKeyToken = GetBlob(table.ReadBlobIndex());
			reference.Retargetable = ((flags & 0x00000100) != 0);
			reference.Name         = GetString(table.ReadStringIndex());
			reference.Culture      = GetString(table.ReadStringIndex());
			reference.HashValue    = GetBlob(table.ReadBlobIndex());
			AssemblyReferences.Add(reference);
		}
		m_tables.Remove(35);
	}

	/// <summary>
	/// One ModuleReference per row of table 26, in row order. ResolveScope and
	/// CreateDllImportAttribute look entries up by zero-based row index.
	/// </summary>
	private void SetupModuleReferences() {
		ModuleReferences.Clear();
		MetadataTable table = m_tables[26];
		int count = table.Count;
		for (int i = 0; i < count; i++) {
			ModuleReference reference = new ModuleReference();
			reference.Context = this;
			reference.Name    = GetString(table.ReadStringIndex());
			ModuleReferences.Add(reference);
		}
		m_tables.Remove(26);
	}

	/// <summary>
	/// A file row whose flags word is zero is recorded as containing metadata. GetModuleFileNames
	/// lists only those rows.
	/// </summary>
	private void SetupFiles() {
		MetadataTable table = m_tables[38];
		m_files       = new ModuleFileEntry[table.Count];
		for (int i = 0; i < m_files.Length; i++) {
			ModuleFileEntry file = new ModuleFileEntry();
			file.SetContainsMetadata(table.ReadUInt32() == 0);
			file.Name      = GetString(table.ReadStringIndex());
			file.HashValue = GetBlob(table.ReadBlobIndex());
			m_files[i]     = file;
		}
		m_tables.Remove(38);
	}

	/// <summary>
	/// Builds one resource per manifest row. A zero implementation index means the data sits in
	/// this file's CLI resources area; an implementation pointing to the file table gives a
	/// FileResource. Any row left without a resource throws.
	/// </summary>
	private void SetupResources(BlobReader data) {
		MetadataTable manifestTable   = m_tables[40];
		m_resources              = new IResource[manifestTable.Count];
		for (int i = 0; i < m_resources.Length; i++) {
			long offset         = manifestTable.ReadUInt32();
			uint flags           = manifestTable.ReadUInt32();
			string name         = GetString(manifestTable.ReadStringIndex());
			// The coded index comes back as a full token; zero means no implementation, so the
			// resource is embedded here.
			int token          = manifestTable.ReadCodedIndex(0x50);
			m_resources[i] = null;
			if (token == 0x00000000) {
				IEmbeddedResource resource = new EmbeddedResource();
				resource.Module     = this;
				resource.Name       = name;
				resource.Visibility = ((flags & 0x07) == 0x01)
									  ? ResourceVisibility.Public
									  : ResourceVisibility.Private;
				resource.Value      = null;
				// Embedded data is read only when the CLI resources area exists (offset not -1)
				// and the row offset is below the data length. The bytes start with a 4-byte
				// length, for example at m_resourcesOffset + 0x40 for row offset 0x40.
				if (m_resourcesOffset != -1 && offset < data.Length) {
					data.Position = m_resourcesOffset + (int)offset;
					long length   = data.ReadUInt32();
					// The length has to fit in int. With a known area size, offset plus length
					// must not exceed it; without one, the bytes must end before the data ends.
					// Otherwise Value stays null.
					if (length < int.MaxValue) {
						if (m_resourcesSize != 0) {
							if (offset + length <= m_resourcesSize)
								resource.Value = data.ReadBytes((int)length);
						} else if (data.Position + length < data.Length)
							resource.Value = data.ReadBytes((int)length);
					}
				}
				m_resources[i] = resource;
			} else {
				// The top byte of the implementation token selects the target table and the low 24
				// bits give the one-based row. Here 0x26 names a file row, used to copy its name
				// and hash.
				int cursor = token >> 24;
				int index  = (token & 0xFFFFFF) - 1;
				switch (cursor) {
					case 0x23: {
						IAssemblyReference assembly = m_assemblyReferences[index];
						m_resources[i]       = null;
						throw new NotSupportedException("Assembly reference resource.");
					}
					// A file resource keeps the row offset and takes Location and HashValue from
					// the matching m_files entry, so SetupFiles has to run first.
					case 0x26: {
						IFileResource resource = new FileResource();
						resource.Module       = this;
						resource.Name         = name;
						resource.Visibility   = ((flags & 0x07) == 0x01)
												? ResourceVisibility.Public
												: ResourceVisibility.Private;
						resource.Offset       = (int)offset;
						resource.Location     = m_files[index].Name;
						resource.HashValue    = m_files[index].HashValue;
						m_resources[i]        = resource;
						break;
					}
				}
			}
			// Unhandled implementation tables leave the slot null, and any null slot aborts
			// loading with NotSupportedException.
			if (m_resources[i] == null)
				throw new NotSupportedException(string.Format(CultureInfo.InvariantCulture, "Unabled to read resource '{0}'.", name));
		}
		m_tables.Remove(40);
	}

	/// <summary>
	/// Turns the single assembly row into synthetic attributes on the owner. AssemblyVersion is
	/// always added. AssemblyAlgorithmId is added only when the hash algorithm differs from 0x8004,
	/// and AssemblyFlags only when a flag bit above the lowest is set. Zero or several rows add
	/// nothing.
	/// </summary>
	private void SetupAssemblyAttributes() {
		MetadataTable table = m_tables[32];
		if (table.Count == 1) {
			uint hashAlgId       = table.ReadUInt32();
			Version version = new Version((int)table.ReadUInt16(), (int)table.ReadUInt16(), (int)table.ReadUInt16(), (int)table.ReadUInt16());
			uint flags = table.ReadUInt32();
			TypeReference2 versionType = new TypeReference2(GetCoreAssembly(CoreAssembly.CoreLib), "System.Reflection", "AssemblyVersionAttribute");
			IMethodReference versionConstructor = CreateConstructorReference(versionType, GetCoreType(ElementType.Void), new IType[] { GetCoreType(ElementType.String) });
			m_owner.AddCustomAttribute(new CustomAttributeValue(versionConstructor, new IExpression[] { CreateLiteral(version.ToString()) }));
			// Example: hash algorithm 0x8004 adds no algorithm attribute, while any other value is
			// written as a raw literal argument.
			if (hashAlgId != 0x00008004) {
				TypeReference2 algorithmType    = new TypeReference2(GetCoreAssembly(CoreAssembly.CoreLib), "System.Reflection", "AssemblyAlgorithmIdAttribute");
				IMethodReference algorithmConstructor = CreateConstructorReference(algorithmType, GetCoreType(ElementType.Void), new IType[] { GetCoreEnumType(CoreEnumType.AssemblyHashAlgorithm) });
				m_owner.AddCustomAttribute(new CustomAttributeValue(algorithmConstructor, new IExpression[] { CreateLiteral(hashAlgId) }));
			}
			// Flags of 0x1 give no flags attribute; 0x4001 gives one whose literal argument is the
			// whole flags value, including bit 0x1.
			if ((flags & 0xFFFFFFFE) != 0) {
				TypeReference2 flagsType       = new TypeReference2(GetCoreAssembly(CoreAssembly.CoreLib), "System.Reflection", "AssemblyFlagsAttribute");
				IMethodReference flagsConstructor    = CreateConstructorReference(flagsType, GetCoreType(ElementType.Void), new IType[] { GetCoreEnumType(CoreEnumType.AssemblyNameFlags) });
				m_owner.AddCustomAttribute(new CustomAttributeValue(flagsConstructor, new IExpression[] { CreateLiteral(flags) }));
			}
		}
		m_tables.Remove(32);
	}

	/// <summary>
	/// Copies the initial data of fields stored at an RVA. Sizes come from the field signature,
	/// with class-layout sizes or the enum's underlying type used for value types. Each read is
	/// bounds-checked against the sections. m_fieldData is indexed by field row and consumed by
	/// SetupTypeDefinitions.
	/// </summary>
	private void SetupFieldData(BlobReader data) {
		MetadataTable layoutTable = m_tables[15];
		int count             = layoutTable.Count;
		// Class sizes from the layout table, indexed by zero-based type-definition row. A zero
		// entry means no explicit size, and GetTypeSize then tries the enum underlying type.
		int[] sizes       = new int[m_tables[2].Count];
		for (int i = 0; i < count; i++) {
			layoutTable.ReadUInt16();
			int size = (int)layoutTable.ReadUInt32();
			int rid  = layoutTable.ReadTableIndex(2);
			// Rows whose parent index reads back as -1 are skipped, leaving that type's size at
			// zero.
			if (rid != -1) {
				int index  = (rid & 0xFFFFFF) - 1;
				sizes[index] = size;
			}
		}
		MetadataTable fieldTable   = m_tables[4];
		int fieldCount      = fieldTable.Count;
		int[] fieldSizes = new int[fieldCount];
		for (int i = 0; i < fieldCount; i++) {
			// Position is set explicitly by row so each field row is read from its start
			// regardless of earlier reads.
			fieldTable.Position = i;
			ushort flags    = fieldTable.ReadUInt16();
			fieldTable.ReadStringIndex();
			int signature = fieldTable.ReadBlobIndex();
			// Only fields with flag 0x0100 get a size. Others keep 0 and read no bytes below.
			if ((flags & 0x0100) != 0) {
				BlobReader reader = AcquireBuffer(signature);
				// A field signature starts with a byte whose low nibble is 6. The element type
				// after it drives GetTypeSize; for example, signature 06 08 gives 4 bytes.
				if ((reader.ReadCompressedInt() & 0x0F) == 6)
					fieldSizes[i] = GetTypeSize(reader, sizes);
				ReleaseBuffer(reader);
			}
		}
		MetadataTable rvaTable       = m_tables[29];
		count                  = rvaTable.Count;
		uint[] rvas = new uint[count];
		int[] fieldIndexes = new int[count];
		m_fieldData       = new byte[fieldCount][];
		// All RVA rows are buffered before any data is read. The field column comes back as a
		// token, and its low 24 bits give the one-based field row.
		for (int i = 0; i < count; i++) {
			rvas[i] = rvaTable.ReadUInt32();
			fieldIndexes[i]  = rvaTable.ReadTableIndex(4);
		}
		for (int i = 0; i < count; i++) {
			uint rva = rvas[i];
			int row      = (fieldIndexes[i] & 0xFFFFFF) - 1;
			if (rva != 0) {
				int fieldSize = fieldSizes[row];
				// Both the first and the last byte of the field data must lie in a mapped section.
				// For RVA 0x2050 and size 16 the checks are 0x2050 and 0x205F. Data outside leaves
				// the field's entry null.
				if (m_sections.ContainsAddress(rva) && m_sections.ContainsAddress((uint)((long)rva + fieldSize - 1))) {
					data.Position = m_sections.GetFileOffset(rva);
					m_fieldData[row] = data.ReadBytes(fieldSize);
				}
			}
		}
		m_tables.Remove(29);
	}

	/// <summary>
	/// Reads each method's body header at its RVA and stores either raw bytes or a MethodBodyReader
	/// in m_methodBodies, indexed by method row. Methods without a body keep null. The table stays
	/// for SetupTypeDefinitions.
	/// </summary>
	private void SetupMethodBodies(BlobReader data) {
		MetadataTable table   = m_tables[6];
		int count = table.Count;
		m_methodBodies  = new object[count];
		uint[] rvaTable = new uint[count];
		int[] names = new int[count];
		ushort[] implFlags = new ushort[count];
		ushort[] flags = new ushort[count];
		// The signature and parameter-list columns are read only to move past them;
		// SetupTypeDefinitions reads those columns again later.
		for (int i = 0; i < count; i++) {
			rvaTable[i]   = table.ReadUInt32();
			implFlags[i]  = table.ReadUInt16();
			flags[i]      = table.ReadUInt16();
			names[i]      = table.ReadStringIndex();
			table.ReadBlobIndex();
			table.ReadTableIndex(8);
		}
		for (int i = 0; i < count; i++) {
			uint rva = rvaTable[i];
			// A body is read only when the RVA is nonzero, the low two impl-flag bits are not 1,
			// and IsDeleted says the method is not a deleted placeholder.
			if (rva != 0x00000000 && ((implFlags[i] & 0x0003) != 0x0001) && !IsDeleted(flags[i], names[i])) {
				data.Position = m_sections.GetFileOffset(rva);
				byte value    = data.ReadByte();
				// The low two bits of the first byte pick the header form. For example, 0x1A has
				// low bits 2, a tiny header, and 0x1A >> 2 = 6 bytes of code are copied. Low bits
				// 0 or 1 store an empty array.
				switch (value & 0x3) {
					case 0x0:
					case 0x1: {
						m_methodBodies[i] = new byte[0];
						break;
					}
					case 0x2: {
						m_methodBodies[i] = data.ReadBytes(value >> 2);
						break;
					}
					// Fat header: the low 12 bits of the two header bytes become size and the high
					// nibble of the second byte becomes flag. For bytes 0x13 0x30, flag is 3 and
					// size is 0x13, which fits in one byte, so a MethodBodyReader is created. Any
					// other combination stores an empty array.
					case 0x3: {
						int next  = data.ReadByte();
						int flag = (next >> 4);
						int size = value | ((next & 0x0F) << 8);
						if (flag == 0x3 && (size & ~0xFF) == 0x00)
							m_methodBodies[i] = new MethodBodyReader(data, size);
						else
							m_methodBodies[i] = new byte[0];
						break;
					}
				}
			}
		}
	}

	/// <summary>
	/// Builds every definition once, guarded by m_typeDefinitions being null. Pointer tables come
	/// first because DecodePointer needs them, then type and method specs and type references,
	/// which interface and constraint resolution read. Type definitions then fill fields, methods,
	/// properties, events and parameters, which constants, semantics, generic parameters and method
	/// implementations index.
	/// </summary>
	private void EnsureDefinitions() {
		if (m_typeDefinitions == null) {
			SetupFieldPointers();
			SetupMethodPointers();
			SetupPropertyPointers();
			SetupEventPointers();
			SetupParamPointers();
			SetupTypeSpecs();
			SetupMethodSpecs();
			SetupTypeReferences();
			SetupTypeDefinitions();
			SetupInterfaces();
			SetupNestedClasses();
			SetupMethodSemantics();
			SetupConstants();
			SetupGenericParameters();
			SetupGenericParameterConstraints();
			SetupMethodImplementations();
			SetupStandAloneSignatures();
			CheckEncodingLog();
			CheckEncodingMap();
		}
	}

	/// <summary>
	/// Each pointer table maps a logical row to a physical one. Rows are stored as tokens for
	/// DecodePointer, and an empty table leaves tokens unchanged there.
	/// </summary>
	private void SetupFieldPointers() {
		MetadataTable table = m_tables[3];
		int count       = table.Count;
		m_fieldPointers = new int[count];
		for (int i = 0; i < count; i++)
			m_fieldPointers[i] = table.ReadTableIndex(3);
		m_tables.Remove(3);
	}

	private void SetupMethodPointers() {
		MetadataTable table = m_tables[5];
		int count       = table.Count;
		m_methodPointers = new int[count];
		for (int i = 0; i < count; i++)
			m_methodPointers[i] = table.ReadTableIndex(5);
		m_tables.Remove(5);
	}

	private void SetupPropertyPointers() {
		MetadataTable table = m_tables[22];
		int count       = table.Count;
		m_propertyPointers = new int[count];
		for (int i = 0; i < count; i++)
			m_propertyPointers[i] = table.ReadTableIndex(22);
		m_tables.Remove(22);
	}

	private void SetupEventPointers() {
		MetadataTable table = m_tables[19];
		int count       = table.Count;
		m_eventPointers = new int[count];
		for (int i = 0; i < count; i++)
			m_eventPointers[i] = table.ReadTableIndex(19);
		m_tables.Remove(19);
	}

	private void SetupParamPointers() {
		MetadataTable table = m_tables[7];
		int count       = table.Count;
		m_paramPointers = new int[count];
		for (int i = 0; i < count; i++)
			m_paramPointers[i] = table.ReadTableIndex(7);
		m_tables.Remove(7);
	}

	/// <summary>
	/// Only the signature blob index of each TypeSpec row is kept; ResolveTypeSpec decodes it on
	/// demand.
	/// </summary>
	private void SetupTypeSpecs() {
		MetadataTable table = m_tables[27];
		m_typeSpecSignatures = new int[table.Count];
		for (int i = 0; i < m_typeSpecSignatures.Length; i++)
			m_typeSpecSignatures[i] = table.ReadBlobIndex();
		m_tables.Remove(27);
	}

	/// <summary>
	/// Each MethodSpec row keeps the coded method token and the instantiation blob, and
	/// ResolveMethodSpec combines the two later.
	/// </summary>
	private void SetupMethodSpecs() {
		MetadataTable table = m_tables[43];
		m_methodSpecMethods = new int[table.Count];
		m_methodSpecSignatures = new int[table.Count];
		for (int i = 0; i < m_methodSpecMethods.Length; i++) {
			m_methodSpecMethods[i] = table.ReadCodedIndex(0x48);
			m_methodSpecSignatures[i] = table.ReadBlobIndex();
		}
		m_tables.Remove(43);
	}

	/// <summary>
	/// All TypeReference2 objects are allocated before any is initialized. A reference whose scope
	/// is another type reference (a nested reference) can then point at a later row's object before
	/// that row has been read.
	/// </summary>
	private void SetupTypeReferences() {
		MetadataTable table = m_tables[1];
		m_typeReferences = new TypeReference2[table.Count];
		for (int i = 0; i < m_typeReferences.Length; i++)
			m_typeReferences[i] = new TypeReference2();
		for (int i = 0; i < m_typeReferences.Length; i++) {
			int resScope        = table.ReadCodedIndex(0x44);
			string name         = GetString(table.ReadStringIndex());
			string nameSpace    = GetString(table.ReadStringIndex());
			// Each reference receives its own token, table 1 in the top byte and the one-based
			// row, so row 0 becomes 0x01000001.
			m_typeReferences[i].Initialize(ResolveScope(resScope), nameSpace, name, 0x01000000 | (i + 1));
		}
		m_tables.Remove(1);
	}

	/// <summary>
	/// Creates every type definition with its fields and methods, then attaches properties and
	/// events through their map tables, then matches parameter rows to methods. Field, method,
	/// property and event rows are addressed through DecodePointer. Afterwards it clears
	/// m_methodBodies and m_fieldData and removes the tables it consumed.
	/// </summary>
	private void SetupTypeDefinitions() {
		MetadataTable typeDefTable   = m_tables[2];
		int typeDefCount             = typeDefTable.Count;
		MetadataTable fieldTable     = m_tables[4];
		int fieldCount               = fieldTable.Count;
		MetadataTable methodTable    = m_tables[6];
		int methodCount              = methodTable.Count;
		MetadataTable propertyTable  = m_tables[23];
		int propertyCount            = propertyTable.Count;
		MetadataTable eventTable     = m_tables[20];
		int eventCount               = eventTable.Count;
		MetadataTable paramTable     = m_tables[8];
		int paramCount               = paramTable.Count;
		m_typeDefinitions = new MetadataTypeDeclaration[typeDefCount];
		m_methods         = new MethodReference2[methodCount];
		m_fields          = new FieldDefinition[fieldCount];
		m_properties      = new PropertyReference[propertyCount];
		m_events          = new EventDeclaration2[eventCount];
		ushort[] packingSizes = new ushort[typeDefCount];
		uint[] classSizes     = new uint[typeDefCount];
		// Packing and class sizes per type-definition row feed the StructLayout attribute decision
		// below.
		ReadClassLayouts(packingSizes, classSizes);
		// Each list array gets one extra sentinel entry past the last row, so the last type's
		// range can be computed the same way as the others.
		int[] fieldLists = new int[typeDefCount + 1];
		fieldLists[typeDefCount] = 0x04000000 | (fieldCount + 1);
		int[] methodLists = new int[typeDefCount + 1];
		methodLists[typeDefCount] = 0x06000000 | (methodCount + 1);
		for (int i = 0; i < typeDefCount; i++) {
			uint flags            = typeDefTable.ReadUInt32();
			string name           = GetString(typeDefTable.ReadStringIndex());
			string nameSpace      = GetString(typeDefTable.ReadStringIndex());
			int extends           = typeDefTable.ReadCodedIndex(0x40);
			// Bits 0x1000 and 0x2000 of the type flags add ComImport and Serializable attributes.
			MetadataTypeDeclaration declaration = new MetadataTypeDeclaration(this, 0x02000000 | (i + 1), flags, name, nameSpace, extends);
			if ((flags & 0x1000) != 0)
				declaration.AddCustomAttribute(new CustomAttributeValue(m_comImportConstructor, null));
			if ((flags & 0x2000) != 0)
				declaration.AddCustomAttribute(new CustomAttributeValue(m_serializableConstructor, null));
			// A StructLayout attribute is added when the layout bits 0x18 are set, or when the
			// layout table gave a nonzero class size or packing.
			if ((flags & 0x18) != 0 || classSizes[i] != 0 || packingSizes[i] != 0) {
				ICustomAttribute attribute = CreateStructLayoutAttribute(flags, classSizes[i], packingSizes[i]);
				declaration.AddCustomAttribute(attribute);
			}
			m_typeDefinitions[i] = declaration;
			// The field and method list columns hold the first owned row as a token; the next
			// type's value marks where this type's rows end.
			fieldLists[i]  = typeDefTable.ReadTableIndex(4);
			methodLists[i] = typeDefTable.ReadTableIndex(6);
		}
		// Parameter lists are indexed by method row and filled as methods are read below; the
		// extra slot holds a sentinel of paramCount + 1.
		int[] paramLists = new int[methodCount + 1];
		paramLists[methodCount] = 0x08000000 | (paramCount + 1);
		MetadataTable propertyMapTable = m_tables[21];
		int propertyMapCount           = propertyMapTable.Count;
		// The parent arrays hold zero-based type rows, and the final -1 entry has no parent. The
		// list arrays hold first-row tokens, with a sentinel of count + 1 at the end.
		int[] propertyParents          = new int[propertyMapCount + 1];
		int[] propertyLists            = new int[propertyMapCount + 1];
		propertyParents[propertyMapCount] = -1;
		propertyLists[propertyMapCount]   = 0x17000000 | (propertyCount + 1);
		for (int i = 0; i < propertyMapCount; i++) {
			propertyParents[i] = (propertyMapTable.ReadTableIndex(2) & 0xFFFFFF) - 1;
			propertyLists[i]   = propertyMapTable.ReadTableIndex(23);
		}
		MetadataTable eventMapTable = m_tables[18];
		int eventMapCount           = eventMapTable.Count;
		int[] eventParents          = new int[eventMapCount + 1];
		int[] eventLists            = new int[eventMapCount + 1];
		eventParents[eventMapCount] = -1;
		eventLists[eventMapCount]   = 0x14000000 | (eventCount + 1);
		for (int i = 0; i < eventMapCount; i++) {
			eventParents[i] = (eventMapTable.ReadTableIndex(2) & 0xFFFFFF) - 1;
			eventLists[i]   = eventMapTable.ReadTableIndex(20);
		}
		// Example: with five fields and field lists 1, 1, 4 plus sentinel 6, type 0 owns none,
		// type 1 owns rows 1 to 3 and type 2 owns rows 4 and 5.
		for (int i = 0; i < m_typeDefinitions.Length; i++) {
			MetadataTypeDeclaration declaration = m_typeDefinitions[i];
			FieldDefinition[] fields = null;
			int index         = fieldLists[i];
			// The range is the difference of the low 24-bit row numbers between this type's list
			// start and the next one's. A zero or negative range leaves the array null.
			int range         = (fieldLists[i + 1] & 0xFFFFFF) - (index & 0xFFFFFF);
			if (range > 0) {
				fields  = new FieldDefinition[range];
				for (int j = 0; j < range; j++) {
					// The logical field index is mapped through the field pointer table when there
					// is one, and the physical row is then read by position.
					int row    = (DecodePointer(index) & 0xFFFFFF) - 1;
					fieldTable.Position  = row;
					ushort fieldFlags  = fieldTable.ReadUInt16();
					int name           = fieldTable.ReadStringIndex();
					int signature      = fieldTable.ReadBlobIndex();
					FieldDefinition field = new FieldDefinition(declaration, fieldFlags, name, signature);
					// Fields flagged 0x0100 get the bytes read by SetupFieldData as a literal
					// initializer; a null entry means no data was read.
					if ((fieldFlags & 0x0100) != 0) {
						byte[] data = m_fieldData[row];
						if (data != null)
							field.Initializer = CreateLiteral(data);
					}
					if ((fieldFlags & 0x0080) != 0)
						field.AddCustomAttribute(new CustomAttributeValue(m_nonSerializedConstructor, null));
					m_fields[row] = fields[j] = field;
					index++;
				}
			}
			MethodReference2[] methods = null;
			index = methodLists[i];
			range = (methodLists[i + 1] & 0xFFFFFF) - (index & 0xFFFFFF);
			if (range > 0) {
				methods = new MethodReference2[range];
				for (int j = 0; j < range; j++) {
					int row       = (DecodePointer(index) & 0xFFFFFF) - 1;
					methodTable.Position = row;
					methodTable.ReadUInt32();
					ushort implFlags   = methodTable.ReadUInt16();
					ushort methodFlags = methodTable.ReadUInt16();
					string name    = GetString(methodTable.ReadStringIndex());
					int signature = methodTable.ReadBlobIndex();
					// The method is created with its logical list token (index) rather than the
					// physical row, and with the body captured earlier for that physical row.
					MethodReference2 method = new MethodReference2(declaration, index, methodFlags, name, signature, m_methodBodies[row]);
					if ((implFlags & 0x0080) != 0)
						method.AddCustomAttribute(new CustomAttributeValue(m_preserveSigConstructor, null));
					// Bit 0x80 has already become a PreserveSig attribute and is cleared, so only
					// the remaining impl bits decide whether a MethodImpl attribute is added.
					implFlags &= 0xFF7F;
					if (implFlags != 0) {
						ICustomAttribute attribute = CreateMethodImplAttribute(implFlags);
						method.AddCustomAttribute(attribute);
					}
					m_methods[row] = methods[j] = method;
					// The parameter list column is the last in the row, so it is read after the
					// other columns and stored under the method's physical row.
					paramLists[row] = methodTable.ReadTableIndex(8);
					index++;
				}
			}
			declaration.SetFields(fields);
			declaration.SetMethods(methods);
		}
		// For each map row, the range ends at the next entry's start minus one. Entries whose
		// start is past the property count are skipped by moving further along. Example: three
		// properties with lists 1 and 4 give rows 0 to 2 to the first parent; with a fourth row
		// and lists 1, 4 and sentinel 5, the second parent gets row 3.
		if (propertyCount != 0) {
			for (int i = 0; i < propertyParents.Length - 1; i++) {
				MetadataTypeDeclaration parent = null;
				if (propertyParents[i] != -1)
					parent = m_typeDefinitions[propertyParents[i]];
				int index = propertyLists[i];
				int start = (index & 0xFFFFFF) - 1;
				if (start < propertyCount) {
					int next = 1;
					int end  = (propertyLists[i + next] & 0xFFFFFF) - 1;
					// When the next entry points beyond the property count, the scan moves to
					// later entries until it finds an end that fits or reaches the end of the
					// array.
					while (end > propertyCount) {
						next++;
						if (next >= propertyLists.Length)
							break;
						end = (propertyLists[i + next] & 0xFFFFFF) - 1;
					}
					if (end <= propertyCount) {
						int range = end - start;
						PropertyReference[] properties = new PropertyReference[range];
						for (int j = 0; j < range; j++) {
							int row = (DecodePointer(index) & 0xFFFFFF) - 1;
							propertyTable.Position = row;
							ushort propertyFlags = propertyTable.ReadUInt16();
							int name             = propertyTable.ReadStringIndex();
							int signature        = propertyTable.ReadBlobIndex();
							PropertyReference property = new PropertyReference(parent, propertyFlags, name, signature);
							m_properties[row] = properties[j] = property;
							index++;
						}
						// Properties from a map row without a parent are still created and stored
						// in m_properties, but are attached to no type.
						if (parent != null)
							parent.SetProperties(properties);
					}
				}
			}
		}
		if (eventCount != 0) {
			for (int i = 0; i < eventParents.Length - 1; i++) {
				MetadataTypeDeclaration parent = null;
				if (eventParents[i] != -1)
					parent = m_typeDefinitions[eventParents[i]];
				int index = eventLists[i];
				int start = (index & 0xFFFFFF) - 1;
				if (start < eventCount) {
					int next = 1;
					int end  = (eventLists[i + next] & 0xFFFFFF) - 1;
					while (end > eventCount) {
						next++;
						if (next >= eventLists.Length)
							break;
						end = (eventLists[i + next] & 0xFFFFFF) - 1;
					}
					if (end <= eventCount) {
						int range = end - start;
						EventDeclaration2[] events = new EventDeclaration2[range];
						for (int j = 0; j < range; j++) {
							int row = (DecodePointer(index) & 0xFFFFFF) - 1;
							eventTable.Position = row;
							ushort eventFlags = eventTable.ReadUInt16();
							int name          = eventTable.ReadStringIndex();
							int eventType     = eventTable.ReadCodedIndex(0x40);
							EventDeclaration2 eventDeclaration = new EventDeclaration2(parent, eventFlags, name, eventType);
							m_events[row] = events[j] = eventDeclaration;
							index++;
						}
						if (parent != null)
							parent.SetEvents(events);
					}
				}
			}
		}
		// Bodies and field data are only needed while the definitions above are built and are
		// released here.
		m_methodBodies = null;
		m_fieldData = null;
		MetadataTable memberRefTable = m_tables[10];
		// Member references are cached lazily by ResolveMemberReference. m_parameters maps each
		// parameter row to either a method's return-type object (sequence 0) or its parameter
		// declaration.
		m_memberReferences = new IMemberReference[memberRefTable.Count];
		m_parameters = new object[paramCount];
		// Example: if method 0's list starts at row 1 and method 1's at row 3, method 0 owns
		// parameter rows 1 and 2. A method whose list reads as zero owns none.
		for (int i = 0; i < methodCount; i++) {
			MethodReference2 method = m_methods[i];
			int index         = paramLists[i];
			int range         = 0;
			int start         = (index & 0xFFFFFF) - 1;
			// The end is the first following entry whose low bits are nonzero, with the sentinel
			// catching the last method.
			if (start != -1) {
				int next = i + 1;
				int end = -1;
				while (end == -1 && next < paramLists.Length) {
					end = (paramLists[next] & 0xFFFFFF) - 1;
					next++;
				}
				if (end != -1)
					range  = end - start;
			}
			for (int j = 0; j < range; j++) {
				int row       = (DecodePointer(index) & 0xFFFFFF) - 1;
				paramTable.Position  = row;
				ushort paramFlags  = paramTable.ReadUInt16();
				int sequence       = paramTable.ReadUInt16();
				int name           = paramTable.ReadStringIndex();
				// Parameter flags are recorded for every row, including sequence 0, which
				// describes the return value.
				method.SetParameterFlags(sequence, paramFlags);
				// Sequence 0 maps the row to the return type. Other sequences are one-based
				// positions in the method's signature parameters.
				if (sequence == 0)
					m_parameters[row] = method.ReturnType;
				else {
					int parameterCount = method.GetParameterCount();
					if ((sequence - 1) < parameterCount) {
						method.SetParameterNameIndex(sequence, name);
						m_parameters[row] = method.GetParameter(sequence - 1);
					} else {
						// A sequence past the signature's parameters is tolerated for a .cctor,
						// for one extra position on a vararg method, and for methods declared in a
						// module with one specific hard-coded name. Otherwise
						// ArgumentOutOfRangeException is thrown.
						bool invalid  = true;
						if (method.Name == ".cctor")
							invalid = false;
						if (method.CallingConvention == MethodCallingConvention.VariableArguments
							&& (sequence - 1) < (parameterCount + 1)) {
							invalid = false;
						}
						ITypeReference declaringType = method.DeclaringType as ITypeReference;
						if (declaringType != null) {
							IModule module = declaringType.Owner as IModule;
							if (module != null && module.Name == "SMCIL1.exe")
								invalid = false;
						}
						if (invalid)
							throw new ArgumentOutOfRangeException("sequence");
					}
				}
				index++;
			}
		}
		// The parameter, type, field, method, property and event tables and both maps are released
		// only now, after every read above has finished.
		m_tables.Remove(8);
		m_tables.Remove(2);
		m_tables.Remove(4);
		m_tables.Remove(6);
		m_tables.Remove(23);
		m_tables.Remove(20);
		m_tables.Remove(21);
		m_tables.Remove(18);
	}

	/// <summary>
	/// Each layout row gives packing, class size and a parent type token. Parents whose index reads
	/// back as -1 are ignored.
	/// </summary>
	private void ReadClassLayouts(ushort[] packingSizes, uint[] classSizes) {
		MetadataTable layoutTable = m_tables[15];
		int count = layoutTable.Count;
		for (int i = 0; i < count; i++) {
			ushort packingSize = layoutTable.ReadUInt16(); //* PackingSize short (2 bytes)
			uint size         = layoutTable.ReadUInt32(); //* ClassSize uint32 (4 bytes)
			int rid       = (layoutTable.ReadTableIndex(2) & 0xFFFFFF) - 1; //* Parent (index -> TypeDef)
			if (rid != -1) {
				packingSizes[rid] = packingSize;
				classSizes[rid]   = size;
			}
		}
		m_tables.Remove(15);
	}

	/// <summary>
	/// Each InterfaceImpl row adds the interface to its type definition. The coded interface token
	/// is resolved with the declaring type as generic context, so TypeSpec and type references have
	/// to be set up before this.
	/// </summary>
	private void SetupInterfaces() {
		MetadataTable table = m_tables[9];
		int count           = table.Count;
		for (int i = 0; i < count; i++) {
			int parent   = table.ReadTableIndex(2);
			int interfaceToken = table.ReadCodedIndex(0x40);
			int rid  = (parent & 0xFFFFFF) - 1;
			if (rid >= 0) {
				MetadataTypeDeclaration declaration = m_typeDefinitions[rid];
				ITypeReference interfaceType = (ITypeReference)ResolveTypeToken(interfaceToken, declaration, null);
				declaration.AddInterface(interfaceType);
			}
		}
		m_tables.Remove(9);
	}

	/// <summary>
	/// Links each nested type to its enclosing type in both directions. A row whose indices fall
	/// outside m_typeDefinitions is skipped through the caught IndexOutOfRangeException.
	/// </summary>
	private void SetupNestedClasses() {
		MetadataTable table = m_tables[41];
		int count           = table.Count;
		for (int i = 0; i < count; i++) {
			int nested    = table.ReadTableIndex(2);
			int enclosing = table.ReadTableIndex(2);
			try {
				MetadataTypeDeclaration nestedType    = m_typeDefinitions[(nested & 0xFFFFFF) - 1];
				MetadataTypeDeclaration enclosingType = m_typeDefinitions[(enclosing & 0xFFFFFF) - 1];
				nestedType.SetDeclaringType(enclosingType);
				enclosingType.AddNestedType(nestedType);
			} catch (IndexOutOfRangeException) {
			}
		}
		m_tables.Remove(41);
	}

	/// <summary>
	/// Attaches accessor methods to events and properties. An inner switch case that matches uses
	/// continue to move to the next row. An unknown property role throws inside its switch, while
	/// an unknown event role breaks out of both switches and reaches the throw after them.
	/// </summary>
	private void SetupMethodSemantics() {
		MetadataTable table = m_tables[24];
		int count           = table.Count;
		for (int i = 0; i < count; i++) {
			ushort semantics = table.ReadUInt16();
			int methodToken  = table.ReadTableIndex(6);
			int association  = table.ReadCodedIndex(0x43);
			MethodReference2 method = m_methods[(methodToken & 0xFFFFFF) - 1];
			// The association's top byte picks the target table: 0x14 for events and 0x17 for
			// properties. Semantics 0x08, 0x10 and 0x20 give add, remove and invoke; 0x01 and 0x02
			// give setter and getter; 0x04 is ignored.
			switch (association >> 24) {
				case 0x14: {
					if (m_events.Length == 0)
						continue;
					EventDeclaration2 eventDeclaration = m_events[(association & 0xFFFFFF) - 1];
					switch (semantics) {
						case 0x08:
							eventDeclaration.SetAddMethod(method);
							continue;
						case 0x10:
							eventDeclaration.SetRemoveMethod(method);
							continue;
						case 0x20:
							eventDeclaration.SetInvokeMethod(method);
							continue;
					}
					break;
				}
				case 0x17: {
					if (m_properties.Length == 0)
						continue;
					PropertyReference property = m_properties[(association & 0xFFFFFF) - 1];
					switch (semantics) {
						case 0x04:
							continue;
						case 0x01:
							property.SetMethod = method;
							continue;
						case 0x02:
							property.GetMethod = method;
							continue;
						default:
							throw new NotSupportedException(string.Format(CultureInfo.InvariantCulture, "Unknown property association '{0}'.", semantics.ToString(CultureInfo.InvariantCulture)));
					}
				}
				default: {
					throw new NotSupportedException(string.Format(CultureInfo.InvariantCulture, "Unknown method accosiation target '{0}'.", association.ToString("x8", CultureInfo.InvariantCulture)));
				}
			}
			// Only an event row with semantics other than 0x08, 0x10 or 0x20 gets here.
			throw new NotSupportedException(string.Format(CultureInfo.InvariantCulture, "Unknown event association '{0}'.", semantics.ToString(CultureInfo.InvariantCulture)));
		}
		m_tables.Remove(24);
	}

	/// <summary>
	/// Decodes each Constant row's blob by element type and attaches the literal to its parent
	/// field, parameter or property. Class and Object constants become a null literal. Parameter
	/// defaults go into m_defaultValues for GetParameterAttributesWithFlags.
	/// </summary>
	private void SetupConstants() {
		MetadataTable table = m_tables[11];
		int count           = table.Count;
		for (int i = 0; i < count; i++) {
			ElementType type    = (ElementType)table.ReadUInt16();
			int parent = table.ReadCodedIndex(0x41);
			BlobReader data   = AcquireBuffer(table.ReadBlobIndex());
			object value     = null;
			try {
				switch (type) {
					case ElementType.Boolean: {
						GetCoreType(type);
						value = data.ReadBoolean();
						break;
					}
					case ElementType.Char: {
						// A one-byte char blob is copied into a zero-padded two-byte buffer so
						// ReadChar has two bytes to read.
						if (data.Length == 1) {
							byte[] buffer    = new byte[2];
							buffer[0]        = data.ReadByte();
							BlobReader charReader = new BlobReader(buffer);
							GetCoreType(type);
							value = charReader.ReadChar();
						} else {
							GetCoreType(type);
							value = data.ReadChar();
						}
						break;
					}
					case ElementType.SByte: {
						GetCoreType(type);
						value = data.ReadSByte();
						break;
					}
					case ElementType.Byte: {
						GetCoreType(type);
						value = data.ReadByte();
						break;
					}
					case ElementType.Int16: {
						GetCoreType(type);
						value = data.ReadInt16();
						break;
					}
					case ElementType.UInt16: {
						GetCoreType(type);
						value = data.ReadUInt16();
						break;
					}
					case ElementType.Int32: {
						GetCoreType(type);
						value = data.ReadInt32();
						break;
					}
					case ElementType.UInt32: {
						GetCoreType(type);
						value = data.ReadUInt32();
						break;
					}
					case ElementType.Int64: {
						GetCoreType(type);
						value = data.ReadInt64();
						break;
					}
					case ElementType.UInt64: {
						GetCoreType(type);
						value = data.ReadUInt64();
						break;
					}
					case ElementType.Single: {
						GetCoreType(type);
						value = data.ReadSingle();
						break;
					}
					case ElementType.Double: {
						GetCoreType(type);
						value = data.ReadDouble();
						break;
					}
					case ElementType.String: {
						GetCoreType(type);
						// String constants are the whole blob decoded as UTF-16 little-endian; an
						// odd trailing byte is dropped.
						value = DecodeUnicode(data.ReadBytes(data.Length));
						break;
					}
					case ElementType.Class: {
						value = null;
						break;
					}
					case ElementType.Object: {
						value = null;
						break;
					}
					default: {
						throw new NotSupportedException(string.Format(CultureInfo.InvariantCulture, "Unknown literal type '{0}'.", type.ToString()));
					}
				}
			} catch (IndexOutOfRangeException e) {
				// Reading past a too-short blob is reported as InvalidOperationException, naming
				// the owner token in eight hex digits and the element type.
				throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "Token '{0}' has invalid literal of type '{1}'.", parent.ToString("x8"), type.ToString()), e);
			}
			// The owner table is in the top byte: 4 for fields, 8 for parameters (via
			// m_parameters) and 23 for properties. Constants for other owners are decoded and then
			// dropped.
			switch (parent >> 24) {
				case 4: {
					FieldDefinition field  = m_fields[(parent & 0xFFFFFF) - 1];
					field.Initializer = CreateLiteral(value);
					break;
				}
				case 8: {
					int index           = (parent & 0xFFFFFF) - 1;
					IParameterDeclaration parameter = (IParameterDeclaration)m_parameters[index];
					m_defaultValues.Add(parameter, CreateLiteral(value));
					break;
				}
				case 23: {
					PropertyReference property    = m_properties[(parent & 0xFFFFFF) - 1];
					property.Initializer   = CreateLiteral(value);
					break;
				}
			}
			ReleaseBuffer(data);
		}
		m_tables.Remove(11);
	}

	/// <summary>
	/// Creates each generic parameter and registers it at its position on the owning type (owner
	/// table 2) or method (owner table 6). Any other owner throws.
	/// </summary>
	private void SetupGenericParameters() {
		MetadataTable table  = m_tables[42];
		int count            = table.Count;
		m_genericParameters = new GenericParameterDefinition[count];
		short version = m_tables.Version;
		for (int i = 0; i < count; i++) {
			ushort number   = table.ReadUInt16();
			ushort flags    = table.ReadUInt16();
			int owner       = table.ReadCodedIndex(0x52);
			string name     = GetString(table.ReadStringIndex());
			// The table's version number decides whether an extra 4-byte (0x0100) or 2-byte
			// (0x0101) column follows the name and has to be skipped.
			switch (version) {
				case 0x0100: {
					table.ReadUInt32();
					break;
				}
				case 0x0101: {
					table.ReadUInt16();
					break;
				}
			}
			// The owner table in the top byte picks the target array, and the low 24 bits minus
			// one index it.
			int ownerTable = owner >> 24;
			if (ownerTable == 2) {
				MetadataTypeDeclaration declaration = m_typeDefinitions[(owner & 0xFFFFFF) - 1];
				m_genericParameters[i]       = new GenericParameterDefinition(declaration, number, flags, name);
				declaration.SetGenericParameter(number, m_genericParameters[i]);
			} else if (ownerTable == 6) {
				MethodReference2 method = m_methods[(owner & 0xFFFFFF) - 1];
				m_genericParameters[i]       = new GenericParameterDefinition(method, number, flags, name);
				method.SetGenericArgument(number, m_genericParameters[i]);
			} else {
				throw new NotSupportedException(string.Format(CultureInfo.InvariantCulture, "Unknown generic parameter owner '{0}'.", owner.ToString("x8", CultureInfo.InvariantCulture)));
			}
		}
		m_tables.Remove(42);
	}

	/// <summary>
	/// Each constraint row is resolved with the owner's generic context and added to its generic
	/// parameter, which is found through the one-based row of its GenericParam token.
	/// </summary>
	private void SetupGenericParameterConstraints() {
		MetadataTable table = m_tables[44];
		int count           = table.Count;
		for (int i = 0; i < count; i++) {
			int genericParam  = table.ReadTableIndex(42);
			int constraint = table.ReadCodedIndex(0x40);
			GenericParameterDefinition parameter     = m_genericParameters[(genericParam & 0xFFFFFF) - 1];
			ITypeDeclaration typeDeclaration = parameter.Owner as ITypeDeclaration;
			// For a method-owned parameter, the type context is taken from the method's declaring
			// type, so both type- and method-level generic arguments in the constraint can be
			// resolved.
			IMethodDeclaration methodDeclaration = parameter.Owner as IMethodDeclaration;
			if (methodDeclaration != null)
				typeDeclaration = (methodDeclaration.DeclaringType as ITypeReference).Resolve();
			IType type = ResolveTypeToken(constraint, typeDeclaration, methodDeclaration);
			parameter.AddConstraint(type);
		}
		m_tables.Remove(44);
	}

	/// <summary>
	/// Each MethodImpl row resolves the implementing body to its MethodReference2 and records the
	/// overridden method as an override of that body. The declaration is resolved with the class
	/// and body as generic contexts.
	/// </summary>
	private void SetupMethodImplementations() {
		MetadataTable table = m_tables[25];
		int count            = table.Count;
		for (int i = 0; i < count; i++) {
			int classToken       = table.ReadTableIndex(2);
			int bodyToken        = table.ReadCodedIndex(0x48);
			int declarationToken = table.ReadCodedIndex(0x48);
			ITypeDeclaration owner    = m_typeDefinitions[(classToken & 0xFFFFFF) - 1];
			MethodReference2 body    = (MethodReference2)ResolveMethodToken(bodyToken, null, null).Resolve();
			IMethodReference declaration = ResolveMethodToken(declarationToken, owner, body);
			body.AddOverride(declaration);
		}
		m_tables.Remove(25);
	}

	/// <summary>
	/// Only blob indices are kept; GetStandAloneSignature and ResolveToken read them later by
	/// one-based row.
	/// </summary>
	private void SetupStandAloneSignatures() {
		MetadataTable table = m_tables[17];
		int count           = table.Count;
		m_standAloneSignatures = new int[count];
		for (int i = 0; i < count; i++)
			m_standAloneSignatures[i] = table.ReadBlobIndex();
		m_tables.Remove(17);
	}

	/// <summary>
	/// Loading stops with NotSupportedException whenever this table has rows, here and in
	/// CheckEncodingMap.
	/// </summary>
	private void CheckEncodingLog() {
		MetadataTable table = m_tables[30];
		if (table.Count > 0)
			throw new NotSupportedException("EncodingLog");
		m_tables.Remove(30);
	}

	private void CheckEncodingMap() {
		MetadataTable table = m_tables[31];
		if (table.Count > 0)
			throw new NotSupportedException("EncodingMap");
		m_tables.Remove(31);
	}

	/// <summary>
	/// Turns exported-type rows carrying bit 0x00200000 into TypeForwardedTo attributes on the
	/// owner. A row qualifies only when its type-definition id is zero and its implementation
	/// points at an existing assembly reference. Table 39 is removed either way.
	/// </summary>
	private void SetupExportedTypes() {
		MetadataTable table = m_tables[39];
		int count           = table.Count;
		for (int i = 0; i < count; i++) {
			int flags          = table.ReadInt32();
			int typeDefId      = table.ReadInt32();
			int name           = table.ReadStringIndex();
			int nameSpace      = table.ReadStringIndex();
			int implementation = table.ReadCodedIndex(0x50);
			if ((flags & 0x00200000) != 0) {
				int implementationTable = implementation >> 24;
				int index = (implementation & 0xFFFFFF) - 1;
				if (typeDefId == 0 && implementationTable == 0x23 && index < m_assemblyReferences.Count) {
					IAssemblyReference assembly = m_assemblyReferences[index];
					ITypeReference type = new TypeReference2(assembly, GetString(nameSpace), GetString(name));
					ITypeOfExpression expression = new TypeOfExpression();
					expression.Type = type;
					ICustomAttribute attribute = new CustomAttributeValue(m_typeForwardedToConstructor, new IExpression[] { expression });
					m_owner.AddCustomAttribute(attribute);
				}
			}
		}
		m_tables.Remove(39);
	}
	#endregion

	#region Attribute loading

	/// <summary>
	/// Attributes on the module and on the assembly, plus assembly-level security and type
	/// forwarders. It sets its flag first, so each tier runs at most once per instance.
	/// </summary>
	internal void LoadModuleAttributes() {
		if (!m_moduleAttributesLoaded) {
			m_moduleAttributesLoaded = true;
			MetadataTable attributeTable = m_tables[12];
			for (int i = 0, count = attributeTable.Count; i < count; i++) {
				int parent = attributeTable.ReadCodedIndex(0x51);
				int type   = attributeTable.ReadCodedIndex(0x42);
				int value  = attributeTable.ReadBlobIndex();
				// Rows whose constructor coded index equals 0x03000001 are ignored in this pass.
				if (type != 0x03000001) {
					int index = (parent & 0xFFFFFF) - 1;
					// Owners belonging to later tiers are passed over here. An unlisted owner
					// table throws, so this switch and those in the type and member tiers have to
					// agree on the set of owner tables.
					switch (parent >> 24) {
						case 0x01:
						case 0x02:
						case 0x04:
						case 0x06:
						case 0x08:
						case 0x0A:
						case 0x14:
						case 0x17:
						case 0x1A:
						case 0x23:
						case 0x2A:
							break;
						// A module or assembly owner index of -1 is skipped, and any row other
						// than the first throws. The attribute is added only when
						// IsValidMemberReference accepts its constructor token.
						case 0x00: {
							if (index == -1)
								continue;
							if (index != 0)
								throw new NotSupportedException(string.Format(CultureInfo.InvariantCulture, "Invalid custom attribute module owner '{0}'.", parent.ToString("x8", CultureInfo.InvariantCulture)));
							// CreateCustomAttribute runs EnsureDefinitions, so reading module
							// attributes also builds all type definitions.
							if (IsValidMemberReference(type))
								AddCustomAttribute(CreateCustomAttribute(type, value));
							break;
						}
						case 0x20: {
							if (index == -1)
								continue;
							if (index != 0)
								throw new NotSupportedException(string.Format(CultureInfo.InvariantCulture, "Invalid custom attribute assembly owner '{0}'.", parent.ToString("x8", CultureInfo.InvariantCulture)));
							if (IsValidMemberReference(type))
								m_owner.AddCustomAttribute(CreateCustomAttribute(type, value));
							break;
						}
						default:
							throw new NotSupportedException(string.Format(CultureInfo.InvariantCulture, "Unknown custom attribute owner '{0}'.", parent.ToString("x8", CultureInfo.InvariantCulture)));
					}
				}
			}
			// Security rows owned by the assembly become attributes on the owner; type and method
			// owners are left to the later tiers.
			MetadataTable securityTable = m_tables[14];
			for (int i = 0, count = securityTable.Count; i < count; i++) {
				ushort action     = securityTable.ReadUInt16();
				int parent        = securityTable.ReadCodedIndex(0x46);
				int permissionSet = securityTable.ReadBlobIndex();
				if (parent != 0) {
					int index = (parent & 0xFFFFFF) - 1;
					switch (parent >> 24) {
						case 0x02:
						case 0x06:
							break;
						case 0x20: {
							if (index != -1) {
								if (index != 0)
									throw new NotSupportedException(string.Format(CultureInfo.InvariantCulture, "Invalid permission attribute assembly owner '{0}'.", parent.ToString("x8", CultureInfo.InvariantCulture)));
								CustomAttributeValue[] attributes = CreateSecurityAttributes(action, permissionSet);
								for (int j = 0; j < attributes.Length; j++)
									m_owner.AddCustomAttribute(attributes[j]);
							}
							break;
						}
						default:
							throw new NotSupportedException(string.Format(CultureInfo.InvariantCulture, "Unknown permission owner '{0}'.", parent.ToString("x8", CultureInfo.InvariantCulture)));
					}
				}
			}
			// Type forwarders are handled here because they become assembly-level attributes.
			SetupExportedTypes();
		}
	}

	/// <summary>
	/// Adds attributes to type references, type definitions and generic parameters, plus security
	/// attributes on type definitions. It loads module attributes first, so asking for type
	/// attributes also fills the module tier.
	/// </summary>
	internal void LoadTypeAttributes() {
		if (!m_typeAttributesLoaded) {
			m_typeAttributesLoaded = true;
			LoadModuleAttributes();
			MetadataTable attributeTable = m_tables[12];
			for (int i = 0, count = attributeTable.Count; i < count; i++) {
				int parent = attributeTable.ReadCodedIndex(0x51);
				int type   = attributeTable.ReadCodedIndex(0x42);
				int value  = attributeTable.ReadBlobIndex();
				int index  = (parent & 0xFFFFFF) - 1;
				switch (parent >> 24) {
					case 0x00:
					case 0x04:
					case 0x06:
					case 0x08:
					case 0x0A:
					case 0x14:
					case 0x17:
					case 0x1A:
					case 0x20:
					case 0x23:
						break;
					// Type-reference and generic-parameter owners are indexed without a -1 check;
					// a type-definition owner with index -1 is skipped.
					case 0x01:
						m_typeReferences[index].AddCustomAttribute(CreateCustomAttribute(type, value));
						break;
					case 0x02:
						if (index != -1)
							m_typeDefinitions[index].AddCustomAttribute(CreateCustomAttribute(type, value));
						break;
					case 0x2A:
						m_genericParameters[index].AddCustomAttribute(CreateCustomAttribute(type, value));
						break;
					default:
						throw new NotSupportedException(string.Format(CultureInfo.InvariantCulture, "Unknown custom attribute owner '{0}'.", parent.ToString("x8", CultureInfo.InvariantCulture)));
				}
			}
			MetadataTable securityTable = m_tables[14];
			for (int i = 0, count = securityTable.Count; i < count; i++) {
				ushort action     = securityTable.ReadUInt16();
				int parent        = securityTable.ReadCodedIndex(0x46);
				int permissionSet = securityTable.ReadBlobIndex();
				if (parent != 0) {
					int index = (parent & 0xFFFFFF) - 1;
					switch (parent >> 24) {
						case 0x06:
						case 0x20:
							break;
						case 0x02: {
							if (index != -1) {
								CustomAttributeValue[] attributes = CreateSecurityAttributes(action, permissionSet);
								for (int j = 0; j < attributes.Length; j++)
									m_typeDefinitions[index].AddCustomAttribute(attributes[j]);
							}
							break;
						}
						default:
							throw new NotSupportedException(string.Format(CultureInfo.InvariantCulture, "Unknown permission owner '{0}'.", parent.ToString("x8", CultureInfo.InvariantCulture)));
					}
				}
			}
			// Generic parameters are needed only for attribute attachment, so the array is
			// released after this pass.
			m_genericParameters = null;
		}
	}

	/// <summary>
	/// Adds attributes to fields, methods, parameters, return types, events and properties, then
	/// synthesizes DllImport, MarshalAs and FieldOffset attributes from the impl-map, field-marshal
	/// and field-layout tables. It runs the type tier first, and afterwards removes the
	/// attribute-related tables and clears m_parameters.
	/// </summary>
	internal void LoadMemberAttributes() {
		if (!m_memberAttributesLoaded) {
			m_memberAttributesLoaded = true;
			LoadTypeAttributes();
			MetadataTable attributeTable = m_tables[12];
			for (int i = 0, count = attributeTable.Count; i < count; i++) {
				int parent = attributeTable.ReadCodedIndex(0x51);
				int type   = attributeTable.ReadCodedIndex(0x42);
				int value  = attributeTable.ReadBlobIndex();
				int index  = (parent & 0xFFFFFF) - 1;
				switch (parent >> 24) {
					case 0x00:
					case 0x01:
					case 0x02:
					case 0x0A:
					case 0x1A:
					case 0x20:
					case 0x23:
					case 0x2A:
						continue;
					case 0x04: {
						if (index == -1)
							continue;
						m_fields[index].AddCustomAttribute(CreateCustomAttribute(type, value));
						continue;
					}
					case 0x06: {
						if (index == -1)
							continue;
						m_methods[index].AddCustomAttribute(CreateCustomAttribute(type, value));
						continue;
					}
					// A parameter row maps either to a parameter declaration, whose attribute goes
					// into the parameter Hashtable, or to a return-type wrapper, which stores it
					// directly. Anything else throws.
					case 0x08: {
						if (index == -1)
							continue;
						CustomAttributeValue attribute = CreateCustomAttribute(type, value);
						IParameterDeclaration parameter = m_parameters[index] as IParameterDeclaration;
						if (parameter != null) {
							AddParameterAttribute(parameter, attribute);
							continue;
						}
						MethodReturnTypeWrapper returnType = m_parameters[index] as MethodReturnTypeWrapper;
						if (returnType == null)
							throw new NotSupportedException(string.Format(CultureInfo.InvariantCulture, "Parameter '{0}' is not a parameter or return type.", parent.ToString("X8", CultureInfo.InvariantCulture)));
						returnType.AddCustomAttribute(attribute);
						continue;
					}
					case 0x14: {
						if (index == -1)
							continue;
						m_events[index].AddAttribute(CreateCustomAttribute(type, value));
						continue;
					}
					case 0x17: {
						if (index == -1)
							continue;
						// The attribute is still created when m_properties is empty, but it is
						// then not attached.
						CustomAttributeValue attribute = CreateCustomAttribute(type, value);
						if (m_properties.Length == 0)
							continue;
						m_properties[index].AddAttribute(attribute);
						continue;
					}
					default:
						throw new NotSupportedException(string.Format(CultureInfo.InvariantCulture, "Invalid custom attribute owner '{0}'.", parent.ToString("x8", CultureInfo.InvariantCulture)));
				}
			}
			MetadataTable securityTable = m_tables[14];
			for (int i = 0, count = securityTable.Count; i < count; i++) {
				ushort action     = securityTable.ReadUInt16();
				int parent        = securityTable.ReadCodedIndex(0x46);
				int permissionSet = securityTable.ReadBlobIndex();
				if (parent != 0) {
					int index = (parent & 0xFFFFFF) - 1;
					switch (parent >> 24) {
						case 0x02:
						case 0x20:
							break;
						case 0x06: {
							if (index != -1) {
								CustomAttributeValue[] attributes = CreateSecurityAttributes(action, permissionSet);
								for (int j = 0; j < attributes.Length; j++)
									m_methods[index].AddCustomAttribute(attributes[j]);
							}
							break;
						}
						default:
							throw new NotSupportedException(string.Format(CultureInfo.InvariantCulture, "Unknown permission owner '{0}'.", parent.ToString("x8", CultureInfo.InvariantCulture)));
					}
				}
			}
			// Each impl-map row gives a field (4) or method (6) a DllImport attribute. The module
			// name comes from the import-scope row in ModuleReferences.
			MetadataTable implMapTable = m_tables[28];
			for (int i = 0, count = implMapTable.Count; i < count; i++) {
				ushort flags     = implMapTable.ReadUInt16();
				int member       = implMapTable.ReadCodedIndex(0x49);
				int importName   = implMapTable.ReadStringIndex();
				int importScope  = implMapTable.ReadTableIndex(0x1A);
				if (member != 0) {
					int index            = (member & 0xFFFFFF) - 1;
					switch (member >> 24) {
						case 4: {
							FieldDefinition field    = m_fields[index];
							ICustomAttribute attribute = CreateDllImportAttribute(field, flags, importName, importScope, true);
							field.AddCustomAttribute(attribute);
							break;
						}
						case 6: {
							MethodReference2 method  = m_methods[index];
							// The PreserveSig attribute added from impl flag 0x80 is removed from
							// the method. The boolean returned by RemoveCustomAttribute is passed
							// on, and a false value makes the DllImport carry PreserveSig = false.
							bool preserveSig      = method.RemoveCustomAttribute(m_preserveSigConstructor);
							ICustomAttribute attribute = CreateDllImportAttribute(method, flags, importName, importScope, preserveSig);
							method.AddCustomAttribute(attribute);
							break;
						}
						default:
							throw new NotSupportedException(string.Format(CultureInfo.InvariantCulture, "Invalid DllImport attribute owner '{0}'.", member.ToString("x8", CultureInfo.InvariantCulture)));
					}
				}
			}
			// The marshal blob is decoded before the owner is checked. Field owners get the
			// attribute directly; parameter owners go through the same declaration or return-type
			// split as parameter attributes.
			MetadataTable marshalTable = m_tables[13];
			for (int i = 0, count = marshalTable.Count; i < count; i++) {
				int parent     = marshalTable.ReadCodedIndex(0x45);
				int nativeType = marshalTable.ReadBlobIndex();
				CustomAttributeValue attribute = CreateMarshalAsAttribute(nativeType);
				if (parent != 0) {
					int index      = (parent & 0xFFFFFF) - 1;
					switch (parent >> 24) {
						case 4:
							m_fields[index].AddCustomAttribute(attribute);
							break;
						case 8: {
							IParameterDeclaration declaration = m_parameters[index] as IParameterDeclaration;
							if (declaration == null) {
								MethodReturnTypeWrapper returnType   = m_parameters[index] as MethodReturnTypeWrapper;
								if (returnType == null)
									throw new NotSupportedException(string.Format(CultureInfo.InvariantCulture, "Parmaeter '{0}' is not a parameter or return type.", index.ToString("x8", CultureInfo.InvariantCulture)));
								returnType.AddCustomAttribute(attribute);
							} else {
								AddParameterAttribute(declaration, attribute);
							}
							break;
						}
						default:
							throw new NotSupportedException(string.Format(CultureInfo.InvariantCulture, "Invalid FieldMarshal attribute owner '{0}'.", parent.ToString("x8", CultureInfo.InvariantCulture)));
					}
				}
			}
			// Each field-layout row becomes FieldOffset(offset) on its field, indexed by the row
			// from the field token.
			MetadataTable fieldLayoutTable = m_tables[16];
			for (int i = 0, count = fieldLayoutTable.Count; i < count; i++) {
				int offset = fieldLayoutTable.ReadInt32();
				int field  = fieldLayoutTable.ReadTableIndex(4);
				IExpression[] expressions = new IExpression[] { CreateLiteral(offset) };
				CustomAttributeValue attribute = new CustomAttributeValue(m_fieldOffsetConstructor, expressions);
				m_fields[(field & 0xFFFFFF) - 1].AddCustomAttribute(attribute);
			}
			// These tables are removed only after all three tiers have run, because each tier
			// reads the custom-attribute and security tables.
			m_tables.Remove(28);
			m_tables.Remove(16);
			m_tables.Remove(13);
			m_tables.Remove(14);
			m_tables.Remove(12);
			m_parameters = null;
		}
	}

	/// <summary>
	/// When this module's assembly is itself named mscorlib or sscorlib, the type definitions are
	/// searched. Otherwise only type references whose owner is an assembly reference with one of
	/// those names can match. Returns null when nothing matches.
	/// </summary>
	internal ITypeReference FindCoreType(string nameSpace, string name) {
		if (Assembly.Name == "mscorlib" || Assembly.Name == "sscorlib") {
			for (int i = 0; i < m_typeDefinitions.Length; i++) {
				ITypeDeclaration declaration = m_typeDefinitions[i];
				if (declaration.Name == name && declaration.Namespace == nameSpace)
					return declaration;
			}
		} else {
			for (int i = 0; i < m_typeReferences.Length; i++) {
				ITypeReference reference = m_typeReferences[i];
				if (reference.Name == name && reference.Namespace == nameSpace) {
					IAssemblyReference assembly = reference.Owner as IAssemblyReference;
					if (assembly != null) {
						if (assembly.Name == "mscorlib" || assembly.Name == "sscorlib")
							return reference;
					}
				}
			}
		}
		return null;
	}
	#endregion

	#region Attribute creation helpers

	/// <summary>
	/// Builds an expression of the form Type.Name, with both the target and the field access marked
	/// IlOffset -2. The field's type is set to the enum type itself.
	/// </summary>
	private IExpression CreateEnumFieldExpression(ITypeReference type, string name) {
		ITypeReferenceExpression target = new TypeReferenceExpression();
		target.Type = type;
		target.IlOffset = -2;
		IFieldReferenceExpression expression = new FieldReferenceExpression();
		expression.Field = CreateFieldReference(type, name, type);
		expression.Target = target;
		expression.IlOffset = -2;
		return expression;
	}

	private static IFieldReference CreateFieldReference(IType declaringType, string name, IType fieldType) {
		IFieldReference field = new Reflector.CodeModel.Memory.FieldReference();
		field.DeclaringType = declaringType;
		field.FieldType = fieldType;
		field.Name = name;
		return field;
	}

	/// <summary>
	/// Creates a detached method reference with token -1 and one unnamed parameter per given type.
	/// These references are not tied to any metadata row.
	/// </summary>
	private static IMethodReference CreateMethodReference(ITypeReference declaringType, string name, IType returnType, IType[] parameterTypes) {
		Reflector.CodeModel.Memory.MethodReference method = new Reflector.CodeModel.Memory.MethodReference();
		method.DeclaringType = declaringType;
		method.Name = name;
		method.ReturnType = new MethodReturnType();
		method.ReturnType.Type = returnType;
		method.Token = -1;
		for (int i = 0; i < parameterTypes.Length; i++) {
			ParameterDeclaration parameter = new ParameterDeclaration();
			parameter.ParameterType = parameterTypes[i];
			method.Parameters.Add(parameter);
		}
		return method;
	}

	private static IPropertyReference CreatePropertyReference(IType declaringType, string name, IType propertyType) {
		IPropertyReference property = new Reflector.CodeModel.Memory.PropertyReference();
		property.DeclaringType = declaringType;
		property.Name = name;
		property.PropertyType = propertyType;
		return property;
	}

	private static IMethodReference CreateConstructorReference(ITypeReference declaringType, IType returnType, IType[] parameterTypes) {
		return CreateMethodReference(declaringType, ".ctor", returnType, parameterTypes);
	}

	/// <summary>
	/// Returns the type's only instance constructor, meaning a method that is SpecialName,
	/// RuntimeSpecialName and named ".ctor". It returns null when the type cannot be resolved, has
	/// no such constructor, or has more than one.
	/// </summary>
	private IMethodReference FindSingleConstructor(ITypeReference type) {
		IMethodReference constructor = null;
		ITypeDeclaration declaration = ResolveTypeDeclaration(type);
		if (declaration != null) {
			IMethodDeclarationCollection methods = declaration.Methods;
			for (int i = 0; i < methods.Count; i++) {
				IMethodDeclaration method = methods[i];
				if (method.SpecialName && method.RuntimeSpecialName && method.Name == ".ctor") {
					if (constructor != null)
						return null;
					constructor = method;
				}
			}
		}
		return constructor;
	}

	/// <summary>
	/// Definitions are ensured first because the constructor token may point at a method
	/// definition. The returned value keeps the blob index so its arguments can be decoded later by
	/// CustomAttributeValue. A constructor that resolves to null throws.
	/// </summary>
	private CustomAttributeValue CreateCustomAttribute(int constructorToken, int value) {
		EnsureDefinitions();
		IMethodReference constructor = ResolveMethodToken(constructorToken, null, null);
		if (constructor == null)
			throw new NullReferenceException();
		return new CustomAttributeValue(this, constructor, value);
	}

	/// <summary>
	/// Builds MethodImpl options by OR-ing named MethodImplOptions fields for each known bit and a
	/// literal for unlisted bits, falling back to literal 0. Example: flags 0x1003 give
	/// InternalCall plus a MethodCodeType = Runtime initializer, while 0x0020 gives Synchronized
	/// alone.
	/// </summary>
	private ICustomAttribute CreateMethodImplAttribute(int flags) {
		IExpression options = null;
		if ((flags & ~0x10BF) != 0) {
			int unknown = flags & ~0x10BC;
			options = CombineFlags(options, CreateLiteral(unknown));
		}
		ITypeReference optionsType = GetCoreEnumType(CoreEnumType.MethodImplOptions);
		if ((flags & 0x0004) != 0)
			options = CombineFlags(options, CreateEnumFieldExpression(optionsType, "Unmanaged"));
		if ((flags & 0x0008) != 0)
			options = CombineFlags(options, CreateEnumFieldExpression(optionsType, "NoInlining"));
		if ((flags & 0x0010) != 0)
			options = CombineFlags(options, CreateEnumFieldExpression(optionsType, "ForwardRef"));
		if ((flags & 0x0020) != 0)
			options = CombineFlags(options, CreateEnumFieldExpression(optionsType, "Synchronized"));
		if ((flags & 0x0080) != 0)
			options = CombineFlags(options, CreateEnumFieldExpression(optionsType, "PreserveSig"));
		if ((flags & 0x1000) != 0)
			options = CombineFlags(options, CreateEnumFieldExpression(optionsType, "InternalCall"));
		if (options == null)
			options = CreateLiteral(0);
		// The low two bits are the code type. When nonzero they add a named MethodCodeType
		// initializer as a second argument.
		bool hasCodeType = (flags & 0x0003) != 0;
		IExpression[] expressions = new IExpression[1 + (hasCodeType ? 1 : 0)];
		expressions[0] = options;
		if (hasCodeType) {
			ITypeReference codeType = GetCoreEnumType(CoreEnumType.MethodCodeType);
			IExpression codeTypeExpression = null;
			switch (flags & 0x0003) {
				case 1:
					codeTypeExpression = CreateEnumFieldExpression(codeType, "Native");
					break;
				case 2:
					codeTypeExpression = CreateEnumFieldExpression(codeType, "OPTIL");
					break;
				case 3:
					codeTypeExpression = CreateEnumFieldExpression(codeType, "Runtime");
					break;
			}
			expressions[1] = CreateMemberInitializer(CreateFieldReference(m_methodImplConstructor.DeclaringType, "MethodCodeType", codeType), codeTypeExpression);
		}
		return new CustomAttributeValue(m_methodImplConstructor, expressions);
	}

	/// <summary>
	/// Either side may be null, so options can be built up starting from nothing; two non-null
	/// sides become a BitwiseOr expression.
	/// </summary>
	private IExpression CombineFlags(IExpression left, IExpression right) {
		if (left == null)
			return right;
		if (right == null)
			return left;
		IBinaryExpression expression = new BinaryExpression();
		expression.Operator = BinaryOperator.BitwiseOr;
		expression.Left = left;
		expression.Right = right;
		return expression;
	}

	/// <summary>
	/// The first argument is always the LayoutKind. CharSet, Size and Pack follow only when
	/// nonzero. Example: flags 0x00010008 give Sequential and CharSet = Unicode, two expressions in
	/// all.
	/// </summary>
	private ICustomAttribute CreateStructLayoutAttribute(uint flags, uint classSize, ushort packingSize) {
		int charSet = ((int)flags & 0x30000) >> 16;
		int count = 1 + ((charSet == 0) ? 0 : 1) + ((classSize == 0) ? 0 : 1) + ((packingSize == 0) ? 0 : 1);
		IExpression[] expressions = new IExpression[count];
		int index = 0;
		short layout = (short)(flags & 0x18);
		expressions[index++] = CreateLayoutKindExpression(layout);
		if (charSet != 0)
			expressions[index++] = CreateMemberInitializer(CreateFieldReference(m_structLayoutConstructor.DeclaringType, "CharSet", GetCoreEnumType(CoreEnumType.CharSet)), CreateCharSetExpression(charSet));
		if (classSize != 0)
			expressions[index++] = CreateMemberInitializer(CreateFieldReference(m_structLayoutConstructor.DeclaringType, "Size", GetCoreType(ElementType.Int32)), CreateLiteral(classSize));
		if (packingSize != 0)
			expressions[index++] = CreateMemberInitializer(CreateFieldReference(m_structLayoutConstructor.DeclaringType, "Pack", GetCoreType(ElementType.Int32)), CreateLiteral(packingSize));
		return new CustomAttributeValue(m_structLayoutConstructor, expressions);
	}

	/// <summary>
	/// Layout values other than 0x00, 0x08 and 0x10 throw NotSupportedException.
	/// </summary>
	private IExpression CreateLayoutKindExpression(short layout) {
		string name = null;
		switch (layout) {
			case 0x00:
				name = "Auto";
				break;
			case 0x08:
				name = "Sequential";
				break;
			case 0x10:
				name = "Explicit";
				break;
			default:
				throw new NotSupportedException(string.Format(CultureInfo.InvariantCulture, "Unknown layout kind {0} for StructLayoutAttribute.", layout));
		}
		ITypeReference type = GetCoreEnumType(CoreEnumType.LayoutKind);
		return CreateEnumFieldExpression(type, name);
	}

	/// <summary>
	/// Char set codes 0, 1 and 2 map to Ansi, Unicode and Auto; anything else throws.
	/// CreateStructLayoutAttribute only calls this for a nonzero code.
	/// </summary>
	private IExpression CreateCharSetExpression(int charSet) {
		string name = null;
		switch (charSet) {
			case 0:
				name = "Ansi";
				break;
			case 1:
				name = "Unicode";
				break;
			case 2:
				name = "Auto";
				break;
			default:
				throw new NotSupportedException(string.Format(CultureInfo.InvariantCulture, "Unknown char set {0} for StructLayoutAttribute.", charSet));
		}
		ITypeReference type = GetCoreEnumType(CoreEnumType.CharSet);
		return CreateEnumFieldExpression(type, name);
	}

	/// <summary>
	/// The module name from the import scope is the positional argument. EntryPoint is added only
	/// when the import name differs from the member's name; CallingConvention only when it is not
	/// 1; CharSet only when nonzero; SetLastError and ExactSpelling only when their bits are set.
	/// </summary>
	private CustomAttributeValue CreateDllImportAttribute(IMemberDeclaration member, ushort flags, int importName, int importScope, bool preserveSig) {
		ArrayList arguments = new ArrayList(1);
		IModuleReference module = m_moduleReferences[(importScope & 0xFFFFFF) - 1];
		arguments.Add(CreateLiteral(module.Name));
		string entryPoint = GetString(importName);
		if (member.Name != entryPoint)
			arguments.Add(CreateMemberInitializer(CreateFieldReference(m_dllImportConstructor.DeclaringType, "EntryPoint", GetCoreType(ElementType.String)), CreateLiteral(entryPoint)));
		// Example: flags 0x0246 give calling convention 2 (Cdecl), char-set bits 6 (Auto) and bit
		// 0x40 (SetLastError = true).
		int callingConvention = (flags & 0x0700) >> 8;
		if (callingConvention != 1)
			arguments.Add(CreateMemberInitializer(CreateFieldReference(m_dllImportConstructor.DeclaringType, "CallingConvention", GetCoreEnumType(CoreEnumType.CallingConvention)), CreateCallingConventionExpression(callingConvention)));
		int charSet = flags & 0x0006;
		if (charSet != 0)
			arguments.Add(CreateMemberInitializer(CreateFieldReference(m_dllImportConstructor.DeclaringType, "CharSet", GetCoreEnumType(CoreEnumType.CharSet)), CreateDllImportCharSetExpression(charSet)));
		if ((flags & 0x0040) != 0)
			arguments.Add(CreateMemberInitializer(CreateFieldReference(m_dllImportConstructor.DeclaringType, "SetLastError", GetCoreType(ElementType.Boolean)), CreateLiteral(true)));
		if ((flags & 0x0001) != 0)
			arguments.Add(CreateMemberInitializer(CreateFieldReference(m_dllImportConstructor.DeclaringType, "ExactSpelling", GetCoreType(ElementType.Boolean)), CreateLiteral(true)));
		if (!preserveSig)
			arguments.Add(CreateMemberInitializer(CreateFieldReference(m_dllImportConstructor.DeclaringType, "PreserveSig", GetCoreType(ElementType.Boolean)), CreateLiteral(false)));
		IExpression[] expressions = new IExpression[arguments.Count];
		arguments.CopyTo(expressions, 0);
		return new CustomAttributeValue(m_dllImportConstructor, expressions);
	}

	/// <summary>
	/// Codes 1 to 5 become named CallingConvention fields. Any other code is emitted as a raw
	/// integer literal, without the -2 IL offset that CreateLiteral sets.
	/// </summary>
	private IExpression CreateCallingConventionExpression(int callingConvention) {
		string name = null;
		switch (callingConvention) {
			case 1:
				name = "Winapi";
				break;
			case 2:
				name = "Cdecl";
				break;
			case 3:
				name = "StdCall";
				break;
			case 4:
				name = "ThisCall";
				break;
			case 5:
				name = "FastCall";
				break;
		}
		if (name != null) {
			ITypeReference type = GetCoreEnumType(CoreEnumType.CallingConvention);
			return CreateEnumFieldExpression(type, name);
		}
		ILiteralExpression literal = new LiteralExpression();
		literal.Value = callingConvention;
		return literal;
	}

	/// <summary>
	/// Takes the masked bits 0x0006 unshifted, so the valid inputs are 0, 2, 4 and 6.
	/// </summary>
	private IExpression CreateDllImportCharSetExpression(int charSet) {
		string name = null;
		switch (charSet) {
			case 0:
				name = "None";
				break;
			case 2:
				name = "Ansi";
				break;
			case 4:
				name = "Unicode";
				break;
			case 6:
				name = "Auto";
				break;
			default:
				throw new NotSupportedException(string.Format(CultureInfo.InvariantCulture, "Unexpected char set argument '{0}' for DllImportAttribute.", charSet));
		}
		ITypeReference type = GetCoreEnumType(CoreEnumType.CharSet);
		return CreateEnumFieldExpression(type, name);
	}

	/// <summary>
	/// The first blob byte is the native type, followed by type-specific optional data. Example:
	/// the blob {42, 7, 2} gives LPArray with ArraySubType literal 7 and SizeParamIndex 2. The
	/// reader has to finish exactly at the blob's end, or InvalidOperationException is thrown.
	/// </summary>
	private CustomAttributeValue CreateMarshalAsAttribute(int nativeTypeBlob) {
		BlobReader reader = new BlobReader(GetBlob(nativeTypeBlob));
		short nativeType = reader.ReadByte();
		ArrayList arguments = new ArrayList(1);
		arguments.Add(CreateUnmanagedTypeExpression(nativeType));
		switch (nativeType) {
			// Type 23 always reads a SizeConst from the blob.
			case 23:
				arguments.Add(CreateMemberInitializer(CreateFieldReference(m_marshalAsConstructor.DeclaringType, "SizeConst", GetCoreType(ElementType.Int32)), CreateLiteral(reader.ReadCompressedInt())));
				break;
			case 25:
			case 28:
				if (reader.Position < reader.Length)
					arguments.Add(CreateMemberInitializer(CreateFieldReference(m_marshalAsConstructor.DeclaringType, "IidParameterIndex", GetCoreType(ElementType.Int32)), CreateLiteral(reader.ReadCompressedInt())));
				break;
			case 29:
				if (reader.Position < reader.Length) {
					arguments.Add(CreateMemberInitializer(CreateFieldReference(m_marshalAsConstructor.DeclaringType, "SafeArraySubType", GetCoreEnumType(CoreEnumType.VarEnum)), CreateLiteral(reader.ReadByte())));
					reader.Skip(reader.Length - reader.Position);
				}
				break;
			// Type 30 reads SizeConst and then an optional array subtype; the subtype value 80
			// adds no ArraySubType.
			case 30:
				arguments.Add(CreateMemberInitializer(CreateFieldReference(m_marshalAsConstructor.DeclaringType, "SizeConst", GetCoreType(ElementType.Int32)), CreateLiteral(reader.ReadCompressedInt())));
				if (reader.Position < reader.Length) {
					int arraySubType = reader.ReadCompressedInt();
					if (arraySubType != 80)
						arguments.Add(CreateMemberInitializer(CreateFieldReference(m_marshalAsConstructor.DeclaringType, "ArraySubType", GetCoreEnumType(CoreEnumType.UnmanagedType)), CreateLiteral(arraySubType)));
				}
				break;
			// The element byte is read unconditionally. Value 80 adds no ArraySubType, and 44
			// pulls in the custom marshaler strings. SizeParamIndex, SizeConst and one further
			// value are read only while bytes remain, and that last value is discarded.
			case 42: {
				short elementType = reader.ReadByte();
				if (elementType != 80)
					arguments.Add(CreateMemberInitializer(CreateFieldReference(m_marshalAsConstructor.DeclaringType, "ArraySubType", GetCoreEnumType(CoreEnumType.UnmanagedType)), CreateLiteral(elementType)));
				if (elementType == 44)
					arguments.AddRange(CreateCustomMarshalerArguments(reader));
				if (reader.Position < reader.Length) {
					int sizeParamIndex = reader.ReadCompressedInt();
					arguments.Add(CreateMemberInitializer(CreateFieldReference(m_marshalAsConstructor.DeclaringType, "SizeParamIndex", GetCoreType(ElementType.Int16)), CreateLiteral(sizeParamIndex)));
					if (reader.Position < reader.Length) {
						int sizeConst = reader.ReadCompressedInt();
						arguments.Add(CreateMemberInitializer(CreateFieldReference(m_marshalAsConstructor.DeclaringType, "SizeConst", GetCoreType(ElementType.Int32)), CreateLiteral(sizeConst)));
						if (reader.Position < reader.Length)
							reader.ReadCompressedInt();
					}
				}
				break;
			}
			case 44:
				arguments.AddRange(CreateCustomMarshalerArguments(reader));
				break;
		}
		if (reader.Position != reader.Length)
			throw new InvalidOperationException();
		IExpression[] expressions = new IExpression[arguments.Count];
		arguments.CopyTo(expressions, 0);
		return new CustomAttributeValue(m_marshalAsConstructor, expressions);
	}

	/// <summary>
	/// Reads four length-prefixed strings in order: the first is discarded, the second becomes
	/// MarshalType, the third is parsed as a type name for MarshalTypeRef, and the fourth becomes
	/// MarshalCookie.
	/// </summary>
	private ICollection CreateCustomMarshalerArguments(BlobReader reader) {
		IExpression[] expressions = new IExpression[3];
		int index = 0;
		reader.ReadString(reader.ReadCompressedInt());
		ILiteralExpression marshalType = new LiteralExpression();
		marshalType.Value = reader.ReadString(reader.ReadCompressedInt());
		expressions[index++] = CreateMemberInitializer(CreateFieldReference(m_marshalAsConstructor.DeclaringType, "MarshalType", GetCoreType(ElementType.String)), marshalType);
		TypeOfExpression marshalTypeRef = new TypeOfExpression();
		marshalTypeRef.Type = ReadTypeName(reader);
		expressions[index++] = CreateMemberInitializer(CreateFieldReference(m_marshalAsConstructor.DeclaringType, "MarshalTypeRef", GetCoreType(ElementType.Type)), marshalTypeRef);
		ILiteralExpression marshalCookie = new LiteralExpression();
		marshalCookie.Value = reader.ReadString(reader.ReadCompressedInt());
		expressions[index++] = CreateMemberInitializer(CreateFieldReference(m_marshalAsConstructor.DeclaringType, "MarshalCookie", GetCoreType(ElementType.String)), marshalCookie);
		return expressions;
	}

	/// <summary>
	/// Maps known native type codes to UnmanagedType field names; an unknown code falls back to a
	/// literal of the raw value.
	/// </summary>
	private IExpression CreateUnmanagedTypeExpression(short nativeType) {
		string name = null;
		switch (nativeType) {
			case 2:
				name = "Bool";
				break;
			case 3:
				name = "I1";
				break;
			case 4:
				name = "U1";
				break;
			case 5:
				name = "I2";
				break;
			case 6:
				name = "U2";
				break;
			case 7:
				name = "I4";
				break;
			case 8:
				name = "U4";
				break;
			case 9:
				name = "I8";
				break;
			case 10:
				name = "U8";
				break;
			case 11:
				name = "R4";
				break;
			case 12:
				name = "R8";
				break;
			case 15:
				name = "Currency";
				break;
			case 19:
				name = "BStr";
				break;
			case 20:
				name = "LPStr";
				break;
			case 21:
				name = "LPWStr";
				break;
			case 22:
				name = "LPTStr";
				break;
			case 23:
				name = "ByValTStr";
				break;
			case 25:
				name = "IUnknown";
				break;
			case 26:
				name = "IDispatch";
				break;
			case 27:
				name = "Struct";
				break;
			case 28:
				name = "Interface";
				break;
			case 29:
				name = "SafeArray";
				break;
			case 30:
				name = "ByValArray";
				break;
			case 31:
				name = "SysInt";
				break;
			case 32:
				name = "SysUInt";
				break;
			case 34:
				name = "VBByRefStr";
				break;
			case 35:
				name = "AnsiBStr";
				break;
			case 36:
				name = "TBStr";
				break;
			case 37:
				name = "VariantBool";
				break;
			case 38:
				name = "FunctionPtr";
				break;
			case 40:
				name = "AsAny";
				break;
			case 42:
				name = "LPArray";
				break;
			case 43:
				name = "LPStruct";
				break;
			case 44:
				name = "CustomMarshaler";
				break;
			case 45:
				name = "Error";
				break;
		}
		if (name != null) {
			ITypeReference type = GetCoreEnumType(CoreEnumType.UnmanagedType);
			return CreateEnumFieldExpression(type, name);
		}
		ILiteralExpression literal = new LiteralExpression();
		literal.Value = nativeType;
		return literal;
	}
	#endregion

	#region Security Attribute Lists

	/// <summary>
	/// Turns a permission blob into attributes. A blob starting with '.' (0x2E) is the binary form,
	/// a count followed by type names and property blobs. Otherwise it is decoded as UTF-16 XML and
	/// converted to typed attributes where possible, or to a PermissionSet attribute carrying the
	/// XML text. An empty blob or empty text gives no attributes.
	/// </summary>
	private CustomAttributeValue[] CreateSecurityAttributes(ushort action, int blobRID) {
		byte[] data = GetBlob(blobRID);
		if (data.Length != 0) {
			// Each binary entry normally gets a constructor taking only SecurityAction.
			// FindSingleConstructor is used instead only when the properties blob is non-empty, is
			// not the single byte 0, and is either shorter than two bytes, starts with a byte
			// above 16, or has a second byte other than 0x53 or 0x54.
			if (data[0] == 0x2E) {
				BlobReader reader = new BlobReader(data);
				reader.ReadByte();
				int count   = reader.ReadCompressedInt();
				CustomAttributeValue[] array = new CustomAttributeValue[count];
				for (int i = 0; i < count; i++) {
					ITypeReference type  = (ITypeReference)ReadTypeName(reader);
					byte[] properties     = reader.ReadBytes(reader.ReadCompressedInt());
					IMethodReference constructor = null;
					if (properties != null && properties.Length != 0) {
						if (properties.Length != 1 || properties[0] != 0) {
							if (properties.Length < 2 || properties[0] > 16 || (properties[1] != 0x53 && properties[1] != 0x54))
								constructor = FindSingleConstructor(type);
						}
					}
					// If FindSingleConstructor found no single constructor, the default
					// SecurityAction-only constructor is still used.
					if (constructor == null) {
						IType[] types = new IType[] { GetCoreEnumType(CoreEnumType.SecurityAction) };
						constructor = CreateConstructorReference(type, GetCoreType(ElementType.Void), types);
					}
					IExpression expression = CreateSecurityActionExpression(action);
					array[i] = new CustomAttributeValue(this, constructor, new IExpression[] { expression }, properties);
				}
				return array;
			}
			// The XML root has to be PermissionSet, or NotSupportedException is thrown.
			string value = DecodeUnicode(data);
			if (value.Length != 0) {
				XmlElement2 element = SimpleXmlParser.Load(value);
				if (element.Name != "PermissionSet")
					throw new NotSupportedException(string.Format(CultureInfo.InvariantCulture, "Unknown security element '{0}'.", element.Name));
				IExpression expression2   = CreateSecurityActionExpression(action);
				XmlAttributeItem attribute = element.Attributes["class"];
				if (attribute.Value.StartsWith("System.Security.PermissionSet")) {
					// An empty set gives a PermissionSet attribute with just the action, plus
					// Unrestricted = true when that XML attribute reads "true".
					if (element.GetElements().Count == 0 && element.Value == null) {
						XmlAttributeItem attribute2 = element.Attributes["Unrestricted"];
						bool flag    = attribute2 != null && attribute2.Value == "true";
						IExpression[] expressions       = new IExpression[1 + (flag ? 1 : 0)];
						expressions[0] = expression2;
						if (flag)
							expressions[1] = CreateMemberInitializer(CreatePropertyReference(m_permissionSetConstructor.DeclaringType, "Unrestricted", GetCoreType(ElementType.Boolean)), CreateLiteral(true));
						return new CustomAttributeValue[] { new CustomAttributeValue(m_permissionSetConstructor, expressions) };
					}
					// With children, no text and exactly two root attributes, each child is
					// converted separately. If any child fails to convert, the whole set falls
					// through to the XML form below.
					if (element.GetElements().Count != 0 && element.Value == null && element.Attributes.Count == 2) {
						CustomAttributeValue[] attributeArray = new CustomAttributeValue[element.GetElements().Count];
						for (int i = 0; i < element.GetElements().Count; i++) {
							attributeArray[i] = CreatePermissionAttribute(expression2, element.GetElements()[i]);
							if (attributeArray[i] == null) {
								attributeArray = null;
								break;
							}
						}
						if (attributeArray != null)
							return attributeArray;
					}
				}
				// Fallback for every other case: a PermissionSet attribute carrying the action and
				// the original XML text as its XML property.
				IExpression expression4   = CreateMemberInitializer(CreatePropertyReference(m_permissionSetConstructor.DeclaringType, "XML", GetCoreType(ElementType.String)), CreateLiteral(value));
				return new CustomAttributeValue[] { new CustomAttributeValue(m_permissionSetConstructor, new IExpression[] { expression2, expression4 }) };
			}
		}
		return new CustomAttributeValue[0];
	}

	/// <summary>
	/// Action 0x0D also maps to Demand. Values without a name become a literal of the raw action.
	/// </summary>
	private IExpression CreateSecurityActionExpression(ushort action) {
		string name     = null;
		switch (action) {
			case 0x02:
				name = "Demand";
				break;
			case 0x03:
				name = "Assert";
				break;
			case 0x04:
				name = "Deny";
				break;
			case 0x05:
				name = "PermitOnly";
				break;
			case 0x06:
				name = "LinkDemand";
				break;
			case 0x07:
				name = "InheritanceDemand";
				break;
			case 0x08:
				name = "RequestMinimum";
				break;
			case 0x09:
				name = "RequestOptional";
				break;
			case 0x0A:
				name = "RequestRefuse";
				break;
			case 0x0D:
				name = "Demand";
				break;
			case 0x10:
				name = "LinkDemandChoice";
				break;
			case 0x11:
				name = "InheritanceDemandChoice";
				break;
			case 0x12:
				name = "DemandChoice";
				break;
		}
		if (name != null) {
			ITypeReference securityAction = GetCoreEnumType(CoreEnumType.SecurityAction);
			return CreateEnumFieldExpression(securityAction, name);
		}
		return CreateLiteral(action);
	}

	/// <summary>
	/// Maps one IPermission or Permission element to a typed permission attribute. The class
	/// attribute supplies the type name, cut at its first comma and trimmed. It returns null when
	/// the element, class or combination is not recognised.
	/// </summary>
	private CustomAttributeValue CreatePermissionAttribute(IExpression expression, XmlElement2 element) {
		if (element.Name == "IPermission" || element.Name == "Permission") {
			XmlAttributeItem attribute = element.Attributes["class"];
			if (attribute != null) {
				string typeName         = attribute.Value;
				string name         = typeName.Split(new char[] { ',' })[0].Trim();
				IMethodReference constructor = null;
				ArrayList arguments = new ArrayList(0);
				if (element.Name == "IPermission") {
					switch (name) {
						case "System.Security.Permissions.SecurityPermission":
							constructor = CreateSecurityAttributeConstructor("System.Security.Permissions", "SecurityPermissionAttribute");
							arguments.AddRange(CreateFlagsArguments(constructor, element, "Flags"));
							break;
						case "System.Security.Permissions.HostProtectionPermission":
							constructor = CreateSecurityAttributeConstructor("System.Security.Permissions", "HostProtectionAttribute");
							arguments.AddRange(CreateFlagsArguments(constructor, element, "Resources"));
							break;
						case "System.Security.Permissions.ReflectionPermission":
							constructor = CreateSecurityAttributeConstructor("System.Security.Permissions", "ReflectionPermissionAttribute");
							arguments.AddRange(CreateFlagsArguments(constructor, element, "Flags"));
							break;
						case "System.Security.Permissions.FileIOPermission": {
							XmlAttributeItem attributeUnrestricted = element.Attributes["Unrestricted"];
							// FileIOPermission is converted only in its Unrestricted="true" form;
							// otherwise the constructor stays null and the element cannot be
							// converted.
							if (attributeUnrestricted != null && attributeUnrestricted.Value == "true") {
								constructor = CreateSecurityAttributeConstructor("System.Security.Permissions", "FileIOPermissionAttribute");
							}
							break;
						}
						case "System.Security.Permissions.StrongNameIdentityPermission": {
							constructor = CreateSecurityAttributeConstructor("System.Security.Permissions", "StrongNameIdentityPermissionAttribute");
							XmlAttributeItem attributeName = element.Attributes["Name"];
							if (attributeName != null)
								arguments.Add(CreateMemberInitializer(CreatePropertyReference(constructor.DeclaringType, "Name", GetCoreType(ElementType.String)), CreateLiteral(attributeName.Value)));
							XmlAttributeItem attributeAssemblyVersion = element.Attributes["AssemblyVersion"];
							if (attributeAssemblyVersion != null)
								arguments.Add(CreateMemberInitializer(CreatePropertyReference(constructor.DeclaringType, "Version", GetCoreType(ElementType.String)), CreateLiteral(attributeAssemblyVersion.Value)));
							XmlAttributeItem attributePublicKey = element.Attributes["PublicKeyBlob"];
							if (attributePublicKey != null)
								arguments.Add(CreateMemberInitializer(CreatePropertyReference(constructor.DeclaringType, "PublicKey", GetCoreType(ElementType.String)), CreateLiteral(attributePublicKey.Value)));
							break;
						}
						case "System.Security.Permissions.EnvironmentPermission": {
							constructor = CreateSecurityAttributeConstructor("System.Security.Permissions", "EnvironmentPermissionAttribute");
							XmlAttributeItem attributeRead = element.Attributes["Read"];
							if (attributeRead != null)
								arguments.Add(CreateMemberInitializer(CreatePropertyReference(constructor.DeclaringType, "Read", GetCoreType(ElementType.String)), CreateLiteral(attributeRead.Value)));
							XmlAttributeItem attributeWrite = element.Attributes["Write"];
							if (attributeWrite != null)
								arguments.Add(CreateMemberInitializer(CreatePropertyReference(constructor.DeclaringType, "Write", GetCoreType(ElementType.String)), CreateLiteral(attributeWrite.Value)));
							break;
						}
						case "System.Security.Permissions.RegistryPermission": {
							constructor = CreateSecurityAttributeConstructor("System.Security.Permissions", "RegistryPermissionAttribute");
							XmlAttributeItem attributeRead = element.Attributes["Read"];
							if (attributeRead != null)
								arguments.Add(CreateMemberInitializer(CreatePropertyReference(constructor.DeclaringType, "Read", GetCoreType(ElementType.String)), CreateLiteral(attributeRead.Value)));
							XmlAttributeItem attributeWrite = element.Attributes["Write"];
							if (attributeWrite != null)
								arguments.Add(CreateMemberInitializer(CreatePropertyReference(constructor.DeclaringType, "Write", GetCoreType(ElementType.String)), CreateLiteral(attributeWrite.Value)));
							XmlAttributeItem attributeCreate = element.Attributes["Create"];
							if (attributeCreate != null)
								arguments.Add(CreateMemberInitializer(CreatePropertyReference(constructor.DeclaringType, "Create", GetCoreType(ElementType.String)), CreateLiteral(attributeCreate.Value)));
							break;
						}
					}
				}
				if (element.Name == "Permission" && name == "System.Security.Permissions.PrincipalPermission") {
					if (element.GetElements().Count == 1 && element.GetElements()[0].Name == "Identity") {
						constructor = CreateSecurityAttributeConstructor("System.Security.Permissions", "PrincipalPermissionAttribute");
						XmlElement2 item = element.GetElements()[0];
						XmlAttributeItem authenticated      = item.Attributes["Authenticated"];
						if ((authenticated == null) || (authenticated.Value == "false"))
							arguments.Add(CreateMemberInitializer(CreatePropertyReference(constructor.DeclaringType, "Authenticated", GetCoreType(ElementType.Boolean)), CreateLiteral(true)));
						XmlAttributeItem identityName      = item.Attributes["Name"];
						if (identityName != null)
							arguments.Add(CreateMemberInitializer(CreatePropertyReference(constructor.DeclaringType, "Name", GetCoreType(ElementType.String)), CreateLiteral(identityName.Value)));
						XmlAttributeItem role      = item.Attributes["Role"];
						if (role != null)
							arguments.Add(CreateMemberInitializer(CreatePropertyReference(constructor.DeclaringType, "Role", GetCoreType(ElementType.String)), CreateLiteral(role.Value)));
					}
				}
				// An Unrestricted="true" element produces just the action and Unrestricted = true,
				// dropping any other arguments gathered above. Otherwise the action comes first,
				// followed by those arguments.
				if (constructor != null) {
					XmlAttributeItem unrestricted = element.Attributes["Unrestricted"];
					if (unrestricted != null && unrestricted.Value == "true") {
						IExpression expression2 = CreateMemberInitializer(CreatePropertyReference(constructor.DeclaringType, "Unrestricted", GetCoreType(ElementType.Boolean)), CreateLiteral(true));
						return new CustomAttributeValue(constructor, new IExpression[] { expression, expression2 });
					}
					IExpression[] expressions2   = new IExpression[arguments.Count + 1];
					expressions2[0] = expression;
					arguments.CopyTo(expressions2, 1);
					return new CustomAttributeValue(constructor, expressions2);
				}
			}
		}
		return null;
	}

	/// <summary>
	/// Each comma-separated name becomes a Boolean property set to true. For example, "Assertion,
	/// Execution" gives Assertion = true and Execution = true. A missing attribute gives no
	/// arguments.
	/// </summary>
	private ICollection CreateFlagsArguments(IMethodReference constructor, XmlElement2 element, string attributeName) {
		XmlAttributeItem attribute = element.Attributes[attributeName];
		if (attribute != null) {
			string flags       = attribute.Value;
			char[] separator       = new char[] { ',' };
			string[] strArray  = flags.Split(separator);
			IExpression[] expressionArray   = new IExpression[strArray.Length];
			for (int i = 0; i < strArray.Length; i++) {
				string flag    = strArray[i].Trim();
				IPropertyReference reference = CreatePropertyReference(constructor.DeclaringType, flag, GetCoreType(ElementType.Boolean));
				expressionArray[i] = CreateMemberInitializer(reference, CreateLiteral(true));
			}
			return expressionArray;
		}
		return new IExpression[0];
	}

	/// <summary>
	/// Security attribute types are placed in the core library and given a constructor that takes
	/// SecurityAction.
	/// </summary>
	private IMethodReference CreateSecurityAttributeConstructor(string nameSpace, string name) {
		TypeReference2 type = new TypeReference2(GetCoreAssembly(CoreAssembly.CoreLib), nameSpace, name);
		IType[] types      = new IType[] { GetCoreEnumType(CoreEnumType.SecurityAction) };
		return CreateConstructorReference(type, GetCoreType(ElementType.Void), types);
	}
	#endregion

	#region Resolution helpers

	/// <summary>
	/// Table 1 returns the prepared type reference, table 2 a type definition or null when the row
	/// is past the end, and table 0x1B decodes a TypeSpec with the given generic contexts. A zero
	/// token gives null; any other table throws.
	/// </summary>
	internal IType ResolveTypeToken(int value, IGenericArgumentProvider typeArguments, IGenericArgumentProvider methodArguments) {
		if (value != 0x00000000) {
			int type = value >> 24;
			switch (type) {
				case 1: {
					return m_typeReferences[(value & 0xFFFFFF) - 1];
				}
				case 2: {
					int index = (value & 0xFFFFFF) - 1;
					return (index < m_typeDefinitions.Length) ? m_typeDefinitions[index] : null;
				}
				case 0x1B: {
					return ResolveTypeSpec(value, typeArguments, methodArguments);
				}
				default: {
					throw new NotSupportedException(string.Format(CultureInfo.InvariantCulture, "Unknown type token '{0}'.", value.ToString("X8", CultureInfo.InvariantCulture)));
				}
			}
		}
		return null;
	}

	/// <summary>
	/// Method definitions come from m_methods, member references and method specs are resolved with
	/// the generic contexts, zero gives null and other tables throw.
	/// </summary>
	private IMethodReference ResolveMethodToken(int value, IGenericArgumentProvider typeArguments, IGenericArgumentProvider methodArguments) {
		if (value != 0x00000000) {
			int type = value >> 24;
			switch (type) {
				case 6: {
					return m_methods[(value & 0xFFFFFF) - 1];
				}
				case 0x0A: {
					return (IMethodReference)ResolveMemberReference(value, typeArguments, methodArguments);
				}
				case 0x2B: {
					return ResolveMethodSpec(value, typeArguments, methodArguments);
				}
				default: {
					throw new NotSupportedException(string.Format(CultureInfo.InvariantCulture, "Unknown method reference token '{0}'.", value.ToString("x8", CultureInfo.InvariantCulture)));
				}
			}
		}
		return null;
	}

	/// <summary>
	/// Out-of-range field definition rows fall out of the switch and return null. Member references
	/// are resolved without generic context.
	/// </summary>
	private IFieldReference ResolveFieldToken(int value) {
		if (value != 0x00000000) {
			int type = value >> 24;
			switch (type) {
				case 4: {
					int index    = (value & 0xFFFFFF) - 1;
					if (index < m_fields.Length)
						return m_fields[index];
					break;
				}
				case 0x0A: {
					return (IFieldReference)ResolveMemberReference(value, null, null);
				}
				default: {
					throw new NotSupportedException(string.Format(CultureInfo.InvariantCulture, "Unknown field reference token '{0}'.", value.ToString("x8", CultureInfo.InvariantCulture)));
				}
			}
		}
		return null;
	}

	/// <summary>
	/// The TypeSpec blob is read through a pooled reader, which is returned to the pool afterwards.
	/// </summary>
	private IType ResolveTypeSpec(int value, IGenericArgumentProvider typeArguments, IGenericArgumentProvider methodArguments) {
		int index = (value & 0xFFFFFF) - 1;
		int signature      = m_typeSpecSignatures[index];
		BlobReader data    = AcquireBuffer(signature);
		IType type        = ReadTypeSignature(data, typeArguments, methodArguments);
		ReleaseBuffer(data);
		return type;
	}

	private IAssemblyReference GetCoreAssembly(CoreAssembly reference) {
		string name      = string.Empty;
		string alternativeName   = string.Empty;
		switch (reference) {
			case CoreAssembly.CoreLib: {
				name = "mscorlib";
				alternativeName = "sscorlib";
				break;
			}
			case CoreAssembly.SystemAssembly: {
				name = "System";
				break;
			}
		}
		int index = (int)reference;
		if ((m_coreAssemblies[index] == null) && (GetSelfAssemblyReference() != null)) {
			if ((GetSelfAssemblyReference().Name == name) || (GetSelfAssemblyReference().Name == alternativeName))
				m_coreAssemblies[index] = Assembly;
		}
		if (m_coreAssemblies[index] == null) {
			for (int i = 0; i < AssemblyReferences.Count; i++) {
				if ((AssemblyReferences[i].Name == name) || (AssemblyReferences[i].Name == alternativeName))
					m_coreAssemblies[index] = AssemblyReferences[i];
			}
		}
		if (m_coreAssemblies[index] == null) {
			IAssemblyReference assembly = new AssemblyReference();
			assembly.Context      = this;
			assembly.Name         = name;
			assembly.Version      = new Version(0, 0, 0, 0);
			assembly.Culture      = string.Empty;
			assembly.PublicKeyToken = new byte[] { 0xB7, 0x7A, 0x5C, 0x56, 0x19, 0x34, 0xE0, 0x89 };
			m_coreAssemblies[index] = assembly;
		}
		return m_coreAssemblies[index];
	}

	/// <summary>
	/// The first call builds an 85-slot table indexed by element type value. Element types without
	/// an entry return null. TaggedObject also maps to System.Object.
	/// </summary>
	private ITypeReference GetCoreType(ElementType type) {
		if (m_coreTypes == null) {
			IAssemblyReference coreLibrary = GetCoreAssembly(CoreAssembly.CoreLib);
			m_coreTypes = new ITypeReference[85];
			m_coreTypes[(int)ElementType.Void] = new TypeReference2(coreLibrary, "System", "Void");
			m_coreTypes[(int)ElementType.Boolean] = new TypeReference2(coreLibrary, "System", "Boolean");
			m_coreTypes[(int)ElementType.Char] = new TypeReference2(coreLibrary, "System", "Char");
			m_coreTypes[(int)ElementType.SByte] = new TypeReference2(coreLibrary, "System", "SByte");
			m_coreTypes[(int)ElementType.Byte] = new TypeReference2(coreLibrary, "System", "Byte");
			m_coreTypes[(int)ElementType.Int16] = new TypeReference2(coreLibrary, "System", "Int16");
			m_coreTypes[(int)ElementType.UInt16] = new TypeReference2(coreLibrary, "System", "UInt16");
			m_coreTypes[(int)ElementType.Int32] = new TypeReference2(coreLibrary, "System", "Int32");
			m_coreTypes[(int)ElementType.UInt32] = new TypeReference2(coreLibrary, "System", "UInt32");
			m_coreTypes[(int)ElementType.Int64] = new TypeReference2(coreLibrary, "System", "Int64");
			m_coreTypes[(int)ElementType.UInt64] = new TypeReference2(coreLibrary, "System", "UInt64");
			m_coreTypes[(int)ElementType.Single] = new TypeReference2(coreLibrary, "System", "Single");
			m_coreTypes[(int)ElementType.Double] = new TypeReference2(coreLibrary, "System", "Double");
			m_coreTypes[(int)ElementType.String] = new TypeReference2(coreLibrary, "System", "String");
			m_coreTypes[(int)ElementType.TypedReference] = new TypeReference2(coreLibrary, "System", "TypedReference", true);
			m_coreTypes[(int)ElementType.IntPtr] = new TypeReference2(coreLibrary, "System", "IntPtr");
			m_coreTypes[(int)ElementType.UIntPtr] = new TypeReference2(coreLibrary, "System", "UIntPtr");
			m_coreTypes[(int)ElementType.Object] = new TypeReference2(coreLibrary, "System", "Object");
			m_coreTypes[(int)ElementType.Type] = new TypeReference2(coreLibrary, "System", "Type");
			m_coreTypes[(int)ElementType.TaggedObject] = new TypeReference2(coreLibrary, "System", "Object");
		}
		return m_coreTypes[(int)type];
	}

	/// <summary>
	/// Ten fixed enum type references in the core library, indexed by CoreEnumType and created on
	/// first use.
	/// </summary>
	private ITypeReference GetCoreEnumType(CoreEnumType reference) {
		if (m_coreEnumTypes == null) {
			IAssemblyReference coreLibrary = GetCoreAssembly(CoreAssembly.CoreLib);
			m_coreEnumTypes = new ITypeReference[10];
			m_coreEnumTypes[(int)CoreEnumType.UnmanagedType] = new TypeReference2(coreLibrary, "System.Runtime.InteropServices", "UnmanagedType", true);
			m_coreEnumTypes[(int)CoreEnumType.LayoutKind] = new TypeReference2(coreLibrary, "System.Runtime.InteropServices", "LayoutKind", true);
			m_coreEnumTypes[(int)CoreEnumType.MethodImplOptions] = new TypeReference2(coreLibrary, "System.Runtime.CompilerServices", "MethodImplOptions", true);
			m_coreEnumTypes[(int)CoreEnumType.MethodCodeType] = new TypeReference2(coreLibrary, "System.Runtime.CompilerServices", "MethodCodeType", true);
			m_coreEnumTypes[(int)CoreEnumType.SecurityAction] = new TypeReference2(coreLibrary, "System.Security.Permissions", "SecurityAction", true);
			m_coreEnumTypes[(int)CoreEnumType.AssemblyHashAlgorithm] = new TypeReference2(coreLibrary, "System.Configuration.Assemblies", "AssemblyHashAlgorithm", true);
			m_coreEnumTypes[(int)CoreEnumType.AssemblyNameFlags] = new TypeReference2(coreLibrary, "System.Reflection", "AssemblyNameFlags", true);
			m_coreEnumTypes[(int)CoreEnumType.CallingConvention] = new TypeReference2(coreLibrary, "System.Runtime.InteropServices", "CallingConvention", true);
			m_coreEnumTypes[(int)CoreEnumType.CharSet] = new TypeReference2(coreLibrary, "System.Runtime.InteropServices", "CharSet", true);
			m_coreEnumTypes[(int)CoreEnumType.VarEnum] = new TypeReference2(coreLibrary, "System.Runtime.InteropServices", "VarEnum", true);
		}
		return m_coreEnumTypes[(int)reference];
	}

	/// <summary>
	/// Only member-reference tokens (table 0x0A) are checked, and only against the member-reference
	/// row count. Every other token is accepted.
	/// </summary>
	private bool IsValidMemberReference(int value) {
		int index = (value & 0xFFFFFF) - 1;
		int type  = value >> 24;
		return (type != 0x0A) || (index < m_tables[10].Count);
	}

	/// <summary>
	/// Scope 0 means the owning assembly, and table 0 means this module. Type references, module
	/// references and assembly references are bounds-checked and give null when out of range. Other
	/// tables throw.
	/// </summary>
	private object ResolveScope(int value) {
		if (value == 0x00000000)
			return Assembly;
		int index   = (value & 0xFFFFFF) - 1;
		int type = value >> 24;
		switch (type) {
			case 0x00: {
				return this;
			}
			case 0x01: {
				return (index >= 0 && index < m_typeReferences.Length) ? m_typeReferences[index] : null;
			}
			case 0x1A: {
				IModuleReferenceCollection references = ModuleReferences;
				return (index >= 0 && index < references.Count) ? references[index] : null;
			}
			case 0x23: {
				IAssemblyReferenceCollection assemblies = AssemblyReferences;
				return (index >= 0 && index < assemblies.Count) ? assemblies[index] : null;
			}
			default: {
				throw new NotSupportedException(string.Format(CultureInfo.InvariantCulture, "Invalid resolution scope token '{0}'.", value.ToString("x8", CultureInfo.InvariantCulture)));
			}
		}
	}

	/// <summary>
	/// Resolves any operand token by its top byte. A standalone signature (0x11) is decoded as a
	/// function pointer; type, method, field and member-reference tokens go to their resolvers;
	/// anything else throws.
	/// </summary>
	internal object ResolveToken(int token, IGenericArgumentProvider typeArguments, IGenericArgumentProvider methodArguments) {
		int type = token >> 24;
		switch (type) {
			case 0x11: {
				BlobReader data = AcquireBuffer(m_standAloneSignatures[(token & 0xFFFFFF) - 1]);
				IType functionPointer = ReadFunctionPointer(data, typeArguments, methodArguments);
				ReleaseBuffer(data);
				return functionPointer;
			}
			case 0x01:
			case 0x02:
			case 0x1B:
				return ResolveTypeToken(token, typeArguments, methodArguments);
			case 0x06:
			case 0x2B:
				return ResolveMethodToken(token, typeArguments, methodArguments);
			case 0x04:
				return ResolveFieldToken(token);
			case 0x0A:
				return ResolveMemberReference(token, typeArguments, methodArguments);
		}
		throw new NotSupportedException(string.Format(CultureInfo.InvariantCulture, "Token '{0}' cannot be resolved.", token.ToString("X8", CultureInfo.InvariantCulture)));
	}

	/// <summary>
	/// Resolves a member reference by its parent and signature. Field definition parents return the
	/// field itself, and method definition parents return a new reference on the method's declaring
	/// type. Out-of-range definition parents fall back to 0x02000001. The signature header then
	/// chooses between a method reference (low nibble 0 or 5) and a field reference (6).
	/// </summary>
	internal IMemberReference ResolveMemberReference(int value, IGenericArgumentProvider typeArguments, IGenericArgumentProvider methodArguments) {
		int index   = (value & 0xFFFFFF) - 1;
		// Only a lookup without generic context uses the cache. Calls with a context always build
		// a fresh reference.
		if (methodArguments == null && typeArguments == null && m_memberReferences[index] != null)
			return m_memberReferences[index];
		MetadataTable table    = m_tables[10];
		table.Position   = index;
		int parent     = table.ReadCodedIndex(0x47);
		int nameIndex  = table.ReadStringIndex();
		int signature  = table.ReadBlobIndex();
		string name    = GetString(nameIndex);
		switch (parent >> 24) {
			case 0x04: {
				int fieldIndex    = (parent & 0xFFFFFF) - 1;
				if (fieldIndex >= m_fields.Length)
					parent = 0x02000001;
				else
					return m_fields[fieldIndex];
				break;
			}
			case 0x06: {
				int methodIndex  = (parent & 0xFFFFFF) - 1;
				if (methodIndex >= m_methods.Length) {
					parent = 0x02000001;
				} else {
					IMethodDeclaration methodDeclaration = m_methods[methodIndex];
					return new MetadataMethodReference(this, value, methodDeclaration.DeclaringType, name, signature, typeArguments, methodArguments);
				}
				break;
			}
		}
		// Only the first byte of the signature blob is needed to decide between method and field;
		// the reference objects decode the rest.
		byte header      = BlobReader2.ReadByte(m_blobHeap, signature);
		IMemberReference reference = null;
		switch (header & 0x0F) {
			case 0x00:
			case 0x05: {
				IType declaringType = ResolveTypeToken(parent, typeArguments, methodArguments);
				reference          = CreateMetadataMethodReference(declaringType, value, name, signature, typeArguments, methodArguments);
				// When both generic contexts are given, the cache receives a context-free version
				// built on the generic definition (GenericType) when there is one, so later
				// context-free lookups do not return an instantiated member.
				if (methodArguments != null && typeArguments != null) {
					ITypeReference typeReference = declaringType as ITypeReference;
					if (typeReference != null) {
						if (typeReference.GenericType != null) {
							m_memberReferences[index] = new MetadataMethodReference(this, value, typeReference.GenericType, name, signature, null, null);
						} else {
							m_memberReferences[index] = reference;
						}
					}
				}
				break;
			}
			case 0x06: {
				IType declaringType = ResolveTypeToken(parent, typeArguments, methodArguments);
				reference          = new FieldReference(this, value, declaringType, name, signature, typeArguments, methodArguments);
				if (methodArguments != null && typeArguments != null) {
					ITypeReference typeReference = declaringType as ITypeReference;
					if (typeReference != null) {
						if (typeReference.GenericType == null) {
							m_memberReferences[index] = reference;
						} else {
							m_memberReferences[index] = new FieldReference(this, value, typeReference.GenericType, name, signature, null, null);
						}
					}
				}
				break;
			}
			default: {
				throw new NotSupportedException(string.Format(CultureInfo.InvariantCulture, "Unknown member reference signature '{0}'.", header.ToString("X2", CultureInfo.InvariantCulture)));
			}
		}
		// Context-free results are cached here. When exactly one context is non-null, nothing is
		// cached.
		if (methodArguments == null && typeArguments == null)
			m_memberReferences[index] = reference;
		return reference;
	}

	/// <summary>
	/// A parameterless constructor of System.Runtime.CompilerServices.RequiredAttributeAttribute is
	/// given a single System.Type parameter.
	/// </summary>
	private IMethodReference CreateMetadataMethodReference(IType type, int value, string name, int signature, IGenericArgumentProvider typeArguments, IGenericArgumentProvider methodArguments) {
		MetadataMethodReference reference = new MetadataMethodReference(this, value, type, name, signature, typeArguments, methodArguments);
		if (reference.Name == ".ctor" && reference.Parameters.Count == 0) {
			ITypeReference declaringType = reference.DeclaringType as ITypeReference;
			if (declaringType != null && declaringType.Namespace == "System.Runtime.CompilerServices" && declaringType.Name == "RequiredAttributeAttribute")
				reference.SetParameterTypes(GetCoreType(ElementType.Type));
		}
		return reference;
	}

	/// <summary>
	/// The instantiation blob has to start with 0x0A. The generic definition is taken from the
	/// resolved method's GenericMethod, or the method itself when that is null, and the type
	/// arguments are read as a counted list.
	/// </summary>
	private IMethodReference ResolveMethodSpec(int value, IGenericArgumentProvider typeArguments, IGenericArgumentProvider methodArguments) {
		int index       = (value & 0xFFFFFF) - 1;
		BlobReader data        = AcquireBuffer(m_methodSpecSignatures[index]);
		byte signatureData  = data.ReadByte();
		if (signatureData != 0x0A)
			throw new NotSupportedException(string.Format(CultureInfo.InvariantCulture, "Unknown method specification signature '{0}'.", signatureData.ToString(CultureInfo.InvariantCulture)));
		IMethodReference method  = ResolveMethodToken(m_methodSpecMethods[index], typeArguments, methodArguments);
		IMethodReference genericMethod       = method.GenericMethod;
		if (genericMethod == null)
			genericMethod = method;
		IMethodReference reference = new MethodInstanceReference();
		reference.DeclaringType   = method.DeclaringType;
		reference.GenericMethod      = genericMethod;
		reference.GenericArguments.AddRange(ReadTypeList(data, typeArguments, methodArguments));
		ReleaseBuffer(data);
		return reference;
	}

	/// <summary>
	/// Only type-reference tokens named System.Enum count. A type definition of System.Enum returns
	/// false. The type-reference table has to still be present, which holds during SetupFieldData.
	/// </summary>
	private bool IsSystemEnum(int value) {
		int type  = value >> 24;
		int index   = (value & 0xFFFFFF) - 1;
		if (type == 0x01) {
			MetadataTable table   = m_tables[1];
			table.Position  = index;
			table.ReadCodedIndex(0x44);
			string name     = GetString(table.ReadStringIndex());
			string nameSpace = GetString(table.ReadStringIndex());
			if ((name == "Enum") && (nameSpace == "System")) {
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Reads the type row to find its field range, ending at the next row's field list or at the
	/// end of the field table. It returns a reader positioned just after the 0x6 field marker of
	/// the first value__ field, ready for GetTypeSize. Non-enums or a missing value__ give null.
	/// </summary>
	private BlobReader GetEnumUnderlyingSignature(int value) {
		int position  = (value & 0xFFFFFF) - 1;
		MetadataTable typeDefTable  = m_tables[2];
		typeDefTable.Position = position;
		typeDefTable.ReadUInt32();
		GetString(typeDefTable.ReadStringIndex());
		typeDefTable.ReadStringIndex();
		int extends = typeDefTable.ReadCodedIndex(0x40);
		int fieldList  = (typeDefTable.ReadTableIndex(4) & 0xFFFFFF) - 1;
		typeDefTable.ReadTableIndex(6);
		if (IsSystemEnum(extends)) {
			MetadataTable fieldTable   = m_tables[4];
			int fieldEnd      = fieldTable.Count;
			// The following row is read right after this one because the table position then sits
			// at the next row.
			if (position < (typeDefTable.Count - 1)) {
				typeDefTable.ReadUInt32();
				typeDefTable.ReadStringIndex();
				typeDefTable.ReadStringIndex();
				typeDefTable.ReadCodedIndex(0x40);
				fieldEnd = (typeDefTable.ReadTableIndex(4) & 0xFFFFFF) - 1;
				typeDefTable.ReadTableIndex(6);
			}
			for (int i = fieldList; i < fieldEnd; i++) {
				fieldTable.Position = i;
				fieldTable.ReadUInt16();
				string name    = GetString(fieldTable.ReadStringIndex());
				int signature  = fieldTable.ReadBlobIndex();
				if (name == "value__") {
					BlobReader data = new BlobReader(GetBlob(signature));
					if ((data.ReadCompressedInt() & 0x0F) == 6)
						return data;
				}
			}
		}
		return null;
	}

	/// <summary>
	/// Returns the byte size of a field's element type. Value and class types use the layout-table
	/// size, or the enum's underlying type when no size was recorded. Custom modifiers are skipped
	/// by recursion. Anything unrecognised, including unresolved types, gives 0.
	/// </summary>
	private int GetTypeSize(BlobReader data, int[] sizes) {
		switch (data.ReadCompressedInt()) {
			case 0x03:
			case 0x06:
			case 0x07: {
				// 16-битный тип
				return 2;
			}
			case 0x04:
			case 0x05: {
				// 8-битный тип
				return 1;
			}
			case 0x08:
			case 0x09:
			case 0x0C: {
				// 32-битный тип
				return 4;
			}
			case 0x0A:
			case 0x0B:
			case 0x0D: {
				// 64-битный тип
				return 8;
			}
			case 0x0E: {
				// string
				return 0;
			}
			// The type token is a coded index: its low two bits pick the table through
			// CodedIndexBuilder, and the rest, minus one, is the zero-based row.
			case 0x11:
			case 0x12: {
				int token  = data.ReadCompressedInt();
				if (token != 0x00) {
					int table          = CodedIndexBuilder.GetCodedTokenTable(0x40)[token & 0x03];
					int row = (token >> 2) - 1;
					if (table == 0x02) {
						int size = sizes[row];
						if (size == 0x00) {
							BlobReader underlying = GetEnumUnderlyingSignature(0x02000000 | (row + 1));
							if (underlying != null) {
								return GetTypeSize(underlying, sizes);
							}
						} else {
							return size;
						}
					}
				}
				break;
			}
			// A modifier's own type token is read and discarded, and the size of the type it
			// modifies is returned.
			case 0x1F:
			case 0x20: {
				data.ReadCompressedInt();
				return GetTypeSize(data, sizes);
			}
		}
		return 0;
	}
	#endregion

	#region Signature reading

	/// <summary>
	/// Same as ReadTypeSignatureWithPin, but a pinned modifier anywhere in the signature raises
	/// NotSupportedException.
	/// </summary>
	internal IType ReadTypeSignature(BlobReader data, IGenericArgumentProvider typeArguments, IGenericArgumentProvider methodArguments) {
		bool pinned = false;
		IType type = ReadTypeSignatureWithPin(data, typeArguments, methodArguments, ref pinned);
		if (pinned)
			throw new NotSupportedException("Type signature contains 'pinned' modifier.");
		return type;
	}

	/// <summary>
	/// Recursive decoder keyed on the compressed element type. Wrappers such as pointers, by-refs,
	/// modifiers and single-dimension arrays recurse on the element that follows, and pinned sets
	/// the flag before recursing. Type and method generic parameters become GenericArguments owned
	/// by the corresponding context. Unknown elements throw.
	/// </summary>
	internal IType ReadTypeSignatureWithPin(BlobReader data, IGenericArgumentProvider typeArguments, IGenericArgumentProvider methodArguments, ref bool pinned) {
		ElementType type   = (ElementType)data.ReadCompressedInt();
		switch (type) {
			case ElementType.End:
				throw new NotSupportedException("Unexpected 'end' in type signature.");
			case ElementType.Void:
			case ElementType.Boolean:
			case ElementType.Char:
			case ElementType.SByte:
			case ElementType.Byte:
			case ElementType.Int16:
			case ElementType.UInt16:
			case ElementType.Int32:
			case ElementType.UInt32:
			case ElementType.Int64:
			case ElementType.UInt64:
			case ElementType.Single:
			case ElementType.Double:
			case ElementType.String:
			case ElementType.TypedReference:
			case ElementType.IntPtr:
			case ElementType.UIntPtr:
			case ElementType.Object:
			case ElementType.Type:
			case ElementType.TaggedObject: {
				return GetCoreType(type);
			}
			case ElementType.Pointer: {
				IPointerType pointerType = new PointerType();
				pointerType.ElementType  = ReadTypeSignatureWithPin(data, typeArguments, methodArguments, ref pinned);
				return pointerType;
			}
			case ElementType.ByReference: {
				IReferenceType referenceType = new ReferenceType();
				referenceType.ElementType  = ReadTypeSignatureWithPin(data, typeArguments, methodArguments, ref pinned);
				return referenceType;
			}
			case ElementType.ValueType: {
				ITypeReference valueType = ReadTypeDefOrRef(data, typeArguments, methodArguments);
				valueType.ValueType = true;
				return valueType;
			}
			case ElementType.Class: {
				ITypeReference classType = ReadTypeDefOrRef(data, typeArguments, methodArguments);
				classType.ValueType = false;
				return classType;
			}
			case ElementType.TypeParameter: {
				IGenericArgument argument = new GenericArgument();
				argument.Owner   = typeArguments;
				argument.Position = data.ReadCompressedInt();
				return argument;
			}
			case ElementType.Array: {
				return ReadArrayType(data, typeArguments, methodArguments);
			}
			case ElementType.GenericTypeInstance: {
				return ReadGenericInstance(data, typeArguments, methodArguments);
			}
			case ElementType.FunctionPointer: {
				return ReadFunctionPointer(data, typeArguments, methodArguments);
			}
			case ElementType.SzArray: {
				return new ArrayType2(ReadTypeSignatureWithPin(data, typeArguments, methodArguments, ref pinned));
			}
			case ElementType.MethodParameter: {
				IGenericArgument argument = new GenericArgument();
				argument.Owner   = methodArguments;
				argument.Position = data.ReadCompressedInt();
				return argument;
			}
			case ElementType.RequiredModifier: {
				IRequiredModifier modifier = new RequiredModifier();
				modifier.Modifier   = ReadTypeDefOrRef(data, typeArguments, methodArguments);
				modifier.ElementType = ReadTypeSignatureWithPin(data, typeArguments, methodArguments, ref pinned);
				return modifier;
			}
			case ElementType.OptionalModifier: {
				IOptionalModifier modifier = new OptionalModifier();
				modifier.Modifier   = ReadTypeDefOrRef(data, typeArguments, methodArguments);
				modifier.ElementType = ReadTypeSignatureWithPin(data, typeArguments, methodArguments, ref pinned);
				return modifier;
			}
			// A vararg sentinel yields null instead of a type.
			case ElementType.Sentinel: {
				return null;
			}
			case ElementType.Enumeration: {
				return ReadTypeName(data);
			}
			case ElementType.Pinned: {
				pinned = true;
				return ReadTypeSignatureWithPin(data, typeArguments, methodArguments, ref pinned);
			}
		}
		throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "Unknown type signature element '{0}'.", type.ToString()));
	}

	/// <summary>
	/// The length is read first and the types follow in order; a zero length gives an empty array.
	/// </summary>
	private IType[] ReadTypeList(BlobReader data, IGenericArgumentProvider typeArguments, IGenericArgumentProvider methodArguments) {
		int length    = data.ReadCompressedInt();
		IType[] types = new IType[length];
		for (int i = 0; i < length; i++)
			types[i] = ReadTypeSignature(data, typeArguments, methodArguments);
		return types;
	}

	/// <summary>
	/// The generic type is read as a full signature and then cast to a type reference, followed by
	/// the counted argument list.
	/// </summary>
	private IType ReadGenericInstance(BlobReader data, IGenericArgumentProvider typeArguments, IGenericArgumentProvider methodArguments) {
		ITypeReference type = new TypeInstanceReference();
		type.GenericType = (ITypeReference)ReadTypeSignature(data, typeArguments, methodArguments);
		type.GenericArguments.AddRange(ReadTypeList(data, typeArguments, methodArguments));
		return type;
	}

	/// <summary>
	/// The name is stored with a compressed length prefix, and trailing NUL characters are trimmed
	/// before parsing.
	/// </summary>
	internal IType ReadTypeName(BlobReader data) {
		int length = data.ReadCompressedInt();
		if (length >= 0) {
			string str = data.ReadString(length).TrimEnd(new char[1]);
			return ParseTypeName(str);
		}
		return null;
	}

	/// <summary>
	/// Splits off the assembly part at the first comma outside brackets and skips the spaces after
	/// it. Example: "Ns.A`1[[Ns.B, Lib]], Other" gives type text "Ns.A`1[[Ns.B, Lib]]" and assembly
	/// "Other". A null string gives null.
	/// </summary>
	internal IType ParseTypeName(string str) {
		string typeName = str;
		string assemblyName = null;
		if (typeName != null) {
			int separator = FindSeparator(str, ',');
			if (separator > 0) {
				int skip = 1;
				while ((separator + skip) < str.Length && str[separator + skip] == ' ')
					skip++;
				typeName = str.Substring(0, separator);
				assemblyName = str.Substring(separator + skip);
			}
			return ParseTypeNameWithAssembly(typeName, assemblyName);
		}
		return null;
	}

	/// <summary>
	/// Splits at the last '[' outside generic brackets, or else at a comma, and recurses on the
	/// prefix before handing the rest to ParseTypeSuffix. Example: "Ns.C[][]" is parsed as "Ns.C[]"
	/// plus suffix "]", giving an array of arrays. When there is no split, ResolveNamedType handles
	/// the whole text.
	/// </summary>
	internal IType ParseTypeNameWithAssembly(string typeName, string assemblyName) {
		int length = typeName.Length;
		int bracket   = FindGenericBracket(typeName, 0, length);
		if (bracket == -1) {
			bracket = typeName.IndexOf(',', 0, length);
			if (bracket == -1) {
				bracket = length;
			}
		}
		IType type  = (bracket == length) ? ResolveNamedType(typeName, assemblyName) : ParseTypeNameWithAssembly(typeName.Substring(0, bracket), assemblyName);
		if (type == null || bracket >= typeName.Length)
			return type;
		if (typeName[bracket] != '[') {
			throw new InvalidOperationException();
		}
		return ParseTypeSuffix(typeName.Substring(bracket + 1, (typeName.Length - 1) - bracket), type);
	}

	/// <summary>
	/// Returns the last '[' found at nesting depth zero, where both angle and square brackets count
	/// as nesting, or -1 when there is none.
	/// </summary>
	private int FindGenericBracket(string str, int index, int length) {
		int result  = -1;
		int depth = 0;
		for (; length > 0; length--, index++) {
			switch (str[index]) {
				case '<': {
					depth++;
					break;
				}
				case '>': {
					depth--;
					break;
				}
				case '[': {
					if (depth == 0) {
						result = index;
					}
					depth++;
					break;
				}
				case ']': {
					depth--;
					break;
				}
			}
		}
		return result;
	}

	/// <summary>
	/// A trailing '*' or '&amp;' wraps the rest in a pointer or by-ref. A '+' builds a nested
	/// reference on the parsed outer type. An arity suffix after '`' or '!' is parsed; for example,
	/// "Ns.List`1" gives name "List", arity 1 and full name "List`1".
	/// </summary>
	internal IType ResolveNamedType(string typeName, string assemblyName) {
		if (typeName.EndsWith("*")) {
			IPointerType type            = new PointerType();
			type.ElementType = ParseTypeNameWithAssembly(typeName.Substring(0, typeName.Length - 1), assemblyName);
			return type;
		}
		if (typeName.EndsWith("&")) {
			IReferenceType type2     = new ReferenceType();
			type2.ElementType = ParseTypeNameWithAssembly(typeName.Substring(0, typeName.Length - 1), assemblyName);
			return type2;
		}
		string nestedName = null;
		int index     = typeName.LastIndexOf('+');
		if (index > 0) {
			nestedName = typeName.Substring(index + 1);
			typeName   = typeName.Substring(0, index);
			// Nested references get an empty namespace, and their owner is whatever the outer text
			// parses to.
			return new TypeReference2((ITypeReference)ParseTypeNameWithAssembly(typeName, assemblyName), string.Empty, nestedName);
		}
		int count = 0;
		// If the text after '`' or '!' is not a number, FormatException is swallowed and the full
		// text, mark included, is kept as the name with arity 0.
		int tick   = typeName.LastIndexOf('`');
		if (tick == -1) {
			tick = typeName.LastIndexOf('!');
		}
		if (tick != -1) {
			try {
				count   = int.Parse(typeName.Substring(tick + 1), CultureInfo.InvariantCulture);
				typeName = typeName.Substring(0, tick);
			} catch (FormatException) {
			}
		}
		int dot   = typeName.LastIndexOf('.');
		string nameSpace, name, fullName;
		if (dot > 0) {
			nameSpace = typeName.Substring(0, dot);
			name      = typeName.Substring(dot + 1);
			fullName  = (count == 0) ? name : (name + '`' + count.ToString(CultureInfo.InvariantCulture));
		} else {
			nameSpace = string.Empty;
			name      = typeName;
			fullName  = (count == 0) ? name : (name + '`' + count.ToString(CultureInfo.InvariantCulture));
		}
		// Without an assembly name, the lookup goes to this module's types (matching name,
		// namespace and arity), then the core library's types via FindCoreType, and finally a new
		// reference into the core library.
		if (assemblyName == null) {
			ITypeDeclarationCollection types = Types;
			for (int i = 0; i < types.Count; i++) {
				ITypeDeclaration declaration = types[i];
				if (name == declaration.Name && nameSpace == declaration.Namespace && count == declaration.GenericArguments.Count)
					return declaration;
			}
			ITypeReference coreType = FindCoreType(nameSpace, name);
			if (coreType != null)
				return coreType;
			return new TypeReference2(GetCoreAssembly(CoreAssembly.CoreLib), nameSpace, fullName);
		}
		// An assembly name matches a reference either by its full display string or by its simple
		// name. An existing type reference with that owner, name, namespace and arity is reused;
		// otherwise a new reference is made. An unknown assembly name is parsed into a fresh
		// reference.
		IAssemblyReferenceCollection assemblies = AssemblyReferences;
		for (int i = 0; i < assemblies.Count; i++) {
			EnsureDefinitions();
			IAssemblyReference reference    = assemblies[i];
			if (assemblyName == reference.ToString() || assemblyName == reference.Name) {
				for (int j = 0; j < m_typeReferences.Length; j++) {
					ITypeReference typeReference   = m_typeReferences[j];
					if (typeReference.Owner == reference && typeReference.Name == name && typeReference.Namespace == nameSpace && count == typeReference.GenericArguments.Count) {
						return typeReference;
					}
				}
				return new TypeReference2(reference, nameSpace, fullName);
			}
		}
		return new TypeReference2(ParseAssemblyName(assemblyName), nameSpace, fullName);
	}

	/// <summary>
	/// A suffix of "]" or "][..." builds nested arrays. Pointer and multi-dimensional forms throw.
	/// Anything else is read as a generic argument list.
	/// </summary>
	private IType ParseTypeSuffix(string typeName, IType type) {
		if (typeName.Length == 0) {
			throw new ArgumentException("Empty type name.", "typeName");
		}
		if (typeName[0] == ']') {
			if (typeName.Length == 1) {
				return new ArrayType2(type);
			}
			if ((typeName[1] != '[') || (typeName.Length <= 2)) {
				throw new InvalidOperationException();
			}
			return ParseTypeSuffix(typeName.Substring(2), new ArrayType2(type));
		}
		if (typeName[0] == '*') {
			if (typeName.Length > 1 && typeName[1] == ']') {
				if (typeName.Length == 2) {
					throw new NotSupportedException();
				}
				if (typeName[2] == '[' && typeName.Length > 3) {
					throw new NotSupportedException();
				}
			}
			throw new InvalidOperationException();
		}
		if (typeName[0] == ',') {
			int index = 1;
			while (index < typeName.Length && typeName[index] == ',') {
				index++;
			}
			if (index < typeName.Length && typeName[index] == ']') {
				if (typeName.Length == index + 1) {
					throw new InvalidOperationException();
				}
				if (typeName[index + 1] == '[' && typeName.Length > index + 2) {
					throw new NotSupportedException();
				}
			}
			throw new InvalidOperationException();
		}
		// Arguments wrapped in their own '[' ... ']' carry an assembly name, so the cursor skips
		// the opening bracket and the final substring drops both closing brackets.
		int cursor = 0;
		if (typeName[0] == '[') {
			cursor = 1;
		}
		ArrayList types = new ArrayList();
		for (int separator = FindSeparator(typeName, ','); separator > 1; separator = FindSeparator(typeName, ',')) {
			types.Add(ParseTypeName(typeName.Substring(cursor, separator - cursor)));
			typeName = typeName.Substring(separator + 1);
			cursor = (typeName[0] == '[') ? 1 : 0;
		}
		// Example: suffix "[Ns.B, Lib]]" has no top-level comma, so the single argument is the
		// substring from 1 of length 12 - 1 - 2 = 9, that is "Ns.B, Lib".
		types.Add(ParseTypeName(typeName.Substring(cursor, typeName.Length - 1 - (cursor * 2))));
		ITypeReference instance = new TypeInstanceReference();
		instance.GenericType = (ITypeReference)type;
		instance.GenericArguments.AddRange(types);
		return instance;
	}

	/// <summary>
	/// Returns the first target character found while both square and angle depth are zero or
	/// below, or -1. A null string gives -1.
	/// </summary>
	private int FindSeparator(string str, char target) {
		int squareBrackets = 0;
		int angleBrackets = 0;
		for (int i = 0, count = (str != null) ? str.Length : 0; i < count; i++) {
			char character = str[i];
			switch (character) {
				case '[': {
					squareBrackets++;
					break;
				}
				case ']': {
					squareBrackets--;
					break;
				}
				case '<': {
					angleBrackets++;
					break;
				}
				case '>': {
					angleBrackets--;
					break;
				}
				default: {
					if ((character == target) && (squareBrackets <= 0) && (angleBrackets <= 0)) {
						return i;
					}
					break;
				}
			}
		}
		return -1;
	}

	/// <summary>
	/// Reads element type, rank, a count of sizes and the sizes, then a count of lower bounds and
	/// the bounds. A dimension without a lower bound gets -1. Its upper bound is lower + size - 1,
	/// or size - 1 when the lower bound is missing. Example: rank 2, sizes [3], bounds [1] give
	/// 1..3 and -1..-1.
	/// </summary>
	private IType ReadArrayType(BlobReader data, IGenericArgumentProvider typeArguments, IGenericArgumentProvider methodArguments) {
		IType type      = ReadTypeSignature(data, typeArguments, methodArguments);
		int rank         = data.ReadCompressedInt();
		int[] sizes = new int[data.ReadCompressedInt()];
		for (int i = 0; i < sizes.Length; i++)
			sizes[i] = data.ReadCompressedInt();
		int lowerBoundCount  = data.ReadCompressedInt();
		int[] lowerBounds = new int[lowerBoundCount];
		for (int j = 0; j < lowerBoundCount; j++) {
			// The low bit is the sign and the remaining bits the magnitude; for example, 5 becomes
			// -2 and 4 becomes 2.
			int encoded = data.ReadCompressedInt();
			lowerBounds[j] = encoded >> 1;
			if ((encoded & 1) != 0)
				lowerBounds[j] = -lowerBounds[j];
		}
		IArrayDimension[] dimensions = new IArrayDimension[rank];
		for (int k = 0; k < rank; k++) {
			int lowerBound = (k < lowerBoundCount) ? lowerBounds[k] : -1;
			int upperBound = 0;
			if (k < sizes.Length)
				upperBound = (lowerBound != -1) ? (lowerBound + sizes[k]) : sizes[k];
			IArrayDimension dimension  = new ArrayDimension();
			dimension.LowerBound   = lowerBound;
			dimension.UpperBound   = upperBound - 1;
			dimensions[k]   = dimension;
		}
		return new ArrayType2(type, dimensions);
	}

	/// <summary>
	/// The first value holds the calling convention in its low nibble, which must be at most 5,
	/// plus HasThis (0x20) and ExplicitThis (0x40). Then come the parameter count, the return type
	/// and one type per parameter.
	/// </summary>
	private IType ReadFunctionPointer(BlobReader data, IGenericArgumentProvider typeArguments, IGenericArgumentProvider methodArguments) {
		IFunctionPointer pointer = new FunctionPointer();
		int info = data.ReadCompressedInt();
		if ((info & 0x0F) > 5)
			throw new NotSupportedException("Malformed function pointer signature.");
		pointer.HasThis   = (info & 0x20) != 0;
		pointer.ExplicitThis = (info & 0x40) != 0;
		pointer.CallingConvention = (MethodCallingConvention)(info & 0x0F);
		int count = data.ReadCompressedInt();
		pointer.ReturnType = new MethodReturnTypeWrapper(ReadTypeSignature(data, typeArguments, methodArguments));
		IParameterDeclaration[] parameters = new IParameterDeclaration[count];
		for (int i = 0; i < count; i++) {
			parameters[i]            = new ParameterDeclaration();
			parameters[i].ParameterType = ReadTypeSignature(data, typeArguments, methodArguments);
		}
		pointer.Parameters.AddRange(parameters);
		return pointer;
	}

	/// <summary>
	/// The value is a coded index. Its low two bits select the table through CodedIndexBuilder, and
	/// the rest stays a one-based row in the rebuilt token. Zero gives null.
	/// </summary>
	private ITypeReference ReadTypeDefOrRef(BlobReader data, IGenericArgumentProvider typeArguments, IGenericArgumentProvider methodArguments) {
		int value     = data.ReadCompressedInt();
		if (value != 0x00000000) {
			int table = CodedIndexBuilder.GetCodedTokenTable(0x40)[value & 0x03] << 24;
			int row  = value >> 2;
			return (ITypeReference)ResolveTypeToken(table | row, typeArguments, methodArguments);
		}
		return null;
	}
	#endregion

	#region Decode pointers

	/// <summary>
	/// Pointer tables are consulted only when the metadata stream is of the uncompressed form.
	/// Example: with a method pointer table starting 0x06000003, logical token 0x06000001 maps to
	/// 0x06000003. An empty pointer table returns the token unchanged; unsupported tables throw.
	/// </summary>
	private int DecodePointer(int rid) {
		if (!m_uncompressed)
			return rid;
		int index = (rid & 0xFFFFFF) - 1;
		if (rid == -1 || index == -1)
			return -1;
		int type = rid >> 24;
		switch (type) {
			case 0x04: {
				return (m_fieldPointers.Length > 0) ? m_fieldPointers[index] : rid;
			}
			case 0x06: {
				return (m_methodPointers.Length > 0) ? m_methodPointers[index] : rid;
			}
			case 0x08: {
				return (m_paramPointers.Length > 0) ? m_paramPointers[index] : rid;
			}
			case 0x14: {
				return (m_eventPointers.Length != 0) ? m_eventPointers[index] : rid;
			}
			case 0x17: {
				return (m_propertyPointers.Length != 0) ? m_propertyPointers[index] : rid;
			}
		}
		throw new NotSupportedException(string.Format(CultureInfo.InvariantCulture, "Unknown decode token '{0}'.", rid.ToString("x8", CultureInfo.InvariantCulture)));
	}

	/// <summary>
	/// A method counts as deleted only when both flag bits 0x1000 and 0x0800 are set and its name
	/// is "_Deleted".
	/// </summary>
	private bool IsDeleted(int flags, int name) {
		return ((flags & 0x00001000) != 0) && ((flags & 0x00000800) != 0) && (GetString(name) == "_Deleted");
	}
	#endregion

	#region Input/Output helpers

	/// <summary>
	/// Reads only the PE headers. Characteristic bit 0x2000 marks a library; otherwise subsystem 3
	/// marks a console program and anything else an application. It also records the sections, the
	/// CLI and resource directory addresses, PE32+ (magic 0x20B) and the machine test.
	/// </summary>
	private void Read(Stream stream) {
		BinaryReader reader  = new BinaryReader(stream);
		PeHeaderReader peHeader = new PeHeaderReader(reader);
		FileAlignment   = peHeader.FileAlignment;
		if ((peHeader.GetCharacteristics() & 0x00002000) != 0) {
			m_moduleKind = AssemblyType.Library;
		} else {
			m_moduleKind = (peHeader.GetSubsystem() == 0x0003) ? AssemblyType.Console : AssemblyType.Application;
		}
		m_sections   = new SectionCollection(reader, (int)peHeader.GetSectionCount());
		m_cliHeaderAddress = peHeader.GetCliHeaderDirectory().GetVirtualAddress();
		m_resourceAddress  = peHeader.GetResourceDirectory().GetVirtualAddress();
		m_pe32Plus   = peHeader.GetMagic() == 0x20B;
		m_itanium    = peHeader.GetMachine() == 0x00000200;
	}

	/// <summary>
	/// Reads the CLI header at its file offset, then the strong-name signature, entry point token,
	/// metadata streams, the CLI resources location and the 32-bit requirement.
	/// </summary>
	private void Seek(Stream stream) {
		stream.Position = m_sections.GetFileOffset(m_cliHeaderAddress);
		BinaryReader reader          = new BinaryReader(stream);
		CorHeader corHeader = new CorHeader(reader);
		// The signature is kept only if some byte is nonzero; an all-zero signature leaves an
		// empty array.
		if (corHeader.GetStrongNameSignature().Size > 0) {
			stream.Position = m_sections.GetFileOffset(corHeader.GetStrongNameSignature().GetVirtualAddress());
			byte[] data         = new byte[corHeader.GetStrongNameSignature().Size];
			stream.Read(data, 0, data.Length);
			m_strongNameSignature = new byte[0];
			for (int i = 0; i < data.Length; i++) {
				if (data[i] != 0x00) {
					m_strongNameSignature = data;
					break;
				}
			}
		}
		m_entryPointToken = corHeader.GetEntryPointToken();
		if (corHeader.GetMetadata().Size > 0) {
			m_metadataOffset = m_sections.GetFileOffset(corHeader.GetMetadata().GetVirtualAddress());
			stream.Position = m_metadataOffset;
			RuntimeHeaderReader runtimeHeader = new RuntimeHeaderReader(reader);
			m_targetRuntimeVersion = runtimeHeader.TargetRuntimeVersion;
			MetadataStreamsReader streams = new MetadataStreamsReader(reader, m_metadataOffset);
			m_uncompressed   = streams.IsUncompressed();
			m_tables         = streams.GetTableHeap();
			m_stringHeap     = streams.GetStringsHeap();
			m_userStringHeap = streams.GetUserStringsHeap();
			m_guidHeap       = streams.GetGuidHeap();
			m_blobHeap       = streams.GetBlobHeap();
			// Three readers over the blob heap form the pool used by AcquireBuffer and
			// ReleaseBuffer.
			m_reader1        = new BlobReader(streams.GetBlobHeap());
			m_reader2        = new BlobReader(streams.GetBlobHeap());
			m_reader3        = new BlobReader(streams.GetBlobHeap());
		}
		if (corHeader.Resources.GetVirtualAddress() > 0) {
			m_resourcesOffset = m_sections.GetFileOffset(corHeader.Resources.GetVirtualAddress());
			m_resourcesSize   = corHeader.Resources.Size;
		}
		m_required32Bit = corHeader.Required32Bit;
	}

	/// <summary>
	/// Hands out a pooled reader under m_bufferLock, positioned on the blob and with Length set
	/// from the blob's compressed length prefix, so reads start at the blob content. When all three
	/// are in use, a new reader is built from the heap and position instead.
	/// </summary>
	internal BlobReader AcquireBuffer(int position) {
		BlobReader data  = null;
		lock (m_bufferLock) {
			if (m_reader1 != null) {
				data = m_reader1;
				m_reader1 = null;
			} else if (m_reader2 != null) {
				data = m_reader2;
				m_reader2 = null;
			} else if (m_reader3 != null) {
				data = m_reader3;
				m_reader3 = null;
			} else {
				return new BlobReader(m_blobHeap, position);
			}
		}
		data.Position = position;
		data.Length    = data.ReadCompressedInt();
		return data;
	}

	/// <summary>
	/// Returns the reader to the first empty slot; when all three slots are filled, the reader is
	/// simply not kept.
	/// </summary>
	internal void ReleaseBuffer(BlobReader data) {
		if (m_reader1 == null) {
			m_reader1 = data;
		} else if (m_reader2 == null) {
			m_reader2 = data;
		} else if (m_reader3 == null) {
			m_reader3 = data;
		}
	}
	#endregion

	#region Parameter helpers

	/// <summary>
	/// A single void return wrapper is created on first use and reused for every later call.
	/// </summary>
	internal IMethodReturnType GetVoidReturnType() {
		if (m_voidReturnType == null) {
			m_voidReturnType = new MethodReturnTypeWrapper(GetCoreType(ElementType.Void));
		}
		return m_voidReturnType;
	}

	internal ICustomAttribute[] GetParameterAttributes(IParameterDeclaration declaration) {
		if (m_parameterAttributes.Contains(declaration))
			return ((ICustomAttribute[])m_parameterAttributes[declaration]);
		else
			return null;
	}

	/// <summary>
	/// Combines the In (1), Out (2) and Optional (4) bits with any stored default value. Example:
	/// flags 3 plus a default give In, Out and DefaultParameterValue(expr). Returns null when
	/// nothing applies.
	/// </summary>
	internal ICustomAttribute[] GetParameterAttributesWithFlags(IParameterDeclaration declaration, int flags) {
		int count = 0;
		IExpression expression = null;
		if (declaration != null && m_defaultValues.Contains(declaration)) {
			expression = (IExpression)m_defaultValues[declaration];
			count++;
		}
		flags &= 0x07;
		switch (flags) {
			case 1:
			case 2:
			case 4: {
				count++;
				break;
			}
			case 3:
			case 5:
			case 6: {
				count += 2;
				break;
			}
			case 7: {
				count += 3;
				break;
			}
		}
		if (count > 0) {
			ICustomAttribute[] attributes = new ICustomAttribute[count];
			int index  = 0;
			if ((flags & 1) != 0)
				attributes[index++] = new CustomAttributeValue(m_inConstructor, null);
			if ((flags & 2) != 0)
				attributes[index++] = new CustomAttributeValue(m_outConstructor, null);
			if ((flags & 4) != 0)
				attributes[index++] = new CustomAttributeValue(m_optionalConstructor, null);
			if (expression != null)
				attributes[index++] = new CustomAttributeValue(m_defaultParameterValueConstructor, new IExpression[] { expression });
			return attributes;
		}
		return null;
	}

	/// <summary>
	/// Pairs bytes as little-endian UTF-16 and drops an odd trailing byte. For example, {0x41,
	/// 0x00, 0x42, 0x00, 0x01} gives "AB", and fewer than two bytes give an empty string.
	/// </summary>
	private static string DecodeUnicode(byte[] data) {
		int length = data.Length / 2;
		if (length == 0)
			return string.Empty;
		char[] dataChar = new char[length];
		for (int i = 0, cursor = 0; i < length; i++)
			dataChar[i] = (char)(data[cursor++] | (data[cursor++] << 8));
		return new string(dataChar, 0, length);
	}

	private static IMemberInitializerExpression CreateMemberInitializer(IMemberReference member, IExpression value) {
		IMemberInitializerExpression expression = new MemberInitializerExpression();
		expression.Member   = member;
		expression.Value = value;
		return expression;
	}

	public override string ToString() {
		return Name;
	}
	#endregion

	#region Properties

	/// <summary>
	/// The owner can only be set through the constructor; the setter always throws.
	/// </summary>
	public IAssembly Assembly {
		get { return m_owner; }
		set { throw new NotSupportedException(); }
	}

	public IAssemblyReferenceCollection AssemblyReferences {
		get {
			if (m_assemblyReferences == null)
				m_assemblyReferences = new AssemblyReferenceCollection();
			return m_assemblyReferences;
		}
	}

	/// <summary>
	/// Module-level attributes are loaded on first access when metadata exists. Each call wraps the
	/// current array in a new collection.
	/// </summary>
	public ICustomAttributeCollection Attributes {
		get {
			if (HasMetadata())
				LoadModuleAttributes();
			if (m_customAttributes == null)
				return CustomAttributeCollection2.CreateEmpty();
			return new CustomAttributeCollection2(m_customAttributes);
		}
	}

	public IModule Context {
		get { return null; }
		set { throw new NotSupportedException(); }
	}

	/// <summary>
	/// Only a method-definition entry point (table 0x06) is returned, after making sure definitions
	/// are built. The default token -1, zero or any other table gives null.
	/// </summary>
	internal IMethodDeclaration EntryPoint {
		get {
			if (m_entryPointToken != 0) {
				int type     = m_entryPointToken >> 24;
				int index   = (m_entryPointToken & 0xFFFFFF) - 1;
				if (type == 0x06) {
					EnsureDefinitions();
					return m_methods[index];
				}
			}
			return null;
		}
	}

	public int FileAlignment {
		get { return m_fileAlignment; }
		set { m_fileAlignment = value; }
	}

	internal HashAlgorithm HashAlgorithm {
		get { return m_hashAlgorithm; }
	}

	public bool Itanium {
		get { return m_itanium; }
	}

	public string Location {
		get { return m_file; }
		set { throw new NotSupportedException(); }
	}

	public IModuleReferenceCollection ModuleReferences {
		get {
			if (m_moduleReferences == null)
				m_moduleReferences = new ModuleReferenceCollection();
			return m_moduleReferences;
		}
	}

	/// <summary>
	/// Falls back to the file name without extension until the module row supplies a name.
	/// </summary>
	public string Name {
		get { return (m_name != null) ? m_name : Path.GetFileNameWithoutExtension(m_file); }
		set { m_name = value; }
	}

	/// <summary>
	/// The namespace collection is built once from Types under a lock shared by all instances.
	/// </summary>
	public INamespaceCollection Namespaces {
		get {
			lock (s_namespaceLock) {
				if (m_namespaces == null)
					m_namespaces = NamespaceBuilder.CreateNamespaces(Types);
				return m_namespaces;
			}
		}
	}

	public bool Pe32Plus {
		get { return m_pe32Plus; }
		set { m_pe32Plus = value; }
	}

	public bool Required32Bit {
		get { return m_required32Bit; }
		set { m_required32Bit = value; }
	}

	public string TargetRuntimeVersion {
		get { return m_targetRuntimeVersion; }
		set { m_targetRuntimeVersion = value; }
	}

	internal AssemblyType Type {
		get { return m_moduleKind; }
	}

	/// <summary>
	/// The list is built once and holds only definitions whose Owner is an IModule. Each call
	/// returns a new collection containing that list.
	/// </summary>
	public ITypeDeclarationCollection Types {
		get {
			if (m_types == null && HasMetadata()) {
				EnsureDefinitions();
				int count = 0;
				for (int i = 0; i < m_typeDefinitions.Length; i++) {
					if (m_typeDefinitions[i].Owner is IModule)
						count++;
				}
				m_types = new ITypeDeclaration[count];
				int index = 0;
				for (int i = 0; i < m_typeDefinitions.Length; i++) {
					if (m_typeDefinitions[i].Owner is IModule)
						m_types[index++] = m_typeDefinitions[i];
				}
			}
			ITypeDeclarationCollection types = new TypeDeclarationCollection();
			if (m_types != null)
				types.AddRange(m_types);
			return types;
		}
	}

	public IUnmanagedResourceCollection UnmanagedResources {
		get {
			if (m_unmanagedResources == null) {
				m_unmanagedResources = new UnmanagedResourceCollection();
			}
			return m_unmanagedResources;
		}
	}

	public Guid Version {
		get { return m_version; }
		set { m_version = value; }
	}
	#endregion

	#region Fields

	/// <summary>
	/// Static, so building namespaces is serialized across every module instance.
	/// </summary>
	private static readonly object s_namespaceLock = new object();

	private string m_file;
	private Assembly2 m_owner;
	private IAssemblyManager m_manager;
	/// <summary>
	/// Defaults to SHA1 and is replaced by the assembly row's hash algorithm when there is one.
	/// </summary>
	private HashAlgorithm m_hashAlgorithm = HashAlgorithm.SHA1;
	private IAssemblyReference m_assembly;
	private ITypeDeclaration[] m_types;
	private ICustomAttribute[] m_customAttributes;
	/// <summary>
	/// Per method row, either a byte[] (possibly empty) or a MethodBodyReader; cleared once
	/// SetupTypeDefinitions has used it.
	/// </summary>
	private object[] m_methodBodies;
	/// <summary>
	/// Per field row, the initial data bytes read by SetupFieldData, or null; cleared after
	/// SetupTypeDefinitions.
	/// </summary>
	private byte[][] m_fieldData;
	private AssemblyType m_moduleKind;
	private string m_name;
	private ushort m_generation;
	private Guid m_version;
	private Guid m_encId;
	private Guid m_encBaseId;
	private string m_targetRuntimeVersion;
	private int m_fileAlignment;
	private IAssemblyReferenceCollection m_assemblyReferences;
	private IModuleReferenceCollection m_moduleReferences;
	private IUnmanagedResourceCollection m_unmanagedResources;
	private ModuleFileEntry[] m_files;
	private IResource[] m_resources;
	private int[] m_fieldPointers;
	private int[] m_methodPointers;
	private int[] m_propertyPointers;
	private int[] m_eventPointers;
	private int[] m_paramPointers;
	private MetadataTypeDeclaration[] m_typeDefinitions;
	private MethodReference2[] m_methods;
	private FieldDefinition[] m_fields;
	private PropertyReference[] m_properties;
	private EventDeclaration2[] m_events;
	private TypeReference2[] m_typeReferences;
	/// <summary>
	/// Cache of context-free member-reference resolutions, indexed by zero-based member-reference
	/// row.
	/// </summary>
	private IMemberReference[] m_memberReferences;
	/// <summary>
	/// Per parameter row, either the method's return type (sequence 0) or its parameter
	/// declaration; used by SetupConstants and the member attribute pass, then cleared.
	/// </summary>
	private object[] m_parameters;
	/// <summary>
	/// Default parameter literals keyed by parameter declaration, filled by SetupConstants.
	/// </summary>
	private IDictionary m_defaultValues = new Hashtable();
	/// <summary>
	/// Attribute arrays keyed by parameter declaration, filled through AddParameterAttribute.
	/// </summary>
	private IDictionary m_parameterAttributes = new Hashtable();
	private GenericParameterDefinition[] m_genericParameters;
	private IMethodReturnType m_voidReturnType;
	private ITypeReference[] m_coreTypes;
	private ITypeReference[] m_coreEnumTypes;
	/// <summary>
	/// Two slots indexed by CoreAssembly, filled lazily by GetCoreAssembly.
	/// </summary>
	private IAssemblyReference[] m_coreAssemblies = new IAssemblyReference[2];
	private int[] m_typeSpecSignatures;
	private int[] m_methodSpecMethods;
	private int[] m_methodSpecSignatures;
	private int[] m_standAloneSignatures;
	private IMethodReference m_dllImportConstructor;
	private IMethodReference m_fieldOffsetConstructor;
	private IMethodReference m_marshalAsConstructor;
	private IMethodReference m_inConstructor;
	private IMethodReference m_outConstructor;
	private IMethodReference m_optionalConstructor;
	private IMethodReference m_structLayoutConstructor;
	private IMethodReference m_comImportConstructor;
	private IMethodReference m_serializableConstructor;
	private IMethodReference m_nonSerializedConstructor;
	private IMethodReference m_preserveSigConstructor;
	private IMethodReference m_methodImplConstructor;
	private IMethodReference m_permissionSetConstructor;
	private IMethodReference m_typeForwardedToConstructor;
	private IMethodReference m_defaultParameterValueConstructor;
	private bool m_moduleAttributesLoaded;
	private bool m_typeAttributesLoaded;
	private bool m_memberAttributesLoaded;
	private SectionCollection m_sections;
	private uint m_cliHeaderAddress;
	private uint m_resourceAddress;
	/// <summary>
	/// Stays -1 when the CLI header has no metadata.
	/// </summary>
	private int m_metadataOffset = -1;
	/// <summary>
	/// -1 means the CLI header has no resources area, which turns off embedded-resource reads in
	/// SetupResources.
	/// </summary>
	private int m_resourcesOffset = -1;
	private int m_resourcesSize;
	/// <summary>
	/// -1 until Seek reads the CLI header; EntryPoint treats it as no method-definition entry
	/// point.
	/// </summary>
	private int m_entryPointToken = -1;
	/// <summary>
	/// Empty unless Seek finds a strong-name signature with at least one nonzero byte.
	/// </summary>
	private byte[] m_strongNameSignature = new byte[0];
	private byte[] m_stringHeap;
	private byte[] m_userStringHeap;
	private byte[] m_guidHeap;
	private byte[] m_blobHeap;
	/// <summary>
	/// Pool slots for blob readers; a null slot means that reader is currently handed out.
	/// </summary>
	private BlobReader m_reader1;
	private BlobReader m_reader2;
	private BlobReader m_reader3;
	/// <summary>
	/// Table store read by the setup steps; most steps call Remove on a table once they have
	/// finished with it.
	/// </summary>
	private MetadataTableStream m_tables;
	/// <summary>
	/// Set from the metadata stream kind; it turns on pointer-table decoding in DecodePointer.
	/// </summary>
	private bool m_uncompressed;
	private bool m_pe32Plus;
	private bool m_required32Bit;
	private bool m_itanium;
	/// <summary>
	/// Guards only the handing-out of pooled readers in AcquireBuffer.
	/// </summary>
	private object m_bufferLock = new object();
	private INamespaceCollection m_namespaces;

	/// <summary>
	/// Holds one file-table row: its name, hash blob and whether it contains metadata.
	/// </summary>
	private sealed class ModuleFileEntry {
		public bool HasMetadata() {
			return m_containsMetadata;
		}

		public void SetContainsMetadata(bool value) {
			m_containsMetadata = value;
		}

		public byte[] HashValue {
			get { return m_hashValue; }
			set { m_hashValue = value; }
		}

		public string Name {
			get { return m_name; }
			set { m_name = value; }
		}

		private string m_name;
		private bool m_containsMetadata;
		private byte[] m_hashValue;
	}

	/// <summary>
	/// Index values into m_coreEnumTypes, which has exactly ten slots.
	/// </summary>
	private enum CoreEnumType {
		UnmanagedType = 0,
		LayoutKind = 1,
		MethodImplOptions = 2,
		MethodCodeType = 3,
		SecurityAction = 4,
		AssemblyHashAlgorithm = 5,
		AssemblyNameFlags = 6,
		CallingConvention = 7,
		CharSet = 8,
		VarEnum = 9
	}

	/// <summary>
	/// Index values into the two-slot m_coreAssemblies array.
	/// </summary>
	private enum CoreAssembly {
		CoreLib = 0,
		SystemAssembly = 1
	}
	#endregion
}
}
