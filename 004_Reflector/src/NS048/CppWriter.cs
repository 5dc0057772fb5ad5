/*
 * Turns code-model objects (assemblies, modules, namespaces, types, members, statements and
 * expressions) into C++/CLI text by making calls on the IFormatter given at construction.
 * WriteNamespace and WriteTypeDeclaration call WriteMembers, which sends each member to its own
 * writer. Method and accessor bodies go to WriteStatementLine, and statements go to
 * WriteExpression. Every type spelling goes through WriteType. The one mutable field,
 * currentAccess, holds the access label last written inside the type body now being written;
 * WriteMembers saves and restores it around each body, and member writers read it to decide
 * whether to write their own access inline. Configuration flags read through Show switch bodies,
 * attributes and documentation on or off, while the visibility configuration filters members and
 * types.
 */
using System;
using System.Collections;
using System.Globalization;
using Reflector;
using Reflector.CodeModel;
using Reflector.Languages;

namespace Reflector.NS048 {
	/// <summary>
	/// Renders the translated code model as C++/CLI text through the formatter given at
	/// construction: handles (^) for reference types, gcnew, safe_cast, "for each", property and
	/// event blocks, and members grouped under access labels.
	/// </summary>
	internal class CppWriter:ILanguageWriter {
		/// <summary>
		/// The configuration may be null: Show then reports every flag off and IsVisible lets every
		/// member through. The formatter is used without a null check, so it must be supplied.
		/// </summary>
		public CppWriter(IFormatter formatter, ILanguageWriterConfiguration configuration) {
			this.formatter = formatter;
			this.configuration = configuration;
		}

		private readonly IFormatter formatter;
		private readonly ILanguageWriterConfiguration configuration;

		/// <summary>
		/// A flag counts as set only when its string value is exactly "true". With no configuration
		/// every flag is off, so no bodies, attributes or documentation are written.
		/// </summary>
		private bool Show(string name) {
			return (configuration != null) && (configuration[name] == "true");
		}

		#region Declarations

		/// <summary>
		/// The assembly attributes go through the "assembly: " target, which WriteAttributes turns
		/// into the form "[assembly: Name(args)]". The location line is left out when the assembly
		/// has no location.
		/// </summary>
		public void WriteAssembly(IAssembly value) {
			formatter.WriteComment("// Assembly " + value.Name + ", Version " + value.Version);
			formatter.WriteLine();
			if (value.Location != null) {
				formatter.WriteComment("// Location: " + value.Location);
				formatter.WriteLine();
			}
			WriteAttributes(value.Attributes, "assembly: ");
		}

		public void WriteAssemblyReference(IAssemblyReference value) {
			formatter.WriteComment("// Assembly Reference " + value.Name + ", Version " + value.Version);
			formatter.WriteLine();
		}

		public void WriteModule(IModule value) {
			formatter.WriteComment("// Module " + value.Name);
			formatter.WriteLine();
			WriteAttributes(value.Attributes, "module: ");
		}

		public void WriteModuleReference(IModuleReference value) {
			formatter.WriteComment("// Module Reference " + value.Name);
			formatter.WriteLine();
		}

		public void WriteResource(IResource value) {
			// The size suffix stays empty unless the resource is embedded and has data; a
			// 1024-byte embedded resource gives ", 1024 bytes". The visibility enum is written
			// through its ToString.
			string size = "";
			IEmbeddedResource er = value as IEmbeddedResource;
			if ((er != null) && (er.Value != null)) {
				size = ", " + er.Value.Length.ToString(CultureInfo.InvariantCulture) + " bytes";
			}
			formatter.WriteComment("// " + value.Visibility + " Resource " + value.Name + size);
			formatter.WriteLine();
		}

		/// <summary>
		/// A dotted namespace opens one C++ namespace per part. The types are written only when
		/// ShowNamespaceBody is set.
		/// </summary>
		public void WriteNamespace(INamespace value) {
			// A null name gives an empty parts array, and a null or empty name writes neither
			// opening nor closing namespace lines. For "A.B" the loop writes "namespace A {
			// namespace B {" on one line.
			string[] parts = (value.Name == null) ? new string[0] : value.Name.Split('.');
			if (value.Name != null && value.Name.Length > 0) {
				for (int i = 0; i < parts.Length; i++) {
					formatter.Write((i > 0) ? " " : "");
					formatter.WriteKeyword("namespace");
					formatter.Write(" ");
					formatter.WriteDeclaration(parts[i]);
					formatter.Write(" {");
				}
				formatter.WriteLine();
			}
			// Types go one indent level in, with a blank line between visible types but none
			// before the first. Types hidden by the visibility configuration are skipped entirely.
			if (Show("ShowNamespaceBody")) {
				formatter.WriteIndent();
				bool first = true;
				foreach (ITypeDeclaration td in value.Types) {
					if (IsVisible(td)) {
						if (!first) {
							formatter.WriteLine();
						}
						first = false;
						WriteTypeDeclaration(td);
					}
				}
				formatter.WriteOutdent();
			}
			if (value.Name != null && value.Name.Length > 0) {
				// One closing brace is written per opened part, so "A.B" ends with "}}" and the
				// braces balance.
				formatter.Write(new string('}', parts.Length));
				formatter.WriteLine();
			}
		}

		/// <summary>
		/// Writing goes in order: documentation, attributes, generic header, access word, then
		/// either the one-line delegate form or the class header with bases, constraints and an
		/// optional body.
		/// </summary>
		public void WriteTypeDeclaration(ITypeDeclaration value) {
			WriteDocumentation(value);
			WriteAttributes(value.Attributes, "");
			WriteGenericHeader(value.GenericArguments);
			// A nested type in a type body takes its access from the label above it.
			if ((currentAccess == null) || !(value.Owner is ITypeReference)) {
				// Outside any type body currentAccess is null, so the access word is written
				// inline: a top-level public type gives "public ref class", and a NestedFamily
				// type written alone gives "protected".
				formatter.WriteKeyword(TypeAccessName(value.Visibility));
				formatter.Write(" ");
			}

			// A delegate takes its signature from its Invoke method. Without an Invoke method it
			// is written as "delegate Name();" with no return type. StripArity turns "Action`1"
			// into "Action", and the generic arguments follow the name.
			if (IsDelegate(value)) {
				IMethodDeclaration invoke = FindMethod(value, "Invoke");
				formatter.WriteKeyword("delegate");
				formatter.Write(" ");
				if (invoke != null) {
					WriteType(CppWriter.ReturnTypeOf(invoke.ReturnType), true);
					formatter.Write(" ");
				}
				formatter.WriteDeclaration(StripArity(value.Name), value);
				WriteGenericArguments(value.GenericArguments);
				formatter.Write("(");
				if (invoke != null) {
					WriteParameterDeclarations(invoke.Parameters);
				}
				formatter.Write(");");
				formatter.WriteLine();
				return;
			}

			// The enum test comes before the ValueType test because .NET enums are value types as
			// well; putting it second would write them as "value class".
			bool isEnum = IsEnum(value);
			if (isEnum) {
				formatter.WriteKeyword("enum class");
			} else if (value.Interface) {
				formatter.WriteKeyword("interface class");
			} else if (value.ValueType) {
				formatter.WriteKeyword("value class");
			} else {
				formatter.WriteKeyword("ref class");
			}
			formatter.Write(" ");
			formatter.WriteDeclaration(StripArity(value.Name), value);
			// Only ref and value classes get "abstract" or "sealed". Value classes are left
			// without "sealed" because .NET value types are sealed by definition.
			if (!value.Interface && !isEnum) {
				if (value.Abstract) {
					formatter.Write(" ");
					formatter.WriteKeyword("abstract");
				}
				if (value.Sealed && !value.ValueType) {
					formatter.Write(" ");
					formatter.WriteKeyword("sealed");
				}
			}

			// The base type is left out for enums, value types and System.Object, and the
			// interfaces follow it. A ref class derived from Object that implements IDisposable
			// gets just " : public IDisposable".
			ArrayList bases = new ArrayList();
			if ((value.BaseType != null) && !isEnum && !value.ValueType && !IsType(value.BaseType, "System", "Object")) {
				bases.Add(value.BaseType);
			}
			bases.AddRange(value.Interfaces);
			// The underlying type of an enum comes from its value__ field, and int, the default,
			// is omitted. A byte-based enum gets " : unsigned char" through the built-in keyword
			// table.
			if (isEnum) {
				IFieldDeclaration valueField = FindField(value, "value__");
				if ((valueField != null) && !IsType(valueField.FieldType, "System", "Int32")) {
					formatter.Write(" : ");
					WriteType(valueField.FieldType, false);
				}
			}
			// The first base is introduced by " : " and the rest by ", ". Only non-interfaces put
			// "public" before each base, so an interface lists its base interfaces bare.
			for (int i = 0; i < bases.Count; i++) {
				formatter.Write((i == 0) ? " : " : ", ");
				if (!value.Interface) {
					formatter.WriteKeyword("public");
					formatter.Write(" ");
				}
				WriteType((IType) bases[i], false);
			}
			WriteGenericConstraints(value.GenericArguments);

			// When the body flag is off, the declaration ends at the header line with no braces
			// and no members.
			if (!Show("ShowTypeDeclarationBody")) {
				formatter.WriteLine();
				return;
			}
			formatter.WriteLine();
			formatter.Write("{");
			formatter.WriteLine();
			// Every enum field except the hidden value__ field becomes one member line, with its
			// initializer when present. Each line ends in a comma, the last one included.
			if (isEnum) {
				formatter.WriteIndent();
				foreach (IFieldDeclaration fd in value.Fields) {
					if (fd.Name != "value__") {
						WriteDocumentation(fd);
						WriteAttributes(fd.Attributes, "");
						formatter.WriteDeclaration(fd.Name, fd);
						if (fd.Initializer != null) {
							formatter.Write(" = ");
							WriteExpression(fd.Initializer);
						}
						formatter.Write(",");
						formatter.WriteLine();
					}
				}
				formatter.WriteOutdent();
			} else {
				WriteMembers(value);
			}
			// The body is closed with "};" because a C++ class definition ends with a semicolon.
			formatter.Write("};");
			formatter.WriteLine();
		}

		/// <summary>
		/// The access label most recently written in the type body now being written, or null
		/// outside any body. Null tells WriteOwnAccess and WriteTypeDeclaration to write the access
		/// word inline instead of relying on a label.
		/// </summary>
		private string currentAccess;

		/// <summary>
		/// Writes the visible members in the order fields, methods, properties, events, nested
		/// types, with an access label each time the access changes. Accessor methods of
		/// properties and events are left to their property or event.
		/// </summary>
		private void WriteMembers(ITypeDeclaration value) {
			string saved = currentAccess;
			currentAccess = value.Interface ? "public" : null;
			// The accessor references of every property and event are collected so that the method
			// pass can skip get_, set_, add_, remove_ and raise methods. A missing accessor adds a
			// null entry, which IsAccessor passes over.
			ArrayList accessors = new ArrayList();
			foreach (IPropertyDeclaration pd in value.Properties) {
				accessors.Add(pd.GetMethod);
				accessors.Add(pd.SetMethod);
			}
			foreach (IEventDeclaration ed in value.Events) {
				accessors.Add(ed.AddMethod);
				accessors.Add(ed.RemoveMethod);
				accessors.Add(ed.InvokeMethod);
			}
			// The pass order fixes the output order: fields, methods, properties, events, nested
			// types. WriteMember writes a new label only when the access changes, so a private
			// field followed by two public methods gives "private:", the field, "public:" and both
			// methods.
			foreach (IFieldDeclaration fd in value.Fields) {
				if (IsVisible(fd.Visibility)) {
					WriteMember(fd, AccessName((int) fd.Visibility));
				}
			}
			foreach (IMethodDeclaration md in value.Methods) {
				if (IsVisible(md.Visibility) && !IsAccessor(md, accessors)) {
					WriteMember(md, AccessName((int) md.Visibility));
				}
			}
			foreach (IPropertyDeclaration pd in value.Properties) {
				// A property takes its access from its getter, or from its setter when it has no
				// getter. A property with neither is written as public, and the visibility filter
				// applies to whichever accessor was picked.
				IMethodDeclaration accessor = Accessor(pd.GetMethod, pd.SetMethod);
				if ((accessor == null) || IsVisible(accessor.Visibility)) {
					WriteMember(pd, (accessor == null) ? "public" : AccessName((int) accessor.Visibility));
				}
			}
			foreach (IEventDeclaration ed in value.Events) {
				IMethodDeclaration accessor = Accessor(ed.AddMethod, ed.RemoveMethod);
				if ((accessor == null) || IsVisible(accessor.Visibility)) {
					WriteMember(ed, (accessor == null) ? "public" : AccessName((int) accessor.Visibility));
				}
			}
			// Nested types map their TypeVisibility through NestedAccessName, so their labels
			// match the member labels around them.
			foreach (ITypeDeclaration nested in value.NestedTypes) {
				if (IsVisible(nested)) {
					WriteMember(nested, NestedAccessName(nested.Visibility));
				}
			}
			currentAccess = saved;
		}

