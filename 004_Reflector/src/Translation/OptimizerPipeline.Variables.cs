/*
 * Rewrites method bodies in the code model so that boolean conditionals and local variables read
 * more naturally, with one nested rewriter per concern. ConditionExpressionOptimizer folds boolean
 * ternaries into && and || and adds casts so that both branches fit the expected type. The other
 * rewriters remove literal-only variables, unused declarations and throwaway copies, merge a
 * declaration with its first assignment, move declarations into the nested block that holds every
 * use, and choose readable names. Most decisions rest on VariableUsageCounter reference counts,
 * taken over the whole method or over one statement. VariableNameOptimizer keeps a stack of taken
 * names, and each push must be matched by a pop in step with the tree walk.
 */
using System;
using System.Collections;
using Reflector.Cloning;
using Reflector.CodeModel;
using Reflector.CodeModel.Memory;

namespace Reflector.Translation {
	internal partial class OptimizerPipeline : CodeModelRewriter {
		private partial class ConditionExpressionOptimizer : OptimizerPipeline.BaseConditionSimplifier {
			/// <summary>
			/// Handles ternaries whose Then is a bool literal and whose Else is typed
			/// System.Boolean: `c ? false : e` becomes `!c &amp;&amp; e`, `c ? true : false`
			/// becomes just `c`, and `c ? true : e` becomes `c || e`. Each new binary is visited
			/// again, so a nested pattern folds in the same pass.
			/// </summary>
			public override IExpression VisitConditionExpression(IConditionExpression expression) {
				ILiteralExpression thenLiteral = expression.Then as ILiteralExpression;
				if ((thenLiteral != null) && (thenLiteral.Value is bool) && (TranslateHelper.IsType(TranslateHelper.GetExpressionType(expression.Else, GetContainingType()), "System", "Boolean"))) {
					IBinaryExpression binary = new BinaryExpression();
					binary.Right = expression.Else;
					binary.IlOffset = expression.IlOffset;
					if (thenLiteral.Value.Equals(false)) {
						IExpression negated = TranslateHelper.GetNegatedCondition(expression.Condition);
						// A null result means the condition has no negated form; the expression
						// then fails the true check below and goes on to the cast step.
						if (negated != null) {
							binary.Operator = BinaryOperator.BooleanAnd;
							binary.Left = negated;
							return this.VisitBinaryExpression(binary);
						}
					}
					if (thenLiteral.Value.Equals(true)) {
						ILiteralExpression elseLiteral = expression.Else as ILiteralExpression;
						if ((elseLiteral != null) && (elseLiteral.Value is bool) && (elseLiteral.Value.Equals(false))) {
							return expression.Condition;
						}
						binary.Operator = BinaryOperator.BooleanOr;
						binary.Left = expression.Condition;
						return this.VisitBinaryExpression(binary);
					}
				}
				// When an expected type is known, it is unwrapped from a reference type to its
				// element type. Each branch's type is resolved with that type passed to
				// ResolveTypeOrDefault.
				IType targetType = this.TargetType;
				if (targetType != null) {
					IReferenceType referenceType = targetType as IReferenceType;
					if (referenceType != null) {
						targetType = referenceType.ElementType;
					}
					IType thenType = ResolveTypeOrDefault(expression.Then, GetContainingType(), targetType);
					IType elseType = ResolveTypeOrDefault(expression.Else, GetContainingType(), targetType);
					// Neither branch converts to the other, for example an int branch and a string
					// branch, so both are cast to the target type.
					if ((!TranslateHelper.IsAssignableTo(thenType, elseType)) && (!TranslateHelper.IsAssignableTo(elseType, thenType))) {
						expression.Then = TranslateHelper.CreateCastExp(targetType, expression.Then);
						expression.Else = TranslateHelper.CreateCastExp(targetType, expression.Else);
					} else {
						// The branches are compatible, so only a branch that does not convert to
						// the target type gets a cast.
						if (!TranslateHelper.IsAssignableTo(targetType, thenType)) {
							expression.Then = TranslateHelper.CreateCastExp(targetType, expression.Then);
						}
						if (!TranslateHelper.IsAssignableTo(targetType, elseType)) {
							expression.Else = TranslateHelper.CreateCastExp(targetType, expression.Else);
						}
					}
				}
				return base.VisitConditionExpression(expression);
			}
			
