/*
 * Rewrites goto-heavy control flow around switch statements in the code model into structured case
 * bodies and breaks. SwitchStatementOptimizer is entered at labeled while loops and moves the
 * labeled code that a lone case goto targets into that case. It also offers predicates over case
 * conditions, constant values and string-to-int dictionary fields, and its nested
 * FieldValueCollector strips the lazy setup of such a field and keeps, per field, a map from each
 * added value back to its keys. SwitchBreakOptimizer runs four passes per block in fixed order,
 * and NullableOptimizer visits each block's statements while exposing the current block and index
 * as state that nested visits save and restore.
 */
namespace Reflector.Translation
{
	using  Reflector.Cloning;
	using  Reflector.CodeModel;
	using  Reflector;
	using System.Collections;
	internal 
	partial class OptimizerPipeline : CodeModelRewriter
	{
		 private 
		partial class SwitchStatementOptimizer : CodeRewriterBase
		{
			 /// <summary>
			 /// Only a labeled while loop triggers case folding, and its label is passed along so
			 /// that a folded tail reaching the end of the loop body can get an explicit goto back
			 /// to the loop. The base visit then continues into child statements.
			 /// </summary>
			 public override IStatement VisitLabeledStatement( ILabeledStatement statement)
			{
				IWhileStatement whileStatement = statement.Statement as IWhileStatement;
				if( ( whileStatement != null))
				{
					FoldSwitchCaseJumps( whileStatement.Body, statement);
				}
				 return base.VisitLabeledStatement( statement);
			}
			 /// <summary>
			 /// Runs a fresh LabelReferenceCounter over the whole method, so the count includes
			 /// jumps from anywhere, not just this block. Folding requires a count of exactly 1,
			 /// meaning the case goto being replaced is the only way into the target.
			 /// </summary>
			 private int CountLabelReferences( ILabeledStatement label, IMethodDeclaration method)
			{
				LabelReferenceCounter counter = new LabelReferenceCounter();
				 counter.VisitMethodDeclaration( method);
				 return counter.GetReferenceCount( label);
			}
			 /// <summary>
			 /// For each switch in the block, a case whose body is one goto gets the code at that
			 /// goto's label, if the label sits later in the same block and the statement before it
			 /// is a goto, return or throw, so nothing falls into it. For example, [switch{case 1:
			 /// goto L}, return, L: x, return] becomes [switch{case 1: L: x; return}, return].
			 /// </summary>
			 private void FoldSwitchCaseJumps( IBlockStatement block, ILabeledStatement loopLabel)
			{
				// The cast assumes the current member is a method; the method is needed for the
				// whole-method label counts.
				IMethodDeclaration method = ( IMethodDeclaration)GetCurrentMember();
				for(int  index = 0; ( index < block.Statements.Count); (index)++)
				{
					ISwitchStatement  switchStatement = TranslateHelper.GetLabeledTrueStatement( block, index) as ISwitchStatement;
					 if (( switchStatement != null))
					{
						for(int  caseIndex = 0; ( caseIndex < switchStatement.Cases.Count); (caseIndex)++)
						{
							ISwitchCase  switchCase = switchStatement.Cases[ caseIndex];
							 // Only a case made of exactly one goto is a candidate; any other case
							 // body is left alone.
							 if (( switchCase.Body.Statements.Count == 1))
							{
								IGotoStatement  caseGoto = switchCase.Body.Statements[0] as IGotoStatement;
								 if (( caseGoto != null))
								{
									// The search for the target starts right after the switch.
									// When labelIndex equals next, the statement checked before it
									// is the switch itself, which is not an exit, so a label
									// directly after the switch is never folded.
									int  next = index + 1;
									for(int  labelIndex = next; ( labelIndex < block.Statements.Count); labelIndex++)
									{
										ILabeledStatement  target = block.Statements[ labelIndex] as ILabeledStatement;
										IGotoStatement  previousGoto = TranslateHelper.GetLabeledTrueStatement( block, labelIndex - 1) as IGotoStatement;
										IMethodReturnStatement  previousReturn = TranslateHelper.GetLabeledTrueStatement( block, labelIndex - 1) as IMethodReturnStatement;
										IThrowExceptionStatement  previousThrow = TranslateHelper.GetLabeledTrueStatement( block, labelIndex - 1) as IThrowExceptionStatement;
										 if ((( previousGoto != null) 
													|| ( ( previousReturn != null) 
													|| ( previousThrow != null))))
										{
											 if ((( target != null) 
														&& ( target.Name == caseGoto.Name)))
											{
												// Scans forward from the statement after the target
												// label to find where the target's region ends:
												// either at an exit statement (goto, return or
												// throw) or at the next label.
												for(int  endIndex = labelIndex + 1; ( endIndex < block.Statements.Count); endIndex++)
												{
													ILabeledStatement  nextLabel = block.Statements[ endIndex] as ILabeledStatement;
													// followingGoto is always the statement right after
													// the switch, not one near endIndex. If it jumps to
													// the upcoming label, or some case already ends in a
													// goto to that label, the region's fall-through into
													// the label is made explicit with a goto, so the
													// moved code still reaches it.
													IGotoStatement  followingGoto = block.Statements[ next] as IGotoStatement;
													IGotoStatement  jump = null;
													 if (( nextLabel != null))
													{
														 if ((( ( followingGoto != null) 
																		 && ( followingGoto.Name == nextLabel.Name)) 
																	|| HasCaseJumpTo( switchStatement, nextLabel)))
														{
															jump = block.Statements[ endIndex - 1] as IGotoStatement;
															 if ((( jump == null) 
																		|| ( jump.Name != nextLabel.Name)))
															{
																 // Inserting at endIndex puts the new goto where the
																 // label was, so the checks below see a goto rather
																 // than a label and treat the region as ending there.
																 jump = new Reflector.CodeModel.Memory.GotoStatement();
																jump.Name = nextLabel.Name;
																jump.IlOffset = -2;
																 block.Statements.Insert( endIndex, jump);
															}
														}
													} 
													 // Reaching a label without an exit means the region
													 // falls into code with its own entry point, so
													 // folding stops for this target.
													 if ( block.Statements[ endIndex] is ILabeledStatement)
													{
														 break;
													} 
													IGotoStatement  endGoto = block.Statements[ endIndex] as IGotoStatement;
													IMethodReturnStatement  endReturn = block.Statements[ endIndex] as IMethodReturnStatement;
													IThrowExceptionStatement  endThrow = block.Statements[ endIndex] as IThrowExceptionStatement;
													 if (( ( endGoto != null) 
																|| ( ( endReturn != null) 
																|| ( endThrow != null))))
													{
														 // The moved region starts at the target label and
														 // ends at the exit statement, and the case's single
														 // goto is discarded first.
														 if (( CountLabelReferences( target, method) == 1))
														{
															switchCase.Body.Statements.Clear();
															 // When the region is just a labeled return followed
															 // by a goto, only the labeled return moves into the
															 // case. Both the label and the goto after it are
															 // removed from the block, because the goto after a
															 // return is never reached.
															 if ((( ( endIndex - labelIndex == 1) 
																		 && TranslateHelper.GetLabeledTrueStatement( block, labelIndex) is IMethodReturnStatement) 
																	&& block.Statements[ labelIndex + 1] is IGotoStatement))
															{
																switchCase.Body.Statements.Insert( 0, block.Statements[ labelIndex]);
																block.Statements.RemoveAt( labelIndex);
																block.Statements.RemoveAt( labelIndex);
																 break;
															} 
															// Walking from the end back to the label and
															// inserting each statement at position 0 keeps the
															// original order. Removing from the highest index
															// first keeps the lower indices valid.
															for(int  moveIndex = endIndex; ( moveIndex >= labelIndex); (moveIndex)--)
															{
																switchCase.Body.Statements.Insert( 0, block.Statements[ moveIndex]);
																block.Statements.RemoveAt( moveIndex);
															}
															 break;
														}
													} 
													 // A region that reaches the last statement of a loop
													 // body without an exit would continue the loop. Once
													 // it is moved into the case, an appended goto to the
													 // loop label keeps that behaviour. This again needs
													 // the target's only reference to be this case.
													 if ((( ( endIndex == block.Statements.Count - 1) 
																&& loopLabel != null) 
															&& ( CountLabelReferences( target, method) == 1)))
													{
														switchCase.Body.Statements.Clear();
														int  moveIndex;
														for( moveIndex = endIndex; ( moveIndex >= labelIndex); (moveIndex)--)
														{
															switchCase.Body.Statements.Insert( 0, block.Statements[ moveIndex]);
															block.Statements.RemoveAt( moveIndex);
														}
														IGotoStatement  loopJump = new Reflector.CodeModel.Memory.GotoStatement();
														loopJump.Name = loopLabel.Name;
														loopJump.IlOffset = -2;
														switchCase.Body.Statements.Add( loopJump);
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
			 /// <summary>
			 /// Returns true if any non-empty case ends with a goto to the label, meaning the
			 /// switch can also jump into that label. An empty case is skipped rather than
			 /// inspected.
			 /// </summary>
			 private bool HasCaseJumpTo( ISwitchStatement switchStatement, ILabeledStatement label)
			{
				foreach( ISwitchCase switchCase in switchStatement.Cases)
				{
					 if (( switchCase.Body.Statements.Count > 0))
					{
						IGotoStatement  lastGoto = TranslateHelper.GetLastStatement( switchCase.Body) as IGotoStatement;
						 if ((( lastGoto != null) 
									&& ( lastGoto.Name == label.Name)))
						{
							 return true;
						}
					}
				}
				 return false;
			}
			 /// <summary>
			 /// Walks a || tree and replaces each leaf that is a key in the mapping with its mapped
			 /// expression. Inner || nodes are kept and edited in place. For example, with {A: X},
			 /// (A || B) becomes (X || B), while a single leaf A returns X.
			 /// </summary>
			 private IExpression ReplaceMappedConditions( IExpression expression, IDictionary mapping)
			{
				IBinaryExpression  binary = expression as IBinaryExpression;
				 if ((( binary != null) 
							&& ( binary.Operator == BinaryOperator.BooleanOr)))
				{
					binary.Left = ReplaceMappedConditions( binary.Left, mapping);
					binary.Right = ReplaceMappedConditions( binary.Right, mapping);
				}
				 else
				{
					 if ( mapping.Contains( expression))
					{
						 return ( IExpression)mapping[ expression];
					}
				}
				 return expression;
			}
			 /// <summary>
			 /// Collects the right-hand values of an &amp;&amp; chain of "subject != value" tests,
			 /// matching subject with Equals on the left operand only. An &amp;&amp; contributes
			 /// only when both sides yield values, so any other conjunct empties the whole result.
			 /// For example, x != 1 &amp;&amp; x != 2 gives [1, 2], but x != 1 &amp;&amp; y != 2
			 /// gives [].
			 /// </summary>
			 private ICollection CollectInequalityValues( IExpression expression, IExpression subject)
			{
				IBinaryExpression  binary = expression as IBinaryExpression;
				 if (( binary != null))
				{
					 if (( binary.Operator == BinaryOperator.BooleanAnd))
					{
						ICollection  leftValues = CollectInequalityValues( binary.Left, subject);
						ICollection  rightValues = CollectInequalityValues( binary.Right, subject);
						 if ((( leftValues.Count != 0) 
									&& ( rightValues.Count != 0)))
						{
							ArrayList  values = new ArrayList();
							values.AddRange( leftValues);
							values.AddRange( rightValues);
							 return values;
						}
					}
					 if (( ( binary.Operator == BinaryOperator.ValueInequality) 
								&& binary.Left.Equals( subject)))
					{
						IExpression[]  value = new IExpression[ 1];
						value[ 0] = binary.Right;
						 return value;
					}
				}
				 return new IExpression[ 0];
			}
			 /// <summary>
			 /// Reports overlap when any case on either side is not a condition case, or when any
			 /// || operand of a case in the first switch equals one in the second (by
			 /// Array.IndexOf, so Equals). An empty first switch yields false.
			 /// </summary>
			 private static bool HasOverlappingConditions( ISwitchStatement first, ISwitchStatement second)
			{
				for(int  firstIndex = 0; ( firstIndex < first.Cases.Count); firstIndex++)
				{
					IConditionCase  firstCase = first.Cases[ firstIndex] as IConditionCase;
					 if (( firstCase == null))
					{
						 return true;
					}
					for(int  secondIndex = 0; ( secondIndex < second.Cases.Count); (secondIndex)++)
					{
						IConditionCase  secondCase = second.Cases[ secondIndex] as IConditionCase;
						 if (( secondCase == null))
						{
							 return true;
						}
						IExpression[]  firstValues = SplitOrOperands( firstCase.Condition);
						IExpression[]  secondValues = SplitOrOperands( secondCase.Condition);
						for(int  valueIndex = 0; ( valueIndex < firstValues.Length); (valueIndex)++)
						{
							 if (( System.Array.IndexOf( secondValues, firstValues[ valueIndex]) != -1))
							{
								 return true;
							}
						}
					}
				}
				 return false;
			}
			 /// <summary>
			 /// True when every || operand of every condition case is a constant of exactly the
			 /// limit's runtime type and is not greater than it. For example, with limit 5, cases
			 /// 1||3 and 5 give true, 6 gives false, and 3L against an int limit gives false. A
			 /// non-constant limit skips the check and yields true.
			 /// </summary>
			 private static bool AreCaseValuesOrdered( ISwitchStatement switchStatement, IExpression limit)
			{
				System.IComparable  limitValue = EvaluateConstant2( limit);
				 if (( limitValue != null))
				{
					for(int  caseIndex = 0; ( caseIndex < switchStatement.Cases.Count); caseIndex++)
					{
						IConditionCase  conditionCase = switchStatement.Cases[ caseIndex] as IConditionCase;
						 if (( conditionCase == null))
						{
							 return false;
						}
						foreach( IExpression operand in SplitOrOperands( conditionCase.Condition))
						{
							System.IComparable  value = EvaluateConstant2( operand);
							 if (( value != null))
							{
								 if ( ! value.GetType().Equals( limitValue.GetType()))
								{
									 return false;
								}
								 if (( value.CompareTo( limitValue) <= 0))
								{
									 continue;
								}
							}
							 return false;
						}
					}
				}
				 return true;
			}
			/// <summary>
			/// Returns a non-null literal's value if it is IComparable. A self-typed static field
			/// (as judged by IsSelfTypedStaticField) resolves to its initializer, evaluated
			/// recursively. A bitwise-or is passed to EvaluateConstant and kept only if
			/// IComparable. Anything else, including an unresolvable field, yields null.
			/// </summary>
			public static System.IComparable EvaluateConstant2( IExpression expression)
			{
				ILiteralExpression  literal = expression as ILiteralExpression;
				 if ((( literal != null) 
							&& literal.Value != null))
				{
					 return literal.Value as System.IComparable;
				}
				IFieldReferenceExpression  fieldReference = expression as IFieldReferenceExpression;
				 if ((( fieldReference != null) 
							&& TranslateHelper.IsSelfTypedStaticField( fieldReference)))
				{
					IFieldDeclaration  field = fieldReference.Field.Resolve();
					 if (( field != null))
					{
						 return EvaluateConstant2( field.Initializer);
					}
				}
				IBinaryExpression  binary = expression as IBinaryExpression;
				 if (( ( binary != null) 
							&& ( binary.Operator == BinaryOperator.BitwiseOr)))
				{
					System.IComparable  value = EvaluateConstant( binary) as System.IComparable;
					 if (( value != null))
					{
						 return value;
					}
				}
				 return null;
			}
			 /// <summary>
			 /// Flattens a || tree into its leaves from left to right. For example, (a || b) || c
			 /// gives [a, b, c], and any non-|| expression gives a one-element array.
			 /// </summary>
			 private static IExpression[] SplitOrOperands( IExpression expression)
			{
				IBinaryExpression  binary = expression as IBinaryExpression;
				 if ((( binary != null) 
							&& ( binary.Operator == BinaryOperator.BooleanOr)))
				{
					IExpression[]  left = SplitOrOperands( binary.Left);
					IExpression[]  right = SplitOrOperands( binary.Right);
					IExpression[]  operands = new IExpression[ left.Length + right.Length];
					System.Array.Copy( left, 0, operands, 0, left.Length);
					System.Array.Copy( right, 0, operands, left.Length, right.Length);
					 return operands;
				}
				 return new IExpression[]{
					expression};
			}
			 /// <summary>
			 /// Finds the dictionary field used in one of two shapes: an assignment whose target
			 /// equals key from a single-index indexer whose index equals result, or a two-argument
			 /// TryGetValue call on the field with key first and an out or ref of result second.
			 /// Either shape requires the field to pass IsHiddenDictionaryField, and null means no
			 /// match.
			 /// </summary>
			 private IFieldReferenceExpression FindDictionaryLookupField( IExpression expression, IExpression key, IExpression result)
			{
				IAssignExpression  assign = expression as IAssignExpression;
				 if (( ( assign != null) 
							&& key.Equals( assign.Target)))
				{
					IPropertyIndexerExpression  indexer = assign.Expression as IPropertyIndexerExpression;
					 if ((( ( indexer != null) 
								&& ( indexer.Indices.Count == 1)) 
							&& result.Equals( indexer.Indices[ 0])))
					{
						IPropertyReferenceExpression  property = indexer.Target;
						 if (( property != null))
						{
							IFieldReferenceExpression  field = property.Target as IFieldReferenceExpression;
							 if ((( field != null) 
										&& IsHiddenDictionaryField( field.Field)))
							{
								 return field;
							}
						}
					}
				}
				IMethodInvokeExpression  invoke = expression as IMethodInvokeExpression;
				 if (( ( invoke != null) 
							&& ( invoke.Arguments.Count == 2)))
				{
					IMethodReferenceExpression  methodReference = invoke.Method as IMethodReferenceExpression;
					 if (( ( methodReference != null) 
								&& ( methodReference.Method.Name == "TryGetValue")))
					{
						IFieldReferenceExpression  dictionaryField = methodReference.Target as IFieldReferenceExpression;
						 if ((( ( dictionaryField != null) 
									&& IsHiddenDictionaryField( dictionaryField.Field)) 
								&& key.Equals( invoke.Arguments[ 0])))
						{
							IAddressOutExpression  outArgument = invoke.Arguments[ 1] as IAddressOutExpression;
							 if (( ( outArgument != null) 
										&& result.Equals( outArgument.Expression)))
							{
								 return dictionaryField;
							}
							IAddressReferenceExpression  refArgument = invoke.Arguments[ 1] as IAddressReferenceExpression;
							 if (( ( refArgument != null) 
										&& result.Equals( refArgument.Expression)))
							{
								 return dictionaryField;
							}
						}
					}
				}
				 return null;
			}
			 /// <summary>
			 /// Matches a field of a global-namespace type whose name starts with
			 /// "&lt;PrivateImplementationDetails&gt;", whose own name starts with "$$method", and
			 /// whose type is a Hashtable or a string-to-int Dictionary. A declaring type that is
			 /// not an ITypeReference fails at once.
			 /// </summary>
			 private static bool IsHiddenDictionaryField( IFieldReference field)
			{
				ITypeReference  declaringType = field.DeclaringType as ITypeReference;
				 return ((( ( declaringType != null) 
							&& ( declaringType.Namespace.Length == 0)) 
						&& declaringType.Name.StartsWith( "<PrivateImplementationDetails>")) 
					&& ( field.Name.StartsWith( "$$method") 
					&& IsStringIntDictionaryType( field.FieldType)));
			}
			 /// <summary>
			 /// Accepts any Hashtable, or a Dictionary with two generic arguments that are exactly
			 /// String and Int32. The cast relies on the Dictionary check having matched a type
			 /// reference.
			 /// </summary>
			 private static bool IsStringIntDictionaryType( IType type)
			{
				 if ( TranslateHelper.IsType( type, "System.Collections", "Hashtable"))
				{
					 return true;
				}
				 if ( TranslateHelper.IsType( type, "System.Collections.Generic", "Dictionary", 2))
				{
					ITypeReference  typeReference = ( ITypeReference)type;
					 if (( TranslateHelper.IsType( typeReference.GenericArguments[ 0], "System", "String") 
								&& TranslateHelper.IsType( typeReference.GenericArguments[ 1], "System", "Int32")))
					{
						 return true;
					}
				}
				 return false;
			}
			 /// <summary>
			 /// Two statements count as the same jump only if they are gotos to equally named
			 /// labels or are both returns without a value. Throws and returns with values are
			 /// never equivalent.
			 /// </summary>
			 private static bool AreEquivalentJumps( IStatement first, IStatement second)
			{
				IGotoStatement  firstGoto = first as IGotoStatement;
				IGotoStatement  secondGoto = second as IGotoStatement;
				 if ((( ( firstGoto != null) 
							&& ( secondGoto != null)) 
						&& firstGoto.Name.Equals( secondGoto.Name)))
				{
					 return true;
				}
				IMethodReturnStatement  firstReturn = first as IMethodReturnStatement;
				IMethodReturnStatement  secondReturn = second as IMethodReturnStatement;
				 return ( ( firstReturn != null) 
					&& ( secondReturn != null) 
					&& ( firstReturn.Expression == null) 
					&& ( secondReturn.Expression == null));
			}
			 /// <summary>
			 /// True only if every leaf of the || tree is a literal holding an int. For example, 1
			 /// || 2 gives true, and 1 || x gives false.
			 /// </summary>
			 private bool IsIntLiteralOrOr( IExpression expression)
			{
				IBinaryExpression  binary = expression as IBinaryExpression;
				 if (( ( binary != null) 
							&& ( binary.Operator == BinaryOperator.BooleanOr)))
				{
					 return IsIntLiteralOrOr( binary.Left) 
						&& IsIntLiteralOrOr( binary.Right);
				}
				ILiteralExpression  literal = expression as ILiteralExpression;
				 return ( ( literal != null) 
					&& literal.Value is int);
			}
			 /// <summary>
			 /// Adds the offset to every leaf literal in place, recursing into any binary node.
			 /// Leaves are cast to ILiteralExpression and unboxed as int, so the expression must
			 /// already satisfy IsIntLiteralOrOr or the casts throw. For example, 1 || 2 with
			 /// offset 3 becomes 4 || 5.
			 /// </summary>
			 private void AddToIntLiterals( IExpression expression, int offset)
			{
				IBinaryExpression  binary = expression as IBinaryExpression;
				 if (( binary != null))
				{
					AddToIntLiterals( binary.Left, offset);
					AddToIntLiterals( binary.Right, offset);
				}
				 else
				{
					ILiteralExpression  literal = ( ILiteralExpression)expression;
					literal.Value = ((int)literal.Value) + offset;
				}
			}
			 public SwitchStatementOptimizer() : base()
			{
			}
			/// <summary>
			/// Recognises the lazy set-up "if (field != null) goto L; tmp = new dictionary;
			/// tmp.X(a, b) ...; field = tmp; L:" for a dictionary field that passes
			/// IsHiddenDictionaryField. It records what was added, removes the set-up code, and
			/// then visits nested blocks.
			/// </summary>
			private 
			class FieldValueCollector : CodeRewriterBase
			{
				 /// <summary>
				 /// Maps each matched field to a Hashtable from the second argument of each call
				 /// back to the first argument, or to the || of several first arguments.
				 /// Hashtable.Add throws if the same field's set-up is matched twice.
				 /// </summary>
				 private IDictionary stateTable = new Hashtable();
				 public override IStatement VisitBlockStatement( IBlockStatement block)
				{
					// The bound leaves at least four statements after the condition: creation,
					// field store, label, and the statement after the label. Count is re-read each
					// time because matches shrink the block.
					for(int  index = 0; ( index < block.Statements.Count - 4); index++)
					{
						IConditionStatement  condition = block.Statements[ index] as IConditionStatement;
						 if (( ( condition != null) 
									&& ( condition.Then.Statements.Count == 1) 
									&& ( condition.Else.Statements.Count == 0)))
						{
							IGotoStatement  jump = condition.Then.Statements[ 0] as IGotoStatement;
							 if (( jump != null))
							{
								IBinaryExpression  comparison = condition.Condition as IBinaryExpression;
								 if (( ( comparison != null) 
											&& ( comparison.Operator == BinaryOperator.IdentityInequality)))
								{
									ILiteralExpression  nullLiteral = comparison.Right as ILiteralExpression;
									 if (( ( nullLiteral != null) 
												&& nullLiteral.Value == null))
									{
										IFieldReferenceExpression  field = comparison.Left as IFieldReferenceExpression;
										 if (( ( field != null) 
													&& OptimizerPipeline.SwitchStatementOptimizer.IsHiddenDictionaryField( field.Field)))
										{
											 // The first label after the condition must be the
											 // goto's target; meeting any other label ends the
											 // search for this condition.
											 for(int  labelIndex = index + 1; ( labelIndex < block.Statements.Count - 1); labelIndex++)
											{
												ILabeledStatement  label = block.Statements[ labelIndex] as ILabeledStatement;
												 if (( label != null))
												{
													 if (( label.Name != jump.Name))
													{
														 break;
													}
													// The statement right after the condition must
													// assign the temporary, and the one just before the
													// label must store that same temporary into the
													// field tested by the condition.
													IAssignExpression  firstAssign = TranslateHelper.GetAssignExp( block.Statements[ index + 1]);
													IAssignExpression  lastAssign = TranslateHelper.GetAssignExp( block.Statements[ labelIndex - 1]);
													 if ((( ( ( firstAssign == null) 
																|| ( lastAssign == null)) 
															|| ( ! lastAssign.Target.Equals( comparison.Left))) 
														|| ( ! firstAssign.Target.Equals( lastAssign.Expression))))
													{
														 break;
													}
													IObjectCreateExpression  creation = firstAssign.Expression as IObjectCreateExpression;
													 if ((( creation == null) 
																|| ( ! OptimizerPipeline.SwitchStatementOptimizer.IsStringIntDictionaryType( creation.Constructor.DeclaringType))))
													{
														 break;
													}
													// Every statement between the creation and the field
													// store must be a two-argument call, or the match is
													// dropped. For example, X("a", 0); X("b", 1); X("c",
													// 0) records {0: "a" || "c", 1: "b"}.
													System.Collections.IDictionary  values = new Hashtable();
													int  addIndex;
													for( addIndex = index + 2; ( addIndex < labelIndex - 1); (addIndex)++)
													{
														IExpressionStatement  expressionStatement = block.Statements[ addIndex] as IExpressionStatement;
														 if (( expressionStatement != null))
														{
															IMethodInvokeExpression  invoke = expressionStatement.Expression as IMethodInvokeExpression;
															 if ((( invoke != null) 
																		&& ( invoke.Arguments.Count == 2)))
															{
																// The second argument maps back to the first, the
																// reverse of the Add call. Several Adds with the same
																// second argument map it to the || of their first
																// arguments.
																IExpression  mapped = invoke.Arguments[ 0];
																 if ( values.Contains( invoke.Arguments[ 1]))
																{
																	Reflector.CodeModel.Memory.BinaryExpression  either = new Reflector.CodeModel.Memory.BinaryExpression();
																	either.Left = ( IExpression)values[ invoke.Arguments[ 1]];
																	either.Operator = BinaryOperator.BooleanOr;
																	either.Right = mapped;
																	mapped = either;
																}
																values[ invoke.Arguments[ 1]] = mapped;
																 continue;
															}
														}
														 values = null;
														 break;
													}
													 if (( values == null))
													{
														 break;
													}
													// Removes the field store, the calls and the
													// creation from the highest index down, then blanks
													// the condition if it is labeled or removes it
													// otherwise.
													stateTable.Add( field.Field, values);
													int  removeIndex;
													for( removeIndex = labelIndex - 1; ( removeIndex >= index + 1); (removeIndex)--)
													{
														block.Statements.RemoveAt( removeIndex);
													}
													ILabeledStatement  labeled = block.Statements[ index] as ILabeledStatement;
													 if (( labeled != null))
													{
														labeled.Statement = null;
													}
													 else
													{
														 block.Statements.RemoveAt( index);
													}
													// Index now holds the L label. With the condition's
													// goto gone, an unreferenced label is replaced by
													// its own statement.
													ILabeledStatement  nextLabeled = block.Statements[ index] as ILabeledStatement;
													 if (( nextLabeled == null))
													{
														 break;
													}
													IMethodDeclaration  method = ( IMethodDeclaration)GetCurrentMember();
													LabelReferenceCounter  counter = new LabelReferenceCounter();
													 counter.VisitMethodDeclaration( method);
													 if (( counter.GetReferenceCount( nextLabeled) != 0))
													{
														 break;
													}
													block.Statements[ index] = nextLabeled.Statement;
													 break;
												}
											}
										}
									}
								}
							}
						}
					}
					 // Nested blocks are visited only after this block has been rewritten.
					 return base.VisitBlockStatement( block);
				}
				 /// <summary>
				 /// Returns the same table instance the collector fills, so it is complete only
				 /// after visiting ends.
				 /// </summary>
				 public IDictionary GetStateTable()
				{
					 return stateTable;
				}
			}
		}
		/// <summary>
		/// Reshapes switches in each block through four ordered passes, then cleans trailing jumps
		/// in labeled while loops. Each pass relies on the previous one: a default built in the
		/// first pass lets the second remove cases that copy its goto.
		/// </summary>
		private 
		class SwitchBreakOptimizer : CodeRewriterBase
		{
			 public override IStatement VisitBlockStatement( IBlockStatement block)
			{
				// Pass one applies to a switch with no default case and a zero BreakCounter count
				// that is not followed directly by a label. The statements up to the next label
				// move into a new default case that ends with a goto to that label. For example,
				// [switch, a, b, L:] becomes [switch{default: a; b; goto L}, L:].
				for(int  index = 0; ( index < block.Statements.Count - 2); index++)
				{
					ISwitchStatement  switchStatement = TranslateHelper.GetLabeledTrueStatement( block, index) as ISwitchStatement;
					ILabeledStatement  nextLabel = block.Statements[ index + 1] as ILabeledStatement;
					 if ((( ( switchStatement != null) 
								&& ( nextLabel == null)) 
							&& ( ( ! TranslateHelper.HasDefaultCase( switchStatement) 
							&& ! HasCaseLabels( switchStatement)))))
					{
						int  labelIndex = TranslateHelper.FindNextLabelIndex( block, index + 2);
						 if (( labelIndex != -1))
						{
							ILabeledStatement  label = ( ILabeledStatement)block.Statements[ labelIndex];
							IDefaultCase  defaultCase = new Reflector.CodeModel.Memory.DefaultCase();
							 defaultCase.Body = new Reflector.CodeModel.Memory.BlockStatement();
							int  moveIndex;
							for( moveIndex = labelIndex - 1; ( moveIndex > index); (moveIndex)--)
							{
								 defaultCase.Body.Statements.Insert( 0, block.Statements[ moveIndex]);
								block.Statements.RemoveAt( moveIndex);
							}
							IGotoStatement  jump = new Reflector.CodeModel.Memory.GotoStatement();
							 jump.Name = label.Name;
							jump.IlOffset = -2;
							defaultCase.Body.Statements.Add( jump);
							 switchStatement.Cases.Add( defaultCase);
						}
					}
				}
				 // Pass two handles a default case that is a single goto. Any condition case whose
				 // single statement Equals that goto behaves like the default and is removed;
				 // walking backwards keeps RemoveAt from skipping cases.
				 for(int  index = 0; ( index < block.Statements.Count - 2); index++)
				{
					ISwitchStatement  switchStatement = TranslateHelper.GetLabeledTrueStatement( block, index) as ISwitchStatement;
					 if (( switchStatement != null))
					{
						IDefaultCase  defaultCase = TranslateHelper.GetDefaultCase( switchStatement);
						 if (( ( defaultCase != null) 
									&& ( defaultCase.Body.Statements.Count == 1)))
						{
							IGotoStatement  defaultJump = defaultCase.Body.Statements[ 0] as IGotoStatement;
							 if (( defaultJump != null))
							{
								for( int  caseIndex = switchStatement.Cases.Count - 1; ( caseIndex >= 0); (caseIndex)--)
								{
									IConditionCase  conditionCase = switchStatement.Cases[ caseIndex] as IConditionCase;
									 if (( ( conditionCase != null) 
												&& ( ( conditionCase.Body.Statements.Count == 1) 
												&& conditionCase.Body.Statements[ 0].Equals( defaultJump))))
									{
										 switchStatement.Cases.RemoveAt( caseIndex);
									}
								}
							}
						}
					}
				}
				 // Pass three offers each statement that is directly followed by a label to
				 // InlineLabelJumps, which may turn gotos to that label inside a switch into
				 // breaks.
				 for(int  index = 0; ( index < block.Statements.Count - 1); index++)
				{
					ILabeledStatement  label = block.Statements[ index + 1] as ILabeledStatement;
					 if (( label != null))
					{
						 InlineLabelJumps( block.Statements[ index], label);
					}
				}
				 // Pass four handles switches without a default, where a case holding only a break
				 // acts like no match and is dropped. Decrementing caseIndex re-checks the case
				 // that shifts into the freed slot. For example, [A: break, B: x, C: break]
				 // becomes [B: x].
				 for(int  index = 0; ( index < block.Statements.Count); index++)
				{
					ISwitchStatement  switchStatement = TranslateHelper.GetLabeledTrueStatement( block, index) as ISwitchStatement;
					 if (( switchStatement != null))
					{
						 if ( ! TranslateHelper.HasDefaultCase( switchStatement))
						{
							for( int  caseIndex = 0; ( caseIndex < switchStatement.Cases.Count); (caseIndex)++)
							{
								IConditionCase  conditionCase = switchStatement.Cases[ caseIndex] as IConditionCase;
								 if (( ( conditionCase != null) 
											&& ( ( conditionCase.Body.Statements.Count == 1) 
											&& conditionCase.Body.Statements[ 0] is IBreakStatement)))
								{
									 switchStatement.Cases.RemoveAt( caseIndex);
									 caseIndex--;
								}
							}
						}
					}
				}
				 return base.VisitBlockStatement( block);
			}
			 /// <summary>
			 /// In a labeled while loop, a final goto to the loop's own label is removed, because
			 /// reaching the end of the body already repeats the loop. The new last statement is
			 /// then offered to InlineLabelJumps, since a break out of a switch there also ends the
			 /// body and loops.
			 /// </summary>
			 public override IStatement VisitLabeledStatement( ILabeledStatement statement)
			{
				IWhileStatement  whileStatement = statement.Statement as IWhileStatement;
				 if ((( whileStatement != null) 
							&& ( whileStatement.Body.Statements.Count > 0)))
				{
					IGotoStatement  lastGoto = TranslateHelper.GetLastStatement( whileStatement.Body) as IGotoStatement;
					 if ((( lastGoto != null) 
								&& ( lastGoto.Name == statement.Name)))
					{
						 whileStatement.Body.Statements.RemoveAt( whileStatement.Body.Statements.Count - 1);
					}
					 if (( whileStatement.Body.Statements.Count > 0))
					{
						 InlineLabelJumps( TranslateHelper.GetLastStatement( whileStatement.Body), statement);
					}
				}
				 return base.VisitLabeledStatement( statement);
			}
			 /// <summary>
			 /// Counts references to the label across the whole method.
			 /// </summary>
			 private int CountLabelReferences( ILabeledStatement label, IMethodDeclaration method)
			{
				LabelReferenceCounter counter = new LabelReferenceCounter();
				 counter.VisitMethodDeclaration( method);
				 return counter.GetReferenceCount( label);
			}
			 /// <summary>
			 /// Counts references to the label only within the given statement's subtree.
			 /// </summary>
			 private int CountLabelReferences( ILabeledStatement label, IStatement statement)
			{
				LabelReferenceCounter counter = new LabelReferenceCounter();
				 counter.VisitStatement( statement);
				 return counter.GetReferenceCount( label);
			}
			 /// <summary>
			 /// True when a BreakCounter run over the switch reports a nonzero Count.
			 /// </summary>
			 private bool HasCaseLabels( ISwitchStatement switchStatement)
			{
				BreakCounter counter = new BreakCounter();
				 counter.VisitStatement( switchStatement);
				 return ! ( counter.Count == 0);
			}
			 /// <summary>
			 /// Looks for a switch where falling out would reach the label next. It unwraps a
			 /// label, and descends into the last statement of a then-only condition or of a fixed
			 /// body. For a switch, every non-empty case must end in a goto, return or throw, and
			 /// all of the method's references to the label must be inside case bodies. Only then
			 /// are those gotos turned into breaks, so no goto to the label remains anywhere in the
			 /// method.
			 /// </summary>
			 private void InlineLabelJumps( IStatement statement, ILabeledStatement label)
			{
				ILabeledStatement  labeled = statement as ILabeledStatement;
				 if (( labeled != null))
				{
					statement = labeled.Statement;
				}
				IConditionStatement  condition = statement as IConditionStatement;
				 if ((( ( condition != null) 
							&& ( condition.Then.Statements.Count > 0)) 
						&& ( condition.Else.Statements.Count == 0)))
				{
					 InlineLabelJumps( TranslateHelper.GetLastStatement( condition.Then), label);
				}
				IFixedStatement  fixedStatement = statement as IFixedStatement;
				 if (( ( fixedStatement != null) 
							&& ( fixedStatement.Body.Statements.Count > 0)))
				{
					 InlineLabelJumps( TranslateHelper.GetLastStatement( fixedStatement.Body), label);
				}
				ISwitchStatement  switchStatement = statement as ISwitchStatement;
				 if (( switchStatement != null))
				{
					bool  allCasesLeave = true;
					int  caseReferences = 0;
					for(int  caseIndex = 0; ( caseIndex < switchStatement.Cases.Count); (caseIndex)++)
					{
						ISwitchCase  switchCase = switchStatement.Cases[ caseIndex];
						 if (( switchCase.Body.Statements.Count > 0))
						{
							IStatement  last = switchCase.Body.Statements[ switchCase.Body.Statements.Count - 1];
							IGotoStatement  lastGoto = last as IGotoStatement;
							IMethodReturnStatement  lastReturn = last as IMethodReturnStatement;
							IThrowExceptionStatement  lastThrow = last as IThrowExceptionStatement;
							 if ((( lastGoto == null) 
										&& ( ( lastReturn == null) 
										&& ( lastThrow == null))))
							{
								 allCasesLeave = false;
							}
							 caseReferences += CountLabelReferences( label, ( IStatement)switchCase.Body);
						}
					}
					 if ((( allCasesLeave == true) 
								&& ( CountLabelReferences( label, ( IMethodDeclaration)GetCurrentMember()) == caseReferences)))
					{
						 for(int  caseIndex = 0; ( caseIndex < switchStatement.Cases.Count); (caseIndex)++)
						{
							ISwitchCase  switchCase = switchStatement.Cases[ caseIndex];
							 if (( switchCase.Body.Statements.Count > 0))
							{
								 new LabelToBreakRewriter( label).VisitStatement( switchCase.Body);
							}
						}
					}
				}
			}
			 public SwitchBreakOptimizer() : base()
			{
			}
			/// <summary>
			/// Replaces each goto naming the target label with a new break that keeps the goto's
			/// IlOffset. Labels are matched by name only, and other gotos go through the base visit
			/// unchanged.
			/// </summary>
			private 
			class LabelToBreakRewriter : CodeModelRewriter
			{
				 private ILabeledStatement targetLabel;
				 public LabelToBreakRewriter( ILabeledStatement label) : base()
				{
					targetLabel = label;
				}
				 public override IStatement VisitGotoStatement( IGotoStatement statement)
				{
					 if (( statement.Name == targetLabel.Name))
					{
						Reflector.CodeModel.Memory.BreakStatement  breakStatement = new Reflector.CodeModel.Memory.BreakStatement();
						 breakStatement.IlOffset = statement.IlOffset;
						 return breakStatement;
					}
					 return base.VisitGotoStatement( statement);
				}
			}
		}
		private 
		partial class NullableOptimizer : CodeRewriterBase
		{
			 /// <summary>
			 /// The block whose statements are being visited; it is null outside any block.
			 /// </summary>
			 private IBlockStatement currentBlock;
			 /// <summary>
			 /// Index of the statement being visited in currentBlock. A visit may change it to
			 /// control where the loop resumes.
			 /// </summary>
			 private int currentIndex;
			 /// <summary>
			 /// Saves and restores both fields around each block, because visiting a statement can
			 /// enter nested blocks that overwrite them. Each statement is replaced by the
			 /// visitor's result, and the loop resumes at currentIndex + 1. For example, if
			 /// visiting index 2 sets currentIndex to 3, the next statement visited is index 4. The
			 /// block is returned without a base visit.
			 /// </summary>
			 public override IStatement VisitBlockStatement( IBlockStatement block)
			{
				IBlockStatement  previousBlock = currentBlock;
				int  previousIndex = currentIndex;
				currentBlock = block;
				for(int  index = 0; ( index < block.Statements.Count); index = currentIndex + 1)
				{
					 currentIndex = index;
					IStatement  statement = VisitStatement( block.Statements[ currentIndex]);
					 block.Statements[ currentIndex] = statement;
				}
				 currentIndex = previousIndex;
				currentBlock = previousBlock;
				 return block;
			}
		}
	}
}