		private void WriteMember(object member, string access) {
			// The label is written at the body's own indent level, while the member is written one
			// level deeper between WriteIndent and WriteOutdent. Recording the label in
			// currentAccess also stops the member writers from repeating it inline.
			if ((access != null) && (access != currentAccess)) {
				formatter.WriteKeyword(access);
				formatter.Write(":");
				formatter.WriteLine();
				currentAccess = access;
			}
			formatter.WriteIndent();
			// The member is dispatched by its runtime type. Anything that is not a field, method,
			// property or event is cast to ITypeDeclaration, so only those five kinds may be
			// passed in.
			if (member is IFieldDeclaration) {
				WriteFieldDeclaration((IFieldDeclaration) member);
			} else if (member is IMethodDeclaration) {
				WriteMethodDeclaration((IMethodDeclaration) member);
			} else if (member is IPropertyDeclaration) {
				WritePropertyDeclaration((IPropertyDeclaration) member);
			} else if (member is IEventDeclaration) {
				WriteEventDeclaration((IEventDeclaration) member);
			} else {
				WriteTypeDeclaration((ITypeDeclaration) member);
			}
			formatter.WriteOutdent();
		}

		/// <summary>
		/// Writes "access:" only when the member is written on its own; inside a type body the
		/// access label comes from WriteMembers.
		/// </summary>
		private void WriteOwnAccess(int visibility) {
			// Inside a body WriteMember has already set currentAccess before the member writer
			// runs, so nothing is written here. A member written on its own gets an inline prefix
			// such as "public: ".
			if (currentAccess == null) {
				formatter.WriteKeyword(AccessName(visibility));
				formatter.Write(": ");
			}
		}

		public void WriteFieldDeclaration(IFieldDeclaration value) {
			WriteDocumentation(value);
			WriteAttributes(value.Attributes, "");
			WriteOwnAccess((int) value.Visibility);
			// A literal (constant) field gets "literal" and never "static" or "initonly". Any
			// other field can get "static", "initonly", or both, in that order.
			if (value.Literal) {
				formatter.WriteKeyword("literal");
				formatter.Write(" ");
			} else {
				if (value.Static) {
					formatter.WriteKeyword("static");
					formatter.Write(" ");
				}
				if (value.ReadOnly) {
					formatter.WriteKeyword("initonly");
					formatter.Write(" ");
				}
			}
			// The handle flag is on, so a reference-typed field is written with ^, as in "String^
			// name".
			WriteType(value.FieldType, true);
			formatter.Write(" ");
			formatter.WriteDeclaration(value.Name, value);
			if (value.Initializer != null) {
				formatter.Write(" = ");
				WriteExpression(value.Initializer);
			}
			formatter.Write(";");
			formatter.WriteLine();
		}

		public void WriteMethodDeclaration(IMethodDeclaration value) {
			// Unlike the other declaration writers, this one rejects null with
			// ArgumentNullException before anything is written.
			if (value == null) {
				throw new ArgumentNullException("value");
			}
			WriteDocumentation(value);
			WriteAttributes(value.Attributes, "");
			WriteOwnAccess((int) value.Visibility);
			WriteGenericHeader(value.GenericArguments);
			// Instance (.ctor) and static (.cctor) constructors alike are written with the class
			// name and no return type. A static constructor also gets "static" from the Static
			// check below.
			bool ctor = (value.Name == ".ctor") || (value.Name == ".cctor");
			if (value.Static) {
				formatter.WriteKeyword("static");
				formatter.Write(" ");
			}
			// The virtual, abstract, sealed and override words are written only for virtual
			// methods whose declaring type is not an interface. IsInterfaceMember decides this by
			// resolving the declaring type.
			bool modifiers = value.Virtual && !IsInterfaceMember(value);
			if (modifiers) {
				formatter.WriteKeyword("virtual");
				formatter.Write(" ");
			}
			// Column 1 of the operator table gives the C++ token. The result is non-null only for
			// static special-name methods whose names start with op_.
			string op = OperatorName(value, 1);
			bool conversion = (value.Name == "op_Implicit") || (value.Name == "op_Explicit");
			// Conversion operators get no leading return type. Their target type is written after
			// "operator" instead, and op_Explicit is also marked "explicit". An op_Implicit that
			// returns int is written "static operator int(...)", because its table token is empty.
			if (value.Name == "op_Explicit") {
				formatter.WriteKeyword("explicit");
				formatter.Write(" ");
			}
			if (!ctor && !conversion) {
				WriteType(CppWriter.ReturnTypeOf(value.ReturnType), true);
				formatter.Write(" ");
			}
			// The written name is chosen in this order: operator token, class name for
			// constructors, "!Class" for a parameterless virtual Finalize (the C++/CLI finalizer),
			// and otherwise the part after the last dot. This last case turns an explicit
			// implementation such as "IDisposable.Dispose" into "Dispose". A dot in the first
			// position is not treated as a separator.
			string name = value.Name;
			ITypeReference owner = value.DeclaringType as ITypeReference;
			if (op != null) {
				formatter.WriteKeyword("operator");
				formatter.Write(" ");
				if (conversion) {
					WriteType(CppWriter.ReturnTypeOf(value.ReturnType), true);
				}
				name = op;
			} else if (ctor) {
				name = (owner != null) ? StripArity(owner.Name) : name;
			} else if (name == "Finalize" && value.Parameters.Count == 0 && value.Virtual) {
				name = "!" + ((owner != null) ? StripArity(owner.Name) : name);
			} else if (name.LastIndexOf('.') > 0) {
				name = name.Substring(name.LastIndexOf('.') + 1);
			}
			formatter.WriteDeclaration(name, value);
			WriteGenericArguments(value.GenericArguments);
			formatter.Write("(");
			WriteParameterDeclarations(value.Parameters);
			// A method with the VariableArguments calling convention gets "..." after its
			// parameters, preceded by a comma when there are any.
			if (value.CallingConvention == MethodCallingConvention.VariableArguments) {
				formatter.Write((value.Parameters.Count > 0) ? ", ..." : "...");
			}
			formatter.Write(")");
			// These words follow the parameter list, as C++/CLI requires. A virtual method that is
			// not NewSlot reuses an inherited slot, so it is marked "override": "virtual void F()
			// override".
			if (modifiers) {
				if (value.Abstract) {
					formatter.Write(" ");
					formatter.WriteKeyword("abstract");
				}
				if (value.Final) {
					formatter.Write(" ");
					formatter.WriteKeyword("sealed");
				}
				if (!value.NewSlot) {
					formatter.Write(" ");
					formatter.WriteKeyword("override");
				}
			}
			// Explicit overrides are written after " = " as a list of Type::Method names, one for
			// each overridden method, separated by commas.
			if (value.Overrides.Count > 0) {
				formatter.Write(" = ");
				for (int i = 0; i < value.Overrides.Count; i++) {
					if (i > 0) {
						formatter.Write(", ");
					}
					IMethodReference overridden = value.Overrides[i];
					WriteType(overridden.DeclaringType, false);
					formatter.Write("::");
					WriteMethodReferenceName(overridden);
				}
			}
			WriteGenericConstraints(value.GenericArguments);
			// The cast gives null when the body is not a translated block, and WriteMethodBody
			// then ends the declaration with ";".
			WriteMethodBody(value.Body as IBlockStatement, value);
		}

		/// <summary>
		/// Writes ";" or, when ShowMethodDeclarationBody is set and the body is translated, the
		/// block. A constructor writes its base or this initializer after ":".
		/// </summary>
		private void WriteMethodBody(IBlockStatement body, IMethodDeclaration value) {
			// When there is no body, or the body flag is off, the declaration ends with ";" on its
			// own line.
			if ((body == null) || !Show("ShowMethodDeclarationBody")) {
				formatter.Write(";");
				formatter.WriteLine();
				return;
			}
			IConstructorDeclaration ctor = value as IConstructorDeclaration;
			// A constructor initializer that calls through base writes the base type name, as in
			// ": Base(args)". Every other initializer, including one that is not a method
			// reference, is written as "this(args)".
			if ((ctor != null) && (ctor.Initializer != null)) {
				IMethodReferenceExpression mre = ctor.Initializer.Method as IMethodReferenceExpression;
				formatter.Write(" : ");
				if ((mre != null) && (mre.Target is IBaseReferenceExpression)) {
					WriteType(mre.Method.DeclaringType, false);
				} else {
					formatter.WriteKeyword("this");
				}
				formatter.Write("(");
				WriteExpressionList(ctor.Initializer.Arguments);
				formatter.Write(")");
			}
			formatter.WriteLine();
			WriteBlock(body);
		}

		public void WritePropertyDeclaration(IPropertyDeclaration value) {
			WriteDocumentation(value);
			WriteAttributes(value.Attributes, "");
			// Both accessor references are resolved to declarations. Access and static are read
			// from the getter when it resolves and from the setter otherwise.
			IMethodDeclaration getter = (value.GetMethod != null) ? value.GetMethod.Resolve() : null;
			IMethodDeclaration setter = (value.SetMethod != null) ? value.SetMethod.Resolve() : null;
			IMethodDeclaration accessor = (getter != null) ? getter : setter;
			if (accessor != null) {
				WriteOwnAccess((int) accessor.Visibility);
				if (accessor.Static) {
					formatter.WriteKeyword("static");
					formatter.Write(" ");
				}
			}
			formatter.WriteKeyword("property");
			formatter.Write(" ");
			WriteType(value.PropertyType, true);
			formatter.Write(" ");
			// An explicit interface implementation is named by the interface and the name;
			// C++/CLI declares it by its own name.
			formatter.WriteDeclaration(value.Name.Substring(value.Name.LastIndexOf('.') + 1), value);
			// An indexed property lists only its parameter types in brackets, for example
			// "property String^ Item[int]". The names go on the accessors.
			if (value.Parameters.Count > 0) {
				formatter.Write("[");
				for (int i = 0; i < value.Parameters.Count; i++) {
					if (i > 0) {
						formatter.Write(", ");
					}
					WriteType(value.Parameters[i].ParameterType, true);
				}
				formatter.Write("]");
			}
			formatter.WriteLine();
			formatter.Write("{");
			formatter.WriteLine();
			formatter.WriteIndent();
			// The getter returns the property type and takes the index parameters. The setter
			// returns void and takes the index parameters followed by "value": for Item[int] of
			// String this gives "String^ get(int index)" and "void set(int index, String^ value)".
			// A reference that does not resolve writes an accessor that ends in ";".
			if (value.GetMethod != null) {
				WriteAccessor(getter, value.PropertyType, "get", value.Parameters, null);
			}
			if (value.SetMethod != null) {
				WriteAccessor(setter, null, "set", value.Parameters, value.PropertyType);
			}
			formatter.WriteOutdent();
			formatter.Write("}");
			formatter.WriteLine();
		}

