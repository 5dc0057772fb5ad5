/*
 * Turns flat runs of labels, gotos and conditional jumps in a code-model method body back into
 * while, do, for and foreach loops, and checks whether catch, finally and fault blocks end in a
 * goto to some other label. IterationStatementOptimizer.VisitBlockStatement makes seven in-place
 * passes over each block's statement list, then hands the block to the base rewriter so nested
 * blocks are visited too; pass six works on the while (true) loops that pass three builds.
 * ForEachStatementOptimizer matches GetEnumerator/MoveNext loops and index loops over arrays or
 * strings, and records reused item variables in loopVariables. After the whole method is visited,
 * each recorded variable is given to EnumeratorDeclarationRemover. Each rewrite goes ahead only
 * when LabelReferenceCounter, VariableUsageCounter or VariableUsageChecker report the needed
 * counts or usage.
 */
using System;
using System.Collections;
using Reflector;
using Reflector.CodeModel;
using Reflector.CodeModel.Memory;
using Reflector.Cloning;

namespace Reflector.Translation
{
	internal partial class OptimizerPipeline : CodeModelRewriter
	{
		partial class TryCatchFinallyStatementOptimizer : CodeModelRewriter
		{
			ArrayList cachedTargets = new ArrayList();

			/// <summary>
			/// Returns false as soon as a catch body's last statement is a goto to a name other
			/// than the label's. An empty body, or one ending in anything other than a goto, counts
			/// as a match.
			/// </summary>
			bool CatchClausesTargetLabel(ITryCatchFinallyStatement statement, ILabeledStatement label)
			{
				foreach (ICatchClause catchClause in (IEnumerable) statement.CatchClauses)
				{
					if (catchClause.Body.Statements.Count > 0)
					{
						IGotoStatement gotoStatement = catchClause.Body.Statements[catchClause.Body.Statements.Count - 1] as IGotoStatement;
						if ((gotoStatement != null) && (gotoStatement.Name != label.Name))
						{
							return false;
						}
					}
				}
				return true;
			}

			/// <summary>
			/// Same test as CatchClausesTargetLabel, applied to the single finally block.
			/// </summary>
			bool FinallyTargetsLabel(ITryCatchFinallyStatement statement, ILabeledStatement label)
			{
				if (statement.Finally.Statements.Count > 0)
				{
					IGotoStatement gotoStatement = statement.Finally.Statements[statement.Finally.Statements.Count - 1] as IGotoStatement;
					if ((gotoStatement != null) && (gotoStatement.Name != label.Name))
					{
						return false;
					}
				}
				return true;
			}

			/// <summary>
			/// Same test again, applied to the fault block.
			/// </summary>
			bool FaultTargetsLabel(ITryCatchFinallyStatement statement, ILabeledStatement label)
			{
				if (statement.Fault.Statements.Count > 0)
				{
					IGotoStatement gotoStatement = statement.Fault.Statements[statement.Fault.Statements.Count - 1] as IGotoStatement;
					if ((gotoStatement != null) && (gotoStatement.Name != label.Name))
					{
						return false;
					}
				}
				return true;
			}
		}
		/// <summary>
		/// Rebuilds loops from goto/label shapes within one block at a time, using jump counts to
		/// make sure a label can be dropped or folded into a loop.
		/// </summary>
		class IterationStatementOptimizer : CodeRewriterBase
		{
			/// <summary>
			/// Counts continue statements that belong to the loop being inspected. The four loop
			/// visits are empty, so it does not descend into nested loops, whose continues jump to
			/// their own loop.
			/// </summary>
			class ContinueCounter : CodeModelVisitor
			{
				int continueCount;

				public override void VisitForStatement(IForStatement statement)
				{
				}

				public override void VisitForEachStatement(IForEachStatement statement)
				{
				}

				public override void VisitWhileStatement(IWhileStatement statement)
				{
				}

				public override void VisitDoStatement(IDoStatement statement)
				{
				}

				public override void VisitContinueStatement(IContinueStatement statement)
				{
					this.continueCount += 1;
				}