			public override IExpression VisitBinaryExpression(IBinaryExpression expression) {
				// Folds `(c ? a : b) != b` to `c` when a, b and the right side are int literals.
				// Trace: `(c ? 1 : 0) != 0` has right value 0 equal to the else value 0, so the
				// visited `c` is returned.
				if (expression.Operator == BinaryOperator.ValueInequality) {
					IConditionExpression condition = expression.Left as IConditionExpression;
					ILiteralExpression right = expression.Right as ILiteralExpression;
					if ((condition != null) && (right != null) && (right.Value is int)) {
						ILiteralExpression thenLiteral = condition.Then as ILiteralExpression;
						ILiteralExpression elseLiteral = condition.Else as ILiteralExpression;
						if ((thenLiteral != null) && (elseLiteral != null) && (thenLiteral.Value is int) && (elseLiteral.Value is int)) {
							int value = (int)right.Value;
							if (value == (int)elseLiteral.Value) {
								return this.VisitExpression(condition.Condition);
							}
						}
					}
				}
				return base.VisitBinaryExpression(expression);
			}
		}

		/// <summary>
		/// Turns `x = null;` statements that follow a block's leading declarations into
		/// initializers on those declarations, for example `string s; s = null;` into `string s =
		/// null;`.
		/// </summary>
		private class VariableAssignInitializerOptimizer : CodeModelRewriter {
			public override IStatement VisitBlockStatement(IBlockStatement block) {
				// Counts the run of declaration statements at the top of the block; the scan for
				// null assignments starts right after it.
				int declarationCount = 0;
				for (int i = 0; i < block.Statements.Count; i++) {
					IExpressionStatement statement = block.Statements[i] as IExpressionStatement;
					if ((statement == null) || (!(statement.Expression is IVariableDeclarationExpression))) {
						break;
					}
					declarationCount++;
				}
				// The decrement and increment cancel, so index stays at declarationCount. Each
				// removal shifts the next statement into that slot, and the loop ends at the first
				// statement that cannot be folded, or at the end of the block.
				for (int index = declarationCount; index < block.Statements.Count; index--, index++) {
					IAssignExpression assign = TranslateHelper.GetAssignExp(block.Statements[index]);
					if (assign == null) {
						return block;
					}
					IVariableReferenceExpression target = assign.Target as IVariableReferenceExpression;
					ILiteralExpression literal = assign.Expression as ILiteralExpression;
					// Only a null literal assigned to a variable whose declaration statement sits
					// in this same block is folded; anything else ends the whole scan.
					if ((target == null) || (literal == null) || (literal.Value != null) || !this.TryRemoveLiteralInit(block, target, literal)) {
						return block;
					}
					block.Statements.RemoveAt(index);
				}
				return block;
			}
			
			/// <summary>
			/// Finds the declaration statement of the resolved variable in the block and replaces
			/// its expression with `declaration = literal`, tagged with IlOffset -2. Returns false
			/// if the variable does not resolve or has no declaration statement in this block.
			/// </summary>
			private bool TryRemoveLiteralInit(IBlockStatement block, IVariableReferenceExpression reference, ILiteralExpression literal) {
				IVariableDeclaration variable = reference.Variable.Resolve();
				if (variable != null) {
					for (int i = 0; i < block.Statements.Count; i++) {
						IExpressionStatement statement = block.Statements[i] as IExpressionStatement;
						if (statement != null) {
							IVariableDeclarationExpression declaration = statement.Expression as IVariableDeclarationExpression;
							if ((declaration != null) && (declaration.Variable == variable)) {
								IAssignExpression assign = new AssignExpression();
								assign.Target = declaration;
								assign.Expression = literal;
								assign.IlOffset = -2;
								statement.Expression = assign;
								return true;
							}
						}
					}
				}
				return false;
			}
		}

		/// <summary>
		/// Deletes assignments of literals to primitive or string locals that are never read. Pass
		/// 0 collects candidates in trackedVariables, and pass 1 removes their literal assignments.
		/// </summary>
		private class RemoveVariableOptimizer : OptimizerPipeline.CodeRewriterBase {
			public override IMethodDeclaration VisitMethodDeclaration(IMethodDeclaration method) {
				// Order matters: pass 1 only removes statements for variables that survived the
				// whole of pass 0.
				this.currentPass = 0;
				method = base.VisitMethodDeclaration(method);
				this.currentPass = 1;
				method = base.VisitMethodDeclaration(method);
				return method;
			}