		public void WriteEventDeclaration(IEventDeclaration value) {
			WriteDocumentation(value);
			WriteAttributes(value.Attributes, "");
			IMethodDeclaration adder = (value.AddMethod != null) ? value.AddMethod.Resolve() : null;
			IMethodDeclaration remover = (value.RemoveMethod != null) ? value.RemoveMethod.Resolve() : null;
			if (adder != null) {
				WriteOwnAccess((int) adder.Visibility);
				if (adder.Static) {
					formatter.WriteKeyword("static");
					formatter.Write(" ");
				}
			}
			formatter.WriteKeyword("event");
			formatter.Write(" ");
			WriteType(value.EventType, true);
			formatter.Write(" ");
			formatter.WriteDeclaration(value.Name, value);
			// An event gets a block only when the body flag is on and its add or remove method has
			// a body. Otherwise it becomes "event T^ Name;". The raise method is never written
			// here.
			bool bodies = Show("ShowMethodDeclarationBody") && (HasBody(adder) || HasBody(remover));
			if (!bodies) {
				formatter.Write(";");
				formatter.WriteLine();
				return;
			}
			formatter.WriteLine();
			formatter.Write("{");
			formatter.WriteLine();
			formatter.WriteIndent();
			// Both add and remove are written even when one of them is null; the missing one ends
			// in ";" without modifiers.
			WriteAccessor(adder, null, "add", null, value.EventType);
			WriteAccessor(remover, null, "remove", null, value.EventType);
			formatter.WriteOutdent();
			formatter.Write("}");
			formatter.WriteLine();
		}

		/// <summary>
		/// Writes one property or event accessor: "type get(index)" or "void set(index, type
		/// value)", then ";" or its body.
		/// </summary>
		private void WriteAccessor(IMethodDeclaration method, IType returnType, string name, IParameterDeclarationCollection indices, IType valueType) {
			// Modifiers follow the same rule as for methods. "abstract" takes precedence over
			// "override", and accessors never get "sealed".
			bool modifiers = (method != null) && method.Virtual && !IsInterfaceMember(method);
			if (modifiers) {
				WriteKeywordSpace("virtual");
			}
			if (returnType != null) {
				WriteType(returnType, true);
			} else {
				formatter.WriteKeyword("void");
			}
			formatter.Write(" ");
			formatter.WriteKeyword(name);
			formatter.Write("(");
			// The first flag puts ", " between index parameters and before the value parameter
			// only when something came before it, so a plain setter gets "(T value)".
			bool first = true;
			if (indices != null) {
				foreach (IParameterDeclaration pd in indices) {
					if (!first) {
						formatter.Write(", ");
					}
					WriteParameterDeclaration(pd);
					first = false;
				}
			}
			if (valueType != null) {
				if (!first) {
					formatter.Write(", ");
				}
				WriteType(valueType, true);
				formatter.Write(" value");
			}
			formatter.Write(")");
			if (modifiers && method.Abstract) {
				formatter.Write(" ");
				formatter.WriteKeyword("abstract");
			} else if (modifiers && !method.NewSlot) {
				formatter.Write(" ");
				formatter.WriteKeyword("override");
			}
			// A null method passes a null body, so WriteMethodBody writes ";" without ever looking
			// at the method.
			WriteMethodBody((method != null) ? method.Body as IBlockStatement : null, method);
		}

		#endregion

		#region Statements

		public void WriteStatement(IStatement value) {
			WriteStatementLine(value);
		}

		/// <summary>
		/// A null block is still written as an empty pair of braces on their own lines, so the
		/// statement it belongs to stays well formed.
		/// </summary>
		private void WriteBlock(IBlockStatement value) {
			formatter.Write("{");
			formatter.WriteLine();
			formatter.WriteIndent();
			if (value != null) {
				foreach (IStatement s in value.Statements) {
					WriteStatementLine(s);
				}
			}
			formatter.WriteOutdent();
			formatter.Write("}");
			formatter.WriteLine();
		}

		private void WriteKeywordSpace(string keyword) {
			formatter.WriteKeyword(keyword);
			formatter.Write(" ");
		}

		/// <summary>
		/// Writes one statement and the line break after it. Statement kinds C++/CLI has no
		/// syntax for (using, lock, yield) are written as the code they stand for.
		/// </summary>
		private void WriteStatementLine(IStatement value) {
			// Each branch writes its own line break, so callers never add one. The nested branches
			// below call back into WriteStatementLine and WriteBlock for their bodies.
			if (value is IBlockStatement) {
				WriteBlock((IBlockStatement) value);
			} else if (value is IExpressionStatement) {
				WriteExpression(((IExpressionStatement) value).Expression);
				formatter.Write(";");
				formatter.WriteLine();
			} else if (value is ICommentStatement) {
				formatter.WriteComment("// " + ((ICommentStatement) value).Comment.Text);
				formatter.WriteLine();
			} else if (value is IMethodReturnStatement) {
				IMethodReturnStatement mrs = (IMethodReturnStatement) value;
				formatter.WriteKeyword("return");
				if (mrs.Expression != null) {
					formatter.Write(" ");
					WriteExpression(mrs.Expression);
				}
				formatter.Write(";");
				formatter.WriteLine();
			} else if (value is IConditionStatement) {
				IConditionStatement cs = (IConditionStatement) value;
				WriteKeywordSpace("if");
				formatter.Write("(");
				WriteExpression(cs.Condition);
				formatter.Write(")");
				formatter.WriteLine();
				WriteBlock(cs.Then);
				// An empty else is left out. An else holding exactly one if statement recurses
				// into it, which gives "else if(...)" chains instead of nested braces.
				if ((cs.Else != null) && (cs.Else.Statements.Count > 0)) {
					formatter.WriteKeyword("else");
					if ((cs.Else.Statements.Count == 1) && (cs.Else.Statements[0] is IConditionStatement)) {
						formatter.Write(" ");
						WriteStatementLine(cs.Else.Statements[0]);
					} else {
						formatter.WriteLine();
						WriteBlock(cs.Else);
					}
				}
			} else if (value is IWhileStatement) {
				IWhileStatement ws = (IWhileStatement) value;
				WriteKeywordSpace("while");
				formatter.Write("(");
				WriteExpression(ws.Condition);
				formatter.Write(")");
				formatter.WriteLine();
				WriteBlock(ws.Body);
			} else if (value is IDoStatement) {
				// The body goes through WriteBlockInline, so the closing brace and the condition
				// share a line: "} while(cond);".
				IDoStatement ds = (IDoStatement) value;
				formatter.WriteKeyword("do");
				formatter.WriteLine();
				WriteBlockInline(ds.Body);
				formatter.Write(" ");
				WriteKeywordSpace("while");
				formatter.Write("(");
				WriteExpression(ds.Condition);
				formatter.Write(");");
				formatter.WriteLine();
			} else if (value is IForStatement) {
				IForStatement fs = (IForStatement) value;
				// The initializer and increment go through WriteInlineStatement, which writes them
				// without ";". A missing condition leaves the slot empty, as in "for(i = 0; ;
				// i++)".
				WriteKeywordSpace("for");
				formatter.Write("(");
				WriteInlineStatement(fs.Initializer);
				formatter.Write("; ");
				if (fs.Condition != null) {
					WriteExpression(fs.Condition);
				}
				formatter.Write("; ");
				WriteInlineStatement(fs.Increment);
				formatter.Write(")");
				formatter.WriteLine();
				WriteBlock(fs.Body);
			} else if (value is IForEachStatement) {
				IForEachStatement fes = (IForEachStatement) value;
				// "for each" is written as a single keyword. The loop variable is written with its
				// type, as in "for each(String^ s in list)".
				WriteKeywordSpace("for each");
				formatter.Write("(");
				WriteVariableDeclaration(fes.Variable);
				formatter.Write(" ");
				WriteKeywordSpace("in");
				WriteExpression(fes.Expression);
				formatter.Write(")");
				formatter.WriteLine();
				WriteBlock(fes.Body);
			} else if (value is IBreakStatement) {
				formatter.WriteKeyword("break");
				formatter.Write(";");
				formatter.WriteLine();
			} else if (value is IContinueStatement) {
				formatter.WriteKeyword("continue");
				formatter.Write(";");
				formatter.WriteLine();
			} else if (value is IGotoStatement) {
				// The label name is written as plain text rather than as a declaration or
				// reference.
				WriteKeywordSpace("goto");
				formatter.Write(((IGotoStatement) value).Name + ";");
				formatter.WriteLine();
			} else if (value is ILabeledStatement) {
				// The label goes on its own line, followed by the statement it marks, if there is
				// one.
				ILabeledStatement ls = (ILabeledStatement) value;
				formatter.WriteDeclaration(ls.Name);
				formatter.Write(":");
				formatter.WriteLine();
				if (ls.Statement != null) {
					WriteStatementLine(ls.Statement);
				}
			} else if (value is IThrowExceptionStatement) {
				IThrowExceptionStatement ts = (IThrowExceptionStatement) value;
				formatter.WriteKeyword("throw");
				if (ts.Expression != null) {
					formatter.Write(" ");
					WriteExpression(ts.Expression);
				}
				formatter.Write(";");
				formatter.WriteLine();
			} else if (value is ITryCatchFinallyStatement) {
				ITryCatchFinallyStatement tcf = (ITryCatchFinallyStatement) value;
				formatter.WriteKeyword("try");
				formatter.WriteLine();
				WriteBlock(tcf.Try);
				// A catch clause with a variable becomes "catch (T^ name)", or just the type when
				// the name is empty. A clause without a variable becomes "catch (...)". A filter
				// is written as "when(condition)" after it.
				foreach (ICatchClause cc in tcf.CatchClauses) {
					formatter.WriteKeyword("catch");
					if (cc.Variable != null) {
						formatter.Write(" (");
						WriteType(cc.Variable.VariableType, true);
						if ((cc.Variable.Name != null) && (cc.Variable.Name.Length > 0)) {
							formatter.Write(" ");
							formatter.WriteDeclaration(cc.Variable.Name);
						}
						formatter.Write(")");
					} else {
						formatter.Write(" (...)");
					}
					if (cc.Condition != null) {
						formatter.Write(" ");
						WriteKeywordSpace("when");
						formatter.Write("(");
						WriteExpression(cc.Condition);
						formatter.Write(")");
					}
					formatter.WriteLine();
					WriteBlock(cc.Body);
				}
				// Fault and finally blocks are written only when they hold statements, so an empty
				// finally leaves no trace in the output.
				if ((tcf.Fault != null) && (tcf.Fault.Statements.Count > 0)) {
					formatter.WriteKeyword("fault");
					formatter.WriteLine();
					WriteBlock(tcf.Fault);
				}
				if ((tcf.Finally != null) && (tcf.Finally.Statements.Count > 0)) {
					formatter.WriteKeyword("finally");
					formatter.WriteLine();
					WriteBlock(tcf.Finally);
				}
			} else if (value is ISwitchStatement) {
				ISwitchStatement ss = (ISwitchStatement) value;
				WriteKeywordSpace("switch");
				formatter.Write("(");
				WriteExpression(ss.Expression);
				formatter.Write(")");
				formatter.WriteLine();
				formatter.Write("{");
				formatter.WriteLine();
				// Each condition case is split on "||" into one "case x:" line per value. The body
				// goes one level deeper inside the switch braces and is written exactly as it
				// stands in the model.
				foreach (ISwitchCase sc in ss.Cases) {
					if (sc is IConditionCase) {
						foreach (IExpression label in SplitCaseLabels(((IConditionCase) sc).Condition, new ArrayList())) {
							WriteKeywordSpace("case");
							WriteExpression(label);
							formatter.Write(":");
							formatter.WriteLine();
						}
					} else {
						formatter.WriteKeyword("default");
						formatter.Write(":");
						formatter.WriteLine();
					}
					formatter.WriteIndent();
					WriteBlock(sc.Body);
					formatter.WriteOutdent();
				}
				formatter.Write("}");
				formatter.WriteLine();
			} else if (value is IUsingStatement) {
				// using (x = e) body: the resource is deleted (disposed) in a finally block.
				IUsingStatement us = (IUsingStatement) value;
				// Two shapes are handled. If the resource is a declaring assignment, "T x = e;"
				// opens an outer block and the finally writes "delete x;". Otherwise the
				// assignment, if any, is written first, and then the assignment target, or the
				// bare expression, is deleted in the finally.
				IExpression resource = us.Expression;
				IAssignExpression ae = us.Expression as IAssignExpression;
				formatter.Write("{");
				formatter.WriteLine();
				formatter.WriteIndent();
				if (ae != null) {
					WriteExpression(ae);
					formatter.Write(";");
					formatter.WriteLine();
					resource = ae.Target;
					IVariableDeclarationExpression vde = resource as IVariableDeclarationExpression;
					if (vde != null) {
						formatter.WriteKeyword("try");
						formatter.WriteLine();
						WriteBlock(us.Body);
						formatter.WriteKeyword("finally");
						formatter.WriteLine();
						formatter.Write("{");
						formatter.WriteLine();
						formatter.WriteIndent();
						WriteKeywordSpace("delete");
						formatter.Write(vde.Variable.Name + ";");
						formatter.WriteLine();
						formatter.WriteOutdent();
						formatter.Write("}");
						formatter.WriteLine();
						formatter.WriteOutdent();
						formatter.Write("}");
						formatter.WriteLine();
						return;
					}
				}
				formatter.WriteKeyword("try");
				formatter.WriteLine();
				WriteBlock(us.Body);
				formatter.WriteKeyword("finally");
				formatter.WriteLine();
				formatter.Write("{");
				formatter.WriteLine();
				formatter.WriteIndent();
				WriteKeywordSpace("delete");
				WriteExpression(resource);
				formatter.Write(";");
				formatter.WriteLine();
				formatter.WriteOutdent();
				formatter.Write("}");
				formatter.WriteLine();
				formatter.WriteOutdent();
				formatter.Write("}");
				formatter.WriteLine();
			} else if (value is ILockStatement) {
				// A lock becomes Monitor::Enter(e), a try with the body, and Monitor::Exit(e) in a
				// finally block. The lock expression is written out twice.
				ILockStatement lks = (ILockStatement) value;
				formatter.Write("Monitor::Enter(");
				WriteExpression(lks.Expression);
				formatter.Write(");");
				formatter.WriteLine();
				formatter.WriteKeyword("try");
				formatter.WriteLine();
				WriteBlock(lks.Body);
				formatter.WriteKeyword("finally");
				formatter.WriteLine();
				formatter.Write("{");
				formatter.WriteLine();
				formatter.WriteIndent();
				formatter.Write("Monitor::Exit(");
				WriteExpression(lks.Expression);
				formatter.Write(");");
				formatter.WriteLine();
				formatter.WriteOutdent();
				formatter.Write("}");
				formatter.WriteLine();
			} else if (value is IFixedStatement) {
				// The fixed variable becomes pin_ptr of the pointer's element type, or of the
				// variable's type when that is not a pointer. The body statements share the braces
				// that open here, so the pin lasts until the block closes.
				IFixedStatement fxs = (IFixedStatement) value;
				formatter.Write("{");
				formatter.WriteLine();
				formatter.WriteIndent();
				formatter.WriteKeyword("pin_ptr");
				formatter.Write("<");
				IPointerType pt = fxs.Variable.VariableType as IPointerType;
				WriteType((pt != null) ? pt.ElementType : fxs.Variable.VariableType, true);
				formatter.Write("> ");
				formatter.WriteDeclaration(fxs.Variable.Name);
				formatter.Write(" = ");
				WriteExpression(fxs.Expression);
				formatter.Write(";");
				formatter.WriteLine();
				if (fxs.Body != null) {
					foreach (IStatement s in fxs.Body.Statements) {
						WriteStatementLine(s);
					}
				}
				formatter.WriteOutdent();
				formatter.Write("}");
				formatter.WriteLine();
			} else if (value is IAttachEventStatement) {
				IAttachEventStatement aes = (IAttachEventStatement) value;
				WriteExpression(aes.Event);
				formatter.Write(" += ");
				WriteExpression(aes.Listener);
				formatter.Write(";");
				formatter.WriteLine();
			} else if (value is IRemoveEventStatement) {
				IRemoveEventStatement res = (IRemoveEventStatement) value;
				WriteExpression(res.Event);
				formatter.Write(" -= ");
				WriteExpression(res.Listener);
				formatter.Write(";");
				formatter.WriteLine();
			} else if (value is IMemoryCopyStatement) {
				// Memory copy is written as memcpy(destination, source, length).
				IMemoryCopyStatement mcs = (IMemoryCopyStatement) value;
				formatter.Write("memcpy(");
				WriteExpression(mcs.Destination);
				formatter.Write(", ");
				WriteExpression(mcs.Source);
				formatter.Write(", ");
				WriteExpression(mcs.Length);
				formatter.Write(");");
				formatter.WriteLine();
			} else if (value is IMemoryInitializeStatement) {
				IMemoryInitializeStatement mis = (IMemoryInitializeStatement) value;
				// Memory initialization is written as memset with the statement's Offset as the
				// address, then the fill value and the length.
				formatter.Write("memset(");
				WriteExpression(mis.Offset);
				formatter.Write(", ");
				WriteExpression(mis.Value);
				formatter.Write(", ");
				WriteExpression(mis.Length);
				formatter.Write(");");
				formatter.WriteLine();
			} else if (value is IDebugBreakStatement) {
				// A debug break is written as a call to the __debugbreak intrinsic.
				formatter.Write("__debugbreak();");
				formatter.WriteLine();
			} else if (value is IMethodYieldReturnStatement) {
				// Yield statements keep the spelling "yield return" and "yield break"; no C++
				// rewrite is made for them.
				WriteKeywordSpace("yield return");
				WriteExpression(((IMethodYieldReturnStatement) value).Expression);
				formatter.Write(";");
				formatter.WriteLine();
			} else if (value is IMethodYieldBreakStatement) {
				formatter.WriteKeyword("yield break");
				formatter.Write(";");
				formatter.WriteLine();
			} else if (value != null) {
				// A statement kind not handled above becomes a comment naming its runtime type, so
				// the output shows where it was. A null statement writes nothing.
				formatter.WriteComment("// " + value.GetType().Name);
				formatter.WriteLine();
			}
		}