				public int Count
				{
					get
					{
						return this.continueCount;
					}
				}
			}
			/// <summary>
			/// The passes run in a fixed order on this block's list before the base visit reaches
			/// nested blocks. Several passes change the list while iterating over it, so indices
			/// after a rewrite refer to the shortened list.
			/// </summary>
			public override IStatement VisitBlockStatement(IBlockStatement block)
			{
				IMethodDeclaration method = (IMethodDeclaration) this.GetCurrentMember();
				// Pass 1, a loop with its test at the bottom: "goto C; L: s...; C: if (c) goto L;"
				// becomes "C: while (c) { L: s... }". The if must be the only jump to L in the
				// whole method, and the leading goto must target C.
				for (int i = 0; i < block.Statements.Count; i += 1)
				{
					if ((i + 1) < block.Statements.Count)
					{
						IGotoStatement gotoStatement = block.Statements[i] as IGotoStatement;
						ILabeledStatement label = block.Statements[i + 1] as ILabeledStatement;
						if ((gotoStatement != null) && (label != null))
						{
							for (int k = i + 2; k < block.Statements.Count; k += 1)
							{
								ILabeledStatement conditionLabel = block.Statements[k] as ILabeledStatement;
								if (conditionLabel != null)
								{
									IConditionStatement condition = conditionLabel.Statement as IConditionStatement;
									if (((condition != null) && (condition.Then.Statements.Count == 1)) && (condition.Else.Statements.Count == 0))
									{
										IGotoStatement conditionGoto = condition.Then.Statements[0] as IGotoStatement;
										if (((conditionGoto != null) && label.Name.Equals(conditionGoto.Name)) && (CountJumpsTo(label, method) == 1))
										{
											if (conditionLabel.Name.Equals(gotoStatement.Name))
											{
												IWhileStatement whileStatement = new WhileStatement();
												// The loop takes the smaller IL offset of the two
												// labels.
												whileStatement.IlOffset = (label.IlOffset < conditionLabel.IlOffset) ? label.IlOffset : conditionLabel.IlOffset;
												whileStatement.Condition = condition.Condition;
												whileStatement.Body = new BlockStatement();
												// Removing the if first and then walking j down from
												// k-1 to i+1 moves L and its followers into the body
												// in their original order, while index i stays
												// valid.
												block.Statements.RemoveAt(k);
												for (int j = k - 1; j > i; j -= 1)
												{
													whileStatement.Body.Statements.Insert(0, block.Statements[j]);
													block.Statements.RemoveAt(j);
												}
												// The leading goto at i is overwritten by label C,
												// which now holds the loop, so jumps to C still find
												// a target.
												conditionLabel.Statement = whileStatement;
												block.Statements[i] = conditionLabel;
												break;
											}
										}
									}
								}
							}
						}
					}
				}
				// Pass 2, a do loop: "L: s0; s1...; if (c) goto L;" with no label in between
				// becomes "L: do { s0; s1... } while (c);".
				for (int i = 0; i < (block.Statements.Count - 1); i += 1)
				{
					ILabeledStatement label = block.Statements[i] as ILabeledStatement;
					if (label != null)
					{
						for (int k = i + 1; k < block.Statements.Count; k += 1)
						{
							if (block.Statements[k] is ILabeledStatement)
							{
								break;
							}
							IConditionStatement condition = block.Statements[k] as IConditionStatement;
							if (((condition != null) && (condition.Then.Statements.Count == 1)) && (condition.Else.Statements.Count == 0))
							{
								IGotoStatement conditionGoto = condition.Then.Statements[0] as IGotoStatement;
								// Jumps to L are counted only across statements i through k, and
								// the conditional goto must be the only one there.
								if (((conditionGoto != null) && (conditionGoto.Name == label.Name)) && (this.CountJumpsTo(label, block, i, k) == 1))
								{
									IDoStatement doStatement = new DoStatement();
									doStatement.IlOffset = label.IlOffset;
									doStatement.Condition = condition.Condition;
									doStatement.Body = new BlockStatement();
									block.Statements.RemoveAt(k);
									for (int j = k - 1; j > i; j -= 1)
									{
										doStatement.Body.Statements.Insert(0, block.Statements[j]);
										block.Statements.RemoveAt(j);
									}
									// The do body's first statement is what
									// GetLabeledTrueStatement returns for index i, and label L is
									// then given the do loop as its statement.
									doStatement.Body.Statements.Insert(0, TranslateHelper.GetLabeledTrueStatement(block, i));
									label.Statement = doStatement;
									block.Statements[i] = label;
									break;
								}
							}
						}
					}
				}
				// Pass 3, an endless loop: "L: s...; goto L;" with no label between them becomes
				// "while (true) { s... }". The label is dropped, so the goto being removed must be
				// its only jump in the method.
				for (int i = 0; i < block.Statements.Count; i += 1)
				{
					ILabeledStatement label = block.Statements[i] as ILabeledStatement;
					if (label != null)
					{
						for (int k = i + 1; k < block.Statements.Count; k += 1)
						{
							if (block.Statements[k] is ILabeledStatement)
							{
								break;
							}
							IGotoStatement gotoStatement = block.Statements[k] as IGotoStatement;
							if (((gotoStatement != null) && (gotoStatement.Name == label.Name)) && (CountJumpsTo(label, method) == 1))
							{
								// Putting the label's statement at i before the move means the
								// body starts with the plain statement rather than the label.
								block.Statements[i] = label.Statement;
								ILiteralExpression trueLiteral = TranslateHelper.CreateLitExp(true, -2);
								IWhileStatement whileStatement = new WhileStatement();
								whileStatement.Condition = trueLiteral;
								whileStatement.Body = new BlockStatement();
								whileStatement.IlOffset = label.IlOffset;
								block.Statements.RemoveAt(k);
								// Here j runs down to i inclusive, so the first statement also
								// goes into the body, and the trailing goto at k is discarded.
								for (int j = k - 1; j >= i; j -= 1)
								{
									whileStatement.Body.Statements.Insert(0, block.Statements[j]);
									block.Statements.RemoveAt(j);
								}
								block.Statements.Insert(i, whileStatement);
							}
						}
					}
				}
				// Pass 4: "L: if (c) { s...; goto L; }" with no else becomes "L: while (c) { s...
				// }". The goto at the end of the then block must be the only jump to L inside the
				// if. The label is kept.
				for (int i = 0; i < block.Statements.Count; i += 1)
				{
					ILabeledStatement label = block.Statements[i] as ILabeledStatement;
					if (label != null)
					{
						IConditionStatement condition = label.Statement as IConditionStatement;
						if (((condition != null) && (condition.Then.Statements.Count > 0)) && (condition.Else.Statements.Count == 0))
						{
							IGotoStatement lastGoto = condition.Then.Statements[condition.Then.Statements.Count - 1] as IGotoStatement;
							// The then block itself becomes the loop body once its final goto is
							// removed.
							if (((lastGoto != null) && (lastGoto.Name == label.Name)) && (this.CountJumpsTo(label, condition) == 1))
							{
								condition.Then.Statements.RemoveAt(condition.Then.Statements.Count - 1);
								IWhileStatement whileStatement = new WhileStatement();
								whileStatement.Condition = condition.Condition;
								whileStatement.Body = condition.Then;
								label.Statement = whileStatement;
							}
						}
					}
				}
				// Pass 5, for loops: an assignment at i followed by a while at i+1 with a
				// non-literal condition, whose last body statement (labeled or not) assigns or
				// increments the same variable. For example, "n = 0; while (n < 10) { Use(n); n++;
				// }" becomes "for (n = 0; n < 10; n++) { Use(n); }".
				for (int i = 0; i < (block.Statements.Count - 1); i += 1)
				{
					IWhileStatement whileStatement = block.Statements[i + 1] as IWhileStatement;
					if (((whileStatement != null) && (whileStatement.Body.Statements.Count > 0)) && !(whileStatement.Condition is ILiteralExpression))
					{
						ILabeledStatement trailingLabel = whileStatement.Body.Statements[whileStatement.Body.Statements.Count - 1] as ILabeledStatement;
						IStatement increment = TranslateHelper.GetLabeledTrueStatement(whileStatement.Body, whileStatement.Body.Statements.Count - 1);
						if (increment != null)
						{
							IVariableReferenceExpression incrementVariable = GetAssignedVariable(increment);
							if (incrementVariable != null)
							{
								IStatement initializer = block.Statements[i];
								IAssignExpression assign = TranslateHelper.GetAssignExp(initializer);
								if (assign != null)
								{
									// A continue inside the while skips the trailing increment,
									// but in a for loop it would run it, so any continue blocks
									// the rewrite.
									ContinueCounter continueCounter = new ContinueCounter();
									continueCounter.VisitBlockStatement(whileStatement.Body);
									if (continueCounter.Count == 0)
									{
										IVariableDeclaration variable = null;
										IVariableDeclarationExpression declarationExpression = assign.Target as IVariableDeclarationExpression;
										if (declarationExpression != null)
										{
											variable = declarationExpression.Variable;
										}
										IVariableReferenceExpression referenceExpression = assign.Target as IVariableReferenceExpression;
										if (referenceExpression != null)
										{
											variable = referenceExpression.Variable.Resolve();
										}
										// The initializer's target must resolve to the same
										// declaration as the increment's variable, and must not be
										// reported by VariableUsageChecker.IsVariableUsedIn for
										// this loop and method.
										if (((variable != null) && !OptimizerPipeline.VariableUsageChecker.IsVariableUsedIn(variable, whileStatement, method)) && object.ReferenceEquals(variable, incrementVariable.Variable.Resolve()))
										{
											IForStatement forStatement = new ForStatement();
											forStatement.Initializer = initializer;
											forStatement.Condition = whileStatement.Condition;
											forStatement.Increment = increment;
											forStatement.Body = whileStatement.Body;
											// The increment now lives in forStatement.Increment,
											// so it is removed from the body. Both block removals
											// use index i because the while shifts down after the
											// initializer goes.
											forStatement.Body.Statements.RemoveAt(forStatement.Body.Statements.Count - 1);
											block.Statements.RemoveAt(i);
											block.Statements.RemoveAt(i);
											// If the increment carried a label, the label stays at
											// the end of the body with no statement, so gotos to
											// it still have a target.
											if (trailingLabel != null)
											{
												trailingLabel.Statement = null;
												forStatement.Body.Statements.Add(trailingLabel);
											}
											block.Statements.Insert(i, forStatement);
										}
									}
								}
							}
						}
					}
				}
				// Pass 6: "while (true) { if (c) exit; rest... }" becomes "while (!c) { rest... }
				// exit;", where exit is a return or a goto. The literal must be the boolean true,
				// and the loop must be last or followed by an unlabeled statement.
				for (int i = 0; i < block.Statements.Count; i += 1)
				{
					IWhileStatement whileStatement = block.Statements[i] as IWhileStatement;
					if (((whileStatement != null) && (whileStatement.Body.Statements.Count > 0)) && ((whileStatement.Condition is ILiteralExpression) && (whileStatement.Condition is ILiteralExpression)))
					{
						ILiteralExpression literal = whileStatement.Condition as ILiteralExpression;
						if (((literal.Value is bool) && literal.Value.Equals(true)) && ((i == (block.Statements.Count - 1)) || !(block.Statements[i + 1] is ILabeledStatement)))
						{
							IConditionStatement condition = whileStatement.Body.Statements[0] as IConditionStatement;
							if (((condition != null) && (condition.Then.Statements.Count == 1)) && (condition.Else.Statements.Count == 0))
							{
								IStatement exitStatement = condition.Then.Statements[0];
								IMethodReturnStatement returnStatement = exitStatement as IMethodReturnStatement;
								IGotoStatement gotoStatement = exitStatement as IGotoStatement;
								// A goto exit qualifies only if its label name is referenced once
								// within the loop body, that is, by this goto.
								if ((returnStatement != null) || ((gotoStatement != null) && (CountJumpsTo(gotoStatement.Name, whileStatement.Body) == 1)))
								{
									IExpression negatedCondition = TranslateHelper.GetNegatedCondition(condition.Condition);
									if (negatedCondition != null)
									{
										// A break would leave the rewritten loop and fall into the
										// exit statement placed after it, which the original never
										// ran on that path, so any break blocks the rewrite.
										OptimizerPipeline.BreakCounter breakCounter = new OptimizerPipeline.BreakCounter();
										breakCounter.VisitStatement(whileStatement.Body);
										if (breakCounter.Count == 0)
										{
											// The exit statement goes after the loop, the loop
											// tests the negated condition, and the leading if is
											// dropped. If GetNegatedCondition returns null,
											// nothing changes.
											block.Statements.Insert(i + 1, exitStatement);
											whileStatement.Condition = negatedCondition;
											whileStatement.Body.Statements.RemoveAt(0);
										}
									}
								}
							}
						}
					}
				}
				// Pass 7: "if (x op lit) { do { s... } while (x op lit); }" becomes "while (x op
				// lit) { s... }". The guard and the loop condition must compare equal through
				// Equals, and the guard must have a variable on the left and a literal on the
				// right.
				for (int i = 0; i < block.Statements.Count; i += 1)
				{
					IConditionStatement condition = block.Statements[i] as IConditionStatement;
					if (((condition != null) && (condition.Then.Statements.Count == 1)) && (condition.Else.Statements.Count == 0))
					{
						IDoStatement doStatement = condition.Then.Statements[0] as IDoStatement;
						if (doStatement != null)
						{
							IBinaryExpression binary = condition.Condition as IBinaryExpression;
							if (((binary != null) && (binary.Left is IVariableReferenceExpression)) && ((binary.Right is ILiteralExpression) && condition.Condition.Equals(doStatement.Condition)))
							{
								IWhileStatement whileStatement = new WhileStatement();
								whileStatement.Condition = condition.Condition;
								whileStatement.IlOffset = condition.IlOffset;
								whileStatement.Body = new BlockStatement();
								whileStatement.Body.Statements.AddRange(doStatement.Body.Statements);
								block.Statements[i] = whileStatement;
							}
						}
					}
				}
				// The base visit runs after all passes, so loops built here are also visited as
				// part of the tree.
				return base.VisitBlockStatement(block);
			}