			public override IStatement VisitBlockStatement(IBlockStatement block) {
				for (int i = 0; i < block.Statements.Count; i++) {
					// Works on the statement given by GetLabeledTrueStatement for index i, so a
					// labeled assignment is examined as well.
					IExpressionStatement statement = TranslateHelper.GetLabeledTrueStatement(block, i) as IExpressionStatement;
					if (statement != null) {
						IAssignExpression assign = statement.Expression as IAssignExpression;
						if (assign != null) {
							IVariableReferenceExpression target = assign.Target as IVariableReferenceExpression;
							if (target != null) {
								IVariableDeclaration variable = target.Variable.Resolve();
								if ((variable != null) && (TranslateHelper.IsPrimitiveOrString(variable.VariableType))) {
									// A variable that ever receives a non-literal value leaves the
									// candidate set, so its literal assignments are kept.
									if (!(assign.Expression is ILiteralExpression)) {
										if ((this.currentPass == 0) && (this.trackedVariables.Contains(variable))) {
											this.trackedVariables.Remove(variable);
										}
									} else {
										// In pass 0 the literal assignment is skipped without
										// being visited, so its own target is not counted as a
										// read. In pass 1 it is removed only if the variable is
										// still tracked.
										if ((this.currentPass != 1) || (!this.trackedVariables.Contains(variable))) {
											continue;
										}
										// For a labeled assignment only the inner statement is
										// cleared, so the label stays in the block.
										ILabeledStatement labeled = block.Statements[i] as ILabeledStatement;
										if (labeled != null) {
											labeled.Statement = null;
											continue;
										}
										block.Statements.RemoveAt(i);
										continue;
									}
								}
							}
						}
					}
					// Every statement not skipped above is visited, and any variable reference
					// found inside it untracks that variable.
					block.Statements[i] = this.VisitStatement(block.Statements[i]);
				}
				return block;
			}
			
			/// <summary>
			/// Only pass 0 adds declarations; pass 1 can only shrink the set.
			/// </summary>
			public override IVariableDeclaration VisitVariableDeclaration(IVariableDeclaration variable) {
				if (this.currentPass == 0) {
					this.trackedVariables.Add(variable);
				}
				return base.VisitVariableDeclaration(variable);
			}
			
			/// <summary>
			/// Any resolved reference reached by the visitor, in either pass, counts as a use and
			/// drops the variable from the candidates.
			/// </summary>
			public override IVariableReference VisitVariableReference(IVariableReference reference) {
				IVariableDeclaration variable = reference.Resolve();
				if ((variable != null) && (this.trackedVariables.Contains(variable))) {
					this.trackedVariables.Remove(variable);
				}
				return base.VisitVariableReference(reference);
			}

			private int currentPass;

			private ArrayList trackedVariables = new ArrayList();
		}

		private class VariableInitializerOptimizer : OptimizerPipeline.CodeRewriterBase {
			/// <summary>
			/// Builds a usage counter over the current method on the first call and reuses it for
			/// every later call.
			/// </summary>
			private int CountVariableUses(IVariableDeclaration variable) {
				if (this.variableCounter == null) {
					IMethodDeclaration method = (IMethodDeclaration)this.GetCurrentMember();
					this.variableCounter = new OptimizerPipeline.VariableUsageCounter();
					this.variableCounter.VisitMethodDeclaration(method);
				}
				return this.variableCounter.GetReferenceCount(variable);
			}
			
			/// <summary>
			/// Counts uses inside one statement with a fresh counter, so the result reflects the
			/// tree as it is now.
			/// </summary>
			private int CountVariableUsesIn(IVariableDeclaration variable, IStatement statement) {
				OptimizerPipeline.VariableUsageCounter counter = new OptimizerPipeline.VariableUsageCounter();
				counter.VisitStatement(statement);
				return counter.GetReferenceCount(variable);
			}
			
			public override IMethodDeclaration VisitMethodDeclaration(IMethodDeclaration method) {
				return base.VisitMethodDeclaration(method);
			}
			