		/// <summary>
		/// The body of a do loop: the closing brace stays on the line of "while".
		/// </summary>
		private void WriteBlockInline(IBlockStatement value) {
			// No line break is written after "}", so the caller continues on the same line: "}
			// while" for do loops and the end of an anonymous method.
			formatter.Write("{");
			formatter.WriteLine();
			formatter.WriteIndent();
			if (value != null) {
				foreach (IStatement s in value.Statements) {
					WriteStatementLine(s);
				}
			}
			formatter.WriteOutdent();
			formatter.Write("}");
		}

		/// <summary>
		/// The initializer and increment of a for loop: an expression statement without ";".
		/// </summary>
		private void WriteInlineStatement(IStatement value) {
			// Only expression statements are written; any other initializer or increment leaves
			// its slot empty.
			IExpressionStatement es = value as IExpressionStatement;
			if (es != null) {
				WriteExpression(es.Expression);
			}
		}

		/// <summary>
		/// A case condition "a || b" stands for two labels.
		/// </summary>
		internal static ArrayList SplitCaseLabels(IExpression value, ArrayList labels) {
			// Left before right keeps source order, so "(a || b) || c" gives [a, b, c]. Any
			// expression other than BooleanOr becomes a single label. The same list is filled and
			// returned.
			IBinaryExpression be = value as IBinaryExpression;
			if ((be != null) && (be.Operator == BinaryOperator.BooleanOr)) {
				SplitCaseLabels(be.Left, labels);
				SplitCaseLabels(be.Right, labels);
			} else {
				labels.Add(value);
			}
			return labels;
		}

		#endregion

		#region Expressions

		public void WriteExpression(IExpression value) {
			// The top level allows Assign priority, so an assignment written as a statement is
			// never wrapped in parentheses.
			WriteExpression(value, OperatorPriority.Assign);
		}

		/// <summary>
		/// Values are joined with ", ", and an empty collection writes nothing. This is used for
		/// arguments, indices and initializers.
		/// </summary>
		private void WriteExpressionList(IExpressionCollection values) {
			for (int i = 0; i < values.Count; i++) {
				if (i > 0) {
					formatter.Write(", ");
				}
				WriteExpression(values[i]);
			}
		}

		/// <summary>
		/// Writes an expression, in parentheses when its operator binds more loosely than the
		/// priority its place allows.
		/// </summary>
		private void WriteExpression(IExpression value, OperatorPriority allowed) {
			// A larger priority value binds more loosely. For example, a + b passed as an operand
			// of * gets Add's priority, which exceeds the allowed MulDiv, so it is written "(a +
			// b)".
			OperatorPriority own = GetPriority(value);
			if (own > allowed) {
				formatter.Write("(");
				WriteExpressionCore(value);
				formatter.Write(")");
			} else {
				WriteExpressionCore(value);
			}
		}

		/// <summary>
		/// Binary operators take their priority from LanguageWriterHelper. Unary operators, casts
		/// and address operators get Single, the ternary and ?? get Condition, and assignments get
		/// Assign. Literals, references, calls and the rest get Normal, the slot that member-access
		/// and call targets are written at.
		/// </summary>
		internal static OperatorPriority GetPriority(IExpression value) {
			if ((value is IBinaryExpression) || (value is IDynamicBinaryExpression)) {
				BinaryOperator op = (value is IBinaryExpression) ? ((IBinaryExpression) value).Operator : ((IDynamicBinaryExpression) value).Operator;
				return LanguageWriterHelper.GetPriority(op);
			}
			if ((value is IUnaryExpression) || (value is IDynamicUnaryExpression) || (value is ICastExpression) || (value is IAddressOfExpression) || (value is IAddressDereferenceExpression)) {
				return OperatorPriority.Single;
			}
			if ((value is IConditionExpression) || (value is INullCoalescingExpression)) {
				return OperatorPriority.Condition;
			}
			if (value is IAssignExpression) {
				return OperatorPriority.Assign;
			}
			return OperatorPriority.Normal;
		}

		/// <summary>
		/// Identity and value comparisons share "==" and "!=". GreaterThanOrEqual reaches the
		/// default arm, which returns "&gt;=".
		/// </summary>
		private static string GetOperator(BinaryOperator op) {
			switch (op) {
				case BinaryOperator.Add: return "+";
				case BinaryOperator.Subtract: return "-";
				case BinaryOperator.Multiply: return "*";
				case BinaryOperator.Divide: return "/";
				case BinaryOperator.Modulus: return "%";
				case BinaryOperator.ShiftLeft: return "<<";
				case BinaryOperator.ShiftRight: return ">>";
				case BinaryOperator.IdentityEquality:
				case BinaryOperator.ValueEquality: return "==";
				case BinaryOperator.IdentityInequality:
				case BinaryOperator.ValueInequality: return "!=";
				case BinaryOperator.BitwiseOr: return "|";
				case BinaryOperator.BitwiseAnd: return "&";
				case BinaryOperator.BitwiseExclusiveOr: return "^";
				case BinaryOperator.BooleanOr: return "||";
				case BinaryOperator.BooleanAnd: return "&&";
				case BinaryOperator.LessThan: return "<";
				case BinaryOperator.LessThanOrEqual: return "<=";
				case BinaryOperator.GreaterThan: return ">";
				default: return ">=";
			}
		}

		private void WriteBinary(IExpression left, BinaryOperator op, IExpression right) {
			OperatorPriority own = LanguageWriterHelper.GetPriority(op);
			// The left operand is allowed the operator's own priority, so a - b - c stays
			// unparenthesized as (a - b) - c. The right operand gets one step tighter; this relies
			// on adjacent enum values being adjacent priorities.
			WriteExpression(left, own);
			formatter.Write(" " + GetOperator(op) + " ");
			// The right operand of a left-associative operator needs parentheses at equal
			// priority: a - (b - c).
			WriteExpression(right, (OperatorPriority) ((int) own - 1));
		}

