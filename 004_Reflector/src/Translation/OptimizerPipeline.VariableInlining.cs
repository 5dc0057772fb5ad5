using System;
using System.Windows.Forms;
using System.Collections.Generic;
using Reflector;
using Reflector.CodeModel;
using Reflector.Translation;

namespace Reflector.Translation {
	internal partial class OptimizerPipeline : Reflector.Cloning.CodeModelRewriter {
		private partial class MethodReturnStatementOptimizer : CodeRewriterBase {
			/// <summary>
			/// Returns are folded into the statements before them in five passes. The cast of
			/// GetCurrentMember throws if the current member is not a method.
			/// </summary>
			public override IStatement VisitBlockStatement(IBlockStatement block) {
				IMethodDeclaration method = (IMethodDeclaration)GetCurrentMember();
				// Gotos are resolved against this whole method body rather than the block being
				// visited, because a label can sit outside the current block.
				IBlockStatement methodBody = (IBlockStatement)method.Body;

				// A using or lock body that ends by assigning the returned variable returns the value itself.
				for (int i = 0; i < block.Statements.Count - 1; i++) {
					// Reset on each iteration so a using or lock found at an earlier index is not
					// reused; if both casts matched, the lock body would win because it is read
					// second.
					IBlockStatement innerBody = null;
					IUsingStatement usingStatement = TranslateHelper.GetLabeledTrueStatement(block, i) as IUsingStatement;
					if (usingStatement != null) {
						innerBody = usingStatement.Body;
					}
					ILockStatement lockStatement = TranslateHelper.GetLabeledTrueStatement(block, i) as ILockStatement;
					if (lockStatement != null) {
						innerBody = lockStatement.Body;
					}
					IMethodReturnStatement returnStatement = block.Statements[i + 1] as IMethodReturnStatement;
					if (innerBody != null && innerBody.Statements.Count > 0 && returnStatement != null && returnStatement.Expression != null) {
						IAssignExpression assign = TranslateHelper.GetAssignExp(innerBody.Statements[innerBody.Statements.Count - 1]);
						// Example: "using (r) { A; x = F(); } return x;" becomes "using (r) { A;
						// return F(); }". The assigned target must equal the returned expression
						// and must be a plain variable reference.
						if (assign != null && assign.Target.Equals(returnStatement.Expression) && assign.Target is IVariableReferenceExpression) {
							returnStatement.Expression = assign.Expression;
							// The same return statement object moves into the inner body, with its
							// expression already swapped for the assigned value.
							innerBody.Statements[innerBody.Statements.Count - 1] = returnStatement;
							// Removing i + 1 shifts later statements down, and the loop bound
							// re-reads Count on each iteration.
							block.Statements.RemoveAt(i + 1);
						}
					}
				}

				// A return directly after another return is unreachable.
				for (int i = block.Statements.Count - 1; i >= 1; i--) {
					IMethodReturnStatement returnStatement = block.Statements[i] as IMethodReturnStatement;
					IMethodReturnStatement previousReturn = TranslateHelper.GetLabeledTrueStatement(block, i - 1) as IMethodReturnStatement;
					if (returnStatement != null && previousReturn != null) {
						block.Statements.RemoveAt(i);
					}
				}

				// A goto that jumps to "return variable" or "return argument" becomes that return.
				for (int i = 0; i < block.Statements.Count; i++) {
					IGotoStatement gotoStatement = block.Statements[i] as IGotoStatement;
					if (gotoStatement != null) {
						ILabeledStatement label = TranslateHelper.FindLabelForGoto(gotoStatement, methodBody);
						if (label != null) {
							IMethodReturnStatement labeledReturn = label.Statement as IMethodReturnStatement;
							if (labeledReturn != null) {
								if (labeledReturn.Expression is IVariableReferenceExpression) {
									// A fresh return is built and its expression is cloned, so the
									// goto site and the labeled return never share expression
									// nodes. The labeled statement itself stays where it is.
									IMethodReturnStatement copy = new Reflector.CodeModel.Memory.MethodReturnStatement();
									copy.Expression = new Reflector.Cloning.MemoryModelCloner().VisitExpression(labeledReturn.Expression);
									copy.IlOffset = labeledReturn.IlOffset;
									block.Statements[i] = copy;
								}
								// Handles arguments the same way as variables. Gotos to returns of
								// any other expression, or to returns with no expression, are left
								// as gotos.
								if (labeledReturn.Expression is IArgumentReferenceExpression) {
									IMethodReturnStatement copy = new Reflector.CodeModel.Memory.MethodReturnStatement();
									copy.Expression = new Reflector.Cloning.MemoryModelCloner().VisitExpression(labeledReturn.Expression);
									copy.IlOffset = labeledReturn.IlOffset;
									block.Statements[i] = copy;
								}
							}
						}
					}
				}

				// A try statement whose every block ends by assigning the returned variable returns from each block.
				for (int i = 0; i < block.Statements.Count - 1; i++) {
					ITryCatchFinallyStatement tryStatement = block.Statements[i] as ITryCatchFinallyStatement;
					IMethodReturnStatement returnStatement = block.Statements[i + 1] as IMethodReturnStatement;
					if (tryStatement != null && returnStatement != null && returnStatement.Expression != null) {
						IVariableReferenceExpression variable = returnStatement.Expression as IVariableReferenceExpression;
						// EndsWithAssignmentTo treats an empty block as passing, so a try with an
						// empty or absent fault or finally part can still qualify.
						if (variable != null && EndsWithAssignmentTo(tryStatement.Try, variable) && EndsWithAssignmentTo(tryStatement.Fault, variable) && EndsWithAssignmentTo(tryStatement.Finally, variable)) {
							bool allCatchesAssign = true;
							foreach (ICatchClause catchClause in tryStatement.CatchClauses) {
								// Catch bodies are checked for emptiness here because
								// EndsWithAssignmentTo would accept an empty one; an empty catch
								// would fall through to the removed return.
								if (catchClause.Body.Statements.Count == 0 || !EndsWithAssignmentTo(catchClause.Body, variable)) {
									allCatchesAssign = false;
									break;
								}
							}
							if (allCatchesAssign) {
								// Each region's closing assignment becomes "return value;".
								// ConvertLastAssignToReturn leaves empty regions alone, and then
								// the trailing return is dropped.
								ConvertLastAssignToReturn(tryStatement.Try);
								ConvertLastAssignToReturn(tryStatement.Fault);
								ConvertLastAssignToReturn(tryStatement.Finally);
								foreach (ICatchClause catchClause in tryStatement.CatchClauses) {
									ConvertLastAssignToReturn(catchClause.Body);
								}
								block.Statements.RemoveAt(i + 1);
							}
						}
					}
				}

				// "x = value; return x;" becomes "return value;", repeated until nothing changes.
				int previousCount = 0;
				while (previousCount != block.Statements.Count) {
					previousCount = block.Statements.Count;
					// Example: "a = 1; b = a; return b;". In the first scan the return at index 2
					// absorbs "b = a", giving "a = 1; return a;". The next scan gives "return 1;",
					// and a third scan changes nothing, which ends the loop.
					for (int i = block.Statements.Count - 1; i >= 1; i--) {
						IMethodReturnStatement returnStatement = block.Statements[i] as IMethodReturnStatement;
						if (returnStatement != null) {
							IAssignExpression assign = TranslateHelper.GetAssignExp(TranslateHelper.GetLabeledTrueStatement(block, i - 1));
							if (assign != null && returnStatement.Expression != null) {
								// A declaring assignment such as "int x = v;" qualifies as well as
								// a plain "x = v;".
								if (assign.Target is IVariableReferenceExpression || assign.Target is IVariableDeclarationExpression) {
									if (returnStatement.Expression.Equals(assign.Target)) {
										returnStatement.Expression = assign.Expression;
										// The return takes the slot the assignment held, and its
										// own old slot at i is removed next.
										TranslateHelper.ReplaceStatementAt(block, i - 1, returnStatement);
										block.Statements.RemoveAt(i);
										break;
									}
								}
							}
							// A return that directly follows a throw cannot be reached, so it is
							// dropped. This is only checked when the assignment rule above did not
							// fire for this index.
							if (TranslateHelper.GetLabeledTrueStatement(block, i - 1) is IThrowExceptionStatement) {
								block.Statements.RemoveAt(i);
								break;
							}
						}
					}
				}

				// "if (c) return boolValue; return false;" becomes "return c && boolValue;".
				if (block.Statements.Count > 1) {
					// Example: "if (a) return b; return false;" becomes "return a && b;". This
					// applies only when b's type resolves to System.Boolean, the then branch holds
					// only that return, and there is no else branch.
					IMethodReturnStatement lastReturn = TranslateHelper.GetLastStatement(block) as IMethodReturnStatement;
					IConditionStatement condition = block.Statements[block.Statements.Count - 2] as IConditionStatement;
					if (lastReturn != null && TranslateHelper.IsLiteralEqualTo(lastReturn.Expression, false) && condition != null && condition.Then.Statements.Count == 1 && condition.Else.Statements.Count == 0) {
						IMethodReturnStatement thenReturn = condition.Then.Statements[0] as IMethodReturnStatement;
						if (thenReturn != null && thenReturn.Expression != null && TranslateHelper.IsType(TranslateHelper.GetExpressionType(thenReturn.Expression, GetContainingType()), "System", "Boolean")) {
							lastReturn.Expression = TranslateHelper.CreateBinaryExp(BinaryOperator.BooleanAnd, condition.Condition, thenReturn.Expression);
							block.Statements.RemoveAt(block.Statements.Count - 2);
						}
					}
				}

				// "if (c) return true; return value;" becomes "return c || value;".
				if (block.Statements.Count > 1) {
					// Example: "if (a) return true; return b;" becomes "return a || b;". This runs
					// after the && rewrite, so it sees the block's new last two statements.
					IMethodReturnStatement lastReturn = block.Statements[block.Statements.Count - 1] as IMethodReturnStatement;
					IConditionStatement condition = block.Statements[block.Statements.Count - 2] as IConditionStatement;
					if (lastReturn != null && lastReturn.Expression != null && condition != null && condition.Then.Statements.Count == 1 && condition.Else.Statements.Count == 0) {
						IMethodReturnStatement thenReturn = condition.Then.Statements[0] as IMethodReturnStatement;
						if (thenReturn != null && TranslateHelper.IsLiteralEqualTo(thenReturn.Expression, true)) {
							lastReturn.Expression = TranslateHelper.CreateBinaryExp(BinaryOperator.BooleanOr, condition.Condition, lastReturn.Expression);
							block.Statements.RemoveAt(block.Statements.Count - 2);
						}
					}
				}
				// The base visitor receives the block only after all five passes have edited it.
				return base.VisitBlockStatement(block);
			}
			/// <summary>
			/// Returns true for an empty block, so callers must handle the empty case themselves
			/// where it matters, as the catch loop does.
			/// </summary>
			private bool EndsWithAssignmentTo(IBlockStatement block, IVariableReferenceExpression variable) {
				if (block.Statements.Count > 0) {
					IAssignExpression assign = TranslateHelper.GetAssignExp(block.Statements[block.Statements.Count - 1]);
					return assign != null && assign.Target.Equals(variable);
				}
				return true;
			}
			/// <summary>
			/// Replaces a block's final "target = value;" statement with "return value;". The
			/// target is not checked here, because callers have already matched it against the
			/// returned variable. Any other final statement is left untouched.
			/// </summary>
			private void ConvertLastAssignToReturn(IBlockStatement block) {
				if (block.Statements.Count > 0) {
					IExpressionStatement expressionStatement = block.Statements[block.Statements.Count - 1] as IExpressionStatement;
					if (expressionStatement != null) {
						IAssignExpression assign = expressionStatement.Expression as IAssignExpression;
						if (assign != null) {
							IMethodReturnStatement returnStatement = new Reflector.CodeModel.Memory.MethodReturnStatement();
							returnStatement.Expression = assign.Expression;
							// -2 is the same IlOffset that the other statements created in this
							// file receive.
							returnStatement.IlOffset = -2;
							block.Statements[block.Statements.Count - 1] = returnStatement;
						}
					}
				}
			}
		}
		/// <summary>
		/// Inlines temporary variables into the statement that follows them, in seven passes over
		/// each block.
		/// </summary>
		private class VariableInlineOptimizer : CodeRewriterBase {
			/// <summary>
			/// Example: a body ending in "if (c) { A; goto L; }" becomes "if (!c) return; A; goto
			/// L;". Because the condition is the last statement, both forms run the same code.
			/// Iterator methods get yield break instead of return. If GetNegatedCondition yields
			/// null, the method is left unchanged.
			/// </summary>
			public override IMethodDeclaration VisitMethodDeclaration(IMethodDeclaration method) {
				IBlockStatement body = method.Body as IBlockStatement;
				if (body != null && body.Statements.Count > 0) {
					IConditionStatement condition = body.Statements[body.Statements.Count - 1] as IConditionStatement;
					if (condition != null && condition.Then.Statements.Count > 0 && condition.Else.Statements.Count == 0 && condition.Then.Statements[condition.Then.Statements.Count - 1] is IGotoStatement) {
						IExpression negated = TranslateHelper.GetNegatedCondition(condition.Condition);
						if (negated != null) {
							// The copy must happen before Clear, because both calls work on the
							// condition's own statement list.
							body.Statements.AddRange(condition.Then.Statements);
							condition.Then.Statements.Clear();
							IMethodIsIterator iterator = method as IMethodIsIterator;
							if (iterator != null && iterator.MethodIsIterator) {
								Reflector.Comparison.MethodYieldBreakStatement yieldBreak = new Reflector.Comparison.MethodYieldBreakStatement();
								yieldBreak.IlOffset = -2;
								condition.Then.Statements.Add(yieldBreak);
							} else {
								Reflector.CodeModel.Memory.MethodReturnStatement emptyReturn = new Reflector.CodeModel.Memory.MethodReturnStatement();
								emptyReturn.IlOffset = -2;
								condition.Then.Statements.Add(emptyReturn);
							}
							condition.Condition = negated;
							// The reshaped method is passed through IterationStatementOptimizer
							// before the base visit continues with the result.
							method = new IterationStatementOptimizer().VisitMethodDeclaration(method);
						}
					}
				}
				return base.VisitMethodDeclaration(method);
			}
			public override IStatement VisitBlockStatement(IBlockStatement block) {
				IMethodDeclaration method = (IMethodDeclaration)GetCurrentMember();
				// Set only by the first pass. It decides whether ParseArrayAssign runs at the end.
				bool inlined = false;

				// A temporary used once by the next return or call is inlined there.
				for (int i = 0; i < block.Statements.Count - 1; i++) {
					IAssignExpression assign = TranslateHelper.GetAssignExp(block.Statements[i]);
					if (assign != null) {
						IVariableReferenceExpression variable = assign.Target as IVariableReferenceExpression;
						if (variable != null) {
							IMethodReturnStatement returnStatement = block.Statements[i + 1] as IMethodReturnStatement;
							if (returnStatement != null) {
								IObjectCreateExpression objectCreate = returnStatement.Expression as IObjectCreateExpression;
								// Example: "x = v; return new T(x);" becomes "return new T(v);".
								// Only the first argument equal to x is replaced, and only if
								// CanInlineAssignment accepts the pair.
								if (objectCreate != null && CanInlineAssignment(variable, returnStatement)) {
									for (int k = 0; k < objectCreate.Arguments.Count; k++) {
										if (variable.Equals(objectCreate.Arguments[k])) {
											objectCreate.Arguments[k] = assign.Expression;
											block.Statements.RemoveAt(i);
											inlined = true;
											break;
										}
									}
								}
							} else {
								IExpressionStatement expressionStatement = block.Statements[i + 1] as IExpressionStatement;
								if (expressionStatement != null) {
									IMethodInvokeExpression invoke = expressionStatement.Expression as IMethodInvokeExpression;
									IAssignExpression nextAssign = expressionStatement.Expression as IAssignExpression;
									// Also covers "y = obj.M(...);", where the call is on the
									// right-hand side of an assignment.
									if (nextAssign != null) {
										invoke = nextAssign.Expression as IMethodInvokeExpression;
									}
									if (invoke != null) {
										IMethodReferenceExpression methodReference = invoke.Method as IMethodReferenceExpression;
										if (methodReference != null && !TranslateHelper.IsDelegateInvoke(methodReference.Method)) {
											IExpression target = methodReference.Target;
											// The call's receiver must be a variable, argument,
											// field, type, this or base, so the inlined value
											// never lands inside a more complex receiver
											// expression.
											if (target is IVariableReferenceExpression || target is IArgumentReferenceExpression || target is IFieldReferenceExpression || target is ITypeReferenceExpression || target is IThisReferenceExpression || target is IBaseReferenceExpression) {
												if (CanInlineAssignment(variable, expressionStatement)) {
													// 1 means x is the call target, 2 means x is the
													// first argument of an extension method called
													// through its type, and 0 means neither.
													int use = ClassifyInvokeUse(variable, invoke);
													bool targetsInterface = false;
													// For the target and extension forms, inlining is
													// skipped when x's declared type resolves to an
													// interface that differs from the value's type, so
													// the call keeps going through the interface-typed
													// variable.
													if (use == 1 || use == 2) {
														ITypeReference targetType = TranslateHelper.GetExpressionType(assign.Target, GetContainingType()) as ITypeReference;
														IType valueType = TranslateHelper.GetExpressionType(assign.Expression, GetContainingType());
														if (targetType != null && !targetType.Equals(valueType)) {
															ITypeDeclaration typeDeclaration = targetType.Resolve();
															if (typeDeclaration != null && typeDeclaration.Interface) {
																targetsInterface = true;
															}
														}
													}
													if (!targetsInterface) {
														if (use == 1) {
															// Example: "x = GetList(); x.Clear();" becomes
															// "GetList().Clear();".
															methodReference.Target = assign.Expression;
															block.Statements.RemoveAt(i);
															inlined = true;
															continue;
														}
														if (use == 2) {
															invoke.Arguments[0] = assign.Expression;
															block.Statements.RemoveAt(i);
															inlined = true;
															continue;
														}
														// Otherwise the variable is searched for inside the
														// arguments by ReplaceVariableInExpression, and the
														// first successful replacement ends the search.
														for (int k = 0; k < invoke.Arguments.Count; k++) {
															if (ReplaceVariableInExpression(invoke.Arguments[k], variable, assign.Expression)) {
																block.Statements.RemoveAt(i);
																inlined = true;
																if (i > 0) {
																	// Subtracting 2 and then the loop's i++ leaves i one
																	// before the removed slot, so an earlier assignment
																	// is retried against the rewritten call. For
																	// example, i = 3 becomes 1 and then 2.
																	i -= 2;
																}
																break;
															}
														}
													}
												}
											}
										}
									}
								}
							}
						}
					}
				}

				// "x = value; array[index] = x;" becomes "array[index] = value;".
				for (int i = 0; i < block.Statements.Count - 1; i++) {
					IAssignExpression first = TranslateHelper.GetAssignExp(block.Statements[i]);
					IAssignExpression second = TranslateHelper.GetAssignExp(block.Statements[i + 1]);
					if (first != null && second != null) {
						IVariableReferenceExpression variable = first.Target as IVariableReferenceExpression;
						if (variable != null && variable.Equals(second.Expression)) {
							IArrayIndexerExpression indexer = second.Target as IArrayIndexerExpression;
							// The array and index must both be simple operands other than x, and
							// VariableUsageChecker must report x unused relative to the second
							// assignment. Example: "x = F(); arr[j] = x;" becomes "arr[j] = F();".
							if (indexer != null && indexer.Indices.Count == 1 && IsSimpleOperand(indexer.Target) && !indexer.Target.Equals(variable) && IsSimpleOperand(indexer.Indices[0]) && !indexer.Indices[0].Equals(variable) && !VariableUsageChecker.IsVariableUsedIn(variable.Variable.Resolve(), (IExpression)second, method)) {
								second.Expression = first.Expression;
								block.Statements.RemoveAt(i);
								// Steps back so the statement that slid into slot i is paired with
								// its new neighbour.
								i--;
							}
						}
					}
				}

				// "x = y; if (x == literal) ..." becomes a switch on y.
				for (int i = 0; i < block.Statements.Count - 1; i++) {
					IAssignExpression assign = TranslateHelper.GetAssignExp(block.Statements[i]);
					IConditionStatement condition = block.Statements[i + 1] as IConditionStatement;
					if (assign != null && condition != null && condition.Else.Statements.Count == 0) {
						IVariableReferenceExpression target = assign.Target as IVariableReferenceExpression;
						IVariableReferenceExpression source = assign.Expression as IVariableReferenceExpression;
						if (target != null && source != null) {
							// Example: "x = y; if (x == A || x == B) S;" becomes "switch (y) {
							// case A || B: S }". The else branch must be empty, and x must not be
							// used in the condition as VariableUsageChecker judges it.
							IExpression caseCondition = ExtractComparisonAgainst(condition.Condition, target);
							if (caseCondition != null && !VariableUsageChecker.IsVariableUsedIn(target.Variable.Resolve(), condition.Condition, method)) {
								IConditionCase conditionCase = new Reflector.CodeModel.Memory.ConditionCase();
								conditionCase.Condition = caseCondition;
								conditionCase.Body = new Reflector.CodeModel.Memory.BlockStatement();
								conditionCase.Body.Statements.AddRange(condition.Then.Statements);
								ISwitchStatement switchStatement = new Reflector.CodeModel.Memory.SwitchStatement();
								switchStatement.Expression = source;
								switchStatement.Cases.Add(conditionCase);
								// The assignment's slot takes the new switch and the condition is
								// removed, so the assignment to x disappears.
								block.Statements[i] = switchStatement;
								block.Statements.RemoveAt(i + 1);
							}
						}
					}
				}

				// "x = a.M(); return x.N();" becomes "return a.M().N();".
				for (int i = 0; i < block.Statements.Count - 1; i++) {
					IAssignExpression assign = TranslateHelper.GetAssignExp(block.Statements[i]);
					if (assign != null) {
						IVariableReferenceExpression variable = assign.Target as IVariableReferenceExpression;
						if (variable != null) {
							IMethodReturnStatement returnStatement = block.Statements[i + 1] as IMethodReturnStatement;
							if (assign != null && returnStatement != null && returnStatement.Expression != null) {
								IMethodInvokeExpression assignedInvoke = assign.Expression as IMethodInvokeExpression;
								IMethodInvokeExpression returnedInvoke = returnStatement.Expression as IMethodInvokeExpression;
								if (assignedInvoke != null && returnedInvoke != null) {
									IMethodReferenceExpression methodReference = returnedInvoke.Method as IMethodReferenceExpression;
									if (methodReference != null && variable.Equals(methodReference.Target)) {
										VariableUsageCounter counter = new VariableUsageCounter();
										counter.VisitStatement(returnStatement);
										// x must be referenced exactly once in the return
										// statement, and that reference is the call target.
										if (counter.GetReferenceCount(variable.Variable.Resolve()) == 1) {
											int targetOffset = methodReference.Target.IlOffset;
											// A non-negative IL offset on the replaced target is
											// recorded on the method reference through
											// IElidedOffsetInfo, so the offset stays attached to
											// the call after its target node is replaced.
											if (targetOffset >= 0) {
												IElidedOffsetInfo elidedOffsets = methodReference as IElidedOffsetInfo;
												if (elidedOffsets != null) {
													elidedOffsets.AddElidedOffset(targetOffset);
												}
											}
											methodReference.Target = assign.Expression;
											block.Statements.RemoveAt(i);
										}
									}
								}
							}
						}
					}
				}

				// "x = operand; if (x op ...)" becomes "if (operand op ...)" when x is used nowhere else.
				for (int i = 0; i < block.Statements.Count - 1; i++) {
					IAssignExpression assign = TranslateHelper.GetAssignExp(block.Statements[i]);
					if (assign != null) {
						IVariableReferenceExpression variable = assign.Target as IVariableReferenceExpression;
						if (variable != null) {
							IConditionStatement condition = block.Statements[i + 1] as IConditionStatement;
							if (condition != null) {
								IBinaryExpression comparison = condition.Condition as IBinaryExpression;
								if (comparison != null && variable.Equals(comparison.Left)) {
									IExpression value = assign.Expression;
									// Only variables, arguments, fields and property reads are
									// moved into the comparison.
									if (IsSimpleOperand(value) || value is IPropertyReferenceExpression) {
										VariableUsageCounter counter = new VariableUsageCounter();
										counter.VisitMethodDeclaration(method);
										// A count of 2 across the whole method means x is
										// referenced only by this assignment and by the
										// comparison's left side. Example: "x = this.Count; if (x
										// > 0) S;" becomes "if (this.Count > 0) S;".
										if (counter.GetReferenceCount(variable.Variable.Resolve()) == 2) {
											comparison.Left = value;
											block.Statements.RemoveAt(i);
										}
									}
								}
							}
						}
					}
				}

				// "if ((x = value) op literal)" becomes "x = value; if (x op literal)".
				for (int i = 0; i < block.Statements.Count; i++) {
					IConditionStatement condition = block.Statements[i] as IConditionStatement;
					if (condition != null) {
						IBinaryExpression comparison = condition.Condition as IBinaryExpression;
						if (comparison != null) {
							IAssignExpression assign = comparison.Left as IAssignExpression;
							ILiteralExpression literal = comparison.Right as ILiteralExpression;
							if (assign != null && literal != null) {
								// Example: "if ((x = F()) != null) S;" becomes "x = F(); if (x !=
								// null) S;". Only variable or field targets compared against a
								// literal are split.
								if (assign.Target is IVariableReferenceExpression || assign.Target is IFieldReferenceExpression) {
									IExpressionStatement assignStatement = new Reflector.CodeModel.Memory.ExpressionStatement();
									assignStatement.Expression = assign;
									// The insertion moves the condition to i + 1. The next
									// iteration meets it again, but its left side is now a plain
									// target and no longer an assignment, so it is not split
									// twice.
									block.Statements.Insert(i, assignStatement);
									// The target is cloned so the new statement and the comparison
									// do not share the node. The comparison's IlOffset is set to
									// -1.
									comparison.Left = new Reflector.Cloning.MemoryModelCloner().VisitExpression(assign.Target);
									comparison.IlOffset = -1;
								}
							}
						}
					}
				}

				// A literal stored only to be returned at the end is returned directly.
				for (int i = 0; i < block.Statements.Count; i++) {
					IExpressionStatement expressionStatement = block.Statements[i] as IExpressionStatement;
					if (expressionStatement != null) {
						IAssignExpression assign = expressionStatement.Expression as IAssignExpression;
						if (assign != null) {
							ILiteralExpression literal = assign.Expression as ILiteralExpression;
							if (literal != null) {
								IVariableReferenceExpression variableReference = assign.Target as IVariableReferenceExpression;
								if (variableReference != null) {
									IVariableDeclaration variable = variableReference.Variable.Resolve();
									if (variable != null) {
										VariableUsageCounter counter = new VariableUsageCounter();
										counter.VisitMethodDeclaration(method);
										// A count of 2 for a reference target means the assignment
										// plus the final return. TryInlineConstantReturn only
										// checks the block's last statement.
										if (counter.GetReferenceCount(variable) == 2 && TryInlineConstantReturn(block, variable, literal)) {
											block.Statements.RemoveAt(i);
										}
									}
								}
								IVariableDeclarationExpression declarationExpression = assign.Target as IVariableDeclarationExpression;
								if (declarationExpression != null) {
									IVariableDeclaration variable = declarationExpression.Variable;
									if (variable != null) {
										VariableUsageCounter counter = new VariableUsageCounter();
										counter.VisitMethodDeclaration(method);
										// Here the assignment target is a declaration rather than
										// a reference, so the expected count is 1: the final
										// return alone.
										if (counter.GetReferenceCount(variable) == 1 && TryInlineConstantReturn(block, variable, literal)) {
											block.Statements.RemoveAt(i);
										}
									}
								}
							}
						}
					}
				}
				if (inlined) {
					// ParseArrayAssign runs only when the first pass inlined something into a
					// return or a call.
					Translater.ParseArrayAssign(block);
				}
				return base.VisitBlockStatement(block);
			}
			/// <summary>
			/// Variables, arguments and fields count as simple operands; calls, properties,
			/// literals and other expressions do not.
			/// </summary>
			private bool IsSimpleOperand(IExpression expression) {
				return expression is IVariableReferenceExpression || expression is IArgumentReferenceExpression || expression is IFieldReferenceExpression;
			}
			/// <summary>
			/// Turns a final "return x;" into "return literal;" when x resolves to the given
			/// variable, and reports whether it did so. Statements other than the block's last are
			/// not examined.
			/// </summary>
			private bool TryInlineConstantReturn(IBlockStatement block, IVariableDeclaration variable, ILiteralExpression literal) {
				IMethodReturnStatement returnStatement = TranslateHelper.GetLastStatement(block) as IMethodReturnStatement;
				if (returnStatement != null) {
					IVariableReferenceExpression returned = returnStatement.Expression as IVariableReferenceExpression;
					if (returned != null && variable.Equals(returned.Variable.Resolve())) {
						returnStatement.Expression = literal;
						return true;
					}
				}
				return false;
			}
			/// <summary>
			/// Example: for "x.M()" the result is 1. For "T.Ext(x, y)", where T.Ext resolves to an
			/// extension method, the result is 2. Every other shape returns 0, including an
			/// extension method that does not resolve.
			/// </summary>
			private int ClassifyInvokeUse(IVariableReferenceExpression variable, IMethodInvokeExpression invoke) {
				IMethodReferenceExpression methodReference = invoke.Method as IMethodReferenceExpression;
				if (methodReference != null) {
					if (variable.Equals(methodReference.Target)) {
						return 1;
					}
					if (methodReference.Target is ITypeReferenceExpression && invoke.Arguments.Count > 0 && variable.Equals(invoke.Arguments[0])) {
						IMethodDeclaration declaration = methodReference.Method.Resolve();
						if (declaration != null && TranslateHelper.IsExtensionMethod(declaration)) {
							return 2;
						}
					}
				}
				return 0;
			}
			/// <summary>
			/// Replaces one occurrence of the variable and reports success. It handles x as the
			/// target of a ToString call or of a parameterless call, and x as an argument of
			/// String.Concat, recursing into nested calls within that argument list. Example:
			/// "Write(String.Concat(a, x.ToString()))" with x replaced by v becomes
			/// "Write(String.Concat(a, v.ToString()))".
			/// </summary>
			private bool ReplaceVariableInExpression(IExpression expression, IVariableReferenceExpression variable, IExpression replacement) {
				IMethodInvokeExpression invoke = expression as IMethodInvokeExpression;
				if (invoke != null) {
					IMethodReferenceExpression methodReference = invoke.Method as IMethodReferenceExpression;
					if (methodReference != null) {
						if (methodReference.Method.Name == "ToString" && methodReference.Target.Equals(variable)) {
							methodReference.Target = replacement;
							return true;
						}
						if (invoke.Arguments.Count == 0 && methodReference.Target.Equals(variable)) {
							methodReference.Target = replacement;
							return true;
						}
						ITypeReferenceExpression typeReference = methodReference.Target as ITypeReferenceExpression;
						// Concat arguments are scanned left to right, and the search stops at the
						// first direct match or at the first nested call that replaces the
						// variable.
						if (methodReference.Method.Name == "Concat" && typeReference != null && TranslateHelper.IsType((IType)typeReference.Type, "System", "String")) {
							for (int k = 0; k < invoke.Arguments.Count; k++) {
								IVariableReferenceExpression argument = invoke.Arguments[k] as IVariableReferenceExpression;
								if (argument != null && argument.Equals(variable)) {
									invoke.Arguments[k] = replacement;
									return true;
								}
								if (ReplaceVariableInExpression(invoke.Arguments[k], variable, replacement)) {
									return true;
								}
							}
						}
					}
				}
				return false;
			}
			/// <summary>
			/// Turns a comparison of the variable against constants into the constant side. "x ==
			/// A" gives A, and "x == A || x == B" gives a new "A || B" with the original operator
			/// and IL offset. It returns null if any leaf is not "x == constant or static field",
			/// or if the operator is anything other than ==, &amp;&amp; or ||.
			/// </summary>
			private static IExpression ExtractComparisonAgainst(IExpression condition, IVariableReferenceExpression variable) {
				IBinaryExpression binary = condition as IBinaryExpression;
				if (binary != null) {
					if (binary.Operator == BinaryOperator.ValueEquality) {
						if (variable.Equals(binary.Left) && TranslateHelper.IsConstantOrStaticField(binary.Right)) {
							return binary.Right;
						}
					}
					if (binary.Operator == BinaryOperator.BooleanAnd || binary.Operator == BinaryOperator.BooleanOr) {
						IExpression left = ExtractComparisonAgainst(binary.Left, variable);
						IExpression right = ExtractComparisonAgainst(binary.Right, variable);
						if (left != null && right != null) {
							IBinaryExpression combined = new Reflector.CodeModel.Memory.BinaryExpression();
							combined.Operator = binary.Operator;
							combined.Left = left;
							combined.Right = right;
							combined.IlOffset = binary.IlOffset;
							return combined;
						}
					}
				}
				return null;
			}
			/// <summary>
			/// True when the statement references the variable exactly once and
			/// VariableUsageChecker reports the variable unused relative to that statement within
			/// the current method.
			/// </summary>
			private bool CanInlineAssignment(IVariableReferenceExpression variableReference, IStatement statement) {
				IMethodDeclaration method = (IMethodDeclaration)GetCurrentMember();
				IVariableDeclaration variable = variableReference.Variable.Resolve();
				VariableUsageCounter counter = new VariableUsageCounter();
				counter.VisitStatement(statement);
				return counter.GetReferenceCount(variable) == 1 && !VariableUsageChecker.IsVariableUsedIn(variable, statement, method);
			}
		}
		private partial class AutomaticPropertyDeclarationOptimizer : Reflector.Cloning.CodeModelRewriter {
			/// <summary>
			/// Fields are removed from the end backwards so that each RemoveAt leaves the unchecked
			/// indexes in place. Nested types are then visited recursively, and the same type
			/// instance is returned without calling the base visitor.
			/// </summary>
			public override ITypeDeclaration VisitTypeDeclaration(ITypeDeclaration type) {
				for (int i = type.Fields.Count - 1; i >= 0; i--) {
					if (IsPrivateBackingField(type.Fields[i], type)) {
						type.Fields.RemoveAt(i);
					}
				}
				for (int i = 0; i < type.NestedTypes.Count; i++) {
					VisitTypeDeclaration(type.NestedTypes[i]);
				}
				return type;
			}
		}
	}
}