			public override IStatement VisitBlockStatement(IBlockStatement block) {
				IMethodDeclaration method = (IMethodDeclaration)this.GetCurrentMember();
				// Walks declarations from last to first, so removing the statement at
				// declarationIndex leaves earlier indices unchanged for the rest of the walk.
				for (int declarationIndex = block.Statements.Count - 1; declarationIndex >= 0; declarationIndex--) {
					IExpressionStatement declarationStatement = block.Statements[declarationIndex] as IExpressionStatement;
					if (declarationStatement != null) {
						IVariableDeclarationExpression declaration = declarationStatement.Expression as IVariableDeclarationExpression;
						if (declaration != null) {
							// Scans forward from the declaration for the first assignment of the
							// variable, or the first statement that uses it.
							for (int index = declarationIndex; index < block.Statements.Count; index++) {
								IAssignExpression assign = TranslateHelper.GetAssignExp(block.Statements[index]);
								if (assign == null) {
									IForStatement forStatement = TranslateHelper.GetLabeledTrueStatement(block, index) as IForStatement;
									// A for loop that holds every use of the variable lends its
									// initializer assignment, which is then handled like a plain
									// assignment below.
									if ((forStatement != null) && (this.CountVariableUses(declaration.Variable) == this.CountVariableUsesIn(declaration.Variable, forStatement))) {
										IAssignExpression initializer = TranslateHelper.GetAssignExp(forStatement.Initializer);
										if ((initializer != null) && (initializer.Target is IVariableReferenceExpression)) {
											assign = initializer;
										}
									}
									IUsingStatement usingStatement = TranslateHelper.GetLabeledTrueStatement(block, index) as IUsingStatement;
									if (usingStatement != null) {
										IAssignExpression usingAssign = usingStatement.Expression as IAssignExpression;
										if ((usingAssign != null) && (usingAssign.Target.Equals(declaration))) {
											int usesInUsing = this.CountVariableUsesIn(declaration.Variable, usingStatement);
											// Every use is inside the using statement, so the
											// using assignment takes the declaration as its
											// target, giving `using (T x = ...)`, and the
											// standalone declaration is removed.
											if (this.CountVariableUses(declaration.Variable) == usesInUsing) {
												usingAssign.Target = declaration;
												block.Statements.RemoveAt(declarationIndex);
												continue;
											}
											// With exactly one use inside the using, a nested `y =
											// x = ...` assignment is shortened to its inner part.
											// The declaration is removed only if the block no
											// longer mentions the variable.
											if (usesInUsing == 1) {
												IAssignExpression innerAssign = usingAssign.Expression as IAssignExpression;
												if ((innerAssign != null) && (innerAssign.Target is IVariableReferenceExpression)) {
													usingStatement.Expression = innerAssign;
													if (this.CountVariableUsesIn(declaration.Variable, block) == 0) {
														block.Statements.RemoveAt(declarationIndex);
														continue;
													}
												}
											}
										}
									}
								}
								if (assign != null) {
									OptimizerPipeline.VariableUsageCounter valueCounter = new OptimizerPipeline.VariableUsageCounter();
									valueCounter.VisitExpression(assign.Expression);
									// The assigned value reads the variable itself, for example `x
									// = x + 1`, so it cannot become the initializer and the scan
									// stops.
									if (valueCounter.GetReferenceCount(declaration.Variable) != 0) {
										break;
									}
									IVariableReferenceExpression target = assign.Target as IVariableReferenceExpression;
									// Folds the first assignment into the declaration: `int n; ...
									// n = list.Count;` becomes `int n = list.Count;` placed where
									// the assignment was, keeping the reference's start IlOffset.
									if ((target != null) && (target.Equals(declaration))) {
										assign.IlOffset = target.StartIlOffset;
										assign.Target = declaration;
										block.Statements.RemoveAt(declarationIndex);
										break;
									}
								}
								// The first statement that references the variable decides the
								// outcome. The code tries to move the declaration into one of its
								// nested blocks, then ends the scan.
								IStatement statement = TranslateHelper.GetLabeledTrueStatement(block, index);
								if (statement != null) {
									OptimizerPipeline.VariableUsageCounter statementCounter = new OptimizerPipeline.VariableUsageCounter();
									statementCounter.VisitStatement(statement);
									if (statementCounter.GetReferenceCount(declaration.Variable) != 0) {
										IConditionStatement conditionStatement = statement as IConditionStatement;
										// The Then block is tried before the Else block; only one
										// of them can receive the declaration.
										if ((conditionStatement != null) && ((this.MoveDeclarationInto(conditionStatement.Then, block, declarationIndex)) || (this.MoveDeclarationInto(conditionStatement.Else, block, declarationIndex)))) {
											break;
										}
										IForStatement forBody = statement as IForStatement;
										if ((forBody != null) && (this.MoveDeclarationInto(forBody.Body, block, declarationIndex))) {
											break;
										}
										IForEachStatement forEachStatement = statement as IForEachStatement;
										if ((forEachStatement != null) && (this.MoveDeclarationInto(forEachStatement.Body, block, declarationIndex))) {
											break;
										}
										IWhileStatement whileStatement = statement as IWhileStatement;
										if ((whileStatement != null) && (this.MoveDeclarationInto(whileStatement.Body, block, declarationIndex))) {
											break;
										}
										IDoStatement doStatement = statement as IDoStatement;
										if ((doStatement != null) && (this.MoveDeclarationInto(doStatement.Body, block, declarationIndex))) {
											break;
										}
										ILockStatement lockStatement = statement as ILockStatement;
										if ((lockStatement != null) && (this.MoveDeclarationInto(lockStatement.Body, block, declarationIndex))) {
											break;
										}
										IUsingStatement usingBody = statement as IUsingStatement;
										if ((usingBody != null) && (this.MoveDeclarationInto(usingBody.Body, block, declarationIndex))) {
											break;
										}
										IFixedStatement fixedStatement = statement as IFixedStatement;
										if ((fixedStatement != null) && (this.MoveDeclarationInto(fixedStatement.Body, block, declarationIndex))) {
											break;
										}
										// Each case body is tried in turn. Afterwards control
										// reaches the try check below, which ends the scan for any
										// statement that is not a try statement.
										ISwitchStatement switchStatement = statement as ISwitchStatement;
										if (switchStatement != null) {
											foreach (ISwitchCase switchCase in switchStatement.Cases) {
												if (this.MoveDeclarationInto(switchCase.Body, block, declarationIndex)) {
													break;
												}
											}
										}
										{
											ITryCatchFinallyStatement tryStatement = statement as ITryCatchFinallyStatement;
											// Try, Finally and Fault are tried before any catch
											// clause. Every path out of this block breaks, so the
											// forward scan always stops at the first referencing
											// statement.
											if ((tryStatement == null) || (this.MoveDeclarationInto(tryStatement.Try, block, declarationIndex)) || (this.MoveDeclarationInto(tryStatement.Finally, block, declarationIndex)) || (this.MoveDeclarationInto(tryStatement.Fault, block, declarationIndex))) {
												break;
											}
											foreach (ICatchClause catchClause in tryStatement.CatchClauses) {
												if (this.MoveDeclarationInto(catchClause.Body, block, declarationIndex)) {
													break;
												}
											}
											break;
										}
									}
								}
							}
						}
					}
				}
				{
					// Second phase: collapses `T a = v; target = a;` into `target = v;`. This
					// needs the usage counter to report one reference to a, and
					// IsAssignmentMovable to return false.
					for (int i = 0; i < block.Statements.Count - 1; i++) {
						IAssignExpression first = TranslateHelper.GetAssignExp(block.Statements[i]);
						IAssignExpression second = TranslateHelper.GetAssignExp(block.Statements[i + 1]);
						if ((first != null) && (second != null)) {
							IVariableDeclarationExpression firstTarget = first.Target as IVariableDeclarationExpression;
							if (firstTarget != null) {
								OptimizerPipeline.VariableUsageCounter methodCounter = new OptimizerPipeline.VariableUsageCounter();
								methodCounter.VisitMethodDeclaration(method);
								// The method-wide counter is rebuilt for each pair, so it sees the
								// removals already made in this loop.
								if ((firstTarget.Equals(second.Expression)) && (methodCounter.GetReferenceCount(firstTarget.Variable) == 1) && (!this.IsAssignmentMovable(first, second))) {
									second.Expression = first.Expression;
									block.Statements.RemoveAt(i);
								}
							}
						}
					}
					return base.VisitBlockStatement(block);
				}
			}
			