		private void WriteUnary(UnaryOperator op, IExpression operand) {
			// Prefix operators are written before the operand and postfix ones after it. The
			// operand is written at Single priority, so a binary operand is wrapped, as in "-(a +
			// b)".
			switch (op) {
				case UnaryOperator.Negate:
					formatter.Write("-");
					break;
				case UnaryOperator.BooleanNot:
					formatter.Write("!");
					break;
				case UnaryOperator.BitwiseNot:
					formatter.Write("~");
					break;
				case UnaryOperator.PreIncrement:
					formatter.Write("++");
					break;
				case UnaryOperator.PreDecrement:
					formatter.Write("--");
					break;
			}
			WriteExpression(operand, OperatorPriority.Single);
			if (op == UnaryOperator.PostIncrement) {
				formatter.Write("++");
			} else if (op == UnaryOperator.PostDecrement) {
				formatter.Write("--");
			}
		}

		/// <summary>
		/// The member access that follows an expression: "::" after a type, "->" after a handle.
		/// A missing target writes nothing, so the member stands alone.
		/// </summary>
		private void WriteTarget(IExpression target) {
			// With no target, a member written from inside its own type appears bare, for example
			// "count".
			if (target == null) {
				return;
			}
			if (target is ITypeReferenceExpression) {
				WriteType(((ITypeReferenceExpression) target).Type, false);
				formatter.Write("::");
			} else if (target is IBaseReferenceExpression) {
				formatter.WriteKeyword("__super");
				formatter.Write("::");
			} else {
				// A target is followed by "." when its declared type is a value type and "->"
				// otherwise. A Point local gives "p.X", and a String^ argument gives "s->Length".
				// Fields, calls and other expressions have no known type, so they get "->".
				WriteExpression(target, OperatorPriority.Normal);
				formatter.Write(IsValueType(TypeOf(target)) ? "." : "->");
			}
		}

		/// <summary>
		/// The declared type of an argument or local, which tells "." (a value) from "->" (a
		/// handle); null for any other expression.
		/// </summary>
		private static IType TypeOf(IExpression value) {
			// Only arguments, variable references and variable declarations yield a type, each by
			// resolving its declaration. A declaration that does not resolve gives null.
			if (value is IArgumentReferenceExpression) {
				IParameterDeclaration pd = ((IArgumentReferenceExpression) value).Parameter.Resolve();
				return (pd != null) ? pd.ParameterType : null;
			}
			// Variable references and declarations both supply an IVariableReference, which is
			// resolved once so both cases share the lookup below.
			IVariableReference vr = (value is IVariableReferenceExpression) ? ((IVariableReferenceExpression) value).Variable : ((value is IVariableDeclarationExpression) ? ((IVariableDeclarationExpression) value).Variable : null);
			IVariableDeclaration vd = (vr != null) ? vr.Resolve() : null;
			return (vd != null) ? vd.VariableType : null;
		}

		private void WriteExpressionCore(IExpression value) {
			// A null expression writes nothing. The dispatch below picks one output form for each
			// expression kind, and anything unmatched falls to the comment at the end.
			if (value == null) {
				return;
			}
			if (value is ILiteralExpression) {
				WriteLiteral(((ILiteralExpression) value).Value);
			} else if (value is IBinaryExpression) {
				IBinaryExpression be = (IBinaryExpression) value;
				WriteBinary(be.Left, be.Operator, be.Right);
			} else if (value is IDynamicBinaryExpression) {
				IDynamicBinaryExpression dbe = (IDynamicBinaryExpression) value;
				WriteBinary(dbe.Left, dbe.Operator, dbe.Right);
			} else if (value is IUnaryExpression) {
				IUnaryExpression ue = (IUnaryExpression) value;
				WriteUnary(ue.Operator, ue.Expression);
			} else if (value is IDynamicUnaryExpression) {
				IDynamicUnaryExpression due = (IDynamicUnaryExpression) value;
				WriteUnary(due.Operator, due.Expression);
			} else if (value is IAssignExpression) {
				IAssignExpression ae = (IAssignExpression) value;
				// The target is written at Condition priority and the value at Assign, so a chain
				// such as a = b = c stays unparenthesized on the right.
				WriteExpression(ae.Target, OperatorPriority.Condition);
				formatter.Write(" = ");
				WriteExpression(ae.Expression, OperatorPriority.Assign);
			} else if (value is IVariableDeclarationExpression) {
				WriteVariableDeclaration(((IVariableDeclarationExpression) value).Variable);
			} else if (value is IVariableReferenceExpression) {
				// The variable reference is resolved to its declaration to get the name.
				IVariableDeclaration vd = ((IVariableReferenceExpression) value).Variable.Resolve();
				formatter.Write(vd.Name);
			} else if (value is IArgumentReferenceExpression) {
				formatter.Write(((IArgumentReferenceExpression) value).Parameter.Name);
			} else if (value is IArgumentListExpression) {
				// An argument-list expression is written as the __arglist keyword.
				formatter.WriteKeyword("__arglist");
			} else if (value is IThisReferenceExpression) {
				formatter.WriteKeyword("this");
			} else if (value is IBaseReferenceExpression) {
				// A base reference on its own becomes __super, matching the member-access form
				// written by WriteTarget.
				formatter.WriteKeyword("__super");
			} else if (value is IFieldReferenceExpression) {
				IFieldReferenceExpression fre = (IFieldReferenceExpression) value;
				WriteTarget(fre.Target);
				// The formatter receives the shown name, a qualified description such as
				// "N.Type.field" and the field object, so the output can link back to the member.
				formatter.WriteReference(fre.Field.Name, FieldDescription(fre.Field), fre.Field);
			} else if (value is IPropertyReferenceExpression) {
				IPropertyReferenceExpression pre = (IPropertyReferenceExpression) value;
				WriteTarget(pre.Target);
				formatter.WriteReference(pre.Property.Name, PropertyDescription(pre.Property), pre.Property);
			} else if (value is IPropertyIndexerExpression) {
				IPropertyIndexerExpression pie = (IPropertyIndexerExpression) value;
				// An indexer target is written at Normal priority, and the indices follow in
				// brackets as a comma-separated list.
				WriteExpression(pie.Target, OperatorPriority.Normal);
				formatter.Write("[");
				WriteExpressionList(pie.Indices);
				formatter.Write("]");
			} else if (value is IArrayIndexerExpression) {
				IArrayIndexerExpression aie = (IArrayIndexerExpression) value;
				WriteExpression(aie.Target, OperatorPriority.Normal);
				formatter.Write("[");
				WriteExpressionList(aie.Indices);
				formatter.Write("]");
			} else if (value is IEventReferenceExpression) {
				IEventReferenceExpression ere = (IEventReferenceExpression) value;
				WriteTarget(ere.Target);
				formatter.WriteReference(ere.Event.Name, ere.Event.Name, ere.Event);
			} else if (value is IMethodReferenceExpression) {
				IMethodReferenceExpression mre = (IMethodReferenceExpression) value;
				WriteTarget(mre.Target);
				WriteMethodReferenceName(mre.Method);
			} else if (value is IMethodInvokeExpression) {
				IMethodInvokeExpression mie = (IMethodInvokeExpression) value;
				// The method part is usually a method reference, which writes its own target and
				// name. The argument list follows in parentheses.
				WriteExpression(mie.Method, OperatorPriority.Normal);
				formatter.Write("(");
				WriteExpressionList(mie.Arguments);
				formatter.Write(")");
			} else if (value is IDelegateInvokeExpression) {
				IDelegateInvokeExpression die = (IDelegateInvokeExpression) value;
				WriteExpression(die.Target, OperatorPriority.Normal);
				formatter.Write("(");
				WriteExpressionList(die.Arguments);
				formatter.Write(")");
			} else if (value is IDynamicMethodReferenceExpression) {
				IDynamicMethodReferenceExpression dmre = (IDynamicMethodReferenceExpression) value;
				WriteTarget(dmre.Target);
				formatter.Write(dmre.MethodName);
			} else if (value is IDynamicPropertyReferenceExpression) {
				IDynamicPropertyReferenceExpression dpre = (IDynamicPropertyReferenceExpression) value;
				WriteTarget(dpre.Target);
				formatter.Write(dpre.PropertyName);
			} else if (value is IDynamicPropertyIndexerExpression) {
				IDynamicPropertyIndexerExpression dpie = (IDynamicPropertyIndexerExpression) value;
				WriteExpression(dpie.Target, OperatorPriority.Normal);
				formatter.Write("[");
				WriteExpressionList(dpie.Indices);
				formatter.Write("]");
			} else if (value is IObjectCreateExpression) {
				IObjectCreateExpression oce = (IObjectCreateExpression) value;
				// The type is taken from the expression, or else from the constructor's declaring
				// type. Value types are created without gcnew, so Point(1, 2) stays as is while a
				// reference type gives "gcnew List<int>()". A non-empty initializer block follows
				// the arguments.
				IType type = (oce.Type != null) ? oce.Type : ((oce.Constructor != null) ? oce.Constructor.DeclaringType : null);
				if (!IsValueType(type)) {
					WriteKeywordSpace("gcnew");
				}
				WriteType(type, false);
				formatter.Write("(");
				WriteExpressionList(oce.Arguments);
				formatter.Write(")");
				if ((oce.Initializer != null) && (oce.Initializer.Expressions.Count > 0)) {
					formatter.Write(" ");
					WriteExpressionCore(oce.Initializer);
				}
			} else if (value is IArrayCreateExpression) {
				IArrayCreateExpression ace = (IArrayCreateExpression) value;
				WriteKeywordSpace("gcnew");
				formatter.WriteKeyword("array");
				formatter.Write("<");
				WriteType(ace.Type, true);
				// The rank is at least 1 and is written only when above 1, as in "array<int, 2>".
				// An initializer gives "gcnew array<int> {1, 2}", and otherwise the dimension
				// sizes follow: "gcnew array<int>(10)".
				int rank = Math.Max(1, ace.Dimensions.Count);
				if (rank > 1) {
					formatter.Write(", " + rank.ToString(CultureInfo.InvariantCulture));
				}
				formatter.Write(">");
				if (ace.Initializer != null) {
					formatter.Write(" ");
					WriteExpressionCore(ace.Initializer);
				} else {
					formatter.Write("(");
					WriteExpressionList(ace.Dimensions);
					formatter.Write(")");
				}
			} else if (value is IBlockExpression) {
				// A block expression becomes a brace list, the form array and object initializers
				// use.
				formatter.Write("{");
				WriteExpressionList(((IBlockExpression) value).Expressions);
				formatter.Write("}");
			} else if (value is IMemberInitializerExpression) {
				IMemberInitializerExpression mie2 = (IMemberInitializerExpression) value;
				formatter.WriteReference(mie2.Member.Name, mie2.Member.Name, mie2.Member);
				formatter.Write(" = ");
				WriteExpression(mie2.Value);
			} else if (value is ICastExpression) {
				ICastExpression ce = (ICastExpression) value;
				// A cast becomes safe_cast<T^>(e). The target type is written with its handle, and
				// the operand sits inside its own parentheses, so it is never wrapped again.
				formatter.WriteKeyword("safe_cast");
				formatter.Write("<");
				WriteType(ce.TargetType, true);
				formatter.Write(">(");
				WriteExpression(ce.Expression);
				formatter.Write(")");
			} else if (value is ITryCastExpression) {
				ITryCastExpression tce = (ITryCastExpression) value;
				// A try-cast ("as") becomes dynamic_cast<T^>(e), which yields nullptr when the
				// cast fails.
				formatter.WriteKeyword("dynamic_cast");
				formatter.Write("<");
				WriteType(tce.TargetType, true);
				formatter.Write(">(");
				WriteExpression(tce.Expression);
				formatter.Write(")");
			} else if (value is ICanCastExpression) {
				ICanCastExpression cce = (ICanCastExpression) value;
				// A can-cast ("is") becomes the test "(dynamic_cast<T^>(e) != nullptr)", wrapped
				// in parentheses so it can be used anywhere.
				formatter.Write("(");
				formatter.WriteKeyword("dynamic_cast");
				formatter.Write("<");
				WriteType(cce.TargetType, true);
				formatter.Write(">(");
				WriteExpression(cce.Expression);
				formatter.Write(") != ");
				formatter.WriteKeyword("nullptr");
				formatter.Write(")");
			} else if (value is IConditionExpression) {
				IConditionExpression ce2 = (IConditionExpression) value;
				// The condition is written at Or priority and both branches at Condition, so a
				// ternary nested in a branch is not wrapped.
				WriteExpression(ce2.Condition, OperatorPriority.Or);
				formatter.Write(" ? ");
				WriteExpression(ce2.Then, OperatorPriority.Condition);
				formatter.Write(" : ");
				WriteExpression(ce2.Else, OperatorPriority.Condition);
			} else if (value is INullCoalescingExpression) {
				INullCoalescingExpression nce = (INullCoalescingExpression) value;
				// "a ?? b" is rewritten as "(a != nullptr) ? a : b". The left operand is written
				// twice, at Equ priority inside the comparison.
				formatter.Write("(");
				WriteExpression(nce.Condition, OperatorPriority.Equ);
				formatter.Write(" != ");
				formatter.WriteKeyword("nullptr");
				formatter.Write(") ? ");
				WriteExpression(nce.Condition, OperatorPriority.Condition);
				formatter.Write(" : ");
				WriteExpression(nce.Expression, OperatorPriority.Condition);
			} else if (value is ITypeOfExpression) {
				// typeof(T) becomes T::typeid, with the type written without a handle.
				WriteType(((ITypeOfExpression) value).Type, false);
				formatter.Write("::");
				formatter.WriteKeyword("typeid");
			} else if (value is ITypeReferenceExpression) {
				WriteType(((ITypeReferenceExpression) value).Type, false);
			} else if (value is IFieldOfExpression) {
				IFieldOfExpression foe = (IFieldOfExpression) value;
				// fieldof and methodof name the member through its declaring type, as in
				// "fieldof(Type::field)".
				formatter.WriteKeyword("fieldof");
				formatter.Write("(");
				WriteType(foe.Field.DeclaringType, false);
				formatter.Write("::");
				formatter.WriteReference(foe.Field.Name, FieldDescription(foe.Field), foe.Field);
				formatter.Write(")");
			} else if (value is IMethodOfExpression) {
				IMethodOfExpression moe = (IMethodOfExpression) value;
				formatter.WriteKeyword("methodof");
				formatter.Write("(");
				WriteType(moe.Method.DeclaringType, false);
				formatter.Write("::");
				WriteMethodReferenceName(moe.Method);
				formatter.Write(")");
			} else if (value is IDelegateCreateExpression) {
				IDelegateCreateExpression dce = (IDelegateCreateExpression) value;
				// A delegate creation becomes "gcnew D(target, &Type::Method)". The target is left
				// out when it is null or a type reference, so a static method gives "gcnew
				// D(&Type::Method)".
				WriteKeywordSpace("gcnew");
				WriteType(dce.DelegateType, false);
				formatter.Write("(");
				if ((dce.Target != null) && !(dce.Target is ITypeReferenceExpression)) {
					WriteExpression(dce.Target);
					formatter.Write(", ");
				}
				formatter.Write("&");
				WriteType(dce.Method.DeclaringType, false);
				formatter.Write("::");
				WriteMethodReferenceName(dce.Method);
				formatter.Write(")");
			} else if (value is IAnonymousMethodExpression) {
				IAnonymousMethodExpression ame = (IAnonymousMethodExpression) value;
				// Anonymous methods become C++ lambdas that capture by reference, with their
				// declared parameters and the block body.
				formatter.Write("[&](");
				WriteParameterDeclarations(ame.Parameters);
				formatter.Write(") ");
				WriteBlockInline(ame.Body);
			} else if (value is ILambdaExpression) {
				// An expression lambda's parameters are written as variable declarations, and its
				// single-expression body is wrapped as "{ return expr; }".
				ILambdaExpression le = (ILambdaExpression) value;
				formatter.Write("[&](");
				for (int i = 0; i < le.Parameters.Count; i++) {
					if (i > 0) {
						formatter.Write(", ");
					}
					WriteVariableDeclaration(le.Parameters[i]);
				}
				formatter.Write(") { ");
				WriteKeywordSpace("return");
				WriteExpression(le.Body);
				formatter.Write("; }");
			} else if (value is IAddressOfExpression) {
				// Address-of is written as "&" before an operand at Single priority, and a
				// dereference likewise as "*".
				formatter.Write("&");
				WriteExpression(((IAddressOfExpression) value).Expression, OperatorPriority.Single);
			} else if (value is IAddressReferenceExpression) {
				// Ref and out argument markers write just their operand, with no prefix.
				WriteExpression(((IAddressReferenceExpression) value).Expression, OperatorPriority.Single);
			} else if (value is IAddressOutExpression) {
				WriteExpression(((IAddressOutExpression) value).Expression, OperatorPriority.Single);
			} else if (value is IAddressDereferenceExpression) {
				formatter.Write("*");
				WriteExpression(((IAddressDereferenceExpression) value).Expression, OperatorPriority.Single);
			} else if (value is ISizeOfExpression) {
				formatter.WriteKeyword("sizeof");
				formatter.Write("(");
				WriteType(((ISizeOfExpression) value).Type, false);
				formatter.Write(")");
			} else if (value is IStackAllocateExpression) {
				IStackAllocateExpression sae = (IStackAllocateExpression) value;
				// A stack allocation becomes "(T*) _alloca(n * sizeof(T))". The count is written
				// at MulDiv priority, so a sum is wrapped before it is multiplied.
				formatter.Write("(");
				WriteType(sae.Type, false);
				formatter.Write("*) _alloca(");
				WriteExpression(sae.Expression, OperatorPriority.MulDiv);
				formatter.Write(" * ");
				formatter.WriteKeyword("sizeof");
				formatter.Write("(");
				WriteType(sae.Type, false);
				formatter.Write("))");
			} else if (value is ISnippetExpression) {
				// A snippet's text is written verbatim.
				formatter.Write(((ISnippetExpression) value).Value);
			} else if (value is IGenericDefaultExpression) {
				// default(T) for a generic argument becomes "T()".
				WriteType(((IGenericDefaultExpression) value).GenericArgument, false);
				formatter.Write("()");
			} else if (value is ITypeOfTypedReferenceExpression) {
				// Typed-reference operations map to the __reftype, __refvalue and __makeref
				// keywords.
				formatter.WriteKeyword("__reftype");
				formatter.Write("(");
				WriteExpression(((ITypeOfTypedReferenceExpression) value).Expression);
				formatter.Write(")");
			} else if (value is IValueOfTypedReferenceExpression) {
				IValueOfTypedReferenceExpression vtre = (IValueOfTypedReferenceExpression) value;
				formatter.WriteKeyword("__refvalue");
				formatter.Write("(");
				WriteExpression(vtre.Expression);
				formatter.Write(", ");
				WriteType(vtre.TargetType, true);
				formatter.Write(")");
			} else if (value is ITypedReferenceCreateExpression) {
				formatter.WriteKeyword("__makeref");
				formatter.Write("(");
				WriteExpression(((ITypedReferenceCreateExpression) value).Expression);
				formatter.Write(")");
			} else if (value is IQueryExpression) {
				// Query expressions are delegated to QueryWriter. It receives this writer's
				// WriteExpression for sub-expressions, along with the C++ spellings of the
				// assignment operator and the ordering keywords.
				new QueryWriter(formatter, WriteExpression, "=", "orderby", "descending").WriteQuery((IQueryExpression) value);
			} else {
				formatter.WriteComment("/* " + value.GetType().Name + " */");
			}
		}

