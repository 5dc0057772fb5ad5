/*
 * Renders code-model objects as Visual Basic text through an IFormatter. The public Write* methods
 * wrap their work in Scope and hand off to private WriteDeclaration overloads: a type declaration
 * writes its header, then WriteMembers and WriteGroup call the member writers, whose bodies go
 * through WriteBody, WriteStatement and WriteStatementLine down to WriteExpression, which takes
 * the rank of the enclosing operator to decide on parentheses. The blocks list is the one piece of
 * mutable state: loops and Select Case push onto it while their bodies are written, and Exit and
 * Continue read it. Configuration options, read through Option, choose which parts (documentation,
 * attributes, bodies, imports) are written.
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
	/// Renders the code model as Visual Basic through the formatter given at construction. Keywords,
	/// declared names, references, literals and comments go through the matching formatter calls, so
	/// the views can colour and link them. Every statement ends with a line break.
	/// </summary>
	internal class VBWriter:ILanguageWriter {
		/// <summary>
		/// writerDelegate is set only when the configuration also implements
		/// ILanguageWriterDelegateConfiguration and supplies a delegate; otherwise it stays null
		/// and Scope passes null on to LanguageWriterHelper.Scope.
		/// </summary>
		public VBWriter(IFormatter formatter, ILanguageWriterConfiguration configuration) {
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
		// Innermost construct last: "For", "Do" or "Select", for Exit and Continue; a for loop
		// written as Do While stands as its increment, which a Continue must run first.
		private readonly ArrayList blocks = new ArrayList();

		/// <summary>
		/// An option counts as set only when its text is "true"; a missing configuration or option
		/// gives the default.
		/// </summary>
		private bool Option(string name, bool defaultValue) {
			// The comparison is ordinal and case-sensitive: an option whose text is "True" or "1"
			// counts as off, while a missing option or a null configuration gives defaultValue.
			string value = (configuration != null) ? configuration[name] : null;
			return (value == null) ? defaultValue : (value == "true");
		}

		#region Types and names

		/// <summary>
		/// Only types directly in the System namespace map to keywords; a nested type, whose Owner
		/// is a type reference, returns null even inside System. Types not in the switch, such as
		/// System.IntPtr, also return null, so WriteType writes their plain name.
		/// ConversionFunction relies on these same keyword names.
		/// </summary>
		private static string PrimitiveName(ITypeReference value) {
			if ((value.Namespace != "System") || (value.Owner is ITypeReference)) {
				return null;
			}
			switch (value.Name) {
				case "Object": return "Object";
				case "String": return "String";
				case "Boolean": return "Boolean";
				case "Char": return "Char";
				case "Byte": return "Byte";
				case "SByte": return "SByte";
				case "Int16": return "Short";
				case "UInt16": return "UShort";
				case "Int32": return "Integer";
				case "UInt32": return "UInteger";
				case "Int64": return "Long";
				case "UInt64": return "ULong";
				case "Single": return "Single";
				case "Double": return "Double";
				case "Decimal": return "Decimal";
				case "DateTime": return "Date";
				case "Void": return "Void";
			}
			return null;
		}

		private void WriteType(IType value) {
			ITypeReference typeReference = value as ITypeReference;
			if (typeReference != null) {
				string primitive = PrimitiveName(typeReference);
				if (primitive != null) {
					// The keyword text is written as a reference carrying the full type name, so
					// the view can still link "Integer" to System.Int32.
					formatter.WriteReference(primitive, NameFormatter.GetFullName(typeReference), typeReference);
					return;
				}
				// For a nested type the owner is written first, then ".", and skip drops the first
				// owner.GenericArguments.Count entries of the nested type's list, which the code
				// treats as the owner's. Example: owner with one argument and a nested list of two
				// gives "Outer(Of T).Inner(Of U)".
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
				WriteType(arrayType.ElementType);
				// The comma count is rank minus one: one dimension gives "()", two give "(,)", and
				// a count of zero still gives "()" because of Math.Max.
				formatter.Write("(" + new string(',', Math.Max(0, arrayType.Dimensions.Count - 1)) + ")");
				return;
			}
			IPointerType pointerType = value as IPointerType;
			if (pointerType != null) {
				WriteType(pointerType.ElementType);
				formatter.Write("*");
				return;
			}
			IReferenceType referenceType = value as IReferenceType;
			// A by-reference type writes only its element type; the ByRef keyword is written by
			// WriteParameters, which tests for IReferenceType itself.
			if (referenceType != null) {
				WriteType(referenceType.ElementType);
				return;
			}
			// Optional and required modifiers have no Visual Basic spelling, so only the modified
			// type is written.
			IOptionalModifier optionalModifier = value as IOptionalModifier;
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
				// A generic argument is looked up at its Position in its owner's argument list.
				// When the owner is missing, the position is out of range, or the lookup returns
				// this same argument (which would recurse forever), a placeholder is written
				// instead, e.g. position 2 gives "T2".
				IType resolved = (genericArgument.Owner != null) && (genericArgument.Position < genericArgument.Owner.GenericArguments.Count) ? genericArgument.Owner.GenericArguments[genericArgument.Position] : null;
				if ((resolved != null) && (resolved != value)) {
					WriteType(resolved);
				} else {
					formatter.Write("T" + genericArgument.Position.ToString(CultureInfo.InvariantCulture));
				}
				return;
			}
			// These three constraint kinds are written as keywords, as they appear in the
			// constraint list of WriteGenericParameters.
			if (value is IDefaultConstructorConstraint) {
				formatter.WriteKeyword("New");
				return;
			}
			if (value is IReferenceTypeConstraint) {
				formatter.WriteKeyword("Class");
				return;
			}
			if (value is IValueTypeConstraint) {
				formatter.WriteKeyword("Structure");
				return;
			}
			// A function pointer type is written as a reference to System.IntPtr.
			if (value is IFunctionPointer) {
				formatter.WriteReference("IntPtr", "System.IntPtr", null);
				return;
			}
			// Any other type kind falls back to its ToString, and a null type to "?".
			formatter.Write((value != null) ? value.ToString() : "?");
		}

		private void WriteGenericArguments(ITypeCollection arguments, int skip) {
			// Nothing is written when no arguments remain after skip, e.g. count 1 with skip 1, so
			// an empty "(Of )" never appears.
			if ((arguments == null) || (arguments.Count <= skip)) {
				return;
			}
			formatter.Write("(");
			formatter.WriteKeyword("Of");
			formatter.Write(" ");
			for (int i = skip; i < arguments.Count; i++) {
				if (i != skip) {
					formatter.Write(", ");
				}
				WriteType(arguments[i]);
			}
			formatter.Write(")");
		}

		/// <summary>
		/// Declared generic parameters with their variance and constraints, as "(Of In T As {Class,
		/// New})".
		/// </summary>
		private void WriteGenericParameters(ITypeCollection parameters, int skip) {
			if ((parameters == null) || (parameters.Count <= skip)) {
				return;
			}
			formatter.Write("(");
			formatter.WriteKeyword("Of");
			formatter.Write(" ");
			for (int i = skip; i < parameters.Count; i++) {
				if (i != skip) {
					formatter.Write(", ");
				}
				IGenericParameter parameter = parameters[i] as IGenericParameter;
				if (parameter == null) {
					WriteType(parameters[i]);
					continue;
				}
				// Covariant gives "Out", contravariant gives "In", and an invariant parameter gets
				// no word.
				if (parameter.Variance == GenericParameterVariance.Covariant) {
					formatter.WriteKeyword("Out");
					formatter.Write(" ");
				} else if (parameter.Variance == GenericParameterVariance.Contravariant) {
					formatter.WriteKeyword("In");
					formatter.Write(" ");
				}
				formatter.WriteDeclaration(parameter.Name, parameter);
				if (parameter.Constraints.Count > 0) {
					formatter.Write(" ");
					formatter.WriteKeyword("As");
					formatter.Write(" ");
					// Braces appear only with several constraints: one gives "As Class", two give
					// "As {Class, New}".
					if (parameter.Constraints.Count > 1) {
						formatter.Write("{");
					}
					for (int j = 0; j < parameter.Constraints.Count; j++) {
						if (j != 0) {
							formatter.Write(", ");
						}
						WriteType(parameter.Constraints[j]);
					}
					if (parameter.Constraints.Count > 1) {
						formatter.Write("}");
					}
				}
			}
			formatter.Write(")");
		}

		#endregion

		#region Modifiers, attributes, documentation

		/// <summary>
		/// Every public Write* method wraps its output in the disposable returned here; what it
		/// does with writerDelegate lives in LanguageWriterHelper.
		/// </summary>
		private IDisposable Scope(object value) {
			return LanguageWriterHelper.Scope(writerDelegate, value);
		}

		private void WriteKeywords(params string[] keywords) {
			foreach (string keyword in keywords) {
				// Null or empty entries are skipped, so callers can pass "condition ? keyword :
				// null" for each optional modifier. Each written keyword is followed by a space,
				// so the next token can follow directly.
				if (!String.IsNullOrEmpty(keyword)) {
					formatter.WriteKeyword(keyword);
					formatter.Write(" ");
				}
			}
		}

		private static string Visibility(MethodVisibility value) {
			switch (value) {
				case MethodVisibility.Public: return "Public";
				case MethodVisibility.Family: return "Protected";
				case MethodVisibility.Assembly: return "Friend";
				case MethodVisibility.FamilyOrAssembly: return "Protected Friend";
				case MethodVisibility.FamilyAndAssembly: return "Private Protected";
				// Any visibility not listed falls to "Private".
				default: return "Private";
			}
		}

		private static string Visibility(TypeVisibility value) {
			switch (value) {
				case TypeVisibility.Public:
				case TypeVisibility.NestedPublic: return "Public";
				case TypeVisibility.NestedPrivate: return "Private";
				case TypeVisibility.NestedFamily: return "Protected";
				case TypeVisibility.NestedFamilyOrAssembly: return "Protected Friend";
				case TypeVisibility.NestedFamilyAndAssembly: return "Private Protected";
				// Any visibility not listed, including non-public top-level types, falls to
				// "Friend".
				default: return "Friend";
			}
		}

		private bool Shows(object value) {
			// Filtering by visibility is done by NameFormatter.IsVisible with the configured
			// visibility setting, or with null when there is no configuration.
			return NameFormatter.IsVisible(value, (configuration != null) ? configuration.Visibility : null);
		}

		private void WriteDocumentation(IDocumentationProvider value) {
			// Documentation is off unless ShowDocumentation is "true", and an empty documentation
			// string writes nothing.
			if (!Option("ShowDocumentation", false) || String.IsNullOrEmpty(value.Documentation)) {
				return;
			}
			// Carriage returns are removed first so CRLF text splits on "\n" alone; every line is
			// trimmed and blank lines are dropped. Example: "  <summary>\r\n  Adds.\r\n" gives
			// "''' <summary>" and "''' Adds.".
			foreach (string line in value.Documentation.Replace("\r", "").Split('\n')) {
				if (line.Trim().Length > 0) {
					formatter.WriteComment("''' " + line.Trim());
					formatter.WriteLine();
				}
			}
		}

		/// <summary>
		/// Each attribute goes on its own line before the declaration; target is "Assembly" or
		/// "Module" for those, null otherwise.
		/// </summary>
		private void WriteAttributes(ICustomAttributeProvider value, string target) {
			// Attributes are shown unless ShowCustomAttributes is set to something other than
			// "true".
			if (!Option("ShowCustomAttributes", true)) {
				return;
			}
			foreach (ICustomAttribute attribute in value.Attributes) {
				formatter.Write("<");
				if (target != null) {
					formatter.WriteKeyword(target);
					formatter.Write(": ");
				}
				WriteAttribute(attribute);
				formatter.Write(">");
				formatter.WriteLine();
			}
		}

		private void WriteAttribute(ICustomAttribute value) {
			ITypeReference type = value.Constructor.DeclaringType as ITypeReference;
			string name = (type != null) ? Clean(type.Name) : value.Constructor.Name;
			// The suffix is trimmed only when a name remains: "ObsoleteAttribute" becomes
			// "Obsolete", while a type named just "Attribute" (length 9) is kept whole.
			if (name.EndsWith("Attribute") && (name.Length > 9)) {
				name = name.Substring(0, name.Length - 9);
			}
			formatter.WriteReference(name, (type != null) ? NameFormatter.GetFullName(type) : name, value.Constructor);
			if (value.Arguments.Count > 0) {
				formatter.Write("(");
				for (int i = 0; i < value.Arguments.Count; i++) {
					if (i != 0) {
						formatter.Write(", ");
					}
					// Named arguments are written as "Name:=value"; positional ones as the bare
					// expression.
					IMemberInitializerExpression named = value.Arguments[i] as IMemberInitializerExpression;
					if (named != null) {
						formatter.WriteReference(named.Member.Name, NameFormatter.GetFullName(named.Member), named.Member);
						formatter.Write(":=");
						WriteExpression(named.Value, 0);
					} else {
						WriteExpression(value.Arguments[i], 0);
					}
				}
				formatter.Write(")");
			}
		}

		private void WriteParameters(IParameterDeclarationCollection parameters) {
			formatter.Write("(");
			for (int i = 0; i < parameters.Count; i++) {
				if (i != 0) {
					formatter.Write(", ");
				}
				IParameterDeclaration parameter = parameters[i];
				// ParamArray is detected only from the ParamArrayAttribute on the parameter and
				// only while attributes are shown, so with ShowCustomAttributes off a parameter
				// array loses its keyword. No other parameter attribute is written.
				if (Option("ShowCustomAttributes", true)) {
					foreach (ICustomAttribute attribute in parameter.Attributes) {
						ITypeReference type = attribute.Constructor.DeclaringType as ITypeReference;
						if ((type != null) && (type.Name == "ParamArrayAttribute")) {
							formatter.WriteKeyword("ParamArray");
							formatter.Write(" ");
						}
					}
				}
				// ByRef is chosen from the by-reference parameter type, and WriteType then writes
				// that type's element type, so "ByRef x As Integer" carries no extra marker.
				formatter.WriteKeyword((parameter.ParameterType is IReferenceType) ? "ByRef" : "ByVal");
				formatter.Write(" ");
				formatter.WriteDeclaration(parameter.Name, parameter);
				formatter.Write(" ");
				formatter.WriteKeyword("As");
				formatter.Write(" ");
				WriteType(parameter.ParameterType);
			}
			formatter.Write(")");
		}

		private void WriteAsType(IType value) {
			formatter.Write(" ");
			formatter.WriteKeyword("As");
			formatter.Write(" ");
			WriteType(value);
		}

		#endregion

		#region ILanguageWriter Members

		/// <summary>
		/// Single-line comments use the apostrophe form and end the line.
		/// </summary>
		private void WriteCommentLine(string text) {
			formatter.WriteComment("' " + text);
			formatter.WriteLine();
		}

		public void WriteAssembly(IAssembly value) {
			// The header line holds the name and version, followed by a blank line, then one
			// comment line per detail; assembly-level attributes come last with the "Assembly:"
			// target.
			formatter.WriteComment("' Assembly ");
			formatter.WriteDeclaration(value.Name, value);
			if (value.Version != null) {
				formatter.WriteComment(", Version " + value.Version);
			}
			formatter.WriteLine();
			formatter.WriteLine();
			WriteCommentLine("Location: " + value.Location);
			WriteCommentLine("Name: " + FullName(value));
			WriteCommentLine("Type: " + value.Type);
			if (value.Attributes.Count > 0) {
				formatter.WriteLine();
				WriteAttributes(value, "Assembly");
			}
		}

		public void WriteAssemblyReference(IAssemblyReference value) {
			formatter.WriteComment("' Assembly Reference ");
			formatter.WriteDeclaration(value.Name, value);
			formatter.WriteLine();
			formatter.WriteLine();
			if (value.Version != null) {
				WriteCommentLine("Version: " + value.Version);
			}
			WriteCommentLine("Name: " + FullName(value));
		}

		public void WriteModule(IModule value) {
			formatter.WriteComment("' Module ");
			formatter.WriteDeclaration(value.Name, value);
			formatter.WriteLine();
			formatter.WriteLine();
			WriteCommentLine("Version: " + value.Version);
			WriteCommentLine("Location: " + value.Location);
			if (value.TargetRuntimeVersion != null) {
				WriteCommentLine("Runtime: " + value.TargetRuntimeVersion);
			}
			// The architecture line is skipped when PlatForm.GetPlatForm returns null.
			string platform = PlatForm.GetPlatForm(value);
			if (platform != null) {
				WriteCommentLine("Architecture: " + platform);
			}
			if (value.Attributes.Count > 0) {
				formatter.WriteLine();
				WriteAttributes(value, "Module");
			}
		}

		public void WriteModuleReference(IModuleReference value) {
			formatter.WriteComment("' Module Reference ");
			formatter.WriteDeclaration(value.Name, value);
			formatter.WriteLine();
		}

		public void WriteResource(IResource value) {
			formatter.WriteComment("' " + value.Visibility + " Resource ");
			formatter.WriteDeclaration(value.Name, value);
			formatter.WriteLine();
			IEmbeddedResource embedded = value as IEmbeddedResource;
			if ((embedded != null) && (embedded.Value != null)) {
				// The size is the length of the embedded data, so a resource with no data gets no
				// size line.
				WriteCommentLine("Size: " + embedded.Value.Length.ToString(CultureInfo.InvariantCulture) + " bytes");
			}
			IFileResource file = value as IFileResource;
			if (file != null) {
				WriteCommentLine("Location: " + file.Location);
			}
		}

		/// <summary>
		/// Imports come first when ShowNamespaceImports is set; the types only when
		/// ShowNamespaceBody is set. The unnamed namespace gets no Namespace block.
		/// </summary>
		public void WriteNamespace(INamespace value) {
			// Imports are off unless ShowNamespaceImports is set. The collected names are sorted
			// with ArrayList's default comparer, and a blank line follows only when at least one
			// Imports line was written.
			if (Option("ShowNamespaceImports", false)) {
				NamespaceCollector collector = new NamespaceCollector();
				collector.VisitNamespace(value);
				ArrayList names = new ArrayList(collector.Namespaces);
				names.Sort();
				foreach (string name in names) {
					formatter.WriteKeyword("Imports");
					formatter.Write(" ");
					formatter.Write(name);
					formatter.WriteLine();
				}
				if (names.Count > 0) {
					formatter.WriteLine();
				}
			}
			// The unnamed namespace gets no Namespace line, no indent and no End Namespace, so its
			// types sit at the outer level.
			bool named = !String.IsNullOrEmpty(value.Name);
			if (named) {
				formatter.WriteKeyword("Namespace");
				formatter.Write(" ");
				formatter.WriteDeclaration(value.Name, value);
				formatter.WriteLine();
			}
			// With ShowNamespaceBody off, a named namespace writes only its Namespace line, with
			// no End Namespace.
			if (Option("ShowNamespaceBody", false)) {
				if (named) {
					formatter.WriteIndent();
				}
				// Types are separated by one blank line; none comes before the first.
				for (int i = 0; i < value.Types.Count; i++) {
					if (i != 0) {
						formatter.WriteLine();
					}
					WriteTypeDeclaration(value.Types[i]);
				}
				if (named) {
					formatter.WriteOutdent();
					formatter.WriteKeyword("End Namespace");
					formatter.WriteLine();
				}
			}
		}

		public void WriteTypeDeclaration(ITypeDeclaration value) {
			using (Scope(value)) {
				WriteDeclaration(value);
			}
		}

		private void WriteDeclaration(ITypeDeclaration value) {
			WriteDocumentation(value);
			WriteAttributes(value, null);
			// A delegate is written as a single Delegate Sub or Function line instead of a type
			// block.
			if (NameFormatter.IsDelegate(value)) {
				WriteDelegate(value);
				return;
			}
			// The kind is chosen in order: interface first, then enum, then value type as
			// Structure, and anything else as Class.
			string kind = value.Interface ? "Interface" : TypeDeclarationFilter.IsEnum(value) ? "Enum" : IsValueType(value) ? "Structure" : "Class";
			WriteKeywords(Visibility(value.Visibility));
			if (kind == "Class") {
				// A class marked both abstract and sealed, which can have no instances and no
				// subclasses, is written as a Module, and then neither MustInherit nor
				// NotInheritable appears.
				if (value.Abstract && value.Sealed) {
					kind = "Module";
				} else {
					WriteKeywords(value.Abstract ? "MustInherit" : null, value.Sealed ? "NotInheritable" : null);
				}
			}
			formatter.WriteKeyword(kind);
			formatter.Write(" ");
			formatter.WriteDeclaration(Clean(value.Name), value);
			ITypeReference owner = value.Owner as ITypeReference;
			// The owner's generic parameters are skipped, as in WriteType, so a nested generic
			// type lists only its own.
			WriteGenericParameters(value.GenericArguments, (owner != null) ? owner.GenericArguments.Count : 0);
			if (kind == "Enum") {
				foreach (IFieldDeclaration field in value.Fields) {
					ITypeReference underlying = field.FieldType as ITypeReference;
					// The underlying type comes from the value__ field; Integer is left out, so
					// only e.g. "Enum Flags As Byte" shows a type.
					if ((field.Name == "value__") && (underlying != null) && (underlying.Name != "Int32")) {
						WriteAsType(underlying);
					}
				}
			}
			formatter.WriteLine();
			// With ShowTypeDeclarationBody off only the header line is written, with no End line.
			if (!Option("ShowTypeDeclarationBody", true)) {
				return;
			}
			formatter.WriteIndent();
			// Inherits is written only for classes whose base is not Object; structures and enums
			// never show their base type.
			if ((kind == "Class") && (value.BaseType != null) && !IsBaseType(value, "Object")) {
				formatter.WriteKeyword("Inherits");
				formatter.Write(" ");
				WriteType(value.BaseType);
				formatter.WriteLine();
			}
			if (value.Interfaces.Count > 0) {
				// An interface lists the interfaces it extends with Inherits; other kinds use
				// Implements.
				formatter.WriteKeyword(value.Interface ? "Inherits" : "Implements");
				formatter.Write(" ");
				for (int i = 0; i < value.Interfaces.Count; i++) {
					if (i != 0) {
						formatter.Write(", ");
					}
					WriteType(value.Interfaces[i]);
				}
				formatter.WriteLine();
			}
			// A blank line separates the Inherits and Implements lines from the members; enums get
			// none.
			if ((kind != "Enum") && ((value.Interfaces.Count > 0) || ((kind == "Class") && (value.BaseType != null) && !IsBaseType(value, "Object")))) {
				formatter.WriteLine();
			}
			if (kind == "Enum") {
				foreach (IFieldDeclaration field in value.Fields) {
					// Enum members are the fields that are neither special-named nor value__,
					// which holds the underlying value.
					if (!field.SpecialName && !field.RuntimeSpecialName && (field.Name != "value__")) {
						WriteFieldDeclaration(field);
					}
				}
			} else {
				WriteMembers(value);
			}
			formatter.WriteOutdent();
			formatter.WriteKeyword("End " + kind);
			formatter.WriteLine();
		}

		/// <summary>
		/// Members are grouped under comment headers in the order events, methods, properties,
		/// fields and nested types; accessors of properties and events show inside them, not as
		/// methods.
		/// </summary>
		private void WriteMembers(ITypeDeclaration value) {
			// Accessor methods of events and properties are collected so they are left out of the
			// Methods group; they are written inside their event or property instead.
			ArrayList accessors = new ArrayList();
			foreach (IEventDeclaration item in value.Events) {
				accessors.Add(Resolve(item.AddMethod));
				accessors.Add(Resolve(item.RemoveMethod));
				accessors.Add(Resolve(item.InvokeMethod));
			}
			foreach (IPropertyDeclaration item in value.Properties) {
				accessors.Add(Resolve(item.GetMethod));
				accessors.Add(Resolve(item.SetMethod));
			}
			ArrayList methods = new ArrayList();
			foreach (IMethodDeclaration item in value.Methods) {
				if (!accessors.Contains(item)) {
					methods.Add(item);
				}
			}
			// first records whether any group has been written yet, so a blank line goes only
			// between groups and never before the first.
			bool first = true;
			first = WriteGroup("Events", value.Events, first);
			first = WriteGroup("Methods", methods, first);
			first = WriteGroup("Properties", value.Properties, first);
			first = WriteGroup("Fields", value.Fields, first);
			WriteGroup("Nested Types", value.NestedTypes, first);
		}

		private bool WriteGroup(string title, ICollection items, bool first) {
			ArrayList members = new ArrayList();
			// Members are filtered by Shows before counting, so a group whose members are all
			// hidden writes neither its header nor a blank line, and first passes through
			// unchanged.
			foreach (object item in items) {
				if (Shows(item)) {
					members.Add(item);
				}
			}
			if (members.Count == 0) {
				return first;
			}
			if (!first) {
				formatter.WriteLine();
			}
			WriteCommentLine(title);
			for (int i = 0; i < members.Count; i++) {
				object member = members[i];
				// Methods, properties and nested types are separated by blank lines, while fields
				// and events follow each other directly.
				if ((i != 0) && !(member is IFieldDeclaration) && !(member is IEventDeclaration)) {
					formatter.WriteLine();
				}
				if (member is IEventDeclaration) {
					WriteEventDeclaration((IEventDeclaration) member);
				} else if (member is IMethodDeclaration) {
					WriteMethodDeclaration((IMethodDeclaration) member);
				} else if (member is IPropertyDeclaration) {
					WritePropertyDeclaration((IPropertyDeclaration) member);
				} else if (member is IFieldDeclaration) {
					WriteFieldDeclaration((IFieldDeclaration) member);
				} else {
					// The only collection left in this group dispatch is the nested types.
					WriteTypeDeclaration((ITypeDeclaration) member);
				}
			}
			return false;
		}

		private void WriteDelegate(ITypeDeclaration value) {
			IMethodDeclaration invoke = null;
			// The Invoke method supplies the signature; if several share the name the last one
			// wins. Without an Invoke the line is "Delegate Sub Name" with no parameter list.
			foreach (IMethodDeclaration method in value.Methods) {
				if (method.Name == "Invoke") {
					invoke = method;
				}
			}
			WriteKeywords(Visibility(value.Visibility), "Delegate");
			bool function = (invoke != null) && !IsVoid(invoke.ReturnType.Type);
			formatter.WriteKeyword(function ? "Function" : "Sub");
			formatter.Write(" ");
			formatter.WriteDeclaration(Clean(value.Name), value);
			ITypeReference owner = value.Owner as ITypeReference;
			WriteGenericParameters(value.GenericArguments, (owner != null) ? owner.GenericArguments.Count : 0);
			if (invoke != null) {
				WriteParameters(invoke.Parameters);
				if (function) {
					WriteAsType(invoke.ReturnType.Type);
				}
			}
			formatter.WriteLine();
		}

		/// <summary>
		/// Only special-name methods reach this lookup; a name not in the table, such as a property
		/// accessor, gives null and the method is written as an ordinary Sub or Function. Unary and
		/// binary forms share one symbol, and both conversions become CType.
		/// </summary>
		private static string OperatorName(string name) {
			switch (name) {
				case "op_Addition": case "op_UnaryPlus": return "+";
				case "op_Subtraction": case "op_UnaryNegation": return "-";
				case "op_Multiply": return "*";
				case "op_Division": return "/";
				case "op_IntegerDivision": return "\\";
				case "op_Modulus": return "Mod";
				case "op_Exponent": return "^";
				case "op_Concatenate": return "&";
				case "op_Equality": return "=";
				case "op_Inequality": return "<>";
				case "op_LessThan": return "<";
				case "op_LessThanOrEqual": return "<=";
				case "op_GreaterThan": return ">";
				case "op_GreaterThanOrEqual": return ">=";
				case "op_BitwiseAnd": return "And";
				case "op_BitwiseOr": return "Or";
				case "op_ExclusiveOr": return "Xor";
				case "op_LogicalNot": case "op_OnesComplement": return "Not";
				case "op_LeftShift": return "<<";
				case "op_RightShift": return ">>";
				case "op_True": return "IsTrue";
				case "op_False": return "IsFalse";
				case "op_Implicit": case "op_Explicit": return "CType";
			}
			return null;
		}

		/// <summary>
		/// Writes "Public Overridable Function Name(Of T)(ByVal a As Integer) As Integer" and, when
		/// ShowMethodDeclarationBody is set and the body is translated, its statements and the End
		/// line. Constructors are "Sub New", operators "Operator".
		/// </summary>
		public void WriteMethodDeclaration(IMethodDeclaration value) {
			using (Scope(value)) {
				WriteDeclaration(value);
			}
		}

		private void WriteDeclaration(IMethodDeclaration value) {
			WriteDocumentation(value);
			WriteAttributes(value, null);
			// Interface members get no modifiers, no Implements clause and no body.
			bool inInterface = InInterface(value);
			bool function = !IsVoid(value.ReturnType.Type);
			string op = value.SpecialName ? OperatorName(value.Name) : null;
			string kind = (op != null) ? "Operator" : function ? "Function" : "Sub";
			if (!inInterface) {
				WriteKeywords(Visibility(value.Visibility));
				if (value.Static) {
					WriteKeywords("Shared");
				}
				if (op == null) {
					// Example: abstract gives MustOverride; virtual with a new slot and not final
					// gives Overridable; virtual reusing a slot gives Overrides, with
					// NotOverridable before it when final. Virtual, new slot and final together
					// writes no modifier.
					if (value.Abstract) {
						WriteKeywords("MustOverride");
					} else if (value.Virtual && value.NewSlot && !value.Final) {
						WriteKeywords("Overridable");
					} else if (value.Virtual && !value.NewSlot) {
						WriteKeywords(value.Final ? "NotOverridable" : null, "Overrides");
					}
				} else if (value.Name == "op_Implicit") {
					WriteKeywords("Widening");
				} else if (value.Name == "op_Explicit") {
					WriteKeywords("Narrowing");
				}
			}
			formatter.WriteKeyword(kind);
			formatter.Write(" ");
			// Instance and static constructors both become "Sub New"; the static one is marked by
			// the Shared keyword written above.
			if ((value.Name == ".ctor") || (value.Name == ".cctor")) {
				formatter.WriteKeyword("New");
			} else if (op != null) {
				formatter.WriteDeclaration(op, value);
			} else {
				formatter.WriteDeclaration(value.Name, value);
				// Generic parameters are written only for ordinary named methods, never for
				// constructors or operators.
				WriteGenericParameters(value.GenericArguments, 0);
			}
			WriteParameters(value.Parameters);
			if (function) {
				WriteAsType(value.ReturnType.Type);
			}
			if (!inInterface) {
				// Each explicit override becomes part of one Implements clause, e.g. " Implements
				// IDisposable.Dispose, IOther.Close".
				for (int i = 0; i < value.Overrides.Count; i++) {
					formatter.Write((i == 0) ? " " : ", ");
					if (i == 0) {
						formatter.WriteKeyword("Implements");
						formatter.Write(" ");
					}
					IMethodReference target = value.Overrides[i];
					if (target.DeclaringType != null) {
						WriteType(target.DeclaringType);
						formatter.Write(".");
					}
					formatter.WriteReference(target.Name, NameFormatter.GetFullName(target), target);
				}
			}
			formatter.WriteLine();
			// Interface members, abstract methods and bodies switched off by
			// ShowMethodDeclarationBody end after the signature with no End line.
			if (inInterface || value.Abstract || !Option("ShowMethodDeclarationBody", true)) {
				return;
			}
			formatter.WriteIndent();
			IConstructorDeclaration constructor = value as IConstructorDeclaration;
			// A constructor initializer, such as a call to the base constructor, is written as the
			// first line of the body.
			if ((constructor != null) && (constructor.Initializer != null)) {
				WriteExpression(constructor.Initializer, 0);
				formatter.WriteLine();
			}
			// A body that is not a block statement writes nothing, but the indent and End line are
			// still balanced.
			WriteBody(value.Body as IBlockStatement);
			formatter.WriteOutdent();
			formatter.WriteKeyword("End " + kind);
			formatter.WriteLine();
		}

		private void WriteBody(IBlockStatement body) {
			if (body != null) {
				// The enclosing loop stack is saved and emptied while a body is written and
				// restored after it, so an Exit or Continue in an anonymous method or accessor
				// body never names a loop of the code around it.
				ArrayList saved = new ArrayList(blocks);
				blocks.Clear();
				WriteStatement(body);
				blocks.Clear();
				blocks.AddRange(saved);
			}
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
			// An enum member is written as just its name and optional value, with no modifiers or
			// type.
			if ((type != null) && TypeDeclarationFilter.IsEnum(type)) {
				formatter.WriteDeclaration(value.Name, value);
				if (value.Initializer != null) {
					formatter.Write(" = ");
					WriteExpression(value.Initializer, 0);
				}
				formatter.WriteLine();
				return;
			}
			// Field visibility is converted to method visibility so the method table supplies the
			// keyword.
			WriteKeywords(Visibility(ToMethodVisibility(value.Visibility)));
			// Const replaces Shared and ReadOnly, which are written only for non-literal fields.
			if (value.Literal) {
				WriteKeywords("Const");
			} else {
				WriteKeywords(value.Static ? "Shared" : null, value.ReadOnly ? "ReadOnly" : null);
			}
			formatter.WriteDeclaration(value.Name, value);
			WriteAsType(value.FieldType);
			if (value.Initializer != null) {
				formatter.Write(" = ");
				WriteExpression(value.Initializer, 0);
			}
			formatter.WriteLine();
		}

		/// <summary>
		/// Modifiers come from the getter, or the setter when there is none. A property with
		/// parameters named Item is the Default one.
		/// </summary>
		public void WritePropertyDeclaration(IPropertyDeclaration value) {
			using (Scope(value)) {
				WriteDeclaration(value);
			}
		}

		private void WriteDeclaration(IPropertyDeclaration value) {
			WriteDocumentation(value);
			WriteAttributes(value, null);
			IMethodDeclaration getter = Resolve(value.GetMethod);
			IMethodDeclaration setter = Resolve(value.SetMethod);
			// Modifiers come from the getter or, failing that, the setter; when neither resolves,
			// no visibility or overriding words are written.
			IMethodDeclaration accessor = getter ?? setter;
			bool inInterface = InInterface(value);
			if ((value.Name == "Item") && (value.Parameters.Count > 0)) {
				WriteKeywords("Default");
			}
			if (!inInterface && (accessor != null)) {
				WriteKeywords(Visibility(accessor.Visibility), accessor.Static ? "Shared" : null);
				if (accessor.Abstract) {
					WriteKeywords("MustOverride");
				} else if (accessor.Virtual && accessor.NewSlot && !accessor.Final) {
					WriteKeywords("Overridable");
				} else if (accessor.Virtual && !accessor.NewSlot) {
					WriteKeywords(accessor.Final ? "NotOverridable" : null, "Overrides");
				}
			}
			// ReadOnly and WriteOnly test the accessor references themselves, not their resolved
			// declarations.
			if ((value.GetMethod == null) || (value.SetMethod == null)) {
				WriteKeywords((value.SetMethod == null) ? "ReadOnly" : "WriteOnly");
			}
			formatter.WriteKeyword("Property");
			formatter.Write(" ");
			formatter.WriteDeclaration(value.Name, value);
			if (value.Parameters.Count > 0) {
				WriteParameters(value.Parameters);
			}
			WriteAsType(value.PropertyType);
			if (value.Initializer != null) {
				formatter.Write(" = ");
				WriteExpression(value.Initializer, 0);
			}
			formatter.WriteLine();
			// The body block is written only when an accessor resolved, it is not abstract, the
			// property is outside an interface and ShowMethodDeclarationBody is on.
			if (inInterface || (accessor == null) || accessor.Abstract || !Option("ShowMethodDeclarationBody", true)) {
				return;
			}
			formatter.WriteIndent();
			if (getter != null) {
				formatter.WriteKeyword("Get");
				formatter.WriteLine();
				formatter.WriteIndent();
				WriteBody(getter.Body as IBlockStatement);
				formatter.WriteOutdent();
				formatter.WriteKeyword("End Get");
				formatter.WriteLine();
			}
			if (setter != null) {
				formatter.WriteKeyword("Set");
				// Only the setter's last parameter is the new value; any earlier ones are the
				// index parameters already written on the Property line. Example: an Item setter
				// with (index, value) gives "Set(ByVal value As T)".
				if (setter.Parameters.Count > 0) {
					IParameterDeclarationCollection all = setter.Parameters;
					formatter.Write("(");
					formatter.WriteKeyword("ByVal");
					formatter.Write(" ");
					formatter.WriteDeclaration(all[all.Count - 1].Name, all[all.Count - 1]);
					WriteAsType(all[all.Count - 1].ParameterType);
					formatter.Write(")");
				}
				formatter.WriteLine();
				formatter.WriteIndent();
				WriteBody(setter.Body as IBlockStatement);
				formatter.WriteOutdent();
				formatter.WriteKeyword("End Set");
				formatter.WriteLine();
			}
			formatter.WriteOutdent();
			formatter.WriteKeyword("End Property");
			formatter.WriteLine();
		}

		public void WriteEventDeclaration(IEventDeclaration value) {
			using (Scope(value)) {
				WriteDeclaration(value);
			}
		}

		/// <summary>
		/// With ShowMethodDeclarationBody and accessor bodies, a Custom Event with its AddHandler,
		/// RemoveHandler and (where there is a raise method) RaiseEvent blocks.
		/// </summary>
		private void WriteDeclaration(IEventDeclaration value) {
			WriteDocumentation(value);
			WriteAttributes(value, null);
			IMethodDeclaration adder = Resolve(value.AddMethod);
			IMethodDeclaration remover = Resolve(value.RemoveMethod);
			bool inInterface = InInterface(value);
			if (!inInterface && (adder != null)) {
				// Visibility and Shared come from the add accessor; without one none are written.
				WriteKeywords(Visibility(adder.Visibility), adder.Static ? "Shared" : null);
			}
			// The Custom form needs both add and remove bodies as blocks; otherwise only the
			// single "Event Name As Type" line is written.
			bool custom = !inInterface && Option("ShowMethodDeclarationBody", true)
				&& (adder != null) && (adder.Body is IBlockStatement) && (remover != null) && (remover.Body is IBlockStatement);
			if (custom) {
				WriteKeywords("Custom");
			}
			formatter.WriteKeyword("Event");
			formatter.Write(" ");
			formatter.WriteDeclaration(value.Name, value);
			WriteAsType(value.EventType);
			formatter.WriteLine();
			if (!custom) {
				return;
			}
			formatter.WriteIndent();
			WriteAccessor("AddHandler", adder);
			WriteAccessor("RemoveHandler", remover);
			// The RaiseEvent block is left out when the raise method does not resolve, since
			// WriteAccessor returns on null.
			WriteAccessor("RaiseEvent", Resolve(value.InvokeMethod));
			formatter.WriteOutdent();
			formatter.WriteKeyword("End Event");
			formatter.WriteLine();
		}

		private void WriteAccessor(string keyword, IMethodDeclaration accessor) {
			if (accessor == null) {
				return;
			}
			formatter.WriteKeyword(keyword);
			WriteParameters(accessor.Parameters);
			formatter.WriteLine();
			formatter.WriteIndent();
			WriteBody(accessor.Body as IBlockStatement);
			formatter.WriteOutdent();
			formatter.WriteKeyword("End " + keyword);
			formatter.WriteLine();
		}

		public void WriteExpression(IExpression value) {
			WriteExpression(value, 0);
		}

		/// <summary>
		/// Statements other than blocks report their IL offset to the writer delegate, if any.
		/// </summary>
		public void WriteStatement(IStatement value) {
			// C# allows a null resource in using, which then disposes nothing, so block statements
			// run without a scope and only the statements inside them get one.
			using ((value is IBlockStatement) ? null : Scope(value)) {
				WriteStatementLine(value);
			}
		}

		private void WriteStatementLine(IStatement value) {
			if (value == null) {
				return;
			}
			IBlockStatement block = value as IBlockStatement;
			if (block != null) {
				// A block writes no delimiters of its own; its statements are written in turn at
				// the current indent.
				foreach (IStatement statement in block.Statements) {
					WriteStatement(statement);
				}
				return;
			}
			if (value is IExpressionStatement) {
				WriteExpressionStatement(((IExpressionStatement) value).Expression);
			} else if (value is IConditionStatement) {
				WriteConditionStatement((IConditionStatement) value, false);
			} else if (value is IMethodReturnStatement) {
				IExpression result = ((IMethodReturnStatement) value).Expression;
				formatter.WriteKeyword("Return");
				if (result != null) {
					formatter.Write(" ");
					WriteExpression(result, 0);
				}
				formatter.WriteLine();
			} else if (value is IForStatement) {
				WriteForStatement((IForStatement) value);
			} else if (value is IForEachStatement) {
				IForEachStatement statement = (IForEachStatement) value;
				formatter.WriteKeyword("For Each");
				formatter.Write(" ");
				formatter.WriteDeclaration(statement.Variable.Name, statement.Variable);
				// The loop variable is declared in the header, e.g. "For Each item As String In
				// names", and the body ends with Next.
				WriteAsType(statement.Variable.VariableType);
				formatter.Write(" ");
				formatter.WriteKeyword("In");
				formatter.Write(" ");
				WriteExpression(statement.Expression, 0);
				formatter.WriteLine();
				WriteLoopBody("For", statement.Body, "Next");
			} else if (value is IWhileStatement) {
				IWhileStatement statement = (IWhileStatement) value;
				// A while loop becomes "Do While condition" and ends with Loop.
				formatter.WriteKeyword("Do While");
				formatter.Write(" ");
				WriteExpression(statement.Condition, 0);
				formatter.WriteLine();
				WriteLoopBody("Do", statement.Body, "Loop");
			} else if (value is IDoStatement) {
				IDoStatement statement = (IDoStatement) value;
				formatter.WriteKeyword("Do");
				formatter.WriteLine();
				// "Loop While" is left open by WriteLoopBody, so the condition is written on the
				// same line: "Loop While i < 10".
				WriteLoopBody("Do", statement.Body, "Loop While");
				formatter.Write(" ");
				WriteExpression(statement.Condition, 0);
				formatter.WriteLine();
				return;
			} else if (value is IBreakStatement) {
				// Break exits the innermost construct on the stack; with an empty stack it becomes
				// "Exit Sub".
				formatter.WriteKeyword("Exit " + InnermostBlock(true));
				formatter.WriteLine();
			} else if (value is IContinueStatement) {
				// When the innermost loop was written as Do While from a for statement, its
				// increment is stored on the stack and written here before "Continue Do", so it
				// still runs. A keyword entry is not a statement, the cast gives null and nothing
				// extra is written.
				WriteStatement(InnermostLoop() as IStatement);
				formatter.WriteKeyword("Continue " + InnermostBlock(false));
				formatter.WriteLine();
			} else if (value is ISwitchStatement) {
				WriteSwitchStatement((ISwitchStatement) value);
			} else if (value is ITryCatchFinallyStatement) {
				WriteTryStatement((ITryCatchFinallyStatement) value);
			} else if (value is IThrowExceptionStatement) {
				IExpression exception = ((IThrowExceptionStatement) value).Expression;
				formatter.WriteKeyword("Throw");
				if (exception != null) {
					formatter.Write(" ");
					WriteExpression(exception, 0);
				}
				formatter.WriteLine();
			} else if (value is IUsingStatement) {
				IUsingStatement statement = (IUsingStatement) value;
				// Using and SyncLock share one shape: a header expression, an indented body and an
				// end line.
				WriteBlockStatement("Using", statement.Expression, statement.Body, "End Using");
			} else if (value is ILockStatement) {
				ILockStatement statement = (ILockStatement) value;
				WriteBlockStatement("SyncLock", statement.Expression, statement.Body, "End SyncLock");
			} else if (value is IFixedStatement) {
				// Visual Basic has no pinning: the pinned variable is declared with a comment.
				IFixedStatement statement = (IFixedStatement) value;
				formatter.WriteKeyword("Dim");
				formatter.Write(" ");
				formatter.WriteDeclaration(statement.Variable.Name, statement.Variable);
				WriteAsType(statement.Variable.VariableType);
				formatter.Write(" = ");
				WriteExpression(statement.Expression, 0);
				formatter.Write(" ");
				formatter.WriteComment("' pinned");
				formatter.WriteLine();
				WriteStatement(statement.Body);
			} else if (value is IAttachEventStatement) {
				IAttachEventStatement statement = (IAttachEventStatement) value;
				WriteHandlerStatement("AddHandler", statement.Event, statement.Listener);
			} else if (value is IRemoveEventStatement) {
				IRemoveEventStatement statement = (IRemoveEventStatement) value;
				WriteHandlerStatement("RemoveHandler", statement.Event, statement.Listener);
			} else if (value is IGotoStatement) {
				formatter.WriteKeyword("GoTo");
				// The label name is written as plain text, not as a reference.
				formatter.Write(" " + ((IGotoStatement) value).Name);
				formatter.WriteLine();
			} else if (value is ILabeledStatement) {
				ILabeledStatement statement = (ILabeledStatement) value;
				// A label is written on its own line followed by its statement.
				formatter.WriteDeclaration(statement.Name, statement);
				formatter.Write(":");
				formatter.WriteLine();
				WriteStatement(statement.Statement);
			} else if (value is ICommentStatement) {
				WriteCommentLine(((ICommentStatement) value).Comment.Text);
			} else if (value is IDebugBreakStatement) {
				formatter.WriteKeyword("Stop");
				formatter.WriteLine();
			} else if (value is IMethodYieldReturnStatement) {
				// Yield return becomes Yield and yield break becomes a bare Return.
				formatter.WriteKeyword("Yield");
				formatter.Write(" ");
				WriteExpression(((IMethodYieldReturnStatement) value).Expression, 0);
				formatter.WriteLine();
			} else if (value is IMethodYieldBreakStatement) {
				formatter.WriteKeyword("Return");
				formatter.WriteLine();
			} else if (value is IMemoryCopyStatement) {
				IMemoryCopyStatement statement = (IMemoryCopyStatement) value;
				// Block copy and initialize have no statement form, so they are written as calls
				// with their three operands.
				WriteCall("CopyBlock", statement.Destination, statement.Source, statement.Length);
				formatter.WriteLine();
			} else if (value is IMemoryInitializeStatement) {
				IMemoryInitializeStatement statement = (IMemoryInitializeStatement) value;
				WriteCall("InitBlock", statement.Offset, statement.Value, statement.Length);
				formatter.WriteLine();
			} else {
				// Any other statement kind leaves a comment naming its type, so output continues.
				WriteCommentLine("Unhandled statement " + value.GetType().Name);
			}
		}

		#endregion

		#region Statements

		/// <summary>
		/// Walks from the top of the stack past "Select" entries, so Continue targets the loop
		/// around a Select Case. The result is a keyword string or a stored increment statement, or
		/// null when no loop encloses it.
		/// </summary>
		private object InnermostLoop() {
			for (int i = blocks.Count - 1; i >= 0; i--) {
				if ((blocks[i] as string) != "Select") {
					return blocks[i];
				}
			}
			return null;
		}

		private string InnermostBlock(bool exit) {
			// Exit uses the top entry even if it is "Select"; Continue uses the innermost loop. A
			// non-string entry, which is an increment, and a missing loop both give "Do". Example:
			// stack ["For", "Select"] gives "Exit Select" and "Continue For".
			object block = exit ? ((blocks.Count > 0) ? blocks[blocks.Count - 1] : "Sub") : InnermostLoop();
			return (block as string) ?? "Do";
		}

		private void WriteLoopBody(string kind, IBlockStatement body, string end) {
			formatter.WriteIndent();
			// The keyword is on the stack only while the body is written, so statements after the
			// loop see the outer construct again.
			blocks.Add(kind);
			WriteStatement(body);
			blocks.RemoveAt(blocks.Count - 1);
			formatter.WriteOutdent();
			formatter.WriteKeyword(end);
			if (end != "Loop While") {
				formatter.WriteLine();
			}
		}

		private void WriteBlockStatement(string keyword, IExpression expression, IBlockStatement body, string end) {
			formatter.WriteKeyword(keyword);
			formatter.Write(" ");
			IAssignExpression assign = expression as IAssignExpression;
			// A declaration in the header is written with its type, e.g. "Using r As Reader = New
			// Reader(path)"; any other expression is written as is.
			if ((assign != null) && (assign.Target is IVariableDeclarationExpression)) {
				IVariableDeclaration variable = ((IVariableDeclarationExpression) assign.Target).Variable;
				formatter.WriteDeclaration(variable.Name, variable);
				WriteAsType(variable.VariableType);
				formatter.Write(" = ");
				WriteExpression(assign.Expression, 0);
			} else {
				WriteExpression(expression, 0);
			}
			formatter.WriteLine();
			formatter.WriteIndent();
			WriteStatement(body);
			formatter.WriteOutdent();
			formatter.WriteKeyword(end);
			formatter.WriteLine();
		}

		private void WriteHandlerStatement(string keyword, IEventReferenceExpression target, IExpression listener) {
			formatter.WriteKeyword(keyword);
			formatter.Write(" ");
			WriteExpression(target, 0);
			formatter.Write(", ");
			IDelegateCreateExpression create = listener as IDelegateCreateExpression;
			// A delegate creation becomes the AddressOf form, e.g. "AddHandler button.Click,
			// AddressOf OnClick", with no New around it.
			if (create != null) {
				WriteAddressOf(create);
			} else {
				WriteExpression(listener, 0);
			}
			formatter.WriteLine();
		}

		private void WriteCall(string name, params IExpression[] arguments) {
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
		/// Assignments to a new variable become Dim lines, increments become "+= 1" and a lone
		/// variable declaration is a Dim without value.
		/// </summary>
		private void WriteExpressionStatement(IExpression value) {
			IUnaryExpression unary = value as IUnaryExpression;
			// Operators ordered at or after PreIncrement in the enum are treated as the increment
			// and decrement forms; both pre and post increment give "+=", the others "-=".
			// Example: "i++" gives "i += 1".
			if ((unary != null) && (unary.Operator >= UnaryOperator.PreIncrement)) {
				WriteExpression(unary.Expression, 0);
				bool up = (unary.Operator == UnaryOperator.PreIncrement) || (unary.Operator == UnaryOperator.PostIncrement);
				formatter.Write(up ? " += " : " -= ");
				formatter.WriteLiteral("1");
				formatter.WriteLine();
				return;
			}
			IAssignExpression assign = value as IAssignExpression;
			// A declaration is taken either as an assignment target ("Dim x As Integer = 5") or on
			// its own ("Dim x As Integer").
			IVariableDeclarationExpression declaration = ((assign != null) ? assign.Target : value) as IVariableDeclarationExpression;
			if (declaration != null) {
				formatter.WriteKeyword("Dim");
				formatter.Write(" ");
				formatter.WriteDeclaration(declaration.Variable.Name, declaration.Variable);
				WriteAsType(declaration.Variable.VariableType);
				if (assign != null) {
					formatter.Write(" = ");
					WriteExpression(assign.Expression, 0);
				}
				formatter.WriteLine();
				return;
			}
			WriteExpression(value, 0);
			formatter.WriteLine();
		}

		private void WriteConditionStatement(IConditionStatement value, bool elseIf) {
			formatter.WriteKeyword(elseIf ? "ElseIf" : "If");
			formatter.Write(" ");
			WriteExpression(value.Condition, 0);
			formatter.Write(" ");
			formatter.WriteKeyword("Then");
			formatter.WriteLine();
			formatter.WriteIndent();
			WriteStatement(value.Then);
			formatter.WriteOutdent();
			if ((value.Else != null) && (value.Else.Statements.Count > 0)) {
				// An else that holds exactly one if becomes ElseIf; the recursive call writes the
				// only End If, so returning here avoids a second one.
				if ((value.Else.Statements.Count == 1) && (value.Else.Statements[0] is IConditionStatement)) {
					WriteConditionStatement((IConditionStatement) value.Else.Statements[0], true);
					return;
				}
				formatter.WriteKeyword("Else");
				formatter.WriteLine();
				formatter.WriteIndent();
				WriteStatement(value.Else);
				formatter.WriteOutdent();
			}
			formatter.WriteKeyword("End If");
			formatter.WriteLine();
		}

		/// <summary>
		/// The last value of a counted loop: a constant limit is folded ("To 9"), any other gets
		/// "- 1" or "+ 1" written after it, inside an operator of the given rank.
		/// </summary>
		private void WriteLimit(CountingLoop loop, int rank) {
			ILiteralExpression limit = loop.Limit as ILiteralExpression;
			// Folding needs a nonzero offset and an int literal limit: limit 10 with offset -1
			// gives "9".
			if ((loop.Offset != 0) && (limit != null) && (limit.Value is int)) {
				formatter.WriteLiteral(((int) limit.Value + loop.Offset).ToString(CultureInfo.InvariantCulture));
				return;
			}
			// A nonzero offset writes the limit at the given rank so looser expressions get
			// parentheses: with rank 5, "a + b" (rank 6) gives "(a + b) - 1". With offset 0 the
			// limit is written bare.
			WriteExpression(loop.Limit, (loop.Offset != 0) ? rank : 0);
			if (loop.Offset != 0) {
				formatter.Write((loop.Offset < 0) ? " - " : " + ");
				formatter.WriteLiteral("1");
			}
		}

		/// <summary>
		/// A counting loop ("i = a; i &lt; b; i += k") becomes "For i = a To b - 1 Step k"; any
		/// other shape is written as the initializer and a Do While loop with the increment last.
		/// </summary>
		private void WriteForStatement(IForStatement value) {
			CountingLoop loop = CountingLoop.Match(value);
			if (loop != null) {
				formatter.WriteKeyword("For");
				formatter.Write(" ");
				if (loop.Declares) {
					formatter.WriteDeclaration(loop.Variable.Name, loop.Variable);
					WriteAsType(loop.Variable.VariableType);
				} else {
					formatter.Write(loop.Variable.Name);
				}
				formatter.Write(" = ");
				WriteExpression(loop.Start, 0);
				formatter.Write(" ");
				formatter.WriteKeyword("To");
				formatter.Write(" ");
				// Rank 5 makes any operand looser than Mod, such as an addition, take parentheses
				// before the offset is written.
				WriteLimit(loop, 5);
				// A step of 1 is left out; any other value follows Step, e.g. "Step -1" or "Step
				// 2".
				if (loop.Step != 1) {
					formatter.Write(" ");
					formatter.WriteKeyword("Step");
					formatter.Write(" ");
					formatter.WriteLiteral(loop.Step.ToString(CultureInfo.InvariantCulture));
				}
				formatter.WriteLine();
				WriteLoopBody("For", value.Body, "Next");
				return;
			}
			// The initializer is written first, and a missing condition loops on True.
			WriteStatement(value.Initializer);
			formatter.WriteKeyword("Do While");
			formatter.Write(" ");
			if (value.Condition != null) {
				WriteExpression(value.Condition, 0);
			} else {
				formatter.WriteKeyword("True");
			}
			formatter.WriteLine();
			formatter.WriteIndent();
			// The increment, or "Do" when there is none, is pushed so that Continue writes the
			// increment first; the increment is then written again after the body, before Loop.
			blocks.Add((object) value.Increment ?? "Do");
			WriteStatement(value.Body);
			blocks.RemoveAt(blocks.Count - 1);
			WriteStatement(value.Increment);
			formatter.WriteOutdent();
			formatter.WriteKeyword("Loop");
			formatter.WriteLine();
		}

		private void WriteCaseLabels(IExpression value, bool first) {
			IBinaryExpression binary = value as IBinaryExpression;
			// Labels joined by a boolean or are flattened left to right into one comma list, e.g.
			// "Case 1, 2, 3".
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
		/// A break that ends a case is dropped, since Visual Basic cases do not fall through.
		/// </summary>
		private void WriteSwitchStatement(ISwitchStatement value) {
			formatter.WriteKeyword("Select Case");
			formatter.Write(" ");
			WriteExpression(value.Expression, 0);
			formatter.WriteLine();
			formatter.WriteIndent();
			// "Select" is pushed so a break that is not a case's last statement becomes "Exit
			// Select"; InnermostLoop skips it, so Continue still names the enclosing loop.
			blocks.Add("Select");
			foreach (ISwitchCase item in value.Cases) {
				formatter.WriteKeyword("Case");
				formatter.Write(" ");
				IConditionCase conditionCase = item as IConditionCase;
				if (conditionCase != null) {
					WriteCaseLabels(conditionCase.Condition, true);
				} else {
					formatter.WriteKeyword("Else");
				}
				formatter.WriteLine();
				formatter.WriteIndent();
				if (item.Body != null) {
					int count = item.Body.Statements.Count;
					for (int i = 0; i < count; i++) {
						// Only a break in last position is dropped; one earlier in the case is
						// written and exits the Select.
						if ((i != count - 1) || !(item.Body.Statements[i] is IBreakStatement)) {
							WriteStatement(item.Body.Statements[i]);
						}
					}
				}
				formatter.WriteOutdent();
			}
			blocks.RemoveAt(blocks.Count - 1);
			formatter.WriteOutdent();
			formatter.WriteKeyword("End Select");
			formatter.WriteLine();
		}

		/// <summary>
		/// A fault handler runs only when an exception leaves the try block, so it is written as a
		/// Catch that rethrows.
		/// </summary>
		private void WriteTryStatement(ITryCatchFinallyStatement value) {
			formatter.WriteKeyword("Try");
			formatter.WriteLine();
			formatter.WriteIndent();
			WriteStatement(value.Try);
			formatter.WriteOutdent();
			foreach (ICatchClause clause in value.CatchClauses) {
				formatter.WriteKeyword("Catch");
				IVariableDeclaration variable = clause.Variable;
				if (variable != null) {
					formatter.Write(" ");
					// A catch variable with no name is written as "exception".
					formatter.WriteDeclaration(String.IsNullOrEmpty(variable.Name) ? "exception" : variable.Name, variable);
					WriteAsType(variable.VariableType);
				}
				if (clause.Condition != null) {
					formatter.Write(" ");
					formatter.WriteKeyword("When");
					formatter.Write(" ");
					WriteExpression(clause.Condition, 0);
				}
				formatter.WriteLine();
				formatter.WriteIndent();
				WriteStatement(clause.Body);
				formatter.WriteOutdent();
			}
			// An empty fault block is not written; a non-empty one becomes a Catch whose body ends
			// in Throw.
			if ((value.Fault != null) && (value.Fault.Statements.Count > 0)) {
				formatter.WriteKeyword("Catch");
				formatter.WriteLine();
				formatter.WriteIndent();
				WriteStatement(value.Fault);
				formatter.WriteKeyword("Throw");
				formatter.WriteLine();
				formatter.WriteOutdent();
			}
			// An empty finally block is not written at all.
			if ((value.Finally != null) && (value.Finally.Statements.Count > 0)) {
				formatter.WriteKeyword("Finally");
				formatter.WriteLine();
				formatter.WriteIndent();
				WriteStatement(value.Finally);
				formatter.WriteOutdent();
			}
			formatter.WriteKeyword("End Try");
			formatter.WriteLine();
		}

		#endregion

		#region Expressions

		/// <summary>
		/// Binding strength of an operator expression as Visual Basic ranks them: a smaller number
		/// binds tighter; 0 is a primary expression that never needs parentheses.
		/// </summary>
		private static int Priority(IExpression value) {
			// Ranks in use: 0 primary, 2 negation, 3 multiply and divide, 4 integer division, 5
			// Mod, 6 add and subtract, 7 shifts, 8 comparisons, 9 Not, 10 And, 11 Or, 12 Xor, 13
			// assignment and TypeOf. Increments count as primary.
			IBinaryExpression binary = value as IBinaryExpression;
			if (binary != null) {
				return Priority(binary.Operator);
			}
			IDynamicBinaryExpression dynamicBinary = value as IDynamicBinaryExpression;
			if (dynamicBinary != null) {
				return Priority(dynamicBinary.Operator);
			}
			UnaryOperator unary;
			if (value is IUnaryExpression) {
				unary = ((IUnaryExpression) value).Operator;
			} else if (value is IDynamicUnaryExpression) {
				unary = ((IDynamicUnaryExpression) value).Operator;
			} else {
				return ((value is IAssignExpression) || (value is ICanCastExpression)) ? 13 : 0;
			}
			return (unary == UnaryOperator.Negate) ? 2 : (unary == UnaryOperator.BooleanNot) || (unary == UnaryOperator.BitwiseNot) ? 9 : 0;
		}

		private static int Priority(BinaryOperator value) {
			switch (value) {
				case BinaryOperator.Multiply:
				case BinaryOperator.Divide: return 3;
				case BinaryOperator.Modulus: return 5;
				case BinaryOperator.Add:
				case BinaryOperator.Subtract: return 6;
				case BinaryOperator.ShiftLeft:
				case BinaryOperator.ShiftRight: return 7;
				case BinaryOperator.BitwiseAnd:
				case BinaryOperator.BooleanAnd: return 10;
				case BinaryOperator.BitwiseOr:
				case BinaryOperator.BooleanOr: return 11;
				case BinaryOperator.BitwiseExclusiveOr: return 12;
				// Comparison operators and any operator not listed share rank 8.
				default: return 8;
			}
		}

		private static bool IsString(IExpression value) {
			ILiteralExpression literal = value as ILiteralExpression;
			return (literal != null) && (literal.Value is string);
		}

		private static string OperatorText(BinaryOperator value, IExpression left, IExpression right) {
			switch (value) {
				// Concatenation is chosen only when a side is a string literal: "a" + name gives
				// "a" & name, while two string variables still get "+".
				case BinaryOperator.Add: return (IsString(left) || IsString(right)) ? "&" : "+";
				case BinaryOperator.Subtract: return "-";
				case BinaryOperator.Multiply: return "*";
				// An integer literal on either side selects integer division, e.g. n / 2 gives n \
				// 2.
				case BinaryOperator.Divide: return (LanguageWriterHelper.IsIntegerLiteral(left) || LanguageWriterHelper.IsIntegerLiteral(right)) ? "\\" : "/";
				case BinaryOperator.Modulus: return "Mod";
				case BinaryOperator.ShiftLeft: return "<<";
				case BinaryOperator.ShiftRight: return ">>";
				// Identity tests against a Nothing literal use Is and IsNot; all others use = and
				// <>.
				case BinaryOperator.IdentityEquality: return (IsNothing(left) || IsNothing(right)) ? "Is" : "=";
				case BinaryOperator.IdentityInequality: return (IsNothing(left) || IsNothing(right)) ? "IsNot" : "<>";
				case BinaryOperator.ValueEquality: return "=";
				case BinaryOperator.ValueInequality: return "<>";
				case BinaryOperator.BitwiseOr: return "Or";
				case BinaryOperator.BitwiseAnd: return "And";
				case BinaryOperator.BitwiseExclusiveOr: return "Xor";
				case BinaryOperator.BooleanOr: return "OrElse";
				case BinaryOperator.BooleanAnd: return "AndAlso";
				case BinaryOperator.LessThan: return "<";
				case BinaryOperator.LessThanOrEqual: return "<=";
				case BinaryOperator.GreaterThan: return ">";
				default: return ">=";
			}
		}

		private static bool IsNothing(IExpression value) {
			ILiteralExpression literal = value as ILiteralExpression;
			return (literal != null) && (literal.Value == null);
		}

		private void WriteBinary(IExpression left, BinaryOperator op, IExpression right, int outer) {
			string text = OperatorText(op, left, right);
			// Integer division ranks below * and / and above Mod.
			int priority = (text == "\\") ? 4 : Priority(op);
			// An outer rank of 0 never adds parentheses. Otherwise the operator is wrapped when it
			// binds more loosely than its context: a + b as the left side of * (rank 3) gives "(a
			// + b) * c".
			bool parentheses = (outer != 0) && (priority > outer);
			if (parentheses) {
				formatter.Write("(");
			}
			// The left side gets the same rank, so a same-rank operator there needs no
			// parentheses: (a - b) - c is written "a - b - c".
			WriteExpression(left, priority);
			formatter.Write(" ");
			// Word operators such as Mod, And and IsNot go out as keywords, symbols as plain text.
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
					// Negation is wrapped only as the target of a member access (outer 1), e.g.
					// "(-x).ToString()", and its operand is written at rank 2.
					formatter.Write((outer == 1) ? "(-" : "-");
					WriteExpression(operand, 2);
					formatter.Write((outer == 1) ? ")" : "");
					return;
				case UnaryOperator.BooleanNot:
				case UnaryOperator.BitwiseNot:
					// Not is wrapped when the context binds tighter (outer 1 to 8), e.g. "(Not a)
					// = b".
					if ((outer != 0) && (outer < 9)) {
						formatter.Write("(");
					}
					formatter.WriteKeyword("Not");
					formatter.Write(" ");
					WriteExpression(operand, 9);
					if ((outer != 0) && (outer < 9)) {
						formatter.Write(")");
					}
					return;
			}
			// Increments have no expression form in Visual Basic; the statement form is written.
			WriteExpression(operand, 0);
			formatter.Write(((op == UnaryOperator.PreIncrement) || (op == UnaryOperator.PostIncrement)) ? " += " : " -= ");
			formatter.WriteLiteral("1");
		}

		private static string Quote(string value) {
			StringBuilder text = new StringBuilder();
			bool open = false;
			// Printable runs go inside quotes with each quote doubled; control characters break
			// the string and join it with "&". Example: "a" LF "b" gives "a" & vbLf & "b", and a
			// tab alone gives vbTab.
			foreach (char c in value) {
				if (Char.IsControl(c)) {
					if (open) {
						text.Append("\"");
						open = false;
					}
					if (text.Length > 0) {
						text.Append(" & ");
					}
					text.Append((c == '\n') ? "vbLf" : (c == '\r') ? "vbCr" : (c == '\t') ? "vbTab" : "ChrW(" + ((int) c).ToString(CultureInfo.InvariantCulture) + ")");
					continue;
				}
				if (!open) {
					if (text.Length > 0) {
						text.Append(" & ");
					}
					text.Append("\"");
					open = true;
				}
				text.Append((c == '"') ? "\"\"" : c.ToString());
			}
			if (open) {
				text.Append("\"");
			}
			// An empty input still yields "" so a literal is always written.
			return (text.Length == 0) ? "\"\"" : text.ToString();
		}

		private void WriteLiteral(object value) {
			if (value == null) {
				formatter.WriteKeyword("Nothing");
				return;
			}
			if (value is bool) {
				formatter.WriteKeyword((bool) value ? "True" : "False");
				return;
			}
			if (value is string) {
				formatter.WriteLiteral(Quote((string) value));
				return;
			}
			if (value is char) {
				char c = (char) value;
				// A printable char gets the "c" suffix, e.g. "x"c, with a quote doubled inside; a
				// control char becomes ChrW with its code.
				formatter.WriteLiteral(Char.IsControl(c) ? "ChrW(" + ((int) c).ToString(CultureInfo.InvariantCulture) + ")" : Quote(c.ToString()) + "c");
				return;
			}
			string text;
			if (value is double) {
				// The round-trip format is used, and ".0" is added when the text has no point,
				// exponent or the letters of NaN and Infinity, so 3.0 reads "3.0" and stays a
				// Double.
				text = ((double) value).ToString("R", CultureInfo.InvariantCulture);
				if ((text.IndexOfAny(new char[] { '.', 'E', 'N', 'I' }) < 0)) {
					text += ".0";
				}
			} else if (value is float) {
				// Single gets the "!" suffix, e.g. 1.5 gives "1.5!".
				text = ((float) value).ToString("R", CultureInfo.InvariantCulture) + "!";
			} else {
				// Invariant text is used; Integer and Byte values take no suffix, while long,
				// ulong, uint, short, ushort and decimal get L, UL, UI, S, US and D.
				text = Convert.ToString(value, CultureInfo.InvariantCulture);
				if (value is long) {
					text += "L";
				} else if (value is ulong) {
					text += "UL";
				} else if (value is uint) {
					text += "UI";
				} else if (value is short) {
					text += "S";
				} else if (value is ushort) {
					text += "US";
				} else if (value is decimal) {
					text += "D";
				}
			}
			formatter.WriteLiteral(text);
		}

		private void WriteArguments(IExpressionCollection arguments) {
			formatter.Write("(");
			for (int i = 0; i < arguments.Count; i++) {
				if (i != 0) {
					formatter.Write(", ");
				}
				WriteExpression(arguments[i], 0);
			}
			formatter.Write(")");
		}

		/// <summary>
		/// Writes "target." for a member access; a missing target writes nothing, so the member
		/// stands alone.
		/// </summary>
		private void WriteTarget(IExpression target) {
			if (target != null) {
				// The target is written at rank 1, so any operator expression gets parentheses:
				// "(a + b).ToString".
				WriteExpression(target, 1);
				formatter.Write(".");
			}
		}

		private void WriteMethodReference(IMethodReferenceExpression value) {
			WriteTarget(value.Target);
			IMethodReference method = value.Method;
			// A constructor reference is written as New, e.g. "MyBase.New", with no generic
			// arguments.
			if (method.Name == ".ctor") {
				formatter.WriteKeyword("New");
				return;
			}
			formatter.WriteReference(method.Name, NameFormatter.GetFullName(method), method);
			// Generic arguments are written only for a generic method instance.
			if (method.GenericMethod != null) {
				WriteGenericArguments(method.GenericArguments, 0);
			}
		}

		private void WriteAddressOf(IDelegateCreateExpression value) {
			formatter.WriteKeyword("AddressOf");
			formatter.Write(" ");
			WriteTarget(value.Target);
			formatter.WriteReference(value.Method.Name, NameFormatter.GetFullName(value.Method), value.Method);
		}

		private void WriteBlockExpression(IBlockExpression value) {
			formatter.Write("{");
			for (int i = 0; i < value.Expressions.Count; i++) {
				formatter.Write((i == 0) ? " " : ", ");
				WriteExpression(value.Expressions[i], 0);
			}
			// A non-empty list is padded inside its braces, "{ 1, 2 }"; an empty one is "{}".
			formatter.Write((value.Expressions.Count > 0) ? " }" : "}");
		}

		private static string ConversionFunction(IType value) {
			ITypeReference type = value as ITypeReference;
			// Only primitive target types map to a conversion function; Void, IntPtr and every
			// non-primitive type give null.
			switch ((type != null) ? PrimitiveName(type) : null) {
				case "Integer": return "CInt";
				case "Long": return "CLng";
				case "Short": return "CShort";
				case "Byte": return "CByte";
				case "SByte": return "CSByte";
				case "UShort": return "CUShort";
				case "UInteger": return "CUInt";
				case "ULong": return "CULng";
				case "Single": return "CSng";
				case "Double": return "CDbl";
				case "Decimal": return "CDec";
				case "Boolean": return "CBool";
				case "Char": return "CChar";
				case "String": return "CStr";
				case "Object": return "CObj";
				case "Date": return "CDate";
			}
			return null;
		}

		private void WriteConversion(string function, IExpression expression, IType type) {
			formatter.WriteKeyword(function);
			formatter.Write("(");
			WriteExpression(expression, 0);
			// The type argument is written only for the general conversions, CType, DirectCast and
			// TryCast; the C functions take none.
			if (type != null) {
				formatter.Write(", ");
				WriteType(type);
			}
			formatter.Write(")");
		}

		private void WriteVariables(IVariableDeclarationCollection variables) {
			formatter.Write("(");
			for (int i = 0; i < variables.Count; i++) {
				if (i != 0) {
					formatter.Write(", ");
				}
				formatter.WriteDeclaration(variables[i].Name, variables[i]);
			}
			formatter.Write(")");
		}

		/// <summary>
		/// Unlike the C#-style keywords, these use Visual Basic's own query words: a join with Into
		/// becomes "Group Join ... Into g = Group", and a group ends in "Into Group".
		/// </summary>
		private void WriteQueryBody(IQueryBody value) {
			foreach (IQueryClause clause in value.Clauses) {
				formatter.Write(" ");
				if (clause is IWhereClause) {
					formatter.WriteKeyword("Where");
					formatter.Write(" ");
					WriteExpression(((IWhereClause) clause).Expression, 0);
				} else if (clause is ILetClause) {
					ILetClause let = (ILetClause) clause;
					formatter.WriteKeyword("Let");
					formatter.Write(" ");
					formatter.WriteDeclaration(let.Variable.Name, let.Variable);
					formatter.Write(" = ");
					WriteExpression(let.Expression, 0);
				} else if (clause is IFromClause) {
					WriteFromClause((IFromClause) clause);
				} else if (clause is IJoinClause) {
					IJoinClause join = (IJoinClause) clause;
					formatter.WriteKeyword((join.Into != null) ? "Group Join" : "Join");
					formatter.Write(" ");
					formatter.WriteDeclaration(join.Variable.Name, join.Variable);
					formatter.Write(" ");
					formatter.WriteKeyword("In");
					formatter.Write(" ");
					WriteExpression(join.In, 0);
					formatter.Write(" ");
					formatter.WriteKeyword("On");
					formatter.Write(" ");
					WriteExpression(join.On, 0);
					formatter.Write(" ");
					formatter.WriteKeyword("Equals");
					formatter.Write(" ");
					WriteExpression(join.Equality, 0);
					if (join.Into != null) {
						formatter.Write(" ");
						formatter.WriteKeyword("Into");
						formatter.Write(" ");
						formatter.WriteDeclaration(join.Into.Name, join.Into);
						formatter.Write(" = ");
						formatter.WriteKeyword("Group");
					}
				} else if (clause is IOrderClause) {
					IOrderClause order = (IOrderClause) clause;
					formatter.WriteKeyword("Order By");
					formatter.Write(" ");
					WriteExpression(order.Expression, 0);
					if (order.Direction == OrderDirection.Descending) {
						formatter.Write(" ");
						formatter.WriteKeyword("Descending");
					}
				}
			}
			formatter.Write(" ");
			if (value.Operation is ISelectOperation) {
				formatter.WriteKeyword("Select");
				formatter.Write(" ");
				WriteExpression(((ISelectOperation) value.Operation).Expression, 0);
			} else if (value.Operation is IGroupOperation) {
				IGroupOperation group = (IGroupOperation) value.Operation;
				formatter.WriteKeyword("Group");
				formatter.Write(" ");
				WriteExpression(group.Item, 0);
				formatter.Write(" ");
				formatter.WriteKeyword("By");
				formatter.Write(" ");
				WriteExpression(group.Key, 0);
				formatter.Write(" ");
				formatter.WriteKeyword("Into Group");
			}
			if (value.Continuation != null) {
				formatter.Write(" ");
				formatter.WriteKeyword("Into");
				formatter.Write(" ");
				formatter.WriteDeclaration(value.Continuation.Variable.Name, value.Continuation.Variable);
				WriteQueryBody(value.Continuation.Body);
			}
		}

		private void WriteFromClause(IFromClause value) {
			formatter.WriteKeyword("From");
			formatter.Write(" ");
			formatter.WriteDeclaration(value.Variable.Name, value.Variable);
			formatter.Write(" ");
			formatter.WriteKeyword("In");
			formatter.Write(" ");
			WriteExpression(value.Expression, 0);
		}

		/// <summary>
		/// Writes an expression inside one of rank outer (see Priority); it gets parentheses when it
		/// binds more loosely. Kinds without a Visual Basic form are written in the closest
		/// readable shape.
		/// </summary>
		private void WriteExpression(IExpression value, int outer) {
			// A null expression writes nothing, so optional parts can be passed straight in.
			if (value == null) {
				return;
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
				WriteExpression(assign.Target, 0);
				formatter.Write(" = ");
				WriteExpression(assign.Expression, 0);
			} else if (value is IArgumentReferenceExpression) {
				IParameterReference parameter = ((IArgumentReferenceExpression) value).Parameter;
				formatter.WriteReference(parameter.Name, "Parameter " + parameter.Name, parameter);
			} else if (value is IVariableReferenceExpression) {
				// The variable reference is resolved to its declaration so the name and link match
				// where it is declared.
				IVariableDeclaration variable = ((IVariableReferenceExpression) value).Variable.Resolve();
				formatter.WriteReference(variable.Name, "Variable " + variable.Name, variable);
			} else if (value is IVariableDeclarationExpression) {
				IVariableDeclaration variable = ((IVariableDeclarationExpression) value).Variable;
				formatter.WriteKeyword("Dim");
				formatter.Write(" ");
				formatter.WriteDeclaration(variable.Name, variable);
				WriteAsType(variable.VariableType);
			} else if (value is IThisReferenceExpression) {
				formatter.WriteKeyword("Me");
			} else if (value is IBaseReferenceExpression) {
				formatter.WriteKeyword("MyBase");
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
				// An Item indexer with a target uses the default-property form, "list(0)" instead
				// of "list.Item(0)"; without a target the property reference is written and the
				// indices follow it.
				if ((indexer.Target.Property.Name == "Item") && (indexer.Target.Target != null)) {
					WriteExpression(indexer.Target.Target, 1);
				} else {
					WriteExpression(indexer.Target, 1);
				}
				WriteArguments(indexer.Indices);
			} else if (value is IEventReferenceExpression) {
				IEventReferenceExpression eventReference = (IEventReferenceExpression) value;
				WriteTarget(eventReference.Target);
				formatter.WriteReference(eventReference.Event.Name, NameFormatter.GetFullName(eventReference.Event), eventReference.Event);
			} else if (value is IMethodReferenceExpression) {
				WriteMethodReference((IMethodReferenceExpression) value);
			} else if (value is IMethodInvokeExpression) {
				IMethodInvokeExpression invoke = (IMethodInvokeExpression) value;
				// The method part is written at rank 1, so a target that is an operator expression
				// gets parentheses.
				WriteExpression(invoke.Method, 1);
				WriteArguments(invoke.Arguments);
			} else if (value is IDelegateInvokeExpression) {
				IDelegateInvokeExpression invoke = (IDelegateInvokeExpression) value;
				WriteExpression(invoke.Target, 1);
				formatter.Write(".");
				formatter.Write("Invoke");
				WriteArguments(invoke.Arguments);
			} else if (value is IDelegateCreateExpression) {
				IDelegateCreateExpression create = (IDelegateCreateExpression) value;
				formatter.WriteKeyword("New");
				formatter.Write(" ");
				WriteType(create.DelegateType);
				formatter.Write("(");
				WriteAddressOf(create);
				formatter.Write(")");
			} else if (value is IObjectCreateExpression) {
				IObjectCreateExpression create = (IObjectCreateExpression) value;
				formatter.WriteKeyword("New");
				formatter.Write(" ");
				// The type is taken from the constructor's declaring type when the expression
				// gives none.
				WriteType((create.Constructor != null) && (create.Type == null) ? create.Constructor.DeclaringType : create.Type);
				// The argument list is written when there are arguments or no initializer, so "New
				// Point()" keeps its parentheses. A first initializer entry that sets a member
				// selects "With { .X = 1 }", anything else "From { 1, 2 }".
				if ((create.Arguments.Count > 0) || (create.Initializer == null)) {
					WriteArguments(create.Arguments);
				}
				if ((create.Initializer != null) && (create.Initializer.Expressions.Count > 0)) {
					formatter.Write(" ");
					formatter.WriteKeyword((create.Initializer.Expressions[0] is IMemberInitializerExpression) ? "With" : "From");
					formatter.Write(" ");
					WriteBlockExpression(create.Initializer);
				}
			} else if (value is IMemberInitializerExpression) {
				IMemberInitializerExpression initializer = (IMemberInitializerExpression) value;
				formatter.Write(".");
				formatter.WriteReference(initializer.Member.Name, NameFormatter.GetFullName(initializer.Member), initializer.Member);
				formatter.Write(" = ");
				WriteExpression(initializer.Value, 0);
			} else if (value is IArrayCreateExpression) {
				IArrayCreateExpression create = (IArrayCreateExpression) value;
				formatter.WriteKeyword("New");
				formatter.Write(" ");
				WriteType(create.Type);
				formatter.Write("(");
				// Visual Basic gives upper bounds, one less than the lengths.
				for (int i = 0; (create.Initializer == null) && (i < create.Dimensions.Count); i++) {
					if (i != 0) {
						formatter.Write(", ");
					}
					ILiteralExpression length = create.Dimensions[i] as ILiteralExpression;
					if ((length != null) && (length.Value is int)) {
						formatter.WriteLiteral(((int) length.Value - 1).ToString(CultureInfo.InvariantCulture));
					} else {
						WriteExpression(create.Dimensions[i], 6);
						formatter.Write(" - ");
						formatter.WriteLiteral("1");
					}
				}
				if (create.Initializer != null) {
					formatter.Write(new string(',', Math.Max(0, create.Dimensions.Count - 1)));
				}
				formatter.Write(") ");
				if (create.Initializer != null) {
					WriteBlockExpression(create.Initializer);
				} else {
					formatter.Write("{}");
				}
			} else if (value is IBlockExpression) {
				WriteBlockExpression((IBlockExpression) value);
			} else if (value is IArrayIndexerExpression) {
				IArrayIndexerExpression indexer = (IArrayIndexerExpression) value;
				WriteExpression(indexer.Target, 1);
				WriteArguments(indexer.Indices);
			} else if (value is ICastExpression) {
				ICastExpression cast = (ICastExpression) value;
				string function = ConversionFunction(cast.TargetType);
				ITypeReference target = cast.TargetType as ITypeReference;
				// A primitive target uses its function, e.g. "CInt(x)"; another value type uses
				// "CType(x, Point)", and any other type "DirectCast(x, T)".
				WriteConversion(function ?? (((target != null) && target.ValueType) ? "CType" : "DirectCast"), cast.Expression, (function != null) ? null : cast.TargetType);
			} else if (value is ITryCastExpression) {
				ITryCastExpression cast = (ITryCastExpression) value;
				WriteConversion("TryCast", cast.Expression, cast.TargetType);
			} else if (value is ICanCastExpression) {
				ICanCastExpression cast = (ICanCastExpression) value;
				// TypeOf is wrapped in a context that binds tighter (outer 1 to 12); its operand
				// is written at rank 1.
				bool parentheses = (outer != 0) && (outer < 13);
				formatter.Write(parentheses ? "(" : "");
				formatter.WriteKeyword("TypeOf");
				formatter.Write(" ");
				WriteExpression(cast.Expression, 1);
				formatter.Write(" ");
				formatter.WriteKeyword("Is");
				formatter.Write(" ");
				WriteType(cast.TargetType);
				formatter.Write(parentheses ? ")" : "");
			} else if (value is ITypeOfExpression) {
				formatter.WriteKeyword("GetType");
				formatter.Write("(");
				WriteType(((ITypeOfExpression) value).Type);
				formatter.Write(")");
			} else if (value is IConditionExpression) {
				IConditionExpression condition = (IConditionExpression) value;
				// The conditional becomes the three-argument If(condition, a, b) and null
				// coalescing the two-argument If(a, b).
				formatter.WriteKeyword("If");
				formatter.Write("(");
				WriteExpression(condition.Condition, 0);
				formatter.Write(", ");
				WriteExpression(condition.Then, 0);
				formatter.Write(", ");
				WriteExpression(condition.Else, 0);
				formatter.Write(")");
			} else if (value is INullCoalescingExpression) {
				INullCoalescingExpression coalescing = (INullCoalescingExpression) value;
				formatter.WriteKeyword("If");
				formatter.Write("(");
				WriteExpression(coalescing.Condition, 0);
				formatter.Write(", ");
				WriteExpression(coalescing.Expression, 0);
				formatter.Write(")");
			} else if (value is IGenericDefaultExpression) {
				formatter.WriteKeyword("Nothing");
			} else if (value is IAnonymousMethodExpression) {
				IAnonymousMethodExpression method = (IAnonymousMethodExpression) value;
				// A missing or Void return type gives a Sub; the body is written through WriteBody
				// with its own End line.
				bool function = (method.ReturnType != null) && !IsVoid(method.ReturnType.Type);
				formatter.WriteKeyword(function ? "Function" : "Sub");
				WriteParameters(method.Parameters);
				formatter.WriteLine();
				formatter.WriteIndent();
				WriteBody(method.Body);
				formatter.WriteOutdent();
				formatter.WriteKeyword(function ? "End Function" : "End Sub");
			} else if (value is ILambdaExpression) {
				ILambdaExpression lambda = (ILambdaExpression) value;
				formatter.WriteKeyword("Function");
				// Lambdas are always written as single-line Function forms with untyped parameter
				// names.
				WriteVariables(lambda.Parameters);
				formatter.Write(" ");
				WriteExpression(lambda.Body, 0);
			} else if (value is IQueryExpression) {
				IQueryExpression query = (IQueryExpression) value;
				WriteFromClause(query.From);
				WriteQueryBody(query.Body);
			} else if (value is IAddressOutExpression) {
				// Out, by-reference and dereference forms write just the inner expression and pass
				// the outer rank on, so they add no parentheses of their own.
				WriteExpression(((IAddressOutExpression) value).Expression, outer);
			} else if (value is IAddressReferenceExpression) {
				WriteExpression(((IAddressReferenceExpression) value).Expression, outer);
			} else if (value is IAddressOfExpression) {
				WriteCall("VarPtr", ((IAddressOfExpression) value).Expression);
			} else if (value is IAddressDereferenceExpression) {
				WriteExpression(((IAddressDereferenceExpression) value).Expression, outer);
			} else if (value is ISizeOfExpression) {
				formatter.WriteKeyword("Len");
				formatter.Write("(");
				formatter.WriteKeyword("New");
				formatter.Write(" ");
				WriteType(((ISizeOfExpression) value).Type);
				formatter.Write(")");
			} else if (value is IStackAllocateExpression) {
				IStackAllocateExpression allocate = (IStackAllocateExpression) value;
				formatter.WriteKeyword("New");
				formatter.Write(" ");
				WriteType(allocate.Type);
				formatter.Write("(");
				// The element count is turned into an upper bound as in array creation: n gives "n
				// - 1", with n at rank 6.
				WriteExpression(allocate.Expression, 6);
				formatter.Write(" - ");
				formatter.WriteLiteral("1");
				formatter.Write(") {}");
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
				// A snippet is written verbatim.
				formatter.Write(((ISnippetExpression) value).Value);
			} else if (value is IDynamicBinaryExpression) {
				IDynamicBinaryExpression binary = (IDynamicBinaryExpression) value;
				// Dynamic operators are written with the same precedence rules as their static
				// forms.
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
				WriteExpression(indexer.Target, 1);
				WriteArguments(indexer.Indices);
			} else {
				// Any other expression kind leaves a comment naming its type, so output continues.
				formatter.WriteComment("' Unhandled expression " + value.GetType().Name);
			}
		}

		#endregion
	}
}