			/// <summary>
			/// Returns false only when the first value is a literal, an array creation or a field
			/// reference and both targets resolve to equal types. For example, `int[] a = new
			/// int[3]; b = a;` with b also int[] gives false, which allows the merge.
			/// </summary>
			private bool IsAssignmentMovable(IAssignExpression first, IAssignExpression second) {
				if (first.Expression is ILiteralExpression) {
					IType firstType = TranslateHelper.GetExpressionType(first.Target, this.GetContainingType());
					IType secondType = TranslateHelper.GetExpressionType(second.Target, this.GetContainingType());
					if (firstType.Equals(secondType)) {
						return false;
					}
				}
				if (first.Expression is IArrayCreateExpression) {
					IType firstType = TranslateHelper.GetExpressionType(first.Target, this.GetContainingType());
					IType secondType = TranslateHelper.GetExpressionType(second.Target, this.GetContainingType());
					if (firstType.Equals(secondType)) {
						return false;
					}
				}
				if (first.Expression is IFieldReferenceExpression) {
					IType firstType = TranslateHelper.GetExpressionType(first.Target, this.GetContainingType());
					IType secondType = TranslateHelper.GetExpressionType(second.Target, this.GetContainingType());
					if (firstType.Equals(secondType)) {
						return false;
					}
				}
				return true;
			}
			
			/// <summary>
			/// Moves the declaration at source[index] to the start of target when target holds
			/// every use counted for the variable in the method. Variables introduced through an
			/// anonymous method are never moved.
			/// </summary>
			private bool MoveDeclarationInto(IBlockStatement target, IBlockStatement source, int index) {
				IExpressionStatement statement = source.Statements[index] as IExpressionStatement;
				if (statement != null) {
					IVariableDeclarationExpression declaration = statement.Expression as IVariableDeclarationExpression;
					if (declaration != null) {
						if (declaration.Variable.IntroducedViaAnonymousMethod) {
							return false;
						}
						OptimizerPipeline.VariableUsageCounter counter = new OptimizerPipeline.VariableUsageCounter();
						counter.VisitStatement(target);
						int totalUses = this.CountVariableUses(declaration.Variable);
						int targetUses = counter.GetReferenceCount(declaration.Variable);
						if (totalUses == targetUses) {
							source.Statements.RemoveAt(index);
							// Inserting at position 0 puts the declaration ahead of every use
							// inside the target block.
							target.Statements.Insert(0, statement);
							return true;
						}
					}
				}
				return false;
			}

			/// <summary>
			/// Cached method-wide counter, created by CountVariableUses.
			/// </summary>
			private OptimizerPipeline.VariableUsageCounter variableCounter;
		}

