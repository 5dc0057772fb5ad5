/*
 * Renders code-model items as F#-style source text through the formatter passed to the
 * constructor. Method declarations become "let rec" bindings. WriteMethodBody folds return
 * conditions, then writes one of three shapes: a single returned expression, a run of let bindings
 * ending in a return, or a temporary option value matched afterwards. Statements are written as
 * option-valued expressions, with a return becoming Some(...); WriteBlock chains them so that the
 * first statement yielding Some supplies the block's value. Types marked as F# unions are printed
 * as discriminated unions, and other types recurse into their nested types and methods. The
 * translator from SetTranslator expands closures and statically initialised fields, and one
 * instance counter numbers the temporaries across all calls.
 */
using System;
using System.Collections;
using Reflector;
using Reflector.CodeModel;
using Reflector.Translation;

namespace Reflector.NS048 {
	internal class FSharpWriter:ILanguageWriter, ILanguageWriterTranslatorConfiguration {
		/// <summary>
		/// All output of the public Write methods goes to the formatter stored here.
		/// </summary>
		public FSharpWriter(IFormatter formatter, ILanguageWriterConfiguration configuration) {
			this.formatter = formatter;
			this.configuration = configuration;
		}

		private readonly IFormatter formatter;
		private readonly ILanguageWriterConfiguration configuration;

		private void NotImplementedYet() {
			formatter.Write("(* Not implemented yet *)");
			formatter.WriteLine();
		}

