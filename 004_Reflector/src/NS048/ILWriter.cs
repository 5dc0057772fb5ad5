/*
 * Turns code-model objects into IL assembler text, writing every token through the formatter given
 * at construction. Declarations nest by calling each other: a namespace writes its visible types,
 * and a type writes its attributes, nested types, fields, methods, properties and events. A shown
 * method body writes .maxstack and .locals, then walks the instructions in order, writing the
 * braces of exception regions at the offsets where they start and end. Opcode names and operand
 * sizes come from a table built once from System.Reflection.Emit.OpCodes and shared by all
 * instances. Indentation lives in the formatter, so every OpenBlock must be matched by a
 * CloseBlock. The insideNamespace flag carries context from WriteNamespace down to
 * WriteTypeDeclaration.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using Reflector;
using Reflector.CodeModel;

namespace Reflector.NS048 {
	/// <summary>
	/// Renders declarations and method bodies as IL assembler text (.assembly, .class, .method
	/// with .maxstack, .locals and one line per instruction, .try blocks) through the formatter
	/// given at construction. Bodies come untranslated from the metadata reader as IMethodBody.
	/// </summary>
	internal class ILWriter:ILanguageWriter {
		/// <summary>
		/// Both arguments are kept for the writer's lifetime, and every method writes to this one
		/// formatter, so an indent opened by one call stays in effect for the next until it is
		/// closed. A null configuration is accepted: Show then treats every option as off.
		/// </summary>
		public ILWriter(IFormatter formatter, ILanguageWriterConfiguration configuration) {
			this.formatter = formatter;
			this.configuration = configuration;
		}

		private readonly IFormatter formatter;
		private readonly ILanguageWriterConfiguration configuration;

		/// <summary>
		/// An option is on only when the configuration maps its name to exactly the string "true".
		/// Any other value, such as "True", or a null configuration gives false, and the namespace,
		/// type and method bodies that depend on it are left out.
		/// </summary>
		private bool Show(string name) {
			return (configuration != null) && (configuration[name] == "true");
		}

		/// <summary>
		/// Most tokens go through here, so each keyword carries its own trailing space. A run of
		/// modifiers such as "public static " then needs no separate spacing logic at the call
		/// sites.
		/// </summary>
		private void WriteKeywordSpace(string keyword) {
			formatter.WriteKeyword(keyword);
			formatter.Write(" ");
		}

		/// <summary>
		/// OpenBlock and CloseBlock must be paired. OpenBlock raises the formatter's indent after
		/// the brace line, and CloseBlock lowers it again, so an unmatched call shifts all later
		/// output.
		/// </summary>
		private void OpenBlock() {
			formatter.Write("{");
			formatter.WriteLine();
			formatter.WriteIndent();
		}

		private void CloseBlock() {
			// The outdent comes before the brace, so "}" lines up with the header that opened the
			// block.
			formatter.WriteOutdent();
			formatter.Write("}");
			formatter.WriteLine();
		}

		#region Opcodes

		/// <summary>
		/// Maps each opcode value, as an int, to its OpCode. It stays null until the first
		/// GetOpCode call fills it, and is then shared by every writer.
		/// </summary>
		private static Hashtable opCodes;

		/// <summary>
		/// The opcodes by their value, as IInstruction.Code holds them: one byte, or 0xFExx for
		/// the two-byte ones. The names and operand kinds come from the framework's table.
		/// </summary>
		internal static OpCode GetOpCode(int code) {
			// The table is built lazily on the first lookup and reused afterwards.
			if (opCodes == null) {
				Hashtable table = new Hashtable();
				foreach (FieldInfo fi in typeof(OpCodes).GetFields(BindingFlags.Public | BindingFlags.Static)) {
					OpCode op = (OpCode) fi.GetValue(null);
					// Two-byte opcodes have a negative short Value, and the ushort cast turns it
					// into the 0xFExx form that IInstruction.Code uses. For example, (short)0xFE01
					// is -511, and its ushort form is 65025, which is 0xFE01.
					table[(int) (ushort) op.Value] = op;
				}
				// The field is assigned only after the local table is filled, so a lookup sees
				// either no table or a complete one.
				opCodes = table;
			}
			object value = opCodes[code];
			// A code missing from the table comes back as nop. Callers that must tell an unknown
			// code from a real nop use IsKnownOpCode instead.
			return (value != null) ? (OpCode) value : OpCodes.Nop;
		}

		private static bool IsKnownOpCode(int code) {
			// This call is made only so the table exists, because opCodes is null until the first
			// GetOpCode call and Contains would then fail.
			GetOpCode(code);
			return opCodes.Contains(code);
		}

		#endregion

		#region Declarations

		/// <summary>
		/// Writes the manifest block in a fixed order: custom attributes, public key, hash
		/// algorithm, version, then locale. Optional lines are skipped when their value is missing
		/// or empty.
		/// </summary>
		public void WriteAssembly(IAssembly value) {
			WriteKeywordSpace(".assembly");
			formatter.WriteDeclaration(value.Name, value);
			formatter.WriteLine();
			OpenBlock();
			WriteCustomAttributes(value.Attributes);
			if (value.PublicKey != null && value.PublicKey.Length > 0) {
				WriteKeywordSpace(".publickey");
				formatter.Write("= (" + Hex(value.PublicKey) + ")");
				formatter.WriteLine();
			}
			WriteKeywordSpace(".hash algorithm");
			// The algorithm id is written as eight lowercase hex digits. For example, 32772
			// becomes "0x00008004".
			formatter.WriteLiteral("0x" + ((int) value.HashAlgorithm).ToString("x8", CultureInfo.InvariantCulture));
			formatter.WriteLine();
			WriteVersion(value.Version);
			if (!string.IsNullOrEmpty(value.Culture)) {
				WriteKeywordSpace(".locale");
				formatter.WriteLiteral("'" + value.Culture + "'");
				formatter.WriteLine();
			}
			CloseBlock();
			// The location is written as a comment after the closing brace, so it is not part of
			// the .assembly block.
			if (value.Location != null) {
				formatter.WriteComment("// Location: " + value.Location);
				formatter.WriteLine();
			}
		}

		public void WriteAssemblyReference(IAssemblyReference value) {
			WriteKeywordSpace(".assembly extern");
			// "retargetable" sits between ".assembly extern" and the name, which is where ilasm
			// expects the flag.
			if (value.Retargetable) {
				WriteKeywordSpace("retargetable");
			}
			formatter.WriteDeclaration(value.Name, value);
			formatter.WriteLine();
			OpenBlock();
			// An empty token array is treated like a missing one, so no ".publickeytoken = ()"
			// line is written.
			if (value.PublicKeyToken != null && value.PublicKeyToken.Length > 0) {
				WriteKeywordSpace(".publickeytoken");
				formatter.Write("= (" + Hex(value.PublicKeyToken) + ")");
				formatter.WriteLine();
			}
			WriteVersion(value.Version);
			if (!string.IsNullOrEmpty(value.Culture)) {
				WriteKeywordSpace(".locale");
				formatter.WriteLiteral("'" + value.Culture + "'");
				formatter.WriteLine();
			}
			CloseBlock();
		}

		private void WriteVersion(Version value) {
			if (value == null) {
				return;
			}
			WriteKeywordSpace(".ver");
			// System.Version reports -1 for an unset build or revision, and Math.Max turns that
			// into 0. For example, new Version(1, 2) is written as "1:2:0:0".
			formatter.WriteLiteral(string.Format(CultureInfo.InvariantCulture, "{0}:{1}:{2}:{3}", value.Major, value.Minor, Math.Max(0, value.Build), Math.Max(0, value.Revision)));
			formatter.WriteLine();
		}

		/// <summary>
		/// Writes uppercase byte pairs separated by single spaces; for example, {0x0A, 0xFF} gives
		/// "0A FF". Callers skip empty arrays, so the result is never empty inside their
		/// parentheses.
		/// </summary>
		private static string Hex(byte[] value) {
			StringBuilder sb = new StringBuilder();
			for (int i = 0; i < value.Length; i++) {
				if (i > 0) {
					sb.Append(' ');
				}
				sb.Append(value[i].ToString("X2", CultureInfo.InvariantCulture));
			}
			return sb.ToString();
		}

		public void WriteModule(IModule value) {
			WriteKeywordSpace(".module");
			formatter.WriteDeclaration(value.Name, value);
			formatter.WriteLine();
			WriteCustomAttributes(value.Attributes);
			// The module's Version value is shown in braces as the MVID, uppercased.
			formatter.WriteComment("// MVID: {" + value.Version.ToString().ToUpperInvariant() + "}");
			formatter.WriteLine();
			if (value.TargetRuntimeVersion != null) {
				formatter.WriteComment("// Target Runtime Version: " + value.TargetRuntimeVersion);
				formatter.WriteLine();
			}
			WriteKeywordSpace(".file alignment");
			formatter.WriteLiteral("0x" + value.FileAlignment.ToString("x8", CultureInfo.InvariantCulture));
			formatter.WriteLine();
			WriteKeywordSpace(".corflags");
			// The .corflags value is 0x00000003 when 32-bit is required, meaning the IL-only bit
			// plus the 32-bit-required bit. Otherwise only the IL-only bit, 0x00000001, is
			// written.
			formatter.WriteLiteral((value.Required32Bit ? "0x00000003" : "0x00000001"));
			formatter.WriteLine();
		}

		public void WriteModuleReference(IModuleReference value) {
			WriteKeywordSpace(".module extern");
			formatter.WriteDeclaration(value.Name, value);
			formatter.WriteLine();
		}

		public void WriteResource(IResource value) {
			WriteKeywordSpace(".mresource");
			// Every visibility other than Public is written as "private".
			WriteKeywordSpace((value.Visibility == ResourceVisibility.Public) ? "public" : "private");
			formatter.WriteDeclaration(value.Name, value);
			formatter.WriteLine();
			OpenBlock();
			// The file and embedded checks are independent. A resource that is neither gets an
			// empty block, and one that implements both interfaces gets both lines.
			IFileResource fr = value as IFileResource;
			if (fr != null) {
				WriteKeywordSpace(".file");
				formatter.Write(fr.Location + " ");
				WriteKeywordSpace("at");
				formatter.WriteLiteral("0x" + fr.Offset.ToString("x8", CultureInfo.InvariantCulture));
				formatter.WriteLine();
			}
			IEmbeddedResource er = value as IEmbeddedResource;
			if ((er != null) && (er.Value != null)) {
				formatter.WriteComment("// " + er.Value.Length.ToString(CultureInfo.InvariantCulture) + " bytes");
				formatter.WriteLine();
			}
			CloseBlock();
		}

		/// <summary>
		/// ".namespace A.B" and, when ShowNamespaceBody is set, its types in a block.
		/// </summary>
		public void WriteNamespace(INamespace value) {
			// A null or empty name marks the global namespace. Its types are written without a
			// .namespace line or an enclosing block.
			bool named = (value.Name != null) && (value.Name.Length > 0);
			if (named) {
				WriteKeywordSpace(".namespace");
				formatter.WriteDeclaration(value.Name, value);
				formatter.WriteLine();
			}
			// The .namespace line is written even when the body option is off; only the types are
			// suppressed.
			if (!Show("ShowNamespaceBody")) {
				return;
			}
			if (named) {
				OpenBlock();
			}
			// While this flag is set, WriteTypeDeclaration writes only the short type name,
			// because the enclosing .namespace already supplies the prefix.
			insideNamespace = named;
			bool first = true;
			// Only visible types are written. The first flag puts one blank line between
			// consecutive types, with none before the first.
			foreach (ITypeDeclaration td in value.Types) {
				if (CppWriter.IsVisible(configuration, td)) {
					if (!first) {
						formatter.WriteLine();
					}
					first = false;
					WriteTypeDeclaration(td);
				}
			}
			// The flag is reset after the loop, so a later direct WriteTypeDeclaration call writes
			// full names again.
			insideNamespace = false;
			if (named) {
				CloseBlock();
			}
		}

		/// <summary>
		/// Set only for the duration of WriteNamespace's loop over a named namespace's types; it is
		/// false at all other times.
		/// </summary>
		private bool insideNamespace;

		/// <summary>
		/// The header ends with the name and generic parameters, followed by indented extends and
		/// implements lines. The body is written only when ShowTypeDeclarationBody is on.
		/// </summary>
		public void WriteTypeDeclaration(ITypeDeclaration value) {
			WriteKeywordSpace(".class");
			// Visibility values not listed here write no visibility keyword.
			switch (value.Visibility) {
				case TypeVisibility.Public:
					WriteKeywordSpace("public");
					break;
				case TypeVisibility.Private:
					WriteKeywordSpace("private");
					break;
				case TypeVisibility.NestedPublic:
					WriteKeywordSpace("nested public");
					break;
				case TypeVisibility.NestedPrivate:
					WriteKeywordSpace("nested private");
					break;
				case TypeVisibility.NestedFamily:
					WriteKeywordSpace("nested family");
					break;
				case TypeVisibility.NestedAssembly:
					WriteKeywordSpace("nested assembly");
					break;
				case TypeVisibility.NestedFamilyAndAssembly:
					WriteKeywordSpace("nested famandassem");
					break;
				case TypeVisibility.NestedFamilyOrAssembly:
					WriteKeywordSpace("nested famorassem");
					break;
			}
			if (value.Interface) {
				WriteKeywordSpace("interface");
			}
			if (value.Abstract) {
				WriteKeywordSpace("abstract");
			}
			// "auto ansi" is written for every type, whatever layout and string format the type
			// declares.
			WriteKeywordSpace("auto");
			WriteKeywordSpace("ansi");
			if (value.Sealed) {
				WriteKeywordSpace("sealed");
			}
			if (value.SpecialName) {
				WriteKeywordSpace("specialname");
			}
			if (value.RuntimeSpecialName) {
				WriteKeywordSpace("rtspecialname");
			}
			if (value.BeforeFieldInit) {
				WriteKeywordSpace("beforefieldinit");
			}
			// A top-level type outside a .namespace block is named in full.
			bool full = !insideNamespace && !(value.Owner is ITypeReference) && !string.IsNullOrEmpty(value.Namespace);
			// For example, type Bar in namespace Foo gives "Foo.Bar" when written on its own,
			// "Bar" inside WriteNamespace, and a nested type always gives just its own name.
			formatter.WriteDeclaration(full ? value.Namespace + "." + value.Name : value.Name, value);
			WriteGenericParameters(value.GenericArguments);
			formatter.WriteLine();
			// The extends and implements lines are indented under the header; the matching outdent
			// follows them.
			formatter.WriteIndent();
			if (value.BaseType != null) {
				WriteKeywordSpace("extends");
				WriteTypeName(value.BaseType);
				formatter.WriteLine();
			}
			if (value.Interfaces.Count > 0) {
				WriteKeywordSpace("implements");
				for (int i = 0; i < value.Interfaces.Count; i++) {
					if (i > 0) {
						formatter.Write(", ");
					}
					WriteTypeName(value.Interfaces[i]);
				}
				formatter.WriteLine();
			}
			formatter.WriteOutdent();
			// With the option off, output stops after the header lines, with no braces.
			if (!Show("ShowTypeDeclarationBody")) {
				return;
			}
			OpenBlock();
			WriteCustomAttributes(value.Attributes);
			// Members are written in a fixed order: attributes, nested types, fields, methods,
			// properties, then events. Nested types, fields and methods are filtered through
			// CppWriter.IsVisible; properties and events are always written.
			foreach (ITypeDeclaration nested in value.NestedTypes) {
				if (CppWriter.IsVisible(configuration, nested)) {
					WriteTypeDeclaration(nested);
					formatter.WriteLine();
				}
			}
			foreach (IFieldDeclaration fd in value.Fields) {
				// Field and method visibility are cast to int for the IsVisible overload that
				// takes a number.
				if (CppWriter.IsVisible(configuration, (int) fd.Visibility)) {
					WriteFieldDeclaration(fd);
				}
			}
			foreach (IMethodDeclaration md in value.Methods) {
				if (CppWriter.IsVisible(configuration, (int) md.Visibility)) {
					formatter.WriteLine();
					WriteMethodDeclaration(md);
				}
			}
			foreach (IPropertyDeclaration pd in value.Properties) {
				formatter.WriteLine();
				WritePropertyDeclaration(pd);
			}
			foreach (IEventDeclaration ed in value.Events) {
				formatter.WriteLine();
				WriteEventDeclaration(ed);
			}
			CloseBlock();
		}

		/// <summary>
		/// The int is read as a MethodVisibility. Field visibilities pass through here the same
		/// way, after an int cast. Any value not listed, Public included, gives "public".
		/// </summary>
		private static string Visibility(int visibility) {
			switch ((MethodVisibility) visibility) {
				case MethodVisibility.PrivateScope: return "privatescope";
				case MethodVisibility.Private: return "private";
				case MethodVisibility.FamilyAndAssembly: return "famandassem";
				case MethodVisibility.Assembly: return "assembly";
				case MethodVisibility.Family: return "family";
				case MethodVisibility.FamilyOrAssembly: return "famorassem";
				default: return "public";
			}
		}

		public void WriteFieldDeclaration(IFieldDeclaration value) {
			// The modifiers follow the field's flags in a fixed order. The type comes next,
			// written through WriteType so it carries "class" or "valuetype" where needed.
			WriteKeywordSpace(".field");
			WriteKeywordSpace(Visibility((int) value.Visibility));
			if (value.Static) {
				WriteKeywordSpace("static");
			}
			if (value.Literal) {
				WriteKeywordSpace("literal");
			}
			if (value.ReadOnly) {
				WriteKeywordSpace("initonly");
			}
			if (value.SpecialName) {
				WriteKeywordSpace("specialname");
			}
			if (value.RuntimeSpecialName) {
				WriteKeywordSpace("rtspecialname");
			}
			WriteType(value.FieldType);
			formatter.Write(" ");
			formatter.WriteDeclaration(value.Name, value);
			ILiteralExpression le = value.Initializer as ILiteralExpression;
			// An initializer is written only for a literal field whose initializer is a literal
			// expression. A static field set in a constructor shows no value here.
			if (value.Literal && (le != null)) {
				formatter.Write(" = ");
				WriteConstant(le.Value);
			}
			formatter.WriteLine();
			// Custom attributes on a field are indented one level under its .field line instead of
			// sitting in a block.
			if (value.Attributes.Count > 0) {
				formatter.WriteIndent();
				WriteCustomAttributes(value.Attributes);
				formatter.WriteOutdent();
			}
		}

		/// <summary>
		/// A field constant as ilasm writes it: int32(5), string('text'), nullref.
		/// </summary>
		private void WriteConstant(object value) {
			// A null constant, such as a null string literal, is written as the bare keyword
			// "nullref".
			if (value == null) {
				formatter.WriteKeyword("nullref");
				return;
			}
			string type;
			switch (Type.GetTypeCode(value.GetType())) {
				case TypeCode.Boolean: type = "bool"; break;
				// A char is converted to its code so it prints as a number; for example, 'A' is
				// written as "char(65)".
				case TypeCode.Char: type = "char"; value = (int) (char) value; break;
				case TypeCode.SByte: type = "int8"; break;
				case TypeCode.Byte: type = "uint8"; break;
				case TypeCode.Int16: type = "int16"; break;
				case TypeCode.UInt16: type = "uint16"; break;
				case TypeCode.Int32: type = "int32"; break;
				case TypeCode.UInt32: type = "uint32"; break;
				case TypeCode.Int64: type = "int64"; break;
				case TypeCode.UInt64: type = "uint64"; break;
				case TypeCode.Single: type = "float32"; break;
				case TypeCode.Double: type = "float64"; break;
				// A string is written in single quotes, with CppWriter.Escape given the single
				// quote as the delimiter to escape.
				case TypeCode.String:
					formatter.WriteKeyword("string");
					formatter.Write("(");
					formatter.WriteLiteral("'" + CppWriter.Escape((string) value, '\'') + "'");
					formatter.Write(")");
					return;
				// Type codes not matched above, such as Decimal or Object, are written by plain
				// ToString without a type keyword.
				default:
					formatter.WriteLiteral(value.ToString());
					return;
			}
			formatter.WriteKeyword(type);
			formatter.Write("(");
			// A bool is written as true or false. Floats and doubles use the round-trip "R"
			// format, and other numbers use the default format; all use the invariant culture. For
			// example, 1.5f gives "float32(1.5)" and -3 gives "int32(-3)".
			formatter.WriteLiteral((value is bool) ? (((bool) value) ? "true" : "false") : ((IFormattable) value).ToString(((value is float) || (value is double)) ? "R" : null, CultureInfo.InvariantCulture));
			formatter.Write(")");
		}

		public void WriteMethodDeclaration(IMethodDeclaration value) {
			if (value == null) {
				throw new ArgumentNullException("value");
			}
			// The modifiers follow the method's flags in a fixed order. The calling convention,
			// return type, name, generic parameters and parameter list come after them, and every
			// header ends in "cil managed".
			WriteKeywordSpace(".method");
			WriteKeywordSpace(Visibility((int) value.Visibility));
			if (value.Final) {
				WriteKeywordSpace("final");
			}
			if (value.HideBySignature) {
				WriteKeywordSpace("hidebysig");
			}
			if (value.NewSlot) {
				WriteKeywordSpace("newslot");
			}
			if (value.SpecialName) {
				WriteKeywordSpace("specialname");
			}
			if (value.RuntimeSpecialName) {
				WriteKeywordSpace("rtspecialname");
			}
			if (value.Abstract) {
				WriteKeywordSpace("abstract");
			}
			if (value.Virtual) {
				WriteKeywordSpace("virtual");
			}
			if (value.Static) {
				WriteKeywordSpace("static");
			}
			WriteCallingConvention(value);
			WriteType(CppWriter.ReturnTypeOf(value.ReturnType));
			formatter.Write(" ");
			formatter.WriteDeclaration(value.Name, value);
			WriteGenericParameters(value.GenericArguments);
			formatter.Write("(");
			for (int i = 0; i < value.Parameters.Count; i++) {
				if (i > 0) {
					formatter.Write(", ");
				}
				IParameterDeclaration pd = value.Parameters[i];
				WriteType(pd.ParameterType);
				// A parameter without a name is written as its type alone.
				if (!string.IsNullOrEmpty(pd.Name)) {
					formatter.Write(" ");
					formatter.WriteDeclaration(pd.Name);
				}
			}
			formatter.Write(") ");
			formatter.WriteKeyword("cil managed");
			formatter.WriteLine();
			// The body is used only when the declaration carries an IMethodBody. Any other body,
			// or none, gives a block without instructions.
			IMethodBody body = value.Body as IMethodBody;
			bool showBody = Show("ShowMethodDeclarationBody");
			// With the body option off, a block is still written when the method has custom
			// attributes, and it then holds only attributes and .override lines. With the option
			// on, a block is always written, and it stays empty apart from those lines when there
			// is no IMethodBody.
			if (!showBody && (value.Attributes.Count == 0)) {
				return;
			}
			OpenBlock();
			WriteCustomAttributes(value.Attributes);
			foreach (IMethodReference overridden in value.Overrides) {
				WriteKeywordSpace(".override");
				WriteMethodReference(overridden);
				formatter.WriteLine();
			}
			if (showBody) {
				// .entrypoint is checked only when bodies are shown, so it always appears inside a
				// full method block.
				if (IsEntryPoint(value)) {
					formatter.WriteKeyword(".entrypoint");
					formatter.WriteLine();
				}
				if (body != null) {
					WriteMethodBody(value, body);
				}
			}
			CloseBlock();
		}

		/// <summary>
		/// The method is the entry point of the assembly of its module (the module owns the
		/// outermost declaring type).
		/// </summary>
		private static bool IsEntryPoint(IMethodDeclaration value) {
			// Nested types are owned by their enclosing type. The loop climbs to the outermost
			// type, whose owner is expected to be the module.
			ITypeReference owner = value.DeclaringType as ITypeReference;
			while ((owner != null) && (owner.Owner is ITypeReference)) {
				owner = (ITypeReference) owner.Owner;
			}
			IModule module = (owner != null) ? owner.Owner as IModule : null;
			IMethodDeclaration entry = ((module != null) && (module.Assembly != null)) ? module.Assembly.EntryPoint : null;
			// A method matches its assembly's entry point by reference, or by a shared nonzero
			// token. Token 0 is excluded so that two tokenless declarations do not count as the
			// same method.
			return (entry != null) && ((entry == value) || ((entry.Token != 0) && (entry.Token == value.Token)));
		}

		private void WriteCallingConvention(IMethodSignature value) {
			// "instance" and "explicit" are written only when their flags are set. The default
			// convention adds no keyword, and only the listed conventions write one.
			if (value.HasThis) {
				WriteKeywordSpace("instance");
			}
			if (value.ExplicitThis) {
				WriteKeywordSpace("explicit");
			}
			switch (value.CallingConvention) {
				case MethodCallingConvention.VariableArguments:
					WriteKeywordSpace("vararg");
					break;
				case MethodCallingConvention.Cdecl:
					WriteKeywordSpace("unmanaged cdecl");
					break;
				case MethodCallingConvention.StandardCall:
					WriteKeywordSpace("unmanaged stdcall");
					break;
				case MethodCallingConvention.ThisCall:
					WriteKeywordSpace("unmanaged thiscall");
					break;
				case MethodCallingConvention.FastCall:
					WriteKeywordSpace("unmanaged fastcall");
					break;
			}
		}

		/// <summary>
		/// An indexer's parameters are written by type only, inside the parentheses after the
		/// property name.
		/// </summary>
		public void WritePropertyDeclaration(IPropertyDeclaration value) {
			WriteKeywordSpace(".property");
			if (value.SpecialName) {
				WriteKeywordSpace("specialname");
			}
			if (value.RuntimeSpecialName) {
				WriteKeywordSpace("rtspecialname");
			}
			if (value.HasThis) {
				WriteKeywordSpace("instance");
			}
			WriteType(value.PropertyType);
			formatter.Write(" ");
			formatter.WriteDeclaration(value.Name, value);
			formatter.Write("(");
			for (int i = 0; i < value.Parameters.Count; i++) {
				if (i > 0) {
					formatter.Write(", ");
				}
				WriteType(value.Parameters[i].ParameterType);
			}
			formatter.Write(")");
			formatter.WriteLine();
			OpenBlock();
			WriteCustomAttributes(value.Attributes);
			// The accessors are written as full method references inside the property block, so
			// each line names its declaring type as well.
			if (value.GetMethod != null) {
				WriteKeywordSpace(".get");
				WriteMethodReference(value.GetMethod);
				formatter.WriteLine();
			}
			if (value.SetMethod != null) {
				WriteKeywordSpace(".set");
				WriteMethodReference(value.SetMethod);
				formatter.WriteLine();
			}
			CloseBlock();
		}

		public void WriteEventDeclaration(IEventDeclaration value) {
			WriteKeywordSpace(".event");
			if (value.SpecialName) {
				WriteKeywordSpace("specialname");
			}
			if (value.RuntimeSpecialName) {
				WriteKeywordSpace("rtspecialname");
			}
			// The event type is written by name without a "class" or "valuetype" keyword, unlike
			// field and property types.
			WriteTypeName(value.EventType);
			formatter.Write(" ");
			formatter.WriteDeclaration(value.Name, value);
			formatter.WriteLine();
			OpenBlock();
			WriteCustomAttributes(value.Attributes);
			if (value.AddMethod != null) {
				WriteKeywordSpace(".addon");
				WriteMethodReference(value.AddMethod);
				formatter.WriteLine();
			}
			if (value.RemoveMethod != null) {
				WriteKeywordSpace(".removeon");
				WriteMethodReference(value.RemoveMethod);
				formatter.WriteLine();
			}
			if (value.InvokeMethod != null) {
				WriteKeywordSpace(".fire");
				WriteMethodReference(value.InvokeMethod);
				formatter.WriteLine();
			}
			CloseBlock();
		}

		/// <summary>
		/// ".custom instance void Type::.ctor(args) = { arguments }": the arguments as the code
		/// model holds them (ilasm's initializer form), named ones as "property type Name =
		/// value".
		/// </summary>
		private void WriteCustomAttributes(ICustomAttributeCollection values) {
			// Each attribute is written on its own line, followed by its arguments in braces when
			// there are any.
			foreach (ICustomAttribute ca in values) {
				WriteKeywordSpace(".custom");
				// An attribute constructor is an instance method, whether or not its reference
				// says so.
				if ((ca.Constructor != null) && !ca.Constructor.HasThis) {
					WriteKeywordSpace("instance");
				}
				// WriteMethodReference writes "instance" itself when HasThis is set, so each
				// .custom line carries the word exactly once.
				WriteMethodReference(ca.Constructor);
				if (ca.Arguments.Count > 0) {
					// The arguments are separated by single spaces inside the braces, for example
					// "= { int32(1) string('x') }".
					formatter.Write(" = { ");
					for (int i = 0; i < ca.Arguments.Count; i++) {
						if (i > 0) {
							formatter.Write(" ");
						}
						WriteAttributeArgument(ca.Arguments[i]);
					}
					formatter.Write(" }");
				}
				formatter.WriteLine();
			}
		}

		private void WriteAttributeArgument(IExpression value) {
			// Constants are written through WriteConstant, so attribute arguments use the same
			// "int32(5)" form as field initializers.
			if (value is ILiteralExpression) {
				WriteConstant(((ILiteralExpression) value).Value);
			} else if (value is IMemberInitializerExpression) {
				IMemberInitializerExpression mie = (IMemberInitializerExpression) value;
				// A named argument starts with "field" when its member is a field reference and
				// "property" otherwise. Its value is then written recursively.
				WriteKeywordSpace((mie.Member is IFieldReference) ? "field" : "property");
				formatter.Write(mie.Member.Name + " = ");
				WriteAttributeArgument(mie.Value);
			} else if (value is ITypeOfExpression) {
				formatter.WriteKeyword("type");
				formatter.Write("(");
				WriteTypeName(((ITypeOfExpression) value).Type);
				formatter.Write(")");
			} else if (value is IFieldReferenceExpression) {
				IFieldReferenceExpression fre = (IFieldReferenceExpression) value;
				// A field reference argument is written as DeclaringType::Name, with the type's
				// full name and no built-in keyword.
				WriteDeclaringType(fre.Field.DeclaringType);
				formatter.Write("::");
				formatter.WriteReference(fre.Field.Name, CppWriter.FieldDescription(fre.Field), fre.Field);
			} else if (value is ICastExpression) {
				// A cast is dropped and only the inner expression is written.
				WriteAttributeArgument(((ICastExpression) value).Expression);
			} else if (value != null) {
				// Any other expression kind falls back to its ToString text.
				formatter.Write(value.ToString());
			}
		}

		public void WriteStatement(IStatement value) {
			// IL output has no statement form: only a comment naming the statement's runtime type
			// is written, or "null".
			formatter.WriteComment("// " + ((value != null) ? value.GetType().Name : "null") + ": IL writes no translated statements");
			formatter.WriteLine();
		}

		public void WriteExpression(IExpression value) {
			formatter.WriteComment("// " + ((value != null) ? value.GetType().Name : "null") + ": IL writes no translated expressions");
			formatter.WriteLine();
		}

		#endregion

		#region Method body

		/// <summary>
		/// One region of the structured exception blocks: a .try, a handler or a filter, with
		/// the IL range it covers and the header written before its "{".
		/// </summary>
		private class Region {
			/// <summary>
			/// Start is the first byte offset of the region. End is the first offset after it, so
			/// the region's block closes at the instruction, or body end, whose offset equals End.
			/// </summary>
			public int Start;
			public int End;
			/// <summary>
			/// Null for a .try region; set for filter and handler regions so a catch header can
			/// name its type.
			/// </summary>
			public IExceptionHandler Handler;
			/// <summary>
			/// The header keyword written before "{". It is empty for a filter's handler body,
			/// which opens with a bare brace right after the filter block.
			/// </summary>
			public string Kind;
		}

		/// <summary>
		/// Writes .maxstack, then .locals when there are any, then every instruction. Region braces
		/// are written before each instruction and once more after the last one.
		/// </summary>
		private void WriteMethodBody(IMethodDeclaration method, IMethodBody body) {
			formatter.WriteKeyword(".maxstack");
			formatter.Write(" " + body.MaxStack.ToString(CultureInfo.InvariantCulture));
			formatter.WriteLine();
			if (body.LocalVariables.Count > 0) {
				WriteKeywordSpace(".locals");
				if (body.InitializeLocalVariables) {
					WriteKeywordSpace("init");
				}
				formatter.Write("(");
				formatter.WriteLine();
				formatter.WriteIndent();
				for (int i = 0; i < body.LocalVariables.Count; i++) {
					IVariableDeclaration vd = body.LocalVariables[i];
					// Each local is written as "[i] type name". For example, two locals give "[0]
					// int32 V_0," and "[1] string s)", where the last line closes the list.
					formatter.Write("[" + i.ToString(CultureInfo.InvariantCulture) + "] ");
					WriteType(vd.VariableType);
					if (vd.Pinned) {
						formatter.Write(" ");
						formatter.WriteKeyword("pinned");
					}
					formatter.Write(" ");
					formatter.WriteDeclaration(LocalName(body, i));
					formatter.Write((i < body.LocalVariables.Count - 1) ? "," : ")");
					formatter.WriteLine();
				}
				formatter.WriteOutdent();
			}

			ArrayList regions = GetRegions(body);
			IInstructionCollection instructions = body.Instructions;
			// This holds the offset just past the last instruction, so regions that end there
			// still close. It stays 0 for an empty body.
			int end = 0;
			for (int i = 0; i < instructions.Count; i++) {
				IInstruction instruction = instructions[i];
				// Boundaries are written before the label, so a "}" or "catch {" line appears
				// ahead of the instruction that starts the new region.
				WriteRegionBoundaries(regions, instruction.Offset);
				WriteInstruction(method, body, instruction);
				end = instruction.Offset + GetSize(instruction);
			}
			// This final call closes regions that end at the end of the code, such as a last
			// finally block. Without it, their braces would be left open.
			WriteRegionBoundaries(regions, end);
		}

		/// <summary>
		/// The exception handlers as nested regions. Handlers that share one protected range
		/// share one .try region.
		/// </summary>
		private static ArrayList GetRegions(IMethodBody body) {
			// Handlers are taken in the order the body lists them. A .try region is added before
			// its handler's region.
			ArrayList regions = new ArrayList();
			foreach (IExceptionHandler eh in body.ExceptionHandlers) {
				bool shared = false;
				foreach (Region r in regions) {
					// Every existing region is checked, so several handlers with the same
					// protected range share one .try block.
					if ((r.Kind == ".try") && (r.Start == eh.TryOffset) && (r.End == eh.TryOffset + eh.TryLength)) {
						shared = true;
					}
				}
				if (!shared) {
					regions.Add(NewRegion(eh.TryOffset, eh.TryOffset + eh.TryLength, null, ".try"));
				}
				if (eh.Type == ExceptionHandlerType.Filter) {
					// A filter region runs from FilterOffset up to HandlerOffset, and the handler
					// follows with no header. For example, FilterOffset 20, HandlerOffset 30 and
					// HandlerLength 8 give "filter {" at 20, "} {" at 30, and "}" at 38.
					regions.Add(NewRegion(eh.FilterOffset, eh.HandlerOffset, eh, "filter"));
					regions.Add(NewRegion(eh.HandlerOffset, eh.HandlerOffset + eh.HandlerLength, eh, ""));
				} else {
					// Any handler type other than Catch or Finally, since Filter is handled above,
					// is written as "fault".
					string kind = (eh.Type == ExceptionHandlerType.Catch) ? "catch" : ((eh.Type == ExceptionHandlerType.Finally) ? "finally" : "fault");
					regions.Add(NewRegion(eh.HandlerOffset, eh.HandlerOffset + eh.HandlerLength, eh, kind));
				}
			}
			return regions;
		}

		private static Region NewRegion(int start, int end, IExceptionHandler handler, string kind) {
			Region r = new Region();
			r.Start = start;
			r.End = end;
			r.Handler = handler;
			r.Kind = kind;
			return r;
		}

		/// <summary>
		/// Closes the regions that end at offset, inner ones first, then opens those that start
		/// there, outer ones first.
		/// </summary>
		private void WriteRegionBoundaries(ArrayList regions, int offset) {
			// All closings are written before all openings. A handler usually starts where its try
			// ends, and its header must follow the try's "}".
			ArrayList closing = new ArrayList();
			ArrayList opening = new ArrayList();
			foreach (Region r in regions) {
				if (r.End == offset) {
					closing.Add(r);
				}
				if (r.Start == offset) {
					opening.Add(r);
				}
			}
			// Inner regions, the smaller ones, close first, and outer regions open first, so
			// braces nest correctly when several regions share an offset.
			closing.Sort(new RegionComparer(false));
			foreach (Region r in closing) {
				CloseBlock();
			}
			opening.Sort(new RegionComparer(true));
			foreach (Region r in opening) {
				// A region with an empty Kind, a filter's handler body, opens with "{" alone.
				if (r.Kind.Length > 0) {
					formatter.WriteKeyword(r.Kind);
					// A catch writes its type after the keyword; a catch region with a null
					// CatchType writes only "catch".
					if ((r.Kind == "catch") && (r.Handler.CatchType != null)) {
						formatter.Write(" ");
						WriteTypeName(r.Handler.CatchType);
					}
					formatter.WriteLine();
				}
				OpenBlock();
			}
		}

		/// <summary>
		/// Orders regions by size in bytes, since an enclosing region is never smaller than one it
		/// contains.
		/// </summary>
		private class RegionComparer:IComparer {
			public RegionComparer(bool outerFirst) {
				this.outerFirst = outerFirst;
			}

			private readonly bool outerFirst;

			public int Compare(object x, object y) {
				Region a = (Region) x;
				Region b = (Region) y;
				// Sizes are compared in reverse, so larger regions come first when outerFirst is
				// set. For example, sizes 20 and 8 sort as 20, 8 for opening and 8, 20 for
				// closing.
				int size = (b.End - b.Start).CompareTo(a.End - a.Start);
				return outerFirst ? size : -size;
			}
		}

		/// <summary>
		/// The size of an instruction in bytes, so the end offset of the last one is known.
		/// </summary>
		private static int GetSize(IInstruction value) {
			// The size is the opcode's own one or two bytes plus its operand. For example, br.s is
			// 1+1 = 2, ldc.i8 is 1+8 = 9, and a switch with 3 targets is 1+4+12 = 17. An unknown
			// code is sized as nop.
			OpCode op = GetOpCode(value.Code);
			int size = op.Size;
			switch (op.OperandType) {
				case OperandType.InlineNone:
					break;
				case OperandType.ShortInlineBrTarget:
				case OperandType.ShortInlineI:
				case OperandType.ShortInlineVar:
					size += 1;
					break;
				case OperandType.InlineVar:
					size += 2;
					break;
				case OperandType.InlineI8:
				case OperandType.InlineR:
					size += 8;
					break;
				case OperandType.InlineSwitch:
					int[] targets = value.Value as int[];
					// The operand holds a 4-byte count followed by one 4-byte offset per target. A
					// missing target array counts as zero targets.
					size += 4 + 4 * ((targets != null) ? targets.Length : 0);
					break;
				default:
					// All remaining operand kinds are 4 bytes, including branch targets, tokens,
					// int32 values, strings and ShortInlineR floats.
					size += 4;
					break;
			}
			return size;
		}

		private static string Label(int offset) {
			// Offsets become four uppercase hex digits, so 26 gives "L_001A". This matches the
			// branch operands written by WriteInstruction.
			return "L_" + offset.ToString("X4", CultureInfo.InvariantCulture);
		}

		private static string LocalName(IMethodBody body, int index) {
			if ((index >= 0) && (index < body.LocalVariables.Count)) {
				string name = body.LocalVariables[index].Name;
				if (!string.IsNullOrEmpty(name)) {
					return name;
				}
			}
			// A local that is unnamed or out of range gets a positional name; index 3 gives "V_3".
			return "V_" + index.ToString(CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// "L_0000: opcode operand". Branch targets are labels, locals and arguments their
		/// names, tokens the types, methods and fields they stand for.
		/// </summary>
		private void WriteInstruction(IMethodDeclaration method, IMethodBody body, IInstruction value) {
			// The label is written before the opcode check, so even an unknown opcode keeps its
			// offset label on its comment line.
			formatter.WriteDeclaration(Label(value.Offset));
			formatter.Write(": ");
			if (!IsKnownOpCode(value.Code)) {
				formatter.WriteComment("// unknown opcode 0x" + value.Code.ToString("x4", CultureInfo.InvariantCulture));
				formatter.WriteLine();
				return;
			}
			OpCode op = GetOpCode(value.Code);
			formatter.WriteKeyword(op.Name);
			object operand = value.Value;
			// The space is written only for opcodes with an operand, so "ret" has no trailing
			// space.
			if (op.OperandType != OperandType.InlineNone) {
				formatter.Write(" ");
			}
			switch (op.OperandType) {
				case OperandType.InlineNone:
					break;
				case OperandType.InlineBrTarget:
				case OperandType.ShortInlineBrTarget:
					// Convert.ToInt32 accepts whichever boxed integer type the operand holds, and
					// the value is written as the target's label.
					formatter.Write(Label(Convert.ToInt32(operand, CultureInfo.InvariantCulture)));
					break;
				case OperandType.InlineSwitch:
					// A switch with no target array is written as "()".
					int[] targets = (operand as int[]) ?? new int[0];
					formatter.Write("(");
					for (int i = 0; i < targets.Length; i++) {
						if (i > 0) {
							formatter.Write(", ");
						}
						formatter.Write(Label(targets[i]));
					}
					formatter.Write(")");
					break;
				case OperandType.InlineVar:
				case OperandType.ShortInlineVar:
					int index = Convert.ToInt32(operand, CultureInfo.InvariantCulture);
					// Opcodes whose name contains "arg" (ldarg, ldarga, starg) take argument
					// numbers; all others with this operand kind take local indexes.
					if (op.Name.IndexOf("arg", StringComparison.Ordinal) >= 0) {
						WriteArgument(method, index);
					} else {
						formatter.Write(LocalName(body, index));
					}
					break;
				case OperandType.InlineString:
					// String operands are written in double quotes, with CppWriter.Escape given
					// the double quote as the delimiter. A null operand gives "".
					formatter.WriteLiteral("\"" + CppWriter.Escape((operand != null) ? operand.ToString() : "", '"') + "\"");
					break;
				case OperandType.InlineI:
				case OperandType.ShortInlineI:
				case OperandType.InlineI8:
				case OperandType.InlineR:
				case OperandType.ShortInlineR:
					// Numeric operands use the invariant culture, with "R" for floats and doubles
					// so the written value parses back to the same number.
					formatter.WriteLiteral((operand is IFormattable) ? ((IFormattable) operand).ToString(((operand is float) || (operand is double)) ? "R" : null, CultureInfo.InvariantCulture) : Convert.ToString(operand, CultureInfo.InvariantCulture));
					break;
				default:
					// The remaining operand kinds are tokens, which arrive already resolved to
					// references.
					WriteOperand(operand);
					break;
			}
			formatter.WriteLine();
		}

		/// <summary>
		/// Argument 0 of an instance method is "this"; the others are named by their parameter.
		/// </summary>
		private void WriteArgument(IMethodDeclaration method, int index) {
			// For example, in an instance method with parameters (int32 x), index 0 gives "this"
			// and index 1 gives "x".
			if (method.HasThis) {
				if (index == 0) {
					formatter.WriteKeyword("this");
					return;
				}
				index--;
			}
			// When no named parameter exists at the shifted index, the shifted number itself is
			// written.
			if ((index < method.Parameters.Count) && !string.IsNullOrEmpty(method.Parameters[index].Name)) {
				formatter.Write(method.Parameters[index].Name);
			} else {
				formatter.Write(index.ToString(CultureInfo.InvariantCulture));
			}
		}

		/// <summary>
		/// A resolved token operand: a method, field, type or call-site signature.
		/// </summary>
		private void WriteOperand(object operand) {
			if (operand is IMethodReference) {
				WriteMethodReference((IMethodReference) operand);
			} else if (operand is IFieldReference) {
				IFieldReference fr = (IFieldReference) operand;
				// A field operand is written as "type Declaring::name", the same shape as in
				// ilasm's ldfld and stfld.
				WriteType(fr.FieldType);
				formatter.Write(" ");
				WriteDeclaringType(fr.DeclaringType);
				formatter.Write("::");
				formatter.WriteReference(fr.Name, CppWriter.FieldDescription(fr), fr);
			} else if (operand is IFunctionPointer) {
				IFunctionPointer fp = (IFunctionPointer) operand;
				// This is a calli signature: unlike a function pointer type, it has no "method"
				// keyword and no "*".
				WriteCallingConvention(fp);
				WriteType(CppWriter.ReturnTypeOf(fp.ReturnType));
				formatter.Write("(");
				for (int i = 0; i < fp.Parameters.Count; i++) {
					if (i > 0) {
						formatter.Write(", ");
					}
					WriteType(fp.Parameters[i].ParameterType);
				}
				formatter.Write(")");
			} else if (operand is IType) {
				WriteTypeName((IType) operand);
			} else if (operand != null) {
				// Any other operand kind falls back to its invariant-culture text; a null operand
				// writes nothing.
				formatter.Write(Convert.ToString(operand, CultureInfo.InvariantCulture));
			}
		}

		/// <summary>
		/// "instance void [asm]Ns.Type::Name(int32)": the signature a call names.
		/// </summary>
		private void WriteMethodReference(IMethodReference value) {
			// A null reference, such as a custom attribute without a constructor, writes nothing.
			if (value == null) {
				return;
			}
			WriteCallingConvention(value);
			WriteType(CppWriter.ReturnTypeOf(value.ReturnType));
			formatter.Write(" ");
			if (value.DeclaringType != null) {
				WriteDeclaringType(value.DeclaringType);
				formatter.Write("::");
			}
			formatter.WriteReference(value.Name, CppWriter.MethodDescription(value), value);
			// Generic arguments are written only for instantiated method references, not for
			// declarations, whose generic parameters are written elsewhere.
			if ((value.GenericArguments != null) && (value.GenericArguments.Count > 0) && !(value is IMethodDeclaration)) {
				formatter.Write("<");
				for (int i = 0; i < value.GenericArguments.Count; i++) {
					if (i > 0) {
						formatter.Write(", ");
					}
					WriteType(value.GenericArguments[i]);
				}
				formatter.Write(">");
			}
			formatter.Write("(");
			for (int i = 0; i < value.Parameters.Count; i++) {
				if (i > 0) {
					formatter.Write(", ");
				}
				WriteType(value.Parameters[i].ParameterType);
			}
			formatter.Write(")");
		}

		#endregion

		#region Types

		/// <summary>
		/// Each row pairs a System type name with its ilasm keyword. BuiltIn scans the rows in
		/// order.
		/// </summary>
		private static readonly string[,] builtIns = new string[,] {
			{ "Void", "void" }, { "Boolean", "bool" }, { "Char", "char" }, { "SByte", "int8" },
			{ "Byte", "uint8" }, { "Int16", "int16" }, { "UInt16", "uint16" }, { "Int32", "int32" },
			{ "UInt32", "uint32" }, { "Int64", "int64" }, { "UInt64", "uint64" }, { "Single", "float32" },
			{ "Double", "float64" }, { "String", "string" }, { "Object", "object" },
			{ "IntPtr", "native int" }, { "UIntPtr", "native unsigned int" }, { "TypedReference", "typedref" }
		};

		private static string BuiltIn(ITypeReference value) {
			// Only top-level, non-generic System types are mapped. For example, System.Int32
			// becomes "int32", while a nested type named Int32 or a generic System type keeps its
			// full name.
			if ((value.Namespace == "System") && !(value.Owner is ITypeReference) && (value.GenericArguments.Count == 0)) {
				for (int i = 0; i < builtIns.GetLength(0); i++) {
					if (builtIns[i, 0] == value.Name) {
						return builtIns[i, 1];
					}
				}
			}
			return null;
		}

		/// <summary>
		/// A type in a signature: keywords for the built-in types, "class" or "valuetype" before
		/// a named type.
		/// </summary>
		private void WriteType(IType value) {
			// Generic arguments are excluded here, so "!0" is never prefixed with "class" or
			// "valuetype".
			ITypeReference tr = value as ITypeReference;
			if ((tr != null) && !(value is IGenericArgument)) {
				string builtIn = BuiltIn(tr);
				if (builtIn != null) {
					formatter.WriteKeyword(builtIn);
					return;
				}
				// A named type that is not built in gets "valuetype" or "class", as signatures
				// require; for example, "class [mscorlib]System.Exception".
				WriteKeywordSpace(tr.ValueType ? "valuetype" : "class");
			}
			WriteTypeName(value);
		}

		/// <summary>
		/// A type as a token names it: [Assembly]Namespace.Outer/Inner`1&lt;args&gt;, !0 and !!0
		/// for generic arguments of types and methods, T[], T*, T&amp;.
		/// </summary>
		private void WriteTypeName(IType value) {
			WriteTypeName(value, true);
		}

		/// <summary>
		/// The type that declares a referenced member keeps its full name: a call to Concat
		/// names [mscorlib]System.String, not string.
		/// </summary>
		private void WriteDeclaringType(IType value) {
			// A generic instance stands as a type signature: "class List`1<int32>".
			ITypeReference tr = value as ITypeReference;
			// The prefix is added only for an instantiated generic reference. An open definition,
			// whose first argument is a generic parameter, or a declaration is named bare.
			if ((tr != null) && !(tr is ITypeDeclaration) && (tr.GenericArguments.Count > 0) && !(tr.GenericArguments[0] is IGenericParameter)) {
				WriteKeywordSpace(tr.ValueType ? "valuetype" : "class");
			}
			// With keywords off, System.String stays "System.String", since the member it declares
			// needs a type name rather than a keyword.
			WriteTypeName(value, false);
		}

		private void WriteTypeName(IType value, bool keywords) {
			// A null type is written as "void"; the same keyword covers both a missing type and a
			// real void.
			if (value == null) {
				formatter.WriteKeyword("void");
				return;
			}
			if (value is IGenericArgument) {
				IGenericArgument ga = (IGenericArgument) value;
				// "!!" marks a method's generic argument and "!" a type's. The parameter's name is
				// used when it has one, else its position, for example "!!0".
				string prefix = (ga.Owner is IMethodReference) ? "!!" : "!";
				IGenericParameter gp = value as IGenericParameter;
				formatter.Write(prefix + ((gp != null && !string.IsNullOrEmpty(gp.Name)) ? gp.Name : ga.Position.ToString(CultureInfo.InvariantCulture)));
			} else if (value is ITypeReference) {
				ITypeReference tr = (ITypeReference) value;
				string builtIn = keywords ? BuiltIn(tr) : null;
				if (builtIn != null) {
					formatter.WriteKeyword(builtIn);
					return;
				}
				ITypeReference owner = tr.Owner as ITypeReference;
				if (owner != null) {
					// The generic arguments of a nested type reference are its own and its
					// owner's together: the owner is written by its name only.
					WriteOwnerName(owner);
					formatter.Write("/");
				} else {
					// A type from another assembly gets "[Name]". A type from another module gets
					// "[.module Name]", and the current module, an IModule, gets no prefix.
					IAssemblyReference ar = tr.Owner as IAssemblyReference;
					IModuleReference mr = tr.Owner as IModuleReference;
					if (ar != null) {
						formatter.Write("[" + ar.Name + "]");
					} else if ((mr != null) && !(mr is IModule)) {
						formatter.Write("[.module " + mr.Name + "]");
					}
					if (!string.IsNullOrEmpty(tr.Namespace)) {
						formatter.Write(tr.Namespace + ".");
					}
				}
				formatter.WriteReference(tr.Name, CppWriter.TypeDescription(tr), tr);
				// Argument lists are written only for instances, for example "List`1<int32>". An
				// open generic type, whose arguments are its own parameters, is written without
				// them.
				if (!(tr is ITypeDeclaration) && (tr.GenericArguments.Count > 0) && !(tr.GenericArguments[0] is IGenericParameter)) {
					formatter.Write("<");
					for (int i = 0; i < tr.GenericArguments.Count; i++) {
						if (i > 0) {
							formatter.Write(", ");
						}
						WriteType(tr.GenericArguments[i]);
					}
					formatter.Write(">");
				}
			} else if (value is IArrayType) {
				IArrayType at = (IArrayType) value;
				WriteType(at.ElementType);
				formatter.Write("[");
				for (int i = 0; i < at.Dimensions.Count; i++) {
					if (i > 0) {
						formatter.Write(",");
					}
					IArrayDimension d = at.Dimensions[i];
					// Bounds are written only when they differ from the default of lower 0 and no
					// upper bound. Two default dimensions give "[,]", lower 1 gives "[1...]", and
					// 0 to 4 gives "[0...4]".
					if ((d.LowerBound != 0) || (d.UpperBound != -1)) {
						formatter.Write(d.LowerBound.ToString(CultureInfo.InvariantCulture) + "...");
						if (d.UpperBound != -1) {
							formatter.Write(d.UpperBound.ToString(CultureInfo.InvariantCulture));
						}
					}
				}
				formatter.Write("]");
			} else if (value is IPointerType) {
				WriteType(((IPointerType) value).ElementType);
				formatter.Write("*");
			} else if (value is IReferenceType) {
				WriteType(((IReferenceType) value).ElementType);
				formatter.Write("&");
			} else if (value is IOptionalModifier) {
				IOptionalModifier om = (IOptionalModifier) value;
				// The modified type comes first, then the modifier keyword and the modifier's type
				// name in parentheses, for example "int32 modopt(...)".
				WriteType(om.ElementType);
				formatter.Write(" ");
				formatter.WriteKeyword("modopt");
				formatter.Write("(");
				WriteTypeName(om.Modifier);
				formatter.Write(")");
			} else if (value is IRequiredModifier) {
				IRequiredModifier rm = (IRequiredModifier) value;
				WriteType(rm.ElementType);
				formatter.Write(" ");
				formatter.WriteKeyword("modreq");
				formatter.Write("(");
				WriteTypeName(rm.Modifier);
				formatter.Write(")");
			} else if (value is IFunctionPointer) {
				IFunctionPointer fp = (IFunctionPointer) value;
				// A function pointer type is written as "method" plus its convention, return type
				// and " *(params)".
				WriteKeywordSpace("method");
				WriteCallingConvention(fp);
				WriteType(CppWriter.ReturnTypeOf(fp.ReturnType));
				formatter.Write(" *(");
				for (int i = 0; i < fp.Parameters.Count; i++) {
					if (i > 0) {
						formatter.Write(", ");
					}
					WriteType(fp.Parameters[i].ParameterType);
				}
				formatter.Write(")");
			} else if (value is IDefaultConstructorConstraint) {
				// The three constraint kinds are written as their ilasm keywords for use in
				// generic parameter lists.
				formatter.WriteKeyword(".ctor");
			} else if (value is IReferenceTypeConstraint) {
				formatter.WriteKeyword("class");
			} else if (value is IValueTypeConstraint) {
				formatter.WriteKeyword("valuetype");
			} else {
				// Any other IType falls back to its ToString text.
				formatter.Write(value.ToString());
			}
		}

		/// <summary>
		/// Writes the owner chain outward-in, with "/" after each level. No generic arguments are
		/// written, since a nested reference carries its owners' arguments itself. For example,
		/// "[asm]Ns.Outer/Middle/".
		/// </summary>
		private void WriteOwnerName(ITypeReference value) {
			ITypeReference owner = value.Owner as ITypeReference;
			if (owner != null) {
				WriteOwnerName(owner);
				formatter.Write("/");
			} else {
				IAssemblyReference ar = value.Owner as IAssemblyReference;
				if (ar != null) {
					formatter.Write("[" + ar.Name + "]");
				}
				if (!string.IsNullOrEmpty(value.Namespace)) {
					formatter.Write(value.Namespace + ".");
				}
			}
			formatter.WriteReference(value.Name, CppWriter.TypeDescription(value), value);
		}

		/// <summary>
		/// "&lt;(class [mscorlib]System.IComparable) T&gt;": generic parameters with their
		/// constraints.
		/// </summary>
		private void WriteGenericParameters(ITypeCollection values) {
			// A null or empty collection writes nothing, not "<>".
			if ((values == null) || (values.Count == 0)) {
				return;
			}
			formatter.Write("<");
			for (int i = 0; i < values.Count; i++) {
				if (i > 0) {
					formatter.Write(", ");
				}
				// An entry that is not a generic parameter, such as an instantiation argument, is
				// written as a plain type.
				IGenericParameter gp = values[i] as IGenericParameter;
				if (gp == null) {
					WriteType(values[i]);
					continue;
				}
				// Covariant parameters get "+" and contravariant ones get "-" before any
				// constraints.
				if (gp.Variance == GenericParameterVariance.Covariant) {
					formatter.Write("+");
				} else if (gp.Variance == GenericParameterVariance.Contravariant) {
					formatter.Write("-");
				}
				// Special constraints are written first as keywords, and type constraints are
				// gathered into one parenthesized list. For example, "<class .ctor (class
				// [mscorlib]System.IComparable) T>".
				ArrayList types = new ArrayList();
				foreach (IType constraint in gp.Constraints) {
					if (constraint is IReferenceTypeConstraint || constraint is IValueTypeConstraint || constraint is IDefaultConstructorConstraint) {
						WriteTypeName(constraint);
						formatter.Write(" ");
					} else {
						types.Add(constraint);
					}
				}
				if (types.Count > 0) {
					formatter.Write("(");
					for (int j = 0; j < types.Count; j++) {
						if (j > 0) {
							formatter.Write(", ");
						}
						WriteType((IType) types[j]);
					}
					formatter.Write(") ");
				}
				formatter.Write(gp.Name);
			}
			formatter.Write(">");
		}

		#endregion
	}
}