		/// <summary>
		/// Deletes declarations that are never referenced, and declarations initialized from
		/// trivial values or from `this`.
		/// </summary>
		private class VariableDeclarationOptimizer : CodeModelRewriter {
			public override IMethodDeclaration VisitMethodDeclaration(IMethodDeclaration method) {
				this.declaringType = method.DeclaringType;
				// Reference counts are taken once for the whole method before any removal, and
				// they are not recounted during the block visits.
				this.usageCounter.VisitMethodDeclaration(method);
				return base.VisitMethodDeclaration(method);
			}
			
			public override IStatement VisitBlockStatement(IBlockStatement block) {
				// Iterates backwards so that RemoveAt(i) does not shift statements that have not
				// yet been examined.
				for (int i = block.Statements.Count - 1; i >= 0; i--) {
					IExpressionStatement statement = block.Statements[i] as IExpressionStatement;
					if (statement != null) {
						IVariableDeclarationExpression declaration = statement.Expression as IVariableDeclarationExpression;
						if (declaration != null) {
							if (this.usageCounter.GetReferenceCount(declaration.Variable) == 0) {
								block.Statements.RemoveAt(i);
							}
						} else {
							IAssignExpression assign = statement.Expression as IAssignExpression;
							if (assign != null) {
								declaration = assign.Target as IVariableDeclarationExpression;
								if (declaration != null) {
									ICastExpression cast = assign.Expression as ICastExpression;
									// A local set to `this` cast to a type whose generic type is
									// the declaring type is removed whatever its reference count.
									if ((cast != null) && (cast.Expression is IThisReferenceExpression)) {
										ITypeReference castType = cast.TargetType as ITypeReference;
										if ((castType != null) && (castType.GenericType != null) && (castType.GenericType.Equals(this.declaringType))) {
											block.Statements.RemoveAt(i);
										}
									}
									// A local initialized with a trivial value or with `this` is
									// removed only when it has no references.
									if ((this.IsTrivialExpression(assign.Expression)) || (assign.Expression is IThisReferenceExpression)) {
										if (this.usageCounter.GetReferenceCount(declaration.Variable) == 0) {
											block.Statements.RemoveAt(i);
										}
									}
								}
							}
						}
					}
				}
				return base.VisitBlockStatement(block);
			}
			
			/// <summary>
			/// Trivial means a constant or static field as judged by TranslateHelper,
			/// `String.Empty`, or `IntPtr.Zero` / `UIntPtr.Zero`.
			/// </summary>
			private bool IsTrivialExpression(IExpression expression) {
				if (TranslateHelper.IsConstantOrStaticField(expression)) {
					return true;
				}
				IFieldReferenceExpression fieldReference = expression as IFieldReferenceExpression;
				if (fieldReference != null) {
					IFieldReference field = fieldReference.Field;
					if ((field.Name == "Empty") && (TranslateHelper.IsType(field.DeclaringType, "System", "String"))) {
						return true;
					}
					if (field.Name == "Zero") {
						if ((TranslateHelper.IsType(field.DeclaringType, "System", "IntPtr")) || (TranslateHelper.IsType(field.DeclaringType, "System", "UIntPtr"))) {
							return true;
						}
					}
				}
				return false;
			}

			private OptimizerPipeline.VariableUsageCounter usageCounter = new OptimizerPipeline.VariableUsageCounter();

			private IType declaringType;
		}

		private partial class VariableNameOptimizer : OptimizerPipeline.CodeRewriterBase {
			/// <summary>
			/// Scopes stack from bottom to top: the reserved words, then the method's parameter
			/// names, then one scope per nested block. The two pops restore the registry for the
			/// next method.
			/// </summary>
			public override IMethodDeclaration VisitMethodDeclaration(IMethodDeclaration method) {
				this.originalNames = new OptimizerPipeline.VariableNameOptimizer.NameMap();
				this.originalNames.VisitMethodDeclaration(method);
				this.identifierRegistry.PushScope(OptimizerPipeline.VariableNameOptimizer.reservedWords);
				this.identifierRegistry.PushScope(GetParameterNames(method));
				method = base.VisitMethodDeclaration(method);
				this.identifierRegistry.PopScope();
				this.identifierRegistry.PopScope();
				return method;
			}
			
			/// <summary>
			/// During loop and assignment renaming the block's collected declarations are in scope,
			/// so a new name cannot clash with them. That scope is then replaced by the
			/// BlockScopeCollector names while child statements are visited.
			/// </summary>
			public override IStatement VisitBlockStatement(IBlockStatement block) {
				OptimizerPipeline.VariableNameOptimizer.DeclarationCollector declarations = new OptimizerPipeline.VariableNameOptimizer.DeclarationCollector();
				declarations.VisitBlockStatement(block);
				this.identifierRegistry.PushScope(declarations.ToArray());
				this.RenameLoopVariables(block);
				this.identifierRegistry.PopScope();
				OptimizerPipeline.VariableNameOptimizer.BlockScopeCollector scope = new OptimizerPipeline.VariableNameOptimizer.BlockScopeCollector();
				scope.VisitBlockStatement(block);
				this.identifierRegistry.PushScope(scope.ToArray());
				IStatement result = base.VisitBlockStatement(block);
				this.identifierRegistry.PopScope();
				return result;
			}
			