		private void WriteVariableDeclaration(IVariableDeclaration value) {
			// A variable without a type is written as its name only, as lambda parameters may be.
			if (value.VariableType != null) {
				WriteType(value.VariableType, true);
				formatter.Write(" ");
			}
			formatter.WriteDeclaration(value.Name);
		}

		/// <summary>
		/// Strings and chars are quoted with C escapes; integers carry the C++ suffix of their
		/// size, floats an "f".
		/// </summary>
		private void WriteLiteral(object value) {
			// Null becomes nullptr. A char is written as a wide literal L'x', escaped against the
			// single quote.
			if (value == null) {
				formatter.WriteKeyword("nullptr");
			} else if (value is bool) {
				formatter.WriteKeyword(((bool) value) ? "true" : "false");
			} else if (value is string) {
				formatter.WriteLiteral("\"" + Escape((string) value, '"') + "\"");
			} else if (value is char) {
				formatter.WriteLiteral("L'" + Escape(value.ToString(), '\'') + "'");
			} else if (((value is float) || (value is double)) && (double.IsNaN(Convert.ToDouble(value)) || double.IsInfinity(Convert.ToDouble(value)))) {
				// No literal spells these: the constants of Single or Double name them.
				double d = Convert.ToDouble(value);
				// A float NaN becomes Single::NaN, and a negative double infinity becomes
				// Double::NegativeInfinity.
				formatter.Write((value is float) ? "Single::" : "Double::");
				formatter.Write(double.IsNaN(d) ? "NaN" : ((d > 0) ? "PositiveInfinity" : "NegativeInfinity"));
			} else if (value is float) {
				// Floats use the round-trip "R" format plus "f", so 1.5 becomes "1.5f".
				formatter.WriteLiteral(((float) value).ToString("R", CultureInfo.InvariantCulture) + "f");
			} else if (value is double) {
				string text = ((double) value).ToString("R", CultureInfo.InvariantCulture);
				// ".0" is added when the round-trip text has no dot or exponent, so the double 2
				// becomes "2.0" instead of the integer literal "2". Text such as "1E+20" is kept
				// as it is.
				formatter.WriteLiteral((text.IndexOfAny(new char[] { '.', 'E', 'N', 'I' }) < 0) ? text + ".0" : text);
			} else if (value is long) {
				// Long, ulong and uint get the LL, ULL and U suffixes. Int, short, byte and
				// decimal fall through to the IFormattable branch with invariant culture and no
				// suffix.
				formatter.WriteLiteral(((long) value).ToString(CultureInfo.InvariantCulture) + "LL");
			} else if (value is ulong) {
				formatter.WriteLiteral(((ulong) value).ToString(CultureInfo.InvariantCulture) + "ULL");
			} else if (value is uint) {
				formatter.WriteLiteral(((uint) value).ToString(CultureInfo.InvariantCulture) + "U");
			} else if (value is IFormattable) {
				formatter.WriteLiteral(((IFormattable) value).ToString(null, CultureInfo.InvariantCulture));
			} else if (value is Array) {
				// Arrays of constants become brace lists, and each element is written through
				// WriteLiteral recursively.
				formatter.Write("{");
				int i = 0;
				foreach (object item in (Array) value) {
					formatter.Write((i++ > 0) ? ", " : "");
					WriteLiteral(item);
				}
				formatter.Write("}");
			} else {
				formatter.WriteLiteral(value.ToString());
			}
		}

		internal static string Escape(string value, char quote) {
			// Backslash, newline, return, tab and NUL get their C escapes. Only the quote
			// character passed in gets a backslash, so an apostrophe inside a string stays as it
			// is. Other characters below space become \x and two hex digits, so character 1
			// becomes \x01.
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			foreach (char c in value) {
				switch (c) {
					case '\\': sb.Append("\\\\"); break;
					case '\n': sb.Append("\\n"); break;
					case '\r': sb.Append("\\r"); break;
					case '\t': sb.Append("\\t"); break;
					case '\0': sb.Append("\\0"); break;
					default:
						if (c == quote) {
							sb.Append('\\').Append(c);
						} else if (c < ' ') {
							sb.Append("\\x" + ((int) c).ToString("x2", CultureInfo.InvariantCulture));
						} else {
							sb.Append(c);
						}
						break;
				}
			}
			return sb.ToString();
		}

		#endregion

		#region Types and names

