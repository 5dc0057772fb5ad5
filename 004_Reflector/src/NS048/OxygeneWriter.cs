/*
 * Turns code-model objects into Oxygene source text. The public Write* entry points open a
 * writer-delegate span through Scope, then call private WriteDeclaration overloads that emit
 * documentation, attributes and the header. Type declarations go on to their members and nested
 * types. Method bodies flow through WriteBody, WriteStatement and WriteStatementLine, and every
 * expression passes through WriteExpression, whose outer rank decides parentheses. Two pieces of
 * state span calls: typeDepth, raised while a type's members are written so their headers drop the
 * "Type." prefix, and the loops stack, which lets a continue inside a for loop rewritten as a
 * while loop run the increment first.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Text;
using Reflector;
using Reflector.CodeModel;
using Reflector.Common;
using static Reflector.NS048.LanguageWriterHelper;

namespace Reflector.NS048 {
	/// <summary>
	/// Renders the code model as Oxygene (Object Pascal for .NET) through the formatter given at
	/// construction, in the unified class syntax: method bodies stand inside the class. Keywords,
	/// declared names, references, literals and comments go through the matching formatter calls.
	/// Every statement ends with a semicolon and a line break.
	/// </summary>
	internal class OxygeneWriter:ILanguageWriter {
		/// <summary>
		/// The delegate is wrapped only when the configuration implements the delegate interface
		/// and supplies one. Otherwise writerDelegate stays null and every Scope call returns null.
		/// </summary>
		public OxygeneWriter(IFormatter formatter, ILanguageWriterConfiguration configuration) {
			this.formatter = formatter;
			this.configuration = configuration;
			ILanguageWriterDelegateConfiguration delegateConfiguration = configuration as ILanguageWriterDelegateConfiguration;
			if ((delegateConfiguration != null) && (delegateConfiguration.WriterDelegate != null)) {
				this.writerDelegate = new LanguageWriterDelegateWrap(delegateConfiguration.WriterDelegate);
			}
		}

		private readonly IFormatter formatter;
		private readonly ILanguageWriterConfiguration configuration;
		private readonly LanguageWriterDelegateWrap writerDelegate;
		// Depth of type declarations being written: members inside one need no "Type." prefix.
		private int typeDepth;
		// Enclosing loops, innermost last: the increment of a for loop written as a while loop
		// (which a continue must run first), null for other loops.
		private readonly ArrayList loops = new ArrayList();

		/// <summary>
		/// An option counts as set only when its text is "true"; a missing configuration or option
		/// gives the default.
		/// </summary>
		private bool Option(string name, bool defaultValue) {
			// Matching is exact and case-sensitive, so "True" or "1" reads as false. A null
			// configuration answers every option with its default.
			string value = (configuration != null) ? configuration[name] : null;
			return (value == null) ? defaultValue : (value == "true");
		}

		#region Types and names

		private static string PrimitiveName(ITypeReference value) {
			// Types nested in another type and types outside System never map to a Pascal name, so
			// a nested type called Int32 keeps its full path.
			if ((value.Namespace != "System") || (value.Owner is ITypeReference)) {
				return null;
			}
			// System names not listed, such as Decimal or IntPtr, return null, and WriteType
			// writes them as ordinary references.
			switch (value.Name) {
				case "Object": return "Object";
				case "String": return "String";
				case "Boolean": return "Boolean";
				case "Char": return "Char";
				case "Byte": return "Byte";
				case "SByte": return "ShortInt";
				case "Int16": return "SmallInt";
				case "UInt16": return "Word";
				case "Int32": return "Integer";
				case "UInt32": return "Cardinal";
				case "Int64": return "Int64";
				case "UInt64": return "UInt64";
				case "Single": return "Single";
				case "Double": return "Double";
				case "Void": return "Void";
			}
			return null;
		}

		private void WriteType(IType value) {
			ITypeReference typeReference = value as ITypeReference;
			if (typeReference != null) {
				string primitive = PrimitiveName(typeReference);
				if (primitive != null) {
					// The Pascal name is shown, but the full CLR name is passed as the reference
					// target, so navigation still reaches System.Int32 and the like.
					formatter.WriteReference(primitive, NameFormatter.GetFullName(typeReference), typeReference);
					return;
				}
				// A nested reference's argument list begins with its owner's arguments, and skip
				// drops them. With owner arguments [T] and nested arguments [T, U], the nested
				// part writes only <U> after "Outer<T>.".
				int skip = 0;
				ITypeReference owner = typeReference.Owner as ITypeReference;
				if (owner != null) {
					WriteType(owner);
					formatter.Write(".");
					skip = owner.GenericArguments.Count;
				}
				formatter.WriteReference(Clean(typeReference.Name), NameFormatter.GetFullName(typeReference), typeReference);
				WriteGenericArguments(typeReference.GenericArguments, skip);
				return;
			}
			IArrayType arrayType = value as IArrayType;
			if (arrayType != null) {
				formatter.WriteKeyword("array");
				// A rank-n array writes n-1 commas, so a two-dimensional Int32 array becomes
				// "array[,] of Integer". One-dimensional arrays get no brackets.
				if (arrayType.Dimensions.Count > 1) {
					formatter.Write("[" + new string(',', arrayType.Dimensions.Count - 1) + "]");
				}
				formatter.Write(" ");
				formatter.WriteKeyword("of");
				formatter.Write(" ");
				WriteType(arrayType.ElementType);
				return;
			}
			IPointerType pointerType = value as IPointerType;
			if (pointerType != null) {
				formatter.Write("^");
				WriteType(pointerType.ElementType);
				return;
			}
			IReferenceType referenceType = value as IReferenceType;
			// By-reference types are written as their element type; the var or out keyword comes
			// from WriteParameters instead.
			if (referenceType != null) {
				WriteType(referenceType.ElementType);
				return;
			}
			IOptionalModifier optionalModifier = value as IOptionalModifier;
			// Custom modifiers are dropped and only the modified type is written.
			if (optionalModifier != null) {
				WriteType(optionalModifier.ElementType);
				return;
			}
			IRequiredModifier requiredModifier = value as IRequiredModifier;
			if (requiredModifier != null) {
				WriteType(requiredModifier.ElementType);
				return;
			}
			IGenericParameter genericParameter = value as IGenericParameter;
			if (genericParameter != null) {
				formatter.Write(genericParameter.Name);
				return;
			}
			IGenericArgument genericArgument = value as IGenericArgument;
			if (genericArgument != null) {
				// A generic argument stands for a slot in its owner's argument list, and a real
				// type in that slot is written instead. A missing owner, an out-of-range position,
				// or a slot holding this same argument writes a placeholder such as "T0".
				IType resolved = (genericArgument.Owner != null) && (genericArgument.Position < genericArgument.Owner.GenericArguments.Count) ? genericArgument.Owner.GenericArguments[genericArgument.Position] : null;
				if ((resolved != null) && (resolved != value)) {
					WriteType(resolved);
				} else {
					formatter.Write("T" + genericArgument.Position.ToString(CultureInfo.InvariantCulture));
				}
				return;
			}
			if (value is IFunctionPointer) {
				// Function pointers have no Oxygene type form here and are written as IntPtr.
				formatter.WriteReference("IntPtr", "System.IntPtr", null);
				return;
			}
			// Type kinds not handled above fall back to their ToString text, and null writes "?".
			formatter.Write((value != null) ? value.ToString() : "?");
		}

		private void WriteGenericArguments(ITypeCollection arguments, int skip) {
			// A null list, or one no longer than skip, writes nothing, so non-generic types get no
			// angle brackets.
			if ((arguments == null) || (arguments.Count <= skip)) {
				return;
			}
			formatter.Write("<");
			for (int i = skip; i < arguments.Count; i++) {
				if (i != skip) {
					formatter.Write(", ");
				}
				WriteType(arguments[i]);
			}
			formatter.Write(">");
		}

		/// <summary>
		/// Declared generic parameters with their variance, as "&lt;out T&gt;"; the constraints
		/// follow the header in WriteConstraints.
		/// </summary>
		private void WriteGenericParameters(ITypeCollection parameters, int skip) {
			if ((parameters == null) || (parameters.Count <= skip)) {
				return;
			}
			formatter.Write("<");
			for (int i = skip; i < parameters.Count; i++) {
				if (i != skip) {
					formatter.Write(", ");
				}
				// An entry that is not a generic parameter is written as a type, without variance.
				IGenericParameter parameter = parameters[i] as IGenericParameter;
				if (parameter == null) {
					WriteType(parameters[i]);
					continue;
				}
				if (parameter.Variance == GenericParameterVariance.Covariant) {
					formatter.WriteKeyword("out");
					formatter.Write(" ");
				} else if (parameter.Variance == GenericParameterVariance.Contravariant) {
					formatter.WriteKeyword("in");
					formatter.Write(" ");
				}
				formatter.WriteDeclaration(parameter.Name, parameter);
			}
			formatter.Write(">");
		}

		/// <summary>
		/// Writes " where T is class, T has constructor, T is IComparable" for the constrained
		/// parameters.
		/// </summary>
		private void WriteConstraints(ITypeCollection parameters, int skip) {
			// first records whether "where" has been written yet. It appears once, before the
			// first constraint, and later constraints are joined with commas; parameters without
			// constraints add nothing.
			bool first = true;
			for (int i = skip; (parameters != null) && (i < parameters.Count); i++) {
				IGenericParameter parameter = parameters[i] as IGenericParameter;
				if (parameter == null) {
					continue;
				}
				foreach (IType constraint in parameter.Constraints) {
					formatter.Write(first ? " " : ", ");
					if (first) {
						formatter.WriteKeyword("where");
						formatter.Write(" ");
						first = false;
					}
					// Each constraint repeats the parameter name: two constraints on T give "
					// where T is class, T has constructor".
					formatter.Write(parameter.Name + " ");
					if (constraint is IDefaultConstructorConstraint) {
						formatter.WriteKeyword("has constructor");
					} else {
						formatter.WriteKeyword("is");
						formatter.Write(" ");
						if (constraint is IReferenceTypeConstraint) {
							formatter.WriteKeyword("class");
						} else if (constraint is IValueTypeConstraint) {
							// A value-type constraint is spelled with the record keyword, matching
							// how WriteDeclaration names value types.
							formatter.WriteKeyword("record");
						} else {
							WriteType(constraint);
						}
					}
				}
			}
		}

		#endregion

		#region Modifiers, attributes, documentation

		private IDisposable Scope(object value) {
			// Routes through this instance's delegate and returns null when there is none.
			return LanguageWriterHelper.Scope(writerDelegate, value);
		}

		private static string Visibility(MethodVisibility value) {
			// Values not listed fall to private.
			switch (value) {
				case MethodVisibility.Public: return "public";
				case MethodVisibility.Family: return "protected";
				case MethodVisibility.Assembly: return "assembly";
				case MethodVisibility.FamilyOrAssembly: return "assembly or protected";
				case MethodVisibility.FamilyAndAssembly: return "assembly and protected";
				default: return "private";
			}
		}

		private static string Visibility(TypeVisibility value) {
			// Top-level Public and NestedPublic both give public. Values not listed fall to
			// assembly.
			switch (value) {
				case TypeVisibility.Public:
				case TypeVisibility.NestedPublic: return "public";
				case TypeVisibility.NestedPrivate: return "private";
				case TypeVisibility.NestedFamily: return "protected";
				case TypeVisibility.NestedFamilyOrAssembly: return "assembly or protected";
				case TypeVisibility.NestedFamilyAndAssembly: return "assembly and protected";
				default: return "assembly";
			}
		}

		private bool Shows(object value) {
			// Member filtering is handed to NameFormatter with the configured visibility setting,
			// or null when there is no configuration.
			return NameFormatter.IsVisible(value, (configuration != null) ? configuration.Visibility : null);
		}

		private void WriteDocumentation(IDocumentationProvider value) {
			if (!Option("ShowDocumentation", false) || String.IsNullOrEmpty(value.Documentation)) {
				return;
			}
			// Carriage returns are removed before splitting on line feeds. Blank lines are
			// dropped, and each remaining line is trimmed and written as a "///" comment line.
			foreach (string line in value.Documentation.Replace("\r", "").Split('\n')) {
				if (line.Trim().Length > 0) {
					formatter.WriteComment("/// " + line.Trim());
					formatter.WriteLine();
				}
			}
		}

		/// <summary>
		/// Each attribute goes on its own line before the declaration; target is "assembly" or
		/// "module" for those, null otherwise.
		/// </summary>
		private void WriteAttributes(ICustomAttributeProvider value, string target) {
			// Attributes are shown by default; any option text other than "true" hides them.
			if (!Option("ShowCustomAttributes", true)) {
				return;
			}
			foreach (ICustomAttribute attribute in value.Attributes) {
				formatter.Write("[");
				if (target != null) {
					formatter.WriteKeyword(target);
					formatter.Write(": ");
				}
				ITypeReference type = attribute.Constructor.DeclaringType as ITypeReference;
				// The shown name is the constructor's declaring type without its arity suffix.
				// When that type is not a type reference, the constructor's own name is used.
				string name = (type != null) ? Clean(type.Name) : attribute.Constructor.Name;
				// The suffix is trimmed only when something is left: "ObsoleteAttribute" becomes
				// "Obsolete", but a type named just "Attribute" stays whole. 9 is the suffix
				// length.
				if (name.EndsWith("Attribute") && (name.Length > 9)) {
					name = name.Substring(0, name.Length - 9);
				}
				formatter.WriteReference(name, (type != null) ? NameFormatter.GetFullName(type) : name, attribute.Constructor);
				if (attribute.Arguments.Count > 0) {
					formatter.Write("(");
					for (int i = 0; i < attribute.Arguments.Count; i++) {
						if (i != 0) {
							formatter.Write(", ");
						}
						// Arguments are written at rank 0, so none of them gains outer
						// parentheses.
						WriteExpression(attribute.Arguments[i], 0);
					}
					formatter.Write(")");
				}
				formatter.Write("]");
				formatter.WriteLine();
			}
		}

		private static bool HasAttribute(ICustomAttributeProvider value, string name) {
			foreach (ICustomAttribute attribute in value.Attributes) {
				ITypeReference type = attribute.Constructor.DeclaringType as ITypeReference;
				// Matches the simple type name only, suffix included, and ignores the namespace.
				if ((type != null) && (type.Name == name)) {
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// "(a: Integer; var b: Integer; out c: String; params d: array of Object)"; an empty list
		/// writes nothing.
		/// </summary>
		private void WriteParameters(IParameterDeclarationCollection parameters, string open, string close) {
			if (parameters.Count == 0) {
				return;
			}
			formatter.Write(open);
			// Parameters are separated by "; " in Pascal style, not by commas.
			for (int i = 0; i < parameters.Count; i++) {
				if (i != 0) {
					formatter.Write("; ");
				}
				IParameterDeclaration parameter = parameters[i];
				// A params array is checked first. A by-reference parameter is out when it carries
				// OutAttribute and var otherwise.
				if (HasAttribute(parameter, "ParamArrayAttribute")) {
					formatter.WriteKeyword("params");
					formatter.Write(" ");
				} else if (parameter.ParameterType is IReferenceType) {
					formatter.WriteKeyword(HasAttribute(parameter, "OutAttribute") ? "out" : "var");
					formatter.Write(" ");
				}
				formatter.WriteDeclaration(parameter.Name, parameter);
				WriteOfType(parameter.ParameterType);
			}
			formatter.Write(close);
		}

		private void WriteOfType(IType value) {
			formatter.Write(": ");
			WriteType(value);
		}

		private void WriteCommentLine(string text) {
			formatter.WriteComment("// " + text);
			formatter.WriteLine();
		}

		#endregion

		#region ILanguageWriter Members

		public void WriteAssembly(IAssembly value) {
			// Assembly, module and resource headers are written as comment lines, apart from their
			// attributes.
			formatter.WriteComment("// Assembly ");
			formatter.WriteDeclaration(value.Name, value);
			if (value.Version != null) {
				formatter.WriteComment(", Version " + value.Version);
			}
			formatter.WriteLine();
			formatter.WriteLine();
			WriteCommentLine("Location: " + value.Location);
			WriteCommentLine("Name: " + FullName(value));
			WriteCommentLine("Type: " + value.Type);
			// The blank line appears only when there are attributes, even though WriteAttributes
			// may then write nothing when ShowCustomAttributes is off.
			if (value.Attributes.Count > 0) {
				formatter.WriteLine();
				WriteAttributes(value, "assembly");
			}
		}

		public void WriteAssemblyReference(IAssemblyReference value) {
			formatter.WriteComment("// Assembly Reference ");
			formatter.WriteDeclaration(value.Name, value);
			formatter.WriteLine();
			formatter.WriteLine();
			if (value.Version != null) {
				WriteCommentLine("Version: " + value.Version);
			}
			WriteCommentLine("Name: " + FullName(value));
		}

		public void WriteModule(IModule value) {
			formatter.WriteComment("// Module ");
			formatter.WriteDeclaration(value.Name, value);
			formatter.WriteLine();
			formatter.WriteLine();
			WriteCommentLine("Version: " + value.Version);
			WriteCommentLine("Location: " + value.Location);
			if (value.TargetRuntimeVersion != null) {
				WriteCommentLine("Runtime: " + value.TargetRuntimeVersion);
			}
			// An architecture line appears only when PlatForm returns a name for the module.
			string platform = PlatForm.GetPlatForm(value);
			if (platform != null) {
				WriteCommentLine("Architecture: " + platform);
			}
			if (value.Attributes.Count > 0) {
				formatter.WriteLine();
				WriteAttributes(value, "module");
			}
		}

		public void WriteModuleReference(IModuleReference value) {
			formatter.WriteComment("// Module Reference ");
			formatter.WriteDeclaration(value.Name, value);
			formatter.WriteLine();
		}

		public void WriteResource(IResource value) {
			formatter.WriteComment("// " + value.Visibility + " Resource ");
			formatter.WriteDeclaration(value.Name, value);
			formatter.WriteLine();
			IEmbeddedResource embedded = value as IEmbeddedResource;
			// Only embedded resources whose data is loaded report a size, taken from the data's
			// length.
			if ((embedded != null) && (embedded.Value != null)) {
				WriteCommentLine("Size: " + embedded.Value.Length.ToString(CultureInfo.InvariantCulture) + " bytes");
			}
			IFileResource file = value as IFileResource;
			if (file != null) {
				WriteCommentLine("Location: " + file.Location);
			}
		}

		/// <summary>
		/// "namespace Name;", then the uses clause when ShowNamespaceImports is set and the type
		/// section when ShowNamespaceBody is set, closed by "end.".
		/// </summary>
		public void WriteNamespace(INamespace value) {
			formatter.WriteKeyword("namespace");
			// An unnamed namespace writes just "namespace;".
			if (!String.IsNullOrEmpty(value.Name)) {
				formatter.Write(" ");
				formatter.WriteDeclaration(value.Name, value);
			}
			formatter.Write(";");
			formatter.WriteLine();
			if (Option("ShowNamespaceImports", false)) {
				// NamespaceCollector visits the namespace, and the collected names are copied into
				// an ArrayList so they can be sorted into a stable order. Entries are separated by
				// commas, and the last one ends with a semicolon.
				NamespaceCollector collector = new NamespaceCollector();
				collector.VisitNamespace(value);
				ArrayList names = new ArrayList(collector.Namespaces);
				names.Sort();
				if (names.Count > 0) {
					formatter.WriteLine();
					formatter.WriteKeyword("uses");
					formatter.WriteLine();
					formatter.WriteIndent();
					for (int i = 0; i < names.Count; i++) {
						formatter.Write((string) names[i] + ((i == names.Count - 1) ? ";" : ","));
						formatter.WriteLine();
					}
					formatter.WriteOutdent();
				}
			}
			if (Option("ShowNamespaceBody", false)) {
				formatter.WriteLine();
				formatter.WriteKeyword("type");
				formatter.WriteLine();
				formatter.WriteIndent();
				// Types are separated by a blank line. The closing "end." is written only together
				// with the body, so without ShowNamespaceBody the unit has no terminator.
				for (int i = 0; i < value.Types.Count; i++) {
					if (i != 0) {
						formatter.WriteLine();
					}
					WriteTypeDeclaration(value.Types[i]);
				}
				formatter.WriteOutdent();
				formatter.WriteLine();
				formatter.WriteKeyword("end");
				formatter.Write(".");
				formatter.WriteLine();
			}
		}

		/// <summary>
		/// "Name = public sealed class(Base, IFoo)" with the members in visibility sections, closed
		/// by "end;". Nested types follow the type as "nested in" declarations.
		/// </summary>
		public void WriteTypeDeclaration(ITypeDeclaration value) {
			// The span wraps the whole declaration, including the nested types written from inside
			// WriteDeclaration.
			using (Scope(value)) {
				WriteDeclaration(value);
			}
		}

		private void WriteDeclaration(ITypeDeclaration value) {
			WriteDocumentation(value);
			WriteAttributes(value, null);
			ITypeReference owner = value.Owner as ITypeReference;
			// A nested type's generic list repeats its owner's parameters, and skip hides them in
			// the header and the constraints, as WriteType does for references.
			int skip = (owner != null) ? owner.GenericArguments.Count : 0;
			formatter.WriteDeclaration(Clean(value.Name), value);
			WriteGenericParameters(value.GenericArguments, skip);
			formatter.Write(" = ");
			formatter.WriteKeyword(Visibility(value.Visibility));
			formatter.Write(" ");
			// A delegate stops after its visibility: WriteDelegate completes the line with the
			// Invoke signature, and no member body follows.
			if (NameFormatter.IsDelegate(value)) {
				WriteDelegate(value);
				return;
			}
			bool isEnum = TypeDeclarationFilter.IsEnum(value);
			// Interface is checked first, then enum, then record for value types, and anything
			// else is a class. Only a class gets modifiers: abstract plus sealed is written
			// static, as a C# static class is stored.
			string kind = value.Interface ? "interface" : isEnum ? "enum" : IsValueType(value) ? "record" : "class";
			if (kind == "class") {
				if (value.Abstract && value.Sealed) {
					formatter.WriteKeyword("static");
					formatter.Write(" ");
				} else if (value.Abstract || value.Sealed) {
					formatter.WriteKeyword(value.Abstract ? "abstract" : "sealed");
					formatter.Write(" ");
				}
			}
			formatter.WriteKeyword(kind);
			if (isEnum) {
				WriteEnumBody(value);
				return;
			}
			ArrayList ancestors = new ArrayList();
			// A System.Object base is implied and left out, and only classes list a base type. The
			// interfaces follow the base in the same parenthesised list.
			if ((kind == "class") && (value.BaseType != null) && !IsBaseType(value, "Object")) {
				ancestors.Add(value.BaseType);
			}
			ancestors.AddRange(value.Interfaces);
			for (int i = 0; i < ancestors.Count; i++) {
				formatter.Write((i == 0) ? "(" : ", ");
				WriteType((IType) ancestors[i]);
			}
			// Closes the list only when the loop above opened it.
			formatter.Write((ancestors.Count > 0) ? ")" : "");
			if (owner != null) {
				formatter.Write(" ");
				formatter.WriteKeyword("nested in");
				formatter.Write(" ");
				WriteType(owner);
			}
			WriteConstraints(value.GenericArguments, skip);
			formatter.WriteLine();
			// With ShowTypeDeclarationBody off, only the header line is written: no members, no
			// "end;" and no nested types.
			if (!Option("ShowTypeDeclarationBody", true)) {
				return;
			}
			// The increment and decrement must pair around WriteMembers. Nested types written
			// below run at the outer depth and raise it again for their own members.
			typeDepth++;
			WriteMembers(value);
			typeDepth--;
			formatter.WriteKeyword("end");
			formatter.Write(";");
			formatter.WriteLine();
			// Nested types follow the owner's "end;" as separate declarations, and their headers
			// carry "nested in Owner".
			foreach (ITypeDeclaration nested in value.NestedTypes) {
				formatter.WriteLine();
				WriteTypeDeclaration(nested);
			}
		}

		private void WriteEnumBody(ITypeDeclaration value) {
			formatter.Write(" (");
			bool first = true;
			string underlying = null;
			foreach (IFieldDeclaration field in value.Fields) {
				// The value__ field carries the enum's underlying type and is not a member. Only a
				// non-Int32 underlying type is written, e.g. "of Byte".
				if (field.Name == "value__") {
					ITypeReference type = field.FieldType as ITypeReference;
					// PrimitiveName gives the Pascal name; a type outside its table falls back to
					// its bare name.
					underlying = ((type != null) && (type.Name != "Int32")) ? PrimitiveName(type) ?? type.Name : null;
					continue;
				}
				// Other special-name fields are skipped too.
				if (field.SpecialName || field.RuntimeSpecialName) {
					continue;
				}
				// The comma is written before the line break of each later member, so the last
				// member has none. Each member is bracketed by WriteIndent and WriteOutdent.
				formatter.Write(first ? "" : ",");
				formatter.WriteLine();
				formatter.WriteIndent();
				formatter.WriteDeclaration(field.Name, field);
				if (field.Initializer != null) {
					formatter.Write(" = ");
					WriteExpression(field.Initializer, 0);
				}
				formatter.WriteOutdent();
				first = false;
			}
			formatter.Write(")");
			if (underlying != null) {
				formatter.Write(" ");
				formatter.WriteKeyword("of");
				formatter.Write(" " + underlying);
			}
			formatter.Write(";");
			formatter.WriteLine();
		}

		private void WriteDelegate(ITypeDeclaration value) {
			formatter.WriteKeyword("delegate");
			foreach (IMethodDeclaration method in value.Methods) {
				// Only the Invoke method supplies the signature, and a void return gets no ": T".
				if (method.Name == "Invoke") {
					WriteParameters(method.Parameters, "(", ")");
					if (!IsVoid(method.ReturnType.Type)) {
						WriteOfType(method.ReturnType.Type);
					}
				}
			}
			formatter.Write(";");
			formatter.WriteLine();
		}

		/// <summary>
		/// Fields, methods, properties and events in that order; a visibility line starts each run
		/// of members of one visibility. Accessor methods stay, since properties and events name
		/// them.
		/// </summary>
		private void WriteMembers(ITypeDeclaration value) {
			ArrayList members = new ArrayList();
			// Members are gathered kind by kind, so every shown field precedes any method whatever
			// its visibility. Section keywords can repeat: public fields, then private fields,
			// then public methods write three of them.
			foreach (ICollection items in new ICollection[] { value.Fields, value.Methods, value.Properties, value.Events }) {
				foreach (object item in items) {
					if (Shows(item)) {
						members.Add(item);
					}
				}
			}
			string section = null;
			foreach (object member in members) {
				string visibility = MemberVisibility(member);
				// Interface members get no section keywords. section starts as null, so the first
				// member of a class always writes one.
				if (!value.Interface && (visibility != section)) {
					formatter.WriteKeyword(visibility);
					formatter.WriteLine();
					section = visibility;
				}
				// Indent and outdent bracket each member so it sits one level inside its section
				// keyword.
				formatter.WriteIndent();
				if (member is IFieldDeclaration) {
					WriteFieldDeclaration((IFieldDeclaration) member);
				} else if (member is IMethodDeclaration) {
					WriteMethodDeclaration((IMethodDeclaration) member);
				} else if (member is IPropertyDeclaration) {
					WritePropertyDeclaration((IPropertyDeclaration) member);
				} else {
					WriteEventDeclaration((IEventDeclaration) member);
				}
				formatter.WriteOutdent();
			}
		}

		private static string MemberVisibility(object member) {
			if (member is IFieldDeclaration) {
				return Visibility(ToMethodVisibility(((IFieldDeclaration) member).Visibility));
			}
			if (member is IMethodDeclaration) {
				return Visibility(((IMethodDeclaration) member).Visibility);
			}
			// Properties and events take their visibility from their accessors through
			// NameFormatter.
			return Visibility(NameFormatter.GetAccessorVisibility(member));
		}

		private static string OperatorName(string name) {
			switch (name) {
				case "op_Addition": return "Add";
				case "op_Subtraction": return "Subtract";
				case "op_Multiply": return "Multiply";
				case "op_Division": return "Divide";
				case "op_Modulus": return "Modulus";
				case "op_Equality": return "Equal";
				case "op_Inequality": return "NotEqual";
				case "op_LessThan": return "Less";
				case "op_LessThanOrEqual": return "LessOrEqual";
				case "op_GreaterThan": return "Greater";
				case "op_GreaterThanOrEqual": return "GreaterOrEqual";
				case "op_UnaryNegation": return "Minus";
				case "op_UnaryPlus": return "Plus";
				case "op_LogicalNot": return "Not";
				case "op_OnesComplement": return "BitwiseNot";
			}
			// Other operator methods keep their name without "op_", so "op_Implicit" gives
			// "Implicit". A special-name method that is not an operator, such as "get_Name",
			// returns null and is written as a plain method.
			return name.StartsWith("op_") ? name.Substring(3) : null;
		}

		/// <summary>
		/// "class method Name&lt;T&gt;(a: Integer): Integer; virtual;" followed, when
		/// ShowMethodDeclarationBody is set and the body is translated, by its begin..end block.
		/// Outside a type declaration the name carries its type: "method Counter.Add".
		/// </summary>
		public void WriteMethodDeclaration(IMethodDeclaration value) {
			using (Scope(value)) {
				WriteDeclaration(value);
			}
		}

		private void WriteDeclaration(IMethodDeclaration value) {
			WriteDocumentation(value);
			WriteAttributes(value, null);
			bool inInterface = InInterface(value);
			// Instance and static constructors both use the constructor keyword, and their name is
			// never written.
			bool constructor = (value.Name == ".ctor") || (value.Name == ".cctor");
			string op = (value.SpecialName && !constructor) ? OperatorName(value.Name) : null;
			// Static methods and static constructors get "class", and so does every operator
			// method.
			if (value.Static || (op != null)) {
				formatter.WriteKeyword("class");
				formatter.Write(" ");
			}
			formatter.WriteKeyword(constructor ? "constructor" : (op != null) ? "operator" : "method");
			ITypeReference type = value.DeclaringType as ITypeReference;
			// At top level the declaring type qualifies the name, as in "method Counter.Add". A
			// constructor writes the type with no dot, as in "constructor Counter".
			if ((typeDepth == 0) && (type != null)) {
				formatter.Write(" ");
				WriteType(type);
				if (!constructor) {
					formatter.Write(".");
				}
			} else if (!constructor) {
				formatter.Write(" ");
			}
			if (!constructor) {
				formatter.WriteDeclaration((op != null) ? op : value.Name, value);
				WriteGenericParameters(value.GenericArguments, 0);
			}
			WriteParameters(value.Parameters, "(", ")");
			if (!IsVoid(value.ReturnType.Type)) {
				WriteOfType(value.ReturnType.Type);
			}
			WriteConstraints(value.GenericArguments, 0);
			formatter.Write(";");
			// Interface members get no directives. Abstract comes first. A non-final new virtual
			// slot writes virtual, and a virtual that reuses a slot writes override, plus final
			// when sealed. A final new slot writes neither.
			if (!inInterface) {
				if (value.Abstract) {
					formatter.Write(" ");
					formatter.WriteKeyword("abstract");
					formatter.Write(";");
				} else if (value.Virtual && value.NewSlot && !value.Final) {
					formatter.Write(" ");
					formatter.WriteKeyword("virtual");
					formatter.Write(";");
				} else if (value.Virtual && !value.NewSlot) {
					formatter.Write(" ");
					formatter.WriteKeyword("override");
					formatter.Write(";");
					if (value.Final) {
						formatter.Write(" ");
						formatter.WriteKeyword("final");
						formatter.Write(";");
					}
				}
				// Each explicitly implemented method is written as Type.Name after "implements".
				if (value.Overrides.Count > 0) {
					formatter.Write(" ");
					formatter.WriteKeyword("implements");
					formatter.Write(" ");
					for (int i = 0; i < value.Overrides.Count; i++) {
						IMethodReference target = value.Overrides[i];
						formatter.Write((i == 0) ? "" : ", ");
						if (target.DeclaringType != null) {
							WriteType(target.DeclaringType);
							formatter.Write(".");
						}
						formatter.WriteReference(target.Name, NameFormatter.GetFullName(target), target);
					}
					formatter.Write(";");
				}
			}
			formatter.WriteLine();
			// Interface and abstract methods have no body, and ShowMethodDeclarationBody off also
			// stops after the header line.
			if (inInterface || value.Abstract || !Option("ShowMethodDeclarationBody", true)) {
				return;
			}
			IConstructorDeclaration constructorDeclaration = value as IConstructorDeclaration;
			// A constructor's initializer call is written as the first line of the body, before
			// the statements.
			IMethodInvokeExpression initializer = (constructorDeclaration != null) ? constructorDeclaration.Initializer : null;
			WriteBody(value.Body as IBlockStatement, initializer);
			// WriteBody leaves "end" without its semicolon, so the method adds it here.
			formatter.Write(";");
			formatter.WriteLine();
		}

		/// <summary>
		/// "begin", the statements one level in, and "end" without its semicolon.
		/// </summary>
		private void WriteBody(IBlockStatement body, IExpression first) {
			formatter.WriteKeyword("begin");
			formatter.WriteLine();
			formatter.WriteIndent();
			// The extra expression becomes a statement of its own ahead of the body's statements.
			if (first != null) {
				WriteExpression(first, 0);
				formatter.Write(";");
				formatter.WriteLine();
			}
			WriteStatement(body);
			formatter.WriteOutdent();
			formatter.WriteKeyword("end");
		}

		public void WriteFieldDeclaration(IFieldDeclaration value) {
			using (Scope(value)) {
				WriteDeclaration(value);
			}
		}

		private void WriteDeclaration(IFieldDeclaration value) {
			WriteDocumentation(value);
			WriteAttributes(value, null);
			ITypeDeclaration type = value.DeclaringType as ITypeDeclaration;
			// Fields of an enum type are written as bare "Name = value" lines, without var, type
			// or semicolon.
			if ((type != null) && TypeDeclarationFilter.IsEnum(type)) {
				formatter.WriteDeclaration(value.Name, value);
				if (value.Initializer != null) {
					formatter.Write(" = ");
					WriteExpression(value.Initializer, 0);
				}
				formatter.WriteLine();
				return;
			}
			// Constants are not prefixed with class, only static variables are: "class var Count:
			// Integer;".
			if (value.Static && !value.Literal) {
				formatter.WriteKeyword("class");
				formatter.Write(" ");
			}
			formatter.WriteKeyword(value.Literal ? "const" : "var");
			formatter.Write(" ");
			formatter.WriteDeclaration(value.Name, value);
			WriteOfType(value.FieldType);
			if (value.Initializer != null) {
				// Constants use "=" and variables ":=" for their initial value.
				formatter.Write(value.Literal ? " = " : " := ");
				WriteExpression(value.Initializer, 0);
			}
			formatter.Write(";");
			// readonly is a separate directive after the semicolon: "var Id: Integer; readonly;".
			if (value.ReadOnly && !value.Literal) {
				formatter.Write(" ");
				formatter.WriteKeyword("readonly");
				formatter.Write(";");
			}
			formatter.WriteLine();
		}

		/// <summary>
		/// "property Name[i: Integer]: T read get_Name write set_Name; default;" naming the
		/// accessor methods, which the type writes as methods.
		/// </summary>
		public void WritePropertyDeclaration(IPropertyDeclaration value) {
			using (Scope(value)) {
				WriteDeclaration(value);
			}
		}

		private void WriteDeclaration(IPropertyDeclaration value) {
			WriteDocumentation(value);
			WriteAttributes(value, null);
			// The class, abstract and virtual markers come from the getter, or from the setter
			// when no getter resolves. With neither resolved they are all left out.
			IMethodDeclaration accessor = Resolve(value.GetMethod) ?? Resolve(value.SetMethod);
			if ((accessor != null) && accessor.Static) {
				formatter.WriteKeyword("class");
				formatter.Write(" ");
			}
			formatter.WriteKeyword("property");
			formatter.Write(" ");
			if ((typeDepth == 0) && (value.DeclaringType != null)) {
				WriteType(value.DeclaringType);
				formatter.Write(".");
			}
			formatter.WriteDeclaration(value.Name, value);
			// Index parameters use square brackets, as in "property Item[i: Integer]: T".
			WriteParameters(value.Parameters, "[", "]");
			WriteOfType(value.PropertyType);
			if (value.GetMethod != null) {
				formatter.Write(" ");
				formatter.WriteKeyword("read");
				formatter.Write(" ");
				// read and write name the accessor methods themselves, e.g. "read get_Name".
				formatter.WriteReference(value.GetMethod.Name, NameFormatter.GetFullName(value.GetMethod), value.GetMethod);
			}
			if (value.SetMethod != null) {
				formatter.Write(" ");
				formatter.WriteKeyword("write");
				formatter.Write(" ");
				formatter.WriteReference(value.SetMethod.Name, NameFormatter.GetFullName(value.SetMethod), value.SetMethod);
			}
			if (value.Initializer != null) {
				formatter.Write(" := ");
				WriteExpression(value.Initializer, 0);
			}
			formatter.Write(";");
			// An indexed property named Item is marked default.
			if ((value.Name == "Item") && (value.Parameters.Count > 0)) {
				formatter.Write(" ");
				formatter.WriteKeyword("default");
				formatter.Write(";");
			}
			if (!InInterface(value) && (accessor != null)) {
				if (accessor.Abstract) {
					formatter.Write(" ");
					formatter.WriteKeyword("abstract");
					formatter.Write(";");
				} else if (accessor.Virtual) {
					formatter.Write(" ");
					// NewSlot chooses between virtual and override; the final flag is not checked
					// for properties.
					formatter.WriteKeyword(accessor.NewSlot ? "virtual" : "override");
					formatter.Write(";");
				}
			}
			formatter.WriteLine();
		}

		public void WriteEventDeclaration(IEventDeclaration value) {
			using (Scope(value)) {
				WriteDeclaration(value);
			}
		}

		private void WriteDeclaration(IEventDeclaration value) {
			WriteDocumentation(value);
			WriteAttributes(value, null);
			// Only the add accessor decides class, and no accessor is named in the output.
			IMethodDeclaration adder = Resolve(value.AddMethod);
			if ((adder != null) && adder.Static) {
				formatter.WriteKeyword("class");
				formatter.Write(" ");
			}
			formatter.WriteKeyword("event");
			formatter.Write(" ");
			if ((typeDepth == 0) && (value.DeclaringType != null)) {
				WriteType(value.DeclaringType);
				formatter.Write(".");
			}
			formatter.WriteDeclaration(value.Name, value);
			WriteOfType(value.EventType);
			formatter.Write(";");
			formatter.WriteLine();
		}

		public void WriteExpression(IExpression value) {
			// Rank 0 means no enclosing operator, so the expression gets no outer parentheses.
			WriteExpression(value, 0);
		}

		/// <summary>
		/// Statements other than blocks report their IL offset to the writer delegate, if any.
		/// </summary>
		public void WriteStatement(IStatement value) {
			// Blocks pass null to the using, so each inner statement reports its own offset
			// instead.
			using ((value is IBlockStatement) ? null : Scope(value)) {
				WriteStatementLine(value);
			}
		}

		private void WriteStatementLine(IStatement value) {
			// A missing body, else or increment writes nothing.
			if (value == null) {
				return;
			}
			IBlockStatement block = value as IBlockStatement;
			if (block != null) {
				foreach (IStatement statement in block.Statements) {
					WriteStatement(statement);
				}
				return;
			}
			if (value is IExpressionStatement) {
				WriteExpressionStatement(((IExpressionStatement) value).Expression);
			} else if (value is IConditionStatement) {
				WriteConditionStatement((IConditionStatement) value);
			} else if (value is IMethodReturnStatement) {
				IExpression result = ((IMethodReturnStatement) value).Expression;
				// "exit x;" returns a value, and a bare "exit;" returns without one.
				formatter.WriteKeyword("exit");
				if (result != null) {
					formatter.Write(" ");
					WriteExpression(result, 0);
				}
				EndStatement();
			} else if (value is IForStatement) {
				WriteForStatement((IForStatement) value);
			} else if (value is IForEachStatement) {
				IForEachStatement statement = (IForEachStatement) value;
				// Written as "for each x: T in list do begin … end;".
				formatter.WriteKeyword("for each");
				formatter.Write(" ");
				formatter.WriteDeclaration(statement.Variable.Name, statement.Variable);
				WriteOfType(statement.Variable.VariableType);
				formatter.Write(" ");
				formatter.WriteKeyword("in");
				formatter.Write(" ");
				WriteExpression(statement.Expression, 0);
				WriteLoopBlock(statement.Body);
			} else if (value is IWhileStatement) {
				IWhileStatement statement = (IWhileStatement) value;
				formatter.WriteKeyword("while");
				formatter.Write(" ");
				WriteExpression(statement.Condition, 0);
				WriteLoopBlock(statement.Body);
			} else if (value is IDoStatement) {
				IDoStatement statement = (IDoStatement) value;
				formatter.WriteKeyword("repeat");
				formatter.WriteLine();
				formatter.WriteIndent();
				// Pushing null means a continue in the body writes no increment. The entry is
				// popped before the condition is written.
				loops.Add(null);
				WriteStatement(statement.Body);
				loops.RemoveAt(loops.Count - 1);
				formatter.WriteOutdent();
				formatter.WriteKeyword("until");
				formatter.Write(" ");
				formatter.WriteKeyword("not");
				formatter.Write(" ");
				// A do-while repeats while its condition holds and repeat..until stops when it
				// holds, so the condition is negated. Rank 1 brackets any binary condition: "until
				// not (i < 10);".
				WriteExpression(statement.Condition, 1);
				EndStatement();
			} else if (value is IBreakStatement) {
				formatter.WriteKeyword("break");
				EndStatement();
			} else if (value is IContinueStatement) {
				// The innermost entry is the increment of a for loop rewritten as a while loop, or
				// null for other loops. Writing it first keeps continue from skipping the
				// increment, and a null writes nothing.
				WriteStatement((loops.Count > 0) ? loops[loops.Count - 1] as IStatement : null);
				formatter.WriteKeyword("continue");
				EndStatement();
			} else if (value is ISwitchStatement) {
				WriteSwitchStatement((ISwitchStatement) value);
			} else if (value is ITryCatchFinallyStatement) {
				WriteTryStatement((ITryCatchFinallyStatement) value);
			} else if (value is IThrowExceptionStatement) {
				IExpression exception = ((IThrowExceptionStatement) value).Expression;
				formatter.WriteKeyword("raise");
				if (exception != null) {
					formatter.Write(" ");
					WriteExpression(exception, 0);
				}
				EndStatement();
			} else if (value is IUsingStatement) {
				IUsingStatement statement = (IUsingStatement) value;
				formatter.WriteKeyword("using");
				formatter.Write(" ");
				IAssignExpression assign = statement.Expression as IAssignExpression;
				// A declared resource gives "using r: T := expr do begin … end;"; any other
				// expression is written as it is.
				if ((assign != null) && (assign.Target is IVariableDeclarationExpression)) {
					IVariableDeclaration variable = ((IVariableDeclarationExpression) assign.Target).Variable;
					formatter.WriteDeclaration(variable.Name, variable);
					WriteOfType(variable.VariableType);
					formatter.Write(" := ");
					WriteExpression(assign.Expression, 0);
				} else {
					WriteExpression(statement.Expression, 0);
				}
				WriteDoBlock(statement.Body);
			} else if (value is ILockStatement) {
				ILockStatement statement = (ILockStatement) value;
				formatter.WriteKeyword("locking");
				formatter.Write(" ");
				WriteExpression(statement.Expression, 0);
				// Written as "locking obj do begin … end;".
				WriteDoBlock(statement.Body);
			} else if (value is IFixedStatement) {
				// Oxygene has no pinning statement: the pinned variable is declared with a comment.
				IFixedStatement statement = (IFixedStatement) value;
				formatter.WriteKeyword("var");
				formatter.Write(" ");
				formatter.WriteDeclaration(statement.Variable.Name, statement.Variable);
				WriteOfType(statement.Variable.VariableType);
				formatter.Write(" := ");
				WriteExpression(statement.Expression, 0);
				formatter.Write("; ");
				formatter.WriteComment("// pinned");
				formatter.WriteLine();
				// The body follows the declaration directly, at the same level, with no block
				// around it.
				WriteStatement(statement.Body);
			} else if (value is IAttachEventStatement) {
				IAttachEventStatement statement = (IAttachEventStatement) value;
				WriteExpression(statement.Event, 0);
				// Event hookup uses "+=" and removal "-=".
				formatter.Write(" += ");
				WriteExpression(statement.Listener, 0);
				EndStatement();
			} else if (value is IRemoveEventStatement) {
				IRemoveEventStatement statement = (IRemoveEventStatement) value;
				WriteExpression(statement.Event, 0);
				formatter.Write(" -= ");
				WriteExpression(statement.Listener, 0);
				EndStatement();
			} else if (value is IGotoStatement) {
				formatter.WriteKeyword("goto");
				// Goto targets are written as plain text, not as references.
				formatter.Write(" " + ((IGotoStatement) value).Name);
				EndStatement();
			} else if (value is ILabeledStatement) {
				ILabeledStatement statement = (ILabeledStatement) value;
				formatter.WriteDeclaration(statement.Name, statement);
				formatter.Write(":");
				formatter.WriteLine();
				WriteStatement(statement.Statement);
			} else if (value is ICommentStatement) {
				WriteCommentLine(((ICommentStatement) value).Comment.Text);
			} else if (value is IDebugBreakStatement) {
				// Written as plain text, not as a resolved reference.
				formatter.Write("Debugger.Break()");
				EndStatement();
			} else if (value is IMethodYieldReturnStatement) {
				formatter.WriteKeyword("yield");
				formatter.Write(" ");
				WriteExpression(((IMethodYieldReturnStatement) value).Expression, 0);
				EndStatement();
			} else if (value is IMethodYieldBreakStatement) {
				formatter.WriteKeyword("exit");
				EndStatement();
			} else if (value is IMemoryCopyStatement) {
				IMemoryCopyStatement statement = (IMemoryCopyStatement) value;
				// Block copies and fills are written as calls named memcpy and memset with three
				// arguments each.
				WriteCall("memcpy", statement.Destination, statement.Source, statement.Length);
				EndStatement();
			} else if (value is IMemoryInitializeStatement) {
				IMemoryInitializeStatement statement = (IMemoryInitializeStatement) value;
				WriteCall("memset", statement.Offset, statement.Value, statement.Length);
				EndStatement();
			} else {
				// Statement kinds without a case become a comment naming their runtime type.
				WriteCommentLine("Unhandled statement " + value.GetType().Name);
			}
		}

		#endregion

		#region Statements

		private void EndStatement() {
			formatter.Write(";");
			formatter.WriteLine();
		}

		/// <summary>
		/// " do begin", the body one level in, and "end;".
		/// </summary>
		private void WriteDoBlock(IBlockStatement body) {
			formatter.Write(" ");
			formatter.WriteKeyword("do");
			formatter.Write(" ");
			WriteBody(body, null);
			EndStatement();
		}

		private void WriteLoopBlock(IBlockStatement body) {
			// The null entry marks a loop with no pending increment. Popping it after the body
			// keeps the stack aligned with nesting.
			loops.Add(null);
			WriteDoBlock(body);
			loops.RemoveAt(loops.Count - 1);
		}

		private void WriteCall(string name, params IExpression[] arguments) {
			// Arguments are written at rank 0 and separated by ", ".
			formatter.Write(name + "(");
			for (int i = 0; i < arguments.Length; i++) {
				if (i != 0) {
					formatter.Write(", ");
				}
				WriteExpression(arguments[i], 0);
			}
			formatter.Write(")");
		}

		/// <summary>
		/// Assignments to a new variable become inline var declarations, increments inc/dec calls.
		/// </summary>
		private void WriteExpressionStatement(IExpression value) {
			IAssignExpression assign = value as IAssignExpression;
			// Handles both "var x: T := e" and a bare "var x: T". Assignments to existing targets
			// go to WriteExpression, which writes ":=".
			IVariableDeclarationExpression declaration = ((assign != null) ? assign.Target : value) as IVariableDeclarationExpression;
			if (declaration != null) {
				formatter.WriteKeyword("var");
				formatter.Write(" ");
				formatter.WriteDeclaration(declaration.Variable.Name, declaration.Variable);
				WriteOfType(declaration.Variable.VariableType);
				if (assign != null) {
					formatter.Write(" := ");
					WriteExpression(assign.Expression, 0);
				}
			} else {
				WriteExpression(value, 0);
			}
			EndStatement();
		}

		private void WriteConditionStatement(IConditionStatement value) {
			formatter.WriteKeyword("if");
			formatter.Write(" ");
			WriteExpression(value.Condition, 0);
			formatter.Write(" ");
			formatter.WriteKeyword("then");
			formatter.Write(" ");
			// The then branch is always a begin..end block, even for one statement.
			WriteBody(value.Then, null);
			// An empty else block is left out.
			if ((value.Else != null) && (value.Else.Statements.Count > 0)) {
				formatter.WriteLine();
				formatter.WriteKeyword("else");
				formatter.Write(" ");
				// An else holding only another if is written as "else if" instead of a nested
				// block. The inner call writes the closing semicolon, so this call returns early.
				if ((value.Else.Statements.Count == 1) && (value.Else.Statements[0] is IConditionStatement)) {
					WriteConditionStatement((IConditionStatement) value.Else.Statements[0]);
					return;
				}
				WriteBody(value.Else, null);
			}
			EndStatement();
		}

		/// <summary>
		/// The last value of a counted loop: a constant limit is folded ("To 9"), any other gets
		/// "- 1" or "+ 1" written after it, inside an operator of the given rank.
		/// </summary>
		private void WriteLimit(CountingLoop loop, int rank) {
			ILiteralExpression limit = loop.Limit as ILiteralExpression;
			// Only int literals are folded: limit 10 with offset -1 writes "9".
			if ((loop.Offset != 0) && (limit != null) && (limit.Value is int)) {
				formatter.WriteLiteral(((int) limit.Value + loop.Offset).ToString(CultureInfo.InvariantCulture));
				return;
			}
			// A non-literal limit n becomes "n - 1". The rank passed in (3 from WriteForStatement)
			// leaves an additive limit bare, as in "a + b - 1", but brackets a comparison. With
			// offset zero the limit is written plainly.
			WriteExpression(loop.Limit, (loop.Offset != 0) ? rank : 0);
			if (loop.Offset != 0) {
				formatter.Write((loop.Offset < 0) ? " - " : " + ");
				formatter.WriteLiteral("1");
			}
		}

		/// <summary>
		/// A counting loop ("i = a; i &lt; b; i += k") becomes "for i := a to b - 1 step k do"
		/// (downto when counting down); any other shape is written as the initializer and a while
		/// loop with the increment last.
		/// </summary>
		private void WriteForStatement(IForStatement value) {
			// Match returns null for loops that do not fit the counting shape, and those take the
			// while path below.
			CountingLoop loop = CountingLoop.Match(value);
			if (loop != null) {
				formatter.WriteKeyword("for");
				formatter.Write(" ");
				// Declares tells whether the loop introduces its variable: "for i: Integer := 0 to
				// 9" versus "for i := 0 to 9".
				if (loop.Declares) {
					formatter.WriteDeclaration(loop.Variable.Name, loop.Variable);
					WriteOfType(loop.Variable.VariableType);
				} else {
					formatter.Write(loop.Variable.Name);
				}
				formatter.Write(" := ");
				WriteExpression(loop.Start, 0);
				formatter.Write(" ");
				formatter.WriteKeyword((loop.Step > 0) ? "to" : "downto");
				formatter.Write(" ");
				WriteLimit(loop, 3);
				// The step is written as its absolute value, since downto already gives the
				// direction, and a step of one is omitted: "for i := 10 downto 0 step 2".
				if (Math.Abs(loop.Step) != 1) {
					formatter.Write(" ");
					formatter.WriteKeyword("step");
					formatter.Write(" ");
					formatter.WriteLiteral(Math.Abs(loop.Step).ToString(CultureInfo.InvariantCulture));
				}
				WriteLoopBlock(value.Body);
				return;
			}
			// The initializer is written before the loop, and a missing condition loops with
			// "while true".
			WriteStatement(value.Initializer);
			formatter.WriteKeyword("while");
			formatter.Write(" ");
			if (value.Condition != null) {
				WriteExpression(value.Condition, 0);
			} else {
				formatter.WriteKeyword("true");
			}
			formatter.Write(" ");
			formatter.WriteKeyword("do");
			formatter.Write(" ");
			formatter.WriteKeyword("begin");
			formatter.WriteLine();
			formatter.WriteIndent();
			// The increment is pushed so a continue in the body writes it first. It is popped
			// again, then written once at the end of the block.
			loops.Add(value.Increment);
			WriteStatement(value.Body);
			loops.RemoveAt(loops.Count - 1);
			WriteStatement(value.Increment);
			formatter.WriteOutdent();
			formatter.WriteKeyword("end");
			EndStatement();
		}

		private void WriteCaseLabels(IExpression value, bool first) {
			IBinaryExpression binary = value as IBinaryExpression;
			// Labels joined by BooleanOr become a comma list: Or(1, Or(2, 3)) writes "1, 2, 3".
			// Only the leftmost label keeps first set.
			if ((binary != null) && (binary.Operator == BinaryOperator.BooleanOr)) {
				WriteCaseLabels(binary.Left, first);
				WriteCaseLabels(binary.Right, false);
				return;
			}
			if (!first) {
				formatter.Write(", ");
			}
			WriteExpression(value, 0);
		}

		/// <summary>
		/// A break that ends a case is dropped, since Oxygene cases do not fall through.
		/// </summary>
		private void WriteSwitchStatement(ISwitchStatement value) {
			formatter.WriteKeyword("case");
			formatter.Write(" ");
			WriteExpression(value.Expression, 0);
			formatter.Write(" ");
			formatter.WriteKeyword("of");
			formatter.WriteLine();
			formatter.WriteIndent();
			foreach (ISwitchCase item in value.Cases) {
				// A case with a condition writes its labels, and any other case writes "else".
				IConditionCase conditionCase = item as IConditionCase;
				if (conditionCase != null) {
					WriteCaseLabels(conditionCase.Condition, true);
					formatter.Write(": ");
				} else {
					formatter.WriteKeyword("else");
					formatter.Write(" ");
				}
				formatter.WriteKeyword("begin");
				formatter.WriteLine();
				formatter.WriteIndent();
				if (item.Body != null) {
					int count = item.Body.Statements.Count;
					for (int i = 0; i < count; i++) {
						// Only a break in last position is dropped; a break earlier in the case is
						// still written.
						if ((i != count - 1) || !(item.Body.Statements[i] is IBreakStatement)) {
							WriteStatement(item.Body.Statements[i]);
						}
					}
				}
				formatter.WriteOutdent();
				formatter.WriteKeyword("end");
				EndStatement();
			}
			formatter.WriteOutdent();
			formatter.WriteKeyword("end");
			EndStatement();
		}

		/// <summary>
		/// A fault handler runs only when an exception leaves the try block, so it is written as a
		/// bare except handler that re-raises.
		/// </summary>
		private void WriteTryStatement(ITryCatchFinallyStatement value) {
			formatter.WriteKeyword("try");
			formatter.WriteLine();
			formatter.WriteIndent();
			WriteStatement(value.Try);
			formatter.WriteOutdent();
			// A fault block without statements is ignored.
			bool fault = (value.Fault != null) && (value.Fault.Statements.Count > 0);
			// except appears only when there are catch clauses or fault statements. A try with
			// both except and finally writes both sections in one try … end.
			if ((value.CatchClauses.Count > 0) || fault) {
				formatter.WriteKeyword("except");
				formatter.WriteLine();
				formatter.WriteIndent();
				foreach (ICatchClause clause in value.CatchClauses) {
					formatter.WriteKeyword("on");
					formatter.Write(" ");
					IVariableDeclaration variable = clause.Variable;
					if (variable != null) {
						// A catch variable with an empty name is called E, and a clause without a
						// variable becomes "on E: Exception".
						formatter.WriteDeclaration(String.IsNullOrEmpty(variable.Name) ? "E" : variable.Name, variable);
						WriteOfType(variable.VariableType);
					} else {
						formatter.Write("E: ");
						formatter.WriteReference("Exception", "System.Exception", null);
					}
					// A filter condition is written as "where cond" before the do block.
					if (clause.Condition != null) {
						formatter.Write(" ");
						formatter.WriteKeyword("where");
						formatter.Write(" ");
						WriteExpression(clause.Condition, 0);
					}
					WriteDoBlock(clause.Body);
				}
				if (fault) {
					// The fault statements follow the catch clauses inside except and end with a
					// bare raise.
					WriteStatement(value.Fault);
					formatter.WriteKeyword("raise");
					EndStatement();
				}
				formatter.WriteOutdent();
			}
			// An empty finally block is left out.
			if ((value.Finally != null) && (value.Finally.Statements.Count > 0)) {
				formatter.WriteKeyword("finally");
				formatter.WriteLine();
				formatter.WriteIndent();
				WriteStatement(value.Finally);
				formatter.WriteOutdent();
			}
			formatter.WriteKeyword("end");
			EndStatement();
		}

		#endregion

		#region Expressions

		/// <summary>
		/// Binding strength as Pascal ranks operators: 1 unary, 2 multiplying (and "and"), 3 adding
		/// (and "or", "xor"), 4 relational; 0 is a primary expression.
		/// </summary>
		private static int Priority(BinaryOperator value) {
			// Worked case: "(a < b) and (c < d)". BooleanAnd is rank 2, and each comparison, rank
			// 4, is written inside it and so gets parentheses.
			switch (value) {
				case BinaryOperator.Multiply:
				case BinaryOperator.Divide:
				case BinaryOperator.Modulus:
				case BinaryOperator.ShiftLeft:
				case BinaryOperator.ShiftRight:
				case BinaryOperator.BitwiseAnd:
				case BinaryOperator.BooleanAnd: return 2;
				case BinaryOperator.Add:
				case BinaryOperator.Subtract:
				case BinaryOperator.BitwiseOr:
				case BinaryOperator.BooleanOr:
				case BinaryOperator.BitwiseExclusiveOr: return 3;
				default: return 4;
			}
		}

		/// <summary>
		/// Identity and value equality share "=", and inequality "&lt;&gt;". The default case
		/// covers GreaterThanOrEqual and any operator not listed.
		/// </summary>
		private static string OperatorText(BinaryOperator value) {
			switch (value) {
				case BinaryOperator.Add: return "+";
				case BinaryOperator.Subtract: return "-";
				case BinaryOperator.Multiply: return "*";
				case BinaryOperator.Divide: return "/";
				case BinaryOperator.Modulus: return "mod";
				case BinaryOperator.ShiftLeft: return "shl";
				case BinaryOperator.ShiftRight: return "shr";
				case BinaryOperator.IdentityEquality:
				case BinaryOperator.ValueEquality: return "=";
				case BinaryOperator.IdentityInequality:
				case BinaryOperator.ValueInequality: return "<>";
				case BinaryOperator.BitwiseOr:
				case BinaryOperator.BooleanOr: return "or";
				case BinaryOperator.BitwiseAnd:
				case BinaryOperator.BooleanAnd: return "and";
				case BinaryOperator.BitwiseExclusiveOr: return "xor";
				case BinaryOperator.LessThan: return "<";
				case BinaryOperator.LessThanOrEqual: return "<=";
				case BinaryOperator.GreaterThan: return ">";
				default: return ">=";
			}
		}

		private void WriteBinary(IExpression left, BinaryOperator op, IExpression right, int outer) {
			int priority = Priority(op);
			// Rank 0 never adds parentheses. Otherwise they appear when this operator binds more
			// loosely than its context: "(a + b) * c" has Add at rank 3 inside Multiply's rank 2.
			bool parentheses = (outer != 0) && (priority > outer);
			if (parentheses) {
				formatter.Write("(");
			}
			// The left operand is written at this operator's rank, so "a - b - c" needs no
			// brackets. On the right, "a - b * c" stays bare because rank 2 is not greater than 2.
			WriteExpression(left, priority);
			string text = OperatorText(op);
			formatter.Write(" ");
			// Word operators such as mod, shl and and go through WriteKeyword, and symbols through
			// Write.
			if (Char.IsLetter(text[0])) {
				formatter.WriteKeyword(text);
			} else {
				formatter.Write(text);
			}
			formatter.Write(" ");
			// The right operand of a same-rank operator keeps its parentheses: a - (b - c).
			WriteExpression(right, priority - 1);
			if (parentheses) {
				formatter.Write(")");
			}
		}

		private void WriteUnary(UnaryOperator op, IExpression operand, int outer) {
			switch (op) {
				case UnaryOperator.Negate:
					formatter.Write("-");
					// Rank 1 brackets any binary operand: "-(a + b)", "not (x = y)".
					WriteExpression(operand, 1);
					return;
				case UnaryOperator.BooleanNot:
				case UnaryOperator.BitwiseNot:
					formatter.WriteKeyword("not");
					formatter.Write(" ");
					WriteExpression(operand, 1);
					return;
			}
			// Every other operator is an increment or decrement, and pre and post forms both
			// become inc(x) or dec(x).
			bool up = (op == UnaryOperator.PreIncrement) || (op == UnaryOperator.PostIncrement);
			formatter.WriteKeyword(up ? "inc" : "dec");
			formatter.Write("(");
			WriteExpression(operand, 0);
			formatter.Write(")");
		}

		/// <summary>
		/// 'text' with quotes doubled; control characters stand outside the quotes as #13.
		/// </summary>
		private static string Quote(string value) {
			StringBuilder text = new StringBuilder();
			bool open = false;
			// open tracks whether a quoted run is in progress, so "a\r\nb" becomes 'a'#13#10'b'.
			foreach (char c in value) {
				if (Char.IsControl(c)) {
					if (open) {
						text.Append("'");
						open = false;
					}
					text.Append("#" + ((int) c).ToString(CultureInfo.InvariantCulture));
					continue;
				}
				if (!open) {
					text.Append("'");
					open = true;
				}
				text.Append((c == '\'') ? "''" : c.ToString());
			}
			if (open) {
				text.Append("'");
			}
			// An empty string gives ''.
			return (text.Length == 0) ? "''" : text.ToString();
		}

		private void WriteLiteral(object value) {
			if (value == null) {
				formatter.WriteKeyword("nil");
				return;
			}
			if (value is bool) {
				formatter.WriteKeyword((bool) value ? "true" : "false");
				return;
			}
			if (value is string) {
				formatter.WriteLiteral(Quote((string) value));
				return;
			}
			if (value is char) {
				formatter.WriteLiteral(Quote(value.ToString()));
				return;
			}
			string text;
			if (value is double) {
				text = ((double) value).ToString("R", CultureInfo.InvariantCulture);
				if ((text.IndexOfAny(new char[] { '.', 'E', 'N', 'I' }) < 0)) {
					text += ".0";
				}
			} else if (value is float) {
				// Floats get no ".0", so 2f prints as "2".
				text = ((float) value).ToString("R", CultureInfo.InvariantCulture);
			} else {
				// Other values, integers and decimals included, use invariant-culture text.
				text = Convert.ToString(value, CultureInfo.InvariantCulture);
			}
			formatter.WriteLiteral(text);
		}

		private void WriteArguments(IExpressionCollection arguments, string open, string close) {
			// The open and close strings let one loop serve calls, indexers and bracket lists. An
			// empty list writes only the two brackets.
			formatter.Write(open);
			for (int i = 0; i < arguments.Count; i++) {
				if (i != 0) {
					formatter.Write(", ");
				}
				WriteExpression(arguments[i], 0);
			}
			formatter.Write(close);
		}

		/// <summary>
		/// Writes "target." for a member access; a missing target writes nothing, so the member
		/// stands alone.
		/// </summary>
		private void WriteTarget(IExpression target) {
			if (target != null) {
				// Rank -1 makes WriteExpression bracket unary, assignment, is, as, conditional and
				// dynamic-unary targets: "(not x).Foo".
				WriteExpression(target, -1);
				formatter.Write(".");
			}
		}

		/// <summary>
		/// A constructor call through self or inherited (a constructor initializer) is written as
		/// "inherited constructor".
		/// </summary>
		private void WriteMethodReference(IMethodReferenceExpression value) {
			IMethodReference method = value.Method;
			if (method.Name == ".ctor") {
				if (value.Target != null) {
					// The .ctor name is never written. A target such as inherited or self comes
					// first, followed by a space and the constructor keyword.
					WriteExpression(value.Target, -1);
					formatter.Write(" ");
				}
				formatter.WriteKeyword("constructor");
				return;
			}
			WriteTarget(value.Target);
			formatter.WriteReference(method.Name, NameFormatter.GetFullName(method), method);
			if (method.GenericMethod != null) {
				// Only methods with a GenericMethod write their argument list, e.g.
				// "Parse<Integer>".
				WriteGenericArguments(method.GenericArguments, 0);
			}
		}

		private void WriteVariables(IVariableDeclarationCollection variables) {
			// Lambda parameters are written as names only, always inside parentheses.
			formatter.Write("(");
			for (int i = 0; i < variables.Count; i++) {
				if (i != 0) {
					formatter.Write(", ");
				}
				formatter.WriteDeclaration(variables[i].Name, variables[i]);
			}
			formatter.Write(")");
		}

		private void WriteKeywordExpression(string keyword, IExpression value) {
			// Each keyword gets a space on both sides, so query parts chain on one line.
			formatter.Write(" ");
			formatter.WriteKeyword(keyword);
			formatter.Write(" ");
			WriteExpression(value, 0);
		}

		private void WriteQueryBody(IQueryBody value) {
			// Clauses are written in order: let becomes "with x := e", and desc is written only
			// for a descending order.
			foreach (IQueryClause clause in value.Clauses) {
				formatter.Write(" ");
				if (clause is IWhereClause) {
					formatter.WriteKeyword("where");
					formatter.Write(" ");
					WriteExpression(((IWhereClause) clause).Expression, 0);
				} else if (clause is ILetClause) {
					ILetClause let = (ILetClause) clause;
					formatter.WriteKeyword("with");
					formatter.Write(" ");
					formatter.WriteDeclaration(let.Variable.Name, let.Variable);
					formatter.Write(" := ");
					WriteExpression(let.Expression, 0);
				} else if (clause is IFromClause) {
					WriteFromClause((IFromClause) clause);
				} else if (clause is IJoinClause) {
					IJoinClause join = (IJoinClause) clause;
					formatter.WriteKeyword("join");
					formatter.Write(" ");
					formatter.WriteDeclaration(join.Variable.Name, join.Variable);
					WriteKeywordExpression("in", join.In);
					WriteKeywordExpression("on", join.On);
					WriteKeywordExpression("equals", join.Equality);
					if (join.Into != null) {
						formatter.Write(" ");
						formatter.WriteKeyword("into");
						formatter.Write(" ");
						formatter.WriteDeclaration(join.Into.Name, join.Into);
					}
				} else if (clause is IOrderClause) {
					IOrderClause order = (IOrderClause) clause;
					formatter.WriteKeyword("order by");
					formatter.Write(" ");
					WriteExpression(order.Expression, 0);
					if (order.Direction == OrderDirection.Descending) {
						formatter.Write(" ");
						formatter.WriteKeyword("desc");
					}
				}
			}
			if (value.Operation is ISelectOperation) {
				WriteKeywordExpression("select", ((ISelectOperation) value.Operation).Expression);
			} else if (value.Operation is IGroupOperation) {
				IGroupOperation group = (IGroupOperation) value.Operation;
				WriteKeywordExpression("group", group.Item);
				WriteKeywordExpression("by", group.Key);
			}
			// A continuation writes "into g" and then its own body, recursively.
			if (value.Continuation != null) {
				formatter.Write(" ");
				formatter.WriteKeyword("into");
				formatter.Write(" ");
				formatter.WriteDeclaration(value.Continuation.Variable.Name, value.Continuation.Variable);
				WriteQueryBody(value.Continuation.Body);
			}
		}

		private void WriteFromClause(IFromClause value) {
			formatter.WriteKeyword("from");
			formatter.Write(" ");
			formatter.WriteDeclaration(value.Variable.Name, value.Variable);
			WriteKeywordExpression("in", value.Expression);
		}

		private void WriteTypeCall(string keyword, IType type) {
			// Used for typeOf(T), sizeOf(T) and default(T).
			formatter.WriteKeyword(keyword);
			formatter.Write("(");
			WriteType(type);
			formatter.Write(")");
		}

		/// <summary>
		/// Writes an expression inside one of rank outer (see Priority; -1 is a member access
		/// target); it gets parentheses when it binds more loosely. Kinds without an Oxygene form
		/// are written in the closest readable shape.
		/// </summary>
		private void WriteExpression(IExpression value, int outer) {
			if (value == null) {
				return;
			}
			// These kinds are bracketed when they are the target of a member access, index, call
			// or @ (outer -1). Inside the brackets they are written at rank 0.
			bool operand = (outer == -1) && ((value is IUnaryExpression) || (value is IAssignExpression) || (value is ICanCastExpression) || (value is ITryCastExpression) || (value is IConditionExpression) || (value is IDynamicUnaryExpression));
			if (operand) {
				formatter.Write("(");
				outer = 0;
			}
			if (value is ILiteralExpression) {
				WriteLiteral(((ILiteralExpression) value).Value);
			} else if (value is IBinaryExpression) {
				IBinaryExpression binary = (IBinaryExpression) value;
				WriteBinary(binary.Left, binary.Operator, binary.Right, outer);
			} else if (value is IUnaryExpression) {
				IUnaryExpression unary = (IUnaryExpression) value;
				WriteUnary(unary.Operator, unary.Expression, outer);
			} else if (value is IAssignExpression) {
				IAssignExpression assign = (IAssignExpression) value;
				// An assignment inside an expression is written in place with ":=".
				WriteExpression(assign.Target, 0);
				formatter.Write(" := ");
				WriteExpression(assign.Expression, 0);
			} else if (value is IArgumentReferenceExpression) {
				IParameterReference parameter = ((IArgumentReferenceExpression) value).Parameter;
				formatter.WriteReference(parameter.Name, "Parameter " + parameter.Name, parameter);
			} else if (value is IVariableReferenceExpression) {
				// A variable reference is resolved to its declaration for the shown name.
				IVariableDeclaration variable = ((IVariableReferenceExpression) value).Variable.Resolve();
				formatter.WriteReference(variable.Name, "Variable " + variable.Name, variable);
			} else if (value is IVariableDeclarationExpression) {
				IVariableDeclaration variable = ((IVariableDeclarationExpression) value).Variable;
				formatter.WriteKeyword("var");
				formatter.Write(" ");
				formatter.WriteDeclaration(variable.Name, variable);
				WriteOfType(variable.VariableType);
			} else if (value is IThisReferenceExpression) {
				formatter.WriteKeyword("self");
			} else if (value is IBaseReferenceExpression) {
				formatter.WriteKeyword("inherited");
			} else if (value is ITypeReferenceExpression) {
				WriteType(((ITypeReferenceExpression) value).Type);
			} else if (value is IFieldReferenceExpression) {
				IFieldReferenceExpression field = (IFieldReferenceExpression) value;
				WriteTarget(field.Target);
				formatter.WriteReference(field.Field.Name, NameFormatter.GetFullName(field.Field), field.Field);
			} else if (value is IPropertyReferenceExpression) {
				IPropertyReferenceExpression property = (IPropertyReferenceExpression) value;
				WriteTarget(property.Target);
				formatter.WriteReference(property.Property.Name, NameFormatter.GetFullName(property.Property), property.Property);
			} else if (value is IPropertyIndexerExpression) {
				IPropertyIndexerExpression indexer = (IPropertyIndexerExpression) value;
				// An indexer named Item with a target is written as "target[i]" without the name,
				// and others keep it: "obj.Values[i]".
				if ((indexer.Target.Property.Name == "Item") && (indexer.Target.Target != null)) {
					WriteExpression(indexer.Target.Target, -1);
				} else {
					WriteExpression(indexer.Target, -1);
				}
				WriteArguments(indexer.Indices, "[", "]");
			} else if (value is IEventReferenceExpression) {
				IEventReferenceExpression eventReference = (IEventReferenceExpression) value;
				WriteTarget(eventReference.Target);
				formatter.WriteReference(eventReference.Event.Name, NameFormatter.GetFullName(eventReference.Event), eventReference.Event);
			} else if (value is IMethodReferenceExpression) {
				WriteMethodReference((IMethodReferenceExpression) value);
			} else if (value is IMethodInvokeExpression) {
				IMethodInvokeExpression invoke = (IMethodInvokeExpression) value;
				WriteExpression(invoke.Method, -1);
				WriteArguments(invoke.Arguments, "(", ")");
			} else if (value is IDelegateInvokeExpression) {
				IDelegateInvokeExpression invoke = (IDelegateInvokeExpression) value;
				WriteExpression(invoke.Target, -1);
				WriteArguments(invoke.Arguments, "(", ")");
			} else if (value is IDelegateCreateExpression) {
				IDelegateCreateExpression create = (IDelegateCreateExpression) value;
				// Delegate creation is written as "@target.Method".
				formatter.Write("@");
				WriteTarget(create.Target);
				formatter.WriteReference(create.Method.Name, NameFormatter.GetFullName(create.Method), create.Method);
			} else if (value is IObjectCreateExpression) {
				IObjectCreateExpression create = (IObjectCreateExpression) value;
				formatter.WriteKeyword("new");
				formatter.Write(" ");
				// When Type is null, the constructor's declaring type names the class.
				WriteType((create.Constructor != null) && (create.Type == null) ? create.Constructor.DeclaringType : create.Type);
				// Member initializers go into the argument list after the constructor arguments:
				// "new Point(1, X := 2)". Initializers of any other kind follow the call as a
				// bracket list.
				bool members = (create.Initializer != null) && (create.Initializer.Expressions.Count > 0) && (create.Initializer.Expressions[0] is IMemberInitializerExpression);
				formatter.Write("(");
				for (int i = 0; i < create.Arguments.Count; i++) {
					formatter.Write((i == 0) ? "" : ", ");
					WriteExpression(create.Arguments[i], 0);
				}
				for (int i = 0; members && (i < create.Initializer.Expressions.Count); i++) {
					formatter.Write(((i == 0) && (create.Arguments.Count == 0)) ? "" : ", ");
					WriteExpression(create.Initializer.Expressions[i], 0);
				}
				formatter.Write(")");
				if (!members && (create.Initializer != null) && (create.Initializer.Expressions.Count > 0)) {
					formatter.Write(" ");
					WriteArguments(create.Initializer.Expressions, "[", "]");
				}
			} else if (value is IMemberInitializerExpression) {
				IMemberInitializerExpression initializer = (IMemberInitializerExpression) value;
				formatter.WriteReference(initializer.Member.Name, NameFormatter.GetFullName(initializer.Member), initializer.Member);
				formatter.Write(" := ");
				WriteExpression(initializer.Value, 0);
			} else if (value is IArrayCreateExpression) {
				IArrayCreateExpression create = (IArrayCreateExpression) value;
				// An array with initial values is written as a bracket list "[1, 2, 3]", and
				// without them as "new T[n]".
				if (create.Initializer != null) {
					WriteArguments(create.Initializer.Expressions, "[", "]");
				} else {
					formatter.WriteKeyword("new");
					formatter.Write(" ");
					WriteType(create.Type);
					WriteArguments(create.Dimensions, "[", "]");
				}
			} else if (value is IBlockExpression) {
				WriteArguments(((IBlockExpression) value).Expressions, "[", "]");
			} else if (value is IArrayIndexerExpression) {
				IArrayIndexerExpression indexer = (IArrayIndexerExpression) value;
				WriteExpression(indexer.Target, -1);
				WriteArguments(indexer.Indices, "[", "]");
			} else if (value is ICastExpression) {
				ICastExpression cast = (ICastExpression) value;
				// Casts use the type-call form "Integer(x)".
				WriteType(cast.TargetType);
				formatter.Write("(");
				WriteExpression(cast.Expression, 0);
				formatter.Write(")");
			} else if (value is ITryCastExpression) {
				ITryCastExpression cast = (ITryCastExpression) value;
				// Rank 1 brackets a binary operand: "(a + b) as T".
				WriteExpression(cast.Expression, 1);
				formatter.Write(" ");
				formatter.WriteKeyword("as");
				formatter.Write(" ");
				WriteType(cast.TargetType);
			} else if (value is ICanCastExpression) {
				ICanCastExpression cast = (ICanCastExpression) value;
				// An is-test is bracketed inside any operator of rank below 4, "a and (x is T)",
				// but not at top level or beside a comparison.
				bool parentheses = (outer != 0) && (outer < 4);
				formatter.Write(parentheses ? "(" : "");
				WriteExpression(cast.Expression, 1);
				formatter.Write(" ");
				formatter.WriteKeyword("is");
				formatter.Write(" ");
				WriteType(cast.TargetType);
				formatter.Write(parentheses ? ")" : "");
			} else if (value is ITypeOfExpression) {
				WriteTypeCall("typeOf", ((ITypeOfExpression) value).Type);
			} else if (value is ISizeOfExpression) {
				WriteTypeCall("sizeOf", ((ISizeOfExpression) value).Type);
			} else if (value is IConditionExpression) {
				IConditionExpression condition = (IConditionExpression) value;
				// A conditional is bare at rank 0 and bracketed in any operator context: "x * (if
				// c then a else b)".
				bool parentheses = (outer != 0);
				formatter.Write(parentheses ? "(" : "");
				formatter.WriteKeyword("if");
				formatter.Write(" ");
				WriteExpression(condition.Condition, 0);
				WriteKeywordExpression("then", condition.Then);
				WriteKeywordExpression("else", condition.Else);
				formatter.Write(parentheses ? ")" : "");
			} else if (value is INullCoalescingExpression) {
				INullCoalescingExpression coalescing = (INullCoalescingExpression) value;
				formatter.WriteKeyword("valueOrDefault");
				formatter.Write("(");
				// Null-coalescing becomes valueOrDefault(value, fallback).
				WriteExpression(coalescing.Condition, 0);
				formatter.Write(", ");
				WriteExpression(coalescing.Expression, 0);
				formatter.Write(")");
			} else if (value is IGenericDefaultExpression) {
				WriteTypeCall("default", ((IGenericDefaultExpression) value).GenericArgument);
			} else if (value is IAnonymousMethodExpression) {
				IAnonymousMethodExpression method = (IAnonymousMethodExpression) value;
				formatter.WriteKeyword("method");
				WriteParameters(method.Parameters, "(", ")");
				if ((method.ReturnType != null) && !IsVoid(method.ReturnType.Type)) {
					WriteOfType(method.ReturnType.Type);
				}
				formatter.WriteLine();
				// An anonymous method writes its header line and then begin..end, with no trailing
				// semicolon.
				WriteBody(method.Body, null);
			} else if (value is ILambdaExpression) {
				ILambdaExpression lambda = (ILambdaExpression) value;
				WriteVariables(lambda.Parameters);
				// Lambdas are written as "(x, y) -> body".
				formatter.Write(" -> ");
				WriteExpression(lambda.Body, 0);
			} else if (value is IQueryExpression) {
				IQueryExpression query = (IQueryExpression) value;
				WriteFromClause(query.From);
				WriteQueryBody(query.Body);
			} else if (value is IAddressOutExpression) {
				// The out and var prefixes mark by-reference arguments.
				formatter.WriteKeyword("out");
				formatter.Write(" ");
				WriteExpression(((IAddressOutExpression) value).Expression, 0);
			} else if (value is IAddressReferenceExpression) {
				formatter.WriteKeyword("var");
				formatter.Write(" ");
				WriteExpression(((IAddressReferenceExpression) value).Expression, 0);
			} else if (value is IAddressOfExpression) {
				formatter.Write("@");
				// @ and the postfix ^ take their operand at member-target rank, so unary operands
				// are bracketed: "@(not x)" is not produced bare.
				WriteExpression(((IAddressOfExpression) value).Expression, -1);
			} else if (value is IAddressDereferenceExpression) {
				WriteExpression(((IAddressDereferenceExpression) value).Expression, -1);
				formatter.Write("^");
			} else if (value is IStackAllocateExpression) {
				IStackAllocateExpression allocate = (IStackAllocateExpression) value;
				formatter.WriteKeyword("new");
				formatter.Write(" ");
				WriteType(allocate.Type);
				formatter.Write("[");
				WriteExpression(allocate.Expression, 0);
				formatter.Write("]");
			} else if (value is IFieldOfExpression) {
				IFieldOfExpression field = (IFieldOfExpression) value;
				formatter.WriteKeyword("fieldof");
				formatter.Write("(");
				WriteType(field.Field.DeclaringType);
				formatter.Write(".");
				formatter.WriteReference(field.Field.Name, NameFormatter.GetFullName(field.Field), field.Field);
				formatter.Write(")");
			} else if (value is IMethodOfExpression) {
				IMethodOfExpression method = (IMethodOfExpression) value;
				formatter.WriteKeyword("methodof");
				formatter.Write("(");
				WriteType(method.Method.DeclaringType);
				formatter.Write(".");
				formatter.WriteReference(method.Method.Name, NameFormatter.GetFullName(method.Method), method.Method);
				formatter.Write(")");
			} else if (value is ITypedReferenceCreateExpression) {
				// Typed-reference operations are written as calls named __makeref, __reftype and
				// __refvalue.
				WriteCall("__makeref", ((ITypedReferenceCreateExpression) value).Expression);
			} else if (value is ITypeOfTypedReferenceExpression) {
				WriteCall("__reftype", ((ITypeOfTypedReferenceExpression) value).Expression);
			} else if (value is IValueOfTypedReferenceExpression) {
				IValueOfTypedReferenceExpression reference = (IValueOfTypedReferenceExpression) value;
				formatter.Write("__refvalue(");
				WriteExpression(reference.Expression, 0);
				formatter.Write(", ");
				WriteType(reference.TargetType);
				formatter.Write(")");
			} else if (value is IArgumentListExpression) {
				formatter.WriteKeyword("__arglist");
			} else if (value is ISnippetExpression) {
				// Snippet text is passed through unchanged.
				formatter.Write(((ISnippetExpression) value).Value);
			} else if (value is IDynamicBinaryExpression) {
				IDynamicBinaryExpression binary = (IDynamicBinaryExpression) value;
				WriteBinary(binary.Left, binary.Operator, binary.Right, outer);
			} else if (value is IDynamicUnaryExpression) {
				IDynamicUnaryExpression unary = (IDynamicUnaryExpression) value;
				WriteUnary(unary.Operator, unary.Expression, outer);
			} else if (value is IDynamicMethodReferenceExpression) {
				IDynamicMethodReferenceExpression method = (IDynamicMethodReferenceExpression) value;
				WriteTarget(method.Target);
				formatter.Write(method.MethodName);
			} else if (value is IDynamicPropertyReferenceExpression) {
				IDynamicPropertyReferenceExpression property = (IDynamicPropertyReferenceExpression) value;
				WriteTarget(property.Target);
				formatter.Write(property.PropertyName);
			} else if (value is IDynamicPropertyIndexerExpression) {
				IDynamicPropertyIndexerExpression indexer = (IDynamicPropertyIndexerExpression) value;
				WriteExpression(indexer.Target, -1);
				WriteArguments(indexer.Indices, "[", "]");
			} else {
				// Expression kinds without a case become a brace comment naming their runtime
				// type, which keeps the surrounding line intact.
				formatter.WriteComment("{ Unhandled expression " + value.GetType().Name + " }");
			}
			// Closes the bracket opened for a member-target operand.
			if (operand) {
				formatter.Write(")");
			}
		}

		#endregion
	}
}