			/// <summary>
			/// An anonymous method's parameters are taken names while its body is visited, and are
			/// released afterwards.
			/// </summary>
			public override IExpression VisitAnonymousMethodExpression(IAnonymousMethodExpression expression) {
				this.identifierRegistry.PushScope(GetParameterNames(expression.CapturedMethodDeclaration));
				IExpression result = base.VisitAnonymousMethodExpression(expression);
				this.identifierRegistry.PopScope();
				return result;
			}
			
			/// <summary>
			/// For loops are renamed before expression statements; both results are written back
			/// into the same slot.
			/// </summary>
			private void RenameLoopVariables(IBlockStatement block) {
				for (int i = 0; i < block.Statements.Count; i++) {
					IForStatement forStatement = block.Statements[i] as IForStatement;
					if (forStatement != null) {
						block.Statements[i] = this.RenameForVariable(forStatement);
					}
					IExpressionStatement expressionStatement = block.Statements[i] as IExpressionStatement;
					if (expressionStatement != null) {
						block.Statements[i] = this.RenameAssignedVariable(expressionStatement);
					}
				}
			}
			
			/// <summary>
			/// Renames a numeric for-loop variable declared in the initializer to the first free
			/// name of i, j, k, m, n. If all five are taken, the name is unchanged. Symbol
			/// variables and variables that were already renamed are skipped.
			/// </summary>
			private IStatement RenameForVariable(IForStatement statement) {
				IExpressionStatement initializer = statement.Initializer as IExpressionStatement;
				if (initializer != null) {
					IAssignExpression assign = initializer.Expression as IAssignExpression;
					if (assign == null) {
						return statement;
					}
					IVariableDeclarationExpression declaration = assign.Target as IVariableDeclarationExpression;
					if (declaration == null) {
						return statement;
					}
					IVariableDeclaration variable = declaration.Variable;
					if ((variable == null) || (variable.Symbol) || (this.renamedVariables.Contains(variable)) || (!TranslateHelper.IsNumericType(variable.VariableType))) {
						return statement;
					}
					string[] candidates = new string[] {
						"i",
						"j",
						"k",
						"m",
						"n"
					};
					string[] names = candidates;
					for (int i = 0; i < names.Length; i++) {
						string name = names[i];
						if (this.identifierRegistry.IsUniqueName(name)) {
							variable.Name = name;
							this.renamedVariables.Add(variable);
							return statement;
						}
					}
				}
				return statement;
			}

			/// <summary>
			/// For `T x = expr`, uses a name derived from expr, falling back to the name kept in
			/// originalNames; a candidate is used only if the registry reports it unique. For a
			/// plain `x = expr`, only the derived name is tried. renamedVariables makes the first
			/// rename of a variable final.
			/// </summary>
			public IStatement RenameAssignedVariable(IExpressionStatement statement) {
				IAssignExpression assign = statement.Expression as IAssignExpression;
				if (assign != null) {
					IVariableDeclarationExpression declaration = assign.Target as IVariableDeclarationExpression;
					if (declaration != null) {
						IVariableDeclaration variable = declaration.Variable;
						if ((variable != null) && (!variable.Symbol) && (!this.renamedVariables.Contains(variable))) {
							string name = this.DeriveNameFromExpression(assign.Expression);
							if ((name != null) && (this.identifierRegistry.IsUniqueName(name))) {
								variable.Name = name;
								this.renamedVariables.Add(variable);
							} else {
								name = this.originalNames[variable];
								if ((name != null) && (this.identifierRegistry.IsUniqueName(name))) {
									variable.Name = name;
									this.renamedVariables.Add(variable);
								}
							}
						}
					}
					IVariableReferenceExpression reference = assign.Target as IVariableReferenceExpression;
					if (reference != null) {
						IVariableDeclaration referenced = reference.Variable.Resolve();
						if ((referenced != null) && (!referenced.Symbol)) {
							string derivedName = this.DeriveNameFromExpression(assign.Expression);
							if ((!this.renamedVariables.Contains(referenced)) && (derivedName != null) && (this.identifierRegistry.IsUniqueName(derivedName))) {
								referenced.Name = derivedName;
								this.renamedVariables.Add(referenced);
							}
						}
					}
				}
				return statement;
			}

