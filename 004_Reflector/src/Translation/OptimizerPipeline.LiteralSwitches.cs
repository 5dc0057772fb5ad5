/*
 * Rewrites if chains that compare one variable against constants into switch statements, working
 * on each block's statement list in place. VisitBlockStatement runs ten passes in a fixed order,
 * then hands the block to the base visitor for nested blocks. The early passes only reshape code:
 * they negate conditions, swap branches and hoist Then bodies so that later passes find the form
 * `if ((v = e) != null) { if (v == c) ... }`. AddSwitchCases and ExtractCaseCondition turn each if
 * into switch cases. GreaterThanPattern does a similar conversion during its own walk, keeping the
 * enclosing if and a loop-end label in fields that it saves and restores around each child visit.
 */
using System;
using Reflector.Cloning;
using Reflector.CodeModel;

namespace Reflector.Translation
{
	internal partial class OptimizerPipeline : CodeModelRewriter
	{
		private partial class LiteralSwitchStatementOptimizer : OptimizerPipeline.CodeRewriterBase
		{
			/// <summary>
			/// The passes mutate block.Statements while iterating, so each loop re-reads Count on
			/// every step. Statements inserted at i + 1 are therefore visited by the same pass
			/// later.
			/// </summary>
			public override IStatement VisitBlockStatement(IBlockStatement block)
			{
				// The cast throws if the current member is not a method declaration. The method is
				// later used as the scope for variable-usage checks.
				IMethodDeclaration method = (IMethodDeclaration)GetCurrentMember();
				for (int i = 0; i < block.Statements.Count; i++)
				{
					IConditionStatement item = block.Statements[i] as IConditionStatement;
					// First pass: an if whose branches are both non-empty and whose condition
					// null-checks a primitive or string variable.
					if (item != null && item.Then.Statements.Count > 0 && item.Else.Statements.Count > 0)
					{
						IVariableReferenceExpression variable = TranslateHelper.GetNullCheckedVariable(item.Condition, true);
						if (variable != null && TranslateHelper.IsPrimitiveOrString(TranslateHelper.GetExpressionType(variable, GetContainingType())))
						{
							// The Else must end, looking through a label, in a goto or a statement
							// that always returns. Otherwise the Then statements hoisted after the
							// if could be reached by falling out of the Else.
							IStatement labeledTrueStatement = TranslateHelper.GetLabeledTrueStatement(item.Else, item.Else.Statements.Count - 1);
							if (labeledTrueStatement is IGotoStatement || TranslateHelper.AlwaysReturns(labeledTrueStatement))
							{
								if (this.AllBranchesExit(item.Then, variable))
								{
									IExpression newCondition = TranslateHelper.GetNegatedCondition(item.Condition);
									if (newCondition != null)
									{
										// Statements are moved in reverse and each is inserted at
										// i + 1, which keeps their order. For Then [a, b, c], c is
										// inserted first, then b before it, then a, giving if, a,
										// b, c.
										for (int j = item.Then.Statements.Count - 1; j >= 0; j--)
										{
											block.Statements.Insert(i + 1, item.Then.Statements[j]);
											item.Then.Statements.RemoveAt(j);
										}
										// The old Else becomes the Then of the negated condition.
										// The old Then now runs as plain code after the if, which
										// is only equivalent because AllBranchesExit showed that
										// every one of its statements exits.
										item.Then.Statements.AddRange(item.Else.Statements);
										item.Else.Statements.Clear();
										item.Condition = newCondition;
									}
								}
							}
						}
					}
				}
				// Second pass: `if ((v = e) != null) { if (v != ...) {...} else {...} }` directly
				// followed by a goto. The bound stops one short because the loop reads i + 1.
				for (int i = 0; i < (block.Statements.Count - 1); i++)
				{
					IConditionStatement item = block.Statements[i] as IConditionStatement;
					IGotoStatement gotoStatement = block.Statements[i + 1] as IGotoStatement;
					if (item != null && item.Then.Statements.Count == 1 && item.Else.Statements.Count == 0 && gotoStatement != null && TranslateHelper.IsComparisonToNull(item.Condition, BinaryOperator.IdentityInequality))
					{
						IConditionStatement innerItem = item.Then.Statements[0] as IConditionStatement;
						if (innerItem != null)
						{
							// IsComparisonToNull has matched this condition, so it is taken to be
							// a binary expression. Its left side must be the assignment that loads
							// the variable.
							IBinaryExpression binary1 = (IBinaryExpression)item.Condition;
							IAssignExpression innerAssign1 = binary1.Left as IAssignExpression;
							if (innerAssign1 != null && innerItem.Then.Statements.Count > 0 && innerItem.Else.Statements.Count > 0)
							{
								IBinaryExpression innerBinary = innerItem.Condition as IBinaryExpression;
								IVariableReferenceExpression variable = innerAssign1.Target as IVariableReferenceExpression;
								if (variable != null && innerBinary != null && innerBinary.Left.Equals(variable) && innerBinary.Operator == BinaryOperator.IdentityInequality && this.AllBranchesExit(innerItem.Then, variable))
								{
									IExpression tempCondition = TranslateHelper.GetNegatedCondition(innerItem.Condition);
									if (tempCondition != null)
									{
										// The inner Then statements go into the outer Then from
										// index 1, just after the inner if, keeping their order.
										for (int k = innerItem.Then.Statements.Count - 1; k >= 0; k--)
										{
											item.Then.Statements.Insert(1, innerItem.Then.Statements[k]);
											innerItem.Then.Statements.RemoveAt(k);
										}
										innerItem.Then.Statements.AddRange(innerItem.Else.Statements);
										innerItem.Else.Statements.Clear();
										innerItem.Condition = tempCondition;
										// The inverted inner if ends with the goto that follows
										// the outer if, so its new branch leaves the same way as
										// the code after the outer if.
										innerItem.Then.Statements.Add(gotoStatement);
									}
								}
							}
						}
					}
				}
				// Third pass: `if (a && (v = e) != null) { v = String.IsInterned(v); ... }` is
				// split into `if (a) { if ((v = e) != null) {...} }`. The fifth pass can then
				// match the inner if directly.
				for (int i = 0; i < block.Statements.Count; i++)
				{
					IConditionStatement item = TranslateHelper.GetLabeledTrueStatement(block, i) as IConditionStatement;
					if (item != null && item.Then.Statements.Count > 1 && item.Else.Statements.Count == 0)
					{
						IBinaryExpression binary1 = item.Condition as IBinaryExpression;
						if (binary1 != null && binary1.Operator == BinaryOperator.BooleanAnd)
						{
							if (TranslateHelper.IsComparisonToNull(binary1.Right, BinaryOperator.IdentityInequality))
							{
								IBinaryExpression innerBinary = (IBinaryExpression)binary1.Right;
								IAssignExpression innerAssign1 = innerBinary.Left as IAssignExpression;
								if (innerAssign1 != null)
								{
									IVariableReferenceExpression variable = innerAssign1.Target as IVariableReferenceExpression;
									if (variable != null)
									{
										if (IsStringInternAssign(TranslateHelper.GetAssignExp(item.Then.Statements[0]), variable))
										{
											IConditionStatement newItem = new Reflector.CodeModel.Memory.ConditionStatement();
											newItem.Condition = binary1.Right;
											newItem.Then = new Reflector.CodeModel.Memory.BlockStatement();
											newItem.Else = new Reflector.CodeModel.Memory.BlockStatement();
											// The new inner if takes the IL offset of the &&
											// expression it was split from.
											newItem.IlOffset = binary1.IlOffset;
											newItem.Then.Statements.AddRange(item.Then.Statements);
											item.Then.Statements.Clear();
											item.Then.Statements.Add(newItem);
											item.Condition = binary1.Left;
										}
									}
								}
							}
						}
					}
				}
				// Fourth pass: negating the test of an if with two empty branches keeps any side
				// effect in the condition, such as the assignment. It changes only which empty
				// branch runs, so the flip is free and puts the test into the form the later
				// passes match.
				for (int i = 0; i < block.Statements.Count; i++)
				{
					IConditionStatement item = block.Statements[i] as IConditionStatement;
					if (item != null && item.Then.Statements.Count == 0 && item.Else.Statements.Count == 0)
					{
						if (TranslateHelper.GetNullCheckedVariable(item.Condition, true) != null)
						{
							IExpression newExpression = TranslateHelper.GetNegatedCondition(item.Condition);
							if (newExpression != null)
							{
								item.Condition = newExpression;
							}
						}
					}
				}
				// Fifth pass: `if ((v = e) != null) { [v = String.IsInterned(v);] if (v == c1) ...
				// }`, possibly behind a label, becomes `switch (e) { case c1: ... }`.
				for (int i = 0; i < block.Statements.Count; i++)
				{
					IConditionStatement item = TranslateHelper.GetLabeledTrueStatement(block, i) as IConditionStatement;
					if (item != null)
					{
						if (item.Then.Statements.Count > 1)
						{
							if (item.Else.Statements.Count == 0)
							{
								if (TranslateHelper.IsComparisonToNull(item.Condition, BinaryOperator.IdentityInequality))
								{
									IBinaryExpression binary1 = (IBinaryExpression)item.Condition;
									IAssignExpression assign3 = binary1.Left as IAssignExpression;
									if (assign3 != null)
									{
										IVariableReferenceExpression variable = assign3.Target as IVariableReferenceExpression;
										if (variable != null)
										{
											int j = 0;
											// A leading IsInterned reassignment is not a case and
											// is skipped. With four Then statements where the
											// first is that call, j is 1 and cases holds three.
											if (IsStringInternAssign(TranslateHelper.GetAssignExp(item.Then.Statements[0]), variable))
											{
												j = 1;
											}
											// The variable disappears from the switch, so the
											// conversion is done only when VariableUsageChecker
											// reports it unused for this if within the method.
											if (!OptimizerPipeline.VariableUsageChecker.IsVariableUsedIn(variable.Variable.Resolve(), item, method))
											{
												IStatement[] cases = new IStatement[item.Then.Statements.Count - j];
												int k;
												for (k = j; k < item.Then.Statements.Count; k++)
												{
													cases[k - j] = item.Then.Statements[k];
												}
												ISwitchStatement switchStatement = new Reflector.CodeModel.Memory.SwitchStatement();
												// The switch tests the assigned expression itself,
												// because the assignment to the variable is dropped.
												switchStatement.Expression = assign3.Expression;
												bool valid = true;
												// AddSwitchCases copies statements into new case
												// bodies without removing them from the if. If any
												// case fails, the half-built switch is simply
												// discarded and the block is left as it was.
												for (int c = 0; c < cases.Length; c++)
												{
													// Only the final statement may end without a jump.
													// For it, AddSwitchCases appends a break.
													bool isLast = c == cases.Length - 1;
													if (!AddSwitchCases(switchStatement, variable, cases[c], isLast, null))
													{
														valid = false;
														break;
													}
												}
												if (valid)
												{
													// If the statement is a label wrapping the if, the
													// label keeps its place and now wraps the switch, so
													// gotos to it stay valid.
													ILabeledStatement labeledStatement = block.Statements[i] as ILabeledStatement;
													if (labeledStatement != null)
													{
														labeledStatement.Statement = switchStatement;
													}
													else
													{
														block.Statements[i] = switchStatement;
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
				// Sixth pass: the same conversion when the assignment is its own statement before
				// `if (v != null)`. Both inequality operators are accepted, but only against a
				// literal null.
				for (int i = 0; i < (block.Statements.Count - 1); i++)
				{
					IAssignExpression assign1 = TranslateHelper.GetAssignExp(block.Statements[i]);
					IConditionStatement item = block.Statements[i + 1] as IConditionStatement;
					if (assign1 != null && item != null && item.Then.Statements.Count > 0 && item.Else.Statements.Count == 0)
					{
						IVariableReferenceExpression variable = assign1.Target as IVariableReferenceExpression;
						IBinaryExpression binary1 = item.Condition as IBinaryExpression;
						if (variable != null && binary1 != null && variable.Equals(binary1.Left))
						{
							if (binary1.Operator == BinaryOperator.IdentityInequality || binary1.Operator == BinaryOperator.ValueInequality)
							{
								ILiteralExpression nullLiteral = binary1.Right as ILiteralExpression;
								if (nullLiteral != null && nullLiteral.Value == null)
								{
									if (!OptimizerPipeline.VariableUsageChecker.IsVariableUsedIn(variable.Variable.Resolve(), item, method))
									{
										IStatement[] cases = new IStatement[item.Then.Statements.Count];
										// The cases are taken from a snapshot array of the Then
										// statements.
										item.Then.Statements.CopyTo(cases, 0);
										ISwitchStatement switchStatement = new Reflector.CodeModel.Memory.SwitchStatement();
										switchStatement.Expression = assign1.Expression;
										bool valid = true;
										for (int j = 0; j < cases.Length; j++)
										{
											bool isLast = j == cases.Length - 1;
											if (!AddSwitchCases(switchStatement, variable, cases[j], isLast, null))
											{
												valid = false;
												break;
											}
										}
										if (valid)
										{
											// The switch replaces the assignment, and the if after
											// it is removed, so two statements become one.
											block.Statements[i] = switchStatement;
											block.Statements.RemoveAt(i + 1);
										}
									}
								}
							}
						}
					}
				}
				// Seventh pass: `if (check v) { if (test of v) ... } else {...}` gets negated and
				// its branches swapped. The nested test then sits in the Else as a single
				// statement, which AddSwitchCases follows as an else-if. Enum variables are
				// accepted here too.
				for (int i = 0; i < block.Statements.Count; i++)
				{
					IConditionStatement item = block.Statements[i] as IConditionStatement;
					if (item != null && item.Then.Statements.Count == 1 && item.Else.Statements.Count > 0)
					{
						IVariableReferenceExpression variable = TranslateHelper.GetNullCheckedVariable(item.Condition, true);
						if (variable != null)
						{
							IType variableType = TranslateHelper.GetExpressionType(variable, GetContainingType());
							if (TranslateHelper.IsPrimitiveOrString(variableType) || TranslateHelper.IsEnumType(variableType))
							{
								IConditionStatement innerItem = item.Then.Statements[0] as IConditionStatement;
								if (innerItem != null)
								{
									IVariableReferenceExpression innerVariable = TranslateHelper.GetNullCheckedVariable(innerItem.Condition, false);
									if (innerVariable != null && variable.Equals(innerVariable))
									{
										IExpression tempCondition = TranslateHelper.GetNegatedCondition(item.Condition);
										if (tempCondition != null)
										{
											IBlockStatement tmp = item.Else;
											item.Else = item.Then;
											item.Then = tmp;
											item.Condition = tempCondition;
										}
									}
								}
							}
						}
					}
				}
				// Eighth pass: an if whose Then is a run of ifs ending in a jump, followed by
				// statements up to the next jump at index j.
				for (int i = 0; i < (block.Statements.Count - 1); i++)
				{
					IConditionStatement item = block.Statements[i] as IConditionStatement;
					if (item != null && item.Then.Statements.Count > 1 && item.Else.Statements.Count == 0)
					{
						// FindNextJumpIndex gives -1 when no later jump is found in the block.
						int j = TranslateHelper.FindNextJumpIndex(block, i + 1);
						if (j != -1 && TranslateHelper.IsJumpStatement(item.Then.Statements[item.Then.Statements.Count - 1]))
						{
							IVariableReferenceExpression variable = TranslateHelper.GetNullCheckedVariable(item.Condition, true);
							if (variable != null && TranslateHelper.IsPrimitiveOrString(TranslateHelper.GetExpressionType(variable, GetContainingType())) && AllLeadingAreConditions(item.Then, 0, item.Then.Statements.Count - 1))
							{
								IExpression tempCondition = TranslateHelper.GetNegatedCondition(item.Condition);
								if (tempCondition != null)
								{
									IBlockStatement hold = new Reflector.CodeModel.Memory.BlockStatement();
									// Statements from i + 1 through j move into hold, in order.
									// For i = 0 and j = 3, k runs 2, 1, 0, and each removal at
									// index 1 takes the next statement, so three are moved.
									for (int k = (j - (i + 1)); k >= 0; k--)
									{
										hold.Statements.Add(block.Statements[i + 1]);
										block.Statements.RemoveAt(i + 1);
									}
									for (int k = item.Then.Statements.Count - 1; k >= 0; k--)
									{
										block.Statements.Insert(i + 1, item.Then.Statements[k]);
										item.Then.Statements.RemoveAt(k);
									}
									// After the swap, the negated if guards the statements that
									// used to follow it, and the former Then bodies run straight
									// after it.
									item.Then.Statements.AddRange(hold.Statements);
									item.Condition = tempCondition;
									item.IlOffset = tempCondition.IlOffset;
								}
							}
						}
					}
				}
				// Ninth pass: `if (check) { ifs...; goto X; }` directly followed by a label L. The
				// Then is hoisted between the if and L, and the if is left jumping to L under the
				// negated condition.
				for (int i = 0; i < (block.Statements.Count - 1); i++)
				{
					IConditionStatement item = block.Statements[i] as IConditionStatement;
					if (item != null && item.Then.Statements.Count > 1 && item.Else.Statements.Count == 0)
					{
						ILabeledStatement label = block.Statements[i + 1] as ILabeledStatement;
						IGotoStatement gotoStatement = item.Then.Statements[item.Then.Statements.Count - 1] as IGotoStatement;
						if (label != null && gotoStatement != null && TranslateHelper.GetNullCheckedVariable(item.Condition, true) != null && AllLeadingAreConditions(item.Then, 0, item.Then.Statements.Count - 1))
						{
							IExpression tempCondition = TranslateHelper.GetNegatedCondition(item.Condition);
							if (tempCondition != null)
							{
								int k;
								for (k = item.Then.Statements.Count - 1; k >= 0; k--)
								{
									block.Statements.Insert(i + 1, item.Then.Statements[k]);
									item.Then.Statements.RemoveAt(k);
								}
								// The new goto carries the same -2 offset as the other statements
								// this file builds itself.
								IGotoStatement tempStatement = new Reflector.CodeModel.Memory.GotoStatement();
								tempStatement.Name = label.Name;
								tempStatement.IlOffset = -2;
								item.Then.Statements.Clear();
								item.Then.Statements.Add(tempStatement);
								item.Condition = tempCondition;
							}
						}
					}
				}
				// Tenth pass: `if (v <= c) { switch (v) {no default}; goto F; } if (check v) goto
				// F; L:` needs three statements, so the bound stops two short.
				for (int i = 0; i < (block.Statements.Count - 2); i++)
				{
					IConditionStatement item = block.Statements[i] as IConditionStatement;
					if (item != null && item.Then.Statements.Count == 2 && item.Else.Statements.Count == 0)
					{
						ISwitchStatement switchStatement = item.Then.Statements[0] as ISwitchStatement;
						IGotoStatement finish = item.Then.Statements[1] as IGotoStatement;
						if (switchStatement != null && finish != null && !TranslateHelper.HasDefaultCase(switchStatement))
						{
							IBinaryExpression binary1 = item.Condition as IBinaryExpression;
							if (binary1 != null && binary1.Operator == BinaryOperator.LessThanOrEqual)
							{
								IVariableReferenceExpression variable = binary1.Left as IVariableReferenceExpression;
								ILiteralExpression literal = binary1.Right as ILiteralExpression;
								if (variable != null && literal != null && literal.Value != null && TranslateHelper.IsPrimitiveOrString(TranslateHelper.GetExpressionType(variable, GetContainingType())) && variable.Equals(switchStatement.Expression))
								{
									IConditionStatement secondIf = block.Statements[i + 1] as IConditionStatement;
									if (secondIf != null)
									{
										ILabeledStatement labeledLoopEnd = block.Statements[i + 2] as ILabeledStatement;
										if (labeledLoopEnd != null && secondIf.Then.Statements.Count == 1 && secondIf.Else.Statements.Count == 0)
										{
											IVariableReferenceExpression innerVariable = TranslateHelper.GetNullCheckedVariable(secondIf.Condition, true);
											IGotoStatement innerGoto = secondIf.Then.Statements[0] as IGotoStatement;
											// The second if must test the same variable as the
											// switch and jump to the same label F as the first if.
											if (innerVariable != null && innerVariable.Equals(variable) && innerGoto != null && innerGoto.Name.Equals(finish.Name))
											{
												IExpression finalIf = TranslateHelper.GetNegatedCondition(secondIf.Condition);
												if (finalIf != null)
												{
													IGotoStatement begin = new Reflector.CodeModel.Memory.GotoStatement();
													begin.Name = labeledLoopEnd.Name;
													begin.IlOffset = -2;
													IConditionCase branch = new Reflector.CodeModel.Memory.ConditionCase();
													// The second if becomes a one-case switch whose case
													// jumps to L. The case constant comes from the
													// negated test.
													branch.Condition = LiteralSwitchStatementOptimizer.ExtractCaseCondition(finalIf, innerVariable);
													branch.Body = new Reflector.CodeModel.Memory.BlockStatement();
													branch.Body.Statements.Add(begin);
													ISwitchStatement tmp = new Reflector.CodeModel.Memory.SwitchStatement();
													tmp.Expression = innerVariable;
													tmp.Cases.Add(branch);
													block.Statements[i + 1] = tmp;
													// The original goto F is placed after the new switch
													// and before L. Values that match the case go to L,
													// and all others reach goto F.
													block.Statements.Insert(i + 2, innerGoto);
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

			/// <summary>
			/// Checks that the first count statements of the block are ifs. Callers pass Count - 1,
			/// so the trailing jump is excluded: [if, if, goto] with count 2 gives true.
			/// </summary>
			private static bool AllLeadingAreConditions(IBlockStatement block, int start, int count)
			{
				for (int k = 0; k < count; k++)
				{
					if (!(block.Statements[k] is IConditionStatement))
					{
						return false;
					}
				}
				return true;
			}
			/// <summary>
			/// Appends cases for one if, and through recursion its single-statement else-if chain,
			/// and returns false when the if cannot be expressed as cases. Cases already appended
			/// before a false result stay in the switch: the callers at 164 and 214 discard the
			/// whole switch, while GreaterThanPattern trims it back to its earlier case count.
			/// </summary>
			private static bool AddSwitchCases(ISwitchStatement switchStatement, IVariableReferenceExpression variable, IStatement currentStatement, bool isLast, ILabeledStatement label)
			{
				IConditionStatement item = currentStatement as IConditionStatement;
				if (item != null)
				{
					// The Then must not read the variable, because the switch no longer assigns
					// it. The Else may hold at most one statement, the next link of the chain.
					if (item.Then.Statements.Count > 0 && item.Else.Statements.Count <= 1 && !OptimizerPipeline.VariableUsageChecker.IsVariableUsedIn(variable.Variable.Resolve(), item.Then))
					{
						IExpression currentCondition = ExtractCaseCondition(item.Condition, variable);
						// A constant that already has a case makes this if fail rather than
						// produce a duplicate label.
						if (currentCondition != null && !TranslateHelper.SwitchHasCaseFor(switchStatement, currentCondition))
						{
							IConditionCase caze = new Reflector.CodeModel.Memory.ConditionCase();
							caze.Condition = currentCondition;
							caze.Body = new Reflector.CodeModel.Memory.BlockStatement();
							caze.Body.Statements.AddRange(item.Then.Statements);
							IStatement lastInBlock = TranslateHelper.GetLabeledTrueStatement(item.Then, item.Then.Statements.Count - 1);
							// A body that ends, looking through a label, in a goto or an
							// always-returning statement cannot fall through and is added
							// unchanged.
							if (lastInBlock is IGotoStatement || TranslateHelper.AlwaysReturns(lastInBlock))
							{
								switchStatement.Cases.Add(caze);
							}
							else
							{
								// A body that falls off its end is allowed only as the last case.
								// It then gets a goto to the label given by the caller, or a
								// break, so control leaves the switch the way it left the if.
								if (!isLast)
								{
									return false;
								}
								if (label != null)
								{
									IGotoStatement gotoStatement = new Reflector.CodeModel.Memory.GotoStatement();
									gotoStatement.Name = label.Name;
									gotoStatement.IlOffset = -2;
									caze.Body.Statements.Add(gotoStatement);
								}
								else
								{
									IBreakStatement breakStatement = new Reflector.CodeModel.Memory.BreakStatement();
									breakStatement.IlOffset = -2;
									caze.Body.Statements.Add(breakStatement);
								}
								switchStatement.Cases.Add(caze);
							}
							// An empty Else ends the chain successfully. A single Else statement
							// is converted as the new last case.
							return item.Else.Statements.Count != 1 || AddSwitchCases(switchStatement, variable, item.Else.Statements[0], true, null);
						}
					}
					// An if with two empty branches is accepted only as the last one, giving `case
					// c: break;`. For example, `if (v == "x") {}` becomes exactly that case.
					if (item.Then.Statements.Count == 0 && item.Else.Statements.Count == 0)
					{
						if (isLast)
						{
							IExpression currentCondition = ExtractCaseCondition(item.Condition, variable);
							if (currentCondition != null && !TranslateHelper.SwitchHasCaseFor(switchStatement, currentCondition))
							{
								IConditionCase caze = new Reflector.CodeModel.Memory.ConditionCase();
								caze.Condition = currentCondition;
								caze.Body = new Reflector.CodeModel.Memory.BlockStatement();
								Reflector.CodeModel.Memory.BreakStatement breakStatement = new Reflector.CodeModel.Memory.BreakStatement();
								breakStatement.IlOffset = -2;
								caze.Body.Statements.Add(breakStatement);
								switchStatement.Cases.Add(caze);
								return true;
							}
						}
					}
				}
				return false;
			}

			/// <summary>
			/// Returns the case constant for `v == c`, where c is a constant or static field. For
			/// `v == a || v == b` it returns a new `a || b` built from the constants, recursing so
			/// that `(v == a || v == b) || v == c` gives `(a || b) || c`. Any other shape, or
			/// either side of an OR failing, gives null.
			/// </summary>
			private static IExpression ExtractCaseCondition(IExpression expression, IVariableReferenceExpression variable)
			{
				IBinaryExpression binary = expression as IBinaryExpression;
				if (binary != null)
				{
					if (binary.Operator == BinaryOperator.IdentityEquality || binary.Operator == BinaryOperator.ValueEquality)
					{
						if (binary.Left.Equals(variable) && TranslateHelper.IsConstantOrStaticField(binary.Right))
						{
							return binary.Right;
						}
					}
					if (binary.Operator == BinaryOperator.BooleanOr)
					{
						IExpression newLeft = LiteralSwitchStatementOptimizer.ExtractCaseCondition(binary.Left, variable);
						IExpression newRight = LiteralSwitchStatementOptimizer.ExtractCaseCondition(binary.Right, variable);
						if (newLeft != null && newRight != null)
						{
							IBinaryExpression newBinaryExpression = new Reflector.CodeModel.Memory.BinaryExpression();
							newBinaryExpression.Operator = BinaryOperator.BooleanOr;
							newBinaryExpression.Left = newLeft;
							newBinaryExpression.Right = newRight;
							newBinaryExpression.IlOffset = -2;
							return newBinaryExpression;
						}
					}
				}
				return null;
			}
			/// <summary>
			/// True only when every statement is an if with an empty Else that tests the same
			/// variable and ends, looking through a label, in a return or goto. An empty block
			/// gives true.
			/// </summary>
			private bool AllBranchesExit(IBlockStatement block, IVariableReferenceExpression variable)
			{
				for (int k = 0; k < block.Statements.Count; k++)
				{
					IConditionStatement item = block.Statements[k] as IConditionStatement;
					if (item != null && item.Then.Statements.Count > 0 && item.Else.Statements.Count == 0)
					{
						IVariableReferenceExpression innerVariable = TranslateHelper.GetNullCheckedVariable(item.Condition, false);
						if (innerVariable != null && innerVariable.Equals(variable))
						{
							IStatement last = TranslateHelper.GetLabeledTrueStatement(item.Then, item.Then.Statements.Count - 1);
							IMethodReturnStatement methodReturn = last as IMethodReturnStatement;
							IGotoStatement gotoStatement = last as IGotoStatement;
							if (methodReturn != null || gotoStatement != null)
							{
								continue;
							}
						}
					}
					return false;
				}
				return true;
			}
			/// <summary>
			/// Matches `v = String.IsInterned(v)`, where both the target and the first call
			/// argument are the given variable.
			/// </summary>
			private static bool IsStringInternAssign(IExpression expression, IVariableReferenceExpression variable)
			{
				IAssignExpression assign = expression as IAssignExpression;
				if (assign != null && variable.Equals(assign.Target) && TranslateHelper.IsGenericMethodCall(assign.Expression, "System", "String", 0, "IsInterned", 0, 1))
				{
					IMethodInvokeExpression method = (IMethodInvokeExpression)assign.Expression;
					if (method.Arguments[0].Equals(variable))
					{
						return true;
					}
				}
				return false;
			}

			private partial class GreaterThanPattern : OptimizerPipeline.CodeRewriterBase
			{
				/// <summary>
				/// The enclosing if of the statement being visited, set by the second loop of
				/// VisitBlockStatement. It is used as the wider usage scope and by
				/// IsUsedInPreviousCondition.
				/// </summary>
				private IConditionStatement previousCondition;
				private IBlockStatement currentBlock;
				private int currentIndex;
				/// <summary>
				/// The name of a label directly after a while loop, used by ContainsLoopExit.
				/// </summary>
				private string pendingLabelName;

				/// <summary>
				/// First converts the ifs in this block, then visits each statement itself with the
				/// context fields set. It does not call the base visitor on the block, so nested
				/// blocks are reached only through VisitStatement.
				/// </summary>
				public override IStatement VisitBlockStatement(IBlockStatement block)
				{
					IMethodDeclaration method = (IMethodDeclaration)GetCurrentMember();
					for (int i = 0; i < block.Statements.Count; i++)
					{
						IConditionStatement item = TranslateHelper.GetLabeledTrueStatement(block, i) as IConditionStatement;
						if (item != null && item.Then.Statements.Count > 0)
						{
							IVariableReferenceExpression variable = TranslateHelper.GetNullCheckedVariable(item.Condition, false);
							if (variable != null)
							{
								IType variableType = TranslateHelper.GetExpressionType(variable, GetContainingType());
								if (TranslateHelper.IsPrimitiveOrString(variableType) || TranslateHelper.IsEnumType(variableType))
								{
									// This step is skipped when the enclosing if or the preceding
									// statement also deals with the variable, or when the block
									// holds a break or a jump to the loop-end label.
									if (!IsUsedInPreviousCondition(variable) && !IsPrecededByRelatedStatement(block, i - 1, variable) && !ContainsLoopExit(block))
									{
										if (item.Else.Statements.Count == 0 && !OptimizerPipeline.VariableUsageChecker.IsVariableUsedIn(variable.Variable.Resolve(), item.Then))
										{
											ISwitchStatement switchStatement = new Reflector.CodeModel.Memory.SwitchStatement();
											switchStatement.Expression = variable;
											if (LiteralSwitchStatementOptimizer.AddSwitchCases(switchStatement, variable, item, true, null))
											{
												IBinaryExpression binary = item.Condition as IBinaryExpression;
												// An OR condition becomes a switch on its own,
												// without taking in the statements that follow.
												if (binary != null && binary.Operator == BinaryOperator.BooleanOr)
												{
													TranslateHelper.ReplaceStatementAt(block, i, switchStatement);
												}
												else
												{
													// Otherwise, following statements are taken in while
													// each converts as a case. Each one is given the
													// label two positions after it, so a body that falls
													// through jumps to where the if chain would
													// continue.
													int next = i + 1;
													while (next < block.Statements.Count)
													{
														ILabeledStatement label = null;
														if (next < block.Statements.Count - 1)
														{
															label = block.Statements[next + 1] as ILabeledStatement;
														}
														int caseCount = switchStatement.Cases.Count;
														if (!LiteralSwitchStatementOptimizer.AddSwitchCases(switchStatement, variable, block.Statements[next], true, label))
														{
															// A failed attempt may have added cases before
															// failing. They are removed back to caseCount; if
															// the count was 2 and one case was added, the switch
															// returns to 2 cases.
															while (switchStatement.Cases.Count > caseCount)
															{
																switchStatement.Cases.RemoveAt(switchStatement.Cases.Count - 1);
															}
															break;
														}
														// After the removal, next already indexes the
														// following statement, so it is not incremented.
														block.Statements.RemoveAt(next);
														TranslateHelper.ReplaceStatementAt(block, i, switchStatement);
													}
												}
											}
										}
										// Separate from the branch at 545, which needs an empty
										// Else. A single-statement Else is an else-if chain,
										// checked for usage across the enclosing if when there is
										// one.
										if (item.Else.Statements.Count == 1)
										{
											IStatement scope = previousCondition != null ? previousCondition : item;
											if (!OptimizerPipeline.VariableUsageChecker.IsVariableUsedIn(variable.Variable.Resolve(), scope, method))
											{
												ISwitchStatement switchStatement = new Reflector.CodeModel.Memory.SwitchStatement();
												switchStatement.Expression = variable;
												if (LiteralSwitchStatementOptimizer.AddSwitchCases(switchStatement, variable, item, true, null))
												{
													TranslateHelper.ReplaceStatementAt(block, i, switchStatement);
												}
											}
										}
									}
								}
							}
						}
					}
					for (int i = 0; i < block.Statements.Count; i++)
					{
						// Saving and restoring around each visit means siblings and later
						// statements see this block's context, not the context left by a nested
						// visit.
						IConditionStatement savedCondition = previousCondition;
						IBlockStatement savedBlock = currentBlock;
						int savedIndex = currentIndex;
						string savedLabelName = pendingLabelName;
						IConditionStatement condition = TranslateHelper.GetLabeledTrueStatement(block, i) as IConditionStatement;
						if (condition != null)
						{
							previousCondition = condition;
							currentBlock = block;
							currentIndex = i;
						}
						// When a while loop is followed by a label, jumps to that label leave the
						// loop, so the label name is recorded.
						if (TranslateHelper.GetLabeledTrueStatement(block, i) is IWhileStatement && i < block.Statements.Count - 1)
						{
							ILabeledStatement label = block.Statements[i + 1] as ILabeledStatement;
							if (label != null)
							{
								pendingLabelName = label.Name;
							}
						}
						VisitStatement(block.Statements[i]);
						previousCondition = savedCondition;
						currentBlock = savedBlock;
						currentIndex = savedIndex;
						pendingLabelName = savedLabelName;
					}
					return block;
				}

				/// <summary>
				/// A `v &lt;= c` enclosing condition is not counted as a use. Any other reference
				/// to the variable in the enclosing condition is.
				/// </summary>
				private bool IsUsedInPreviousCondition(IVariableReferenceExpression variable)
				{
					if (previousCondition != null)
					{
						if (IsLessThanOrEqualLiteral(previousCondition.Condition, variable))
						{
							return false;
						}
						OptimizerPipeline.VariableUsageCounter counter = new OptimizerPipeline.VariableUsageCounter();
						counter.VisitExpression(previousCondition.Condition);
						return counter.GetReferenceCount(variable.Variable.Resolve()) != 0;
					}
					return false;
				}

				/// <summary>
				/// Looks at the statement before index i, and gives false when i is 0. A preceding
				/// IsInterned reassignment returns true, which leaves the pattern to the main
				/// passes. A preceding `v &lt;= c` test, or a condition IsVariableGreaterThan
				/// accepts, returns false. Any other preceding if that mentions the variable
				/// returns true.
				/// </summary>
				private bool IsPrecededByRelatedStatement(IBlockStatement block, int index, IVariableReferenceExpression variable)
				{
					if (index >= 0 && index < block.Statements.Count)
					{
						IStatement statement = block.Statements[index];
						if (LiteralSwitchStatementOptimizer.IsStringInternAssign(TranslateHelper.GetAssignExp(statement), variable))
						{
							return true;
						}
						IConditionStatement condition = statement as IConditionStatement;
						if (condition != null)
						{
							if (IsLessThanOrEqualLiteral(condition.Condition, variable))
							{
								return false;
							}
							if (IsVariableGreaterThan(condition.Condition, variable))
							{
								return false;
							}
							OptimizerPipeline.VariableUsageCounter counter = new OptimizerPipeline.VariableUsageCounter();
							counter.VisitStatement(statement);
							return counter.GetReferenceCount(variable.Variable.Resolve()) != 0;
						}
					}
					return false;
				}

				/// <summary>
				/// A break moved into a switch case would exit the switch instead of the loop, so
				/// any break, or any jump to the loop-end label, blocks the conversion.
				/// </summary>
				private bool ContainsLoopExit(IStatement statement)
				{
					if (pendingLabelName != null)
					{
						OptimizerPipeline.LabelReferenceCounter labelCounter = new OptimizerPipeline.LabelReferenceCounter();
						labelCounter.VisitStatement(statement);
						if (labelCounter.GetReferenceCount(pendingLabelName) > 0)
						{
							return true;
						}
					}
					OptimizerPipeline.BreakCounter breakCounter = new OptimizerPipeline.BreakCounter();
					breakCounter.VisitStatement(statement);
					return breakCounter.Count > 0;
				}

				/// <summary>
				/// Matches `v &lt;= c`, where c is a constant or static field.
				/// </summary>
				private static bool IsLessThanOrEqualLiteral(IExpression expression, IVariableReferenceExpression variable)
				{
					IBinaryExpression binary = expression as IBinaryExpression;
					return binary != null && binary.Operator == BinaryOperator.LessThanOrEqual && binary.Left.Equals(variable) && TranslateHelper.IsConstantOrStaticField(binary.Right);
				}
			}
		}
	}
}