		/// <summary>
		/// Recognises a closure: a zero-argument construction of a type whose base type is named
		/// FSharpFunc. Its Invoke method is translated, and if the body is exactly one return of a
		/// method call, it is written as "(fun p1 p2 -&gt; call)". Any other shape produces no
		/// output.
		/// </summary>
		private void WriteExpression(IObjectCreateExpression value, IFormatter formatter) {
			if (value.Arguments.Count == 0) {
				ITypeDeclaration td = value.Type as ITypeDeclaration;
				if ((td != null) && (td.BaseType.Name == "FSharpFunc")) {
					foreach (IMethodDeclaration md in td.Methods) {
						if (md.Name == "Invoke") {
							// Parameter names are taken from the untranslated Invoke declaration
							// md, while the body is inspected on its translated form m.
							IMethodDeclaration m = translator.TranslateMethodDeclaration(md);

							if (m.Body is IBlockStatement) {
								IBlockStatement bs = m.Body as IBlockStatement;
								if ((bs.Statements.Count == 1) && (bs.Statements[0] is IMethodReturnStatement)) {
									IMethodReturnStatement mrs = bs.Statements[0] as IMethodReturnStatement;
									if ((mrs != null) && (mrs.Expression is IMethodInvokeExpression)) {
										IMethodInvokeExpression mie = mrs.Expression as IMethodInvokeExpression;
										if (mie != null) {
											formatter.Write("(");
											formatter.WriteKeyword("fun");
											formatter.Write(" ");
											foreach (IParameterDeclaration pd in md.Parameters) {
												formatter.Write(pd.Name);
												formatter.Write(" ");
											}
											formatter.Write("-> ");
											this.WriteExpression(mie, formatter);
											formatter.Write(")");
											return;
										}
									}
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// True only when the call has exactly argCount arguments and its Method is a method
		/// reference whose name equals name exactly.
		/// </summary>
		private bool IsMethodWithName(IMethodInvokeExpression value, int argCount, String name) {
			if ((value.Arguments.Count == argCount) && (value.Method is IMethodReferenceExpression)) {
				IMethodReferenceExpression mre = value.Method as IMethodReferenceExpression;
				if (mre.Method.Name == name) {
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Walks a chain of Cons(head, tail) calls, collecting each head, and succeeds only if the
		/// chain ends in a zero-argument get_Empty call. Example: Cons(1, Cons(2, get_Empty()))
		/// yields [1, 2]. Cons(1, x), where x is a variable, yields null, so the caller writes the
		/// "::" form instead.
		/// </summary>
		private ArrayList ListFromExpressions(IMethodInvokeExpression value) {
			ArrayList list = new ArrayList();
			while ((value != null) && (IsMethodWithName(value, 2, "Cons"))) {
				list.Add(value.Arguments[0]);
				value = value.Arguments[1] as IMethodInvokeExpression;
				if ((value != null) && IsMethodWithName(value, 0, "get_Empty")) {
					return list;
				}
			}
			return null;
		}

		/// <summary>
		/// Handles references to static fields whose declaring type name starts with "$" and whose
		/// field name contains "@". The type's .cctor is translated and scanned for an assignment
		/// to this field, and the assigned expression is written in place of the field. With no
		/// translator, or when no such assignment is found, the unhandled-expression marker is
		/// written.
		/// </summary>
		private void WriteExpression(IFieldReferenceExpression value, IFormatter formatter) {
			if (translator != null) {
				ITypeReferenceExpression tr = value.Target as ITypeReferenceExpression;
				if ((tr != null) && (tr.Type.Name.StartsWith("$")) && (value.Field.Name.IndexOf("@") >= 0)) {
					foreach (IMethodDeclaration md in tr.Type.Resolve().Methods) {
						if (md.Name == ".cctor") {
							IMethodDeclaration m = translator.TranslateMethodDeclaration(md);
							if (m.Body is IBlockStatement) {
								foreach (IStatement es in (m.Body as IBlockStatement).Statements) {
									if (es is IExpressionStatement) {
										IAssignExpression ae = (es as IExpressionStatement).Expression as IAssignExpression;
										while (ae != null) {
											if (ae.Target.Equals(value)) {
												WriteExpression(ae.Expression, formatter);
												return;
											}
											// For a chain x = y = expr, the inner assignment y =
											// expr is tested next, so a field assigned in the
											// middle of a chain is still found.
											ae = ae.Expression as IAssignExpression;
										}
									}
								}
							}
						}
					}
				}
			}
			formatter.Write("(* Unhandled expression *)");
		}

		/// <summary>
		/// Writes a conditional expression on one line as F# if/then/else; the else branch is
		/// always present because an F# if used as a value requires one.
		/// </summary>
		private void WriteExpression(IConditionExpression value, IFormatter formatter) {
			formatter.WriteKeyword("if");
			formatter.Write(" ");
			WriteExpression(value.Condition, formatter);
			formatter.Write(" ");
			formatter.WriteKeyword("then");
			formatter.Write(" ");
			WriteExpression(value.Then, formatter);
			formatter.Write(" ");
			formatter.WriteKeyword("else");
			formatter.Write(" ");
			WriteExpression(value.Else, formatter);
		}

		/// <summary>
		/// Chooses among three shapes after ReturnConditionFolder rewrites the block. A lone return
		/// is written as its bare expression. Let bindings followed by a final return are written
		/// as those lets, then the returned expression. Anything else is evaluated into an
		/// option-typed temporary that is matched to unwrap the result.
		/// </summary>
		private void WriteMethodBody(IBlockStatement block, IMethodDeclaration md) {
			block = (IBlockStatement) new ReturnConditionFolder().VisitBlockStatement(block);

			// Special case for methods with one statement
			if ((block.Statements.Count == 1) && (block.Statements[0] is IMethodReturnStatement)) {
				WriteExpression((block.Statements[0] as IMethodReturnStatement).Expression, formatter);
				return;
			}
			// The last block in the method is a return block, check first if it is a single let binding F# block and handle the special case
			if ((block.Statements.Count > 1) && (block.Statements[block.Statements.Count - 1] is IMethodReturnStatement))
			{
				// The first pass calls IsLetBinding with a null formatter, so it only tests every
				// statement except the last and writes nothing; output begins only if all of them
				// qualify.
				bool special = true;
				for (int i = 0; i < block.Statements.Count - 1; ++i)
				{
					special = special && IsLetBinding(block.Statements[i], null);
				}
				if (special)
				{
					// The second pass writes each binding. The last statement is the one
					// non-binding, and it was already checked to be a return, so the cast below
					// yields a return statement.
					foreach (IStatement es in block.Statements)
					{
						if (IsLetBinding(es, formatter) == false)
						{
							WriteExpression((es as IMethodReturnStatement).Expression, formatter);
						}
					}
					return;
				}
			}
			// General case: the whole block is bound to a fresh temporary as an option value, e.g.
			// "let temporary1 = ...", and then matched below.
			string tempName = WriteTemporaryVariableAssign(formatter);
			formatter.WriteLine();
			formatter.WriteIndent();
			WriteStatement(block, formatter);
			formatter.WriteOutdent();
			formatter.WriteLine();

			formatter.WriteKeyword("match");
			formatter.Write(" " + tempName + " ");
			formatter.WriteKeyword("with");
			formatter.WriteLine();
			{
				// For a Void return type the block should yield None, so None gives unit and Some
				// fails. Otherwise Some x unwraps the returned value and None fails.
				ITypeReference ti = md.ReturnType.Type as ITypeReference;
				if (ti != null && ti.Name == "Void") {
					formatter.Write("| Some _ -> failwith \"Expected non-unit return\"");
					formatter.WriteLine();
					formatter.Write("| None -> ()");

				} else {
					formatter.Write("| Some x -> x");
					formatter.WriteLine();
					formatter.Write("| None -> failwith \"Expected non-unit return\"");
				}
			}
		}

		/// <summary>
		/// Writes a block as an option-valued F# expression. An empty block is None, and a lone
		/// return is its bare expression. Otherwise let bindings are written directly, and each
		/// other statement is bound to a temporary. Unless it is the last, a match returns that
		/// temporary when it is Some and continues with the remaining statements under None, one
		/// indent deeper.
		/// </summary>
		private void WriteBlock(IBlockStatement block, IFormatter formatter) {
			if (block.Statements.Count == 0) {
				formatter.Write("None");
				return;
			}
			// remaining counts statements not yet written, bindings included, so reaching zero
			// marks the last statement. Example: [a = 1; if ...; return a] writes "let a = 1",
			// then temporary1 for the if with a match, then temporary2 = Some(a), whose name ends
			// the expression.
			int remaining = block.Statements.Count;
			if ((remaining == 1) && (block.Statements[0] is IMethodReturnStatement)) {
				WriteExpression((block.Statements[0] as IMethodReturnStatement).Expression, formatter);
				return;
			}
			int nesting = 0;
			foreach (IStatement s in block.Statements) {
				if (IsLetBinding(s, formatter)) {
					remaining--;
				} else {
					string tempName = WriteTemporaryVariableAssign(formatter);
					WriteStatement(s, formatter);
					formatter.WriteLine();
					remaining--;
					// Only the final non-binding statement closes the chain, by naming its
					// temporary as the block's value.
					if (remaining == 0) {
						formatter.Write(tempName);
						break;
					}
					formatter.WriteKeyword("match");
					formatter.Write(" " + tempName + " ");
					formatter.WriteKeyword("with");
					formatter.WriteLine();
					formatter.Write("| Some _ as x -> x");
					formatter.WriteLine();
					formatter.Write("| None -> ");
					formatter.WriteLine();
					formatter.WriteIndent();
					nesting++;
				}
			}
			for (int i = 1; i < nesting; ++i) {
				formatter.WriteOutdent();
			}
		}

		// Check if the statement is a binding in F#
		// If there is no formatter then the method returns true/false while not writing any code
		private bool IsLetBinding(IStatement s, IFormatter formatter)
		{
			// A statement qualifies only when it is an expression statement assigning to a newly
			// declared variable; for example, declaring x = f(y) becomes "let x = f y".
			// Assignments to existing variables or fields return false.
			IExpressionStatement expr = s as IExpressionStatement;
			if (expr != null) {
				IAssignExpression assignexpr = expr.Expression as IAssignExpression;
				if (assignexpr != null) {
					IVariableDeclarationExpression assigntarget = assignexpr.Target as IVariableDeclarationExpression;
					if (assigntarget != null) {
						if (formatter != null) {
							formatter.WriteKeyword("let");
							formatter.Write(" " + assigntarget.Variable.Name + " = ");
							WriteExpression(assignexpr.Expression, formatter);
							formatter.WriteLine();
						}
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Instance-wide and never reset, so temporary names (temporary1, temporary2, ...) stay
		/// unique across every method and property this writer outputs.
		/// </summary>
		private int tempVariableCounter = 0;

		private string NextTempVariableName() {
			this.tempVariableCounter++;
			return "temporary" + this.tempVariableCounter;
		}

		/// <summary>
		/// Writes "let temporaryN = " and returns the name; the caller must write the bound
		/// expression straight after.
		/// </summary>
		private string WriteTemporaryVariableAssign(IFormatter formatter) {
			string tempName = NextTempVariableName();
			formatter.WriteKeyword("let ");
			formatter.Write(tempName);
			formatter.Write(" = ");
			return tempName;
		}

		/// <summary>
		/// Writes an if statement as an option-valued if/then/else. The then branch is written as a
		/// statement, so a return inside it becomes Some(...). A missing or empty else branch
		/// yields None, so both branches have the same option type.
		/// </summary>
		private void WriteStatement(IConditionStatement value, IFormatter formatter) {
			formatter.WriteLine();
			formatter.WriteIndent();
			formatter.WriteKeyword("if");
			formatter.Write(" ");
			WriteExpression(value.Condition, formatter);
			formatter.WriteLine();
			formatter.WriteKeyword("then");
			formatter.Write(" ");
			formatter.WriteLine();
			formatter.WriteIndent();
			WriteStatement(value.Then, formatter);
			formatter.WriteOutdent();
			formatter.WriteLine();
			if ((value.Else != null) && (value.Else.Statements.Count > 0)) {
				formatter.WriteKeyword("else");
				formatter.Write(" ");
				formatter.WriteIndent();
				WriteStatement(value.Else, formatter);
				formatter.WriteOutdent();
			} else {
				formatter.WriteKeyword("else");
				formatter.Write(" None");
			}
			formatter.WriteOutdent();
		}

		/// <summary>
		/// Parameters are written space-separated in curried form, each followed by a space, so (a,
		/// b) becomes "a b ".
		/// </summary>
		private void WriteParameters(IParameterDeclarationCollection paramcol) {
			foreach (IParameterDeclaration value in paramcol) {
				this.formatter.Write(value.Name);
				this.formatter.Write(" ");
			}
		}
		/// <summary>
		/// Translates the bodies of Invoke and .cctor methods before they are inspected; it is null
		/// until SetTranslator is called.
		/// </summary>
		private ITranslator translator;

		#region ILanguageWriterTranslatorConfiguration Members

		public void SetTranslator(ITranslator translator) {
			this.translator = translator;
		}

		#endregion

		#region ILanguageWriter Members

		public void WriteAssembly(IAssembly value) {
			NotImplementedYet();
		}

		public void WriteAssemblyReference(IAssemblyReference value) {
			NotImplementedYet();
		}

		public void WriteEventDeclaration(IEventDeclaration value) {
			NotImplementedYet();
		}

		public void WriteExpression(IExpression value) {
			NotImplementedYet();
		}

		/// <summary>
		/// Central dispatcher: tests the expression against each supported kind in turn and writes
		/// its F# form, recursing into subexpressions. Unknown kinds write an inline marker instead
		/// of throwing; only a null expression throws.
		/// </summary>
		void WriteExpression(IExpression value, IFormatter formatter) {
			if (value == null) {
				throw new ArgumentNullException("expression");
			}
			if (value is ILiteralExpression) {
				ILiteralExpression le = value as ILiteralExpression;
				if (le.Value == null) {
					formatter.Write("null");
					return;
				}
				formatter.Write(le.Value.ToString());
				return;
			}
			if (value is IBinaryExpression) {
				IBinaryExpression be = (value as IBinaryExpression);
				// Every binary expression is fully parenthesised, so Subtract(a, Add(b, c)) comes
				// out as "(a - (b + c))" and operator precedence never needs to be considered.
				formatter.Write("(");
				WriteExpression(be.Left, formatter);
				switch (be.Operator) {
					case BinaryOperator.Add:
						formatter.Write(" + ");
						break;
					case BinaryOperator.Subtract:
						formatter.Write(" - ");
						break;
					// Reference and value equality both map to F# "=", and both inequalities map
					// to "<>".
					case BinaryOperator.IdentityEquality:
					case BinaryOperator.ValueEquality:
						formatter.Write(" = ");
						break;
					case BinaryOperator.IdentityInequality:
					case BinaryOperator.ValueInequality:
						formatter.Write(" <> ");
						break;
					case BinaryOperator.LessThan:
						formatter.Write(" < ");
						break;
					case BinaryOperator.LessThanOrEqual:
						formatter.Write(" <= ");
						break;
					case BinaryOperator.GreaterThan:
						formatter.Write(" > ");
						break;
					case BinaryOperator.GreaterThanOrEqual:
						formatter.Write(" >= ");
						break;
					default:
						formatter.Write("(* Binary Operator not handled *)");
					break;
				}
				WriteExpression(be.Right, formatter);
				formatter.Write(")");
				return;
			}
			if (value is IArgumentReferenceExpression) {
				IArgumentReferenceExpression are = value as IArgumentReferenceExpression;
				formatter.Write(are.Parameter.Name);
				return;
			}
			if (value is IMethodInvokeExpression) {
				IMethodInvokeExpression r = (value as IMethodInvokeExpression);
				// A complete Cons...get_Empty chain prints as a list literal such as "[1 ; 2]". A
				// Cons whose tail is not such a chain falls to the "head :: tail" form, and a bare
				// get_Empty prints "[]".
				ArrayList list = ListFromExpressions(r);
				if (list != null) {
					formatter.Write("[");
					bool start = true;
					foreach (IExpression e in list) {
						if (start) {
							start = false;
						} else {
							formatter.Write(" ; ");
						}
						WriteExpression(e, formatter);
					}
					formatter.Write("]");
					return;
				}

				if (IsMethodWithName(r, 2, "Cons")) {
					WriteExpression(r.Arguments[0], formatter);
					formatter.Write(" ");
					formatter.WriteKeyword("::");
					formatter.Write(" ");
					WriteExpression(r.Arguments[1], formatter);
					return;
				}

				if (IsMethodWithName(r, 0, "get_Empty")) {
					formatter.Write("[]");
					return;
				}

				// Any other call is written in application style: the method expression, a space,
				// then the arguments separated by spaces, so f(x, y) becomes "f x y". Only the
				// method reference is written, not the call's target object.
				WriteExpression(r.Method, formatter);
				formatter.Write(" ");
				{
					bool start = true;
					foreach (IExpression value2 in r.Arguments) {
						if (start) {
							start = false;
						} else {
							formatter.Write(" ");
						}
						this.WriteExpression(value2, formatter);
					}
				}
				return;
			}
			if (value is IMethodReferenceExpression) {
				IMethodReferenceExpression methodref = value as IMethodReferenceExpression;
				string methodname = methodref.Method.Name;
				// Two F# core library functions are mapped back to their source names; every other
				// method is written by its bare name, without its declaring type.
				ITypeReference targettype = methodref.Method.DeclaringType as ITypeReference;
				// Special handling of some methods
				if (targettype != null)
				{
					// core.printf
					if (targettype.Name == "ExtraTopLevelOperators" && methodname == "PrintFormatLine")
					{
						formatter.WriteKeyword("printfn");
						formatter.Write(" ");
						return;
					}
					// list module map
					if (targettype.Name == "ListModule" && methodname == "Map")
					{
						formatter.WriteKeyword("List.map");
						formatter.Write(" ");
						return;
					}
				}

				formatter.Write(methodname);
				return;
			}
			if (value is IConditionExpression) {
				IConditionExpression c = value as IConditionExpression;
				WriteExpression(c, formatter);
				return;
			}
			if (value is IFieldReferenceExpression) {
				WriteExpression(value as IFieldReferenceExpression, formatter);
				return;
			}
			if (value is IObjectCreateExpression) {
				WriteExpression(value as IObjectCreateExpression, formatter);
				return;
			}
			if (value is IPropertyReferenceExpression) {
				// Properties and variables are written by bare name only, without target or type.
				IPropertyReferenceExpression pr = value as IPropertyReferenceExpression;
				formatter.Write(pr.Property.Name);
				return;
			}

			if (value is IVariableReferenceExpression) {
				IVariableReferenceExpression vr = value as IVariableReferenceExpression;
				formatter.Write(vr.Variable.Resolve().Name);
				return;
			}
			formatter.Write("(* Unhandled expression type *)");
		}

		public void WriteFieldDeclaration(IFieldDeclaration value) {
			NotImplementedYet();
		}

		/// <summary>
		/// Writes the header "let rec name p1 p2  = " and then the indented body; a method whose
		/// body is not a block gets only the header.
		/// </summary>
		public void WriteMethodDeclaration(IMethodDeclaration value) {
			if (value == null) {
				throw new ArgumentNullException("value");
			}
			string methodname = value.Name;

			formatter.WriteKeyword("let");
			formatter.Write(" ");
			formatter.WriteKeyword("rec");
			formatter.Write(" ");
			formatter.Write(methodname);
			formatter.Write(" ");

			this.WriteParameters(value.Parameters);

			formatter.Write(" = ");
			formatter.WriteLine();
			IBlockStatement bs = value.Body as IBlockStatement;
			if (bs != null) {
				formatter.WriteIndent();
				WriteMethodBody(bs, value);
				formatter.WriteOutdent();
				formatter.WriteLine();
			}

		}

		public void WriteModule(IModule value) {
			NotImplementedYet();
		}

		public void WriteModuleReference(IModuleReference value) {
			NotImplementedYet();
		}

		public void WriteNamespace(INamespace value) {
			// Only a namespace with an empty name has its types written, each with its nested
			// types included.
			if (value.Name == "") {
				foreach (ITypeDeclaration td in value.Types) {
					WriteTypeDeclaration(td, true);
				}
				return;
			}
			NotImplementedYet();
		}

		/// <summary>
		/// A property is written only when it carries a CompilationMappingAttribute whose single
		/// argument is the SourceConstructFlags field "Value". Such a property becomes a "let name
		/// =" binding whose right side is the getter's body, folded and rendered by WriteBlock.
		/// Properties without that attribute produce no output.
		/// </summary>
		public void WritePropertyDeclaration(IPropertyDeclaration value) {
			// To support variables
			foreach (ICustomAttribute ca in value.Attributes) {
				ITypeReference ti = ca.Constructor.Resolve().DeclaringType as ITypeReference;
				if ((ti != null) &&
					(ti.Name == "CompilationMappingAttribute") &&
					(ca.Arguments.Count == 1)) {
					IExpression ie = ca.Arguments[0];
					if (ie is IFieldReferenceExpression) {
						// A match is the sign that this is a module "value", i.e. a set of statements
						// to run in static initalization. But we want to be able to express this as a
						// variable value binding
						IFieldReferenceExpression value2 = ie as IFieldReferenceExpression;
						if (value2.Field.Name == "Value") {
							ITypeReference ti2 = value2.Field.FieldType as ITypeReference;
							if ((ti2 != null) && (ti2.Name == "SourceConstructFlags")) {
								formatter.WriteKeyword("let");
								formatter.Write(" ");
								formatter.Write(value.Name);
								formatter.Write(" = ");
								IBlockStatement block = value.GetMethod.Resolve().Body as IBlockStatement;
								if (block != null) {
									block = (IBlockStatement) new ReturnConditionFolder().VisitBlockStatement(block);
									formatter.WriteIndent();
									WriteBlock(block, formatter);
									formatter.WriteOutdent();
									// Stops at the first matching attribute so the binding is
									// written only once.
									break;
								}
							}
						}
					}
				}
			}
		}

		public void WriteResource(IResource value) {
			NotImplementedYet();
		}

		public void WriteStatement(IStatement value) {
			WriteStatement(value, formatter);
		}

		/// <summary>
		/// Statements map to option-valued expressions: blocks and conditions are delegated, a
		/// return becomes Some(expr), and a comment statement's text is copied between delimiters.
		/// </summary>
		void WriteStatement(IStatement value, IFormatter formatter) {
			if (value is IBlockStatement) {
				WriteBlock(value as IBlockStatement, formatter);
				return;
			}
			if (value is IConditionStatement) {
				WriteStatement(value as IConditionStatement, formatter);
				return;
			}
			if (value is IMethodReturnStatement) {
				IMethodReturnStatement mrs = value as IMethodReturnStatement;
				formatter.Write("Some(");
				WriteExpression(mrs.Expression, formatter);
				formatter.Write(")");
				return;
			}
			if (value is ICommentStatement) {
				ICommentStatement cs = value as ICommentStatement;
				formatter.Write("/* ");
				formatter.Write(cs.Comment.Text);
				formatter.Write(" */");
				return;
			}
			formatter.Write("(* Statement type not handled *)");
		}

		public void WriteTypeDeclaration(ITypeDeclaration value) {
			WriteTypeDeclaration(value, true);
		}

		/// <summary>
		/// A type is written as a union when it carries a CompilationMappingAttribute with the
		/// SourceConstructFlags field "SumType" and has a nested type named "Tags". Each field of
		/// Tags names a case, whose payload comes from the constructor parameters of the nested
		/// type named after the case, with or without a leading underscore. Other types write their
		/// nested types and their methods.
		/// </summary>
		public void WriteTypeDeclaration(ITypeDeclaration value, bool displayNestedTypes) {
			// Handle F# unions, i.e. define an algebraic data type
			foreach (ICustomAttribute ca in value.Attributes) {
				ITypeReference ti = ca.Constructor.Resolve().DeclaringType as ITypeReference;
				if ((ti != null) && 
					(ti.Name == "CompilationMappingAttribute") &&
					(ca.Arguments.Count == 1)) {
					IExpression ie = ca.Arguments[0];
					if (ie is IFieldReferenceExpression) {
						IFieldReferenceExpression value2 = ie as IFieldReferenceExpression;
						if (value2.Field.Name == "SumType") {
							ITypeReference ti2 = value2.Field.FieldType as ITypeReference;
							if ((ti2 != null) && (ti2.Name == "SourceConstructFlags")) {
								foreach (ITypeDeclaration ntd in value.NestedTypes) {
									if (ntd.Name == "Tags") {
										formatter.WriteKeyword("type");
										// Generic parameters are written before the name in prefix
										// form, so one parameter T gives "type 'T Name =" and two
										// give "type 'a 'b Name =".
										if (value.GenericArguments != null && value.GenericArguments.Count > 0) {
											foreach (IGenericParameter gp in value.GenericArguments) {
												formatter.Write(" '");
												formatter.Write(gp.Name);
											}
										}
										formatter.Write(" ");
										formatter.Write(value.Name);
										formatter.Write(" =");
										formatter.WriteLine();
										formatter.WriteIndent();

										// A case with payload types A and B comes out as "| Case
										// of NsA.A * NsB.B". Parameter types are
										// namespace-qualified, and a generic argument is looked up
										// by its position in its owner's generic arguments to
										// write "'T".
										foreach (IFieldDeclaration fd in ntd.Fields) {
											String term = fd.Name;
											foreach (ITypeDeclaration td in value.NestedTypes) {
												if (td.Name == term || td.Name == ("_" + term)) {
													foreach(IMethodDeclaration md in td.Methods) {
														if (md.Name == ".ctor") {
															formatter.WriteKeyword("|");
															formatter.Write(" ");
															formatter.Write(term);
															formatter.Write(" ");
															bool start = true;
															foreach (IParameterDeclaration p in md.Parameters) {
																if (! start) {
																	formatter.Write(" * ");
																} else {
																	formatter.WriteKeyword("of");
																	formatter.Write(" ");
																}
																ITypeReference pt = p.ParameterType as ITypeReference;
																IGenericArgument pg = p.ParameterType as IGenericArgument;
																if (pt != null) {
																	formatter.Write(pt.Namespace);
																	formatter.Write(".");
																	formatter.Write(pt.Name);
																}
																if (pg != null) {
																	IGenericParameter gp = (pg.Owner.GenericArguments[pg.Position] as IGenericParameter);
																	formatter.Write("'");
																	formatter.Write(gp.Name);
																}
																start = false;
															}
														}
													}
												}
											}
										}
										formatter.WriteLine();
										formatter.WriteOutdent();
										return;
									}
								}
							}
						}
					}
				}
			}

			// The recursive call passes false, so only the direct nested types of the top-level
			// type are written.
			if (displayNestedTypes) {
				foreach (ITypeDeclaration value2 in value.NestedTypes) {
					formatter.WriteLine();
					WriteTypeDeclaration(value2, false);
				}
			}
			// Constructors and Invoke methods are skipped; every other method becomes its own "let
			// rec" binding.
			foreach (IMethodDeclaration value2 in value.Methods) {
				if (value2.Name != ".ctor" && value2.Name != "Invoke") {
					formatter.WriteLine();
					WriteMethodDeclaration(value2);
				}
			}
		}

		#endregion

	}
}
