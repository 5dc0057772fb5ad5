/*
 * Builds the metadata for one .NET module and serializes it. The constructor walks the module's
 * declarations and gives every type, field, method, property and event a token: the table number
 * sits in the top byte and the 1-based row in the low 24 bits. It then fills 64 in-memory row
 * lists plus string, user-string, blob and GUID heaps, writes method bodies and field data into a
 * separate code stream, and copies embedded resources into a resource buffer. Rows hold full
 * tokens and heap offsets; once every row and heap byte exists, the constructor fixes the 2- or
 * 4-byte width of heap indexes. Write later narrows each value to its width while emitting the
 * stream headers, the heaps and the table stream, adding the caller's code offset to method and
 * field-data RVAs.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Text;
using Reflector.CodeModel;
using ElementType = Reflector.CodeModel.Assembly.ElementType;

namespace Reflector.Metadata
{
	internal sealed class MetadataWriter
	{
		private struct ConstantValue
		{
			public ElementType Type;
			public byte[] Value;
		}

		/// <summary>
		/// Row structs hold what the builders know while rows are collected: heap offsets and full
		/// tokens whose top byte names the table. The Write*Table methods narrow each value to its
		/// on-disk width only at Write time, after every table's row count is final.
		/// </summary>
		private struct ModuleRow
		{
			public short Generation;
			public int Name;
			public int Mvid;
			public int EncId;
			public int EncBaseId;
		}

		private struct TypeReferenceRow
		{
			public int ResolutionScope;
			public int Name;
			public int Namespace;
		}

		private struct TypeDefinitionRow
		{
			public int Flags;
			public int Name;
			public int Namespace;
			public int Extends;
			public int FieldList;
			public int MethodList;
		}

		private struct FieldRow
		{
			public ushort Flags;
			public int Name;
			public int Signature;
		}

		private struct MethodRow
		{
			/// <summary>
			/// Offset into codeStream where the body starts, or -1 for a method without a body.
			/// BuildCustomAttributesAndMethodBodies patches it, and WriteMethodTable adds the code
			/// offset, writing 0 for -1.
			/// </summary>
			public int Rva;
			public ushort ImplFlags;
			public ushort Flags;
			public int Name;
			public int Signature;
			public int ParamList;
		}

		private struct ParameterRow
		{
			public ushort Flags;
			public ushort Sequence;
			public int Name;
		}

		private struct InterfaceImplementationRow
		{
			public int Class;
			public int Interface;
		}

		private struct MemberReferenceRow
		{
			public int Class;
			public int Name;
			public int Signature;
		}

		private struct ConstantRow
		{
			/// <summary>
			/// Written as a 16-bit value by WriteConstantTable; GetConstant picks it from the
			/// runtime type of the boxed literal.
			/// </summary>
			public ElementType Type;
			public int Parent;
			public int Value;
		}

		private struct CustomAttributeRow
		{
			public int Parent;
			public int Type;
			public int Value;
		}

		private struct FieldMarshalRow
		{
			public int Parent;
			public int NativeType;
		}

		/// <summary>
		/// Added by BuildTypeDefinitions only when a StructLayoutAttribute gives a nonzero Size or
		/// Pack.
		/// </summary>
		private struct ClassLayoutRow
		{
			public ushort PackingSize;
			public uint ClassSize;
			public int Parent;
		}

		private struct FieldLayoutRow
		{
			public int Offset;
			public int Field;
		}

		private struct StandAloneSignatureRow
		{
			public int Signature;
		}

		private struct EventMapRow
		{
			public int Parent;
			public int EventList;
		}

		private struct EventRow
		{
			public ushort Flags;
			public int Name;
			public int EventType;
		}

		private struct PropertyMapRow
		{
			public int Parent;
			public int PropertyList;
		}

		private struct PropertyRow
		{
			public ushort Flags;
			public int Name;
			public int Type;
		}

		private struct MethodSemanticsRow
		{
			public ushort Semantics;
			public int Method;
			public int Association;
		}

		private struct MethodImplementationRow
		{
			public int Class;
			public int MethodBody;
			public int MethodDeclaration;
		}

		private struct ModuleReferenceRow
		{
			public int Name;
		}

		private struct TypeSpecificationRow
		{
			public int Signature;
		}

		private struct ImplementationMapRow
		{
			public ushort MappingFlags;
			public int MemberForwarded;
			public int ImportName;
			public int ImportScope;
		}

		private struct FieldRvaRow
		{
			/// <summary>
			/// Offset of the field's initial data inside codeStream; WriteFieldRvaTable shifts it
			/// by the code offset passed to Write.
			/// </summary>
			public int Rva;
			public int Field;
		}

		private struct AssemblyRow
		{
			internal int HashAlgorithm;
			internal ushort MajorVersion;
			internal ushort MinorVersion;
			internal ushort BuildNumber;
			internal ushort RevisionNumber;
			internal int Flags;
			internal int PublicKey;
			internal int Name;
			internal int Culture;
		}

		private struct AssemblyReferenceRow
		{
			public ushort MajorVersion;
			public ushort MinorVersion;
			public ushort BuildNumber;
			public ushort RevisionNumber;
			public int Flags;
			public int PublicKeyOrToken;
			public int Name;
			public int Culture;
			public int HashValue;
		}

		private struct FileRow
		{
			public int Flags;
			public int Name;
			public int HashValue;
		}

		private struct ManifestResourceRow
		{
			/// <summary>
			/// Offset into resourceData for an embedded resource, or the resource's own offset
			/// inside a linked file; Implementation is 0 for embedded data and a File token
			/// otherwise.
			/// </summary>
			public int Offset;
			public int Flags;
			public int Name;
			public int Implementation;
		}

		private struct NestedClassRow
		{
			public int NestedClass;
			public int EnclosingClass;
		}

		private struct GenericParameterRow
		{
			public ushort Number;
			public ushort Flags;
			/// <summary>
			/// Token of the owning TypeDef or MethodDef, encoded as a coded index when the table is
			/// written.
			/// </summary>
			public int Owner;
			public int Name;
		}

		private struct MethodSpecificationRow
		{
			public int Method;
			public int Instantiation;
		}

		private struct GenericParameterConstraintRow
		{
			public int Owner;
			public int Constraint;
		}

		/// <summary>
		/// Orders byte arrays by length first and then byte by byte, so it returns 0 only for
		/// arrays with identical content. As the key comparer of the blob and type-spec maps, it
		/// lets equal signatures built in separate arrays find the same entry.
		/// </summary>
		private sealed class BlobComparer : IComparer
		{
			public int Compare(object x, object y)
			{
				byte[] left = (byte[])x;
				byte[] right = (byte[])y;
				int difference = left.Length - right.Length;
				if (difference != 0)
				{
					return difference;
				}
				for (int i = 0; i < left.Length; i++)
				{
					int byteDifference = left[i] - right[i];
					if (byteDifference != 0)
					{
						return byteDifference;
					}
				}
				return 0;
			}
		}

		private sealed class CustomAttributeRowComparer : IComparer
		{
			public int Compare(object x, object y)
			{
				CustomAttributeRow left = (CustomAttributeRow)x;
				CustomAttributeRow right = (CustomAttributeRow)y;
				// 16777215 is 0xFFFFFF, the row part of a token. The sort compares row numbers
				// first and then the coded-index tag of the table byte. Array.Sort is not stable,
				// so rows with equal parents can come out in any order.
				int leftRow = left.Parent & 16777215;
				int rightRow = right.Parent & 16777215;
				if (leftRow != rightRow)
				{
					return leftRow.CompareTo(rightRow);
				}
				int[] tableIds = CodedIndexBuilder.GetCodedTokenTable(81);
				return Array.IndexOf(tableIds, left.Parent >> 24).CompareTo(Array.IndexOf(tableIds, right.Parent >> 24));
			}
		}

		private sealed class FieldMarshalRowComparer : IComparer
		{
			public int Compare(object x, object y)
			{
				// This comparer sorts FieldMarshal rows by Parent, the same way the custom-attribute
				// comparer does.
				FieldMarshalRow left = (FieldMarshalRow)x;
				FieldMarshalRow right = (FieldMarshalRow)y;
				int leftRow = left.Parent & 16777215;
				int rightRow = right.Parent & 16777215;
				if (leftRow != rightRow)
				{
					return leftRow.CompareTo(rightRow);
				}
				int[] tableIds = CodedIndexBuilder.GetCodedTokenTable(69);
				return Array.IndexOf(tableIds, left.Parent >> 24).CompareTo(Array.IndexOf(tableIds, right.Parent >> 24));
			}
		}

		/// <summary>
		/// Hashes a byte array by its length alone. Equal contents always have equal lengths, so
		/// this agrees with BlobComparer; arrays of the same length share a bucket and the comparer
		/// tells them apart.
		/// </summary>
		private sealed class ByteArrayHashProvider : IHashCodeProvider
		{
			public int GetHashCode(object value)
			{
				byte[] bytes = (byte[])value;
				return bytes.Length;
			}
		}

		/// <summary>
		/// Key comparer that treats two keys as equal only when they are the same object. With a
		/// null hash provider the Hashtable uses each key's own GetHashCode, so a method
		/// declaration is found only through the instance that was registered.
		/// </summary>
		private sealed class ReferenceEqualityComparer : IComparer
		{
			public int Compare(object x, object y)
			{
				if (x == y)
				{
					return 0;
				}
				return 1;
			}
		}

		/// <summary>
		/// Set only when the module is the first in its assembly and null otherwise, so only that
		/// module emits the Assembly row and the assembly-level custom attributes.
		/// </summary>
		private Reflector.CodeModel.IAssembly assembly;

		private IModule module;

		/// <summary>
		/// The string, user-string and blob heaps begin with one zero byte written in the
		/// constructor, so offset 0 can stand for an empty or absent value. The GUID heap starts
		/// empty because GUID indexes are 1-based.
		/// </summary>
		private ByteWriter stringHeap = new ByteWriter();

		private ByteWriter userStringHeap = new ByteWriter();

		private ByteWriter blobHeap = new ByteWriter();

		private ByteWriter guidHeap = new ByteWriter();

		/// <summary>
		/// Length-prefixed embedded resource payloads, each padded to 4 bytes; ManifestResource
		/// rows store offsets into this buffer.
		/// </summary>
		private ByteWriter resourceData = new ByteWriter();

		/// <summary>
		/// Method bodies and field initial data, each padded to a 4-byte boundary. Offsets into it
		/// are stored as RVAs relative to its start and shifted by the code offset in Write.
		/// </summary>
		private ByteWriter codeStream = new ByteWriter();

		/// <summary>
		/// Dedup maps from heap content to offset (or GUID index), so each distinct value is stored
		/// once.
		/// </summary>
		private Hashtable strings = new Hashtable();

		private Hashtable userStrings = new Hashtable();

		private Hashtable guids = new Hashtable();

		/// <summary>
		/// Keyed by content through ByteArrayHashProvider and BlobComparer, so two separately built
		/// arrays with the same bytes share one blob offset.
		/// </summary>
		private Hashtable blobs = new Hashtable(256, new ByteArrayHashProvider(), new BlobComparer());

		/// <summary>
		/// Maps a file-resource location to its File-table token; BuildFiles fills it and
		/// BuildManifestResources reads it.
		/// </summary>
		private Hashtable fileTokens = new Hashtable();

		/// <summary>
		/// Type declarations in TypeDef row order: position i here is row i + 1. Every later pass
		/// walks this list, so its order ties together tokens, TypeDef rows and the field, method,
		/// property and event rows.
		/// </summary>
		private IList typeDeclarations = new ArrayList();

		private IList propertyDeclarations = new ArrayList();

		private IList eventDeclarations = new ArrayList();

		/// <summary>
		/// Token maps filled by CollectDeclarations. Tokens were assigned in the same order in
		/// which BuildTypeDefinitions later appends rows, so each token's row number matches its
		/// row.
		/// </summary>
		private Hashtable typeDefinitionTokens = new Hashtable();

		private Hashtable fieldDefinitionTokens = new Hashtable();

		/// <summary>
		/// Keyed by object identity through ReferenceEqualityComparer. Lookups must pass the
		/// declaration instance that CollectDeclarations registered, which is why callers look up
		/// method.Resolve().
		/// </summary>
		private Hashtable methodDefinitionTokens = new Hashtable(null, new ReferenceEqualityComparer());

		private Hashtable propertyDefinitionTokens = new Hashtable();

		private Hashtable eventDefinitionTokens = new Hashtable();

		private Hashtable assemblyReferenceTokens = new Hashtable();

		private Hashtable moduleReferenceTokens = new Hashtable();

		private Hashtable typeReferenceTokens = new Hashtable();

		/// <summary>
		/// Keyed by the encoded signature bytes, so structurally equal types share one TypeSpec row
		/// even when they are different objects.
		/// </summary>
		private Hashtable typeSpecificationTokens = new Hashtable(256, new ByteArrayHashProvider(), new BlobComparer());

		/// <summary>
		/// Shared by field and method references; both kinds draw MemberRef row numbers from this
		/// one count.
		/// </summary>
		private Hashtable memberReferenceTokens = new Hashtable();

		private Hashtable methodSpecificationTokens = new Hashtable();

		/// <summary>
		/// Maps a local-signature blob offset to its zero-based StandAloneSig index. AddBlob
		/// returns the same offset for the same bytes, so methods with identical local lists share
		/// one row.
		/// </summary>
		private Hashtable standAloneSignatures = new Hashtable();

		/// <summary>
		/// Schema version with the major number in the high byte and the minor in the low byte, as
		/// Write emits them; 512 is 2.0. The constructor may lower it from the runtime string, and
		/// adding a generic parameter raises it back to at least 512.
		/// </summary>
		private ushort schemaVersion = 512;

		/// <summary>
		/// Heap index widths of 2 or 4 bytes, fixed in the constructor once the heaps are complete.
		/// </summary>
		private int stringIndexSize;

		private int guidIndexSize;

		private int blobIndexSize;

		/// <summary>
		/// Bit n is set once table n receives a row. Write emits a row count only for set bits, and
		/// Size counts 4 bytes for each.
		/// </summary>
		private ulong validTables;

		/// <summary>
		/// Fixed mask of tables marked sorted, chosen in the constructor from the schema version.
		/// </summary>
		private ulong sortedTables;

		/// <summary>
		/// One row list per table number, 0 to 63, holding boxed row structs.
		/// </summary>
		private IList[] tables;

		/// <summary>
		/// Mirror of tables[n].Count kept by AddRow; index widths are derived from it.
		/// </summary>
		private int[] rowCounts = new int[64];

		/// <summary>
		/// Cache of computed index widths, where 0 means not yet computed. Slots below 64 hold
		/// table-index widths and higher slots hold coded-index widths keyed by coded-index kind,
		/// so both share one array of 96. A cached width never changes, so no row may be added
		/// after the first size query.
		/// </summary>
		private int[] indexSizes = new int[96];

		/// <summary>
		/// Token of the assembly entry point when this module is the first in its assembly and
		/// declares it; 0 otherwise.
		/// </summary>
		private int entryPointToken;

		/// <summary>
		/// The steps run in a fixed order. Declarations come first, so every definition token
		/// exists before anything references it. The builders that fill the tables and heaps come
		/// next, and the heap index widths and heap padding come last.
		/// </summary>
		public MetadataWriter(IModule module)
		{
			this.module = module;
			IAssembly assembly = this.module.Assembly;
			if (assembly != null)
			{
				// Only the first module of an assembly carries the assembly row. IndexOf returns
				// -1 for a module that is not listed, which also leaves the field null.
				int index = assembly.Modules.IndexOf(this.module);
				this.assembly = ((index == 0) ? assembly : null);
			}
			// Reserves offset 0 in these heaps for empty values: AddString and AddBlob return 0
			// for null or empty input, and the first real entry lands at offset 1.
			stringHeap.WriteByte(0);
			userStringHeap.WriteByte(0);
			blobHeap.WriteByte(0);
			string targetRuntimeVersion = module.TargetRuntimeVersion;
			// A runtime string such as "v1.0.3705" sets the schema major version from its second
			// character, at most 2: runtimes from 2.0 on (v4.0.30319 too) all use schema 2.0. The
			// check needs at least three characters and a '.' at the third. Otherwise the 2.0
			// default (512) stays.
			if (targetRuntimeVersion != null && targetRuntimeVersion[0] == 'v' && targetRuntimeVersion[2] == '.')
			{
				schemaVersion = (ushort)(Math.Min(targetRuntimeVersion[1] - 48, 2) << 8);
			}
			validTables = 0uL;
			// The mask depends on the version chosen just above: versions from 257 (1.1) upward
			// take the first mask, a 1.0 schema the second.
			sortedTables = ((schemaVersion >= 257) ? 24190111578624uL : 2199879023104uL);
			tables = new IList[64];
			for (int i = 0; i < tables.Length; i++)
			{
				tables[i] = new ArrayList();
			}
			// Must run first: it assigns the TypeDef, Field, MethodDef, Property and Event tokens
			// that every later builder looks up.
			CollectDeclarations(this.module);
			BuildModuleReferences();
			BuildDeclSecurity();
			BuildExportedTypes();
			// Records File tokens for file resources; BuildManifestResources reads them, so this
			// step must come before it.
			BuildFiles();
			BuildStandAloneSignatures();
			// Uses GetMethodToken, which finds local methods only through the tokens
			// CollectDeclarations assigned.
			BuildMethodImplementations();
			// Looks up accessor methods and their property or event by token, so each accessor
			// must be a method declared in this module; a missing entry fails when the null is
			// unboxed.
			BuildMethodSemantics();
			BuildNestedClasses();
			// Appends the Method rows that BuildCustomAttributesAndMethodBodies later patches with
			// RVAs by position, so it must run before that step.
			BuildTypeDefinitions();
			BuildPropertyMap();
			BuildEventMap();
			BuildCustomAttributesAndMethodBodies();
			BuildManifestResources();
			BuildAssembly();
			// Index widths are decided only now, when no more strings, GUIDs or blobs will be
			// added; a heap of 65536 bytes or more needs 4-byte indexes.
			stringIndexSize = ((stringHeap.Length >= 65536) ? 4 : 2);
			guidIndexSize = ((guidHeap.Length >= 65536) ? 4 : 2);
			blobIndexSize = ((blobHeap.Length >= 65536) ? 4 : 2);
			// Each heap is padded to 4 bytes here, so the lengths reported in the stream headers
			// match the aligned offsets Write computes and the streams follow each other with no
			// gaps.
			Align(GetStringStream());
			Align(GetUserStringStream());
			Align(GetBlobStream());
			Align(GetGuidStream());
		}

		/// <summary>
		/// Matches only ITypeReference instances, by namespace and name; the owning assembly is not
		/// checked, and any other kind of type gives false.
		/// </summary>
		private static bool IsType(Reflector.CodeModel.IType type, string typeNamespace, string name)
		{
			ITypeReference typeReference = type as ITypeReference;
			return typeReference != null && (typeReference.Name == name && typeReference.Namespace == typeNamespace);
		}

		/// <summary>
		/// Writes one method body to the code stream: a tiny or fat header, the IL, padding to 4
		/// bytes, then any exception-handling section. Operand encodings follow OperandClass's
		/// operand class for each opcode.
		/// </summary>
		private void WriteMethodBody(IMethodBody body)
		{
			IVariableDeclarationCollection localVariables = body.LocalVariables;
			IInstructionCollection instructions = body.Instructions;
			IExceptionHandlerCollection exceptionHandlers = body.ExceptionHandlers;
			bool initializeLocalVariables = body.InitializeLocalVariables;
			int maxStack = body.MaxStack;
			// A method with exception handlers gets a max stack of at least 1, even when the body
			// reports 0.
			if (maxStack == 0 && exceptionHandlers.Count > 0)
			{
				maxStack = 1;
			}
			// An empty body with exactly these settings is emitted as a single zero byte padded to
			// 4 bytes, with no IL.
			if (maxStack == 8 && initializeLocalVariables && localVariables.Count == 0 && exceptionHandlers.Count == 0 && instructions.Count == 0)
			{
				codeStream.WriteByte(0);
				while (codeStream.Position % 4 != 0)
				{
					codeStream.WriteByte(0);
				}
				return;
			}
			byte[] il = null;
			ByteWriter writer = new ByteWriter();
			for (int i = 0; i < instructions.Count; i++)
			{
				IInstruction instruction = instructions[i];
				ushort opCode = (ushort)instruction.Code;
				// Two-byte opcodes carry 0xFE in the high byte, so the prefix byte 254 goes out
				// first and then the low byte: opcode 0xFE01 becomes FE 01. One-byte opcodes write
				// only the low byte.
				if ((opCode & 0xFE00) == 65024)
				{
					writer.WriteByte(254);
				}
				writer.WriteByte((byte)(opCode & 0xFF));
				// Each case casts instruction.Value to the type its operand class stores, so a
				// value of another type throws InvalidCastException.
				switch (OperandClass.GetCharacterClass(opCode))
				{
				case 0:
				{
					int target = (int)instruction.Value;
					// Long branch: the target is an offset into this body's IL, and the operand is
					// measured from the end of the 4-byte operand. With the operand starting at
					// position 10 and target 30, the value written is 30 - 10 - 4 = 16.
					writer.WriteInt32(target - writer.Position - 4);
					break;
				}
				case 1:
				{
					IFieldReference fieldReference = (IFieldReference)instruction.Value;
					writer.WriteInt32(GetFieldToken(fieldReference));
					break;
				}
				case 2:
				{
					int value = (int)instruction.Value;
					writer.WriteInt32(value);
					break;
				}
				case 3:
				{
					long value = (long)instruction.Value;
					writer.WriteInt64(value);
					break;
				}
				case 4:
				{
					IMethodReference methodReference = (IMethodReference)instruction.Value;
					writer.WriteInt32(GetMethodToken(methodReference));
					break;
				}
				case 6:
					throw new NotSupportedException(string.Format(CultureInfo.InvariantCulture, "Unknown operand type '{0}'.", new object[1]
					{
						"InlinePhi"
					}));
				case 7:
				{
					double value = (double)instruction.Value;
					writer.WriteDouble(value);
					break;
				}
				case 9:
					throw new NotSupportedException();
				case 10:
				{
					string value = (string)instruction.Value;
					// String operands go to the user-string heap. The token is 0x70000000 ORed
					// with the heap offset, so a string at offset 1 gives 0x70000001.
					writer.WriteInt32(AddUserString(value) | 0x70000000);
					break;
				}
				case 11:
				{
					int[] targets = (int[])instruction.Value;
					writer.WriteInt32(targets.Length);
					// Switch: a count, then one 4-byte offset per target, each measured from the
					// end of the whole table. With 3 targets and the count ending at position 20,
					// the base is 20 + 12 = 32, so target 40 is written as 8.
					int baseOffset = writer.Position + 4 * targets.Length;
					for (int j = 0; j < targets.Length; j++)
					{
						writer.WriteInt32(targets[j] - baseOffset);
					}
					break;
				}
				case 12:
					writer.WriteInt32(GetTypeOrFieldToken(instruction.Value));
					break;
				case 13:
				{
					IType type = (IType)instruction.Value;
					writer.WriteInt32(GetTypeToken(type));
					break;
				}
				case 14:
				{
					int value = (int)instruction.Value;
					// 16-bit operand taken from a boxed int and truncated to its low 16 bits.
					writer.WriteUInt16((ushort)value);
					break;
				}
				case 15:
				{
					int target = (int)instruction.Value;
					// Short branch: one signed byte measured from the end of the operand, so the
					// distance has to fit in -128..127; the cast keeps only the low byte.
					writer.WriteSByte((sbyte)(target - writer.Position - 1));
					break;
				}
				case 16:
				{
					sbyte value = (sbyte)instruction.Value;
					writer.WriteSByte(value);
					break;
				}
				case 17:
				{
					float value = (float)instruction.Value;
					writer.WriteSingle(value);
					break;
				}
				case 18:
				{
					// The boxed value is an int, so it is unboxed as int before being narrowed to
					// a byte.
					byte value = (byte)(int)instruction.Value;
					writer.WriteByte(value);
					break;
				}
				// Opcodes of this class have no operand bytes.
				case 5:
					break;
				default:
					throw new NotSupportedException(string.Format(CultureInfo.InvariantCulture, "Unknown operand type for code '{0}'.", new object[1]
					{
						opCode.ToString("x4")
					}));
				}
			}
			il = writer.ToArray();
			// Tiny header: one byte holding the IL length shifted left 2 with format bits 2. It is
			// used only with the default stack limit of 8, initialized locals, no locals, no
			// handlers and under 64 bytes of IL. For example, 10 bytes of IL give (10 << 2) | 2 =
			// 42.
			if (maxStack == 8 && initializeLocalVariables && localVariables.Count == 0 && exceptionHandlers.Count == 0 && il.Length < 64)
			{
				byte tinyHeader = (byte)((il.Length << 2) | 2);
				codeStream.WriteByte(tinyHeader);
			}
			else
			{
				// Fat header flags: base 3, plus 0x10 to zero-initialize locals and 8 when an
				// exception section follows the IL.
				byte flags = 3;
				if (initializeLocalVariables)
				{
					flags = (byte)(flags | 0x10u);
				}
				if (exceptionHandlers.Count > 0)
				{
					flags = (byte)(flags | 8u);
				}
				codeStream.WriteByte(flags);
				// High byte of the 16-bit flags word: its top nibble 3 is the header size in
				// 4-byte units, matching the 12 bytes written here (2 flag bytes, 2 max stack, 4
				// code size, 4 locals token).
				codeStream.WriteByte(48);
				codeStream.WriteUInt16((ushort)maxStack);
				codeStream.WriteInt32(il.Length);
				// Yields 0 when there are no locals; otherwise a StandAloneSig token for the local
				// signature.
				codeStream.WriteInt32(GetLocalVariablesToken(localVariables));
			}
			codeStream.WriteBytes(il);
			// The IL is padded to a 4-byte boundary, so the exception section, or the next body,
			// starts aligned.
			while (codeStream.Position % 4 != 0)
			{
				codeStream.WriteByte(0);
			}
			if (exceptionHandlers.Count <= 0)
			{
				return;
			}
			bool fat = false;
			for (int k = 0; k < exceptionHandlers.Count; k++)
			{
				IExceptionHandler exceptionHandler = exceptionHandlers[k];
				// The small section stores offsets in 16 bits and lengths in 8 bits, so any
				// handler beyond those ranges forces the fat layout for the whole section.
				if (exceptionHandler.TryOffset > 65535 || exceptionHandler.TryLength > 255 || exceptionHandler.HandlerOffset > 65535 || exceptionHandler.HandlerLength > 255)
				{
					fat = true;
				}
			}
			// The small layout also holds its data size in one byte at 12 bytes per clause, so
			// more than 21 clauses (22 × 12 = 264) force the fat layout.
			if (exceptionHandlers.Count * 12 > 255)
			{
				fat = true;
			}
			if (fat)
			{
				int sectionSize = exceptionHandlers.Count * 24 + 4;
				// Fat section header: kind byte 65, which is the small form's 1 plus the 0x40 bit
				// that marks this layout, then the size as 24 bits, low byte first. Three clauses
				// give 3 × 24 + 4 = 76, written as 76, 0, 0.
				codeStream.WriteByte(65);
				codeStream.WriteByte((byte)(sectionSize & 0xFF));
				codeStream.WriteInt16((short)((sectionSize >> 8) & 0xFFFF));
			}
			else
			{
				// Small section header: kind 1, the size in one byte, then two zero bytes; two
				// clauses give 2 × 12 + 4 = 28.
				int sectionSize = exceptionHandlers.Count * 12 + 4;
				codeStream.WriteByte(1);
				codeStream.WriteByte((byte)sectionSize);
				codeStream.WriteInt16(0);
			}
			for (int index = 0; index < exceptionHandlers.Count; index++)
			{
				IExceptionHandler handler = exceptionHandlers[index];
				byte kind = 0;
				switch (handler.Type)
				{
				case ExceptionHandlerType.Finally:
					kind = 2;
					break;
				case ExceptionHandlerType.Catch:
					kind = 0;
					break;
				case ExceptionHandlerType.Filter:
					kind = 1;
					break;
				case ExceptionHandlerType.Fault:
					kind = 4;
					break;
				}
				if (fat)
				{
					codeStream.WriteInt32(kind);
					codeStream.WriteInt32(exceptionHandlers[index].TryOffset);
					codeStream.WriteInt32(exceptionHandlers[index].TryLength);
					codeStream.WriteInt32(exceptionHandlers[index].HandlerOffset);
					codeStream.WriteInt32(exceptionHandlers[index].HandlerLength);
				}
				else
				{
					// Small clauses store the kind in 16 bits and truncate offsets to 16 bits and
					// lengths to 8 bits, which the range check above keeps within bounds.
					codeStream.WriteInt16(kind);
					codeStream.WriteUInt16((ushort)exceptionHandlers[index].TryOffset);
					codeStream.WriteByte((byte)exceptionHandlers[index].TryLength);
					codeStream.WriteUInt16((ushort)exceptionHandlers[index].HandlerOffset);
					codeStream.WriteByte((byte)exceptionHandlers[index].HandlerLength);
				}
				// The last 4 bytes of each clause hold the catch type token for a catch, the
				// filter code offset for a filter, and 0 for finally and fault.
				switch (handler.Type)
				{
				case ExceptionHandlerType.Catch:
					codeStream.WriteInt32(GetTypeToken(handler.CatchType));
					break;
				case ExceptionHandlerType.Filter:
					codeStream.WriteInt32(handler.FilterOffset);
					break;
				case ExceptionHandlerType.Finally:
				case ExceptionHandlerType.Fault:
					codeStream.WriteInt32(0);
					break;
				}
			}
		}

		/// <summary>
		/// Writes a string heap offset as 2 or 4 bytes, following the width fixed in the
		/// constructor.
		/// </summary>
		private void WriteStringIndex(int index, ByteWriter writer)
		{
			if (stringIndexSize == 2)
			{
				writer.WriteUInt16((ushort)index);
			}
			else
			{
				writer.WriteUInt32((uint)index);
			}
		}

		/// <summary>
		/// Folds a MethodImplAttribute argument expression into option bits. Literals give their
		/// value, bitwise ORs combine both sides, known member names map to fixed bits and casts
		/// are looked through, so (MethodImplOptions)(NoInlining | Synchronized) gives 8 | 32 = 40.
		/// Any other expression, including an unlisted member name, throws NotSupportedException.
		/// </summary>
		private int GetMethodImplFlags(IExpression expression)
		{
			ILiteralExpression literalExpression = expression as ILiteralExpression;
			if (literalExpression != null)
			{
				return (int)literalExpression.Value;
			}
			IBinaryExpression binaryExpression = expression as IBinaryExpression;
			if (binaryExpression != null && binaryExpression.Operator == BinaryOperator.BitwiseOr)
			{
				return GetMethodImplFlags(binaryExpression.Left) | GetMethodImplFlags(binaryExpression.Right);
			}
			IFieldReferenceExpression fieldReferenceExpression = expression as IFieldReferenceExpression;
			if (fieldReferenceExpression != null)
			{
				switch (fieldReferenceExpression.Field.Name)
				{
				case "Managed":
					return 0;
				case "Unmanaged":
					return 4;
				case "NoInlining":
					return 8;
				case "ForwardRef":
					return 16;
				case "Synchronized":
					return 32;
				case "PreserveSig":
					return 128;
				case "InternalCall":
					return 4096;
				}
			}
			ICastExpression castExpression = expression as ICastExpression;
			if (castExpression == null)
			{
				throw new NotSupportedException(expression.GetType().Name);
			}
			return GetMethodImplFlags(castExpression.Expression);
		}

		/// <summary>
		/// Scans the named arguments for MethodCodeType and returns its code-type bits. Without
		/// that argument, or when its value is not a member reference or names an unlisted member,
		/// the result is 0, the same as IL.
		/// </summary>
		private int GetMethodCodeType(ICustomAttribute attribute)
		{
			for (int i = 0; i < attribute.Arguments.Count; i++)
			{
				if (attribute.Arguments[i] is IMemberInitializerExpression memberInitializerExpression)
				{
					IFieldReference fieldReference = memberInitializerExpression.Member as IFieldReference;
					if (fieldReference != null && fieldReference.Name == "MethodCodeType")
					{
						if (!(memberInitializerExpression.Value is IFieldReferenceExpression fieldReferenceExpression))
						{
							continue;
						}
						switch (fieldReferenceExpression.Field.Name)
						{
						case "Runtime":
							return 3;
						case "Native":
							return 1;
						case "OPTIL":
							return 2;
						case "IL":
							return 0;
						}
					}
				}
			}
			return 0;
		}

		/// <summary>
		/// Registers a type and assigns its TypeDef token. Its enclosing type is registered first,
		/// and so are its base type and interfaces when they are declared in this module, so those
		/// get earlier rows. Nested types are registered right after their owner.
		/// </summary>
		private void AddTypeDeclaration(ITypeDeclaration typeDeclaration)
		{
			if (!typeDefinitionTokens.Contains(typeDeclaration))
			{
				ITypeReference owner = typeDeclaration.Owner as ITypeReference;
				if (owner != null)
				{
					AddTypeDeclaration(owner.Resolve());
				}
				ITypeReference baseType = typeDeclaration.BaseType;
				if (baseType != null && IsLocalType(baseType))
				{
					AddTypeDeclaration(baseType.Resolve());
				}
				foreach (ITypeReference @interface in typeDeclaration.Interfaces)
				{
					if (IsLocalType(@interface))
					{
						AddTypeDeclaration(@interface.Resolve());
					}
				}
			}
			// Checked again because the recursion above may already have added this type. For a
			// nested type N, registering its owner O walks O.NestedTypes and adds N; without this
			// check N would be added twice.
			if (!typeDefinitionTokens.Contains(typeDeclaration))
			{
				int count = typeDeclarations.Count;
				typeDeclarations.Add(typeDeclaration);
				// 33554432 is 0x02000000: table 2 in the top byte and the 1-based row below, so
				// the first type gets 0x02000001.
				int token = 33554432 | (count + 1);
				typeDefinitionTokens.Add(typeDeclaration, token);
				foreach (ITypeDeclaration nestedType in typeDeclaration.NestedTypes)
				{
					AddTypeDeclaration(nestedType);
				}
			}
		}

		/// <summary>
		/// Hands out the next MethodDef token (0x06000000 | row) in registration order, which
		/// CollectDeclarations keeps equal to Method row order.
		/// </summary>
		private void AddMethodDeclaration(IMethodDeclaration method)
		{
			int count = methodDefinitionTokens.Count;
			int token = 100663296 | (count + 1);
			methodDefinitionTokens.Add(method, token);
			// The entry point is recorded only when this module is the first in its assembly.
			if (module.Assembly != null && module.Assembly.EntryPoint != null && module.Assembly.Modules.Count > 0 && module.Assembly.Modules[0].Equals(module))
			{
				IMethodDeclaration entryPoint = module.Assembly.EntryPoint;
				if (method.Equals(entryPoint))
				{
					entryPointToken = token;
				}
			}
		}

		/// <summary>
		/// Field tokens: 67108864 is 0x04000000, table 4 in the top byte, numbered in registration
		/// order.
		/// </summary>
		private void AddFieldDeclaration(IFieldDeclaration field)
		{
			int count = fieldDefinitionTokens.Count;
			int token = 67108864 | (count + 1);
			fieldDefinitionTokens.Add(field, token);
		}

		/// <summary>
		/// Property tokens use table 23 (385875968 is 0x17000000); the list keeps registration
		/// order for BuildMethodSemantics.
		/// </summary>
		private void AddPropertyDeclaration(IPropertyDeclaration property)
		{
			int count = propertyDeclarations.Count;
			propertyDeclarations.Add(property);
			int token = 385875968 | (count + 1);
			propertyDefinitionTokens.Add(property, token);
		}

		/// <summary>
		/// Event tokens use table 20 (335544320 is 0x14000000); the list keeps registration order
		/// for BuildMethodSemantics.
		/// </summary>
		private void AddEventDeclaration(IEventDeclaration @event)
		{
			int count = eventDeclarations.Count;
			eventDeclarations.Add(@event);
			int token = 335544320 | (count + 1);
			eventDefinitionTokens.Add(@event, token);
		}

		/// <summary>
		/// Writes a blob heap offset in the width fixed in the constructor; WriteStringIndex and
		/// WriteGuidIndex do the same for their heaps.
		/// </summary>
		private void WriteBlobIndex(int index, ByteWriter writer)
		{
			if (blobIndexSize == 2)
			{
				writer.WriteUInt16((ushort)index);
			}
			else
			{
				writer.WriteUInt32((uint)index);
			}
		}

		/// <summary>
		/// Returns the value of the first member initializer whose member has the given name.
		/// Positional arguments are skipped, and the result is null when there is no match or the
		/// list is null.
		/// </summary>
		private static IExpression FindNamedArgument(IExpressionCollection arguments, string name)
		{
			if (arguments != null)
			{
				for (int i = 0; i < arguments.Count; i++)
				{
					IMemberInitializerExpression memberInitializerExpression = arguments[i] as IMemberInitializerExpression;
					if (memberInitializerExpression != null && name == memberInitializerExpression.Member.Name)
					{
						return memberInitializerExpression.Value;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Appends a string to the string heap as UTF-8 with a terminating zero byte and returns
		/// its offset, reusing the offset of an identical string added before. Null and empty give
		/// 0, the reserved empty entry. On a fresh heap "Foo" lands at offset 1 and the next new
		/// string at 5.
		/// </summary>
		private int AddString(string value)
		{
			if (value != null && value.Length != 0)
			{
				object index = strings[value];
				if (index == null)
				{
					index = stringHeap.Position;
					strings.Add(value, index);
					byte[] bytes = System.Text.Encoding.UTF8.GetBytes(value);
					stringHeap.WriteBytes(bytes);
					stringHeap.WriteByte(0);
				}
				return (int)index;
			}
			return 0;
		}

		/// <summary>
		/// Stores a blob as a length prefix followed by its bytes and returns the offset of the
		/// prefix; content seen before returns the earlier offset. Null or empty input gives 0, the
		/// reserved empty blob.
		/// </summary>
		private int AddBlob(byte[] value)
		{
			if (value != null && value.Length != 0)
			{
				object index = blobs[value];
				if (index == null)
				{
					index = blobHeap.Position;
					blobHeap.WriteVarInt(value.Length);
					blobHeap.WriteBytes(value);
					blobs.Add(value, index);
					return (int)index;
				}
				return (int)index;
			}
			return 0;
		}

		/// <summary>
		/// Valid after construction; 0 when no entry point was registered.
		/// </summary>
		public int GetEntryPointToken()
		{
			return entryPointToken;
		}

		/// <summary>
		/// For a type that resolves to a declaration deriving from System.Enum, returns the type of
		/// the first field marked SpecialName and RuntimeSpecialName whose type is not the enum
		/// itself. Returns null for anything else, including references that do not resolve.
		/// </summary>
		private static Reflector.CodeModel.IType GetEnumUnderlyingType(Reflector.CodeModel.IType type)
		{
			if (type is ITypeReference typeReference)
			{
				ITypeDeclaration typeDeclaration = typeReference.Resolve();
				if (typeDeclaration != null)
				{
					ITypeReference baseType = typeDeclaration.BaseType;
					if (baseType.Namespace == "System" && baseType.Name == "Enum")
					{
						IFieldDeclarationCollection fields = typeDeclaration.Fields;
						for (int i = 0; i < fields.Count; i++)
						{
							if (fields[i].SpecialName && fields[i].RuntimeSpecialName && !fields[i].FieldType.Equals(typeDeclaration))
							{
								return fields[i].FieldType;
							}
						}
					}
				}
			}
			return null;
		}

		private ByteWriter GetStringStream()
		{
			return stringHeap;
		}

		private ByteWriter GetUserStringStream()
		{
			return userStringHeap;
		}

		private ByteWriter GetGuidStream()
		{
			return guidHeap;
		}

		/// <summary>
		/// Pads with zero bytes until the writer's position is a multiple of 4.
		/// </summary>
		private static void Align(ByteWriter writer)
		{
			while (writer.Position % 4 != 0)
			{
				writer.WriteByte(0);
			}
		}

		/// <summary>
		/// Rounds up to the next multiple of 4: 13 gives 16, and 16 stays 16.
		/// </summary>
		private static int AlignOffset(int offset)
		{
			while (offset % 4 != 0)
			{
				offset++;
			}
			return offset;
		}

		/// <summary>
		/// Write adds its codeOffset argument to the offsets into this stream, so that argument has
		/// to be where these bytes end up.
		/// </summary>
		public ByteWriter GetCodeStream()
		{
			return codeStream;
		}

		/// <summary>
		/// Embedded resource payloads; ManifestResource offsets index into this buffer.
		/// </summary>
		public ByteWriter GetResourceData()
		{
			return resourceData;
		}

		private ByteWriter GetBlobStream()
		{
			return blobHeap;
		}

		/// <summary>
		/// Appends a boxed row, counts it, marks the table present and returns its zero-based
		/// index, so the row number is index + 1.
		/// </summary>
		private int AddRow(int table, object row)
		{
			rowCounts[table]++;
			validTables |= (ulong)(1L << table);
			return tables[table].Add(row);
		}

		/// <summary>
		/// Byte size of a table, rows times row width, so an empty table adds 0.
		/// </summary>
		private int GetTableSize(int table, int rowSize)
		{
			return tables[table].Count * rowSize;
		}

		private int GetStringIndexSize()
		{
			return stringIndexSize;
		}

		private int GetGuidIndexSize()
		{
			return guidIndexSize;
		}

		private int GetBlobIndexSize()
		{
			return blobIndexSize;
		}

		/// <summary>
		/// Width of a plain index into one table: 2 bytes up to 65535 rows, else 4. The first call
		/// caches the result in indexSizes.
		/// </summary>
		private int GetTableIndexSize(int table)
		{
			int size = indexSizes[table];
			if (size == 0)
			{
				size = ((rowCounts[table] <= 65535) ? 2 : 4);
				indexSizes[table] = size;
			}
			return size;
		}

		/// <summary>
		/// Width of a coded index: the largest row count among the tables it can point to, shifted
		/// left by the number of tag bits, must fit in 16 bits. With 20000 rows and 2 tag bits,
		/// 80000 exceeds 65535, so the index takes 4 bytes. The width is cached on first use.
		/// </summary>
		private int GetCodedIndexSize(int codedIndex)
		{
			int size = indexSizes[codedIndex];
			if (size == 0)
			{
				int[] tableIds = CodedIndexBuilder.GetCodedTokenTable(codedIndex);
				int maxRows = 0;
				for (int i = 0; i < tableIds.Length; i++)
				{
					// Entries of 112 name none of the 64 row tables and are skipped.
					if (tableIds[i] != 112)
					{
						int rows = rowCounts[tableIds[i]];
						if (maxRows < rows)
						{
							maxRows = rows;
						}
					}
				}
				maxRows <<= CodedIndexBuilder.GetCodedTokenBits(tableIds.Length);
				size = ((maxRows <= 65535) ? 2 : 4);
				indexSizes[codedIndex] = size;
			}
			return size;
		}

		/// <summary>
		/// Adds a string to the user-string heap as UTF-16 code units followed by one flag byte,
		/// and returns its offset, reusing an earlier entry for an equal string. The prefix is the
		/// byte count including the flag, so "ab" gives 2 × 2 + 1 = 5. Unlike AddString, an empty
		/// string gets its own entry.
		/// </summary>
		private int AddUserString(string value)
		{
			object index = userStrings[value];
			if (index == null)
			{
				index = userStringHeap.Position;
				userStrings.Add(value, index);
				userStringHeap.WriteVarInt(value.Length * 2 + 1);
				byte hasSpecialCharacters = 0;
				foreach (char c in value.ToCharArray())
				{
					userStringHeap.WriteUInt16(c);
					// The trailing flag byte becomes 1 when any character is above 0x80 or is one
					// of the listed control characters, an apostrophe or a hyphen; otherwise it
					// stays 0.
					if (c > '\u0080')
					{
						hasSpecialCharacters = 1;
						continue;
					}
					switch (c)
					{
					case '\u0001':
					case '\u0002':
					case '\u0003':
					case '\u0004':
					case '\u0005':
					case '\u0006':
					case '\n':
					case '\u000b':
					case '\u000e':
					case '\u000f':
					case '\u0010':
					case '\u0011':
					case '\u0012':
					case '\u0013':
					case '\u0014':
					case '\u0015':
					case '\u0016':
					case '\u0017':
					case '\u0018':
					case '\u0019':
					case '\u001a':
					case '\u001b':
					case '\u001c':
					case '\u001d':
					case '\u001e':
					case '\u001f':
					case '\'':
					case '-':
						hasSpecialCharacters = 1;
						break;
					}
				}
				userStringHeap.WriteByte(hasSpecialCharacters);
			}
			return (int)index;
		}

		/// <summary>
		/// Appends a GUID and returns its 1-based index in 16-byte units, so the first GUID is 1
		/// and the second 2. Guid.Empty returns 0 and is never stored, and a repeated GUID returns
		/// its earlier index.
		/// </summary>
		private int AddGuid(Guid value)
		{
			if (!value.Equals(Guid.Empty))
			{
				object index = guids[value];
				if (index == null)
				{
					index = (guidHeap.Position >> 4) + 1;
					byte[] bytes = value.ToByteArray();
					guidHeap.WriteBytes(bytes);
					guids.Add(value, index);
				}
				return (int)index;
			}
			return 0;
		}

		/// <summary>
		/// Writes a 4-byte length and the payload, pads to 4 bytes and returns where the length
		/// starts. A 5-byte payload at offset 0 takes 9 bytes and is padded to 12, where the next
		/// resource begins. value must not be null.
		/// </summary>
		private int AddResource(byte[] value)
		{
			int position = resourceData.Position;
			resourceData.WriteInt32(value.Length);
			resourceData.WriteBytes(value);
			while (resourceData.Position % 4 != 0)
			{
				resourceData.WriteByte(0);
			}
			return position;
		}

		/// <summary>
		/// Only the module being written can be named; any other module throws. The single Module
		/// row is created on first use, and its token is 1 because table 0 leaves the top byte 0.
		/// </summary>
		private int GetModuleToken(IModule value)
		{
			if (tables[0].Count == 0)
			{
				if (module != value)
				{
					throw new NotSupportedException();
				}
				ModuleRow row = default(ModuleRow);
				row.Generation = 0;
				row.Name = AddString(value.Name);
				row.Mvid = AddGuid(value.Version);
				row.EncId = 0;
				row.EncBaseId = 0;
				AddRow(0, row);
			}
			return 1;
		}

		/// <summary>
		/// ModuleRef tokens (0x1A000000 | row) are allocated on first use, one per distinct
		/// reference object.
		/// </summary>
		private int GetModuleReferenceToken(IModuleReference moduleReference)
		{
			object token = moduleReferenceTokens[moduleReference];
			if (token == null)
			{
				ModuleReferenceRow row = default(ModuleReferenceRow);
				row.Name = AddString(moduleReference.Name);
				AddRow(26, row);
				int count = moduleReferenceTokens.Count;
				token = 436207616 | (count + 1);
				moduleReferenceTokens.Add(moduleReference, token);
			}
			return (int)token;
		}

		/// <summary>
		/// Finds a module reference by name among the module's listed references; a name that is
		/// not listed throws NotSupportedException.
		/// </summary>
		private int GetModuleReferenceToken(string name)
		{
			foreach (IModuleReference moduleReference in module.ModuleReferences)
			{
				if (name == moduleReference.Name)
				{
					return GetModuleReferenceToken(moduleReference);
				}
			}
			throw new NotSupportedException();
		}

		/// <summary>
		/// Returns -1, not 0, when the type is not a declaration of this module, so callers can
		/// fall back to a reference.
		/// </summary>
		private int GetTypeDefinitionToken(Reflector.CodeModel.IType type)
		{
			object token = typeDefinitionTokens[type];
			if (token == null)
			{
				return -1;
			}
			return (int)token;
		}

		/// <summary>
		/// Encodes the type's signature and looks it up by content, creating a TypeSpec row
		/// (0x1B000000 | row) and its blob only for a signature not seen before.
		/// </summary>
		private int GetTypeSpecificationToken(Reflector.CodeModel.IType type)
		{
			ByteWriter writer = new ByteWriter();
			WriteType(type, pinned: false, writer);
			byte[] signature = writer.ToArray();
			object token = typeSpecificationTokens[signature];
			if (token == null)
			{
				int count = typeSpecificationTokens.Count;
				TypeSpecificationRow row = default(TypeSpecificationRow);
				row.Signature = AddBlob(signature);
				AddRow(27, row);
				token = 452984832 | (count + 1);
				typeSpecificationTokens.Add(signature, token);
			}
			return (int)token;
		}

		/// <summary>
		/// Resolves the reference to its declaration first, because methodDefinitionTokens is keyed
		/// by declaration identity; -1 means the method is not declared here.
		/// </summary>
		private int GetMethodDefinitionToken(IMethodReference method)
		{
			object token = methodDefinitionTokens[method.Resolve()];
			if (token == null)
			{
				return -1;
			}
			return (int)token;
		}

		/// <summary>
		/// Creates one AssemblyRef row per distinct reference. A full public key is stored with
		/// flag 1; otherwise a public-key token, if present, is stored without the flag. A null
		/// name, culture or hash gives 0, and a null version leaves all four parts 0.
		/// </summary>
		private int GetAssemblyReferenceToken(IAssemblyReference assemblyReference)
		{
			object token = assemblyReferenceTokens[assemblyReference];
			if (token == null)
			{
				AssemblyReferenceRow row = default(AssemblyReferenceRow);
				row.Name = AddString(assemblyReference.Name);
				row.Culture = AddString(assemblyReference.Culture);
				if (assemblyReference.Version != null)
				{
					row.MajorVersion = (ushort)assemblyReference.Version.Major;
					row.MinorVersion = (ushort)assemblyReference.Version.Minor;
					row.BuildNumber = (ushort)assemblyReference.Version.Build;
					row.RevisionNumber = (ushort)assemblyReference.Version.Revision;
				}
				if (assemblyReference.PublicKey != null && assemblyReference.PublicKey.Length != 0)
				{
					row.PublicKeyOrToken = AddBlob(assemblyReference.PublicKey);
					row.Flags |= 1;
				}
				else if (assemblyReference.PublicKeyToken != null && assemblyReference.PublicKeyToken.Length != 0)
				{
					row.PublicKeyOrToken = AddBlob(assemblyReference.PublicKeyToken);
				}
				row.HashValue = AddBlob(assemblyReference.HashValue);
				AddRow(35, row);
				int count = assemblyReferenceTokens.Count;
				token = 587202560 | (count + 1);
				assemblyReferenceTokens.Add(assemblyReference, token);
			}
			return (int)token;
		}

		/// <summary>
		/// Creates one TypeRef row per distinct reference. The resolution scope is resolved before
		/// this row is added, so an enclosing TypeRef gets the earlier row. The token is taken from
		/// the map's count afterwards, which keeps token rows in step with table rows.
		/// </summary>
		private int GetTypeReferenceToken(Reflector.CodeModel.ITypeReference typeReference)
		{
			object token = typeReferenceTokens[typeReference];
			if (token == null)
			{
				TypeReferenceRow row = default(TypeReferenceRow);
				row.ResolutionScope = GetResolutionScopeToken(typeReference.Owner);
				row.Namespace = AddString(typeReference.Namespace);
				// Generic references take an arity suffix, as in List`1 for one type argument.
				row.Name = AddString((typeReference.GenericArguments.Count == 0) ? typeReference.Name : (typeReference.Name + "`" + typeReference.GenericArguments.Count.ToString(CultureInfo.InvariantCulture)));
				AddRow(1, row);
				int count = typeReferenceTokens.Count;
				token = 16777216 | (count + 1);
				typeReferenceTokens.Add(typeReference, token);
			}
			return (int)token;
		}

		/// <summary>
		/// MemberRef for a method outside this module's definitions: parent type token, method
		/// signature blob and name.
		/// </summary>
		private int GetMemberReferenceToken(IMethodReference method)
		{
			object token = memberReferenceTokens[method];
			if (token == null)
			{
				MemberReferenceRow row = default(MemberReferenceRow);
				row.Class = GetTypeToken(method.DeclaringType);
				row.Signature = AddBlob(GetMethodSignature(method));
				row.Name = AddString(method.Name);
				AddRow(10, row);
				int count = memberReferenceTokens.Count;
				token = 167772160 | (count + 1);
				memberReferenceTokens.Add(method, token);
			}
			return (int)token;
		}

		/// <summary>
		/// Chooses the method token: a MethodDef when the declaring type is local and the method
		/// resolves to a registered declaration, a MethodSpec for an instantiated generic method,
		/// and a MemberRef otherwise.
		/// </summary>
		private int GetMethodToken(IMethodReference method)
		{
			if (IsLocalType(method.DeclaringType))
			{
				int token = GetMethodDefinitionToken(method);
				if (token != -1)
				{
					return token;
				}
			}
			if (method.GenericMethod != null && method.GenericArguments.Count > 0)
			{
				return GetMethodSpecificationToken(method);
			}
			return GetMemberReferenceToken(method);
		}

		/// <summary>
		/// Creates a MethodSpec row whose method is the generic definition's token and whose blob
		/// is byte 10, the argument count and each argument type. The count is read before the row
		/// is added, so it is this row's zero-based index.
		/// </summary>
		private int GetMethodSpecificationToken(IMethodReference method)
		{
			object token = methodSpecificationTokens[method];
			if (token == null)
			{
				int count = methodSpecificationTokens.Count;
				MethodSpecificationRow row = default(MethodSpecificationRow);
				row.Method = GetMethodToken(method.GenericMethod);
				ByteWriter writer = new ByteWriter();
				writer.WriteByte(10);
				writer.WriteVarInt(method.GenericArguments.Count);
				for (int i = 0; i < method.GenericArguments.Count; i++)
				{
					WriteType(method.GenericArguments[i], pinned: false, writer);
				}
				row.Instantiation = AddBlob(writer.ToArray());
				AddRow(43, row);
				token = 721420288 | count + 1;
				methodSpecificationTokens.Add(method, token);
			}
			return (int)token;
		}

		private int GetFieldDefinitionToken(IFieldReference field)
		{
			object token = fieldDefinitionTokens[field];
			if (token == null)
			{
				return -1;
			}
			return (int)token;
		}

		/// <summary>
		/// MemberRef for a field: parent type token, name, and a field signature blob.
		/// </summary>
		private int GetMemberReferenceToken(IFieldReference field)
		{
			object token = memberReferenceTokens[field];
			if (token == null)
			{
				MemberReferenceRow row = default(MemberReferenceRow);
				row.Class = GetTypeToken(field.DeclaringType);
				row.Name = AddString(field.Name);
				row.Signature = AddBlob(GetFieldSignature(field));
				AddRow(10, row);
				int count = memberReferenceTokens.Count;
				token = 167772160 | (count + 1);
				memberReferenceTokens.Add(field, token);
			}
			return (int)token;
		}

		/// <summary>
		/// Field definitions of this module take precedence over references; fieldDefinitionTokens
		/// uses the keys' own equality, so only a reference equal to a registered declaration
		/// matches.
		/// </summary>
		private int GetFieldToken(IFieldReference field)
		{
			int token = GetFieldDefinitionToken(field);
			if (token != -1)
			{
				return token;
			}
			return GetMemberReferenceToken(field);
		}

		private int GetPropertyDefinitionToken(IPropertyReference property)
		{
			object token = propertyDefinitionTokens[property];
			if (token == null)
			{
				return -1;
			}
			return (int)token;
		}

		/// <summary>
		/// Resolves an operand that may be either a type or a field; anything else throws
		/// NotSupportedException.
		/// </summary>
		private int GetTypeOrFieldToken(object value)
		{
			if (value is Reflector.CodeModel.IType type)
			{
				return GetTypeToken(type);
			}
			IFieldReference field = value as IFieldReference;
			if (field == null)
			{
				throw new NotSupportedException();
			}
			return GetFieldToken(field);
		}

		/// <summary>
		/// Picks a TypeDef for local declarations, a TypeRef for references without a generic type,
		/// and a TypeSpec for everything else, such as generic instances, arrays, pointers and
		/// by-refs.
		/// </summary>
		private int GetTypeToken(Reflector.CodeModel.IType type)
		{
			int token = GetTypeDefinitionToken(type);
			if (token != -1)
			{
				return token;
			}
			ITypeReference typeReference = type as ITypeReference;
			if (typeReference != null && typeReference.GenericType == null)
			{
				return GetTypeReferenceToken(typeReference);
			}
			return GetTypeSpecificationToken(type);
		}

		/// <summary>
		/// A nested reference is scoped by its enclosing TypeRef, a type of this module by the
		/// Module token, one in another module by a ModuleRef and one from another assembly by an
		/// AssemblyRef. An IAssembly owner or any other owner throws NotSupportedException.
		/// </summary>
		private int GetResolutionScopeToken(object owner)
		{
			if (owner is ITypeReference typeReference)
			{
				return GetTypeReferenceToken(typeReference);
			}
			if (owner is IModule ownerModule)
			{
				return GetModuleToken(ownerModule);
			}
			if (owner is IModuleReference moduleReference)
			{
				return GetModuleReferenceToken(moduleReference);
			}
			if (owner is IAssembly)
			{
				throw new NotSupportedException();
			}
			if (!(owner is IAssemblyReference assemblyReference))
			{
				throw new NotSupportedException();
			}
			return GetAssemblyReferenceToken(assemblyReference);
		}

		/// <summary>
		/// A declaration is local when its owner is this module or, through nesting, a local type.
		/// A reference is local when its owner equals this writer's assembly and it resolves to a
		/// local declaration.
		/// </summary>
		private bool IsLocalType(Reflector.CodeModel.IType type)
		{
			ITypeDeclaration typeDeclaration = type as ITypeDeclaration;
			if (typeDeclaration != null)
			{
				IModule ownerModule = typeDeclaration.Owner as IModule;
				if (ownerModule != null && ownerModule.Equals(module))
				{
					return true;
				}
				ITypeDeclaration declaringType = typeDeclaration.Owner as ITypeDeclaration;
				if (declaringType != null)
				{
					return IsLocalType(declaringType);
				}
			}
			ITypeReference typeReference = type as ITypeReference;
			if (typeReference != null)
			{
				IAssemblyReference assemblyReference = typeReference.Owner as IAssemblyReference;
				if (assemblyReference != null && assemblyReference.Equals(assembly))
				{
					return IsLocalType(typeReference.Resolve());
				}
			}
			return false;
		}

		/// <summary>
		/// Field signature blob: lead byte 6, then the field type.
		/// </summary>
		private byte[] GetFieldSignature(IFieldReference field)
		{
			ByteWriter writer = new ByteWriter();
			writer.WriteByte(6);
			WriteType(field.FieldType, pinned: false, writer);
			return writer.ToArray();
		}

		/// <summary>
		/// Method signature blob: the calling convention with 0x20 for an instance method, 0x40 for
		/// explicit this and 0x10 for a generic method, then the generic argument count (only when
		/// generic), the parameter count, the return type and each parameter type.
		/// </summary>
		private byte[] GetMethodSignature(IMethodReference method)
		{
			ByteWriter writer = new ByteWriter();
			int callingConvention = (int)method.CallingConvention;
			if (method.HasThis)
			{
				callingConvention |= 0x20;
			}
			if (method.ExplicitThis)
			{
				callingConvention |= 0x40;
			}
			int genericArgumentCount = method.GenericArguments.Count;
			if (genericArgumentCount > 0)
			{
				callingConvention |= 0x10;
			}
			writer.WriteVarInt(callingConvention);
			if (genericArgumentCount > 0)
			{
				writer.WriteVarInt(genericArgumentCount);
			}
			int parameterCount = method.Parameters.Count;
			writer.WriteVarInt(parameterCount);
			WriteType(method.ReturnType.Type, pinned: false, writer);
			for (int i = 0; i < parameterCount; i++)
			{
				WriteType(method.Parameters[i].ParameterType, pinned: false, writer);
			}
			return writer.ToArray();
		}

		/// <summary>
		/// Property signature blob: 8, plus 0x20 for an instance property, then the parameter
		/// count, the property type and the index parameter types.
		/// </summary>
		private byte[] GetPropertySignature(IPropertyDeclaration property)
		{
			ByteWriter writer = new ByteWriter();
			int callingConvention = 8;
			if (property.HasThis)
			{
				callingConvention |= 0x20;
			}
			writer.WriteVarInt(callingConvention);
			int parameterCount = property.Parameters.Count;
			writer.WriteVarInt(parameterCount);
			WriteType(property.PropertyType, pinned: false, writer);
			for (int i = 0; i < parameterCount; i++)
			{
				WriteType(property.Parameters[i].ParameterType, pinned: false, writer);
			}
			return writer.ToArray();
		}

		/// <summary>
		/// UTF-16 bytes, low byte first, so 'A' (0x41) becomes 41 00.
		/// </summary>
		private static byte[] GetUnicodeBytes(string value)
		{
			byte[] bytes = new byte[value.Length * 2];
			for (int i = 0; i < value.Length; i++)
			{
				bytes[i * 2] = (byte)(value[i] & 0xFF);
				bytes[i * 2 + 1] = (byte)(value[i] >> 8);
			}
			return bytes;
		}

		/// <summary>
		/// Maps a literal to the element type and raw bytes of a Constant row. BitConverter gives
		/// the bytes in machine byte order, strings go through GetUnicodeBytes, and any other value
		/// type throws NotSupportedException.
		/// </summary>
		private static ConstantValue GetConstant(ILiteralExpression literal)
		{
			ConstantValue result = default(ConstantValue);
			object value = literal.Value;
			if (value == null)
			{
				// A null literal becomes a class-typed constant of four zero bytes.
				result.Type = ElementType.Class;
				result.Value = new byte[4];
				return result;
			}
			if (value is bool)
			{
				result.Type = ElementType.Boolean;
				result.Value = new byte[1]
				{
					((bool)value) ? ((byte)1) : ((byte)0)
				};
				return result;
			}
			if (value is sbyte)
			{
				result.Type = ElementType.SByte;
				result.Value = new byte[1]
				{
					(byte)(sbyte)value
				};
				return result;
			}
			if (value is byte)
			{
				result.Type = ElementType.Byte;
				result.Value = new byte[1]
				{
					(byte)value
				};
				return result;
			}
			if (value is short)
			{
				result.Type = ElementType.Int16;
				result.Value = BitConverter.GetBytes((short)value);
				return result;
			}
			if (value is ushort)
			{
				result.Type = ElementType.UInt16;
				result.Value = BitConverter.GetBytes((ushort)value);
				return result;
			}
			if (value is int)
			{
				result.Type = ElementType.Int32;
				result.Value = BitConverter.GetBytes((int)value);
				return result;
			}
			if (value is uint)
			{
				result.Type = ElementType.UInt32;
				result.Value = BitConverter.GetBytes((uint)value);
				return result;
			}
			if (value is long)
			{
				result.Type = ElementType.Int64;
				result.Value = BitConverter.GetBytes((long)value);
				return result;
			}
			if (value is ulong)
			{
				result.Type = ElementType.UInt64;
				result.Value = BitConverter.GetBytes((ulong)value);
				return result;
			}
			if (value is float)
			{
				result.Type = ElementType.Single;
				result.Value = BitConverter.GetBytes((float)value);
				return result;
			}
			if (value is double)
			{
				result.Type = ElementType.Double;
				result.Value = BitConverter.GetBytes((double)value);
				return result;
			}
			if (value is char)
			{
				result.Type = ElementType.Char;
				result.Value = BitConverter.GetBytes((char)value);
				return result;
			}
			if (!(value is string))
			{
				throw new NotSupportedException();
			}
			result.Type = ElementType.String;
			result.Value = GetUnicodeBytes((string)value);
			return result;
		}

		/// <summary>
		/// Maps the System primitives, plus Object, String, Void, IntPtr, UIntPtr and
		/// TypedReference, to their element types by name. End is returned for every other type and
		/// tells WriteType to emit a type token instead.
		/// </summary>
		private ElementType GetElementType(Reflector.CodeModel.IType type)
		{
			ITypeReference typeReference = type as ITypeReference;
			if (typeReference != null && typeReference.Namespace == "System")
			{
				switch (typeReference.Name)
				{
				case "Object":
					return ElementType.Object;
				case "SByte":
					return ElementType.SByte;
				case "Byte":
					return ElementType.Byte;
				case "Int16":
					return ElementType.Int16;
				case "UInt16":
					return ElementType.UInt16;
				case "Int32":
					return ElementType.Int32;
				case "UInt32":
					return ElementType.UInt32;
				case "Int64":
					return ElementType.Int64;
				case "UInt64":
					return ElementType.UInt64;
				case "Void":
					return ElementType.Void;
				case "Boolean":
					return ElementType.Boolean;
				case "Char":
					return ElementType.Char;
				case "Single":
					return ElementType.Single;
				case "Double":
					return ElementType.Double;
				case "String":
					return ElementType.String;
				case "IntPtr":
					return ElementType.IntPtr;
				case "UIntPtr":
					return ElementType.UIntPtr;
				case "TypedReference":
					return ElementType.TypedReference;
				}
			}
			return ElementType.End;
		}

		/// <summary>
		/// Builds the local-variable signature (lead 7, count, each type with its pinned flag) and
		/// returns its StandAloneSig token, 0x11000000 | row, so the first distinct signature gets
		/// 0x11000001. Returns 0 when there are no locals.
		/// </summary>
		private int GetLocalVariablesToken(IVariableDeclarationCollection variables)
		{
			int count = variables.Count;
			if (count > 0)
			{
				ByteWriter writer = new ByteWriter();
				writer.WriteVarInt(7);
				writer.WriteVarInt(count);
				for (int i = 0; i < count; i++)
				{
					IVariableDeclaration variableDeclaration = variables[i];
					WriteType(variableDeclaration.VariableType, variableDeclaration.Pinned, writer);
				}
				int signature = AddBlob(writer.ToArray());
				object index = standAloneSignatures[signature];
				if (index == null)
				{
					StandAloneSignatureRow row = default(StandAloneSignatureRow);
					row.Signature = signature;
					AddRow(17, row);
					index = standAloneSignatures.Count;
					standAloneSignatures.Add(signature, index);
				}
				return 285212672 | ((int)index + 1);
			}
			return 0;
		}

		/// <summary>
		/// Custom attribute value blob: the 16-bit prolog 1, one fixed argument per constructor
		/// parameter in order, a 16-bit count of named arguments, then each named argument.
		/// Arguments past the constructor's parameters must be member initializers, so a
		/// one-parameter constructor called with a literal and Name = x yields one fixed and one
		/// named argument.
		/// </summary>
		private byte[] GetCustomAttributeBlob(ICustomAttribute attribute)
		{
			IExpressionCollection arguments = attribute.Arguments;
			ByteWriter writer = new ByteWriter();
			writer.WriteUInt16(1);
			IParameterDeclarationCollection parameters = attribute.Constructor.Parameters;
			if (parameters.Count > 0)
			{
				for (int i = 0; i < parameters.Count; i++)
				{
					Reflector.CodeModel.IType parameterType = parameters[i].ParameterType;
					WriteCustomAttributeArgument(arguments[i], parameterType, writer);
				}
			}
			int namedArgumentCount = arguments.Count - parameters.Count;
			writer.WriteUInt16((ushort)namedArgumentCount);
			if (namedArgumentCount > 0)
			{
				for (int j = parameters.Count; j < arguments.Count; j++)
				{
					IMemberInitializerExpression namedArgument = (IMemberInitializerExpression)arguments[j];
					WriteNamedArgument(namedArgument, writer);
				}
			}
			return writer.ToArray();
		}

		/// <summary>
		/// Encodes one attribute argument for the declared type. A field reference whose
		/// declaration has an initializer is replaced by that initializer, so enum members and
		/// constants are written as their values. Supported are typeof, a null Type, literals of
		/// Boolean, Byte, Int32, UInt32, Int64 and String, types whose element type resolves to
		/// Int32, and enums through their underlying type; anything else throws
		/// NotSupportedException.
		/// </summary>
		private void WriteCustomAttributeArgument(IExpression value, Reflector.CodeModel.IType type, ByteWriter writer)
		{
			if (value is IFieldReferenceExpression fieldReferenceExpression)
			{
				IFieldDeclaration fieldDeclaration = fieldReferenceExpression.Field.Resolve();
				if (fieldDeclaration != null)
				{
					IExpression initializer = fieldDeclaration.Initializer;
					if (initializer != null)
					{
						value = initializer;
					}
				}
			}
			if (value is ITypeOfExpression typeOfExpression)
			{
				WriteTypeArgument(typeOfExpression.Type, writer);
				return;
			}
			string name;
			if (value is ICastExpression castExpression && IsType(castExpression.TargetType, "System", "Type") && castExpression.Expression is ILiteralExpression nullLiteral && nullLiteral.Value == null)
			{
				writer.WriteVarInt(0);
				return;
			}
			if (!(value is ILiteralExpression literal))
			{
				throw new NotSupportedException();
			}
			if (type is ITypeReference typeReference)
			{
				if (typeReference.Namespace == "System" && ((name = typeReference.Name) != null))
				{
					switch (name)
					{
					case "Boolean":
						writer.WriteBool((bool)literal.Value);
						return;
					case "Byte":
						writer.WriteByte((byte)literal.Value);
						return;
					case "Int32":
						writer.WriteInt32((int)literal.Value);
						return;
					case "UInt32":
						writer.WriteUInt32((uint)literal.Value);
						return;
					case "Int64":
						writer.WriteInt64((long)literal.Value);
						return;
					case "String":
					{
						string text = (string)literal.Value;
						// The length prefix counts UTF-8 bytes, not characters, so "é" has count
						// 2.
						byte[] bytes = System.Text.Encoding.UTF8.GetBytes(text);
						writer.WriteVarInt(bytes.Length);
						writer.WriteBytes(bytes);
						return;
					}
					}
				}
				if (CustomAttributeValue.ResolveElementType(typeReference) == ElementType.Int32)
				{
					writer.WriteInt32((int)literal.Value);
					return;
				}
				// An enum argument is encoded again against its underlying type, so an Int64-based
				// enum value takes 8 bytes.
				Reflector.CodeModel.IType underlyingType = GetEnumUnderlyingType(typeReference);
				if (underlyingType != null)
				{
					WriteCustomAttributeArgument(value, underlyingType, writer);
					return;
				}
			}
			throw new NotSupportedException();
		}

		/// <summary>
		/// Named argument: byte 83 for a field or 84 for a property, the member's type signature,
		/// the name length and UTF-8 name, then the value encoded for the member's type. Any other
		/// member kind throws NotSupportedException.
		/// </summary>
		private void WriteNamedArgument(IMemberInitializerExpression namedArgument, ByteWriter writer)
		{
			if (namedArgument.Member is IFieldReference fieldReference)
			{
				writer.WriteByte(83);
				WriteType(fieldReference.FieldType, pinned: false, writer);
				writer.WriteVarInt(fieldReference.Name.Length);
				writer.WriteBytes(System.Text.Encoding.UTF8.GetBytes(fieldReference.Name));
				WriteCustomAttributeArgument(namedArgument.Value, fieldReference.FieldType, writer);
			}
			else
			{
				if (!(namedArgument.Member is IPropertyReference propertyReference))
				{
					throw new NotSupportedException();
				}
				writer.WriteByte(84);
				WriteType(propertyReference.PropertyType, pinned: false, writer);
				writer.WriteVarInt(propertyReference.Name.Length);
				writer.WriteBytes(System.Text.Encoding.UTF8.GetBytes(propertyReference.Name));
				WriteCustomAttributeArgument(namedArgument.Value, propertyReference.PropertyType, writer);
			}
		}

		private void WriteTypeArgument(Reflector.CodeModel.IType type, ByteWriter writer)
		{
			writer.WriteByte(0);
		}

		/// <summary>
		/// Adds an ImplMap row for a DllImport. The module name comes from the first argument, and
		/// the import name from EntryPoint when given, otherwise from the member's own name. Flags
		/// collect ExactSpelling (1), SetLastError (0x40), the CharSet in the 0x6 bits and the
		/// calling convention in the 0x700 bits, Winapi (0x100) when none is given. CharSet =
		/// Unicode, CallingConvention = Cdecl and SetLastError = true give 4 | 0x200 | 0x40 =
		/// 0x244.
		/// </summary>
		private void AddImplementationMap(ICustomAttribute attribute, string name, int memberForwarded)
		{
			ILiteralExpression moduleLiteral = (ILiteralExpression)attribute.Arguments[0];
			string moduleName = (string)moduleLiteral.Value;
			ushort flags = 0;
			IExpression entryPoint = FindNamedArgument(attribute.Arguments, "EntryPoint");
			if (entryPoint is ILiteralExpression entryPointLiteral)
			{
				name = (string)entryPointLiteral.Value;
			}
			ILiteralExpression exactSpelling = FindNamedArgument(attribute.Arguments, "ExactSpelling") as ILiteralExpression;
			if (exactSpelling != null && exactSpelling.Value != null && exactSpelling.Value.Equals(true))
			{
				flags |= 1;
			}
			ILiteralExpression setLastError = FindNamedArgument(attribute.Arguments, "SetLastError") as ILiteralExpression;
			if (setLastError != null && setLastError.Value != null && setLastError.Value.Equals(true))
			{
				flags |= 0x40;
			}
			IFieldReferenceExpression charSet = FindNamedArgument(attribute.Arguments, "CharSet") as IFieldReferenceExpression;
			if (charSet != null)
			{
				switch (charSet.Field.Name)
				{
				case "None":
					flags = (ushort)(flags & ~6u);
					break;
				case "Ansi":
					flags = (ushort)((flags & ~6u) | 2u);
					break;
				case "Unicode":
					flags = (ushort)((flags & ~6u) | 4u);
					break;
				case "Auto":
					flags = (ushort)((flags & ~6u) | 6u);
					break;
				}
			}
			IFieldReferenceExpression callingConvention = FindNamedArgument(attribute.Arguments, "CallingConvention") as IFieldReferenceExpression;
			if (callingConvention == null)
			{
				flags = (ushort)((flags & ~0x700u) | 0x100u);
			}
			else
			{
				switch (callingConvention.Field.Name)
				{
				case "Winapi":
					flags = (ushort)((flags & ~0x700u) | 0x100u);
					break;
				case "Cdecl":
					flags = (ushort)((flags & ~0x700u) | 0x200u);
					break;
				case "StdCall":
					flags = (ushort)((flags & ~0x700u) | 0x300u);
					break;
				case "ThisCall":
					flags = (ushort)((flags & ~0x700u) | 0x400u);
					break;
				case "FastCall":
					flags = (ushort)((flags & ~0x700u) | 0x500u);
					break;
				default:
					throw new NotSupportedException();
				}
			}
			ImplementationMapRow row = default(ImplementationMapRow);
			row.MappingFlags = flags;
			row.MemberForwarded = memberForwarded;
			row.ImportName = AddString(name);
			// The DLL name must be listed among the module's references; otherwise the lookup
			// throws NotSupportedException.
			row.ImportScope = GetModuleReferenceToken(moduleName);
			AddRow(28, row);
		}

		/// <summary>
		/// Adds a GenericParam row. Reference-type, value-type and default-constructor constraints
		/// become flag bits 4, 8 and 16; every other constraint becomes a GenericParamConstraint
		/// row owned by this parameter's token, 0x2A000000 | row.
		/// </summary>
		private void AddGenericParameter(IGenericParameter genericParameter, int owner)
		{
			GenericParameterRow row = default(GenericParameterRow);
			row.Number = (ushort)genericParameter.Position;
			row.Flags = 0;
			row.Owner = owner;
			row.Name = AddString(genericParameter.Name);
			ArrayList typeConstraints = new ArrayList();
			foreach (Reflector.CodeModel.IType constraint in genericParameter.Constraints)
			{
				if (constraint is IReferenceTypeConstraint)
				{
					row.Flags |= 4;
				}
				else if (constraint is IValueTypeConstraint)
				{
					row.Flags |= 8;
				}
				else if (constraint is IDefaultConstructorConstraint)
				{
					row.Flags |= 16;
				}
				else
				{
					typeConstraints.Add(constraint);
				}
			}
			// The row is added before the constraints so its index is known for their owner token.
			int index = AddRow(42, row);
			foreach (Reflector.CodeModel.IType constraint in typeConstraints)
			{
				AddGenericParameterConstraint(constraint, 704643072 | (index + 1));
			}
			// Any lower schema version is raised to 2.0 once a generic parameter is added.
			if (schemaVersion < 512)
			{
				schemaVersion = 512;
			}
		}

		private void AddGenericParameterConstraint(Reflector.CodeModel.IType constraint, int owner)
		{
			GenericParameterConstraintRow row = default(GenericParameterConstraintRow);
			row.Owner = owner;
			row.Constraint = GetTypeToken(constraint);
			AddRow(44, row);
			if (schemaVersion < 512)
			{
				schemaVersion = 512;
			}
		}

		/// <summary>
		/// FieldLayout row: the explicit offset comes from the attribute's first argument, which
		/// must be a literal int.
		/// </summary>
		private void AddFieldLayout(ICustomAttribute attribute, int field)
		{
			ILiteralExpression offset = (ILiteralExpression)attribute.Arguments[0];
			FieldLayoutRow row = default(FieldLayoutRow);
			row.Offset = (int)offset.Value;
			row.Field = field;
			AddRow(16, row);
		}

		/// <summary>
		/// Adds a FieldMarshal row whose blob starts with the native type byte named by the first
		/// argument, followed by extra data for some kinds. That data is a sub-type for SafeArray,
		/// SizeConst and ArraySubType for ByValArray, SizeConst for ByValTStr, and element type,
		/// SizeParamIndex and SizeConst for LPArray. An unlisted member name or CustomMarshaler
		/// throws NotSupportedException.
		/// </summary>
		private void AddFieldMarshal(ICustomAttribute attribute, int parent)
		{
			ushort nativeType = ushort.MaxValue;
			if (attribute.Arguments[0] is IFieldReferenceExpression fieldReferenceExpression)
			{
				switch (fieldReferenceExpression.Field.Name)
				{
				case "AnsiBStr":
					nativeType = 35;
					break;
				case "AsAny":
					nativeType = 40;
					break;
				case "Bool":
					nativeType = 2;
					break;
				case "BStr":
					nativeType = 19;
					break;
				case "ByValArray":
					nativeType = 30;
					break;
				case "ByValTStr":
					nativeType = 23;
					break;
				case "Currency":
					nativeType = 15;
					break;
				case "CustomMarshaler":
					nativeType = 44;
					break;
				case "Error":
					nativeType = 45;
					break;
				case "FunctionPtr":
					nativeType = 38;
					break;
				case "I1":
					nativeType = 3;
					break;
				case "I2":
					nativeType = 5;
					break;
				case "I4":
					nativeType = 7;
					break;
				case "I8":
					nativeType = 9;
					break;
				case "IDispatch":
					nativeType = 26;
					break;
				case "Interface":
					nativeType = 28;
					break;
				case "IUnknown":
					nativeType = 25;
					break;
				case "LPArray":
					nativeType = 42;
					break;
				case "LPStr":
					nativeType = 20;
					break;
				case "LPStruct":
					nativeType = 43;
					break;
				case "LPTStr":
					nativeType = 22;
					break;
				case "LPWStr":
					nativeType = 21;
					break;
				case "R4":
					nativeType = 11;
					break;
				case "R8":
					nativeType = 12;
					break;
				case "SafeArray":
					nativeType = 29;
					break;
				case "Struct":
					nativeType = 27;
					break;
				case "SysInt":
					nativeType = 31;
					break;
				case "SysUInt":
					nativeType = 32;
					break;
				case "TBStr":
					nativeType = 36;
					break;
				case "U1":
					nativeType = 4;
					break;
				case "U2":
					nativeType = 6;
					break;
				case "U4":
					nativeType = 8;
					break;
				case "U8":
					nativeType = 10;
					break;
				case "VariantBool":
					nativeType = 37;
					break;
				case "VBByRefStr":
					nativeType = 34;
					break;
				default:
					throw new NotSupportedException();
				}
			}
			ByteWriter writer = new ByteWriter();
			writer.WriteByte((byte)nativeType);
			switch (nativeType)
			{
			case 29:
			{
				if (FindNamedArgument(attribute.Arguments, "SafeArraySubType") is ILiteralExpression safeArraySubType)
				{
					writer.WriteByte((byte)safeArraySubType.Value);
				}
				break;
			}
			case 30:
			{
				// Both values are written only when SizeConst is given, and ArraySubType defaults
				// to 80 when it is absent.
				if (FindNamedArgument(attribute.Arguments, "SizeConst") is ILiteralExpression arraySizeConst)
				{
					writer.WriteVarInt((int)arraySizeConst.Value);
					int arraySubType = 80;
					if (FindNamedArgument(attribute.Arguments, "ArraySubType") is ILiteralExpression arraySubTypeLiteral)
					{
						arraySubType = (int)arraySubTypeLiteral.Value;
					}
					writer.WriteVarInt(arraySubType);
				}
				break;
			}
			case 23:
			{
				if (FindNamedArgument(attribute.Arguments, "SizeConst") is ILiteralExpression stringSizeConst)
				{
					writer.WriteVarInt((int)stringSizeConst.Value);
				}
				break;
			}
			// SizeConst is written only after a SizeParamIndex, never on its own.
			case 42:
			{
				short elementType = 80;
				if (FindNamedArgument(attribute.Arguments, "ArraySubType") is ILiteralExpression elementTypeLiteral)
				{
					elementType = (short)elementTypeLiteral.Value;
				}
				writer.WriteByte((byte)elementType);
				if (elementType == 44)
				{
					WriteCustomMarshaler(attribute, writer);
				}
				if (FindNamedArgument(attribute.Arguments, "SizeParamIndex") is ILiteralExpression sizeParamIndex)
				{
					writer.WriteVarInt((int)sizeParamIndex.Value);
					if (FindNamedArgument(attribute.Arguments, "SizeConst") is ILiteralExpression pointerSizeConst)
					{
						writer.WriteVarInt((int)pointerSizeConst.Value);
					}
				}
				break;
			}
			case 44:
				throw new NotSupportedException();
			}
			FieldMarshalRow row = default(FieldMarshalRow);
			row.Parent = parent;
			row.NativeType = AddBlob(writer.ToArray());
			AddRow(13, row);
		}

		private void WriteCustomMarshaler(ICustomAttribute attribute, ByteWriter writer)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Appends the signature encoding of a type. A primitive is a single element type, and any
		/// other non-generic reference is 17 (value type) or 18 followed by a compact token. A
		/// generic instance is 21, the generic type, the argument count and each argument; arrays,
		/// by-refs and pointers are a tag followed by the element type. Generic parameters are 19
		/// (owner is a type) or 30 (owner is a method) plus their position, and pinned prefixes the
		/// encoding with 69.
		/// </summary>
		private void WriteType(Reflector.CodeModel.IType type, bool pinned, ByteWriter writer)
		{
			if (pinned)
			{
				writer.WriteVarInt(69);
			}
			if (type is ITypeReference typeReference)
			{
				if (typeReference.GenericType != null)
				{
					writer.WriteVarInt(21);
					WriteType(typeReference.GenericType, pinned, writer);
					writer.WriteVarInt(typeReference.GenericArguments.Count);
					for (int i = 0; i < typeReference.GenericArguments.Count; i++)
					{
						WriteType(typeReference.GenericArguments[i], pinned, writer);
					}
				}
				else
				{
					ElementType elementType = GetElementType(type);
					if (elementType != ElementType.End)
					{
						writer.WriteVarInt((int)elementType);
					}
					else
					{
						// The token is packed as row << 2 with tag 0 for TypeDef, 1 for TypeRef
						// and 2 for TypeSpec, so TypeRef row 5 becomes (5 << 2) | 1 = 21. Any
						// other table throws NotSupportedException.
						int token = GetTypeToken(typeReference);
						int row = token & 0xFFFFFF;
						switch (token >> 24)
						{
						case 1:
							token = ((row << 2) | 1);
							break;
						case 2:
							token = (row << 2);
							break;
						case 27:
							token = ((row << 2) | 2);
							break;
						default:
							throw new NotSupportedException();
						}
						if (typeReference.ValueType)
						{
							writer.WriteVarInt(17);
						}
						else
						{
							writer.WriteVarInt(18);
						}
						writer.WriteVarInt(token);
					}
				}
			}
			else if (type is IArrayType)
			{
				IArrayType arrayType = (IArrayType)type;
				// No dimensions means a single-dimension array, tag 29; otherwise tag 20 with the
				// full shape.
				if (arrayType.Dimensions.Count == 0)
				{
					writer.WriteVarInt(29);
					WriteType(arrayType.ElementType, pinned: false, writer);
				}
				else
				{
					writer.WriteVarInt(20);
					WriteType(arrayType.ElementType, pinned: false, writer);
					IArrayDimensionCollection dimensions = arrayType.Dimensions;
					int rank = dimensions.Count;
					writer.WriteVarInt(rank);
					int sizeCount = 0;
					int lowerBoundCount = 0;
					// A bound of -1 means unspecified. The size list runs up to the last dimension
					// with an upper bound, and the lower-bound list up to the last with a lower
					// bound, so bounds [0..3, 0..unspecified] give 1 size and 2 lower bounds.
					for (int j = 0; j < dimensions.Count; j++)
					{
						if (dimensions[j].UpperBound != -1)
						{
							sizeCount = j + 1;
						}
						if (dimensions[j].LowerBound != -1)
						{
							lowerBoundCount = j + 1;
						}
					}
					writer.WriteVarInt(sizeCount);
					for (int k = 0; k < sizeCount; k++)
					{
						// Without a lower bound the upper bound is written as is; otherwise
						// UpperBound minus LowerBound is written.
						if (dimensions[k].LowerBound == -1)
						{
							writer.WriteVarInt(dimensions[k].UpperBound);
						}
						else
						{
							writer.WriteVarInt(dimensions[k].UpperBound - dimensions[k].LowerBound);
						}
					}
					writer.WriteVarInt(lowerBoundCount);
					for (int l = 0; l < lowerBoundCount; l++)
					{
						writer.WriteVarInt(dimensions[l].LowerBound);
					}
				}
			}
			else if (type is IReferenceType)
			{
				IReferenceType referenceType = (IReferenceType)type;
				writer.WriteVarInt(16);
				WriteType(referenceType.ElementType, pinned: false, writer);
			}
			else if (type is IPointerType)
			{
				IPointerType pointerType = (IPointerType)type;
				writer.WriteVarInt(15);
				WriteType(pointerType.ElementType, pinned: false, writer);
			}
			else if (type is IRequiredModifier)
			{
				writer.WriteVarInt(28);
			}
			else if (type is IOptionalModifier)
			{
				writer.WriteVarInt(28);
			}
			else if (type is IFunctionPointer)
			{
				writer.WriteVarInt(28);
			}
			else
			{
				if (!(type is IGenericArgument genericArgument))
				{
					throw new NotSupportedException();
				}
				if (genericArgument.Owner is ITypeReference)
				{
					writer.WriteVarInt(19);
					writer.WriteVarInt(genericArgument.Position);
				}
				else if (genericArgument.Owner is IMethodReference)
				{
					writer.WriteVarInt(30);
					writer.WriteVarInt(genericArgument.Position);
				}
				else
				{
					throw new NotSupportedException();
				}
			}
		}

		private void WriteGuidIndex(int index, ByteWriter writer)
		{
			if (guidIndexSize == 2)
			{
				writer.WriteUInt16((ushort)index);
			}
			else
			{
				writer.WriteUInt32((uint)index);
			}
		}

		/// <summary>
		/// Writes the row part of a table token, 2 bytes when the table has at most 65535 rows and
		/// 4 otherwise; this agrees with GetTableIndexSize, which Size uses.
		/// </summary>
		private void WriteTableIndex(int token, ByteWriter writer)
		{
			int row = token & 0xFFFFFF;
			int table = token >> 24;
			if (rowCounts[table] <= 65535)
			{
				writer.WriteUInt16((ushort)row);
			}
			else
			{
				writer.WriteUInt32((uint)row);
			}
		}

		/// <summary>
		/// Packs a token as (row &lt;&lt; tag bits) | tag, where the tag is the position of the
		/// token's table in the coded index's table list. With 2 tag bits and the table third in
		/// the list, row 7 becomes (7 &lt;&lt; 2) | 2 = 30. Token 0 is written as a null index of
		/// 0.
		/// </summary>
		private void WriteCodedIndex(int token, int codedIndex, ByteWriter writer)
		{
			if (token != 0)
			{
				int row = token & 0xFFFFFF;
				int table = token >> 24;
				int[] tableIds = CodedIndexBuilder.GetCodedTokenTable(codedIndex);
				int bits = CodedIndexBuilder.GetCodedTokenBits(tableIds.Length);
				int tag = Array.IndexOf(tableIds, table);
				if (codedIndex == -1)
				{
					throw new NotSupportedException();
				}
				token = (tag | (row << bits));
			}
			// The width comes from GetCodedIndexSize, the same cached value Size used, so the
			// table stream length agrees with its header.
			if (GetCodedIndexSize(codedIndex) == 4)
			{
				writer.WriteUInt32((uint)token);
			}
			else
			{
				writer.WriteUInt16((ushort)token);
			}
		}

		/// <summary>
		/// Registers the module's top-level types, which pulls in nested and local dependency
		/// types. Then, walking typeDeclarations in row order, it gives each type's fields,
		/// methods, properties and events consecutive tokens. BuildTypeDefinitions appends rows in
		/// this same order.
		/// </summary>
		private void CollectDeclarations(IModule value)
		{
			foreach (ITypeDeclaration type in value.Types)
			{
				AddTypeDeclaration(type);
			}
			foreach (ITypeDeclaration typeDeclaration in typeDeclarations)
			{
				foreach (IFieldDeclaration field in typeDeclaration.Fields)
				{
					AddFieldDeclaration(field);
				}
				foreach (IMethodDeclaration method in typeDeclaration.Methods)
				{
					AddMethodDeclaration(method);
				}
				foreach (IPropertyDeclaration property in typeDeclaration.Properties)
				{
					AddPropertyDeclaration(property);
				}
				foreach (IEventDeclaration @event in typeDeclaration.Events)
				{
					AddEventDeclaration(@event);
				}
			}
		}

		/// <summary>
		/// Attributes the writer turns into flags or dedicated table rows instead of
		/// CustomAttribute rows; AddCustomAttributes skips them.
		/// </summary>
		private bool IsPseudoAttribute(ICustomAttribute attribute)
		{
			return IsType(attribute.Constructor.DeclaringType, "System.Runtime.CompilerServices", "MethodImplAttribute") || IsType(attribute.Constructor.DeclaringType, "System.Runtime.InteropServices", "PreserveSigAttribute") || IsType(attribute.Constructor.DeclaringType, "System.Runtime.InteropServices", "ComImportAttribute") || IsType(attribute.Constructor.DeclaringType, "System", "SerializableAttribute") || IsType(attribute.Constructor.DeclaringType, "System.Runtime.InteropServices", "StructLayoutAttribute") || IsType(attribute.Constructor.DeclaringType, "System.Runtime.InteropServices", "MarshalAsAttribute") || IsType(attribute.Constructor.DeclaringType, "System.Runtime.InteropServices", "InAttribute") || IsType(attribute.Constructor.DeclaringType, "System.Runtime.InteropServices", "OutAttribute") || IsType(attribute.Constructor.DeclaringType, "System.Runtime.InteropServices", "OptionalAttribute") || IsType(attribute.Constructor.DeclaringType, "System.Runtime.InteropServices", "DllImportAttribute") || IsType(attribute.Constructor.DeclaringType, "System.Runtime.InteropServices", "FieldOffsetAttribute") || IsType(attribute.Constructor.DeclaringType, "System", "NonSerializedAttribute") || IsType(attribute.Constructor.DeclaringType, "System.Reflection", "AssemblyVersionAttribute");
		}

		/// <summary>
		/// Permission attributes: they set a security flag bit (16384 on methods, 262144 on types)
		/// and get no CustomAttribute row.
		/// </summary>
		private bool IsSecurityAttribute(ICustomAttribute attribute)
		{
			return IsType(attribute.Constructor.DeclaringType, "System.Security.Permissions", "PermissionSetAttribute") || IsType(attribute.Constructor.DeclaringType, "System.Security.Permissions", "SecurityPermissionAttribute") || IsType(attribute.Constructor.DeclaringType, "System.Security.Permissions", "ReflectionPermissionAttribute") || IsType(attribute.Constructor.DeclaringType, "System.Security.Permissions", "HostProtectionAttribute") || IsType(attribute.Constructor.DeclaringType, "System.Security.Permissions", "FileIOPermissionAttribute") || IsType(attribute.Constructor.DeclaringType, "System.Security.Permissions", "StrongNameIdentityPermissionAttribute") || IsType(attribute.Constructor.DeclaringType, "System.Security.Permissions", "EnvironmentPermissionAttribute") || IsType(attribute.Constructor.DeclaringType, "System.Security.Permissions", "RegistryPermissionAttribute") || IsType(attribute.Constructor.DeclaringType, "System.Security.Permissions", "PrincipalPermissionAttribute");
		}

		private bool IsSuppressUnmanagedCodeSecurityAttribute(ICustomAttribute attribute)
		{
			return IsType(attribute.Constructor.DeclaringType, "System.Security", "SuppressUnmanagedCodeSecurityAttribute");
		}

		/// <summary>
		/// Builds the Field row. Flag bits are: visibility in the low 3 bits, 16 static, 32
		/// read-only, 64 literal, 512 and 1024 special names, 128 non-serialized, 4096 marshal info
		/// and 8192 P/Invoke. The Constant, FieldRVA and FieldLayout rows created here use the
		/// token CollectDeclarations gave this field.
		/// </summary>
		private void AddField(IFieldDeclaration field)
		{
			FieldRow row = default(FieldRow);
			row.Signature = AddBlob(GetFieldSignature(field));
			row.Name = AddString(field.Name);
			row.Flags = 0;
			row.Flags |= (ushort)((int)field.Visibility & 7);
			if (field.Static)
			{
				row.Flags |= 16;
			}
			if (field.ReadOnly)
			{
				row.Flags |= 32;
			}
			if (field.Literal)
			{
				row.Flags |= 64;
			}
			if (field.SpecialName)
			{
				row.Flags |= 512;
			}
			if (field.RuntimeSpecialName)
			{
				row.Flags |= 1024;
			}
			// A byte[] initializer is data: flag 256 and a FieldRVA row pointing into codeStream.
			// Any other literal gets flag 32768 and a Constant row, and a non-literal initializer
			// throws InvalidCastException at the cast.
			if (field.Initializer != null)
			{
				ILiteralExpression literalExpression = (ILiteralExpression)field.Initializer;
				bool hasData = literalExpression != null && literalExpression.Value != null && literalExpression.Value is byte[];
				row.Flags |= (ushort)(hasData ? 256 : 32768);
				if (hasData)
				{
					FieldRvaRow rvaRow = default(FieldRvaRow);
					rvaRow.Field = GetFieldDefinitionToken(field);
					// The data goes at the current end of codeStream, between method bodies, and
					// is padded to 4 bytes.
					rvaRow.Rva = codeStream.Position;
					AddRow(29, rvaRow);
					codeStream.WriteBytes((byte[])literalExpression.Value);
					while (codeStream.Position % 4 != 0)
					{
						codeStream.WriteByte(0);
					}
				}
				else
				{
					AddConstant(literalExpression, GetFieldDefinitionToken(field));
				}
			}
			foreach (ICustomAttribute attribute in field.Attributes)
			{
				Reflector.CodeModel.IType declaringType = attribute.Constructor.DeclaringType;
				if (IsType(declaringType, "System.Runtime.InteropServices", "MarshalAsAttribute"))
				{
					row.Flags |= 4096;
				}
				if (IsType(declaringType, "System.Runtime.InteropServices", "DllImportAttribute"))
				{
					row.Flags |= 8192;
				}
				if (IsType(declaringType, "System", "NonSerializedAttribute"))
				{
					row.Flags |= 128;
				}
				if (IsType(declaringType, "System.Runtime.InteropServices", "FieldOffsetAttribute"))
				{
					AddFieldLayout(attribute, GetFieldDefinitionToken(field));
				}
			}
			AddRow(4, row);
		}

		/// <summary>
		/// Builds the Method row and advances parameterIndex past the Param rows
		/// BuildCustomAttributesAndMethodBodies will emit for this method: one for return-value
		/// attributes and one per named parameter. Both methods must apply the same rules, or
		/// ParamList would point at another method's parameters.
		/// </summary>
		private void AddMethod(IMethodDeclaration method, ref int parameterIndex)
		{
			MethodRow row = default(MethodRow);
			row.Signature = AddBlob(GetMethodSignature(method));
			row.Name = AddString(method.Name);
			// ParamList is this method's first Param row; when earlier methods used 3 Param rows
			// it is 0x08000004.
			row.ParamList = 134217728 | (parameterIndex + 1);
			row.Flags = 0;
			row.Flags = (ushort)(row.Flags | ((uint)method.Visibility & 0x7Fu));
			if (method.Static)
			{
				row.Flags |= 16;
			}
			if (method.Final)
			{
				row.Flags |= 32;
			}
			if (method.Virtual)
			{
				row.Flags |= 64;
			}
			if (method.HideBySignature)
			{
				row.Flags |= 128;
			}
			if (method.NewSlot)
			{
				row.Flags |= 256;
			}
			if (method.Abstract)
			{
				row.Flags |= 1024;
			}
			if (method.SpecialName)
			{
				row.Flags |= 2048;
			}
			if (method.RuntimeSpecialName)
			{
				row.Flags |= 4096;
			}
			row.ImplFlags = 0;
			foreach (ICustomAttribute attribute in method.Attributes)
			{
				if (IsType(attribute.Constructor.DeclaringType, "System.Runtime.InteropServices", "DllImportAttribute"))
				{
					row.Flags |= 8192;
					ILiteralExpression literalExpression = FindNamedArgument(attribute.Arguments, "PreserveSig") as ILiteralExpression;
					// DllImport implies PreserveSig (128) unless PreserveSig = false is given
					// explicitly.
					ushort preserveSig = (ushort)((literalExpression != null && literalExpression.Value != null && literalExpression.Value.Equals(false)) ? 0 : 128);
					row.ImplFlags |= preserveSig;
				}
				if (IsType(attribute.Constructor.DeclaringType, "System.Runtime.CompilerServices", "MethodImplAttribute"))
				{
					// The code type comes from the MethodCodeType named argument and the options
					// from the first positional argument.
					row.ImplFlags |= (ushort)GetMethodCodeType(attribute);
					row.ImplFlags |= (ushort)GetMethodImplFlags(attribute.Arguments[0]);
				}
				if (IsType(attribute.Constructor.DeclaringType, "System.Runtime.InteropServices", "PreserveSigAttribute"))
				{
					row.ImplFlags |= 128;
				}
				if (IsSecurityAttribute(attribute) || IsSuppressUnmanagedCodeSecurityAttribute(attribute))
				{
					row.Flags |= 16384;
				}
			}
			// Placeholder until the body is written; a method without a body keeps -1 and is
			// written with RVA 0.
			row.Rva = -1;
			if (method.ReturnType.Attributes.Count > 0)
			{
				parameterIndex++;
			}
			foreach (IParameterDeclaration parameter in method.Parameters)
			{
				if (parameter.Name != null && parameter.Name.Length != 0)
				{
					parameterIndex++;
				}
			}
			foreach (IGenericParameter genericArgument in method.GenericArguments)
			{
				// Method generic parameters are owned by this method's MethodDef token.
				AddGenericParameter(genericArgument, GetMethodDefinitionToken(method));
			}
			AddRow(6, row);
		}

		/// <summary>
		/// Adds a Param row, where sequence 0 is the return value and named parameters count from
		/// 1. Only declarations contribute a name, so a return-value row gets string offset 0. Flag
		/// bits are In 1, Out 2, Optional 0x10 and 8192 for marshal info.
		/// </summary>
		private void AddParameter(ICustomAttributeProvider provider, ushort sequence)
		{
			ParameterRow row = default(ParameterRow);
			row.Flags = 0;
			row.Sequence = sequence;
			if (provider is IParameterDeclaration parameterDeclaration)
			{
				row.Name = AddString(parameterDeclaration.Name);
			}
			foreach (ICustomAttribute attribute in provider.Attributes)
			{
				Reflector.CodeModel.IType declaringType = attribute.Constructor.DeclaringType;
				if (IsType(declaringType, "System.Runtime.InteropServices", "InAttribute"))
				{
					row.Flags |= 1;
				}
				if (IsType(declaringType, "System.Runtime.InteropServices", "OutAttribute"))
				{
					row.Flags |= 2;
				}
				if (IsType(declaringType, "System.Runtime.InteropServices", "OptionalAttribute"))
				{
					row.Flags |= 0x10;
				}
				if (IsType(declaringType, "System.Runtime.InteropServices", "MarshalAsAttribute"))
				{
					row.Flags |= 8192;
				}
			}
			AddRow(8, row);
		}

		/// <summary>
		/// Property row with name, signature blob and special-name flags; an initializer becomes a
		/// Constant row whose parent is the property's token.
		/// </summary>
		private void AddProperty(IPropertyDeclaration property)
		{
			PropertyRow row = default(PropertyRow);
			row.Name = AddString(property.Name);
			row.Type = AddBlob(GetPropertySignature(property));
			row.Flags = 0;
			if (property.SpecialName)
			{
				row.Flags |= 512;
			}
			if (property.RuntimeSpecialName)
			{
				row.Flags |= 1024;
			}
			if (property.Initializer != null)
			{
				AddConstant(property.Initializer, GetPropertyDefinitionToken(property));
			}
			AddRow(23, row);
		}

		/// <summary>
		/// Event row; the event type goes through GetTypeToken, which may add a TypeRef or TypeSpec
		/// row.
		/// </summary>
		private void AddEvent(IEventDeclaration @event)
		{
			EventRow row = default(EventRow);
			row.Name = AddString(@event.Name);
			row.EventType = GetTypeToken(@event.EventType);
			row.Flags = 0;
			if (@event.SpecialName)
			{
				row.Flags |= 512;
			}
			if (@event.RuntimeSpecialName)
			{
				row.Flags |= 1024;
			}
			AddRow(20, row);
		}

		/// <summary>
		/// Only literal values can become constants; anything else throws NotSupportedException.
		/// </summary>
		private void AddConstant(IExpression value, int parent)
		{
			ILiteralExpression literalExpression = value as ILiteralExpression;
			if (literalExpression == null)
			{
				throw new NotSupportedException();
			}
			ConstantValue constant = GetConstant(literalExpression);
			ConstantRow row = default(ConstantRow);
			row.Parent = parent;
			row.Type = constant.Type;
			row.Value = AddBlob(constant.Value);
			AddRow(11, row);
		}

		/// <summary>
		/// Runs two passes over typeDeclarations. The first appends TypeDef rows plus their
		/// InterfaceImpl, GenericParam and ClassLayout rows. FieldList and MethodList point at
		/// running 1-based starts, so types with 2 and 3 fields get FieldList rows 1 and 3. The
		/// second pass appends Field, Method, Event and Property rows in the same type order, which
		/// keeps those starts correct.
		/// </summary>
		private void BuildTypeDefinitions()
		{
			int fieldIndex = 0;
			int methodIndex = 0;
			int parameterIndex = 0;
			for (int i = 0; i < typeDeclarations.Count; i++)
			{
				ITypeDeclaration typeDeclaration = (ITypeDeclaration)typeDeclarations[i];
				TypeDefinitionRow row = default(TypeDefinitionRow);
				ITypeReference baseType = typeDeclaration.BaseType;
				// Extends is 0 when the declaration has no base type.
				row.Extends = ((baseType == null) ? 0 : GetTypeToken(baseType));
				ITypeReferenceCollection interfaces = typeDeclaration.Interfaces;
				if (interfaces.Count > 0)
				{
					int typeToken = (int)typeDefinitionTokens[typeDeclaration];
					foreach (ITypeReference item in interfaces)
					{
						InterfaceImplementationRow interfaceRow = default(InterfaceImplementationRow);
						interfaceRow.Class = typeToken;
						interfaceRow.Interface = GetTypeToken(item);
						AddRow(9, interfaceRow);
					}
				}
				string typeNamespace = typeDeclaration.Namespace;
				// Generic declarations take the same arity suffix as TypeRef names, as in
				// Dictionary`2.
				string typeName = ((typeDeclaration.GenericArguments.Count == 0) ? typeDeclaration.Name : (typeDeclaration.Name + "`" + typeDeclaration.GenericArguments.Count.ToString(CultureInfo.InvariantCulture)));
				row.Name = AddString(typeName);
				row.Namespace = AddString(typeNamespace);
				// Makes sure the single Module row exists.
				GetModuleToken(module);
				row.FieldList = 67108864 | (fieldIndex + 1);
				row.MethodList = 100663296 | (methodIndex + 1);
				fieldIndex += typeDeclaration.Fields.Count;
				methodIndex += typeDeclaration.Methods.Count;
				// Type flag bits are: visibility in the low 3 bits, 32 interface, 128 abstract,
				// 256 sealed, 1024 and 2048 special names, 0x100000 before-field-init, 4096 COM
				// import and 8192 serializable. Layout adds 8 or 16 for sequential or explicit,
				// the char set 0x10000 or 0x20000 for Unicode or auto, and security 0x40000.
				row.Flags = (int)typeDeclaration.Visibility & 7;
				// Type generic parameters are added in this first pass and method ones in the
				// second, so every type's GenericParam rows come before any method's.
				foreach (IGenericParameter genericArgument in typeDeclaration.GenericArguments)
				{
					AddGenericParameter(genericArgument, GetTypeDefinitionToken(typeDeclaration));
				}
				if (typeDeclaration.Interface)
				{
					row.Flags |= 32;
				}
				if (typeDeclaration.Abstract)
				{
					row.Flags |= 128;
				}
				if (typeDeclaration.Sealed)
				{
					row.Flags |= 256;
				}
				if (typeDeclaration.SpecialName)
				{
					row.Flags |= 1024;
				}
				if (typeDeclaration.RuntimeSpecialName)
				{
					row.Flags |= 2048;
				}
				if (typeDeclaration.BeforeFieldInit)
				{
					row.Flags |= 1048576;
				}
				foreach (ICustomAttribute attribute in typeDeclaration.Attributes)
				{
					Reflector.CodeModel.IType declaringType = attribute.Constructor.DeclaringType;
					if (IsType(declaringType, "System.Runtime.InteropServices", "ComImportAttribute"))
					{
						row.Flags |= 4096;
					}
					if (IsType(declaringType, "System", "SerializableAttribute"))
					{
						row.Flags |= 8192;
					}
					if (IsType(declaringType, "System.Runtime.InteropServices", "StructLayoutAttribute"))
					{
						// An unlisted LayoutKind or CharSet member name throws
						// NotSupportedException, while Auto layout and Ansi set no bit.
						if (attribute.Arguments[0] is IFieldReferenceExpression layoutKind)
						{
							switch (layoutKind.Field.Name)
							{
							case "Auto":
								break;
							case "Sequential":
								row.Flags |= 8;
								break;
							case "Explicit":
								row.Flags |= 16;
								break;
							default:
								throw new NotSupportedException();
							}
						}
						IFieldReferenceExpression charSet = FindNamedArgument(attribute.Arguments, "CharSet") as IFieldReferenceExpression;
						if (charSet != null)
						{
							switch (charSet.Field.Name)
							{
							case "Ansi":
								break;
							case "Unicode":
								row.Flags |= 65536;
								break;
							case "Auto":
								row.Flags |= 131072;
								break;
							default:
								throw new NotSupportedException();
							}
						}
						uint classSize = 0u;
						if (FindNamedArgument(attribute.Arguments, "Size") is ILiteralExpression sizeLiteral)
						{
							classSize = (uint)sizeLiteral.Value;
						}
						ushort packingSize = 0;
						if (FindNamedArgument(attribute.Arguments, "Pack") is ILiteralExpression packLiteral)
						{
							packingSize = (ushort)packLiteral.Value;
						}
						// A ClassLayout row is added only when Size or Pack is nonzero. Its parent
						// is this type's TypeDef token, built from i because rows follow
						// typeDeclarations order.
						if (classSize != 0 || packingSize != 0)
						{
							ClassLayoutRow layoutRow = default(ClassLayoutRow);
							layoutRow.ClassSize = classSize;
							layoutRow.PackingSize = packingSize;
							layoutRow.Parent = 33554432 | (i + 1);
							AddRow(15, layoutRow);
						}
					}
					if (IsSecurityAttribute(attribute) || IsSuppressUnmanagedCodeSecurityAttribute(attribute))
					{
						row.Flags |= 262144;
					}
				}
				AddRow(2, row);
			}
			// Member rows are appended per type in typeDeclarations order, the order
			// CollectDeclarations numbered them in.
			for (int j = 0; j < typeDeclarations.Count; j++)
			{
				ITypeDeclaration typeDeclaration = (ITypeDeclaration)typeDeclarations[j];
				foreach (IFieldDeclaration field in typeDeclaration.Fields)
				{
					AddField(field);
				}
				foreach (IMethodDeclaration method in typeDeclaration.Methods)
				{
					AddMethod(method, ref parameterIndex);
				}
				foreach (IEventDeclaration @event in typeDeclaration.Events)
				{
					AddEvent(@event);
				}
				foreach (IPropertyDeclaration property in typeDeclaration.Properties)
				{
					AddProperty(property);
				}
			}
		}

		/// <summary>
		/// Adds CustomAttribute rows for the module, the assembly and every declaration, adds Param
		/// rows, and writes method bodies. It walks types in the same order as CollectDeclarations,
		/// so the running counters rebuild each member's token. It must run after
		/// BuildTypeDefinitions, whose Method rows it patches.
		/// </summary>
		private void BuildCustomAttributesAndMethodBodies()
		{
			IList methodRows = tables[6];
			if (module != null)
			{
				// The module's own attributes are parented by the Module token 1.
				AddCustomAttributes(module, 1);
			}
			if (assembly != null)
			{
				// Allocates MemberRef rows for the assembly attribute constructors not yet seen.
				// The informational-version, version and title constructors are handled last, in
				// that order, whatever their place in the attribute list.
				ICustomAttribute[] versionAttributes = new ICustomAttribute[3];
				foreach (ICustomAttribute attribute in assembly.Attributes)
				{
					if (IsType(attribute.Constructor.DeclaringType, "System.Reflection", "AssemblyInformationalVersionAttribute"))
					{
						versionAttributes[0] = attribute;
					}
					else if (IsType(attribute.Constructor.DeclaringType, "System.Reflection", "AssemblyVersionAttribute"))
					{
						versionAttributes[1] = attribute;
					}
					else if (IsType(attribute.Constructor.DeclaringType, "System.Reflection", "AssemblyTitleAttribute"))
					{
						versionAttributes[2] = attribute;
					}
					else
					{
						GetMethodToken(attribute.Constructor);
					}
				}
				foreach (ICustomAttribute attribute in versionAttributes)
				{
					if (attribute != null)
					{
						GetMethodToken(attribute.Constructor);
					}
				}
				// 536870913 is 0x20000001: row 1 of table 32, the single Assembly row.
				AddCustomAttributes(assembly, 536870913);
			}
			int typeIndex = 0;
			int eventIndex = 0;
			int propertyIndex = 0;
			int fieldIndex = 0;
			int methodIndex = 0;
			int parameterIndex = 0;
			foreach (ITypeDeclaration typeDeclaration in typeDeclarations)
			{
				AddCustomAttributes(typeDeclaration, 33554432 | (typeIndex + 1));
				typeIndex++;
				foreach (IEventDeclaration @event in typeDeclaration.Events)
				{
					AddCustomAttributes(@event, 335544320 | (eventIndex + 1));
					eventIndex++;
				}
				foreach (IPropertyDeclaration property in typeDeclaration.Properties)
				{
					AddCustomAttributes(property, 385875968 | (propertyIndex + 1));
					propertyIndex++;
				}
				foreach (IFieldDeclaration field in typeDeclaration.Fields)
				{
					AddCustomAttributes(field, 67108864 | (fieldIndex + 1));
					fieldIndex++;
				}
				foreach (IMethodDeclaration method in typeDeclaration.Methods)
				{
					AddCustomAttributes(method, 100663296 | (methodIndex + 1));
					// A Param row with sequence 0 is written only when the return value has
					// attributes, matching the row AddMethod reserved.
					if (method.ReturnType.Attributes.Count > 0)
					{
						AddParameter(method.ReturnType, 0);
						AddCustomAttributes(method.ReturnType, 134217728 | (parameterIndex + 1));
						parameterIndex++;
					}
					ushort sequence = 1;
					foreach (IParameterDeclaration parameter in method.Parameters)
					{
						// Parameters without a name get no Param row and do not advance the
						// sequence, so sequence numbers count named parameters only.
						if (parameter.Name != null && parameter.Name.Length != 0)
						{
							AddParameter(parameter, sequence);
							AddCustomAttributes(parameter, 134217728 | (parameterIndex + 1));
							parameterIndex++;
							sequence++;
						}
					}
					IMethodBody methodBody = (IMethodBody)method.Body;
					if (methodBody != null)
					{
						// MethodRow is a struct, so the boxed row is copied out, its Rva set to
						// the current end of codeStream, and the copy stored back at the same
						// position.
						MethodRow row = (MethodRow)methodRows[methodIndex];
						row.Rva = codeStream.Position;
						methodRows[methodIndex] = row;
						WriteMethodBody(methodBody);
					}
					methodIndex++;
				}
			}
		}

		/// <summary>
		/// Adds rows for a provider's attributes under the given parent token. MethodImplAttribute
		/// is skipped since AddMethod folds it into ImplFlags; DllImport becomes an ImplMap row,
		/// MarshalAs a FieldMarshal row, and other pseudo and security attributes add nothing.
		/// Every other attribute gets a CustomAttribute row with its value blob.
		/// </summary>
		private void AddCustomAttributes(ICustomAttributeProvider provider, int parent)
		{
			foreach (ICustomAttribute attribute in provider.Attributes)
			{
				if (!IsType(attribute.Constructor.DeclaringType, "System.Runtime.CompilerServices", "MethodImplAttribute"))
				{
					CustomAttributeRow row = default(CustomAttributeRow);
					row.Parent = parent;
					// The constructor token is resolved before the attribute kind is checked, so
					// pseudo and security attributes still allocate a reference for their
					// constructor.
					row.Type = GetMethodToken(attribute.Constructor);
					if (IsType(attribute.Constructor.DeclaringType, "System.Runtime.InteropServices", "DllImportAttribute"))
					{
						// provider must be a member here, since its name is the default import
						// name.
						AddImplementationMap(attribute, ((IMemberReference)provider).Name, parent);
					}
					else if (IsType(attribute.Constructor.DeclaringType, "System.Runtime.InteropServices", "MarshalAsAttribute"))
					{
						AddFieldMarshal(attribute, parent);
					}
					else if (!IsPseudoAttribute(attribute) && !IsSecurityAttribute(attribute))
					{
						byte[] blob = GetCustomAttributeBlob(attribute);
						row.Value = AddBlob(blob);
						AddRow(12, row);
					}
				}
			}
		}

		private void BuildDeclSecurity()
		{
		}

		/// <summary>
		/// One EventMap row per type that has events, pointing at its first event. Events are
		/// numbered in typeDeclarations order, so that start is the running total, and a type
		/// without events adds no row.
		/// </summary>
		private void BuildEventMap()
		{
			int eventIndex = 0;
			foreach (ITypeDeclaration typeDeclaration in typeDeclarations)
			{
				int count = typeDeclaration.Events.Count;
				if (count > 0)
				{
					EventMapRow row = default(EventMapRow);
					row.Parent = (int)typeDefinitionTokens[typeDeclaration];
					row.EventList = 335544320 | (eventIndex + 1);
					AddRow(18, row);
					eventIndex += count;
				}
			}
		}

		/// <summary>
		/// Same scheme as BuildEventMap, applied to properties and PropertyMap rows.
		/// </summary>
		private void BuildPropertyMap()
		{
			int propertyIndex = 0;
			foreach (ITypeDeclaration typeDeclaration in typeDeclarations)
			{
				int count = typeDeclaration.Properties.Count;
				if (count > 0)
				{
					PropertyMapRow row = default(PropertyMapRow);
					row.Parent = (int)typeDefinitionTokens[typeDeclaration];
					row.PropertyList = 385875968 | (propertyIndex + 1);
					AddRow(21, row);
					propertyIndex += count;
				}
			}
		}

		/// <summary>
		/// Adds MethodSemantics rows, walking the event and property lists side by side up to the
		/// longer length. Events give add (8), remove (16) and fire (32) rows; properties give
		/// setter (1) and getter (2) rows. Each accessor must resolve to a method declared in this
		/// module, since its token is unboxed directly from methodDefinitionTokens.
		/// </summary>
		private void BuildMethodSemantics()
		{
			int count = ((propertyDeclarations.Count > eventDeclarations.Count) ? propertyDeclarations.Count : eventDeclarations.Count);
			for (int i = 0; i < count; i++)
			{
				if (i < eventDeclarations.Count)
				{
					IEventDeclaration @event = (IEventDeclaration)eventDeclarations[i];
					IMethodReference addMethod = @event.AddMethod;
					if (addMethod != null)
					{
						MethodSemanticsRow addRow = default(MethodSemanticsRow);
						addRow.Semantics = 8;
						addRow.Method = (int)methodDefinitionTokens[addMethod.Resolve()];
						addRow.Association = (int)eventDefinitionTokens[@event];
						AddRow(24, addRow);
					}
					IMethodReference removeMethod = @event.RemoveMethod;
					if (removeMethod != null)
					{
						MethodSemanticsRow removeRow = default(MethodSemanticsRow);
						removeRow.Semantics = 16;
						removeRow.Method = (int)methodDefinitionTokens[removeMethod.Resolve()];
						removeRow.Association = (int)eventDefinitionTokens[@event];
						AddRow(24, removeRow);
					}
					IMethodReference invokeMethod = @event.InvokeMethod;
					if (invokeMethod != null)
					{
						MethodSemanticsRow invokeRow = default(MethodSemanticsRow);
						invokeRow.Semantics = 32;
						invokeRow.Method = (int)methodDefinitionTokens[invokeMethod.Resolve()];
						invokeRow.Association = (int)eventDefinitionTokens[@event];
						AddRow(24, invokeRow);
					}
				}
				if (i < propertyDeclarations.Count)
				{
					IPropertyDeclaration property = (IPropertyDeclaration)propertyDeclarations[i];
					IMethodReference setMethod = property.SetMethod;
					if (setMethod != null)
					{
						MethodSemanticsRow setRow = default(MethodSemanticsRow);
						setRow.Semantics = 1;
						setRow.Method = (int)methodDefinitionTokens[setMethod.Resolve()];
						setRow.Association = (int)propertyDefinitionTokens[property];
						AddRow(24, setRow);
					}
					IMethodReference getMethod = property.GetMethod;
					if (getMethod != null)
					{
						MethodSemanticsRow getRow = default(MethodSemanticsRow);
						getRow.Semantics = 2;
						getRow.Method = (int)methodDefinitionTokens[getMethod.Resolve()];
						getRow.Association = (int)propertyDefinitionTokens[property];
						AddRow(24, getRow);
					}
				}
			}
		}

		/// <summary>
		/// Adds a MethodImpl row for each explicit override. The row holds the declaring type, the
		/// overriding method's token and the overridden method's token, which may be a MemberRef.
		/// </summary>
		private void BuildMethodImplementations()
		{
			foreach (ITypeDeclaration typeDeclaration in typeDeclarations)
			{
				foreach (IMethodDeclaration method in typeDeclaration.Methods)
				{
					if (method.Overrides.Count <= 0)
					{
						continue;
					}
					int typeToken = GetTypeDefinitionToken(typeDeclaration);
					int methodToken = GetMethodToken(method);
					foreach (IMethodReference @override in method.Overrides)
					{
						MethodImplementationRow row = default(MethodImplementationRow);
						row.Class = typeToken;
						row.MethodBody = methodToken;
						row.MethodDeclaration = GetMethodToken(@override);
						AddRow(25, row);
					}
				}
			}
		}

		/// <summary>
		/// Adds the single Assembly row when this module is the first of its assembly; a public key
		/// sets flag 1, and a null version leaves all four parts 0.
		/// </summary>
		private void BuildAssembly()
		{
			IAssembly assembly = this.assembly;
			if (assembly != null)
			{
				AssemblyRow row = default(AssemblyRow);
				row.HashAlgorithm = (int)assembly.HashAlgorithm;
				row.Name = AddString(assembly.Name);
				if (assembly.Version != null)
				{
					row.MajorVersion = (ushort)assembly.Version.Major;
					row.MinorVersion = (ushort)assembly.Version.Minor;
					row.BuildNumber = (ushort)assembly.Version.Build;
					row.RevisionNumber = (ushort)assembly.Version.Revision;
				}
				row.Culture = AddString(assembly.Culture);
				if (assembly.PublicKey != null && assembly.PublicKey.Length != 0)
				{
					row.PublicKey = AddBlob(assembly.PublicKey);
					row.Flags |= 1;
				}
				AddRow(32, row);
			}
		}

		/// <summary>
		/// Only the first module writes File rows: one per other module (flags 0, no hash) and one
		/// per file resource (flags 1, with hash). File-resource tokens, 0x26000000 | row, are kept
		/// by location for BuildManifestResources.
		/// </summary>
		private void BuildFiles()
		{
			if (module.Assembly == null || module.Assembly.Modules.Count <= 0 || !module.Assembly.Modules[0].Equals(module))
			{
				return;
			}
			for (int i = 1; i < module.Assembly.Modules.Count; i++)
			{
				IModule otherModule = module.Assembly.Modules[i];
				FileRow row = default(FileRow);
				row.Flags = 0;
				row.Name = AddString(otherModule.Name);
				AddRow(38, row);
			}
			foreach (IResource resource in module.Assembly.Resources)
			{
				if (resource is IFileResource fileResource)
				{
					FileRow row = default(FileRow);
					row.Flags = 1;
					row.Name = AddString(fileResource.Location);
					row.HashValue = AddBlob(fileResource.HashValue);
					int index = AddRow(38, row);
					int token = 637534208 | (index + 1);
					fileTokens.Add(fileResource.Location, token);
				}
			}
		}

		private void BuildExportedTypes()
		{
		}

		/// <summary>
		/// Adds one ManifestResource row per assembly resource, written only from the first module.
		/// Public maps to flag 1 and private to 2. Embedded data is copied into resourceData and
		/// the row stores its offset with Implementation 0; a file resource keeps its own offset
		/// and points at its File row.
		/// </summary>
		private void BuildManifestResources()
		{
			if (module.Assembly == null || module.Assembly.Modules.Count <= 0 || !module.Assembly.Modules[0].Equals(module))
			{
				return;
			}
			foreach (IResource resource in module.Assembly.Resources)
			{
				ManifestResourceRow row = default(ManifestResourceRow);
				switch (resource.Visibility)
				{
				case ResourceVisibility.Public:
					row.Flags = 1;
					break;
				case ResourceVisibility.Private:
					row.Flags = 2;
					break;
				}
				row.Name = AddString(resource.Name);
				row.Implementation = 0;
				if (resource is IEmbeddedResource embeddedResource)
				{
					row.Offset = AddResource(embeddedResource.Value);
				}
				if (resource is IFileResource fileResource)
				{
					row.Offset = fileResource.Offset;
					// BuildFiles must already have registered this location; otherwise the null
					// entry fails when unboxed.
					row.Implementation = (int)fileTokens[fileResource.Location];
				}
				AddRow(40, row);
			}
		}

		/// <summary>
		/// A NestedClass row for each type whose owner is another type declaration.
		/// </summary>
		private void BuildNestedClasses()
		{
			for (int i = 0; i < typeDeclarations.Count; i++)
			{
				ITypeDeclaration typeDeclaration = (ITypeDeclaration)typeDeclarations[i];
				if (typeDeclaration.Owner is ITypeDeclaration enclosingType)
				{
					NestedClassRow row = default(NestedClassRow);
					row.EnclosingClass = GetTypeDefinitionToken(enclosingType);
					row.NestedClass = GetTypeDefinitionToken(typeDeclaration);
					AddRow(41, row);
				}
			}
		}

		private void BuildModuleReferences()
		{
		}

		private void BuildStandAloneSignatures()
		{
		}

		/// <summary>
		/// Each Write*Table method emits columns in on-disk order and narrows every value with the
		/// index helpers; Size must add up the same widths.
		/// </summary>
		private void WriteModuleTable(ByteWriter writer)
		{
			foreach (ModuleRow row in tables[0])
			{
				writer.WriteInt16(row.Generation);
				WriteStringIndex(row.Name, writer);
				WriteGuidIndex(row.Mvid, writer);
				WriteGuidIndex(row.EncId, writer);
				WriteGuidIndex(row.EncBaseId, writer);
			}
		}

		private void WriteTypeReferenceTable(ByteWriter writer)
		{
			foreach (TypeReferenceRow row in tables[1])
			{
				WriteCodedIndex(row.ResolutionScope, 68, writer);
				WriteStringIndex(row.Name, writer);
				WriteStringIndex(row.Namespace, writer);
			}
		}

		private void WriteTypeDefinitionTable(ByteWriter writer)
		{
			foreach (TypeDefinitionRow row in tables[2])
			{
				writer.WriteInt32(row.Flags);
				WriteStringIndex(row.Name, writer);
				WriteStringIndex(row.Namespace, writer);
				WriteCodedIndex(row.Extends, 64, writer);
				WriteTableIndex(row.FieldList, writer);
				WriteTableIndex(row.MethodList, writer);
			}
		}

		private void WriteFieldTable(ByteWriter writer)
		{
			foreach (FieldRow row in tables[4])
			{
				writer.WriteUInt16(row.Flags);
				WriteStringIndex(row.Name, writer);
				WriteBlobIndex(row.Signature, writer);
			}
		}

		/// <summary>
		/// The RVA is the body's offset inside codeStream plus codeOffset; methods without a body
		/// (Rva -1) are written with 0.
		/// </summary>
		private void WriteMethodTable(ByteWriter writer, int codeOffset)
		{
			foreach (MethodRow row in tables[6])
			{
				writer.WriteInt32((row.Rva >= 0) ? (row.Rva + codeOffset) : 0);
				writer.WriteUInt16(row.ImplFlags);
				writer.WriteUInt16(row.Flags);
				WriteStringIndex(row.Name, writer);
				WriteBlobIndex(row.Signature, writer);
				WriteTableIndex(row.ParamList, writer);
			}
		}

		private void WriteParameterTable(ByteWriter writer)
		{
			foreach (ParameterRow row in tables[8])
			{
				writer.WriteUInt16(row.Flags);
				writer.WriteUInt16(row.Sequence);
				WriteStringIndex(row.Name, writer);
			}
		}

		private void WriteInterfaceImplementationTable(ByteWriter writer)
		{
			foreach (InterfaceImplementationRow row in tables[9])
			{
				WriteTableIndex(row.Class, writer);
				WriteCodedIndex(row.Interface, 64, writer);
			}
		}

		private void WriteMemberReferenceTable(ByteWriter writer)
		{
			foreach (MemberReferenceRow row in tables[10])
			{
				WriteCodedIndex(row.Class, 71, writer);
				WriteStringIndex(row.Name, writer);
				WriteBlobIndex(row.Signature, writer);
			}
		}

		private void WriteConstantTable(ByteWriter writer)
		{
			foreach (ConstantRow row in tables[11])
			{
				writer.WriteUInt16((ushort)row.Type);
				WriteCodedIndex(row.Parent, 65, writer);
				WriteBlobIndex(row.Value, writer);
			}
		}

		private void WriteCustomAttributeTable(ByteWriter writer)
		{
			// Rows are sorted by parent on a copy, so tables[12] keeps insertion order.
			IList list = tables[12];
			CustomAttributeRow[] rows = new CustomAttributeRow[list.Count];
			list.CopyTo(rows, 0);
			Array.Sort(rows, new CustomAttributeRowComparer());
			foreach (CustomAttributeRow row in rows)
			{
				WriteCodedIndex(row.Parent, 81, writer);
				WriteCodedIndex(row.Type, 66, writer);
				WriteBlobIndex(row.Value, writer);
			}
		}

		private void WriteFieldMarshalTable(ByteWriter writer)
		{
			IList list = tables[13];
			FieldMarshalRow[] rows = new FieldMarshalRow[list.Count];
			list.CopyTo(rows, 0);
			Array.Sort(rows, new FieldMarshalRowComparer());
			foreach (FieldMarshalRow row in rows)
			{
				WriteCodedIndex(row.Parent, 69, writer);
				WriteBlobIndex(row.NativeType, writer);
			}
		}

		private void WriteDeclSecurityTable(ByteWriter writer)
		{
		}

		private void WriteClassLayoutTable(ByteWriter writer)
		{
			foreach (ClassLayoutRow row in tables[15])
			{
				writer.WriteUInt16(row.PackingSize);
				writer.WriteUInt32(row.ClassSize);
				WriteTableIndex(row.Parent, writer);
			}
		}

		private void WriteFieldLayoutTable(ByteWriter writer)
		{
			foreach (FieldLayoutRow row in tables[16])
			{
				writer.WriteInt32(row.Offset);
				WriteTableIndex(row.Field, writer);
			}
		}

		private void WriteStandAloneSignatureTable(ByteWriter writer)
		{
			foreach (StandAloneSignatureRow row in tables[17])
			{
				WriteBlobIndex(row.Signature, writer);
			}
		}

		private void WriteEventMapTable(ByteWriter writer)
		{
			foreach (EventMapRow row in tables[18])
			{
				WriteTableIndex(row.Parent, writer);
				WriteTableIndex(row.EventList, writer);
			}
		}

		private void WriteEventTable(ByteWriter writer)
		{
			foreach (EventRow row in tables[20])
			{
				writer.WriteUInt16(row.Flags);
				WriteStringIndex(row.Name, writer);
				WriteCodedIndex(row.EventType, 64, writer);
			}
		}

		private void WritePropertyMapTable(ByteWriter writer)
		{
			foreach (PropertyMapRow row in tables[21])
			{
				WriteTableIndex(row.Parent, writer);
				WriteTableIndex(row.PropertyList, writer);
			}
		}

		private void WritePropertyTable(ByteWriter writer)
		{
			foreach (PropertyRow row in tables[23])
			{
				writer.WriteUInt16(row.Flags);
				WriteStringIndex(row.Name, writer);
				WriteBlobIndex(row.Type, writer);
			}
		}

		private void WriteMethodSemanticsTable(ByteWriter writer)
		{
			foreach (MethodSemanticsRow row in tables[24])
			{
				writer.WriteUInt16(row.Semantics);
				WriteTableIndex(row.Method, writer);
				WriteCodedIndex(row.Association, 67, writer);
			}
		}

		private void WriteMethodImplementationTable(ByteWriter writer)
		{
			foreach (MethodImplementationRow row in tables[25])
			{
				WriteTableIndex(row.Class, writer);
				WriteCodedIndex(row.MethodBody, 72, writer);
				WriteCodedIndex(row.MethodDeclaration, 72, writer);
			}
		}

		private void WriteModuleReferenceTable(ByteWriter writer)
		{
			foreach (ModuleReferenceRow row in tables[26])
			{
				WriteStringIndex(row.Name, writer);
			}
		}

		private void WriteTypeSpecificationTable(ByteWriter writer)
		{
			foreach (TypeSpecificationRow row in tables[27])
			{
				WriteBlobIndex(row.Signature, writer);
			}
		}

		private void WriteImplementationMapTable(ByteWriter writer)
		{
			foreach (ImplementationMapRow row in tables[28])
			{
				writer.WriteUInt16(row.MappingFlags);
				WriteCodedIndex(row.MemberForwarded, 73, writer);
				WriteStringIndex(row.ImportName, writer);
				WriteTableIndex(row.ImportScope, writer);
			}
		}

		/// <summary>
		/// Field data RVAs are shifted by codeOffset in the same way as method RVAs.
		/// </summary>
		private void WriteFieldRvaTable(ByteWriter writer, int codeOffset)
		{
			foreach (FieldRvaRow row in tables[29])
			{
				writer.WriteInt32((row.Rva >= 0) ? (row.Rva + codeOffset) : 0);
				WriteTableIndex(row.Field, writer);
			}
		}

		private void WriteAssemblyTable(ByteWriter writer)
		{
			foreach (AssemblyRow row in tables[32])
			{
				writer.WriteInt32(row.HashAlgorithm);
				writer.WriteUInt16(row.MajorVersion);
				writer.WriteUInt16(row.MinorVersion);
				writer.WriteUInt16(row.BuildNumber);
				writer.WriteUInt16(row.RevisionNumber);
				writer.WriteInt32(row.Flags);
				WriteBlobIndex(row.PublicKey, writer);
				WriteStringIndex(row.Name, writer);
				WriteStringIndex(row.Culture, writer);
			}
		}

		private void WriteAssemblyReferenceTable(ByteWriter writer)
		{
			foreach (AssemblyReferenceRow row in tables[35])
			{
				writer.WriteUInt16(row.MajorVersion);
				writer.WriteUInt16(row.MinorVersion);
				writer.WriteUInt16(row.BuildNumber);
				writer.WriteUInt16(row.RevisionNumber);
				writer.WriteInt32(row.Flags);
				WriteBlobIndex(row.PublicKeyOrToken, writer);
				WriteStringIndex(row.Name, writer);
				WriteStringIndex(row.Culture, writer);
				WriteBlobIndex(row.HashValue, writer);
			}
		}

		private void WriteFileTable(ByteWriter writer)
		{
			foreach (FileRow row in tables[38])
			{
				writer.WriteInt32(row.Flags);
				WriteStringIndex(row.Name, writer);
				WriteBlobIndex(row.HashValue, writer);
			}
		}

		private void WriteExportedTypeTable(ByteWriter writer)
		{
		}

		private void WriteManifestResourceTable(ByteWriter writer)
		{
			foreach (ManifestResourceRow row in tables[40])
			{
				writer.WriteInt32(row.Offset);
				writer.WriteInt32(row.Flags);
				WriteStringIndex(row.Name, writer);
				WriteCodedIndex(row.Implementation, 80, writer);
			}
		}

		private void WriteNestedClassTable(ByteWriter writer)
		{
			foreach (NestedClassRow row in tables[41])
			{
				WriteTableIndex(row.NestedClass, writer);
				WriteTableIndex(row.EnclosingClass, writer);
			}
		}

		private void WriteGenericParameterTable(ByteWriter writer)
		{
			foreach (GenericParameterRow row in tables[42])
			{
				writer.WriteUInt16(row.Number);
				writer.WriteUInt16(row.Flags);
				WriteCodedIndex(row.Owner, 82, writer);
				WriteStringIndex(row.Name, writer);
			}
		}

		private void WriteMethodSpecificationTable(ByteWriter writer)
		{
			foreach (MethodSpecificationRow row in tables[43])
			{
				WriteCodedIndex(row.Method, 72, writer);
				WriteBlobIndex(row.Instantiation, writer);
			}
		}

		private void WriteGenericParameterConstraintTable(ByteWriter writer)
		{
			foreach (GenericParameterConstraintRow row in tables[44])
			{
				WriteTableIndex(row.Owner, writer);
				WriteCodedIndex(row.Constraint, 64, writer);
			}
		}

		/// <summary>
		/// Writes the stream count, five stream headers, the four heaps and the table stream.
		/// offset is the position of the stream-count field; after the 2-byte count and the headers
		/// it becomes the first heap's offset, and each following stream starts at the
		/// 4-byte-aligned end of the one before. codeOffset is added to method and field-data RVAs.
		/// </summary>
		public void Write(Stream stream, int offset, int codeOffset)
		{
			StreamHeader[] headers = new StreamHeader[5];
			// Stream count as 16 bits, low byte first: 5 gives 05 00.
			stream.WriteByte((byte)(headers.Length & 0xFF));
			stream.WriteByte((byte)((headers.Length & 0xFF00) >> 8));
			offset += 2;
			headers[0] = new StreamHeader("#Strings", GetStringStream().Length);
			headers[1] = new StreamHeader("#US", GetUserStringStream().Length);
			headers[2] = new StreamHeader("#Blob", GetBlobStream().Length);
			headers[3] = new StreamHeader("#GUID", GetGuidStream().Length);
			// The table stream's declared length comes from Size, which must equal the bytes
			// written below.
			headers[4] = new StreamHeader("#~", Size);
			for (int i = 0; i < headers.Length; i++)
			{
				offset += headers[i].Size;
			}
			headers[0].Offset = offset;
			headers[1].Offset = AlignOffset(headers[0].Offset + headers[0].Length);
			headers[2].Offset = AlignOffset(headers[1].Offset + headers[1].Length);
			headers[3].Offset = AlignOffset(headers[2].Offset + headers[2].Length);
			headers[4].Offset = AlignOffset(headers[3].Offset + headers[3].Length);
			for (int j = 0; j < headers.Length; j++)
			{
				headers[j].Write(stream);
			}
			// Heaps follow one another directly; the constructor padded each to 4 bytes, so they
			// land exactly at the aligned offsets in their headers.
			GetStringStream().WriteTo(stream);
			GetUserStringStream().WriteTo(stream);
			GetBlobStream().WriteTo(stream);
			GetGuidStream().WriteTo(stream);
			ByteWriter writer = new ByteWriter();
			// Heap-size bits: 1 for 4-byte string indexes, 2 for GUID and 4 for blob, so a
			// 70000-byte string heap with small GUID and blob heaps gives 1.
			byte heapSizes = (byte)(((stringIndexSize == 4) ? 1 : 0) | ((guidIndexSize == 4) ? 2 : 0) | ((blobIndexSize == 4) ? 4 : 0));
			// Table stream header: 4 reserved zero bytes, major and minor version, heap-size bits,
			// a zero byte, then the present-table and sorted-table masks.
			writer.WriteInt32(0);
			writer.WriteByte((byte)(schemaVersion >> 8));
			writer.WriteByte((byte)(schemaVersion & 0xFF));
			writer.WriteByte(heapSizes);
			writer.WriteByte(0);
			writer.WriteUInt64(validTables);
			writer.WriteUInt64(sortedTables);
			// One 4-byte row count per present table, in table-number order.
			for (int k = 0; k < tables.Length; k++)
			{
				if ((validTables >> k & 1) != 0L)
				{
					writer.WriteInt32(tables[k].Count);
				}
			}
			// Tables follow in table-number order; writers for tables that were never filled emit
			// nothing.
			WriteModuleTable(writer);
			WriteTypeReferenceTable(writer);
			WriteTypeDefinitionTable(writer);
			WriteFieldTable(writer);
			WriteMethodTable(writer, codeOffset);
			WriteParameterTable(writer);
			WriteInterfaceImplementationTable(writer);
			WriteMemberReferenceTable(writer);
			WriteConstantTable(writer);
			WriteCustomAttributeTable(writer);
			WriteFieldMarshalTable(writer);
			WriteDeclSecurityTable(writer);
			WriteClassLayoutTable(writer);
			WriteFieldLayoutTable(writer);
			WriteStandAloneSignatureTable(writer);
			WriteEventMapTable(writer);
			WriteEventTable(writer);
			WritePropertyMapTable(writer);
			WritePropertyTable(writer);
			WriteMethodSemanticsTable(writer);
			WriteMethodImplementationTable(writer);
			WriteModuleReferenceTable(writer);
			WriteTypeSpecificationTable(writer);
			WriteImplementationMapTable(writer);
			WriteFieldRvaTable(writer, codeOffset);
			WriteAssemblyTable(writer);
			WriteAssemblyReferenceTable(writer);
			WriteFileTable(writer);
			WriteExportedTypeTable(writer);
			WriteManifestResourceTable(writer);
			WriteNestedClassTable(writer);
			WriteGenericParameterTable(writer);
			WriteMethodSpecificationTable(writer);
			WriteGenericParameterConstraintTable(writer);
			writer.WriteTo(stream);
		}

		/// <summary>
		/// Byte length of the table stream, computed from the same index widths the writers use. It
		/// starts at 24 header bytes (4 reserved, 4 version and flag bytes, two 8-byte masks) and
		/// adds 4 per present table. It then adds rows times row width for every table, where
		/// tables without rows add 0.
		/// </summary>
		private int Size
		{
			get
			{
				int size = 24;
				for (int i = 0; i < 64; i++)
				{
					if ((validTables >> i & 1) != 0L)
					{
						size += 4;
					}
				}
				// Extra bytes per GenericParam row by schema version: 4 for 1.0, 2 for 1.1 and
				// none for 2.0.
				int genericParameterPadding = 0;
				switch (schemaVersion)
				{
				case 256:
					genericParameterPadding = 4;
					break;
				case 257:
					genericParameterPadding = 2;
					break;
				case 512:
					genericParameterPadding = 0;
					break;
				}
				size += GetTableSize(0, 2 + GetStringIndexSize() + GetGuidIndexSize() + GetGuidIndexSize() + GetGuidIndexSize());
				size += GetTableSize(1, GetCodedIndexSize(68) + GetStringIndexSize() + GetStringIndexSize());
				size += GetTableSize(2, 4 + GetStringIndexSize() + GetStringIndexSize() + GetCodedIndexSize(64) + GetTableIndexSize(4) + GetTableIndexSize(6));
				size += GetTableSize(3, GetTableIndexSize(4));
				// Field rows are 2 flag bytes plus a string and a blob index; with 2-byte indexes
				// that is 6 bytes, so 10 fields add 60.
				size += GetTableSize(4, 2 + GetStringIndexSize() + GetBlobIndexSize());
				size += GetTableSize(5, GetTableIndexSize(6));
				size += GetTableSize(6, 8 + GetStringIndexSize() + GetBlobIndexSize() + GetTableIndexSize(8));
				size += GetTableSize(7, GetTableIndexSize(8));
				size += GetTableSize(8, 4 + GetStringIndexSize());
				size += GetTableSize(9, GetTableIndexSize(2) + GetCodedIndexSize(64));
				size += GetTableSize(10, GetCodedIndexSize(71) + GetStringIndexSize() + GetBlobIndexSize());
				size += GetTableSize(11, 2 + GetCodedIndexSize(65) + GetBlobIndexSize());
				size += GetTableSize(12, GetCodedIndexSize(81) + GetCodedIndexSize(66) + GetBlobIndexSize());
				size += GetTableSize(13, GetCodedIndexSize(69) + GetBlobIndexSize());
				size += GetTableSize(14, 2 + GetCodedIndexSize(70) + GetBlobIndexSize());
				size += GetTableSize(15, 6 + GetTableIndexSize(2));
				size += GetTableSize(16, 4 + GetTableIndexSize(4));
				size += GetTableSize(17, GetBlobIndexSize());
				size += GetTableSize(18, GetTableIndexSize(2) + GetTableIndexSize(20));
				size += GetTableSize(19, GetTableIndexSize(20));
				size += GetTableSize(20, 2 + GetStringIndexSize() + GetCodedIndexSize(64));
				size += GetTableSize(21, GetTableIndexSize(2) + GetTableIndexSize(23));
				size += GetTableSize(22, GetTableIndexSize(23));
				size += GetTableSize(23, 2 + GetStringIndexSize() + GetBlobIndexSize());
				size += GetTableSize(24, 2 + GetTableIndexSize(6) + GetCodedIndexSize(67));
				size += GetTableSize(25, GetTableIndexSize(2) + GetCodedIndexSize(72) + GetCodedIndexSize(72));
				size += GetTableSize(26, GetStringIndexSize());
				size += GetTableSize(27, GetBlobIndexSize());
				size += GetTableSize(28, 2 + GetCodedIndexSize(73) + GetStringIndexSize() + GetTableIndexSize(0));
				size += GetTableSize(29, 4 + GetTableIndexSize(4));
				size += GetTableSize(30, 8);
				size += GetTableSize(31, 4);
				size += GetTableSize(32, 16 + GetBlobIndexSize() + GetStringIndexSize() + GetStringIndexSize());
				size += GetTableSize(33, 4);
				size += GetTableSize(34, 12);
				size += GetTableSize(35, 12 + GetBlobIndexSize() + GetStringIndexSize() + GetStringIndexSize() + GetBlobIndexSize());
				size += GetTableSize(36, 4 + GetTableIndexSize(35));
				size += GetTableSize(37, 12 + GetTableIndexSize(35));
				size += GetTableSize(38, 4 + GetStringIndexSize() + GetBlobIndexSize());
				size += GetTableSize(39, 8 + GetStringIndexSize() + GetStringIndexSize() + GetCodedIndexSize(80));
				size += GetTableSize(40, 8 + GetStringIndexSize() + GetCodedIndexSize(80));
				size += GetTableSize(41, GetTableIndexSize(2) + GetTableIndexSize(2));
				size += GetTableSize(42, 4 + GetCodedIndexSize(82) + GetStringIndexSize() + genericParameterPadding);
				size += GetTableSize(43, GetCodedIndexSize(72) + GetBlobIndexSize());
				return size + GetTableSize(44, GetTableIndexSize(42) + GetCodedIndexSize(64));
			}
		}
	}
}