			/// <summary>
			/// Counts references to the label across the whole method.
			/// </summary>
			static int CountJumpsTo(ILabeledStatement label, IMethodDeclaration method)
			{
				OptimizerPipeline.LabelReferenceCounter counter = new OptimizerPipeline.LabelReferenceCounter();
				counter.VisitMethodDeclaration(method);
				return counter.GetReferenceCount(label);
			}

			/// <summary>
			/// Counts references to the label only inside the given statement.
			/// </summary>
			int CountJumpsTo(ILabeledStatement label, IStatement statement)
			{
				OptimizerPipeline.LabelReferenceCounter counter = new OptimizerPipeline.LabelReferenceCounter();
				counter.VisitStatement(statement);
				return counter.GetReferenceCount(label);
			}

			/// <summary>
			/// Counts references to a label name inside one block, for a goto whose label statement
			/// is not at hand.
			/// </summary>
			static int CountJumpsTo(string name, IBlockStatement block)
			{
				OptimizerPipeline.LabelReferenceCounter counter = new OptimizerPipeline.LabelReferenceCounter();
				counter.VisitBlockStatement(block);
				return counter.GetReferenceCount(name);
			}

			/// <summary>
			/// Counts references across block statements start through end, both inclusive.
			/// </summary>
			int CountJumpsTo(ILabeledStatement label, IBlockStatement block, int start, int end)
			{
				OptimizerPipeline.LabelReferenceCounter counter = new OptimizerPipeline.LabelReferenceCounter();
				for (int i = start; i <= end; i += 1)
				{
					counter.VisitStatement(block.Statements[i]);
				}
				return counter.GetReferenceCount(label);
			}

