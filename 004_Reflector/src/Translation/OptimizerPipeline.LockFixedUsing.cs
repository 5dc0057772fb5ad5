/*
 * Several nested rewriters turn low-level statement shapes back into C# constructs: while (true)
 * loops ending in a conditional break become do/while, Monitor.Enter/Exit around a try/finally
 * becomes lock, pinned pointer assignments become fixed, and an assignment guarded by a
 * dispose-only finally becomes using. Most of them override VisitBlockStatement, edit the block's
 * statement list in place, and let the base rewriter recurse into nested blocks.
 * FixedStatementOptimizer collects each variable it converts during a method visit and removes
 * that variable's top-level declaration only after the whole body has been rewritten. The file
 * also adds matching helpers used for foreach loops and constant folding of int values used for
 * switch statements.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Reflector;
using Reflector.Cloning;
using Reflector.CodeModel;
using Reflector.CodeModel.Memory;

namespace Reflector.Translation
{
	partial class OptimizerPipeline : CodeModelRewriter
	{
		private partial class ForEachStatementOptimizer : CodeRewriterBase
		{
			/// <summary>
			/// True when the expression reads Current on the given variable, after peeling off any
			/// number of nested casts and as-casts. Either form counts: a property reference
			/// variable.Current, or an instance call to a parameterless method named get_Current.
			/// For example, (string)(e.Current) unwraps the cast, then matches the property
			/// reference and returns true. If the property form does not match, the method form is
			/// still tried before returning false.
			/// </summary>
			bool IsCurrentAccess(IExpression expression, IVariableDeclaration variable)
			{
				ICastExpression c = expression as ICastExpression;
				if (c != null)
				{
					return IsCurrentAccess(c.Expression, variable);
				}
				ITryCastExpression tc = expression as ITryCastExpression;
				if (tc != null)
				{
					return IsCurrentAccess(tc.Expression, variable);
				}
				IPropertyReferenceExpression propertyRef = expression as IPropertyReferenceExpression;
				if (propertyRef != null)
				{
					IVariableReferenceExpression vr = propertyRef.Target as IVariableReferenceExpression;
					if (vr != null)
					{
						// The target must resolve to the exact declaration passed in, so a Current
						// read on a different enumerator does not count.
						if (variable.Equals(vr.Variable.Resolve()))
						{
							if (propertyRef.Property.Name == "Current")
							{
								return true;
							}
						}
					}
				}
				IMethodInvokeExpression m = expression as IMethodInvokeExpression;
				if (m != null)
				{
					IMethodReferenceExpression methodRef = m.Method as IMethodReferenceExpression;
					if (methodRef != null)
					{
						IVariableReferenceExpression vr = methodRef.Target as IVariableReferenceExpression;
						if (vr != null)
						{
							if (variable.Equals(vr.Variable.Resolve()))
							{
								// Requiring no parameters and an instance method keeps only the
								// plain getter shape e.get_Current().
								if (methodRef.Method.Parameters.Count == 0)
								{
									if (methodRef.Method.HasThis)
									{
										if (methodRef.Method.Name == "get_Current")
										{
											return true;
										}
									}
								}
							}
						}
					}
				}
				return false;
			}

			/// <summary>
			/// True only for a while loop with at least one body statement whose condition is an
			/// argumentless call variable.MoveNext() on the given variable. A compound or negated
			/// condition such as a &amp;&amp; e.MoveNext() is not a direct call expression and does
			/// not match.
			/// </summary>
			bool IsMoveNextLoop(IStatement statement, IVariableDeclaration variable)
			{
				IWhileStatement w = statement as IWhileStatement;
				if (w != null)
				{
					if (w.Body.Statements.Count >= 1)
					{
						IMethodInvokeExpression m = w.Condition as IMethodInvokeExpression;
						if (m != null)
						{
							if (m.Arguments.Count == 0)
							{
								IMethodReferenceExpression methodRef = m.Method as IMethodReferenceExpression;
								if (methodRef != null)
								{
									if (methodRef.Method.Name == "MoveNext")
									{
										IVariableReferenceExpression vr = methodRef.Target as IVariableReferenceExpression;
										if (vr != null)
										{
											if (vr.Variable.Resolve().Equals(variable))
											{
												return true;
											}
										}
									}
								}
							}
						}
					}
				}
				return false;
			}
			private ArrayList loopVariables = new ArrayList();
			public ForEachStatementOptimizer()
			{
			}
			/// <summary>
			/// Deletes, from every block it visits, a statement that declares the given variable,
			/// either a bare declaration or an assignment whose target is the declaration, such as
			/// IEnumerator e = list.GetEnumerator(). Matching is by reference identity of the
			/// declaration object, not by name.
			/// </summary>
			private class EnumeratorDeclarationRemover : CodeModelRewriter
			{
				IVariableDeclaration variable;
				public EnumeratorDeclarationRemover(IVariableDeclaration variable)
				{
					this.variable = variable;
				}
				public override IStatement VisitBlockStatement(IBlockStatement block)
				{
					// Walking from the end means RemoveAt(i) only shifts statements that were
					// already checked.
					for (int i = block.Statements.Count - 1; i >= 0; i--)
					{
						IExpressionStatement es = block.Statements[i] as IExpressionStatement;
						if (es != null)
						{
							IVariableDeclarationExpression vde = es.Expression as IVariableDeclarationExpression;
							if (vde != null)
							{
								if ((object)this.variable == (object)vde.Variable)
								{
									block.Statements.RemoveAt(i);
									// After removal, index i holds a statement that was already
									// examined (or is past the end), so the assignment check must
									// be skipped for it.
									continue;
								}
							}
						}
						IAssignExpression assign = TranslateHelper.GetAssignExp(block.Statements[i]);
						if (assign != null)
						{
							IVariableDeclarationExpression vde = assign.Target as IVariableDeclarationExpression;
							if (vde != null)
							{
								if ((object)this.variable == (object)vde.Variable)
								{
									block.Statements.RemoveAt(i);
								}
							}
						}
					}
					// The base visit then recurses, so declarations in nested blocks are removed
					// as well.
					return base.VisitBlockStatement(block);
				}
			}
		}
		/// <summary>
		/// Rewrites while (true) { ...; if (cond) break; } as do { ... } while (!cond). The literal
		/// must be true, the last body statement must be an if with an empty else and a single
		/// break in its then branch, and TranslateHelper.GetNegatedCondition must produce a
		/// negation; otherwise the loop is left unchanged.
		/// </summary>
		private class DoStatementOptimizer : CodeModelRewriter
		{
			public override IStatement VisitBlockStatement(IBlockStatement block)
			{
				for (int i = 0; i < block.Statements.Count; i++)
				{
					IWhileStatement ws = block.Statements[i] as IWhileStatement;
					if (ws != null)
					{
						if (ws.Body.Statements.Count > 0)
						{
							ILiteralExpression lit = ws.Condition as ILiteralExpression;
							if (lit != null)
							{
								if (lit.Value != null)
								{
									if (lit.Value.Equals(true))
									{
										IConditionStatement cs = ws.Body.Statements[ws.Body.Statements.Count - 1] as IConditionStatement;
										if (cs != null)
										{
											if (cs.Then.Statements.Count == 1)
											{
												if (cs.Else.Statements.Count == 0)
												{
													if (cs.Then.Statements[0] is IBreakStatement)
													{
														// Negation is required because the break leaves the
														// loop when cond holds, while a do loop keeps
														// running while its condition holds.
														IExpression c = TranslateHelper.GetNegatedCondition(cs.Condition);
														if (c != null)
														{
															IDoStatement dos = new DoStatement();
															dos.Condition = c;
															dos.Body = new BlockStatement();
															// The do statement keeps the while loop's IL offset
															// so offset mapping still points at the loop start.
															dos.IlOffset = ws.IlOffset;
															// All body statements are copied and the trailing
															// if-break is dropped, so a body [a; b; if (x > 5)
															// break;] becomes do { a; b; } with the negated x >
															// 5 as its condition.
															dos.Body.Statements.AddRange(ws.Body.Statements);
															dos.Body.Statements.RemoveAt(dos.Body.Statements.Count - 1);
															block.Statements[i] = dos;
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
				return base.VisitBlockStatement(block);
			}
		}
		/// <summary>
		/// Recognizes two Monitor shapes. The first is Monitor.Enter(x); try { body } finally {
		/// Monitor.Exit(...); }. The second is flag = false; try { Monitor.Enter(x, ref flag); body
		/// } finally { if (flag) Monitor.Exit(...); }. Both become lock (x) { body }, keeping the
		/// try block as the body object. The try must have no catch clauses, no fault block, and
		/// exactly one finally statement.
		/// </summary>
		private class LockStatementOptimizer : CodeModelRewriter
		{
			public override IStatement VisitBlockStatement(IBlockStatement block)
			{
				// Each check reads statements i and i + 1, so the loop stops one short of the end.
				for (int i = 0; i < (block.Statements.Count - 1); i++)
				{
					ITryCatchFinallyStatement tryFinally = block.Statements[i + 1] as ITryCatchFinallyStatement;
					if (tryFinally != null)
					{
						if (tryFinally.CatchClauses.Count == 0)
						{
							if (tryFinally.Finally.Statements.Count == 1)
							{
								if (tryFinally.Fault.Statements.Count == 0)
								{
									IExpressionStatement es = block.Statements[i] as IExpressionStatement;
									IExpressionStatement file = tryFinally.Finally.Statements[0] as IExpressionStatement;
									if (es != null && file != null)
									{
										// The trailing 1 here and 2 in the second shape separate
										// Enter(x) from Enter(x, ref flag), whose second argument
										// is later read as Arguments[1].
										if (TranslateHelper.IsGenericMethodCall(es.Expression, "System.Threading", "Monitor", 0, "Enter", 0, 1))
										{
											if (TranslateHelper.IsGenericMethodCall(file.Expression, "System.Threading", "Monitor", 0, "Exit", 0, 1))
											{
												IMethodInvokeExpression mie1 = es.Expression as IMethodInvokeExpression;
												ILockStatement ls = new LockStatement();
												ls.Expression = mie1.Arguments[0];
												ls.Body = tryFinally.Try;
												// The release offset comes from the Exit statement
												// in the finally block, and the lock offset comes
												// from the Enter call.
												ls.ReleaseIlOffset = file.StartIlOffset;
												ls.IlOffset = es.StartIlOffset;
												// The Enter statement is replaced by the lock and
												// the try is removed. Continue skips the
												// second-shape check, because i + 1 now holds a
												// different statement.
												block.Statements[i] = ls;
												block.Statements.RemoveAt(i + 1);
												continue;
											}
										}
									}
								}
							}
						}
					}
					tryFinally = block.Statements[i + 1] as ITryCatchFinallyStatement;
					if (tryFinally != null)
					{
						if (tryFinally.CatchClauses.Count == 0)
						{
							if (tryFinally.Finally.Statements.Count == 1)
							{
								if (tryFinally.Fault.Statements.Count == 0)
								{
									IExpressionStatement seta = block.Statements[i] as IExpressionStatement;
									if (seta != null)
									{
										IAssignExpression assign = seta.Expression as IAssignExpression;
										if (assign != null)
										{
											ILiteralExpression lit = assign.Expression as ILiteralExpression;
											if (lit != null && lit.Value is bool)
											{
												// Only an initial flag = false assignment starts the
												// second shape.
												if (!(bool)lit.Value)
												{
													IVariableReferenceExpression varRef = assign.Target as IVariableReferenceExpression;
													if (varRef != null)
													{
														IExpressionStatement es = tryFinally.Try.Statements[0] as IExpressionStatement;
														if (es != null)
														{
															if (TranslateHelper.IsGenericMethodCall(es.Expression, "System.Threading", "Monitor", 0, "Enter", 0, 2))
															{
																IMethodInvokeExpression mie1 = es.Expression as IMethodInvokeExpression;
																// The flag passed to Enter must be the address of
																// the same variable that was set to false just
																// before the try.
																IAddressReferenceExpression are = mie1.Arguments[1] as IAddressReferenceExpression;
																if (are != null)
																{
																	IVariableReferenceExpression vr = are.Expression as IVariableReferenceExpression;
																	if (vr != null)
																	{
																		if (vr.Variable.Equals(varRef.Variable))
																		{
																			IConditionStatement cs = tryFinally.Finally.Statements[0] as IConditionStatement;
																			if (cs != null)
																			{
																				if (cs.Then.Statements.Count == 1)
																				{
																					if (cs.Else.Statements.Count == 0)
																					{
																						// The finally must be exactly if (flag)
																						// Monitor.Exit(...), testing the same flag, with no
																						// else branch.
																						IVariableReferenceExpression vr2 = cs.Condition as IVariableReferenceExpression;
																						IExpressionStatement es2 = cs.Then.Statements[0] as IExpressionStatement;
																						if (vr2 != null)
																						{
																							if (vr2.Variable.Equals(vr.Variable))
																							{
																								if (es2 != null)
																								{
																									if (TranslateHelper.IsGenericMethodCall(es2.Expression, "System.Threading", "Monitor", 0, "Exit", 0, 1))
																									{
																										ILockStatement ls = new LockStatement();
																										ls.Expression = mie1.Arguments[0];
																										ls.Body = tryFinally.Try;
																										ls.ReleaseIlOffset = cs.StartIlOffset;
																										ls.IlOffset = es.StartIlOffset;
																										// The Enter call is removed from the body, because
																										// the lock statement itself performs it.
																										ls.Body.Statements.RemoveAt(0);
																										// The lock replaces the try at i + 1, and removing
																										// the flag assignment moves it down to index i. The
																										// next iteration then examines the statement that
																										// followed the try.
																										block.Statements[i + 1] = ls;
																										block.Statements.RemoveAt(i);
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
				return base.VisitBlockStatement(block);
			}
		}
		/// <summary>
		/// Turns pinned locals back into fixed statements. A pinned local typed as a managed
		/// reference to T, or as string, becomes a T* or char* variable declared by the fixed
		/// statement. Three patterns are tried in order. On the first match the block is rewritten,
		/// the new fixed body is visited recursively, and the method returns without calling
		/// base.VisitBlockStatement for this block.
		/// </summary>
		private class FixedStatementOptimizer : CodeRewriterBase
		{
			/// <summary>
			/// The list is cleared per method, and declarations are removed only after the visit,
			/// because the fixed statements found during the visit now declare those variables
			/// themselves.
			/// </summary>
			public override IMethodDeclaration VisitMethodDeclaration(IMethodDeclaration method)
			{
				this.fixedVariables.Clear();
				method = base.VisitMethodDeclaration(method);
				foreach (IVariableDeclaration vda in this.fixedVariables)
				{
					RemoveVariableDeclaration(vda, method);
				}
				return method;
			}

			public override IStatement VisitBlockStatement(IBlockStatement block)
			{
				// pattern 1
				for (int i = 0; i < block.Statements.Count - 5; i++)
				{
					// Pattern 1 is the array form: if ((arr = expr) != null && arr.Length != 0)
					// goto L1; ptr = ...; goto L2; L1: ptr = arr; L2: body, optionally followed by
					// a later assignment to ptr. The loop bound keeps indices i through i + 4
					// valid with at least one statement after them. Statement i is read through
					// its label when it has one.
					IConditionStatement cs = TranslateHelper.GetLabeledTrueStatement(block, i) as IConditionStatement;
					if (cs != null)
					{
						if (cs.Then.Statements.Count == 1)
						{
							if (cs.Else.Statements.Count == 0)
							{
								IBinaryExpression bixcs = cs.Condition as IBinaryExpression;
								if (bixcs != null)
								{
									if (bixcs.Operator == BinaryOperator.BooleanAnd)
									{
										IBinaryExpression bixl = bixcs.Left as IBinaryExpression;
										IBinaryExpression bixr = bixcs.Right as IBinaryExpression;
										if (bixl != null)
										{
											if (bixl.Operator == BinaryOperator.IdentityInequality)
											{
												if (bixr != null)
												{
													if (bixr.Operator == BinaryOperator.IdentityInequality)
													{
														IAssignExpression axl = bixl.Left as IAssignExpression;
														ILiteralExpression lit1 = bixl.Right as ILiteralExpression;
														IPropertyReferenceExpression pr = bixr.Left as IPropertyReferenceExpression;
														ILiteralExpression lit2 = bixr.Right as ILiteralExpression;
														if (axl != null)
														{
															if (lit1 != null)
															{
																if (lit1.Value == null)
																{
																	if (pr != null)
																	{
																		// The variable assigned inside the null test must be
																		// the same one whose Length is compared to zero.
																		if (axl.Target.Equals(pr.Target))
																		{
																			if (pr.Property.Name == "Length")
																			{
																				if (lit2 != null)
																				{
																					if (lit2.Value != null)
																					{
																						if (lit2.Value.Equals(0))
																						{
																							IVariableReferenceExpression arrVar = axl.Target as IVariableReferenceExpression;
																							if (arrVar != null)
																							{
																								IGotoStatement got = cs.Then.Statements[0] as IGotoStatement;
																								if (got != null)
																								{
																									IAssignExpression assign1 = TranslateHelper.GetAssignExp(TranslateHelper.GetLabeledTrueStatement(block, i + 1));
																									IGotoStatement got2 = block.Statements[i + 2] as IGotoStatement;
																									IAssignExpression assign2 = TranslateHelper.GetAssignExp(TranslateHelper.GetLabeledTrueStatement(block, i + 3));
																									ILabeledStatement label1 = block.Statements[i + 3] as ILabeledStatement;
																									ILabeledStatement label2 = block.Statements[i + 4] as ILabeledStatement;
																									if (assign1 != null)
																									{
																										if (got2 != null)
																										{
																											if (assign2 != null)
																											{
																												if (assign1.Target.Equals(assign2.Target))
																												{
																													// The L1 branch must assign the tested array
																													// variable to the pointer variable.
																													if (assign2.Expression.Equals(arrVar))
																													{
																														if (label1 != null)
																														{
																															if (label1.Name == got.Name)
																															{
																																if (label2 != null)
																																{
																																	if (label2.Name == got2.Name)
																																	{
																																		IVariableReferenceExpression pointerVar = assign1.Target as IVariableReferenceExpression;
																																		if (pointerVar != null)
																																		{
																																			// GetPinnedPointerType derives the pointer type from
																																			// the pinned reference type. Its element type must
																																			// equal the array's element type, and the array
																																			// type's Dimensions list must be empty.
																																			IPointerType ptrType = GetPinnedPointerType(pointerVar.Variable.Resolve()) as IPointerType;
																																			IArrayType arrayType = TranslateHelper.GetExpressionType(axl.Expression, this.GetContainingType()) as IArrayType;
																																			if (ptrType != null)
																																			{
																																				if (arrayType != null)
																																				{
																																					if (ptrType.ElementType.Equals(arrayType.ElementType))
																																					{
																																						if (arrayType.Dimensions.Count == 0)
																																						{
																																							// Start is the L1 statement. Scanning from the end
																																							// finds the last pinned assignment after it, which
																																							// ends the fixed region.
																																							IVariableDeclaration decl = pointerVar.Variable.Resolve();
																																							// now scan up until we get the variable being set to 0 back
																																							for (int start = i + 3, j = block.Statements.Count - 1; j > start; j--)
																																							{
																																								IAssignExpression aswl = GetPinnedAssignment(block, j);
																																								if (aswl != null)
																																								{
																																									if (j > start + 1)
																																									{
																																										// When the preceding statement also assigns the
																																										// pointer variable, the two are swapped so that this
																																										// variable's assignment sits at j.
																																										aswl = SwapWithPreviousAssignment(block, j, pointerVar);
																																									}
																																									if (aswl != null)
																																									{
																																										if (aswl.Target.Equals(pointerVar))
																																										{
																																											// The pointer type must be computed before Pinned is
																																											// cleared, because GetPinnedPointerType returns null
																																											// for a variable that is not pinned.
																																											decl.VariableType = GetPinnedPointerType(decl);
																																											decl.Pinned = false;
																																											IFixedStatement fixs = new FixedStatement();
																																											fixs.Variable = decl;
																																											// The fixed expression is the original array
																																											// expression from the condition, not the temporary
																																											// array variable.
																																											fixs.Expression = axl.Expression;
																																											fixs.Body = new BlockStatement();
																																											fixs.IlOffset = cs.IlOffset;
																																											// Statements from L2 up to, but not including, the
																																											// closing assignment move into the body. Walking
																																											// downward and inserting at 0 keeps them in their
																																											// original order.
																																											for (int k = j - 1; k > start; k--)
																																											{
																																												fixs.Body.Statements.Insert(0, block.Statements[k]);
																																												block.Statements.RemoveAt(k);
																																											}
																																											ReplaceStatementAt(block, i, fixs);
																																											// These three removals drop the else-branch
																																											// assignment, its goto, and the L1 assignment. The
																																											// closing assignment then sits at i + 1 and is
																																											// cleared next. Example: [if, ptr=.., goto, L1, L2,
																																											// s, ptr=0, t] becomes [fixed{L2, s}, null, t].
																																											for (int k = 0; k < 3; k++)
																																											{
																																												block.Statements.RemoveAt(i + 1);
																																											}
																																											ReplaceStatementAt(block, i + 1, null);
																																											// The variable is recorded for declaration removal,
																																											// and its IntPtr casts in the body are stripped. The
																																											// body is then visited again so nested pinned
																																											// patterns also become fixed statements.
																																											fixedVariables.Add(decl);
																																											new IntPtrCastRemover(decl).VisitBlockStatement(fixs.Body);
																																											fixs.Body = (IBlockStatement)VisitBlockStatement(fixs.Body);
																																											return block;
																																										}
																																									}
																																								}
																																								// No closing assignment was found anywhere after L1,
																																								// so every remaining statement from L2 to the end of
																																								// the block becomes the fixed body.
																																								if (j == start + 1)
																																								{
																																									decl.VariableType = GetPinnedPointerType(decl);
																																									decl.Pinned = false;
																																									IFixedStatement fixs = new FixedStatement();
																																									fixs.Variable = decl;
																																									fixs.Expression = axl.Expression;
																																									fixs.Body = new BlockStatement();
																																									fixs.IlOffset = cs.IlOffset;
																																									for (int k = block.Statements.Count - 1; k > start; k--)
																																									{
																																										fixs.Body.Statements.Insert(0, block.Statements[k]);
																																										block.Statements.RemoveAt(k);
																																									}
																																									ReplaceStatementAt(block, i, fixs);
																																									for (int k = 0; k < 3; k++)
																																									{
																																										block.Statements.RemoveAt(i + 1);
																																									}
																																									fixedVariables.Add(decl);
																																									new IntPtrCastRemover(decl).VisitBlockStatement(fixs.Body);
																																									fixs.Body = (IBlockStatement)VisitBlockStatement(fixs.Body);
																																									return block;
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
				}
				// pattern2
				for (int i = 0; i < block.Statements.Count; i++)
				{
					// Pattern 2: try { p = expr; body } finally { <single pinned assignment> }
					// with no catch or fault becomes fixed (p = expr) { body }. The finally
					// block's assignment is only checked to be a pinned assignment and is then
					// dropped.
					ITryCatchFinallyStatement tc = TranslateHelper.GetLabeledTrueStatement(block, i) as ITryCatchFinallyStatement;
					if (tc != null)
					{
						if (tc.Try.Statements.Count > 0)
						{
							if (tc.CatchClauses.Count == 0)
							{
								if (tc.Finally.Statements.Count == 1)
								{
									if (tc.Fault.Statements.Count == 0)
									{
										IAssignExpression setter = GetPinnedAssignment(tc.Try, 0);
										if (setter != null)
										{
											IVariableReferenceExpression assignVar = setter.Target as IVariableReferenceExpression;
											// GetPinnedAssignment only returns assignments whose
											// target is a variable reference, so this cast result
											// is not null.
											IVariableDeclaration decl = assignVar.Variable.Resolve();
											if (GetPinnedAssignment(tc.Finally, 0) != null)
											{
												decl.VariableType = GetPinnedPointerType(decl);
												decl.Pinned = false;
												// The pinning assignment is taken out of the try
												// before the rest is copied, because it becomes the
												// fixed statement's own initializer.
												tc.Try.Statements.RemoveAt(0);
												IFixedStatement fixs = new FixedStatement();
												fixs.Variable = decl;
												fixs.Expression = setter.Expression;
												fixs.Body = new BlockStatement();
												fixs.IlOffset = tc.IlOffset;
												fixs.Body.Statements.AddRange(tc.Try.Statements);
												ReplaceStatementAt(block, i, fixs);
												fixedVariables.Add(decl);
												new IntPtrCastRemover(decl).VisitBlockStatement(fixs.Body);
												fixs.Body = (IBlockStatement)VisitBlockStatement(fixs.Body);
												return block;
											}
										}
									}
								}
							}
						}
					}
				}
				//pattern 3
				for (int i = 0; i < block.Statements.Count; i++)
				{
					// Pattern 3: a plain pinned assignment p = expr in the block, closed by a
					// later pinned assignment to the same variable. Example: [p = expr, a, b, p =
					// 0, c] becomes [fixed (p = expr) { a; b; }, null, c].
					IAssignExpression ae = GetPinnedAssignment(block, i);
					if (ae != null)
					{
						IVariableReferenceExpression varRef = ae.Target as IVariableReferenceExpression;
						IVariableDeclaration varDec = varRef.Variable.Resolve();
						// scan to end
						for (int j = block.Statements.Count - 1; j > i; j--)
						{
							IAssignExpression aswl = GetPinnedAssignment(block, j);
							if (aswl != null)
							{
								if (j > i + 1)
								{
									aswl = SwapWithPreviousAssignment(block, j, varRef);
								}
								if (aswl != null)
								{
									if (aswl.Target.Equals(varRef))
									{
										varDec.VariableType = GetPinnedPointerType(varDec);
										varDec.Pinned = false;
										IFixedStatement fixs = new FixedStatement();
										fixs.Variable = varDec;
										fixs.Expression = ae.Expression;
										fixs.Body = new BlockStatement();
										fixs.IlOffset = ae.IlOffset;
										// The closing assignment is cleared before the statements
										// in between are removed, while j still indexes it.
										ReplaceStatementAt(block, j, null);
										for (int k = j - 1; k > i; k--)
										{
											fixs.Body.Statements.Insert(0, block.Statements[k]);
											block.Statements.RemoveAt(k);
										}
										ReplaceStatementAt(block, i, fixs);
										fixedVariables.Add(varDec);
										new IntPtrCastRemover(varDec).VisitBlockStatement(fixs.Body);
										fixs.Body = (IBlockStatement)VisitBlockStatement(fixs.Body);
										return block;
									}
								}
							}
							// No closing assignment to p exists after i, so everything after i
							// becomes the fixed body.
							if (j == i + 1)
							{
								varDec.VariableType = GetPinnedPointerType(varDec);
								varDec.Pinned = false;
								IFixedStatement fixs = new FixedStatement();
								fixs.Variable = varDec;
								fixs.Expression = ae.Expression;
								fixs.Body = new BlockStatement();
								fixs.IlOffset = ae.IlOffset;
								for (int k = block.Statements.Count - 1; k > i; k--)
								{
									fixs.Body.Statements.Insert(0, block.Statements[k]);
									block.Statements.RemoveAt(k);
								}
								ReplaceStatementAt(block, i, fixs);
								fixedVariables.Add(varDec);
								new IntPtrCastRemover(varDec).VisitBlockStatement(fixs.Body);
								fixs.Body = (IBlockStatement)VisitBlockStatement(fixs.Body);
								return block;
							}
						}
					}
				}
				return base.VisitBlockStatement(block);
			}
			/// <summary>
			/// When the slot holds a labeled statement, only its inner statement is replaced, so
			/// goto targets naming that label stay valid. A null statement leaves the label in
			/// place with nothing under it.
			/// </summary>
			private void ReplaceStatementAt(IBlockStatement block, int index, IStatement statement)
			{
				ILabeledStatement ls = block.Statements[index] as ILabeledStatement;
				if (ls != null)
				{
					ls.Statement = statement;
				}
				else
				{
					block.Statements[index] = statement;
				}
			}

			/// <summary>
			/// Only the method body's top-level statements are searched. The first bare declaration
			/// or declaring assignment of the variable, matched by reference identity, is removed,
			/// and the search stops there.
			/// </summary>
			private void RemoveVariableDeclaration(IVariableDeclaration variable, IMethodDeclaration method)
			{
				IBlockStatement body = (IBlockStatement)method.Body;
				for (int i = 0; i < body.Statements.Count; i++)
				{
					IExpressionStatement expStmt = body.Statements[i] as IExpressionStatement;
					if (expStmt != null)
					{
						IVariableDeclarationExpression vde = expStmt.Expression as IVariableDeclarationExpression;
						if (vde != null)
						{
							if ((object)variable == (object)vde.Variable)
							{
								body.Statements.RemoveAt(i);
								return;
							}
						}
					}
					IAssignExpression assignExp = TranslateHelper.GetAssignExp(body.Statements[i]);
					if (assignExp != null)
					{
						IVariableDeclarationExpression vde = assignExp.Target as IVariableDeclarationExpression;
						if (vde != null)
						{
							if ((object)variable == (object)vde.Variable)
							{
								body.Statements.RemoveAt(i);
								return;
							}
						}
					}
				}
			}

			/// <summary>
			/// Returns the assignment at index, read through a label, only when its target is a
			/// variable reference whose declaration is pinned and convertible by
			/// GetPinnedPointerType; otherwise null.
			/// </summary>
			private IAssignExpression GetPinnedAssignment(IBlockStatement block, int index)
			{
				IAssignExpression ax = TranslateHelper.GetAssignExp(TranslateHelper.GetLabeledTrueStatement(block, index));
				if (ax != null)
				{
					IVariableReferenceExpression varRef = ax.Target as IVariableReferenceExpression;
					if (varRef != null)
					{
						IVariableDeclaration varDec = varRef.Variable.Resolve();
						if (GetPinnedPointerType(varDec) != null)
						{
							return ax;
						}
					}
				}
				return null;
			}
			/// <summary>
			/// If the statement before index assigns variableReference, the two statements swap
			/// places and that earlier assignment, now at index, is returned. Otherwise the
			/// assignment at index is returned unchanged, or null when index holds no assignment.
			/// </summary>
			private IAssignExpression SwapWithPreviousAssignment(IBlockStatement block, int index, IVariableReferenceExpression variableReference)
			{
				IAssignExpression ax = TranslateHelper.GetAssignExp(TranslateHelper.GetLabeledTrueStatement(block, index));
				if (index > 0)
				{
					IAssignExpression ax2 = TranslateHelper.GetAssignExp(TranslateHelper.GetLabeledTrueStatement(block, index - 1));
					if (ax != null && ax2 != null && ax2.Target.Equals(variableReference))
					{
						IStatement temp = block.Statements[index];
						IStatement temp2 = block.Statements[index - 1];
						block.Statements[index] = temp2;
						block.Statements[index - 1] = temp;
						return ax2;
					}
				}
				return ax;
			}
			/// <summary>
			/// A pinned variable of reference type T gives a new pointer type to T; a pinned string
			/// gives a pointer to Char, resolved relative to the containing type. Anything else,
			/// including a variable that is no longer pinned, gives null. A new PointerType object
			/// is built on every call.
			/// </summary>
			private IType GetPinnedPointerType(IVariableDeclaration variable)
			{
				if (variable.Pinned)
				{
					IReferenceType rt = variable.VariableType as IReferenceType;
					if (rt != null)
					{
						IPointerType pt = new PointerType();
						pt.ElementType = rt.ElementType;
						return pt;
					}
					else if (TranslateHelper.IsType(variable.VariableType, "System", "String"))
					{
						IPointerType pt = new PointerType();
						pt.ElementType = TranslateHelper.CreateSystemTypeReference(this.GetContainingType(), "System", "Char");
						return pt;
					}
				}
				return null;
			}
			private ArrayList fixedVariables = new ArrayList();

			/// <summary>
			/// Replaces (IntPtr)p with p itself, where p is the converted variable, matched by
			/// reference identity of its declaration. Any other cast is visited normally.
			/// </summary>
			private class IntPtrCastRemover : CodeModelRewriter
			{
				IVariableDeclaration variable;
				public IntPtrCastRemover(IVariableDeclaration variable)
				{
					this.variable = variable;
				}
				public override IExpression VisitCastExpression(ICastExpression expression)
				{
					if (TranslateHelper.IsType(expression.TargetType, "System", "IntPtr"))
					{
						IVariableReferenceExpression vr = expression.Expression as IVariableReferenceExpression;
						if (vr != null)
						{
							if ((object)vr.Variable.Resolve() == (object)this.variable)
							{
								return vr;
							}
						}
					}
					return base.VisitCastExpression(expression);
				}
			}
		}
		/// <summary>
		/// Turns x = expr; try { body } finally { dispose of x } into using (x = expr) { body }. It
		/// also accepts the form where the assignment is the first statement inside the try. The
		/// try needs no catch clauses and no fault block, the target must yield a variable
		/// declaration, and TranslateHelper.IsDisposePattern must accept the finally block for that
		/// target.
		/// </summary>
		private class UsingStatementOptimizer : CodeRewriterBase
		{
			public override IStatement VisitBlockStatement(IBlockStatement block)
			{
				for (int i = 0; i < block.Statements.Count - 1; i++)
				{
					IAssignExpression assign = TranslateHelper.GetAssignExp(TranslateHelper.GetLabeledTrueStatement(block, i));
					ITryCatchFinallyStatement tc = block.Statements[i + 1] as ITryCatchFinallyStatement;
					// 0 means the assignment is the statement before the try; 1 means it is the
					// try's first statement.
					int offset = 0;
					// The assignment-inside-try form is checked only when statement i is not an
					// assignment and statement i + 1 is not a try.
					if (assign == null && tc == null)
					{
						tc = TranslateHelper.GetLabeledTrueStatement(block, i) as ITryCatchFinallyStatement;
						if (tc != null)
						{
							if (tc.Try.Statements.Count > 0)
							{
								assign = TranslateHelper.GetAssignExp(tc.Try.Statements[0]);
								offset = 1;
							}
						}
					}
					if (assign != null && tc != null)
					{
						if (tc.CatchClauses.Count == 0)
						{
							if (tc.Fault.Statements.Count == 0)
							{
								IExpression assignTarget = assign.Target;
								IExpression lastAssignValue = assign.Expression;
								if (TranslateHelper.GetVariableDeclaration(assignTarget) != null && TranslateHelper.IsDisposePattern(tc.Finally, assignTarget))
								{
									IUsingStatement us = new UsingStatement();
									// The whole assignment becomes the using expression, so the
									// declaration stays in the using header.
									us.Expression = assign;
									us.Body = tc.Try;
									us.IlOffset = lastAssignValue.IlOffset;
									if (offset == 1)
									{
										// In the inner form the assignment now lives in the using
										// header, so it is removed from the body.
										us.Body.Statements.RemoveAt(0);
									}
									// A label on statement i is kept by replacing only its inner
									// statement.
									ILabeledStatement ls = block.Statements[i] as ILabeledStatement;
									if (ls != null)
									{
										ls.Statement = us;
									}
									else
									{
										block.Statements[i] = us;
									}
									if (offset == 0)
									{
										// In the outer form the try at i + 1 has been absorbed
										// into the using statement. In the inner form the try at i
										// itself was replaced, so nothing else is removed.
										block.Statements.RemoveAt(i + 1);
									}
								}
							}
						}
					}
				}
				return base.VisitBlockStatement(block);
			}
		}
		private partial class SwitchStatementOptimizer : CodeRewriterBase
		{
			IDictionary fieldSubstitutions;
			/// <summary>
			/// Folds an expression to a boxed int, or returns null. It accepts int literals,
			/// bitwise OR of two foldable operands, and fields that pass
			/// TranslateHelper.IsSelfTypedStaticField, which are folded through their initializer.
			/// Example: A | 4, where A's initializer is the literal 1, gives 5. A long literal, a
			/// field with no initializer, or any other expression gives null.
			/// </summary>
			public static object EvaluateConstant(IExpression expression)
			{
				IBinaryExpression bx = expression as IBinaryExpression;
				if (bx != null)
				{
					if (bx.Operator == BinaryOperator.BitwiseOr)
					{
						object left = EvaluateConstant(bx.Left);
						object right = EvaluateConstant(bx.Right);
						if (left != null && left is int && right != null && right is int)
						{
							return ((int)left | (int)right);
						}
					}
				}
				ILiteralExpression le = expression as ILiteralExpression;
				if (le != null)
				{
					if (le.Value != null)
					{
						if (le.Value is int)
						{
							return le.Value;
						}
					}
				}
				IFieldReferenceExpression fre = expression as IFieldReferenceExpression;
				if (fre != null)
				{
					if (TranslateHelper.IsSelfTypedStaticField(fre))
					{
						IFieldDeclaration fd = fre.Field.Resolve();
						if (fd != null)
						{
							return EvaluateConstant(fd.Initializer);
						}
					}
				}
				return null;
			}
			/// <summary>
			/// Field values are collected with a FieldValueCollector before the base visit, so
			/// fieldSubstitutions is filled in while this method's body is rewritten.
			/// </summary>
			public override IMethodDeclaration VisitMethodDeclaration(IMethodDeclaration method)
			{
				FieldValueCollector dd = new FieldValueCollector();
				dd.VisitMethodDeclaration(method);
				this.fieldSubstitutions = dd.GetStateTable();
				return base.VisitMethodDeclaration(method);
			}
		}
	}
}