			/// <summary>
			/// Derives a camel-case name from an expression after stripping casts and `as` casts.
			/// `obj.m_Count` gives "count", a `Name` field gives "name", `GetLength(a)` gives
			/// "length", and `s.IndexOf(c)` gives "index". Returns null when no rule matches.
			/// </summary>
			private string DeriveNameFromExpression(IExpression expression) {
				ICastExpression cast = expression as ICastExpression;
				if (cast != null) {
					return this.DeriveNameFromExpression(cast.Expression);
				}
				ITryCastExpression tryCast = expression as ITryCastExpression;
				if (tryCast != null) {
					return this.DeriveNameFromExpression(tryCast.Expression);
				}
				IPropertyReferenceExpression propertyReference = expression as IPropertyReferenceExpression;
				if (propertyReference != null) {
					IPropertyReference property = propertyReference.Property;
					if (!this.IsExcludedProperty(property)) {
						string propertyName = property.Name;
						if (propertyName != null) {
							// Strips an "m_" prefix; a property named exactly "m_" leaves an empty
							// name and falls through to the other rules.
							if (propertyName.StartsWith("m_")) {
								propertyName = propertyName.Substring(2);
							}
							if (propertyName.Length > 0) {
								return char.ToLower(propertyName[0]) + propertyName.Substring(1);
							}
						}
					}
				}
				IFieldReferenceExpression fieldReference = expression as IFieldReferenceExpression;
				if (fieldReference != null) {
					IFieldReference field = fieldReference.Field;
					if (!this.IsEmptyStringField(field)) {
						string fieldName = field.Name;
						if (fieldName != null) {
							if (fieldName.StartsWith("m_")) {
								fieldName = fieldName.Substring(2);
							}
							if (fieldName.Length > 0) {
								return char.ToLower(fieldName[0]) + fieldName.Substring(1);
							}
						}
					}
				}
				IMethodInvokeExpression invoke = expression as IMethodInvokeExpression;
				// Only calls with at most two arguments give a name. A prefix must be strictly
				// shorter than the method name, so a method named just "Get" is skipped.
				if ((invoke != null) && (invoke.Arguments.Count <= 2)) {
					IMethodReferenceExpression methodReference = invoke.Method as IMethodReferenceExpression;
					if (methodReference != null) {
						string methodName = methodReference.Method.Name;
						if (methodName != null) {
							string[] prefixes = new string[] {
								"Get",
								"InternalGet",
								"DangerousGet",
								"Lookup"
							};
							foreach (string prefix in prefixes) {
								if ((methodName.Length > prefix.Length) && (methodName.StartsWith(prefix))) {
									return char.ToLower(methodName[prefix.Length]) + methodName.Substring(prefix.Length + 1);
								}
							}
							if (methodName == "IndexOf") {
								return "index";
							}
						}
					}
				}
				return null;
			}
			
			/// <summary>
			/// Collects non-null, non-empty parameter names into an array for a registry scope.
			/// </summary>
			private static string[] GetParameterNames(IMethodDeclaration method) {
				ArrayList names = new ArrayList();
				for (int i = 0; i < method.Parameters.Count; i++) {
					IParameterDeclaration parameter = method.Parameters[i];
					if ((parameter != null) && (parameter.Name != null) && (parameter.Name.Length > 0)) {
						names.Add(parameter.Name);
					}
				}
				string[] result = new string[names.Count];
				names.CopyTo(result, 0);
				return result;
			}
			
			private bool IsExcludedProperty(IPropertyReference property) {
				return false;
			}
			
			private bool IsEmptyStringField(IFieldReference field) {
				return (TranslateHelper.IsType(field.DeclaringType, "System", "String")) && (field.Name == "Empty");
			}

			/// <summary>
			/// Pushed as the bottom scope for every method, so no variable is renamed to any of
			/// these words.
			/// </summary>
			private static string[] reservedWords = new string[] {
				"delegate",
				"enum",
				"namespace",
				"base",
				"switch",
				"char",
				"string",
				"event",
				"class",
				"struct",
				"ref",
				"default",
				"value",
				"checked",
				"new",
				"object",
				"obj",
				"double",
				"continue",
				"internal",
				"interface",
				"return",
				"is",
				"as"
			};

			/// <summary>
			/// Stack of name scopes that answers IsUniqueName during renaming.
			/// </summary>
			private OptimizerPipeline.VariableNameOptimizer.IdentifierRegistry identifierRegistry = new OptimizerPipeline.VariableNameOptimizer.IdentifierRegistry();

			/// <summary>
			/// Names captured for each variable at the start of the method, used as the fallback in
			/// RenameAssignedVariable.
			/// </summary>
			private OptimizerPipeline.VariableNameOptimizer.NameMap originalNames;

			/// <summary>
			/// Variables already renamed in this optimizer; later rename attempts skip them.
			/// </summary>
			private ArrayList renamedVariables = new ArrayList();
		}
	}
}