			/// <summary>
			/// Finds the variable an increment statement changes. An assignment's target is taken
			/// if it is a variable reference. An expression statement holding a unary expression,
			/// such as n++, overrides that with the unary's operand. Anything else yields null.
			/// </summary>
			IVariableReferenceExpression GetAssignedVariable(IStatement statement)
			{
				IVariableReferenceExpression variable = null;
				IAssignExpression assign = TranslateHelper.GetAssignExp(statement);
				if (assign != null)
				{
					variable = assign.Target as IVariableReferenceExpression;
				}
				IExpressionStatement expressionStatement = statement as IExpressionStatement;
				if (expressionStatement != null)
				{
					IUnaryExpression unary = expressionStatement.Expression as IUnaryExpression;
					if (unary != null)
					{
						variable = unary.Expression as IVariableReferenceExpression;
					}
				}
				return variable;
			}
		}
		partial class ForEachStatementOptimizer : CodeRewriterBase
		{
			/// <summary>
			/// Set only while VisitMethodDeclaration runs. The usage counts and
			/// CloneVariableDeclaration read it, so VisitBlockStatement relies on being reached
			/// through VisitMethodDeclaration.
			/// </summary>
			IMethodDeclaration currentMethod;

			public override IMethodDeclaration VisitMethodDeclaration(IMethodDeclaration method)
			{
				currentMethod = method;
				method = base.VisitMethodDeclaration(method);
				// Each item variable in loopVariables is handed to its own
				// EnumeratorDeclarationRemover, run over the whole method once every block has
				// been rewritten.
				foreach (IVariableDeclaration variable in (IEnumerable) loopVariables)
				{
					OptimizerPipeline.ForEachStatementOptimizer.EnumeratorDeclarationRemover remover = new OptimizerPipeline.ForEachStatementOptimizer.EnumeratorDeclarationRemover(variable);
					remover.VisitMethodDeclaration(currentMethod);
				}
				currentMethod = null;
				return method;
			}

