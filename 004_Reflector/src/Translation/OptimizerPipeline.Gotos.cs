/*
 * Simplifies method bodies in the code model. It drops null statements and labels that nothing
 * references, and moves labels into or out of nearby if, lock and try blocks. It also removes or
 * retargets gotos that lead to the next statement, another goto or a return. Nested helper
 * visitors gather naming hints, variable declarations and scopes for variable renaming. Whenever
 * labels are merged, inlined or moved, the passes rebuild their label reference counts with
 * LabelReferenceCounter, because the old counts no longer match the tree.
 */
namespace Reflector.Translation {
	using System;
	using System.Collections;
	using Reflector;
	using Reflector.CodeModel;
	using Reflector.CodeModel.Memory;
	using Reflector.Cloning;
	internal partial class OptimizerPipeline : CodeModelRewriter {
		private partial class VariableNameOptimizer : OptimizerPipeline.CodeRewriterBase {
			/// <summary>
			/// Walks a method and records one suggested name per variable: "index" when the
			/// variable is the only index of an array access, or the matching parameter name when
			/// it is passed as a call argument. The first suggestion wins, because every store
			/// checks Contains first. The indexer returns null for a variable that has no
			/// suggestion.
			/// </summary>
			private class NameMap : CodeModelVisitor {
				public override void VisitArrayIndexerExpression(IArrayIndexerExpression value) {
					// Only single-index accesses give a hint, so in a[i, j] neither i nor j is
					// named here.
					if (value.Indices.Count == 1) {
						IVariableReferenceExpression variableReference = value.Indices[0] as IVariableReferenceExpression;
						if (variableReference != null) {
							IVariableDeclaration variable = variableReference.Variable.Resolve();
							if (!this.names.Contains(variable)) {
								this.names[variable] = "index";
							}
						}
					}
					// The base call continues the walk into the target and index expressions, so
					// nested calls and indexers also give hints.
					base.VisitArrayIndexerExpression(value);
				}
				public override void VisitMethodInvokeExpression(IMethodInvokeExpression value) {
					IMethodReferenceExpression methodReferenceExpression = value.Method as IMethodReferenceExpression;
					if (methodReferenceExpression != null) {
						IMethodReference method = methodReferenceExpression.Method;
						// Arguments to String.Concat are skipped, so its parameter names are never
						// used as hints.
						if (!this.IsStringConcat(method)) {
							this.InferArgumentNames(method, value.Arguments);
						}
					}
					base.VisitMethodInvokeExpression(value);
				}
				public override void VisitObjectCreateExpression(IObjectCreateExpression value) {
					IMethodReference constructor = value.Constructor;
					// A null constructor gives no hints, but the base walk still runs.
					if (constructor != null && !this.IsStringConcat(constructor)) {
						this.InferArgumentNames(constructor, value.Arguments);
					}
					base.VisitObjectCreateExpression(value);
				}
				/// <summary>
				/// Matches arguments to parameters by position. The method is resolved lazily, at
				/// most once per call, and only when some argument is a variable that can be named.
				/// </summary>
				private void InferArgumentNames(IMethodReference method, IExpressionCollection arguments) {
					IMethodDeclaration declaration = null;
					for (int i = 0; i < arguments.Count; i++) {
						IExpression argument = arguments[i];
						// The out, ref and address-of wrappers are peeled in that order, so `out
						// x`, `ref x` and `&x` all name x.
						IAddressOutExpression addressOut = argument as IAddressOutExpression;
						if (addressOut != null) {
							argument = addressOut.Expression;
						}
						IAddressReferenceExpression addressReference = argument as IAddressReferenceExpression;
						if (addressReference != null) {
							argument = addressReference.Expression;
						}
						IAddressOfExpression addressOf = argument as IAddressOfExpression;
						if (addressOf != null) {
							argument = addressOf.Expression;
						}
						IVariableReferenceExpression variableReference = argument as IVariableReferenceExpression;
						if (variableReference != null) {
							IVariableDeclaration variable = variableReference.Variable.Resolve();
							// Variables whose Symbol flag is set get no hint.
							if (variable != null && !variable.Symbol) {
								if (declaration == null) {
									declaration = method.Resolve();
								}
								// An unresolved method, or an argument past the declared parameter
								// list, leaves the variable unnamed.
								if (declaration != null && i < declaration.Parameters.Count) {
									IParameterDeclaration parameter = declaration.Parameters[i];
									if (parameter != null && parameter.Name != null && parameter.Name.Length > 0 && !this.names.Contains(variable)) {
										string name = parameter.Name;
										// Only the first character is lowered: "Value" becomes
										// "value" and "URL" becomes "uRL".
										name = char.ToLower(name[0]) + name.Substring(1);
										this.names[variable] = name;
									}
								}
							}
						}
					}
				}
				private bool IsStringConcat(IMethodReference method) {
					return TranslateHelper.IsType(method.DeclaringType, "System", "String") && method.Name == "Concat";
				}
				public string this[IVariableDeclaration variable] {
					get {
						if (this.names.Contains(variable)) {
							return (string)this.names[variable];
						}
						return null;
					}
				}
				private IDictionary names = new Hashtable();
			}
			/// <summary>
			/// Collects every variable declaration in the visited subtree, in visit order.
			/// VisitVariableDeclaration does not call the base visitor, so nothing inside a
			/// declaration is walked.
			/// </summary>
			private class DeclarationCollector : CodeModelVisitor {
				public override void VisitVariableDeclaration(IVariableDeclaration value) {
					this.declarations.Add(value);
				}
				public IVariableDeclaration[] ToArray() {
					IVariableDeclaration[] result = new IVariableDeclaration[this.declarations.Count];
					this.declarations.CopyTo(result, 0);
					return result;
				}
				private ArrayList declarations = new ArrayList();
			}
			/// <summary>
			/// Collects the declarations that belong to the current block's own level. Its
			/// overrides visit only the headers of compound statements, such as conditions, for
			/// initializers and increments, and foreach or fixed variables. Bodies are never
			/// entered, so declarations in nested blocks are left to the scope of their own block.
			/// </summary>
			private class BlockScopeCollector : CodeModelVisitor {
				public override void VisitConditionStatement(IConditionStatement value) {
					this.VisitExpression(value.Condition);
				}
				public override void VisitForStatement(IForStatement value) {
					this.VisitStatement(value.Initializer);
					this.VisitExpression(value.Condition);
					this.VisitStatement(value.Increment);
				}
				public override void VisitForEachStatement(IForEachStatement value) {
					// The foreach variable is counted in the enclosing scope, while the loop body
					// is not visited.
					this.VisitVariableDeclaration(value.Variable);
					this.VisitExpression(value.Expression);
				}
				public override void VisitUsingStatement(IUsingStatement value) {
					this.VisitExpression(value.Expression);
				}
				public override void VisitFixedStatement(IFixedStatement value) {
					this.VisitVariableDeclaration(value.Variable);
					this.VisitExpression(value.Expression);
				}
				public override void VisitWhileStatement(IWhileStatement value) {
					this.VisitExpression(value.Condition);
				}
				public override void VisitDoStatement(IDoStatement value) {
					this.VisitExpression(value.Condition);
				}
				public override void VisitVariableDeclaration(IVariableDeclaration value) {
					this.declarations.Add(value);
				}
				public IVariableDeclaration[] ToArray() {
					IVariableDeclaration[] result = new IVariableDeclaration[this.declarations.Count];
					this.declarations.CopyTo(result, 0);
					return result;
				}
				private ArrayList declarations = new ArrayList();
			}
			/// <summary>
			/// A stack of NameScopes with index 0 as the innermost. A name is usable only if it
			/// passes the character check and no scope on the stack reserves it or has a
			/// declaration with that name.
			/// </summary>
			private sealed class IdentifierRegistry {
				public bool IsUniqueName(string name) {
					for (int i = 0; i < name.Length; i++) {
						// Rejects any character below 'A' or above 'z', and the underscore. For
						// example "index" passes, "i2" fails at '2', and "my_var" fails at '_'.
						if (name[i] < 'A' || name[i] > 'z' || name[i] == '_') {
							return false;
						}
					}
					for (int i = 0; i < this.scopes.Count; i++) {
						OptimizerPipeline.VariableNameOptimizer.IdentifierRegistry.NameScope scope = (OptimizerPipeline.VariableNameOptimizer.IdentifierRegistry.NameScope)this.scopes[i];
						if (!scope.IsAvailable(name)) {
							return false;
						}
					}
					return true;
				}
				/// <summary>
				/// Inserting at index 0 makes the newest scope the first one checked and the first
				/// one popped.
				/// </summary>
				public void PushScope(IVariableDeclaration[] declarations) {
					this.scopes.Insert(0, new OptimizerPipeline.VariableNameOptimizer.IdentifierRegistry.NameScope(declarations));
				}
				public void PushScope(string[] names) {
					this.scopes.Insert(0, new OptimizerPipeline.VariableNameOptimizer.IdentifierRegistry.NameScope(names));
				}
				/// <summary>
				/// The popped scope's declarations and reserved names are merged into the new
				/// innermost scope, so names used in a finished inner block stay taken for the rest
				/// of the enclosing scope. Popping the last scope discards it. The call needs a
				/// matching PushScope, or the ArrayList indexer throws.
				/// </summary>
				public void PopScope() {
					OptimizerPipeline.VariableNameOptimizer.IdentifierRegistry.NameScope scope = (OptimizerPipeline.VariableNameOptimizer.IdentifierRegistry.NameScope)this.scopes[0];
					this.scopes.RemoveAt(0);
					if (this.scopes.Count > 0) {
						((OptimizerPipeline.VariableNameOptimizer.IdentifierRegistry.NameScope)this.scopes[0]).Add(scope);
					}
				}
				private ArrayList scopes = new ArrayList();
				/// <summary>
				/// Holds declarations and reserved strings. Declarations are compared by their
				/// current Name when checked, so renaming a declaration after it was pushed changes
				/// which names are taken.
				/// </summary>
				private sealed class NameScope {
					private ArrayList declarations;
					private ArrayList reservedNames;
					public NameScope(IVariableDeclaration[] declarations) {
						this.declarations = new ArrayList();
						this.reservedNames = new ArrayList();
						this.declarations.AddRange(declarations);
					}
					public NameScope(string[] names) {
						this.declarations = new ArrayList();
						this.reservedNames = new ArrayList();
						this.reservedNames.AddRange(names);
					}
					public void Add(OptimizerPipeline.VariableNameOptimizer.IdentifierRegistry.NameScope scope) {
						this.declarations.AddRange(scope.declarations);
						this.reservedNames.AddRange(scope.reservedNames);
					}
					/// <summary>
					/// Both checks are exact, case-sensitive string comparisons.
					/// </summary>
					public bool IsAvailable(string name) {
						if (this.reservedNames.Contains(name)) {
							return false;
						}
						for (int i = 0; i < this.declarations.Count; i++) {
							IVariableDeclaration declaration = (IVariableDeclaration)this.declarations[i];
							if (declaration.Name == name) {
								return false;
							}
						}
						return true;
					}
				}
			}
		}
		/// <summary>
		/// Removes null entries before the base visitor walks the block. The loop runs backwards so
		/// each RemoveAt leaves the indexes still to be checked unchanged.
		/// </summary>
		private class NullStatementOptimizer : CodeModelRewriter {
			public override IStatement VisitBlockStatement(IBlockStatement value) {
				for (int i = value.Statements.Count - 1; i >= 0; i--) {
					if (value.Statements[i] == null) {
						value.Statements.RemoveAt(i);
					}
				}
				// The base visitor reaches nested blocks, which are cleaned the same way.
				return base.VisitBlockStatement(value);
			}
		}
		/// <summary>
		/// Counts label references once per method, then restructures each block. It drops
		/// unreferenced labels, moves a trailing label into a preceding if or lock when every
		/// reference comes from there, ties labels to try bodies, and merges adjacent labels. The
		/// counts are rebuilt after each merge.
		/// </summary>
		private class LabeledStatementOptimizer : OptimizerPipeline.CodeRewriterBase {
			private OptimizerPipeline.LabelReferenceCounter labelUsage;
			/// <summary>
			/// The counts are rebuilt for each method so that VisitBlockStatement never sees
			/// another method's references.
			/// </summary>
			public override IMethodDeclaration VisitMethodDeclaration(IMethodDeclaration value) {
				this.labelUsage = new OptimizerPipeline.LabelReferenceCounter();
				this.labelUsage.VisitMethodDeclaration(value);
				return base.VisitMethodDeclaration(value);
			}
			public override IStatement VisitBlockStatement(IBlockStatement value) {
				// An unreferenced label is replaced by its inner statement, or removed if it is
				// empty. For example "L1: x = 1;" with no goto L1 becomes "x = 1;".
				for (int i = value.Statements.Count - 1; i >= 0; i--) {
					ILabeledStatement labeled = value.Statements[i] as ILabeledStatement;
					if (labeled != null && this.labelUsage.GetReferenceCount(labeled) == 0) {
						if (labeled.Statement != null) {
							value.Statements[i] = labeled.Statement;
						} else {
							value.Statements.RemoveAt(i);
						}
					}
				}
				// An empty label at the end of the block, right after an if, is moved to the end
				// of Then or Else when every reference to it comes from that branch. Control
				// leaving that branch still reaches it.
				if (value.Statements.Count > 1) {
					ILabeledStatement lastLabel = value.Statements[value.Statements.Count - 1] as ILabeledStatement;
					if (lastLabel != null && lastLabel.Statement == null) {
						IConditionStatement condition = value.Statements[value.Statements.Count - 2] as IConditionStatement;
						if (condition != null) {
							if (this.labelUsage.GetReferenceCount(lastLabel) == CountLabelUses(condition.Then, lastLabel)) {
								condition.Then.Statements.Add(lastLabel);
								value.Statements.RemoveAt(value.Statements.Count - 1);
							}
							if (this.labelUsage.GetReferenceCount(lastLabel) == CountLabelUses(condition.Else, lastLabel)) {
								condition.Else.Statements.Add(lastLabel);
								value.Statements.RemoveAt(value.Statements.Count - 1);
							}
						}
					}
					// When a trailing label holds a statement and every reference comes from the
					// preceding lock body, an empty copy of the label goes to the end of that
					// body. The label's statement stays in the outer block in the label's place.
					if (lastLabel != null && lastLabel.Statement != null) {
						ILockStatement lockStatement = value.Statements[value.Statements.Count - 2] as ILockStatement;
						if (lockStatement != null && this.labelUsage.GetReferenceCount(lastLabel) == CountLabelUses(lockStatement.Body, lastLabel)) {
							lockStatement.Body.Statements.Add(lastLabel);
							value.Statements[value.Statements.Count - 1] = lastLabel.Statement;
							lastLabel.Statement = null;
						}
					}
				}
				// A label that wraps a try, whose references all come from inside the try block,
				// is moved onto the first statement of that block. PrefixLabel refuses if that
				// first statement is already a label, and the label is then left in place.
				for (int i = 0; i < value.Statements.Count; i++) {
					ILabeledStatement labeled = value.Statements[i] as ILabeledStatement;
					if (labeled != null) {
						IStatement statement = labeled.Statement;
						ITryCatchFinallyStatement tryStatement = statement as ITryCatchFinallyStatement;
						if (tryStatement != null && tryStatement.Try.Statements.Count > 0 && this.labelUsage.GetReferenceCount(labeled) == CountLabelUses(tryStatement.Try, labeled) && PrefixLabel(tryStatement.Try, labeled)) {
							value.Statements[i] = statement;
						}
					}
				}
				// The reverse move: a label on the first statement of a try block that nothing
				// inside the block references is lifted outside. For example "try { L: a; }" with
				// gotos to L only from outside becomes "L: try { a; }".
				for (int i = 0; i < value.Statements.Count; i++) {
					ITryCatchFinallyStatement tryStatement = value.Statements[i] as ITryCatchFinallyStatement;
					if (tryStatement != null && tryStatement.Try.Statements.Count > 0) {
						ILabeledStatement firstLabel = tryStatement.Try.Statements[0] as ILabeledStatement;
						if (firstLabel != null) {
							OptimizerPipeline.LabelReferenceCounter counter = new OptimizerPipeline.LabelReferenceCounter();
							counter.VisitStatement(tryStatement.Try);
							if (counter.GetReferenceCount(firstLabel) == 0) {
								tryStatement.Try.Statements[0] = firstLabel.Statement;
								firstLabel.Statement = tryStatement;
								value.Statements[i] = firstLabel;
							}
						}
					}
				}
				// An empty label followed by another label is removed. Every goto in the method
				// that names it is renamed to the second label, the counts are rebuilt, and i--
				// rechecks the same position against its new neighbour. For example "L1: ; L2:
				// x();" with "goto L1" becomes "goto L2".
				for (int i = 0; i < value.Statements.Count - 1; i++) {
					ILabeledStatement current = value.Statements[i] as ILabeledStatement;
					ILabeledStatement next = value.Statements[i + 1] as ILabeledStatement;
					if (current != null && current.Statement == null && next != null) {
						value.Statements.RemoveAt(i);
						IMethodDeclaration method = (IMethodDeclaration)this.GetCurrentMember();
						new OptimizerPipeline.LabeledStatementOptimizer.GotoLabelRenamer(current.Name, next.Name).VisitMethodDeclaration(method);
						this.labelUsage = new OptimizerPipeline.LabelReferenceCounter();
						this.labelUsage.VisitMethodDeclaration(method);
						i--;
					}
				}
				// Nested blocks are visited after this block is restructured, so labels just moved
				// into if, lock or try bodies are processed there.
				return base.VisitBlockStatement(value);
			}
			/// <summary>
			/// Counts references inside a single block. When this equals the method-wide count,
			/// every goto to the label lies within that block.
			/// </summary>
			private static int CountLabelUses(IBlockStatement block, ILabeledStatement label) {
				OptimizerPipeline.LabelReferenceCounter counter = new OptimizerPipeline.LabelReferenceCounter();
				counter.VisitBlockStatement(block);
				return counter.GetReferenceCount(label);
			}
			/// <summary>
			/// Expects a non-empty block. It makes the label wrap the block's first statement and
			/// puts the label in that slot.
			/// </summary>
			private static bool PrefixLabel(IBlockStatement block, ILabeledStatement label) {
				if (block.Statements[0] is ILabeledStatement) {
					return false;
				}
				label.Statement = block.Statements[0];
				block.Statements[0] = label;
				return true;
			}
			/// <summary>
			/// Retargets gotos by name in the visited tree. The labels themselves are not renamed.
			/// </summary>
			private class GotoLabelRenamer : CodeModelRewriter {
				private string fromLabel;
				private string toLabel;
				public GotoLabelRenamer(string fromLabel, string toLabel) {
					this.fromLabel = fromLabel;
					this.toLabel = toLabel;
				}
				public override IStatement VisitGotoStatement(IGotoStatement value) {
					if (value.Name == this.fromLabel) {
						value.Name = this.toLabel;
					}
					return base.VisitGotoStatement(value);
				}
			}
		}
		/// <summary>
		/// Repeats a set of passes over each block until a full round changes nothing. The passes
		/// drop jumps that follow other jumps, send chained gotos straight to their final target,
		/// drop gotos to the very next label, inline labels used once after a jump, and drop a
		/// final jump that cannot be reached. The labelUsage counts are gathered before any block
		/// is rewritten and refreshed only after an inline.
		/// </summary>
		private class GotoStatementOptimizer : OptimizerPipeline.CodeRewriterBase {
			public override IMethodDeclaration VisitMethodDeclaration(IMethodDeclaration value) {
				this.labelUsage.VisitMethodDeclaration(value);
				return base.VisitMethodDeclaration(value);
			}
			public override IStatement VisitBlockStatement(IBlockStatement value) {
				// Labels are searched from the method body, so a goto in any block can find a
				// label anywhere in the method.
				IMethodDeclaration method = (IMethodDeclaration)this.GetCurrentMember();
				IBlockStatement body = (IBlockStatement)method.Body;
				bool changed = true;
				do {
					changed = false;
					// Each round first rewrites nested blocks through the base visitor, so inner
					// changes are in place before this block's patterns are checked.
					value = (IBlockStatement)base.VisitBlockStatement(value);
					// A jump directly after another jump can never run, so "return; break;" loses
					// the break. Labeled statements are kept because a goto can reach them.
					for (int i = value.Statements.Count - 1; i >= 1; i--) {
						if (!(value.Statements[i] is ILabeledStatement) && IsJump(value.Statements[i]) && IsJump(TranslateHelper.GetLabeledTrueStatement(value, i - 1))) {
							value.Statements.RemoveAt(i);
							changed = true;
						}
					}
					// Goto chains are shortened: if "goto L1" targets "L1: goto L2", it becomes
					// "goto L2". The name comparison stops a self loop such as "L: goto L;" from
					// setting changed forever.
					for (int i = 0; i < value.Statements.Count; i++) {
						IGotoStatement gotoStatement = TranslateHelper.GetLabeledTrueStatement(value, i) as IGotoStatement;
						if (gotoStatement != null) {
							ILabeledStatement target = TranslateHelper.FindLabelForGoto(gotoStatement, body);
							if (target != null) {
								IGotoStatement targetGoto = target.Statement as IGotoStatement;
								if (targetGoto != null && gotoStatement.Name != targetGoto.Name) {
									gotoStatement.Name = targetGoto.Name;
									changed = true;
								}
							}
						}
					}
					// A goto whose label is the next statement is dropped, so "goto L; L: x();"
					// becomes "L: x();". The goto is kept if it is the body of a label that is
					// still referenced.
					for (int i = 0; i < value.Statements.Count - 1; i++) {
						ILabeledStatement labeled = value.Statements[i] as ILabeledStatement;
						if (labeled == null || this.labelUsage.GetReferenceCount(labeled) == 0) {
							IGotoStatement gotoStatement = TranslateHelper.GetLabeledTrueStatement(value, i) as IGotoStatement;
							ILabeledStatement nextLabel = value.Statements[i + 1] as ILabeledStatement;
							if (gotoStatement != null && nextLabel != null && gotoStatement.Name == nextLabel.Name) {
								value.Statements.RemoveAt(i);
								changed = true;
							}
						}
					}
					// For two jumps in a row, an unlabeled second jump is unreachable and is
					// removed. A labeled second jump referenced exactly once has its statement
					// inlined at its only goto, and the now-empty label is then removed.
					for (int i = 0; i < value.Statements.Count - 1; i++) {
						if (IsJump(value.Statements[i]) && IsJump(value.Statements[i + 1])) {
							ILabeledStatement nextLabel = value.Statements[i + 1] as ILabeledStatement;
							if (nextLabel != null) {
								if (this.labelUsage.GetReferenceCount(nextLabel) == 1) {
									string labelName = nextLabel.Name;
									new OptimizerPipeline.GotoStatementOptimizer.LabelStatementInliner(nextLabel).VisitMethodDeclaration(method);
									// The label is searched for by name, first at i + 1 and then
									// anywhere in the block, because inlining rewrote the method
									// tree.
									LabeledStatement following = i + 1 < value.Statements.Count ? value.Statements[i + 1] as LabeledStatement : null;
									if (following != null && following.Name == labelName) {
										value.Statements.RemoveAt(i + 1);
									} else {
										for (int j = 0; j < value.Statements.Count; j++) {
											LabeledStatement candidate = value.Statements[j] as LabeledStatement;
											if (candidate != null && candidate.Name == labelName) {
												value.Statements.RemoveAt(j);
												break;
											}
										}
									}
									changed = true;
									this.labelUsage = new OptimizerPipeline.LabelReferenceCounter();
									this.labelUsage.VisitMethodDeclaration(method);
								}
							} else {
								value.Statements.RemoveAt(i + 1);
								changed = true;
							}
						}
					}
					if (value.Statements.Count > 1) {
						IStatement last = value.Statements[value.Statements.Count - 1];
						// A final jump after a statement that cannot fall through is dead. For
						// example "while (true) { x(); } return;", with no break in the loop,
						// drops the return.
						if (!(last is ILabeledStatement) && IsJump(last) && !CanFallThrough(value.Statements[value.Statements.Count - 2])) {
							value.Statements.RemoveAt(value.Statements.Count - 1);
							changed = true;
						}
					}
				} while (changed);
				return value;
			}
			/// <summary>
			/// Looks through one label, so "L: return;" counts as a jump. Return, throw, goto,
			/// continue and break are all jumps.
			/// </summary>
			private static bool IsJump(IStatement statement) {
				ILabeledStatement labeled = statement as ILabeledStatement;
				if (labeled != null) {
					statement = labeled.Statement;
				}
				return statement is IMethodReturnStatement || (statement is IThrowExceptionStatement || (statement is IGotoStatement || (statement is IContinueStatement || statement is IBreakStatement)));
			}
			/// <summary>
			/// Returns true unless the statement is a return, goto or throw, a while (true) loop
			/// without any break found by BreakCounter, or a using whose last body statement cannot
			/// fall through. An empty using body, and every other statement kind, counts as able to
			/// fall through.
			/// </summary>
			private static bool CanFallThrough(IStatement statement) {
				IUsingStatement usingStatement = statement as IUsingStatement;
				if (usingStatement != null && usingStatement.Body.Statements.Count > 0) {
					return CanFallThrough(usingStatement.Body.Statements[usingStatement.Body.Statements.Count - 1]);
				}
				if (statement is IMethodReturnStatement) {
					return false;
				}
				if (statement is IGotoStatement) {
					return false;
				}
				if (statement is IThrowExceptionStatement) {
					return false;
				}
				IWhileStatement whileStatement = statement as IWhileStatement;
				if (whileStatement != null) {
					ILiteralExpression literal = whileStatement.Condition as ILiteralExpression;
					// Only a boolean literal true as the condition is recognised.
					if (literal != null && literal.Value != null && literal.Value is bool && literal.Value.Equals(true)) {
						OptimizerPipeline.BreakCounter breakCounter = new OptimizerPipeline.BreakCounter();
						breakCounter.VisitBlockStatement(whileStatement.Body);
						if (breakCounter.Count == 0) {
							return false;
						}
					}
				}
				return true;
			}
			private OptimizerPipeline.LabelReferenceCounter labelUsage = new OptimizerPipeline.LabelReferenceCounter();
			/// <summary>
			/// Replaces a goto to the label with the label's statement and then clears that
			/// statement. Its caller here uses it only for labels referenced exactly once.
			/// </summary>
			private class LabelStatementInliner : CodeModelRewriter {
				private ILabeledStatement label;
				public LabelStatementInliner(ILabeledStatement label) {
					this.label = label;
				}
				public override IStatement VisitGotoStatement(IGotoStatement value) {
					if (this.label != null && value.Name == this.label.Name) {
						IStatement statement = this.label.Statement;
						this.label.Statement = null;
						return statement;
					}
					return base.VisitGotoStatement(value);
				}
			}
		}
		/// <summary>
		/// Replaces a goto whose label holds a bare "return;" with a new bare return. Otherwise it
		/// may move a return out of the method's final label into the goto's place.
		/// </summary>
		private class GotoReturnStatementOptimizer : OptimizerPipeline.CodeRewriterBase {
			public override IStatement VisitGotoStatement(IGotoStatement value) {
				IMethodDeclaration method = (IMethodDeclaration)this.GetCurrentMember();
				IBlockStatement body = (IBlockStatement)method.Body;
				ILabeledStatement label = TranslateHelper.FindLabelForGoto(value, body);
				if (label != null) {
					IMethodReturnStatement returnStatement = label.Statement as IMethodReturnStatement;
					if (returnStatement != null && returnStatement.Expression == null) {
						MethodReturnStatement emptyReturn = new MethodReturnStatement();
						emptyReturn.IlOffset = -2;
						return emptyReturn;
					}
				}
				// Applies when the body has more than three statements, the goto targets the final
				// label, that label holds a return, the statement before it is a return, and this
				// goto is the label's only reference. Then "return; L: return x;" with one "goto
				// L" turns that goto into "return x;" and leaves L empty.
				if (body.Statements.Count > 3) {
					ILabeledStatement target = TranslateHelper.FindLabelForGoto(value, body);
					ILabeledStatement lastLabel = body.Statements[body.Statements.Count - 1] as ILabeledStatement;
					if (target != null && lastLabel != null && object.ReferenceEquals(target, lastLabel) && TranslateHelper.GetLabeledTrueStatement(body, body.Statements.Count - 2) is IMethodReturnStatement) {
						IMethodReturnStatement lastReturn = lastLabel.Statement as IMethodReturnStatement;
						// CountLabelUsesIn recounts the whole method on every call.
						if (lastReturn != null && this.CountLabelUsesIn(lastLabel, method) == 1) {
							lastLabel.Statement = null;
							return lastReturn;
						}
					}
				}
				return value;
			}
			private int CountLabelUsesIn(ILabeledStatement label, IMethodDeclaration method) {
				OptimizerPipeline.LabelReferenceCounter counter = new OptimizerPipeline.LabelReferenceCounter();
				counter.VisitMethodDeclaration(method);
				return counter.GetReferenceCount(label);
			}
		}
		/// <summary>
		/// For each label or goto at index 1 or above, looks at the statement before it. If that is
		/// a try, if, using, fixed or lock, gotos to the same name at the ends of its inner blocks
		/// are removed. Control leaving those blocks reaches the same target anyway.
		/// </summary>
		private class GotoBranchStatementOptimizer : CodeModelRewriter {
			public override IStatement VisitBlockStatement(IBlockStatement value) {
				for (int i = value.Statements.Count - 1; i >= 1; i--) {
					string name = null;
					ILabeledStatement labeled = value.Statements[i] as ILabeledStatement;
					if (labeled != null) {
						name = labeled.Name;
					}
					if (name == null) {
						IGotoStatement gotoStatement = value.Statements[i] as IGotoStatement;
						if (gotoStatement != null) {
							name = gotoStatement.Name;
						}
					}
					// Each statement kind is tested separately against the same previous
					// statement.
					if (name != null) {
						ITryCatchFinallyStatement tryStatement = TranslateHelper.GetLabeledTrueStatement(value, i - 1) as ITryCatchFinallyStatement;
						if (tryStatement != null) {
							this.RemoveTrailingGoto(tryStatement.Try, name);
							this.RemoveTrailingGoto(tryStatement.Finally, name);
							this.RemoveTrailingGoto(tryStatement.Fault, name);
							foreach (ICatchClause catchClause in tryStatement.CatchClauses) {
								this.RemoveTrailingGoto(catchClause.Body, name);
							}
						}
						{
							IConditionStatement condition = TranslateHelper.GetLabeledTrueStatement(value, i - 1) as IConditionStatement;
							if (condition != null) {
								this.RemoveTrailingGoto(condition.Then, name);
								this.RemoveTrailingGoto(condition.Else, name);
							}
							{
								IUsingStatement usingStatement = TranslateHelper.GetLabeledTrueStatement(value, i - 1) as IUsingStatement;
								if (usingStatement != null) {
									this.RemoveTrailingGoto(usingStatement.Body, name);
								}
								{
									IFixedStatement fixedStatement = TranslateHelper.GetLabeledTrueStatement(value, i - 1) as IFixedStatement;
									if (fixedStatement != null) {
										this.RemoveTrailingGoto(fixedStatement.Body, name);
									}
									{
										ILockStatement lockStatement = TranslateHelper.GetLabeledTrueStatement(value, i - 1) as ILockStatement;
										if (lockStatement != null) {
											this.RemoveTrailingGoto(lockStatement.Body, name);
										}
									}
								}
							}
						}
					}
				}
				return base.VisitBlockStatement(value);
			}
			/// <summary>
			/// If the block ends with a goto to the name, that goto is removed and the method
			/// returns. Otherwise it recurses into the last statement's inner blocks. It then scans
			/// backwards for an if with no else whose Then ends with that goto. For example "if (c)
			/// { a; goto L; } b; d;" becomes "if (c) { a; } else { b; d; }".
			/// </summary>
			private void RemoveTrailingGoto(IBlockStatement block, string name) {
				if (block.Statements.Count > 0) {
					IStatement last = block.Statements[block.Statements.Count - 1];
					IGotoStatement gotoStatement = last as IGotoStatement;
					if (gotoStatement != null && gotoStatement.Name == name) {
						block.Statements.RemoveAt(block.Statements.Count - 1);
						return;
					}
					IConditionStatement condition = last as IConditionStatement;
					if (condition != null) {
						this.RemoveTrailingGoto(condition.Then, name);
						this.RemoveTrailingGoto(condition.Else, name);
					}
					IUsingStatement usingStatement = last as IUsingStatement;
					if (usingStatement != null) {
						this.RemoveTrailingGoto(usingStatement.Body, name);
					}
					ILockStatement lockStatement = last as ILockStatement;
					if (lockStatement != null) {
						this.RemoveTrailingGoto(lockStatement.Body, name);
					}
					IFixedStatement fixedStatement = last as IFixedStatement;
					if (fixedStatement != null) {
						this.RemoveTrailingGoto(fixedStatement.Body, name);
					}
					ITryCatchFinallyStatement tryStatement = last as ITryCatchFinallyStatement;
					if (tryStatement != null) {
						this.RemoveTrailingGoto(tryStatement.Try, name);
						this.RemoveTrailingGoto(tryStatement.Finally, name);
						this.RemoveTrailingGoto(tryStatement.Fault, name);
						foreach (ICatchClause catchClause in tryStatement.CatchClauses) {
							this.RemoveTrailingGoto(catchClause.Body, name);
						}
					}
					for (int i = block.Statements.Count - 1; i >= 0; i--) {
						IConditionStatement branch = TranslateHelper.GetLabeledTrueStatement(block, i) as IConditionStatement;
						if (branch != null && branch.Then.Statements.Count > 0 && branch.Else.Statements.Count == 0) {
							IGotoStatement jump = branch.Then.Statements[branch.Then.Statements.Count - 1] as IGotoStatement;
							if (jump != null && jump.Name == name) {
								branch.Then.Statements.Remove(jump);
								for (int j = block.Statements.Count - 1; j > i; j--) {
									// Inserting at index 0 while j walks from the end keeps the
									// moved statements in their original order.
									branch.Else.Statements.Insert(0, block.Statements[j]);
									block.Statements.RemoveAt(j);
								}
								return;
							}
						}
						// The scan stops at a label, because a goto can enter there and the
						// statements after it must stay outside any else.
						if (block.Statements[i] is ILabeledStatement) {
							return;
						}
					}
				}
			}
		}
	}
}