		/// <summary>
		/// Column 0 holds the System type name and column 1 the C++ keyword. Types not listed, such
		/// as String and Object, are written as references with ^.
		/// </summary>
		private static readonly string[,] builtIns = new string[,] {
			{ "Void", "void" }, { "Boolean", "bool" }, { "Char", "wchar_t" }, { "SByte", "signed char" },
			{ "Byte", "unsigned char" }, { "Int16", "short" }, { "UInt16", "unsigned short" },
			{ "Int32", "int" }, { "UInt32", "unsigned int" }, { "Int64", "__int64" },
			{ "UInt64", "unsigned __int64" }, { "Single", "float" }, { "Double", "double" }
		};

		private static string BuiltIn(ITypeReference value) {
			// Only top-level types in the System namespace are mapped, so a nested type that
			// happens to be named Int32 keeps its own name.
			if ((value.Namespace == "System") && !(value.Owner is ITypeReference)) {
				for (int i = 0; i < builtIns.GetLength(0); i++) {
					if (builtIns[i, 0] == value.Name) {
						return builtIns[i, 1];
					}
				}
			}
			return null;
		}

		internal static string StripArity(string name) {
			// The arity suffix is cut at the backquote, so "Dictionary`2" becomes "Dictionary".
			// Null and names without a backquote are returned unchanged.
			int i = (name == null) ? -1 : name.IndexOf('`');
			return (i < 0) ? name : name.Substring(0, i);
		}

		internal static bool IsType(IType value, string ns, string name) {
			ITypeReference tr = value as ITypeReference;
			// Only type references can match; arrays, pointers and generic parameters always
			// compare false.
			return (tr != null) && (tr.Namespace == ns) && (tr.Name == name);
		}

		internal static bool IsValueType(IType value) {
			ITypeReference tr = value as ITypeReference;
			// Value types, built-in keyword types (Void included) and IntPtr/UIntPtr count as
			// values. Null or non-reference types count as handles, so they get "->", gcnew and ^.
			return (tr != null) && (tr.ValueType || (BuiltIn(tr) != null) || IsType(tr, "System", "IntPtr") || IsType(tr, "System", "UIntPtr"));
		}

		private static bool IsEnum(ITypeDeclaration value) {
			return TypeDeclarationFilter.IsEnum(value);
		}

		internal static bool IsDelegate(ITypeDeclaration value) {
			ITypeReference bt = value.BaseType;
			// Types derived from MulticastDelegate are delegates, with System.Delegate itself
			// excluded.
			return (bt != null) && (bt.Namespace == "System") && (bt.Name == "MulticastDelegate") && !IsType(value, "System", "Delegate");
		}

		internal static IMethodDeclaration FindMethod(ITypeDeclaration value, string name) {
			// FindMethod returns the first method with the given name, so with overloads the
			// earliest one declared wins. FindField works the same way on fields.
			foreach (IMethodDeclaration md in value.Methods) {
				if (md.Name == name) {
					return md;
				}
			}
			return null;
		}

		internal static IFieldDeclaration FindField(ITypeDeclaration value, string name) {
			foreach (IFieldDeclaration fd in value.Fields) {
				if (fd.Name == name) {
					return fd;
				}
			}
			return null;
		}

		internal static IMethodDeclaration Accessor(IMethodReference first, IMethodReference second) {
			// The first reference is preferred and the second is used only when the first is null.
			// Null is returned when both are missing.
			IMethodReference mr = (first != null) ? first : second;
			return (mr != null) ? mr.Resolve() : null;
		}

