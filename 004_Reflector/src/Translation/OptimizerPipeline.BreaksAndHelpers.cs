namespace Reflector.Translation
{
	using System;
	using System.Collections;
	using Reflector.CodeModel;
	using Reflector.CodeModel.Memory;
	using Reflector.Cloning;

	/// <summary>
	/// Provides the implementation of the optimizer.
	/// </summary>
	internal partial class OptimizerPipeline : CodeModelRewriter
	{
		/// <summary>
		/// Moves a labeled run of statements that fallthrough cannot reach into the place of the
		/// one goto that jumps to it, so the label and the goto both disappear.
		/// </summary>
		private class GotoBlockOptimizer : CodeRewriterBase
		{
			/// <summary>
			/// Example: [return; L1: a(); b(); return;] with exactly one goto L1 elsewhere. At i =
			/// 1 the previous statement exits and the current one is labeled, so j scans to the
			/// final return. The label is then referenced once outside statements 1 to 2, so
			/// statements 1 to 3 are cut out and spliced in place of that goto.
			/// </summary>
			public override IStatement VisitBlockStatement(IBlockStatement block)
			{
				// Throws InvalidCastException if this rewriter is used on a member that is not a
				// method, because label references are counted over the whole method.
				IMethodDeclaration method = (IMethodDeclaration) this.GetCurrentMember();
				bool changed;
				// Maps a label name to the goto target that ended its block when it was last
				// moved. This stops the same move from repeating when a block ends in a goto to
				// the target it had before.
				Hashtable gotos = new Hashtable();
				// Names of labels for which a goto was inserted before them. A later move of a
				// block starting at one of these labels does not force another pass.
				Hashtable labels = new Hashtable();
				do
				{
					changed = false;
					for (int i = 1; i < block.Statements.Count; i++)
					{
						// Only a statement right after an unconditional exit is considered,
						// because it can be reached only by a jump.
						if (this.IsExitStatement(block.Statements[i - 1]))
						{
							ILabeledStatement @label = block.Statements[i] as ILabeledStatement;
							if (@label == null)
							{
								// The second of two adjacent exit statements can never run, so it
								// is dropped.
								if (this.IsExitStatement(block.Statements[i]))
								{
									block.Statements.RemoveAt(i);
								}
							}
							else
							{
								// Scans forward from the label to find where its block ends,
								// either at an exit statement or at the end of the block.
								for (int j = i; j < block.Statements.Count; j++)
								{
									if (j != i)
									{
										// A second label ends the moved block. If the first label
										// still has a single outside reference, a goto to the
										// second label is inserted before it, so the moved code
										// still continues where fallthrough would have gone.
										ILabeledStatement nextLabel = block.Statements[j] as ILabeledStatement;
										if (nextLabel != null)
										{
											if (!this.IsLabelReferencedOnce(label, block, i, j, method))
											{
												break;
											}

											IGotoStatement gotoStatement = new GotoStatement();
											gotoStatement.Name = nextLabel.Name;
											labels[nextLabel.Name] = true;
											block.Statements.Insert(j, gotoStatement);
										}
									}

									bool isTransfer = this.IsExitStatement(block.Statements[j]);
									// True when j is the final statement of the block, despite the
									// variable name.
									bool lastButOne = j == block.Statements.Count - 1;
									// In a void method, a block that runs off the end of the body
									// gets a synthesized return, so it ends in an exit and can be
									// moved like any other block.
									if (!isTransfer && lastButOne && TranslateHelper.IsVoidType(method.ReturnType.Type) && this.IsLabelReferencedOnce(label, block, i, j, method)) 
									{
										IMethodReturnStatement nextStatement = new MethodReturnStatement();
										nextStatement.IlOffset = -2;
										block.Statements.Add(nextStatement);
										j++;
										isTransfer = true;
									}

									// The move happens only when the block ends in an exit and
									// exactly one goto outside the block still targets the label.
									// Otherwise inlining would leave other gotos dangling.
									if (isTransfer && this.IsLabelReferencedOnce(label, block, i, j, method))
									{
										bool isNewTarget = true;
										IGotoStatement gotoStatement = block.Statements[j] as IGotoStatement;
										if (gotoStatement != null)
										{
											string labelName = label.Name;
											string labelTarget = gotoStatement.Name;

											// When the block for this label ends in a goto to the
											// same target it had before, isNewTarget becomes false
											// and the block stays in place.
											if (gotos.ContainsKey(labelName))
											{
												string target = (string) gotos[labelName];
												if (target == labelTarget)
												{
													isNewTarget = false;
												}
												else
												{
													gotos[labelName] = labelTarget;
												}
											}
											else
											{
												gotos[labelName] = labelTarget;
											}
										}

										if (!isNewTarget)
										{
											break;
										}

										IStatementCollection statements = new StatementCollection();
										// Copies from the end back to the label, inserting at 0 to
										// keep the original order. Removing from the highest index
										// keeps the lower indexes valid.
										for (int k = j; k >= i; k--)
										{
											statements.Insert(0, block.Statements[k]);
											block.Statements.RemoveAt(k);
										}

										// Replaces the first matching goto anywhere in the method,
										// including inside nested blocks.
										new GotoReplacer(label, statements).VisitMethodDeclaration(method);
										if (!labels.ContainsKey(label.Name))
										{
											changed = true;
										}
										// Cancels the coming i++ so the statement that moved into
										// slot i is checked against the exit before it.
										i--;
										break;
									}
								}
							}
						}
					}
				}
				while (changed);

				return block;
			}

			/// <summary>
			/// A label is unwrapped one level, so "L: return;" counts as an exit. Break is not
			/// treated as an exit here.
			/// </summary>
			private bool IsExitStatement(IStatement statement)
			{
				ILabeledStatement label = statement as ILabeledStatement;
				if (label != null)
				{
					statement = label.Statement;
				}

				return statement is IMethodReturnStatement ||
					   statement is IThrowExceptionStatement ||
					   statement is IGotoStatement ||
					   statement is IContinueStatement;
			}

			/// <summary>
			/// Counts gotos to the label name in the whole method, then subtracts those inside
			/// statements start to end - 1, the block being moved. Example: 3 gotos in total, 2 of
			/// them inside the block, gives 1 and so true. The statement at end itself is not
			/// subtracted.
			/// </summary>
			private bool IsLabelReferencedOnce(ILabeledStatement label, IBlockStatement block, int start, int end, IMethodDeclaration method)
			{
				LabelReferenceCounter counter = new LabelReferenceCounter();
				counter.VisitMethodDeclaration(method);
				int countLabel = counter.GetReferenceCount(label);

				for (int i = start; i < end; i++)
				{
					counter = new LabelReferenceCounter();
					counter.VisitStatement(block.Statements[i]);
					countLabel -= counter.GetReferenceCount(label);
				}

				return countLabel == 1;
			}

			/// <summary>
			/// Replaces the first goto to the target label with the saved statements, then clears
			/// both fields so no later goto is touched.
			/// </summary>
			private class GotoReplacer : CodeModelRewriter
			{
				private ILabeledStatement targetLabel;
				private IStatementCollection replacementStatements;

				public GotoReplacer(ILabeledStatement targetLabel, IStatementCollection replacementStatements)
				{
					this.targetLabel = targetLabel;
					this.replacementStatements = replacementStatements;
				}

				public override IStatement VisitBlockStatement(IBlockStatement block)
				{
					if (this.targetLabel != null && this.replacementStatements != null)
					{
						for (int i = 0; i < block.Statements.Count; i++)
						{
							IGotoStatement gotoStatement = block.Statements[i] as IGotoStatement;
							if (gotoStatement != null && gotoStatement.Name == this.targetLabel.Name)
							{
								block.Statements.RemoveAt(i);
								// Inserting from the last replacement statement down to the first,
								// always at i, leaves them in their original order.
								for (int j = this.replacementStatements.Count - 1; j >= 0; j--)
								{
									block.Statements.Insert(i, this.replacementStatements[j]);
								}

								this.targetLabel = null;
								this.replacementStatements = null;
								break;
							}
						}
					}

					// Inner blocks are still visited after a replacement, but the cleared fields
					// make the visit there a plain walk.
					return base.VisitBlockStatement(block);
				}
			}
		}

		/// <summary>
		/// A private method with exactly one override is how an explicit interface implementation
		/// looks in metadata. A call to such a member through the implementing type only compiles
		/// when its target is cast to the interface, so this pass inserts that cast.
		/// </summary>
		private class TargetExpressionOptimizer : CodeRewriterBase
		{
			public override IExpression VisitMethodReferenceExpression(IMethodReferenceExpression expression)
			{
				ITypeDeclaration type = this.ResolveTargetType(expression.Target);
				if (type != null)
				{
					ITypeReference @interface = this.GetInterfaceReference(expression.Method);
					if (@interface != null)
					{
						// The cast is added only when the resolved target type has a private
						// method whose single override is exactly the referenced interface method.
						foreach (IMethodDeclaration method in type.Methods)
						{
							if (method.Visibility == MethodVisibility.Private)
							{
								if (method.Overrides.Count == 1)
								{
									if (expression.Method.Equals(method.Overrides[0]))
									{
										expression.Target = TranslateHelper.CreateCastExp(@interface, expression.Target);
										break;
									}
								}
							}
						}
					}
				}

				return base.VisitMethodReferenceExpression(expression);
			}

			public override IExpression VisitEventReferenceExpression(IEventReferenceExpression expression)
			{
				ITypeDeclaration type = this.ResolveTargetType(expression.Target);
				if (type != null)
				{
					this.GetInterfaceReference(expression.Event);
				}

				return base.VisitEventReferenceExpression(expression);
			}

			public override IExpression VisitPropertyReferenceExpression(IPropertyReferenceExpression expression)
			{
				ITypeDeclaration type = this.ResolveTargetType(expression.Target);
				if (type != null)
				{
					ITypeReference @interface = this.GetInterfaceReference(expression.Property);
					if (@interface != null)
					{
						// The interface property is resolved to reach its accessors. The
						// implementing type's properties are matched by accessor rather than by
						// name, because explicit implementations have different names.
						IPropertyDeclaration property = expression.Property.Resolve();
						if (property != null)
						{
							IMethodReference getMethod = property.GetMethod;
							IMethodReference setMethod = property.SetMethod;
							foreach (IPropertyDeclaration candidate in type.Properties)
							{
								// When the interface property has a getter, only getters are
								// compared, and setters are checked only for properties without
								// one.
								if (getMethod != null)
								{
									IMethodReference getCandidate = candidate.GetMethod;
									IMethodDeclaration resolCandidate = (getCandidate == null) ? null : getCandidate.Resolve();
									if (resolCandidate != null)
									{
										if (resolCandidate.Visibility == MethodVisibility.Private)
										{
											if (resolCandidate.Overrides.Count == 1)
											{
												if (resolCandidate.Overrides[0].Equals(getMethod))
												{
													expression.Target = TranslateHelper.CreateCastExp(@interface, expression.Target);
													break;
												}
											}
										}
									}
								}
								else
								{
									if (setMethod != null)
									{
										IMethodReference setCandidate = candidate.SetMethod;
										IMethodDeclaration resolCandidate = (setCandidate == null) ? null : setCandidate.Resolve();
										if (resolCandidate != null)
										{
											if (resolCandidate.Visibility == MethodVisibility.Private)
											{
												if (resolCandidate.Overrides.Count == 1)
												{
													if (resolCandidate.Overrides[0].Equals(setMethod))
													{
														expression.Target = TranslateHelper.CreateCastExp(@interface, expression.Target);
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

				return base.VisitPropertyReferenceExpression(expression);
			}

			/// <summary>
			/// Returns null when the target's type is not a type reference or cannot be resolved.
			/// The pass then leaves the expression unchanged.
			/// </summary>
			private ITypeDeclaration ResolveTargetType(IExpression expression)
			{
				ITypeReference type = TranslateHelper.GetExpressionType(expression, this.GetContainingType()) as ITypeReference;
				if (type != null)
				{
					return type.Resolve();
				}

				return null;
			}

			/// <summary>
			/// Returns the member's declaring type only when it resolves to an interface
			/// declaration, and null otherwise.
			/// </summary>
			private ITypeReference GetInterfaceReference(IMemberReference member)
			{
				ITypeReference @interface = member.DeclaringType as ITypeReference;
				if (@interface != null)
				{
					ITypeDeclaration typeDeclaration = @interface.Resolve();
					if (typeDeclaration != null)
					{
						if (typeDeclaration.Interface)
						{
							return @interface;
						}
					}
				}

				return null;
			}
		}

		/// <summary>
		/// Turns gotos into continue or break while a loop body is visited. The fields hold the
		/// labels that currently mean continue and break, and they are swapped in and out around
		/// each loop.
		/// </summary>
		private class BreakContinueStatementOptimizer : CodeRewriterBase
		{
			private string continueLabel;
			private string breakLabel;

			/// <summary>
			/// For each statement, the continue label is its own label, or for a for loop an empty
			/// label that ends its body. The break label is the label of the next statement, or the
			/// target of a goto that follows it.
			/// </summary>
			public override IStatement VisitBlockStatement(IBlockStatement block)
			{
				for (int i = 0; i < block.Statements.Count; i++)
				{
					string label = null;
					string breakLabel = null;
					ILabeledStatement labeled = block.Statements[i] as ILabeledStatement;
					if (labeled != null)
					{
						label = labeled.Name;
					}
					// An empty label as the last statement of a for body marks the spot before the
					// increment, so a goto to it acts as continue.
					if (label == null)
					{
						IForStatement forStatement = block.Statements[i] as IForStatement;
						if (forStatement != null)
						{
							if (forStatement.Body.Statements.Count > 0)
							{
								ILabeledStatement lastLabeled = TranslateHelper.GetLastStatement(forStatement.Body) as ILabeledStatement;
								if (lastLabeled != null)
								{
									if (lastLabeled.Statement == null)
									{
										label = lastLabeled.Name;
									}
								}
							}
						}
					}
					if (i + 1 < block.Statements.Count)
					{
						IStatement statement = block.Statements[i + 1];
						ILabeledStatement labeledStatement = statement as ILabeledStatement;
						if (labeledStatement != null)
						{
							breakLabel = labeledStatement.Name;
						}
						// When a goto follows the loop, leaving the loop runs that goto next. A
						// goto to the same target from inside the loop therefore does the same as
						// break.
						if (breakLabel == null)
						{
							IGotoStatement gotoStatement = statement as IGotoStatement;
							if (gotoStatement != null)
							{
								breakLabel = gotoStatement.Name;
							}
						}
					}
					IStatement trueLabeled = TranslateHelper.GetLabeledTrueStatement(block, i);
					// Loops, and conditions whose branches end in loops, have their bodies
					// rewritten with these labels. Any other statement is visited with the
					// enclosing loop's labels.
					if (!this.RewriteNestedLoops(trueLabeled, label, breakLabel))
					{
						block.Statements[i] = this.VisitStatement(block.Statements[i]);
					}
				}

				return block;
			}

			/// <summary>
			/// Saves the enclosing labels, applies the given ones while a loop body is visited,
			/// then restores them. For a condition, the last statement of each branch is tried with
			/// no continue label, because the label belongs to the condition rather than a loop.
			/// Returns whether any loop body was rewritten.
			/// </summary>
			private bool RewriteNestedLoops(IStatement statement, string @continue, string @break)
			{
				bool modified = false;
				string continueLabel = this.continueLabel;
				string breakLabel = this.breakLabel;
				IConditionStatement condition = statement as IConditionStatement;
				if (condition != null)
				{
					if (condition.Then.Statements.Count > 0)
					{
						modified = this.RewriteNestedLoops(condition.Then.Statements[condition.Then.Statements.Count - 1], null, @break);
					}
					if (condition.Else.Statements.Count > 0)
					{
						modified |= this.RewriteNestedLoops(condition.Else.Statements[condition.Else.Statements.Count - 1], null, @break);
					}
				}
				this.continueLabel = @continue;
				this.breakLabel = @break;
				IWhileStatement whileStatement = statement as IWhileStatement;
				if (whileStatement != null)
				{
					whileStatement.Body = (IBlockStatement) this.VisitStatement(whileStatement.Body);
					modified = true;
				}
				IDoStatement doStatement = statement as IDoStatement;
				if (doStatement != null)
				{
					doStatement.Body = (IBlockStatement) this.VisitStatement(doStatement.Body);
					modified = true;
				}
				IForStatement forStatement = statement as IForStatement;
				if (forStatement != null)
				{
					forStatement.Body = (IBlockStatement) this.VisitStatement(forStatement.Body);
					modified = true;
				}
				IForEachStatement forEachStatement = statement as IForEachStatement;
				if (forEachStatement != null)
				{
					forEachStatement.Body = (IBlockStatement) this.VisitStatement(forEachStatement.Body);
					modified = true;
				}
				// Restoring here lets the enclosing loop's labels apply again to the rest of its
				// body.
				this.continueLabel = continueLabel;
				this.breakLabel = breakLabel;

				return modified;
			}

			/// <summary>
			/// The continue label is checked first, so a name equal to both labels becomes
			/// continue.
			/// </summary>
			public override IStatement VisitGotoStatement(IGotoStatement statement)
			{
				if (this.continueLabel != null)
				{
					if (this.continueLabel == statement.Name)
					{
						ContinueStatement newContinueStatement = new ContinueStatement();
						newContinueStatement.IlOffset = statement.IlOffset;
						return newContinueStatement;
					}
				}

				if (this.breakLabel != null)
				{
					if (this.breakLabel == statement.Name)
					{
						BreakStatement newBreakStatement = new BreakStatement();
						newBreakStatement.IlOffset = statement.IlOffset;
						return newBreakStatement;
					}
				}

				return base.VisitGotoStatement(statement);
			}

			/// <summary>
			/// Inside a switch case, break would leave the switch rather than the loop. The break
			/// label is cleared for the case, but gotos to the continue label are still converted.
			/// </summary>
			public override ISwitchCase VisitSwitchCase(ISwitchCase @case)
			{
				string label = this.breakLabel;
				this.breakLabel = null;

				@case = base.VisitSwitchCase(@case);

				this.breakLabel = label;

				return @case;
			}
		}

		/// <summary>
		/// Removes redundant continue statements at the end of each loop body before the loop's
		/// children are visited.
		/// </summary>
		private class ContinueStatementOptimizer : CodeModelRewriter
		{
			public override IStatement VisitForStatement(IForStatement statement)
			{
				this.RemoveTrailingContinue(statement.Body);
				return base.VisitForStatement(statement);
			}

			public override IStatement VisitForEachStatement(IForEachStatement statement)
			{
				this.RemoveTrailingContinue(statement.Body);
				return base.VisitForEachStatement(statement);
			}

			public override IStatement VisitWhileStatement(IWhileStatement statement)
			{
				this.RemoveTrailingContinue(statement.Body);
				return base.VisitWhileStatement(statement);
			}

			public override IStatement VisitDoStatement(IDoStatement statement)
			{
				this.RemoveTrailingContinue(statement.Body);
				return base.VisitDoStatement(statement);
			}

			/// <summary>
			/// Example: body [a; if (c) continue; b; d;] becomes [a; if (!c) { b; d; } continue;].
			/// The final continue is then dropped, leaving [a; if (!c) { b; d; }].
			/// </summary>
			private void RemoveTrailingContinue(IBlockStatement block)
			{
				if (block.Statements.Count >= 2)
				{
					// Scans backward and never tests index 0. The scan stops after a labeled
					// statement, so a label is never moved inside the new if block.
					for (int i = block.Statements.Count - 1; i > 0; i--)
					{
						IConditionStatement condition = TranslateHelper.GetLabeledTrueStatement(block, i) as IConditionStatement;
						if (condition != null)
						{
							if (condition.Then.Statements.Count == 1)
							{
								if (condition.Else.Statements.Count == 0)
								{
									IContinueStatement @continue = condition.Then.Statements[0] as IContinueStatement;
									if (@continue != null)
									{
										// When the helper cannot negate the condition it returns
										// null, and the statement is left as it is.
										IExpression expression = TranslateHelper.GetNegatedCondition(condition.Condition);
										if (expression != null)
										{
											condition.Condition = expression;
											condition.Then.Statements.Clear();
											for (int j = block.Statements.Count - 1; j > i; j--)
											{
												condition.Then.Statements.Insert(0, block.Statements[j]);
												block.Statements.RemoveAt(j);
											}
											block.Statements.Add(@continue);
											break;
										}
									}
								}
							}
						}

						if (block.Statements[i] is ILabeledStatement)
						{
							break;
						}
					}
				}

				// A continue as the last statement of a loop body has no effect. It is removed
				// whether or not the rewrite above happened.
				if (block.Statements.Count > 0)
				{
					int last = block.Statements.Count - 1;
					if (block.Statements[last] is IContinueStatement)
					{
						block.Statements.RemoveAt(last);
					}
				}
			}
		}

		/// <summary>
		/// Folds a temporary that is assigned and then tested once into the condition itself, and
		/// drops assignments to variables that are never referenced again.
		/// </summary>
		private class StatementExpressionOptimizer : CodeModelRewriter
		{
			public override IMethodDeclaration VisitMethodDeclaration(IMethodDeclaration method)
			{
				// Reference counts are taken from the whole method before any rewrite and are not
				// updated afterwards.
				this.usageCounter.VisitMethodDeclaration(method);
				return base.VisitMethodDeclaration(method);
			}

			/// <summary>
			/// Pattern: "x = (v = e); if (v op r)" where v is referenced exactly twice. Retargeting
			/// the inner assignment to x and moving it into the test gives "if ((x = e) op r)", and
			/// the separate assignment statement disappears.
			/// </summary>
			public override IStatement VisitBlockStatement(IBlockStatement statement)
			{
				for (int i = 0; i < statement.Statements.Count - 1; i++)
				{
					IAssignExpression assignTemporary = TranslateHelper.GetAssignExp(TranslateHelper.GetLabeledTrueStatement(statement, i));
					IConditionStatement conditionStatement = statement.Statements[i + 1] as IConditionStatement;
					if (assignTemporary != null && conditionStatement != null)
					{
						IAssignExpression assignCondition = assignTemporary.Expression as IAssignExpression;
						if (assignCondition != null)
						{
							IBinaryExpression binary = conditionStatement.Condition as IBinaryExpression;
							if (binary != null)
							{
								if (binary.Left.Equals(assignCondition.Target))
								{
									IVariableReferenceExpression variable = assignCondition.Target as IVariableReferenceExpression;
									if (variable != null)
									{
										if (this.usageCounter.GetReferenceCount(variable.Variable.Resolve()) == 2)
										{
											assignCondition.Target = assignTemporary.Target;
											binary.Left = assignTemporary.Expression;
											// A label on the assignment is kept by putting the
											// merged condition under it, so gotos to that label
											// still land on the same code.
											ILabeledStatement labeledStatement = statement.Statements[i] as ILabeledStatement;
											if (labeledStatement != null)
											{
												labeledStatement.Statement = conditionStatement;
												statement.Statements.RemoveAt(i + 1);
											}
											else
											{
												statement.Statements[i] = conditionStatement;
												statement.Statements.RemoveAt(i + 1);
											}
										}
									}
								}
							}
						}
					}
				}

				return base.VisitBlockStatement(statement);
			}

			/// <summary>
			/// An assignment to a variable whose only reference is this target is replaced by its
			/// right-hand side. The value is still computed, but the variable is gone. The helper
			/// check excludes right-hand sides for which IsParameterExpressionCreation is true.
			/// </summary>
			public override IExpression VisitAssignExpression(IAssignExpression expression)
			{
				IVariableReferenceExpression variable = expression.Target as IVariableReferenceExpression;
				if (variable != null)
				{
					IVariableDeclaration variableDeclaration = variable.Variable.Resolve();
					if (this.usageCounter.GetReferenceCount(variableDeclaration) == 1)
					{
						if (!TranslateHelper.IsParameterExpressionCreation(expression.Expression))
						{
							return this.VisitExpression(expression.Expression);
						}
					}
				}

				return base.VisitAssignExpression(expression);
			}

			/// <summary>
			/// Top-level assignments visit their target and value separately, so the rule above
			/// strips only nested assignments and never turns a statement into a bare expression.
			/// </summary>
			public override IStatement VisitExpressionStatement(IExpressionStatement statement)
			{
				IAssignExpression expression = statement.Expression as IAssignExpression;
				if (expression != null)
				{
					expression.Target = this.VisitExpression(expression.Target);
					expression.Expression = this.VisitExpression(expression.Expression);

					return statement;
				}

				return base.VisitExpressionStatement(statement);
			}

			private VariableUsageCounter usageCounter = new VariableUsageCounter();
		}

		/// <summary>
		/// Removes switch statements with no cases whose subject is a variable, argument or
		/// literal. Evaluating those alone does nothing.
		/// </summary>
		private class EmptyStatementOptimizer : CodeModelRewriter
		{
			public override IStatement VisitBlockStatement(IBlockStatement statement)
			{
				for (int i = 0; i < statement.Statements.Count; i++)
				{
					ISwitchStatement switchStatement = statement.Statements[i] as ISwitchStatement;
					if (switchStatement != null)
					{
						if (switchStatement.Cases.Count == 0)
						{
							IVariableReferenceExpression variable = switchStatement.Expression as IVariableReferenceExpression;
							IArgumentReferenceExpression argument = switchStatement.Expression as IArgumentReferenceExpression;
							ILiteralExpression literal = switchStatement.Expression as ILiteralExpression;
							if (variable != null || argument != null || literal != null)
							{
								statement.Statements.RemoveAt(i);
							}
						}
					}
				}

				return base.VisitBlockStatement(statement);
			}
		}

		/// <summary>
		/// Counts gotos per label name over whatever tree it is given. Names that never occur count
		/// as 0.
		/// </summary>
		private class LabelReferenceCounter : CodeModelVisitor
		{
			public override void VisitGotoStatement(IGotoStatement statement)
			{
				if (this.labelCounts.Contains(statement.Name))
				{
					int labelCount = (int) this.labelCounts[statement.Name];
					this.labelCounts[statement.Name] = labelCount + 1;
				}
				else
				{
					this.labelCounts.Add(statement.Name, 1);
				}

				this.gotoCount++;
			}

			public int GetReferenceCount(ILabeledStatement statement)
			{
				if (this.labelCounts.Contains(statement.Name))
				{
					return (int) this.labelCounts[statement.Name];
				}

				return 0;
			}

			public int GetReferenceCount(string statement)
			{
				if (this.labelCounts.Contains(statement))
				{
					return (int) this.labelCounts[statement];
				}

				return 0;
			}

			private Hashtable labelCounts = new Hashtable();
			private int gotoCount;
		}

		/// <summary>
		/// Renames local variables whose names appear in the known-names list given at
		/// construction. Each new name comes from NameResolver.GetName and avoids the known names,
		/// parameter names and every variable name already in the method.
		/// </summary>
		private class CapturedFieldRedirector : CodeModelRewriter
		{
			private System.Collections.ArrayList knownNames = new System.Collections.ArrayList();
			private System.Collections.ArrayList usedNames = new System.Collections.ArrayList();

			public CapturedFieldRedirector(System.Collections.ICollection knownNames)
			{
				this.knownNames.AddRange(knownNames);
			}

			/// <summary>
			/// Parameter and variable names are collected before the base walk renames anything, so
			/// a new name cannot clash with a variable declared later in the method.
			/// </summary>
			public override IMethodDeclaration VisitMethodDeclaration(IMethodDeclaration method)
			{
				foreach (IParameterDeclaration parameter in method.Parameters)
				{
					this.usedNames.Add(parameter.Name);
				}

				new VariableNameCollector(this.usedNames).VisitMethodDeclaration(method);
				return base.VisitMethodDeclaration(method);
			}

			public override IVariableDeclaration VisitVariableDeclaration(IVariableDeclaration expression)
			{
				if (this.knownNames.Contains(expression.Name))
				{
					// Known names come first and used names after them, so the resolver sees every
					// name to avoid.
					string[] names = new string[this.knownNames.Count + this.usedNames.Count];
					this.knownNames.CopyTo(names, 0);
					this.usedNames.CopyTo(names, this.knownNames.Count);
					string name = NameResolver.GetName(expression.VariableType, names);
					// The new name is recorded so later renames in the same method avoid it too.
					this.usedNames.Add(name);
					expression.Name = name;
				}

				return base.VisitVariableDeclaration(expression);
			}

			/// <summary>
			/// Appends each variable name once into the list it was given. Here that list is the
			/// owner's usedNames, so the names land there directly.
			/// </summary>
			private class VariableNameCollector : CodeModelVisitor
			{
				private System.Collections.IList names = new System.Collections.ArrayList();

				public VariableNameCollector(System.Collections.IList names)
				{
					this.names = names;
				}

				public override void VisitVariableDeclaration(IVariableDeclaration variableDeclaration)
				{
					if (!this.names.Contains(variableDeclaration.Name))
					{
						this.names.Add(variableDeclaration.Name);
					}

					base.VisitVariableDeclaration(variableDeclaration);
				}
			}
		}

		/// <summary>
		/// Counts references per resolved variable declaration. The declaration object is the
		/// hashtable key, so lookups rely on its equality.
		/// </summary>
		private class VariableUsageCounter : CodeModelVisitor
		{
			public override void VisitVariableReference(IVariableReference reference)
			{
				IVariableDeclaration variable = reference.Resolve();
				if (this.referenceCounts.Contains(variable))
				{
					int count = (int) this.referenceCounts[variable];
					this.referenceCounts[variable] = count + 1;
				}
				else
				{
					this.referenceCounts.Add(variable, 1);
				}
			}

			public int GetReferenceCount(IVariableDeclaration variable)
			{
				if (this.referenceCounts.Contains(variable))
				{
					return (int) this.referenceCounts[variable];
				}

				return 0;
			}

			private Hashtable referenceCounts = new Hashtable();
		}

		/// <summary>
		/// Replaces each expression equal to one source with the replacement variable reference.
		/// Each constructor sets exactly one of the three sources.
		/// </summary>
		private class VariableReplacer : CodeModelRewriter
		{
			private IVariableReferenceExpression variableSource;
			private IArgumentReferenceExpression argumentSource;
			private IPropertyReferenceExpression propertySource;
			private IVariableReferenceExpression replacement;

			public VariableReplacer(IArgumentReferenceExpression argument, IVariableReferenceExpression variable)
			{
				this.variableSource = null;
				this.argumentSource = argument;
				this.propertySource = null;
				this.replacement = variable;
			}

			public VariableReplacer(IPropertyReferenceExpression property, IVariableReferenceExpression variable)
			{
				this.variableSource = null;
				this.argumentSource = null;
				this.propertySource = property;
				this.replacement = variable;
			}

			public VariableReplacer(IVariableReferenceExpression variable, IVariableReferenceExpression local)
			{
				this.variableSource = variable;
				this.argumentSource = null;
				this.propertySource = null;
				this.replacement = local;
			}

			public override IExpression VisitArgumentReferenceExpression(IArgumentReferenceExpression expression)
			{
				if (this.replacement != null)
				{
					if (this.argumentSource != null)
					{
						if (this.argumentSource.Equals(expression))
						{
							// A fresh clone is returned for each match, so every replaced site
							// gets its own node instead of sharing one.
							return new MemoryModelCloner().VisitVariableReferenceExpression(this.replacement);
						}
					}
				}

				return base.VisitArgumentReferenceExpression(expression);
			}

			public override IExpression VisitVariableReferenceExpression(IVariableReferenceExpression expression)
			{
				if (this.replacement != null)
				{
					if (this.variableSource != null)
					{
						if (this.variableSource.Equals(expression))
						{
							return new MemoryModelCloner().VisitVariableReferenceExpression(this.replacement);
						}
					}
				}

				return base.VisitVariableReferenceExpression(expression);
			}

			public override IExpression VisitPropertyReferenceExpression(IPropertyReferenceExpression expression)
			{
				if (this.replacement != null)
				{
					if (this.propertySource != null)
					{
						if (this.propertySource.Equals(expression))
						{
							return new MemoryModelCloner().VisitVariableReferenceExpression(this.replacement);
						}
					}
				}

				return base.VisitPropertyReferenceExpression(expression);
			}
		}

		/// <summary>
		/// Tells whether the variable is read after a given statement or expression. Once the walk
		/// has passed the target, a later reference sets isUsed. An assignment to the variable
		/// outside any condition or loop clears the wait first, since it overwrites the value
		/// before any read.
		/// </summary>
		private class VariableUsageChecker : CodeModelVisitor
		{
			private bool isUsed;
			private bool awaitingUse;
			private bool inCondition;
			private IVariableDeclaration variable;
			private IStatement targetStatement;
			private IExpression targetExpression;

			private VariableUsageChecker(IVariableDeclaration variable, IExpression expression)
			{
				this.variable = variable;
				this.targetExpression = expression;
				this.targetStatement = null;
			}

			private VariableUsageChecker(IVariableDeclaration variable, IStatement statement)
			{
				this.variable = variable;
				this.targetStatement = statement;
				this.targetExpression = null;
			}

			/// <summary>
			/// The match is tested before visiting, but the wait starts only after the target's
			/// subtree is done, so references inside the target itself are not counted.
			/// </summary>
			public override void VisitStatement(IStatement statement)
			{
				bool valid = false;
				if (this.targetStatement != null)
				{
					valid = statement == this.targetStatement;
				}

				base.VisitStatement(statement);

				if (valid)
				{
					this.awaitingUse = valid;
					this.targetStatement = null;
				}
			}

			/// <summary>
			/// Assignments inside a condition or loop may not run, so while inCondition is set they
			/// do not clear the wait. The saved value restores the outer state after nested
			/// statements.
			/// </summary>
			public override void VisitConditionStatement(IConditionStatement statement)
			{
				bool inCondition = this.inCondition;
				this.inCondition = true;
				base.VisitConditionStatement(statement);
				this.inCondition = inCondition;
			}

			public override void VisitTryCatchFinallyStatement(ITryCatchFinallyStatement statement)
			{
				this.VisitStatement(statement.Try);
				this.VisitCatchClauses(statement.CatchClauses);
				this.VisitStatement(statement.Fault);
				this.VisitStatement(statement.Finally);
			}

			public override void VisitAssignExpression(IAssignExpression expression)
			{
				// The value is visited before the target, so in "v = v + 1" the read of v counts
				// before the assignment clears the wait.
				base.VisitExpression(expression.Expression);
				if (!this.inCondition)
				{
					IVariableReferenceExpression variableReference = expression.Target as IVariableReferenceExpression;
					if (variableReference != null)
					{
						IVariableDeclaration variable = variableReference.Variable.Resolve();
						if (this.variable.Equals(variable))
						{
							this.awaitingUse = false;
						}
					}
				}
				base.VisitExpression(expression.Target);
			}

			public override void VisitForStatement(IForStatement statement)
			{
				bool inCondition = this.inCondition;
				this.inCondition = true;
				base.VisitForStatement(statement);
				this.inCondition = inCondition;
			}

			public override void VisitForEachStatement(IForEachStatement statement)
			{
				bool inCondition = this.inCondition;
				this.inCondition = true;
				base.VisitForEachStatement(statement);
				this.inCondition = inCondition;
			}

			public override void VisitWhileStatement(IWhileStatement statement)
			{
				bool inCondition = this.inCondition;
				this.inCondition = true;
				base.VisitWhileStatement(statement);
				this.inCondition = inCondition;
			}

			public override void VisitDoStatement(IDoStatement statement)
			{
				bool inCondition = this.inCondition;
				this.inCondition = true;
				base.VisitDoStatement(statement);
				this.inCondition = inCondition;
			}

			public override void VisitExpression(IExpression expression)
			{
				bool valid = false;
				if (this.targetExpression != null)
				{
					valid = expression == this.targetExpression;
				}

				base.VisitExpression(expression);
				if (valid)
				{
					this.awaitingUse = valid;
					this.targetExpression = null;
				}
			}

			public override void VisitVariableReference(IVariableReference reference)
			{
				if (this.awaitingUse)
				{
					if (reference.Resolve().Equals(this.variable))
					{
						this.isUsed = true;
						this.awaitingUse = false;
					}
				}

				base.VisitVariableReference(reference);
			}

			private bool IsUsedAfterAssign()
			{
				return this.isUsed;
			}

			public static bool IsVariableUsedIn(IVariableDeclaration variable, IBlockStatement start)
			{
				VariableUsageChecker checker = new VariableUsageChecker(variable, (IStatement) start);
				checker.VisitBlockStatement(start);
				return checker.IsUsedAfterAssign();
			}

			public static bool IsVariableUsedIn(IVariableDeclaration variable, IExpression expression, IMethodDeclaration method)
			{
				VariableUsageChecker checker = new VariableUsageChecker(variable, expression);
				checker.VisitMethodDeclaration(method);
				return checker.IsUsedAfterAssign();
			}

			public static bool IsVariableUsedIn(IVariableDeclaration variable, IStatement start, IMethodDeclaration method)
			{
				VariableUsageChecker checker = new VariableUsageChecker(variable, start);
				checker.VisitMethodDeclaration(method);
				return checker.IsUsedAfterAssign();
			}
		}

		/// <summary>
		/// Counts break statements that belong to the visited code rather than to a nested loop.
		/// The empty loop overrides stop descent into loop statements, so a caller must visit a
		/// loop's body rather than the loop itself.
		/// </summary>
		private class BreakCounter : CodeModelVisitor
		{
			private int breakCount;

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

			public override void VisitBreakStatement(IBreakStatement statement)
			{
				this.breakCount++;
			}

			public int Count
			{
				get
				{
					return this.breakCount;
				}
			}
		}

		/// <summary>
		/// Counts every subexpression, nested ones included, that equals the target by Equals
		/// rather than by reference.
		/// </summary>
		private class ExpressionCounter : CodeModelVisitor
		{
			private IExpression target;
			private int occurrences;

			public ExpressionCounter(IExpression target)
			{
				this.target = target;
			}

			public override void VisitExpression(IExpression expression)
			{
				if (this.target.Equals(expression))
				{
					this.occurrences++;
				}
				base.VisitExpression(expression);
			}

			public int Count
			{
				get
				{
					return this.occurrences;
				}
			}
		}

		private partial class AssignmentCollector : CodeModelRewriter
		{
			private IExpression first;
			private IExpression second;

			public AssignmentCollector(IExpression first, IExpression second)
			{
				this.first = first;
				this.second = second;
			}
		}
	}
}