			/// <summary>
			/// Three passes. Each of the last two returns as soon as it rewrites one loop, which
			/// skips the base visit for this block.
			/// </summary>
			public override IStatement VisitBlockStatement(IBlockStatement block)
			{
				IMethodDeclaration method = (IMethodDeclaration) this.GetCurrentMember();
				// Pass 1: "using (e = x.GetEnumerator()) { [L:] while (...) { item = e.Current;
				// s... } [t] }" becomes "[L:] foreach (item in x) { s... }" followed by t. The
				// using body may hold at most two statements.
				for (int i = 0; i < block.Statements.Count; i += 1)
				{
					IUsingStatement usingStatement = TranslateHelper.GetLabeledTrueStatement(block, i) as IUsingStatement;
					if (((usingStatement != null) && (usingStatement.Body.Statements.Count > 0)) && (usingStatement.Body.Statements.Count <= 2))
					{
						IAssignExpression assign = usingStatement.Expression as IAssignExpression;
						if (assign != null)
						{
							IVariableDeclaration enumeratorVariable = TranslateHelper.GetVariableDeclaration(assign.Target);
							IExpression target = this.GetEnumerableTarget(assign.Expression);
							if ((enumeratorVariable != null) && (target != null))
							{
								ILabeledStatement label = null;
								IWhileStatement whileStatement = usingStatement.Body.Statements[0] as IWhileStatement;
								if (whileStatement == null)
								{
									label = usingStatement.Body.Statements[0] as ILabeledStatement;
									if (label != null)
									{
										whileStatement = label.Statement as IWhileStatement;
									}
								}
								// The item assignment must be the first statement of the loop body
								// and must pass IsCurrentAccess for the enumerator variable.
								if (this.IsMoveNextLoop(whileStatement, enumeratorVariable))
								{
									IAssignExpression currentAssign = TranslateHelper.GetAssignExp(whileStatement.Body.Statements[0]);
									if (currentAssign != null)
									{
										IVariableReferenceExpression itemReference = currentAssign.Target as IVariableReferenceExpression;
										if (itemReference != null)
										{
											IVariableDeclaration itemVariable = null;
											if (this.IsCurrentAccess(currentAssign.Expression, enumeratorVariable))
											{
												OptimizerPipeline.VariableUsageCounter methodCounter = new OptimizerPipeline.VariableUsageCounter();
												methodCounter.VisitMethodDeclaration(this.currentMethod);
												OptimizerPipeline.VariableUsageCounter loopCounter = new OptimizerPipeline.VariableUsageCounter();
												loopCounter.VisitWhileStatement(whileStatement);
												// If every reference to the item in the method lies
												// inside the loop, its declaration is reused and
												// recorded in loopVariables. Otherwise, if
												// VariableUsageChecker does not report it for the
												// using statement, a fresh clone replaces it inside
												// the loop only, and the clone is not recorded.
												if (methodCounter.GetReferenceCount(itemReference.Variable.Resolve()) == loopCounter.GetReferenceCount(itemReference.Variable.Resolve()))
												{
													itemVariable = itemReference.Variable.Resolve();
													this.loopVariables.Add(itemVariable);
												}
												else if (!OptimizerPipeline.VariableUsageChecker.IsVariableUsedIn(itemReference.Variable.Resolve(), usingStatement, this.currentMethod))
												{
													itemVariable = this.CloneVariableDeclaration(itemReference.Variable.Resolve());
													OptimizerPipeline.VariableReplacer replacer = new OptimizerPipeline.VariableReplacer(itemReference, TranslateHelper.CreateVarRefExp(itemVariable));
													replacer.VisitWhileStatement(whileStatement);
												}
											}
											if (itemVariable != null)
											{
												// A second statement in the using body is kept and
												// placed right after the new foreach.
												IStatement trailingStatement = null;
												if (usingStatement.Body.Statements.Count == 2)
												{
													trailingStatement = usingStatement.Body.Statements[1];
												}
												// The foreach's body is the while body without its
												// first statement, the Current assignment. Its own
												// IL offset comes from the Current expression, while
												// the constructor receives the loop condition's
												// start offset.
												IForEachStatement forEachStatement = new ForEachStatement(whileStatement.Condition.StartIlOffset);
												forEachStatement.Variable = itemVariable;
												forEachStatement.Expression = target;
												forEachStatement.Body = whileStatement.Body;
												forEachStatement.Body.Statements.RemoveAt(0);
												forEachStatement.IlOffset = currentAssign.Expression.StartIlOffset;
												if (label != null)
												{
													label.Statement = forEachStatement;
													TranslateHelper.ReplaceStatementAt(block, i, label);
												}
												else
												{
													TranslateHelper.ReplaceStatementAt(block, i, forEachStatement);
												}
												if (trailingStatement != null)
												{
													block.Statements.Insert(i + 1, trailingStatement);
												}
												// A base reference as the collection is replaced
												// with a this reference, and the IL offset is set to
												// -2.
												if (forEachStatement.Expression is IBaseReferenceExpression)
												{
													forEachStatement.Expression = new ThisReferenceExpression();
													forEachStatement.IlOffset = -2;
												}
											}
										}
									}
								}
							}
						}
					}
				}
				// Pass 2, the same shape without a using: "e = x.GetEnumerator(); while (...) {
				// item = e.Current; s... }". The item must be referenced only inside the loop, and
				// the enumerator fewer than three times within it.
				for (int i = 0; i < (block.Statements.Count - 1); i += 1)
				{
					IAssignExpression assign = TranslateHelper.GetAssignExp(block.Statements[i]);
					IWhileStatement whileStatement = block.Statements[i + 1] as IWhileStatement;
					if ((assign != null) && (whileStatement != null))
					{
						IVariableDeclaration enumeratorVariable = TranslateHelper.GetVariableDeclaration(assign.Target);
						IExpression target = this.GetEnumerableTarget(assign.Expression);
						if (((enumeratorVariable != null) && (target != null)) && this.IsMoveNextLoop(whileStatement, enumeratorVariable))
						{
							IAssignExpression currentAssign = TranslateHelper.GetAssignExp(whileStatement.Body.Statements[0]);
							if (currentAssign != null)
							{
								IVariableReferenceExpression itemReference = currentAssign.Target as IVariableReferenceExpression;
								if (itemReference != null)
								{
									IVariableDeclaration itemVariable = itemReference.Variable.Resolve();
									OptimizerPipeline.VariableUsageCounter methodCounter = new OptimizerPipeline.VariableUsageCounter();
									methodCounter.VisitMethodDeclaration(this.currentMethod);
									OptimizerPipeline.VariableUsageCounter loopCounter = new OptimizerPipeline.VariableUsageCounter();
									loopCounter.VisitWhileStatement(whileStatement);
									if ((methodCounter.GetReferenceCount(itemVariable) == loopCounter.GetReferenceCount(itemVariable)) && (loopCounter.GetReferenceCount(enumeratorVariable) < 3))
									{
										if (this.IsCurrentAccess(currentAssign.Expression, enumeratorVariable))
										{
											IForEachStatement forEachStatement = new ForEachStatement(whileStatement.Condition.StartIlOffset);
											forEachStatement.Variable = itemVariable;
											forEachStatement.Expression = target;
											forEachStatement.Body = new BlockStatement();
											forEachStatement.IlOffset = assign.IlOffset;
											// Walking j down to 1 and inserting at the front
											// copies body statements 1 onward in order and leaves
											// out the Current assignment at 0.
											for (int j = whileStatement.Body.Statements.Count - 1; j >= 1; j -= 1)
											{
												forEachStatement.Body.Statements.Insert(0, whileStatement.Body.Statements[j]);
											}
											block.Statements[i] = forEachStatement;
											block.Statements.RemoveAt(i + 1);
											this.loopVariables.Add(itemVariable);
											return block;
										}
									}
								}
							}
						}
					}
				}
				// Pass 3, index loops: "a = expr; for (n = 0; n < a.Length; n++) { item = a[n];
				// s... }" over an array or string becomes "foreach (item in expr) { s... }". The
				// array variable vanishes, so the collection is the original right-hand side.
				for (int i = 0; i < (block.Statements.Count - 1); i += 1)
				{
					IAssignExpression assign = TranslateHelper.GetAssignExp(block.Statements[i]);
					IForStatement forStatement = block.Statements[i + 1] as IForStatement;
					if (((assign != null) && (forStatement != null)) && (forStatement.Body.Statements.Count > 0))
					{
						IVariableReferenceExpression arrayReference = assign.Target as IVariableReferenceExpression;
						IAssignExpression elementAssign = TranslateHelper.GetAssignExp(forStatement.Body.Statements[0]);
						if ((arrayReference != null) && (elementAssign != null))
						{
							IType arrayType = TranslateHelper.GetExpressionType(arrayReference, this.GetContainingType());
							if (arrayType != null)
							{
								// Strings qualify alongside arrays because their elements are read
								// through the Chars indexer, which IsArrayElementAccess accepts
								// for char items.
								if ((arrayType is IArrayType) || TranslateHelper.IsType(arrayType, "System", "String"))
								{
									IVariableReferenceExpression indexReference = this.GetArrayIndexVariable(forStatement, arrayReference);
									IVariableReferenceExpression itemReference = elementAssign.Target as IVariableReferenceExpression;
									if ((indexReference != null) && (itemReference != null))
									{
										IType itemType = TranslateHelper.GetExpressionType(itemReference, this.GetContainingType());
										IType elementType = TranslateHelper.GetExpressionType(elementAssign.Expression, this.GetContainingType());
										// The item's type must equal the type of the element
										// expression before the access itself is checked.
										if (itemType.Equals(elementType) && this.IsArrayElementAccess(elementAssign.Expression, indexReference, arrayReference, itemType))
										{
											IVariableDeclaration itemVariable = itemReference.Variable.Resolve();
											OptimizerPipeline.VariableUsageCounter methodCounter = new OptimizerPipeline.VariableUsageCounter();
											methodCounter.VisitMethodDeclaration((IMethodDeclaration) this.GetCurrentMember());
											OptimizerPipeline.VariableUsageCounter loopCounter = new OptimizerPipeline.VariableUsageCounter();
											loopCounter.VisitStatement(forStatement);
											// Both the array and the index variable must fail
											// VariableUsageChecker.IsVariableUsedIn against the
											// element assignment before the loop is rewritten.
											if (!OptimizerPipeline.VariableUsageChecker.IsVariableUsedIn(arrayReference.Variable.Resolve(), forStatement.Body.Statements[0], method) &&
												!OptimizerPipeline.VariableUsageChecker.IsVariableUsedIn(indexReference.Variable.Resolve(), forStatement.Body.Statements[0], method))
											{
												// If the item is also referenced outside the for, a
												// cloned declaration takes its place inside the
												// body. Either way, the variable is recorded in
												// loopVariables.
												if (methodCounter.GetReferenceCount(itemVariable) != loopCounter.GetReferenceCount(itemVariable))
												{
													itemVariable = this.CloneVariableDeclaration(itemReference.Variable.Resolve());
													OptimizerPipeline.VariableReplacer replacer = new OptimizerPipeline.VariableReplacer(itemReference, TranslateHelper.CreateVarRefExp(itemVariable));
													replacer.VisitBlockStatement(forStatement.Body);
												}
												this.loopVariables.Add(itemVariable);
												IForEachStatement forEachStatement = new ForEachStatement(forStatement.Condition.StartIlOffset);
												forEachStatement.Variable = itemVariable;
												forEachStatement.Expression = assign.Expression;
												forEachStatement.Body = new BlockStatement();
												forEachStatement.IlOffset = assign.IlOffset;
												for (int j = 1; j < forStatement.Body.Statements.Count; j += 1)
												{
													forEachStatement.Body.Statements.Add(forStatement.Body.Statements[j]);
												}
												block.Statements[i] = forEachStatement;
												block.Statements.RemoveAt(i + 1);
												return block;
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
			/// The copy keeps name, type, pinning and symbol but gets a new identifier from the
			/// current method, so it can be told apart from the original.
			/// </summary>
			IVariableDeclaration CloneVariableDeclaration(IVariableDeclaration variable)
			{
				IVariableDeclaration vd = new VariableDeclaration();
				vd.Name = variable.Name;
				vd.VariableType = variable.VariableType;
				vd.Pinned = variable.Pinned;
				vd.Identifier = TranslateHelper.GetNextVariableIdentifier(this.currentMethod);
				vd.Symbol = variable.Symbol;
				return vd;
			}

			/// <summary>
			/// Returns the index variable n only for the exact shape "n = 0; n &lt; a.Length; n++"
			/// with n typed Int32. It also requires that neither n nor a appear in the body after
			/// the first statement, since that element assignment is the one removed. Any mismatch
			/// yields null.
			/// </summary>
			IVariableReferenceExpression GetArrayIndexVariable(IForStatement forStatement, IVariableReferenceExpression arrayReference)
			{
				IAssignExpression assign = TranslateHelper.GetAssignExp(forStatement.Initializer);
				IBinaryExpression condition = forStatement.Condition as IBinaryExpression;
				IUnaryExpression increment = TranslateHelper.GetUnaryFromStatement(forStatement.Increment);
				if (((assign != null) && (condition != null)) && (increment != null))
				{
					IVariableReferenceExpression indexReference = assign.Target as IVariableReferenceExpression;
					ILiteralExpression initialValue = assign.Expression as ILiteralExpression;
					if (((indexReference != null) && TranslateHelper.IsType(TranslateHelper.GetExpressionType(indexReference, this.GetContainingType()), "System", "Int32")) &&
						((initialValue != null) && (initialValue.Value != null) && initialValue.Value.Equals(0)))
					{
						IPropertyReferenceExpression lengthReference = condition.Right as IPropertyReferenceExpression;
						if ((((condition.Operator == BinaryOperator.LessThan) && assign.Target.Equals(condition.Left)) && ((lengthReference != null) && (lengthReference.Property.Name == "Length"))) && 
							(lengthReference.Target.Equals(arrayReference) && (increment.Operator == UnaryOperator.PostIncrement)) && assign.Target.Equals(increment.Expression))
						{
							OptimizerPipeline.VariableUsageCounter counter = new OptimizerPipeline.VariableUsageCounter();
							// The loop starts at 1 to leave out the element assignment, which
							// necessarily uses both variables.
							for (int i = 1; i < forStatement.Body.Statements.Count; i += 1)
							{
								counter.VisitStatement(forStatement.Body.Statements[i]);
							}
							if ((counter.GetReferenceCount(indexReference.Variable.Resolve()) == 0) && (counter.GetReferenceCount(arrayReference.Variable.Resolve()) == 0))
							{
								return indexReference;
							}
						}
					}
				}
				return null;
			}

			/// <summary>
			/// Casts are stripped recursively. What remains must be a one-index array access a[n].
			/// For char items, a one-index Chars property indexer on a is accepted as well.
			/// </summary>
			bool IsArrayElementAccess(IExpression expression, IVariableReferenceExpression indexReference, IVariableReferenceExpression arrayReference, IType itemType)
			{
				ICastExpression cast = expression as ICastExpression;
				if (cast != null)
				{
					return this.IsArrayElementAccess(cast.Expression, indexReference, arrayReference, itemType);
				}
				IArrayIndexerExpression arrayIndexer = expression as IArrayIndexerExpression;
				if (((arrayIndexer != null) && (arrayIndexer.Indices.Count == 1)) && (indexReference.Equals(arrayIndexer.Indices[0]) && arrayReference.Equals(arrayIndexer.Target)))
				{
					return true;
				}
				if (TranslateHelper.IsType(itemType, "System", "Char"))
				{
					IPropertyIndexerExpression propertyIndexer = expression as IPropertyIndexerExpression;
					if (((((propertyIndexer != null) && (propertyIndexer.Indices.Count == 1)) && (indexReference.Equals(propertyIndexer.Indices[0]) && (propertyIndexer.Target.Property.Name == "Chars"))) && arrayReference.Equals(propertyIndexer.Target.Target)))
					{
						return true;
					}
				}
				return false;
			}

			/// <summary>
			/// Returns x from a zero-argument call x.GetEnumerator(), or null for any other
			/// expression.
			/// </summary>
			IExpression GetEnumerableTarget(IExpression expression)
			{
				IMethodInvokeExpression invoke = expression as IMethodInvokeExpression;
				if ((invoke != null) && (invoke.Arguments.Count == 0))
				{
					IMethodReferenceExpression methodReference = invoke.Method as IMethodReferenceExpression;
					if ((methodReference != null) && (methodReference.Method.Name == "GetEnumerator"))
					{
						return methodReference.Target;
					}
				}
				return null;
			}
		}
	}
}
