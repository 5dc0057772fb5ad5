/*
 * Turns code-model objects into Delphi source text written through an IFormatter. The public Write
 * methods each write one item. Declarations go down through WriteMembers, WriteMethodDeclaration
 * and WriteType, and method bodies go through WriteLocals and WriteStatementLine to
 * WriteExpression, which adds parentheses by a priority scale. Two fields carry state across these
 * calls: insideType, set while a class body is written so that methods give only their headers,
 * and currentSection, the visibility keyword last opened, which WriteMembers saves and restores
 * around each type. The configuration switches ShowNamespaceBody, ShowTypeDeclarationBody,
 * ShowMethodDeclarationBody, ShowCustomAttributes and ShowDocumentation decide how much is
 * written.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Text;
using Reflector;
using Reflector.Cloning;
using Reflector.CodeModel;

namespace Reflector.NS048 {
	/// <summary>
	/// Renders the translated code model as Delphi text through the formatter given at
	/// construction: class declarations with visibility sections, procedure and function
	/// headers, bodies with their local variables in a var section, begin/end blocks and ":="
	/// assignments.
	/// </summary>
	internal class DelphiWriter:ILanguageWriter {
		/// <summary>
		/// Both arguments are stored as given; a null configuration makes every Show switch read as
		/// off.
		/// </summary>
		public DelphiWriter(IFormatter formatter, ILanguageWriterConfiguration configuration) {
			this.formatter = formatter;
			this.configuration = configuration;
		}

		private readonly IFormatter formatter;
		private readonly ILanguageWriterConfiguration configuration;

		// Set while the members of a type are written: methods then write their headers only,
		// as a Delphi class declaration holds no bodies.
		private bool insideType;

		/// <summary>
		/// A switch is on only when the configuration holds the exact string "true"; any other
		/// value, or a null configuration, gives false.
		/// </summary>
		private bool Show(string name) {
			return (configuration != null) && (configuration[name] == "true");
		}

		/// <summary>
		/// Writes the keyword and then one plain space, so callers can put a name or expression
		/// straight after it, as in "unit A.B".
		/// </summary>
		private void WriteKeywordSpace(string keyword) {
			formatter.WriteKeyword(keyword);
			formatter.Write(" ");
		}

		#region Declarations

		/// <summary>
		/// Writes the name and version as a comment line, and a Location line only when a location
		/// is set. Attributes then follow with the "assembly" target, e.g. "[assembly:
		/// ComVisible(False)]".
		/// </summary>
		public void WriteAssembly(IAssembly value) {
			formatter.WriteComment("// Assembly " + value.Name + ", Version " + value.Version);
			formatter.WriteLine();
			if (value.Location != null) {
				formatter.WriteComment("// Location: " + value.Location);
				formatter.WriteLine();
			}
			WriteAttributes(value.Attributes, "assembly");
		}

		public void WriteAssemblyReference(IAssemblyReference value) {
			formatter.WriteComment("// Assembly Reference " + value.Name + ", Version " + value.Version);
			formatter.WriteLine();
		}

		public void WriteModule(IModule value) {
			formatter.WriteComment("// Module " + value.Name);
			formatter.WriteLine();
			WriteAttributes(value.Attributes, "module");
		}

		public void WriteModuleReference(IModuleReference value) {
			formatter.WriteComment("// Module Reference " + value.Name);
			formatter.WriteLine();
		}

		public void WriteResource(IResource value) {
			// The size suffix is added only for an embedded resource whose data is present, e.g.
			// ", 2048 bytes"; other resources give just visibility and name.
			string size = "";
			IEmbeddedResource er = value as IEmbeddedResource;
			if ((er != null) && (er.Value != null)) {
				size = ", " + er.Value.Length.ToString(CultureInfo.InvariantCulture) + " bytes";
			}
			formatter.WriteComment("// " + value.Visibility + " Resource " + value.Name + size);
			formatter.WriteLine();
		}

		/// <summary>
		/// A namespace is a unit: "unit A.B;", and with ShowNamespaceBody its interface section
		/// with the types in one type block.
		/// </summary>
		public void WriteNamespace(INamespace value) {
			// An empty or null name writes no unit line, but the body below still follows when
			// ShowNamespaceBody is on.
			if ((value.Name != null) && (value.Name.Length > 0)) {
				WriteKeywordSpace("unit");
				formatter.WriteDeclaration(value.Name);
				formatter.Write(";");
				formatter.WriteLine();
			}
			if (!Show("ShowNamespaceBody")) {
				return;
			}
			formatter.WriteLine();
			formatter.WriteKeyword("interface");
			formatter.WriteLine();
			formatter.WriteLine();
			formatter.WriteKeyword("type");
			formatter.WriteLine();
			formatter.WriteIndent();
			// first puts a blank line between consecutive visible types and none before the first;
			// types that CppWriter.IsVisible rejects leave no gap.
			bool first = true;
			foreach (ITypeDeclaration td in value.Types) {
				if (CppWriter.IsVisible(configuration, td)) {
					if (!first) {
						formatter.WriteLine();
					}
					first = false;
					WriteTypeDeclarationCore(td);
				}
			}
			formatter.WriteOutdent();
			formatter.WriteLine();
			// The implementation section is written empty, because types inside the unit are
			// written with insideType set and so give method headers only. The unit then closes
			// with "end.".
			formatter.WriteKeyword("implementation");
			formatter.WriteLine();
			formatter.WriteLine();
			formatter.WriteKeyword("end");
			formatter.Write(".");
			formatter.WriteLine();
		}

		/// <summary>
		/// A type on its own is written in a "type" section, as Delphi declares types.
		/// </summary>
		public void WriteTypeDeclaration(ITypeDeclaration value) {
			// Also used for nested types from WriteMembers, so each nested type opens its own
			// "type" line inside the enclosing class body.
			formatter.WriteKeyword("type");
			formatter.WriteLine();
			formatter.WriteIndent();
			WriteTypeDeclarationCore(value);
			formatter.WriteOutdent();
		}

		private void WriteTypeDeclarationCore(ITypeDeclaration value) {
			WriteDocumentation(value);
			WriteAttributes(value.Attributes, null);
			// The declaration starts as "Name<T; U> = ", and the kind of type decides the rest.
			formatter.WriteDeclaration(CppWriter.StripArity(value.Name), value);
			WriteGenericParameters(value.GenericArguments);
			formatter.Write(" = ");

			// A delegate becomes a procedural type built from its Invoke signature, e.g. "TNotify
			// = procedure(Sender: TObject) of object;". When Invoke is not found, it is a
			// parameterless procedure type. No member list follows.
			if (CppWriter.IsDelegate(value)) {
				IMethodDeclaration invoke = CppWriter.FindMethod(value, "Invoke");
				bool function = (invoke != null) && !IsVoid(CppWriter.ReturnTypeOf(invoke.ReturnType));
				formatter.WriteKeyword(function ? "function" : "procedure");
				if (invoke != null) {
					WriteParameterList(invoke.Parameters, invoke.CallingConvention);
					if (function) {
						formatter.Write(": ");
						WriteType(CppWriter.ReturnTypeOf(invoke.ReturnType));
					}
				}
				formatter.Write(" ");
				formatter.WriteKeyword("of object");
				formatter.Write(";");
				formatter.WriteLine();
				return;
			}

			// An enum becomes an enumerated type listing its fields except value__, with their
			// initializers kept: fields A = 0 and B = 1 give "(A = 0, B = 1);".
			if (CppWriter.IsType(value.BaseType, "System", "Enum")) {
				formatter.Write("(");
				bool first = true;
				foreach (IFieldDeclaration fd in value.Fields) {
					if (fd.Name != "value__") {
						if (!first) {
							formatter.Write(", ");
						}
						first = false;
						formatter.WriteDeclaration(fd.Name, fd);
						if (fd.Initializer != null) {
							formatter.Write(" = ");
							WriteExpression(fd.Initializer);
						}
					}
				}
				formatter.Write(");");
				formatter.WriteLine();
				return;
			}

			// bases collects the ancestor list: for a class the base type comes first and the
			// interfaces follow; interfaces and records list only their interfaces.
			ArrayList bases = new ArrayList();
			if (value.Interface) {
				formatter.WriteKeyword("interface");
			} else if (value.ValueType) {
				formatter.WriteKeyword("record");
			} else {
				formatter.WriteKeyword("class");
				if (value.Abstract) {
					formatter.Write(" ");
					formatter.WriteKeyword("abstract");
				}
				if (value.Sealed) {
					formatter.Write(" ");
					formatter.WriteKeyword("sealed");
				}
				// The ancestor class comes first; TObject is named only before interfaces.
				if ((value.BaseType != null) && (!CppWriter.IsType(value.BaseType, "System", "Object") || (value.Interfaces.Count > 0))) {
					bases.Add(value.BaseType);
				}
			}
			bases.AddRange(value.Interfaces);
			// With an Object base and two interfaces the list reads "(TObject, IA, IB)", Object
			// being spelled TObject by WriteType; an Object base with no interfaces gives a plain
			// "class".
			if (bases.Count > 0) {
				formatter.Write("(");
				for (int i = 0; i < bases.Count; i++) {
					if (i > 0) {
						formatter.Write(", ");
					}
					WriteType((IType) bases[i]);
				}
				formatter.Write(")");
			}

			// Without ShowTypeDeclarationBody the declaration ends at its header with ";" and no
			// member list.
			if (!Show("ShowTypeDeclarationBody")) {
				formatter.Write(";");
				formatter.WriteLine();
				return;
			}
			formatter.WriteLine();
			// insideType is saved and restored rather than cleared, because WriteMembers reaches
			// nested types that come back here; after a nested type ends, the outer type must
			// still see true.
			bool saved = insideType;
			insideType = true;
			WriteMembers(value);
			insideType = saved;
			formatter.WriteKeyword("end");
			formatter.Write(";");
			formatter.WriteLine();
		}

		/// <summary>
		/// The section keyword last written for the type being listed. Null means none yet, so the
		/// first member of a class always opens a section.
		/// </summary>
		private string currentSection;

		/// <summary>
		/// Writes the visible members in the order nested types, fields, methods, properties,
		/// events, with a visibility section each time the visibility changes. Accessor methods
		/// stay in the member list, as Delphi properties name them.
		/// </summary>
		private void WriteMembers(ITypeDeclaration value) {
			// Saved and restored around the member list, so a nested type's sections do not decide
			// whether the outer type repeats its own. An interface starts in "public", so its
			// public members write no section keyword.
			string saved = currentSection;
			currentSection = value.Interface ? "public" : null;
			foreach (ITypeDeclaration nested in value.NestedTypes) {
				if (CppWriter.IsVisible(configuration, nested)) {
					WriteSection(NestedSection(nested.Visibility));
					formatter.WriteIndent();
					WriteTypeDeclaration(nested);
					formatter.WriteOutdent();
				}
			}
			foreach (IFieldDeclaration fd in value.Fields) {
				// Field and method visibilities are passed as ints and read by SectionName as
				// MethodVisibility values.
				if (CppWriter.IsVisible(configuration, (int) fd.Visibility)) {
					WriteSection(SectionName((int) fd.Visibility));
					formatter.WriteIndent();
					WriteFieldDeclaration(fd);
					formatter.WriteOutdent();
				}
			}
			foreach (IMethodDeclaration md in value.Methods) {
				if (CppWriter.IsVisible(configuration, (int) md.Visibility)) {
					WriteSection(SectionName((int) md.Visibility));
					formatter.WriteIndent();
					WriteMethodDeclaration(md);
					formatter.WriteOutdent();
				}
			}
			foreach (IPropertyDeclaration pd in value.Properties) {
				// A property is filtered and placed by the visibility of the accessor that
				// CppWriter.Accessor picks from its getter and setter. A property with no accessor
				// is shown under public.
				IMethodDeclaration accessor = CppWriter.Accessor(pd.GetMethod, pd.SetMethod);
				if ((accessor == null) || CppWriter.IsVisible(configuration, (int) accessor.Visibility)) {
					WriteSection((accessor == null) ? "public" : SectionName((int) accessor.Visibility));
					formatter.WriteIndent();
					WritePropertyDeclaration(pd);
					formatter.WriteOutdent();
				}
			}
			foreach (IEventDeclaration ed in value.Events) {
				IMethodDeclaration accessor = CppWriter.Accessor(ed.AddMethod, ed.RemoveMethod);
				if ((accessor == null) || CppWriter.IsVisible(configuration, (int) accessor.Visibility)) {
					WriteSection((accessor == null) ? "public" : SectionName((int) accessor.Visibility));
					formatter.WriteIndent();
					WriteEventDeclaration(ed);
					formatter.WriteOutdent();
				}
			}
			currentSection = saved;
		}

		/// <summary>
		/// A keyword is written only when the section changes. Members are grouped by kind rather
		/// than by visibility, so a private field, a public method and a private property give
		/// three section keywords.
		/// </summary>
		private void WriteSection(string section) {
			if (section != currentSection) {
				formatter.WriteKeyword(section);
				formatter.WriteLine();
				currentSection = section;
			}
		}

		/// <summary>
		/// Delphi's private and protected reach the whole unit (assembly); "strict" limits them
		/// to the class.
		/// </summary>
		private static string SectionName(int visibility) {
			// For example, Assembly becomes "private", FamilyOrAssembly "protected", Family and
			// FamilyAndAssembly "strict protected". Any value without a case, such as Private,
			// becomes "strict private".
			switch ((MethodVisibility) visibility) {
				case MethodVisibility.Public:
					return "public";
				case MethodVisibility.Family:
				case MethodVisibility.FamilyAndAssembly:
					return "strict protected";
				case MethodVisibility.Assembly:
					return "private";
				case MethodVisibility.FamilyOrAssembly:
					return "protected";
				default:
					return "strict private";
			}
		}

		/// <summary>
		/// A nested type's visibility is mapped onto the matching member visibility and named by
		/// SectionName, so a NestedFamily type lands in "strict protected". A visibility with no
		/// case, such as NestedPrivate, gives "strict private".
		/// </summary>
		private static string NestedSection(TypeVisibility visibility) {
			switch (visibility) {
				case TypeVisibility.Public:
				case TypeVisibility.NestedPublic:
					return SectionName((int) MethodVisibility.Public);
				case TypeVisibility.NestedFamily:
					return SectionName((int) MethodVisibility.Family);
				case TypeVisibility.NestedAssembly:
					return SectionName((int) MethodVisibility.Assembly);
				case TypeVisibility.NestedFamilyOrAssembly:
					return SectionName((int) MethodVisibility.FamilyOrAssembly);
				case TypeVisibility.NestedFamilyAndAssembly:
					return SectionName((int) MethodVisibility.FamilyAndAssembly);
				default:
					return SectionName((int) MethodVisibility.Private);
			}
		}

		public void WriteFieldDeclaration(IFieldDeclaration value) {
			WriteDocumentation(value);
			WriteAttributes(value.Attributes, null);
			// Literal is checked before static, so a constant writes "const Max: Integer = 10;". A
			// static field writes "class var". An instance field writes "var" only outside a class
			// body, where Delphi fields stand bare.
			if (value.Literal) {
				WriteKeywordSpace("const");
			} else if (value.Static) {
				WriteKeywordSpace("class var");
			} else if (!insideType) {
				WriteKeywordSpace("var");
			}
			formatter.WriteDeclaration(value.Name, value);
			formatter.Write(": ");
			WriteType(value.FieldType);
			if (value.Initializer != null) {
				formatter.Write(" = ");
				WriteExpression(value.Initializer);
			}
			formatter.Write(";");
			// A read-only field gets a trailing "// readonly" comment after its ";". Constants are
			// read-only by nature and get none.
			if (value.ReadOnly && !value.Literal) {
				formatter.Write(" ");
				formatter.WriteComment("// readonly");
			}
			formatter.WriteLine();
		}

		public void WriteMethodDeclaration(IMethodDeclaration value) {
			// Unlike the other declaration writers, this one rejects a null value.
			if (value == null) {
				throw new ArgumentNullException("value");
			}
			IBlockStatement body = value.Body as IBlockStatement;
			// A body is written only outside a class body, for a block body, and with
			// ShowMethodDeclarationBody on; otherwise only the header line with its directives is
			// written.
			bool withBody = !insideType && (body != null) && Show("ShowMethodDeclarationBody");
			WriteDocumentation(value);
			WriteAttributes(value.Attributes, null);
			// Instance and static constructors are both named Create and written with the
			// "constructor" keyword and no return type.
			bool ctor = (value.Name == ".ctor") || (value.Name == ".cctor");
			bool function = !ctor && !IsVoid(CppWriter.ReturnTypeOf(value.ReturnType));
			if (value.Static) {
				WriteKeywordSpace("class");
			}
			// An operator method takes the name CppWriter.OperatorName returns and the "operator"
			// keyword. Otherwise the return type picks function or procedure, with "class" first
			// for a static method, e.g. "class function Parse(s: string): Integer;".
			string op = CppWriter.OperatorName(value, 2);
			WriteKeywordSpace(ctor ? "constructor" : ((op != null) ? "operator" : (function ? "function" : "procedure")));
			ITypeReference owner = value.DeclaringType as ITypeReference;
			// With a body, the name is qualified by the owner type, as the implementation form
			// "procedure TFoo.Bar;" needs; header lines inside the class stay unqualified.
			if (withBody && (owner != null)) {
				formatter.WriteReference(CppWriter.StripArity(owner.Name), CppWriter.TypeDescription(owner), owner);
				formatter.Write(".");
			}
			// An explicit interface implementation is declared by its own name.
			string name = ctor ? "Create" : ((op != null) ? op : value.Name.Substring(value.Name.LastIndexOf('.') + 1));
			// For a method named "System.IDisposable.Dispose", the text after the last dot,
			// "Dispose", is declared; a name with no dot is kept whole, since LastIndexOf then
			// gives -1.
			formatter.WriteDeclaration(name, value);
			WriteGenericParameters(value.GenericArguments);
			WriteParameterList(value.Parameters, value.CallingConvention);
			if (function) {
				formatter.Write(": ");
				WriteType(CppWriter.ReturnTypeOf(value.ReturnType));
			}
			formatter.Write(";");
			if (!withBody) {
				// Directives follow header-only lines. A new-slot virtual method is "virtual" and
				// an overriding one "override"; "abstract" may follow either, and "final" only
				// follows override. Interface members get none.
				if (value.Virtual && !CppWriter.IsInterfaceMember(value)) {
					formatter.Write(" ");
					formatter.WriteKeyword(value.NewSlot ? "virtual" : "override");
					formatter.Write(";");
					if (value.Abstract) {
						formatter.Write(" ");
						formatter.WriteKeyword("abstract");
						formatter.Write(";");
					}
					if (value.Final && !value.NewSlot) {
						formatter.Write(" ");
						formatter.WriteKeyword("final");
						formatter.Write(";");
					}
				}
				// varargs is written for the VariableArguments calling convention whether or not
				// the method is virtual.
				if (value.CallingConvention == MethodCallingConvention.VariableArguments) {
					formatter.Write(" ");
					formatter.WriteKeyword("varargs");
					formatter.Write(";");
				}
				formatter.WriteLine();
				return;
			}
			formatter.WriteLine();
			// The var section has to come before begin, so the locals of the whole body are
			// gathered first.
			WriteLocals(body);
			formatter.WriteKeyword("begin");
			formatter.WriteLine();
			formatter.WriteIndent();
			IConstructorDeclaration cd = value as IConstructorDeclaration;
			// A constructor's initializer becomes the first statement. A call on the base gives
			// "inherited Create(args);", and a call with any other target gives "Create(args);".
			if ((cd != null) && (cd.Initializer != null)) {
				IMethodReferenceExpression mre = cd.Initializer.Method as IMethodReferenceExpression;
				if ((mre != null) && (mre.Target is IBaseReferenceExpression)) {
					WriteKeywordSpace("inherited");
					formatter.WriteKeyword("Create");
				} else {
					formatter.WriteKeyword("Create");
				}
				WriteArguments(cd.Initializer.Arguments);
				formatter.Write(";");
				formatter.WriteLine();
			}
			WriteStatements(body);
			formatter.WriteOutdent();
			formatter.WriteKeyword("end");
			formatter.Write(";");
			formatter.WriteLine();
		}

		/// <summary>
		/// Delphi declares locals before "begin": every variable a body declares (including
		/// loop variables) is listed in a var section.
		/// </summary>
		private void WriteLocals(IBlockStatement body) {
			// LocalCollector walks the whole body, so variables declared in nested blocks and
			// loops all land in one var section, in order of first appearance. An empty list
			// writes no var keyword at all.
			LocalCollector collector = new LocalCollector();
			collector.VisitBlockStatement(body);
			if (collector.Variables.Count == 0) {
				return;
			}
			formatter.WriteKeyword("var");
			formatter.WriteLine();
			formatter.WriteIndent();
			foreach (IVariableDeclaration vd in collector.Variables) {
				formatter.WriteDeclaration(vd.Name);
				formatter.Write(": ");
				WriteType(vd.VariableType);
				formatter.Write(";");
				formatter.WriteLine();
			}
			formatter.WriteOutdent();
		}

		/// <summary>
		/// Gathers the variable declarations from declaration expressions, foreach statements and
		/// fixed statements. Each override adds the variable and then lets the base visitor
		/// continue into the children, so declarations nested deeper are found too.
		/// </summary>
		private class LocalCollector:CodeModelVisitor {
			public readonly ArrayList Variables = new ArrayList();

			private void Add(IVariableDeclaration value) {
				// A null variable is ignored, and one already in the list (by ArrayList.Contains)
				// is skipped, so a variable met twice is declared once.
				if ((value != null) && !Variables.Contains(value)) {
					Variables.Add(value);
				}
			}

			public override void VisitVariableDeclarationExpression(IVariableDeclarationExpression value) {
				Add(value.Variable);
				base.VisitVariableDeclarationExpression(value);
			}

			public override void VisitForEachStatement(IForEachStatement value) {
				Add(value.Variable);
				base.VisitForEachStatement(value);
			}

			public override void VisitFixedStatement(IFixedStatement value) {
				Add(value.Variable);
				base.VisitFixedStatement(value);
			}

			// The bodies of anonymous methods declare their own locals.
			public override void VisitAnonymousMethodExpression(IAnonymousMethodExpression value) {
			}

			/// <summary>
			/// Left empty like the anonymous-method override, so a lambda's parameters and inner
			/// declarations stay out of the enclosing var section.
			/// </summary>
			public override void VisitLambdaExpression(ILambdaExpression value) {
			}
		}

		public void WritePropertyDeclaration(IPropertyDeclaration value) {
			WriteDocumentation(value);
			WriteAttributes(value.Attributes, null);
			IMethodDeclaration accessor = CppWriter.Accessor(value.GetMethod, value.SetMethod);
			// "class" is written when the chosen accessor is static. With neither a getter nor a
			// setter, the property is written as an instance property.
			if ((accessor != null) && accessor.Static) {
				WriteKeywordSpace("class");
			}
			WriteKeywordSpace("property");
			formatter.WriteDeclaration(value.Name.Substring(value.Name.LastIndexOf('.') + 1), value);
			// An indexed property lists its parameters in brackets: "property Items[i: Integer]:
			// string read get_Item write set_Item;".
			if (value.Parameters.Count > 0) {
				formatter.Write("[");
				WriteParameters(value.Parameters);
				formatter.Write("]");
			}
			formatter.Write(": ");
			WriteType(value.PropertyType);
			// read and write name the accessor methods by their text after the last dot, e.g.
			// "read get_Count", rather than naming a field.
			if (value.GetMethod != null) {
				formatter.Write(" ");
				WriteKeywordSpace("read");
				formatter.WriteReference(value.GetMethod.Name.Substring(value.GetMethod.Name.LastIndexOf('.') + 1), CppWriter.MethodDescription(value.GetMethod), value.GetMethod);
			}
			if (value.SetMethod != null) {
				formatter.Write(" ");
				WriteKeywordSpace("write");
				formatter.WriteReference(value.SetMethod.Name.Substring(value.SetMethod.Name.LastIndexOf('.') + 1), CppWriter.MethodDescription(value.SetMethod), value.SetMethod);
			}
			formatter.Write(";");
			formatter.WriteLine();
		}

		public void WriteEventDeclaration(IEventDeclaration value) {
			WriteDocumentation(value);
			WriteAttributes(value.Attributes, null);
			// An event has the same shape as a property, with add and remove naming the accessor
			// methods: "event Click: TNotify add add_Click remove remove_Click;". The event name
			// is written whole, without the last-dot trimming that properties get.
			IMethodDeclaration accessor = CppWriter.Accessor(value.AddMethod, value.RemoveMethod);
			if ((accessor != null) && accessor.Static) {
				WriteKeywordSpace("class");
			}
			WriteKeywordSpace("event");
			formatter.WriteDeclaration(value.Name, value);
			formatter.Write(": ");
			WriteType(value.EventType);
			if (value.AddMethod != null) {
				formatter.Write(" ");
				WriteKeywordSpace("add");
				formatter.WriteReference(value.AddMethod.Name.Substring(value.AddMethod.Name.LastIndexOf('.') + 1), CppWriter.MethodDescription(value.AddMethod), value.AddMethod);
			}
			if (value.RemoveMethod != null) {
				formatter.Write(" ");
				WriteKeywordSpace("remove");
				formatter.WriteReference(value.RemoveMethod.Name.Substring(value.RemoveMethod.Name.LastIndexOf('.') + 1), CppWriter.MethodDescription(value.RemoveMethod), value.RemoveMethod);
			}
			formatter.Write(";");
			formatter.WriteLine();
		}

		#endregion

		#region Statements

		public void WriteStatement(IStatement value) {
			// This entry for a single statement uses the same writer as statements inside bodies,
			// so it ends with its own ";" and line break.
			WriteStatementLine(value);
		}

		private void WriteStatements(IBlockStatement value) {
			// A null block writes nothing, so optional bodies can be passed straight in.
			if (value != null) {
				foreach (IStatement s in value.Statements) {
					WriteStatementLine(s);
				}
			}
		}

		/// <summary>
		/// "begin ... end" with the given ending: ";" after a statement, nothing before "else".
		/// </summary>
		private void WriteCompound(IBlockStatement value, string ending) {
			formatter.WriteKeyword("begin");
			formatter.WriteLine();
			formatter.WriteIndent();
			WriteStatements(value);
			formatter.WriteOutdent();
			formatter.WriteKeyword("end");
			formatter.Write(ending);
			formatter.WriteLine();
		}

		private void EndStatement() {
			formatter.Write(";");
			formatter.WriteLine();
		}

		/// <summary>
		/// Writes one statement with its ";" and line break. Statement kinds Delphi has no syntax
		/// for (using, lock, fixed, a for loop that is not a counting loop) are written as the
		/// code they stand for.
		/// </summary>
		private void WriteStatementLine(IStatement value) {
			if (value is IBlockStatement) {
				// A nested block becomes its own "begin ... end;" pair.
				WriteCompound((IBlockStatement) value, ";");
			} else if (value is IExpressionStatement) {
				IExpression expression = ((IExpressionStatement) value).Expression;
				// A declaration alone is written in the var section only.
				if (!(expression is IVariableDeclarationExpression)) {
					WriteExpressionStatement(expression);
					EndStatement();
				}
			} else if (value is ICommentStatement) {
				// The comment text is written after "// " on one line of its own.
				formatter.WriteComment("// " + ((ICommentStatement) value).Comment.Text);
				formatter.WriteLine();
			} else if (value is IMethodReturnStatement) {
				IMethodReturnStatement mrs = (IMethodReturnStatement) value;
				// return becomes Exit, with the value in parentheses when there is one: "return x
				// + 1" gives "Exit(x + 1);".
				formatter.WriteKeyword("Exit");
				if (mrs.Expression != null) {
					formatter.Write("(");
					WriteExpression(mrs.Expression);
					formatter.Write(")");
				}
				EndStatement();
			} else if (value is IConditionStatement) {
				IConditionStatement cs = (IConditionStatement) value;
				// An else block with no statements counts as no else. When an else follows, the
				// then part ends with "end" and no ";", since Delphi allows no ";" before else.
				bool hasElse = (cs.Else != null) && (cs.Else.Statements.Count > 0);
				WriteKeywordSpace("if");
				WriteCondition(cs.Condition);
				formatter.Write(" ");
				formatter.WriteKeyword("then");
				formatter.WriteLine();
				WriteCompound(cs.Then, hasElse ? "" : ";");
				if (hasElse) {
					formatter.WriteKeyword("else");
					// An else holding a single if is written as "else if ..." on the same line by
					// recursion, so else-if chains do not nest begin..end blocks ever deeper.
					if ((cs.Else.Statements.Count == 1) && (cs.Else.Statements[0] is IConditionStatement)) {
						formatter.Write(" ");
						WriteStatementLine(cs.Else.Statements[0]);
					} else {
						formatter.WriteLine();
						WriteCompound(cs.Else, ";");
					}
				}
			} else if (value is IWhileStatement) {
				IWhileStatement ws = (IWhileStatement) value;
				WriteKeywordSpace("while");
				WriteCondition(ws.Condition);
				formatter.Write(" ");
				formatter.WriteKeyword("do");
				formatter.WriteLine();
				WriteCompound(ws.Body, ";");
			} else if (value is IDoStatement) {
				// repeat..until stops when its condition is true, so "do { } while (c)" becomes
				// "until not (c);" and still runs the body at least once, like the do loop.
				IDoStatement ds = (IDoStatement) value;
				formatter.WriteKeyword("repeat");
				formatter.WriteLine();
				formatter.WriteIndent();
				WriteStatements(ds.Body);
				formatter.WriteOutdent();
				WriteKeywordSpace("until");
				WriteKeywordSpace("not");
				formatter.Write("(");
				WriteExpression(ds.Condition);
				formatter.Write(")");
				EndStatement();
			} else if (value is IForStatement) {
				WriteFor((IForStatement) value);
			} else if (value is IForEachStatement) {
				IForEachStatement fes = (IForEachStatement) value;
				WriteKeywordSpace("for");
				// Only the variable's name is written here; its type is declared in the var
				// section through LocalCollector.
				formatter.Write(fes.Variable.Name);
				formatter.Write(" ");
				WriteKeywordSpace("in");
				WriteExpression(fes.Expression);
				formatter.Write(" ");
				formatter.WriteKeyword("do");
				formatter.WriteLine();
				WriteCompound(fes.Body, ";");
			} else if (value is IBreakStatement) {
				formatter.WriteKeyword("Break");
				EndStatement();
			} else if (value is IContinueStatement) {
				formatter.WriteKeyword("Continue");
				EndStatement();
			} else if (value is IGotoStatement) {
				WriteKeywordSpace("goto");
				formatter.Write(((IGotoStatement) value).Name);
				EndStatement();
			} else if (value is ILabeledStatement) {
				ILabeledStatement ls = (ILabeledStatement) value;
				formatter.WriteDeclaration(ls.Name);
				formatter.Write(":");
				formatter.WriteLine();
				if (ls.Statement != null) {
					WriteStatementLine(ls.Statement);
				}
			} else if (value is IThrowExceptionStatement) {
				IThrowExceptionStatement ts = (IThrowExceptionStatement) value;
				// A throw with no expression is a rethrow and writes a bare "raise;".
				formatter.WriteKeyword("raise");
				if (ts.Expression != null) {
					formatter.Write(" ");
					WriteExpression(ts.Expression);
				}
				EndStatement();
			} else if (value is ITryCatchFinallyStatement) {
				WriteTry((ITryCatchFinallyStatement) value);
			} else if (value is ISwitchStatement) {
				ISwitchStatement ss = (ISwitchStatement) value;
				// A switch becomes case..of. Each condition case has its labels split by
				// CppWriter.SplitCaseLabels and joined with commas, as in "1, 2:", followed by a
				// "begin ... end;" block.
				WriteKeywordSpace("case");
				WriteExpression(ss.Expression);
				formatter.Write(" ");
				formatter.WriteKeyword("of");
				formatter.WriteLine();
				formatter.WriteIndent();
				foreach (ISwitchCase sc in ss.Cases) {
					if (sc is IConditionCase) {
						ArrayList labels = CppWriter.SplitCaseLabels(((IConditionCase) sc).Condition, new ArrayList());
						for (int i = 0; i < labels.Count; i++) {
							if (i > 0) {
								formatter.Write(", ");
							}
							WriteExpression((IExpression) labels[i]);
						}
						formatter.Write(":");
						formatter.WriteLine();
						WriteCompound(WithoutTrailingBreak(sc.Body), ";");
					} else {
						// A case that is not a condition case is the default branch. Outdenting
						// writes "else" at the level of the labels, and the indent is then
						// restored for its block.
						formatter.WriteOutdent();
						formatter.WriteKeyword("else");
						formatter.WriteLine();
						formatter.WriteIndent();
						WriteCompound(WithoutTrailingBreak(sc.Body), ";");
					}
				}
				formatter.WriteOutdent();
				formatter.WriteKeyword("end");
				EndStatement();
			} else if (value is IUsingStatement) {
				// using (x := e) body: the resource is disposed in a finally section.
				IUsingStatement us = (IUsingStatement) value;
				// When the using expression is an assignment, it is written as a statement first
				// and its target is disposed; otherwise the expression itself is disposed. "using
				// (r = Open())" gives "r := Open;" and then a try..finally with "r.Dispose;".
				IExpression resource = us.Expression;
				IAssignExpression ae = us.Expression as IAssignExpression;
				if (ae != null) {
					WriteExpressionStatement(ae);
					EndStatement();
					resource = ae.Target;
				}
				WriteTryFinally(us.Body, resource, "Dispose");
			} else if (value is ILockStatement) {
				ILockStatement lks = (ILockStatement) value;
				// lock becomes "Monitor.Enter(x);" and then a try..finally whose finally calls
				// Monitor.Exit(x), with the lock expression written in both places.
				formatter.Write("Monitor.Enter(");
				WriteExpression(lks.Expression);
				formatter.Write(")");
				EndStatement();
				WriteTryFinally(lks.Body, lks.Expression, null);
			} else if (value is IFixedStatement) {
				IFixedStatement fxs = (IFixedStatement) value;
				// fixed becomes a plain assignment to its variable, followed by the body
				// statements at the same level; no pinning construct is written.
				formatter.Write(fxs.Variable.Name + " := ");
				WriteExpression(fxs.Expression);
				EndStatement();
				WriteStatements(fxs.Body);
			} else if (value is IAttachEventStatement) {
				IAttachEventStatement aes = (IAttachEventStatement) value;
				// Attaching a handler writes "Include(Event, Listener);" and removing one writes
				// "Exclude(Event, Listener);".
				formatter.WriteKeyword("Include");
				formatter.Write("(");
				WriteExpression(aes.Event);
				formatter.Write(", ");
				WriteExpression(aes.Listener);
				formatter.Write(")");
				EndStatement();
			} else if (value is IRemoveEventStatement) {
				IRemoveEventStatement res = (IRemoveEventStatement) value;
				formatter.WriteKeyword("Exclude");
				formatter.Write("(");
				WriteExpression(res.Event);
				formatter.Write(", ");
				WriteExpression(res.Listener);
				formatter.Write(")");
				EndStatement();
			} else if (value is IMemoryCopyStatement) {
				IMemoryCopyStatement mcs = (IMemoryCopyStatement) value;
				// Source and destination are pointers. Each is written at unary level and
				// dereferenced with "^", giving "Move(src^, dst^, count);"; a binary pointer
				// expression gets parentheses, as in "(p + 4)^".
				formatter.Write("Move(");
				WriteExpression(mcs.Source, 1);
				formatter.Write("^, ");
				WriteExpression(mcs.Destination, 1);
				formatter.Write("^, ");
				WriteExpression(mcs.Length);
				formatter.Write(")");
				EndStatement();
			} else if (value is IMemoryInitializeStatement) {
				IMemoryInitializeStatement mis = (IMemoryInitializeStatement) value;
				// FillChar takes the destination, then the count, then the fill value, so Length
				// is written before Value here.
				formatter.Write("FillChar(");
				WriteExpression(mis.Offset, 1);
				formatter.Write("^, ");
				WriteExpression(mis.Length);
				formatter.Write(", ");
				WriteExpression(mis.Value);
				formatter.Write(")");
				EndStatement();
			} else if (value is IDebugBreakStatement) {
				formatter.Write("Debugger.Break");
				EndStatement();
			} else if (value is IMethodYieldReturnStatement) {
				WriteKeywordSpace("yield");
				WriteExpression(((IMethodYieldReturnStatement) value).Expression);
				EndStatement();
			} else if (value is IMethodYieldBreakStatement) {
				// yield break ends the iterator, written as Exit without a value.
				formatter.WriteKeyword("Exit");
				EndStatement();
			} else if (value != null) {
				// Any other statement kind is written as a comment naming its runtime type, so
				// output continues instead of failing.
				formatter.WriteComment("// " + value.GetType().Name);
				formatter.WriteLine();
			}
		}

		/// <summary>
		/// A Delphi case branch ends by itself, and Break would leave the loop around the case:
		/// the break that ends a branch is left out.
		/// </summary>
		private static IBlockStatement WithoutTrailingBreak(IBlockStatement value) {
			// The block comes back unchanged when it is null, empty or does not end in break.
			// Otherwise a new BlockStatement gets every statement but the last, leaving the
			// model's block untouched; breaks earlier in the branch stay.
			if ((value == null) || (value.Statements.Count == 0) || !(value.Statements[value.Statements.Count - 1] is IBreakStatement)) {
				return value;
			}
			Reflector.CodeModel.Memory.BlockStatement block = new Reflector.CodeModel.Memory.BlockStatement();
			for (int i = 0; i < value.Statements.Count - 1; i++) {
				block.Statements.Add(value.Statements[i]);
			}
			return block;
		}

		private void WriteCondition(IExpression value) {
			// Every condition is bracketed, e.g. "if (a and b) then". The inner expression is
			// written at the loosest level, so no second pair of parentheses wraps it.
			formatter.Write("(");
			WriteExpression(value);
			formatter.Write(")");
		}

		/// <summary>
		/// Increments and decrements are statements in Delphi: x++ is Inc(x).
		/// </summary>
		private void WriteExpressionStatement(IExpression value) {
			IUnaryExpression ue = value as IUnaryExpression;
			// Operators from PreIncrement onward in the enum order are taken as increment or
			// decrement forms. x++ and ++x both give "Inc(x)", and any other operator in that
			// range gives "Dec(x)". Other expressions are written unchanged.
			if ((ue != null) && (ue.Operator >= UnaryOperator.PreIncrement)) {
				bool inc = (ue.Operator == UnaryOperator.PreIncrement) || (ue.Operator == UnaryOperator.PostIncrement);
				formatter.WriteKeyword(inc ? "Inc" : "Dec");
				formatter.Write("(");
				WriteExpression(ue.Expression);
				formatter.Write(")");
				return;
			}
			WriteExpression(value);
		}

		/// <summary>
		/// "try body finally target.Dispose end", or Monitor.Exit(target) when method is null.
		/// </summary>
		private void WriteTryFinally(IBlockStatement body, IExpression target, string method) {
			formatter.WriteKeyword("try");
			formatter.WriteLine();
			formatter.WriteIndent();
			WriteStatements(body);
			formatter.WriteOutdent();
			formatter.WriteKeyword("finally");
			formatter.WriteLine();
			formatter.WriteIndent();
			// A resource that is a declaration expression is disposed by the variable's name,
			// since its declaration already sits in the var section.
			IVariableDeclarationExpression vde = target as IVariableDeclarationExpression;
			if (method == null) {
				formatter.Write("Monitor.Exit(");
				WriteExpression(target);
				formatter.Write(")");
			} else {
				if (vde != null) {
					formatter.Write(vde.Variable.Name);
				} else {
					// Priority 0 brackets any non-primary resource, e.g. "(a as TStream).Dispose".
					WriteExpression(target, 0);
				}
				formatter.Write("." + method);
			}
			EndStatement();
			formatter.WriteOutdent();
			formatter.WriteKeyword("end");
			EndStatement();
		}

		/// <summary>
		/// Delphi's try has either an except or a finally part: a statement with both nests the
		/// try..except in a try..finally. A fault block runs only on an exception, so it is an
		/// except part that raises again.
		/// </summary>
		private void WriteTry(ITryCatchFinallyStatement value) {
			// Finally and fault blocks count only when non-empty. Catches alone give
			// try..except..end, and a finally alone gives try..finally..end. Both give an outer
			// try..finally around an inner try..except. With neither, the try body still goes into
			// a try..except with an empty except part.
			bool hasFinally = (value.Finally != null) && (value.Finally.Statements.Count > 0);
			bool hasFault = (value.Fault != null) && (value.Fault.Statements.Count > 0);
			bool hasExcept = (value.CatchClauses.Count > 0) || hasFault;
			if (hasFinally) {
				formatter.WriteKeyword("try");
				formatter.WriteLine();
				formatter.WriteIndent();
			}
			if (hasExcept || !hasFinally) {
				formatter.WriteKeyword("try");
				formatter.WriteLine();
				formatter.WriteIndent();
				WriteStatements(value.Try);
				formatter.WriteOutdent();
				formatter.WriteKeyword("except");
				formatter.WriteLine();
				formatter.WriteIndent();
				foreach (ICatchClause cc in value.CatchClauses) {
					// A clause with no variable, or one typed as Object, catches everything.
					// Without a filter, its statements go straight into the except part with no
					// "on" handler.
					bool all = (cc.Variable == null) || CppWriter.IsType(cc.Variable.VariableType, "System", "Object");
					if (all && (cc.Condition == null)) {
						WriteStatements(cc.Body);
						continue;
					}
					// A typed clause gives "on E: EType do begin ... end;"; a clause whose
					// variable name is empty leaves out the "E: ".
					WriteKeywordSpace("on");
					if ((cc.Variable.Name != null) && (cc.Variable.Name.Length > 0)) {
						formatter.WriteDeclaration(cc.Variable.Name);
						formatter.Write(": ");
					}
					WriteType(cc.Variable.VariableType);
					formatter.Write(" ");
					formatter.WriteKeyword("do");
					formatter.WriteLine();
					// A filtered clause runs its body only when the filter holds and re-raises
					// otherwise: "on E: X do if (cond) then begin ... end else raise;". The two
					// indents opened here are both closed at its end.
					if (cc.Condition != null) {
						formatter.WriteIndent();
						WriteKeywordSpace("if");
						WriteCondition(cc.Condition);
						formatter.Write(" ");
						formatter.WriteKeyword("then");
						formatter.WriteLine();
						WriteCompound(cc.Body, "");
						formatter.WriteKeyword("else");
						formatter.WriteLine();
						formatter.WriteIndent();
						formatter.WriteKeyword("raise");
						EndStatement();
						formatter.WriteOutdent();
						formatter.WriteOutdent();
					} else {
						WriteCompound(cc.Body, ";");
					}
				}
				// A fault block's statements come after the handlers in the except part, followed
				// by raise so the exception still propagates.
				if (hasFault) {
					WriteStatements(value.Fault);
					formatter.WriteKeyword("raise");
					EndStatement();
				}
				formatter.WriteOutdent();
				formatter.WriteKeyword("end");
				EndStatement();
			}
			if (hasFinally) {
				// With only a finally there is no inner try..except, so the try statements are
				// written directly inside the outer try.
				if (!hasExcept) {
					WriteStatements(value.Try);
				}
				formatter.WriteOutdent();
				formatter.WriteKeyword("finally");
				formatter.WriteLine();
				formatter.WriteIndent();
				WriteStatements(value.Finally);
				formatter.WriteOutdent();
				formatter.WriteKeyword("end");
				EndStatement();
			}
		}

		/// <summary>
		/// A counting loop (i := a; i &lt; b; i++) is Delphi's "for i := a to b - 1 do"; any other
		/// for loop is written as its initializer and a while loop.
		/// </summary>
		private void WriteFor(IForStatement value) {
			// A counting loop needs three things: an initializer that assigns a variable, a binary
			// condition whose left side is that variable, and a unary increment on that same
			// variable. "i += 2" or a counter that is a field fails the match and falls back to
			// the while form.
			IExpressionStatement init = value.Initializer as IExpressionStatement;
			IAssignExpression ae = (init != null) ? init.Expression as IAssignExpression : null;
			IBinaryExpression cond = value.Condition as IBinaryExpression;
			IExpressionStatement incStatement = value.Increment as IExpressionStatement;
			IUnaryExpression inc = (incStatement != null) ? incStatement.Expression as IUnaryExpression : null;
			string counter = (ae != null) ? VariableName(ae.Target) : null;
			if ((counter != null) && (cond != null) && (inc != null) && (VariableName(cond.Left) == counter) && (VariableName(inc.Expression) == counter)) {
				bool up = (inc.Operator == UnaryOperator.PreIncrement) || (inc.Operator == UnaryOperator.PostIncrement);
				bool down = (inc.Operator == UnaryOperator.PreDecrement) || (inc.Operator == UnaryOperator.PostDecrement);
				int adjust = 0;
				bool match = false;
				// Counting up needs < or <=, and counting down needs > or >=. adjust turns a
				// strict bound into an inclusive one: "for (i = 10; i > 0; i--)" gives "for i :=
				// 10 downto 1 do".
				if (up && ((cond.Operator == BinaryOperator.LessThan) || (cond.Operator == BinaryOperator.LessThanOrEqual))) {
					adjust = (cond.Operator == BinaryOperator.LessThan) ? -1 : 0;
					match = true;
				} else if (down && ((cond.Operator == BinaryOperator.GreaterThan) || (cond.Operator == BinaryOperator.GreaterThanOrEqual))) {
					adjust = (cond.Operator == BinaryOperator.GreaterThan) ? 1 : 0;
					match = true;
				}
				if (match) {
					WriteKeywordSpace("for");
					formatter.Write(counter + " := ");
					WriteExpression(ae.Expression);
					formatter.Write(" ");
					WriteKeywordSpace(up ? "to" : "downto");
					WriteBound(cond.Right, adjust);
					formatter.Write(" ");
					formatter.WriteKeyword("do");
					formatter.WriteLine();
					WriteCompound(value.Body, ";");
					return;
				}
			}
			// In the fallback form, "for (i = 0; p != null; i++)" becomes "i := 0;" and then
			// "while (p <> nil) do begin ... Inc(i); end;". A missing condition loops on True, and
			// the increment comes after the body statements.
			if (value.Initializer != null) {
				WriteStatementLine(value.Initializer);
			}
			WriteKeywordSpace("while");
			if (value.Condition != null) {
				WriteCondition(value.Condition);
			} else {
				formatter.WriteKeyword("True");
			}
			formatter.Write(" ");
			formatter.WriteKeyword("do");
			formatter.WriteLine();
			formatter.WriteKeyword("begin");
			formatter.WriteLine();
			formatter.WriteIndent();
			WriteStatements(value.Body);
			if (value.Increment != null) {
				WriteStatementLine(value.Increment);
			}
			formatter.WriteOutdent();
			formatter.WriteKeyword("end");
			EndStatement();
		}

		/// <summary>
		/// The last value of a counting loop: an integer literal bound is adjusted in place
		/// (i &lt; 10 gives 9), any other bound gets " - 1" or " + 1".
		/// </summary>
		private void WriteBound(IExpression bound, int adjust) {
			ILiteralExpression le = bound as ILiteralExpression;
			// Only an int literal is folded: "i < 10" gives 9, and "i > 0" counting down gives 1.
			// An inclusive bound is written as it stands, and other strict bounds get " - 1" or "
			// + 1", e.g. "Count - 1".
			if ((adjust != 0) && (le != null) && (le.Value is int)) {
				WriteLiteral((int) le.Value + adjust);
				return;
			}
			if (adjust == 0) {
				WriteExpression(bound);
				return;
			}
			// Priority 3 lets an adding-level bound stand without brackets, as in "a + b - 1",
			// while a relational or conditional bound gets parentheses.
			WriteExpression(bound, 3);
			formatter.Write((adjust < 0) ? " - 1" : " + 1");
		}

		/// <summary>
		/// Returns the name of a declared or referenced local variable, and null for anything else.
		/// Counters are therefore compared by name, and a non-variable never matches because the
		/// counter must be non-null.
		/// </summary>
		private static string VariableName(IExpression value) {
			if (value is IVariableDeclarationExpression) {
				return ((IVariableDeclarationExpression) value).Variable.Name;
			}
			if (value is IVariableReferenceExpression) {
				return ((IVariableReferenceExpression) value).Variable.Resolve().Name;
			}
			return null;
		}

		#endregion

		#region Expressions

		public void WriteExpression(IExpression value) {
			// 9 is the loosest level, so a top-level expression is never wrapped in parentheses.
			WriteExpression(value, 9);
		}

		private void WriteArguments(IExpressionCollection values) {
			// No arguments means no parentheses, so a parameterless call is written "Obj.Free".
			if (values.Count == 0) {
				return;
			}
			formatter.Write("(");
			WriteExpressionList(values);
			formatter.Write(")");
		}

		private void WriteExpressionList(IExpressionCollection values) {
			for (int i = 0; i < values.Count; i++) {
				if (i > 0) {
					formatter.Write(", ");
				}
				WriteExpression(values[i]);
			}
		}

		/// <summary>
		/// Delphi's four operator levels: 1 unary (not, @, -), 2 multiplying (* / div mod and
		/// shl shr), 3 adding (+ - or xor), 4 relational (= &lt;&gt; &lt; &gt; &lt;= &gt;= is). 0
		/// is a primary expression, 5 and above the conditional and assignment forms.
		/// </summary>
		private static int GetPriority(IExpression value) {
			// Dynamic binary and unary expressions rank like their static forms. is and as casts
			// rank with the relational operators (4), conditional and null-coalescing forms are 8,
			// and assignment is 9. Everything else, such as calls, member access and literals, is
			// primary (0).
			BinaryOperator? op = null;
			if (value is IBinaryExpression) {
				op = ((IBinaryExpression) value).Operator;
			} else if (value is IDynamicBinaryExpression) {
				op = ((IDynamicBinaryExpression) value).Operator;
			}
			if (op.HasValue) {
				return GetPriority(op.Value);
			}
			if ((value is IUnaryExpression) || (value is IDynamicUnaryExpression) || (value is IAddressOfExpression)) {
				return 1;
			}
			if ((value is ICanCastExpression) || (value is ITryCastExpression)) {
				return 4;
			}
			if ((value is IConditionExpression) || (value is INullCoalescingExpression)) {
				return 8;
			}
			if (value is IAssignExpression) {
				return 9;
			}
			return 0;
		}

		/// <summary>
		/// and sits with the multiplying operators and or/xor with the adding ones, so "(a = b) and
		/// c" keeps its brackets: the comparison's 4 exceeds the 2 allowed. Operators without a
		/// case, the comparisons among them, are 4.
		/// </summary>
		private static int GetPriority(BinaryOperator op) {
			switch (op) {
				case BinaryOperator.Multiply:
				case BinaryOperator.Divide:
				case BinaryOperator.Modulus:
				case BinaryOperator.ShiftLeft:
				case BinaryOperator.ShiftRight:
				case BinaryOperator.BitwiseAnd:
				case BinaryOperator.BooleanAnd:
					return 2;
				case BinaryOperator.Add:
				case BinaryOperator.Subtract:
				case BinaryOperator.BitwiseOr:
				case BinaryOperator.BitwiseExclusiveOr:
				case BinaryOperator.BooleanOr:
					return 3;
				default:
					return 4;
			}
		}

		/// <summary>
		/// "/" divides as real numbers in Delphi: an integer division (an integer literal on
		/// either side) is "div".
		/// </summary>
		private static string GetOperator(BinaryOperator op, IExpression left, IExpression right) {
			// "x / 2" gives "x div 2" while "x / y" gives "x / y". Identity and value equality
			// both give "=", and the default branch returns ">=", which covers GreaterThanOrEqual.
			switch (op) {
				case BinaryOperator.Add: return "+";
				case BinaryOperator.Subtract: return "-";
				case BinaryOperator.Multiply: return "*";
				case BinaryOperator.Divide: return (LanguageWriterHelper.IsIntegerLiteral(left) || LanguageWriterHelper.IsIntegerLiteral(right)) ? "div" : "/";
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

		/// <summary>
		/// Parentheses are added only when the expression binds more loosely than the caller
		/// allows: "a + b" written where 2 is allowed becomes "(a + b)".
		/// </summary>
		private void WriteExpression(IExpression value, int allowed) {
			if (GetPriority(value) > allowed) {
				formatter.Write("(");
				WriteExpressionCore(value);
				formatter.Write(")");
			} else {
				WriteExpressionCore(value);
			}
		}

		/// <summary>
		/// The left operand is allowed the operator's own level and the right one level less, so
		/// equal-level chains group to the left. "a - b - c" stays bare, while "a - (b - c)" keeps
		/// its brackets because the right side's 3 exceeds 2.
		/// </summary>
		private void WriteBinary(IExpression left, BinaryOperator op, IExpression right) {
			int own = GetPriority(op);
			string text = GetOperator(op, left, right);
			WriteExpression(left, own);
			formatter.Write(" ");
			// Word operators (div, mod, and, or, xor, shl, shr) are written as keywords and
			// symbols as plain text.
			if (char.IsLetter(text[0])) {
				formatter.WriteKeyword(text);
			} else {
				formatter.Write(text);
			}
			formatter.Write(" ");
			WriteExpression(right, own - 1);
		}

		/// <summary>
		/// Negation and not take their operand at unary level, so "-(a + b)" keeps its brackets and
		/// "-x" has none. Any other operator is treated as an increment or decrement and written as
		/// Inc(x) or Dec(x).
		/// </summary>
		private void WriteUnary(UnaryOperator op, IExpression operand) {
			switch (op) {
				case UnaryOperator.Negate:
					formatter.Write("-");
					WriteExpression(operand, 1);
					break;
				case UnaryOperator.BooleanNot:
				case UnaryOperator.BitwiseNot:
					WriteKeywordSpace("not");
					WriteExpression(operand, 1);
					break;
				default:
					bool inc = (op == UnaryOperator.PreIncrement) || (op == UnaryOperator.PostIncrement);
					formatter.WriteKeyword(inc ? "Inc" : "Dec");
					formatter.Write("(");
					WriteExpression(operand);
					formatter.Write(")");
					break;
			}
		}

		/// <summary>
		/// The member access that follows an expression: "Type.", "Self.", "inherited ", or
		/// nothing when there is no target.
		/// </summary>
		private void WriteTarget(IExpression target) {
			// A null target writes nothing, and the member name stands alone. A base target gives
			// "inherited Foo", and any other non-primary target is bracketed, as in "(a +
			// b).ToString".
			if (target == null) {
				return;
			}
			if (target is IBaseReferenceExpression) {
				WriteKeywordSpace("inherited");
				return;
			}
			WriteExpression(target, 0);
			formatter.Write(".");
		}

		private void WriteExpressionCore(IExpression value) {
			// A null expression writes nothing, so optional parts can be passed in unchecked.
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
				// Target and value are written at level 8, so a nested assignment gets
				// parentheses: "a = b = c" gives "a := (b := c)".
				WriteExpression(ae.Target, 8);
				formatter.Write(" := ");
				WriteExpression(ae.Expression, 8);
			} else if (value is IVariableDeclarationExpression) {
				// The declaration itself is in the var section.
				formatter.Write(((IVariableDeclarationExpression) value).Variable.Name);
			} else if (value is IVariableReferenceExpression) {
				formatter.Write(((IVariableReferenceExpression) value).Variable.Resolve().Name);
			} else if (value is IArgumentReferenceExpression) {
				formatter.Write(((IArgumentReferenceExpression) value).Parameter.Name);
			} else if (value is IArgumentListExpression) {
				formatter.WriteKeyword("__arglist");
			} else if (value is IThisReferenceExpression) {
				formatter.WriteKeyword("Self");
			} else if (value is IBaseReferenceExpression) {
				formatter.WriteKeyword("inherited");
			} else if (value is IFieldReferenceExpression) {
				IFieldReferenceExpression fre = (IFieldReferenceExpression) value;
				WriteTarget(fre.Target);
				formatter.WriteReference(fre.Field.Name, CppWriter.FieldDescription(fre.Field), fre.Field);
			} else if (value is IPropertyReferenceExpression) {
				IPropertyReferenceExpression pre = (IPropertyReferenceExpression) value;
				WriteTarget(pre.Target);
				formatter.WriteReference(pre.Property.Name, CppWriter.PropertyDescription(pre.Property), pre.Property);
			} else if (value is IPropertyIndexerExpression) {
				IPropertyIndexerExpression pie = (IPropertyIndexerExpression) value;
				WriteExpression(pie.Target, 0);
				formatter.Write("[");
				WriteExpressionList(pie.Indices);
				formatter.Write("]");
			} else if (value is IArrayIndexerExpression) {
				IArrayIndexerExpression aie = (IArrayIndexerExpression) value;
				WriteExpression(aie.Target, 0);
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
				// The method part is written at primary level, so a call reads
				// "Target.Method(args)" and a non-primary expression before it is bracketed.
				WriteExpression(mie.Method, 0);
				WriteArguments(mie.Arguments);
			} else if (value is IDelegateInvokeExpression) {
				IDelegateInvokeExpression die = (IDelegateInvokeExpression) value;
				WriteExpression(die.Target, 0);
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
				WriteExpression(dpie.Target, 0);
				formatter.Write("[");
				WriteExpressionList(dpie.Indices);
				formatter.Write("]");
			} else if (value is IObjectCreateExpression) {
				IObjectCreateExpression oce = (IObjectCreateExpression) value;
				// The created type comes from Type when it is set, and otherwise from the
				// constructor's declaring type: "new Foo(1)" gives "Foo.Create(1)". A non-empty
				// initializer follows after a space, as in "Foo.Create [X := 1]".
				IType type = (oce.Type != null) ? oce.Type : ((oce.Constructor != null) ? oce.Constructor.DeclaringType : null);
				WriteType(type);
				formatter.Write(".");
				formatter.WriteKeyword("Create");
				WriteArguments(oce.Arguments);
				if ((oce.Initializer != null) && (oce.Initializer.Expressions.Count > 0)) {
					formatter.Write(" ");
					WriteExpressionCore(oce.Initializer);
				}
			} else if (value is IArrayCreateExpression) {
				IArrayCreateExpression ace = (IArrayCreateExpression) value;
				// With an initializer the array is "TArray<Integer>.Create(1, 2, 3)"; otherwise
				// its dimensions are given, as in "New(array[n] of Integer)".
				if (ace.Initializer != null) {
					formatter.Write("TArray<");
					WriteType(ace.Type);
					formatter.Write(">.");
					formatter.WriteKeyword("Create");
					formatter.Write("(");
					WriteExpressionList(ace.Initializer.Expressions);
					formatter.Write(")");
				} else {
					formatter.WriteKeyword("New");
					formatter.Write("(");
					formatter.WriteKeyword("array");
					formatter.Write("[");
					WriteExpressionList(ace.Dimensions);
					formatter.Write("] ");
					WriteKeywordSpace("of");
					WriteType(ace.Type);
					formatter.Write(")");
				}
			} else if (value is IBlockExpression) {
				formatter.Write("[");
				WriteExpressionList(((IBlockExpression) value).Expressions);
				formatter.Write("]");
			} else if (value is IMemberInitializerExpression) {
				IMemberInitializerExpression mie2 = (IMemberInitializerExpression) value;
				// A member initializer inside an object-creation block is written "Name := value".
				formatter.WriteReference(mie2.Member.Name, mie2.Member.Name, mie2.Member);
				formatter.Write(" := ");
				WriteExpression(mie2.Value);
			} else if (value is ICastExpression) {
				ICastExpression ce = (ICastExpression) value;
				// A hard cast uses the type-cast call form "TStream(x)". as and is casts write
				// their operand at adding level, so a relational operand gets parentheses.
				WriteType(ce.TargetType);
				formatter.Write("(");
				WriteExpression(ce.Expression);
				formatter.Write(")");
			} else if (value is ITryCastExpression) {
				ITryCastExpression tce = (ITryCastExpression) value;
				WriteExpression(tce.Expression, 3);
				formatter.Write(" ");
				WriteKeywordSpace("as");
				WriteType(tce.TargetType);
			} else if (value is ICanCastExpression) {
				ICanCastExpression cce = (ICanCastExpression) value;
				WriteExpression(cce.Expression, 3);
				formatter.Write(" ");
				WriteKeywordSpace("is");
				WriteType(cce.TargetType);
			} else if (value is IConditionExpression) {
				IConditionExpression ce2 = (IConditionExpression) value;
				// The if-expression form is used here. Condition and then-part are allowed up to
				// 7, so a nested conditional there gets parentheses, while one in the else part
				// does not.
				WriteKeywordSpace("if");
				WriteExpression(ce2.Condition, 7);
				formatter.Write(" ");
				WriteKeywordSpace("then");
				WriteExpression(ce2.Then, 7);
				formatter.Write(" ");
				WriteKeywordSpace("else");
				WriteExpression(ce2.Else, 8);
			} else if (value is INullCoalescingExpression) {
				INullCoalescingExpression nce = (INullCoalescingExpression) value;
				// "a ?? b" becomes "if a <> nil then a else b", with a written twice.
				WriteKeywordSpace("if");
				WriteExpression(nce.Condition, 3);
				formatter.Write(" <> ");
				formatter.WriteKeyword("nil");
				formatter.Write(" ");
				WriteKeywordSpace("then");
				WriteExpression(nce.Condition, 7);
				formatter.Write(" ");
				WriteKeywordSpace("else");
				WriteExpression(nce.Expression, 8);
			} else if (value is ITypeOfExpression) {
				formatter.WriteKeyword("TypeOf");
				formatter.Write("(");
				WriteType(((ITypeOfExpression) value).Type);
				formatter.Write(")");
			} else if (value is ITypeReferenceExpression) {
				WriteType(((ITypeReferenceExpression) value).Type);
			} else if (value is IFieldOfExpression) {
				IFieldOfExpression foe = (IFieldOfExpression) value;
				formatter.WriteKeyword("fieldof");
				formatter.Write("(");
				WriteType(foe.Field.DeclaringType);
				formatter.Write(".");
				formatter.WriteReference(foe.Field.Name, CppWriter.FieldDescription(foe.Field), foe.Field);
				formatter.Write(")");
			} else if (value is IMethodOfExpression) {
				IMethodOfExpression moe = (IMethodOfExpression) value;
				formatter.WriteKeyword("methodof");
				formatter.Write("(");
				WriteType(moe.Method.DeclaringType);
				formatter.Write(".");
				WriteMethodReferenceName(moe.Method);
				formatter.Write(")");
			} else if (value is IDelegateCreateExpression) {
				IDelegateCreateExpression dce = (IDelegateCreateExpression) value;
				// A delegate creation takes the method's address, as in "@Self.Handler", and gives
				// just "@Handler" when there is no target.
				formatter.Write("@");
				if (dce.Target != null) {
					WriteTarget(dce.Target);
				}
				WriteMethodReferenceName(dce.Method);
			} else if (value is IAnonymousMethodExpression) {
				IAnonymousMethodExpression ame = (IAnonymousMethodExpression) value;
				// An anonymous method with no return type, or a void one, is a procedure. Its
				// locals come from its own body, which LocalCollector skipped in the enclosing
				// method.
				bool function = (ame.ReturnType != null) && !IsVoid(CppWriter.ReturnTypeOf(ame.ReturnType));
				formatter.WriteKeyword(function ? "function" : "procedure");
				WriteParameterList(ame.Parameters, MethodCallingConvention.Default);
				if (function) {
					formatter.Write(": ");
					WriteType(CppWriter.ReturnTypeOf(ame.ReturnType));
				}
				formatter.WriteLine();
				WriteLocals(ame.Body);
				formatter.WriteKeyword("begin");
				formatter.WriteLine();
				formatter.WriteIndent();
				WriteStatements(ame.Body);
				formatter.WriteOutdent();
				formatter.WriteKeyword("end");
			} else if (value is ILambdaExpression) {
				ILambdaExpression le = (ILambdaExpression) value;
				// A lambda is written as a one-line function returning its body expression: "x =>
				// x * 2" gives "function(x) begin Result := x * 2 end". Parameters are separated
				// by "; ", and a type is written only where the parameter carries one.
				formatter.WriteKeyword("function");
				if (le.Parameters.Count > 0) {
					formatter.Write("(");
					for (int i = 0; i < le.Parameters.Count; i++) {
						if (i > 0) {
							formatter.Write("; ");
						}
						formatter.WriteDeclaration(le.Parameters[i].Name);
						if (le.Parameters[i].VariableType != null) {
							formatter.Write(": ");
							WriteType(le.Parameters[i].VariableType);
						}
					}
					formatter.Write(")");
				}
				formatter.Write(" ");
				WriteKeywordSpace("begin");
				formatter.WriteKeyword("Result");
				formatter.Write(" := ");
				WriteExpression(le.Body);
				formatter.Write(" ");
				formatter.WriteKeyword("end");
			} else if (value is IAddressOfExpression) {
				formatter.Write("@");
				// Address-of writes "@" before the operand at unary level. Ref and out arguments
				// are written as the bare operand, since by-reference passing shows in the var and
				// out parameters instead.
				WriteExpression(((IAddressOfExpression) value).Expression, 1);
			} else if (value is IAddressReferenceExpression) {
				WriteExpression(((IAddressReferenceExpression) value).Expression, 1);
			} else if (value is IAddressOutExpression) {
				WriteExpression(((IAddressOutExpression) value).Expression, 1);
			} else if (value is IAddressDereferenceExpression) {
				// A dereference writes the pointer at primary level and then "^": "p^", or "(p +
				// 1)^" for arithmetic.
				WriteExpression(((IAddressDereferenceExpression) value).Expression, 0);
				formatter.Write("^");
			} else if (value is ISizeOfExpression) {
				formatter.WriteKeyword("SizeOf");
				formatter.Write("(");
				WriteType(((ISizeOfExpression) value).Type);
				formatter.Write(")");
			} else if (value is IStackAllocateExpression) {
				IStackAllocateExpression sae = (IStackAllocateExpression) value;
				formatter.Write("StackAlloc(");
				// The count is written at multiplying level, so an additive count is bracketed:
				// "StackAlloc((n + 1) * SizeOf(Integer))".
				WriteExpression(sae.Expression, 2);
				formatter.Write(" * ");
				formatter.WriteKeyword("SizeOf");
				formatter.Write("(");
				WriteType(sae.Type);
				formatter.Write("))");
			} else if (value is ISnippetExpression) {
				formatter.Write(((ISnippetExpression) value).Value);
			} else if (value is IGenericDefaultExpression) {
				formatter.WriteKeyword("Default");
				formatter.Write("(");
				WriteType(((IGenericDefaultExpression) value).GenericArgument);
				formatter.Write(")");
			} else if (value is ITypeOfTypedReferenceExpression) {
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
				WriteType(vtre.TargetType);
				formatter.Write(")");
			} else if (value is ITypedReferenceCreateExpression) {
				formatter.WriteKeyword("__makeref");
				formatter.Write("(");
				WriteExpression(((ITypedReferenceCreateExpression) value).Expression);
				formatter.Write(")");
			} else if (value is IQueryExpression) {
				// Queries are handed to QueryWriter with this writer's WriteExpression and the
				// Delphi spellings for assignment, ordering and descending order.
				new QueryWriter(formatter, WriteExpression, ":=", "order by", "desc").WriteQuery((IQueryExpression) value);
			} else {
				// An unhandled expression kind appears as a brace comment naming its type, which
				// can sit inside an expression where a line comment could not.
				formatter.WriteComment("{ " + value.GetType().Name + " }");
			}
		}

		/// <summary>
		/// Strings are quoted with '' for a quote, control characters written as #n between the
		/// quoted parts; numbers and characters in invariant form.
		/// </summary>
		private void WriteLiteral(object value) {
			// null is nil, and Booleans are True or False. A char is written as a one-character
			// string, e.g. 'x'. Float and double use the round-trip "R" format, and all numbers
			// use the invariant culture, so 1.5 is "1.5" in any locale.
			if (value == null) {
				formatter.WriteKeyword("nil");
			} else if (value is bool) {
				formatter.WriteKeyword(((bool) value) ? "True" : "False");
			} else if ((value is string) || (value is char)) {
				formatter.WriteLiteral(Quote(value.ToString()));
			} else if (value is IFormattable) {
				string text = ((IFormattable) value).ToString(((value is float) || (value is double)) ? "R" : null, CultureInfo.InvariantCulture);
				formatter.WriteLiteral(text);
			} else if (value is Array) {
				// An array literal lists its items in parentheses, each written by this same
				// method: "(1, 2, 3)".
				formatter.Write("(");
				int i = 0;
				foreach (object item in (Array) value) {
					formatter.Write((i++ > 0) ? ", " : "");
					WriteLiteral(item);
				}
				formatter.Write(")");
			} else {
				formatter.WriteLiteral(value.ToString());
			}
		}

		/// <summary>
		/// Printable runs are opened and closed with quotes as needed, and control characters sit
		/// between them as #code. The text a'b followed by a line feed gives 'a''b'#10, and an
		/// empty string gives ''.
		/// </summary>
		private static string Quote(string value) {
			if (value.Length == 0) {
				return "''";
			}
			StringBuilder sb = new StringBuilder();
			bool open = false;
			foreach (char c in value) {
				// Only characters below space count as control characters; every other character,
				// non-ASCII included, is written inside the quotes.
				if (c < ' ') {
					if (open) {
						sb.Append('\'');
						open = false;
					}
					sb.Append('#').Append(((int) c).ToString(CultureInfo.InvariantCulture));
				} else {
					if (!open) {
						sb.Append('\'');
						open = true;
					}
					sb.Append((c == '\'') ? "''" : c.ToString());
				}
			}
			if (open) {
				sb.Append('\'');
			}
			return sb.ToString();
		}

		#endregion

		#region Types and names

		/// <summary>
		/// Pairs of a System type name and its Delphi spelling, searched in order by BuiltIn. A
		/// System type not listed, such as Decimal, keeps its own name.
		/// </summary>
		private static readonly string[,] builtIns = new string[,] {
			{ "Boolean", "Boolean" }, { "Char", "Char" }, { "SByte", "ShortInt" }, { "Byte", "Byte" },
			{ "Int16", "SmallInt" }, { "UInt16", "Word" }, { "Int32", "Integer" }, { "UInt32", "Cardinal" },
			{ "Int64", "Int64" }, { "UInt64", "UInt64" }, { "Single", "Single" }, { "Double", "Double" },
			{ "String", "string" }, { "Object", "TObject" }, { "Void", "Void" }
		};

		private static string BuiltIn(ITypeReference value) {
			// Only top-level types of the System namespace match; a type nested in another type
			// keeps its qualified form even when its name appears in the table.
			if ((value.Namespace == "System") && !(value.Owner is ITypeReference)) {
				for (int i = 0; i < builtIns.GetLength(0); i++) {
					if (builtIns[i, 0] == value.Name) {
						return builtIns[i, 1];
					}
				}
			}
			return null;
		}

		/// <summary>
		/// A null type counts as void, so a null return type makes a method, delegate or function
		/// pointer a procedure.
		/// </summary>
		private static bool IsVoid(IType value) {
			return (value == null) || CppWriter.IsType(value, "System", "Void");
		}

		private void WriteMethodReferenceName(IMethodReference value) {
			// An explicit interface implementation is called by its own name.
			string name = ((value.Name == ".ctor") || (value.Name == ".cctor")) ? "Create" : value.Name.Substring(value.Name.LastIndexOf('.') + 1);
			formatter.WriteReference(name, CppWriter.MethodDescription(value), value);
			// Generic arguments are appended for a method reference but not for a method
			// declaration, e.g. "Map<Integer>".
			if ((value.GenericArguments != null) && (value.GenericArguments.Count > 0) && !(value is IMethodDeclaration)) {
				WriteGenericArguments(value.GenericArguments);
			}
		}

		/// <summary>
		/// Writes a type as Delphi spells it: Integer, string, TObject for the built-in types,
		/// "array of T", "^T", Outer.Inner for nested types.
		/// </summary>
		private void WriteType(IType value) {
			if (value == null) {
				return;
			}
			if (value is IGenericParameter) {
				// A generic parameter is written by its bare name, e.g. T.
				formatter.Write(((IGenericParameter) value).Name);
			} else if (value is IGenericArgument) {
				IGenericArgument ga = (IGenericArgument) value;
				// A generic argument takes the name of the owner's generic parameter at its
				// position; when none can be found it is "T" plus the position, e.g. T0 for the
				// first.
				IGenericParameter gp = ((ga.Owner != null) && (ga.Position < ga.Owner.GenericArguments.Count)) ? ga.Owner.GenericArguments[ga.Position] as IGenericParameter : null;
				formatter.Write((gp != null) ? gp.Name : "T" + ga.Position.ToString(CultureInfo.InvariantCulture));
			} else if (value is ITypeReference) {
				ITypeReference tr = (ITypeReference) value;
				string builtIn = BuiltIn(tr);
				// A built-in type is written by its Delphi name but still links to the underlying
				// reference: System.Int32 appears as "Integer".
				if (builtIn != null) {
					formatter.WriteReference(builtIn, CppWriter.TypeDescription(tr), tr);
					return;
				}
				ITypeReference owner = tr.Owner as ITypeReference;
				if (owner != null) {
					// The generic arguments of a nested type reference are its own and its
					// owner's together; they are written once, after the nested name.
					formatter.WriteReference(CppWriter.StripArity(owner.Name), CppWriter.TypeDescription(owner), owner);
					formatter.Write(".");
				}
				formatter.WriteReference(CppWriter.StripArity(tr.Name), CppWriter.TypeDescription(tr), tr);
				// A declaration writes its name without arguments, since its generic parameters
				// are written separately by WriteGenericParameters.
				if (!(tr is ITypeDeclaration)) {
					WriteGenericArguments(tr.GenericArguments);
				}
			} else if (value is IArrayType) {
				IArrayType at = (IArrayType) value;
				formatter.WriteKeyword("array");
				// One dimension gives "array of Integer"; n dimensions put n - 1 commas in
				// brackets, so two give "array[,] of Integer".
				if (at.Dimensions.Count > 1) {
					formatter.Write("[" + new string(',', at.Dimensions.Count - 1) + "]");
				}
				formatter.Write(" ");
				WriteKeywordSpace("of");
				WriteType(at.ElementType);
			} else if (value is IPointerType) {
				formatter.Write("^");
				WriteType(((IPointerType) value).ElementType);
			} else if (value is IReferenceType) {
				// By-reference types are written as their element type, with the var or out
				// keyword coming from WriteParameters. Optional and required modifiers are dropped
				// the same way.
				WriteType(((IReferenceType) value).ElementType);
			} else if (value is IOptionalModifier) {
				WriteType(((IOptionalModifier) value).ElementType);
			} else if (value is IRequiredModifier) {
				WriteType(((IRequiredModifier) value).ElementType);
			} else if (value is IFunctionPointer) {
				// A function pointer is written like a procedural type, with ": type" only for a
				// non-void return.
				IFunctionPointer fp = (IFunctionPointer) value;
				bool function = !IsVoid(CppWriter.ReturnTypeOf(fp.ReturnType));
				formatter.WriteKeyword(function ? "function" : "procedure");
				WriteParameterList(fp.Parameters, fp.CallingConvention);
				if (function) {
					formatter.Write(": ");
					WriteType(CppWriter.ReturnTypeOf(fp.ReturnType));
				}
			} else if (value is IDefaultConstructorConstraint) {
				// Generic constraints: new() is "constructor", class is "class" and struct is
				// "record".
				formatter.WriteKeyword("constructor");
			} else if (value is IReferenceTypeConstraint) {
				formatter.WriteKeyword("class");
			} else if (value is IValueTypeConstraint) {
				formatter.WriteKeyword("record");
			} else {
				// Any other kind falls back to the type's ToString text.
				formatter.Write(value.ToString());
			}
		}

		/// <summary>
		/// Used for instantiations: "&lt;Integer, string&gt;", comma-separated. An empty or null
		/// list writes nothing.
		/// </summary>
		private void WriteGenericArguments(ITypeCollection values) {
			if ((values == null) || (values.Count == 0)) {
				return;
			}
			formatter.Write("<");
			for (int i = 0; i < values.Count; i++) {
				if (i > 0) {
					formatter.Write(", ");
				}
				WriteType(values[i]);
			}
			formatter.Write(">");
		}

		/// <summary>
		/// The generic parameters of a declaration with their constraints: "&lt;T: class,
		/// constructor, IComparable&gt;".
		/// </summary>
		private void WriteGenericParameters(ITypeCollection values) {
			if ((values == null) || (values.Count == 0)) {
				return;
			}
			// Parameters are separated by "; " and the constraints of one parameter by ", ".
			formatter.Write("<");
			for (int i = 0; i < values.Count; i++) {
				if (i > 0) {
					formatter.Write("; ");
				}
				WriteType(values[i]);
				IGenericParameter gp = values[i] as IGenericParameter;
				if ((gp != null) && (gp.Constraints.Count > 0)) {
					formatter.Write(": ");
					for (int j = 0; j < gp.Constraints.Count; j++) {
						if (j > 0) {
							formatter.Write(", ");
						}
						WriteType(gp.Constraints[j]);
					}
				}
			}
			formatter.Write(">");
		}

		/// <summary>
		/// "(a: Integer; var b: string)"; nothing for no parameters, as Delphi writes it.
		/// </summary>
		private void WriteParameterList(IParameterDeclarationCollection values, MethodCallingConvention callingConvention) {
			// An empty list writes nothing, so a parameterless method reads "procedure Run;".
			if (values.Count == 0) {
				return;
			}
			formatter.Write("(");
			WriteParameters(values);
			formatter.Write(")");
		}

		private void WriteParameters(IParameterDeclarationCollection values) {
			for (int i = 0; i < values.Count; i++) {
				if (i > 0) {
					formatter.Write("; ");
				}
				IParameterDeclaration pd = values[i];
				bool isOut = false;
				bool isParams = false;
				// out and params are recognized by the attribute type's short name only, whatever
				// its namespace.
				foreach (ICustomAttribute ca in pd.Attributes) {
					ITypeReference at = ca.Constructor.DeclaringType as ITypeReference;
					isOut |= (at != null) && (at.Name == "OutAttribute");
					isParams |= (at != null) && (at.Name == "ParamArrayAttribute");
				}
				// A by-reference parameter is "out" when marked OutAttribute and "var" otherwise.
				// params is written only for a by-value parameter, as in "var b: string; params
				// args: array of TObject".
				if (pd.ParameterType is IReferenceType) {
					WriteKeywordSpace(isOut ? "out" : "var");
				} else if (isParams) {
					WriteKeywordSpace("params");
				}
				formatter.WriteDeclaration(pd.Name);
				formatter.Write(": ");
				WriteType(pd.ParameterType);
			}
		}

		/// <summary>
		/// Custom attributes, one per line in brackets, when ShowCustomAttributes is set. The
		/// target is "assembly" or "module" for assemblies and modules.
		/// </summary>
		private void WriteAttributes(ICustomAttributeCollection values, string target) {
			if (!Show("ShowCustomAttributes") || (values == null)) {
				return;
			}
			foreach (ICustomAttribute ca in values) {
				// An attribute whose constructor is missing, or whose declaring type is not a type
				// reference, is skipped.
				ITypeReference at = (ca.Constructor != null) ? ca.Constructor.DeclaringType as ITypeReference : null;
				if (at == null) {
					continue;
				}
				string name = CppWriter.StripArity(at.Name);
				// The "Attribute" suffix is dropped only when something remains:
				// "ObsoleteAttribute" becomes "Obsolete", while a type named just "Attribute" (9
				// characters) keeps its name.
				if (name.EndsWith("Attribute") && name.Length > 9) {
					name = name.Substring(0, name.Length - 9);
				}
				formatter.Write("[");
				if (target != null) {
					formatter.WriteKeyword(target);
					formatter.Write(": ");
				}
				formatter.WriteReference(name, CppWriter.TypeDescription(at), at);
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
			// Nothing is written when the switch is off or the text is null or empty.
			if (!Show("ShowDocumentation") || (value == null) || string.IsNullOrEmpty(value.Documentation)) {
				return;
			}
			// Carriage returns are removed first, so CRLF and LF text split into the same lines,
			// and each line is trimmed before its "/// " prefix.
			foreach (string line in value.Documentation.Replace("\r", "").Split('\n')) {
				formatter.WriteComment("/// " + line.Trim());
				formatter.WriteLine();
			}
		}

		#endregion
	}
}