		internal static bool IsAccessor(IMethodDeclaration value, ArrayList accessors) {
			foreach (IMethodReference mr in accessors) {
				// A method counts as an accessor when it is the same object as an accessor
				// reference, or has the same name and the same parameter count.
				if ((mr != null) && ((mr == value) || ((mr.Name == value.Name) && (mr.Parameters.Count == value.Parameters.Count)))) {
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// The type a signature returns; a missing return type is void.
		/// </summary>
		internal static IType ReturnTypeOf(IMethodReturnType value) {
			// A missing return type gives null, which WriteType writes as "void".
			return (value != null) ? value.Type : null;
		}

		/// <summary>
		/// Methods of an interface are written without virtual and abstract, as they are
		/// declared.
		/// </summary>
		internal static bool IsInterfaceMember(IMethodDeclaration value) {
			ITypeReference owner = value.DeclaringType as ITypeReference;
			// A declaring type that is not a reference, or that does not resolve, counts as not an
			// interface.
			ITypeDeclaration td = (owner != null) ? owner.Resolve() : null;
			return (td != null) && td.Interface;
		}

		// The operator methods by their .NET name, with the C++ operator and the Delphi name.
		private static readonly string[,] operators = new string[,] {
			{ "op_Addition", "+", "Add" }, { "op_Subtraction", "-", "Subtract" }, { "op_Multiply", "*", "Multiply" },
			{ "op_Division", "/", "Divide" }, { "op_Modulus", "%", "Modulus" }, { "op_Equality", "==", "Equal" },
			{ "op_Inequality", "!=", "NotEqual" }, { "op_LessThan", "<", "LessThan" }, { "op_GreaterThan", ">", "GreaterThan" },
			{ "op_LessThanOrEqual", "<=", "LessThanOrEqual" }, { "op_GreaterThanOrEqual", ">=", "GreaterThanOrEqual" },
			{ "op_UnaryNegation", "-", "Negative" }, { "op_UnaryPlus", "+", "Positive" }, { "op_Increment", "++", "Inc" },
			{ "op_Decrement", "--", "Dec" }, { "op_LogicalNot", "!", "LogicalNot" }, { "op_OnesComplement", "~", "BitwiseNot" },
			{ "op_BitwiseAnd", "&", "BitwiseAnd" }, { "op_BitwiseOr", "|", "BitwiseOr" }, { "op_ExclusiveOr", "^", "BitwiseXor" },
			{ "op_LeftShift", "<<", "LeftShift" }, { "op_RightShift", ">>", "RightShift" },
			{ "op_Implicit", "", "Implicit" }, { "op_Explicit", "", "Explicit" }, { "op_True", "true", "True" }, { "op_False", "false", "False" }
		};

		/// <summary>
		/// The operator a static special-name method declares, in the language of the given
		/// column (1 C++, 2 Delphi); null for any other method.
		/// </summary>
		internal static string OperatorName(IMethodDeclaration value, int language) {
			// The language column picks the spelling: for op_Addition, column 1 gives "+" and
			// column 2 gives "Add". Conversions return "" in column 1, so callers must test for
			// null, not for empty text.
			if (!value.Static || !value.SpecialName || !value.Name.StartsWith("op_")) {
				return null;
			}
			for (int i = 0; i < operators.GetLength(0); i++) {
				if (operators[i, 0] == value.Name) {
					return operators[i, language];
				}
			}
			return null;
		}

		internal static bool HasBody(IMethodDeclaration value) {
			// Only a translated block counts as a body; a null method counts as having none.
			return (value != null) && (value.Body is IBlockStatement);
		}

		private static string AccessName(int visibility) {
			// The int parameter lets FieldVisibility values pass too, as the values are shared.
			// FamilyAndAssembly gives "protected private", FamilyOrAssembly gives "public
			// protected", and anything not named, Private included, gives "private".
			switch ((MethodVisibility) visibility) {
				case MethodVisibility.Public:
					return "public";
				case MethodVisibility.Family:
					return "protected";
				case MethodVisibility.Assembly:
					return "internal";
				case MethodVisibility.FamilyAndAssembly:
					return "protected private";
				case MethodVisibility.FamilyOrAssembly:
					return "public protected";
				default:
					return "private";
			}
		}

		/// <summary>
		/// The access word of a type: public or private (assembly) at the top level, the member
		/// access words for a nested type.
		/// </summary>
		private static string TypeAccessName(TypeVisibility visibility) {
			// A top-level Private type is visible only inside its assembly and is written
			// "private". Nested visibilities go on to NestedAccessName.
			switch (visibility) {
				case TypeVisibility.Public:
					return "public";
				case TypeVisibility.Private:
					return "private";
				default:
					return NestedAccessName(visibility);
			}
		}

		private static string NestedAccessName(TypeVisibility visibility) {
			// Each nested visibility reuses the member access words. NestedPrivate and any other
			// value fall to "private".
			switch (visibility) {
				case TypeVisibility.NestedPublic:
					return AccessName((int) MethodVisibility.Public);
				case TypeVisibility.NestedFamily:
					return AccessName((int) MethodVisibility.Family);
				case TypeVisibility.NestedAssembly:
					return AccessName((int) MethodVisibility.Assembly);
				case TypeVisibility.NestedFamilyAndAssembly:
					return AccessName((int) MethodVisibility.FamilyAndAssembly);
				case TypeVisibility.NestedFamilyOrAssembly:
					return AccessName((int) MethodVisibility.FamilyOrAssembly);
				default:
					return AccessName((int) MethodVisibility.Private);
			}
		}

		private bool IsVisible(MethodVisibility visibility) {
			// Both enum overloads convert to int and share the single switch in the static
			// IsVisible.
			return IsVisible((int) visibility);
		}

		private bool IsVisible(FieldVisibility visibility) {
			return IsVisible((int) visibility);
		}

		/// <summary>
		/// MethodVisibility and FieldVisibility share their values. With no visibility
		/// configuration everything is shown.
		/// </summary>
		private bool IsVisible(int visibility) {
			return IsVisible(configuration, visibility);
		}

		internal static bool IsVisible(ILanguageWriterConfiguration configuration, int visibility) {
			// Each of the five named visibilities reads its own switch, and any other value reads
			// the Private switch. Without a visibility configuration everything is visible.
			IVisibilityConfiguration v = (configuration != null) ? configuration.Visibility : null;
			if (v == null) {
				return true;
			}
			switch ((MethodVisibility) visibility) {
				case MethodVisibility.Public:
					return v.Public;
				case MethodVisibility.Family:
					return v.Family;
				case MethodVisibility.Assembly:
					return v.Assembly;
				case MethodVisibility.FamilyAndAssembly:
					return v.FamilyAndAssembly;
				case MethodVisibility.FamilyOrAssembly:
					return v.FamilyOrAssembly;
				default:
					return v.Private;
			}
		}

		private bool IsVisible(ITypeDeclaration value) {
			return IsVisible(configuration, value);
		}

		internal static bool IsVisible(ILanguageWriterConfiguration configuration, ITypeDeclaration value) {
			// Type visibilities are mapped onto the member switches. A top-level Private type and
			// NestedAssembly both use the Assembly switch, and NestedPrivate falls to the Private
			// switch.
			switch (value.Visibility) {
				case TypeVisibility.Public:
				case TypeVisibility.NestedPublic:
					return IsVisible(configuration, (int) MethodVisibility.Public);
				case TypeVisibility.NestedFamily:
					return IsVisible(configuration, (int) MethodVisibility.Family);
				case TypeVisibility.NestedFamilyAndAssembly:
					return IsVisible(configuration, (int) MethodVisibility.FamilyAndAssembly);
				case TypeVisibility.NestedFamilyOrAssembly:
					return IsVisible(configuration, (int) MethodVisibility.FamilyOrAssembly);
				case TypeVisibility.Private:
				case TypeVisibility.NestedAssembly:
					return IsVisible(configuration, (int) MethodVisibility.Assembly);
				default:
					return IsVisible(configuration, (int) MethodVisibility.Private);
			}
		}

		internal static string TypeDescription(ITypeReference value) {
			// Nested types are joined to their owners with "+", recursively: "N.Outer+Inner". A
			// type without a namespace is described by its name alone.
			ITypeReference owner = value.Owner as ITypeReference;
			if (owner != null) {
				return TypeDescription(owner) + "+" + value.Name;
			}
			return ((value.Namespace != null) && (value.Namespace.Length > 0)) ? value.Namespace + "." + value.Name : value.Name;
		}

		internal static string FieldDescription(IFieldReference value) {
			// Field, property and method descriptions all have the shape "Owner.Member", or just
			// the member name when the declaring type is not a reference.
			ITypeReference owner = value.DeclaringType as ITypeReference;
			return ((owner != null) ? TypeDescription(owner) + "." : "") + value.Name;
		}

		internal static string PropertyDescription(IPropertyReference value) {
			ITypeReference owner = value.DeclaringType as ITypeReference;
			return ((owner != null) ? TypeDescription(owner) + "." : "") + value.Name;
		}

		internal static string MethodDescription(IMethodReference value) {
			ITypeReference owner = value.DeclaringType as ITypeReference;
			return ((owner != null) ? TypeDescription(owner) + "." : "") + value.Name;
		}

		private void WriteMethodReferenceName(IMethodReference value) {
			// Constructor references are named after their class, without arity. Other names keep
			// the part after the last dot, since explicit implementations are called by their
			// short name.
			string name = value.Name;
			if (name == ".ctor" || name == ".cctor") {
				ITypeReference owner = value.DeclaringType as ITypeReference;
				name = (owner != null) ? StripArity(owner.Name) : name;
			} else {
				// An explicit interface implementation is called by its own name.
				name = name.Substring(name.LastIndexOf('.') + 1);
			}
			formatter.WriteReference(name, MethodDescription(value), value);
			// Generic arguments are written for method references, so an instantiated call gives
			// "Cast<int>". Declarations are skipped because WriteMethodDeclaration writes their
			// arguments itself.
			if ((value.GenericArguments != null) && (value.GenericArguments.Count > 0) && !(value is IMethodDeclaration)) {
				WriteGenericArguments(value.GenericArguments);
			}
		}

		/// <summary>
		/// Writes a type as C++/CLI spells it: keywords for the built-in types, Outer::Inner for
		/// nested types, a handle (^) after reference types when handle is set.
		/// </summary>
		private void WriteType(IType value, bool handle) {
			// Null stands for a missing type and is written as "void".
			if (value == null) {
				formatter.WriteKeyword("void");
				return;
			}
			if (value is IGenericParameter) {
				formatter.Write(((IGenericParameter) value).Name);
			} else if (value is IGenericArgument) {
				IGenericArgument ga = (IGenericArgument) value;
				// A generic argument is named by its owner's parameter at the same position. When
				// that is not available it is written as "T" plus the position, such as "T0".
				IGenericParameter gp = ((ga.Owner != null) && (ga.Position < ga.Owner.GenericArguments.Count)) ? ga.Owner.GenericArguments[ga.Position] as IGenericParameter : null;
				formatter.Write((gp != null) ? gp.Name : "T" + ga.Position.ToString(CultureInfo.InvariantCulture));
			} else if (value is ITypeReference) {
				ITypeReference tr = (ITypeReference) value;
				// Built-in types are written as keywords and never get ^, since they count as
				// value types.
				string builtIn = BuiltIn(tr);
				if (builtIn != null) {
					formatter.WriteKeyword(builtIn);
					return;
				}
				ITypeReference owner = tr.Owner as ITypeReference;
				if (owner != null) {
					// The generic arguments of a nested type reference are its own and its
					// owner's together; they are written once, after the nested name.
					formatter.WriteReference(StripArity(owner.Name), TypeDescription(owner), owner);
					formatter.Write("::");
				}
				formatter.WriteReference(StripArity(tr.Name), TypeDescription(tr), tr);
				// References carry their instantiated arguments, so List of String becomes
				// "List<String^>^". Declarations skip them, leaving their parameters to
				// WriteGenericHeader.
				if (!(tr is ITypeDeclaration)) {
					WriteGenericArguments(tr.GenericArguments);
				}
				if (handle && !IsValueType(tr)) {
					formatter.Write("^");
				}
			} else if (value is IArrayType) {
				IArrayType at = (IArrayType) value;
				// Arrays are written as array<T^> with their element handles, a rank above 1 adds
				// ", n", and a trailing ^ is added when handle is set: "array<int, 2>^".
				formatter.WriteKeyword("array");
				formatter.Write("<");
				WriteType(at.ElementType, true);
				if (at.Dimensions.Count > 1) {
					formatter.Write(", " + at.Dimensions.Count.ToString(CultureInfo.InvariantCulture));
				}
				formatter.Write(">");
				if (handle) {
					formatter.Write("^");
				}
			} else if (value is IPointerType) {
				// Pointers and tracking references wrap their element type with its handle, giving
				// "int*" and "String^%".
				WriteType(((IPointerType) value).ElementType, true);
				formatter.Write("*");
			} else if (value is IReferenceType) {
				// The % suffix is the C++/CLI tracking reference, so a ref parameter of type
				// String becomes "String^%".
				WriteType(((IReferenceType) value).ElementType, true);
				formatter.Write("%");
			} else if (value is IOptionalModifier) {
				IOptionalModifier om = (IOptionalModifier) value;
				WriteType(om.ElementType, handle);
				formatter.Write(" ");
				formatter.WriteKeyword("modopt");
				formatter.Write("(");
				WriteType(om.Modifier, false);
				formatter.Write(")");
			} else if (value is IRequiredModifier) {
				IRequiredModifier rm = (IRequiredModifier) value;
				// The IsVolatile required modifier is written as a leading "volatile". Any other
				// modifier follows the type as modreq(...), and optional ones as modopt(...).
				if (IsType(rm.Modifier, "System.Runtime.CompilerServices", "IsVolatile")) {
					formatter.WriteKeyword("volatile");
					formatter.Write(" ");
					WriteType(rm.ElementType, handle);
				} else {
					WriteType(rm.ElementType, handle);
					formatter.Write(" ");
					formatter.WriteKeyword("modreq");
					formatter.Write("(");
					WriteType(rm.Modifier, false);
					formatter.Write(")");
				}
			} else if (value is IFunctionPointer) {
				// A function pointer is written as "ret (*)(params)", with parameter types only.
				IFunctionPointer fp = (IFunctionPointer) value;
				WriteType(CppWriter.ReturnTypeOf(fp.ReturnType), true);
				formatter.Write(" (*)(");
				for (int i = 0; i < fp.Parameters.Count; i++) {
					if (i > 0) {
						formatter.Write(", ");
					}
					WriteType(fp.Parameters[i].ParameterType, true);
				}
				formatter.Write(")");
			} else if (value is IDefaultConstructorConstraint) {
				// Constraint kinds are spelled as they appear in a where clause: new() as
				// "gcnew()", class as "ref class" and struct as "value class".
				formatter.WriteKeyword("gcnew");
				formatter.Write("()");
			} else if (value is IReferenceTypeConstraint) {
				formatter.WriteKeyword("ref class");
			} else if (value is IValueTypeConstraint) {
				formatter.WriteKeyword("value class");
			} else {
				// Any other type kind falls back to its own ToString text.
				formatter.Write(value.ToString());
			}
		}

		private void WriteGenericArguments(ITypeCollection values) {
			// Nothing is written for null or empty collections. Each argument gets its handle, as
			// in "<String^, int>".
			if ((values == null) || (values.Count == 0)) {
				return;
			}
			formatter.Write("<");
			for (int i = 0; i < values.Count; i++) {
				if (i > 0) {
					formatter.Write(", ");
				}
				WriteType(values[i], true);
			}
			formatter.Write(">");
		}

		/// <summary>
		/// "generic &lt;typename T&gt;" on the line before a generic type or method.
		/// </summary>
		private void WriteGenericHeader(ITypeCollection values) {
			// The header is written only when the first entry is a generic parameter, which means
			// declarations and not instantiations: "generic <typename T, typename U>" on its own
			// line.
			if ((values == null) || (values.Count == 0) || !(values[0] is IGenericParameter)) {
				return;
			}
			formatter.WriteKeyword("generic");
			formatter.Write(" <");
			for (int i = 0; i < values.Count; i++) {
				if (i > 0) {
					formatter.Write(", ");
				}
				WriteKeywordSpace("typename");
				WriteType(values[i], false);
			}
			formatter.Write(">");
			formatter.WriteLine();
		}

		private void WriteGenericConstraints(ITypeCollection values) {
			if (values == null) {
				return;
			}
			// Each parameter with constraints gets its own clause, such as " where T :
			// IComparable, gcnew()". Parameters without constraints add nothing.
			foreach (IType t in values) {
				IGenericParameter gp = t as IGenericParameter;
				if ((gp != null) && (gp.Constraints.Count > 0)) {
					formatter.Write(" ");
					WriteKeywordSpace("where");
					formatter.Write(gp.Name + " : ");
					for (int i = 0; i < gp.Constraints.Count; i++) {
						if (i > 0) {
							formatter.Write(", ");
						}
						WriteType(gp.Constraints[i], false);
					}
				}
			}
		}

		private void WriteParameterDeclarations(IParameterDeclarationCollection values) {
			for (int i = 0; i < values.Count; i++) {
				if (i > 0) {
					formatter.Write(", ");
				}
				WriteParameterDeclaration(values[i]);
			}
		}

		/// <summary>
		/// An out parameter ([Out] T%) shows its attribute, a params array "...".
		/// </summary>
		private void WriteParameterDeclaration(IParameterDeclaration value) {
			// Attributes are recognized by type name alone. OutAttribute writes "[Out] ",
			// ParamArrayAttribute writes "... ", and every other parameter attribute is left out.
			foreach (ICustomAttribute ca in value.Attributes) {
				ITypeReference at = ca.Constructor.DeclaringType as ITypeReference;
				if (at != null && at.Name == "OutAttribute") {
					formatter.Write("[");
					formatter.WriteReference("Out", TypeDescription(at), at);
					formatter.Write("] ");
				} else if (at != null && at.Name == "ParamArrayAttribute") {
					formatter.Write("... ");
				}
			}
			WriteType(value.ParameterType, true);
			// Unnamed parameters write only their type.
			if ((value.Name != null) && (value.Name.Length > 0)) {
				formatter.Write(" ");
				formatter.WriteDeclaration(value.Name);
			}
		}

		/// <summary>
		/// Custom attributes, one per line in brackets, when ShowCustomAttributes is set. The
		/// target prefix is "assembly: " or "module: " for assemblies and modules.
		/// </summary>
		private void WriteAttributes(ICustomAttributeCollection values, string target) {
			if (!Show("ShowCustomAttributes") || (values == null)) {
				return;
			}
			foreach (ICustomAttribute ca in values) {
				// Attributes whose constructor has no type reference are skipped entirely.
				ITypeReference at = (ca.Constructor != null) ? ca.Constructor.DeclaringType as ITypeReference : null;
				if (at == null) {
					continue;
				}
				string name = StripArity(at.Name);
				// "Attribute" is nine characters long; the suffix is dropped unless it is the
				// whole name, so "ObsoleteAttribute" becomes "Obsolete".
				if (name.EndsWith("Attribute") && name.Length > 9) {
					name = name.Substring(0, name.Length - 9);
				}
				formatter.Write("[");
				// The target is trimmed of its trailing colon and space for the keyword, then ": "
				// is written back: "[assembly: ComVisible(false)]".
				if (target.Length > 0) {
					formatter.WriteKeyword(target.TrimEnd(' ', ':'));
					formatter.Write(": ");
				}
				formatter.WriteReference(name, TypeDescription(at), at);
				if (ca.Arguments.Count > 0) {
					formatter.Write("(");
					WriteExpressionList(ca.Arguments);
					formatter.Write(")");
				}
				formatter.Write("]");
				formatter.WriteLine();
			}
		}

		/// <summary>
		/// The XML documentation as "///" lines, when ShowDocumentation is set.
		/// </summary>
		private void WriteDocumentation(IDocumentationProvider value) {
			if (!Show("ShowDocumentation") || (value == null) || string.IsNullOrEmpty(value.Documentation)) {
				return;
			}
			// Carriage returns are removed and the text is split on line feeds. Each line is
			// trimmed and written as a "///" comment, so indentation inside the documentation is
			// lost.
			foreach (string line in value.Documentation.Replace("\r", "").Split('\n')) {
				formatter.WriteComment("/// " + line.Trim());
				formatter.WriteLine();
			}
		}

		#endregion
	}
}
