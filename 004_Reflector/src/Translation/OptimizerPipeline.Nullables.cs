/*
 * Folds the expanded form of lifted nullable operations back into plain expressions. That form
 * shows up as temporaries assigned in the statements just before the current one, then tested with
 * HasValue and read with GetValueOrDefault(). The visitors below match these shapes.
 * TakePrecedingAssignments then removes the temporaries' assignments from currentBlock and returns
 * their right-hand sides, which replace the GetValueOrDefault() calls in the matched nodes, edited
 * in place. The Get* helpers only recognize shapes and return null on no match, so a rewrite that
 * does not fully match falls through to the base visitor.
 */
using System;
using Reflector.CodeModel;
using Reflector.CodeModel.Memory;
using Reflector.Cloning;

namespace Reflector.Translation {
	internal partial class OptimizerPipeline : CodeModelRewriter {

		private partial class NullableOptimizer : CodeRewriterBase {

			/// <summary>
			/// Handles v.HasValue ? new Nullable&lt;T&gt;(x op y) : null where x or y is
			/// v.GetValueOrDefault(). The call is replaced by the expression last assigned to v,
			/// and the bare binary is returned, dropping the wrapper and the null branch. If the
			/// left side matches but its assignment cannot be taken, the right side is still tried.
			/// </summary>
			public override IExpression VisitConditionExpression(IConditionExpression exp) {
				// This is how a nullable bool in a conditional expression looks like without the acutal type information (before it can be translated to a ternary)
				IVariableReferenceExpression hasValueTarget = GetNullableHasValueTarget(exp.Condition);
				if (hasValueTarget != null && TranslateHelper.IsLiteralEqualTo(exp.Else, null)) {
					IBinaryExpression wrapped = GetNullableWrappedBinary(exp.Then);
					if (wrapped != null) {
						if (hasValueTarget.Equals(GetNullableValueTarget(wrapped.Left))) {
							IExpression[] leftValues = TakePrecedingAssignments(new[] { hasValueTarget }, exp);
							if (leftValues != null) {
								wrapped.Left = leftValues[0];
								return wrapped;
							}
						}
						if (hasValueTarget.Equals(GetNullableValueTarget(wrapped.Right))) {
							IExpression[] rightValues = TakePrecedingAssignments(new[] { hasValueTarget }, exp);
							if (rightValues != null) {
								wrapped.Right = rightValues[0];
								return wrapped;
							}
						}
					}
				}

				var bin = exp.Condition as IBinaryExpression;
				// Two-operand form: (a.HasValue & b.HasValue) ? new
				// Nullable<T>(a.GetValueOrDefault() op b.GetValueOrDefault()) : null. The sides
				// must line up in order, a on the left and b on the right. Both temporaries'
				// assignments must directly precede the statement, a's first.
				if (bin != null && bin.Operator == BinaryOperator.BitwiseAnd && TranslateHelper.IsLiteralEqualTo(exp.Else, null)) {
					var leftTarget = GetNullableHasValueTarget(bin.Left);
					var rightTarget = GetNullableHasValueTarget(bin.Right);
					if (leftTarget != null && rightTarget != null) {
						var wrappedBoth = GetNullableWrappedBinary(exp.Then);
						if (wrappedBoth != null && leftTarget.Equals(GetNullableValueTarget(wrappedBoth.Left)) && rightTarget.Equals(GetNullableValueTarget(wrappedBoth.Right))) {
							var values = TakePrecedingAssignments(new[] { leftTarget, rightTarget }, exp);
							if (values != null) {
								wrappedBoth.Left = values[0];
								wrappedBoth.Right = values[1];
								return wrappedBoth;
							}
						}
					}
				}

				return base.VisitConditionExpression(exp);
			}

			/// <summary>
			/// Collapses Nullable&lt;T&gt; constructions. No arguments gives a null literal, and a
			/// single literal argument is returned as is. new Nullable&lt;T&gt;(new T(...)) gives
			/// the inner creation, or its sole argument when that is a literal. Those returns skip
			/// the base visit, so their sub-expressions are not rewritten here.
			/// </summary>
			public override IExpression VisitObjectCreateExpression(IObjectCreateExpression exp) {
				if (TranslateHelper.IsNullableType(exp.Type)) {
					if (exp.Arguments.Count == 0)
						return TranslateHelper.CreateLitExp(null);
					if (exp.Arguments.Count == 1) {
						var lit = exp.Arguments[0] as ILiteralExpression;
						if (lit != null)
							return lit;
						var typeref = (ITypeReference)exp.Type;
						// new Nullable<T>(e) -> e
						var new2 = exp.Arguments[0] as IObjectCreateExpression;
						if (new2 != null && new2.Type.Equals(typeref.GenericArguments[0])) {
							if (new2.Arguments.Count == 1) {
								var lit2 = new2.Arguments[0] as ILiteralExpression;
								if (lit2 != null)
									return lit2;
							}
							return new2;
						}
					}
				}
				return base.VisitObjectCreateExpression(exp);
			}

			/// <summary>
			/// Tries the &amp;&amp; merges directly; on success the merged node is visited again so
			/// patterns nested inside it are also folded. Otherwise the negated form from
			/// TranslateHelper.GetNegatedCondition is tried, and a match is wrapped in a BooleanNot
			/// so the overall meaning is kept.
			/// </summary>
			public override IExpression VisitBinaryExpression(IBinaryExpression exp) {
				var result = TryMergeAndExpression(exp);
				if (result != null)
					return VisitExpression(result);
				var inverse = TranslateHelper.GetNegatedCondition(exp) as IBinaryExpression;
				if (inverse != null) {
					result = TryMergeAndExpression(inverse);
					if (result != null) {
						var unary = new UnaryExpression();
						unary.Operator = UnaryOperator.BooleanNot;
						unary.Expression = result;
						// IlOffset -2 is the same value this file sets on each UnaryExpression and
						// BinaryExpression it creates.
						unary.IlOffset = -2;
						return VisitUnaryExpression(unary);
					}
				}
				return base.VisitBinaryExpression(exp);
			}

			/// <summary>
			/// Matches the &amp;&amp; shapes a lifted comparison expands to and returns the folded
			/// expression, or null when no shape matches. A match removes the temporaries'
			/// assignments from currentBlock and edits the matched nodes in place, so callers must
			/// use the returned node.
			/// </summary>
			private IExpression TryMergeAndExpression(IBinaryExpression exp) {
				var expLeftHasValue = GetNullableHasValueTarget(exp.Right);
				// Shape with the HasValue test on the right: (x op y) && v.HasValue, where x or y
				// is v.GetValueOrDefault(). Failing that, v.GetValueOrDefault() && v.HasValue
				// becomes expr == true, and !v.GetValueOrDefault() && v.HasValue becomes expr ==
				// false.
				if (expLeftHasValue != null && exp.Operator == BinaryOperator.BooleanAnd) {
					var expRight = exp.Left as IBinaryExpression;
					if (expRight != null) {
						if (expLeftHasValue.Equals(GetNullableValueTarget(expRight.Left))) {
							var newRight = TakePrecedingAssignments(new[] { expLeftHasValue }, exp);
							if (newRight != null) {
								expRight.Left = newRight[0];
								return expRight;
							}
						}
						if (expLeftHasValue.Equals(GetNullableValueTarget(expRight.Right))) {
							var newLeft = TakePrecedingAssignments(new[] { expLeftHasValue }, exp);
							if (newLeft != null) {
								expRight.Right = newLeft[0];
								return expRight;
							}
						}
					}

					if (expLeftHasValue.Equals(GetNullableValueTarget(exp.Left))) {
						var noBlock = TakePrecedingAssignments(new[] { expLeftHasValue }, exp);
						if (noBlock != null) {
							var result = new BinaryExpression();
							result.Operator = BinaryOperator.IdentityEquality;
							result.Left = noBlock[0];
							result.Right = TranslateHelper.CreateLitExp(true);
							result.IlOffset = -2;
							return result;
						}
					}

					var leftInverse = exp.Left as IUnaryExpression;
					if (leftInverse != null && leftInverse.Operator == UnaryOperator.BooleanNot && expLeftHasValue.Equals(GetNullableValueTarget(leftInverse.Expression))) {
						var noBlock2 = TakePrecedingAssignments(new[] { expLeftHasValue }, exp);
						if (noBlock2 != null) {
							var result = new BinaryExpression();
							result.Operator = BinaryOperator.IdentityEquality;
							result.Left = noBlock2[0];
							result.Right = TranslateHelper.CreateLitExp(false);
							result.IlOffset = -2;
							return result;
						}
					}
				}

				var expLeft = GetNullableHasValueTarget(exp.Left);
				// Shape with the HasValue test on the left: v.HasValue && (v.GetValueOrDefault()
				// op w). MakeVariableArray adds w when it is itself a variable, so its assignment
				// is taken along with v's. The array always holds v, so its length is 1 or 2, in
				// the order the assignments must appear.
				if (expLeft != null && exp.Operator == BinaryOperator.BooleanAnd) {
					var expRight = exp.Right as IBinaryExpression;
					if (expRight != null) {
						if (expLeft.Equals(GetNullableValueTarget(expRight.Left))) {
							var newRight = TakePrecedingAssignments(MakeVariableArray(expLeft, expRight.Right), exp);
							if (newRight != null) {
								if (newRight.Length == 1) {
									expRight.Left = newRight[0];
									return expRight;
								} else if (newRight.Length == 2) {
									expRight.Left = newRight[0];
									expRight.Right = newRight[1];
									return expRight;
								}
							}
						}
						if (expLeft.Equals(GetNullableValueTarget(expRight.Right))) {
							// Arguments are swapped to keep left-to-right order. With one element
							// the array is v alone and goes to the right side; with two, the first
							// goes left.
							var newLeft = TakePrecedingAssignments(MakeVariableArray(expRight.Left, expLeft), exp);
							if (newLeft != null) {
								if (newLeft.Length == 1) {
									expRight.Right = newLeft[0];
									return expRight;
								} else if (newLeft.Length == 2) {
									expRight.Left = newLeft[0];
									expRight.Right = newLeft[1];
									return expRight;
								}
							}
						}
					}
				}

				var leftSingleBinary = exp.Left as IBinaryExpression;
				var rightSingleBinary = exp.Right as IBinaryExpression;
				// Two-nullable equality shapes. First: (a.GetValueOrDefault() ==
				// b.GetValueOrDefault()) && (a.HasValue == b.HasValue), with IdentityEquality on
				// the values and ValueEquality on the HasValue flags. The value comparison is
				// kept, now holding a's and b's assigned expressions.
				if (exp.Operator == BinaryOperator.BooleanAnd && leftSingleBinary != null && rightSingleBinary != null) {
					var expRightLeft = GetNullableHasValueTarget(rightSingleBinary.Left);
					var expRightRight = GetNullableHasValueTarget(rightSingleBinary.Right);
					if (expRightLeft != null && expRightRight != null && rightSingleBinary.Operator == BinaryOperator.ValueEquality &&
						expRightLeft.Equals(GetNullableValueTarget(leftSingleBinary.Left)) && expRightRight.Equals(GetNullableValueTarget(leftSingleBinary.Right)) &&
						leftSingleBinary.Operator == BinaryOperator.IdentityEquality) {

						var twoValues = TakePrecedingAssignments(new[] { expRightLeft, expRightRight }, exp);
						if (twoValues != null) {
							leftSingleBinary.Left = twoValues[0];
							leftSingleBinary.Right = twoValues[1];
							return leftSingleBinary;
						}
					}

					// Second: (a.HasValue == b.HasValue) && (!a.HasValue || a.GetValueOrDefault()
					// == b.GetValueOrDefault()). Only the inner value comparison is kept. The two
					// locals are reused here for a and b.
					expRightLeft = GetNullableHasValueTarget(leftSingleBinary.Left);
					expRightRight = GetNullableHasValueTarget(leftSingleBinary.Right);
					if (expRightLeft != null && expRightRight != null && leftSingleBinary.Operator == BinaryOperator.ValueEquality &&
						rightSingleBinary.Operator == BinaryOperator.BooleanOr) {
						var rightSingleBinaryLeft = rightSingleBinary.Left as IUnaryExpression;
						var rightSingleBinaryRight = rightSingleBinary.Right as IBinaryExpression;
						if (rightSingleBinaryLeft != null && rightSingleBinaryLeft.Operator == UnaryOperator.BooleanNot && rightSingleBinaryRight != null &&
							expRightLeft.Equals(GetNullableHasValueTarget(rightSingleBinaryLeft.Expression)) && expRightLeft.Equals(GetNullableValueTarget(rightSingleBinaryRight.Left)) &&
							expRightRight.Equals(GetNullableValueTarget(rightSingleBinaryRight.Right)) && rightSingleBinaryRight.Operator == BinaryOperator.IdentityEquality) {

							var twoValues = TakePrecedingAssignments(new[] { expRightLeft, expRightRight }, exp);
							if (twoValues != null) {
								rightSingleBinaryRight.Left = twoValues[0];
								rightSingleBinaryRight.Right = twoValues[1];
								return rightSingleBinaryRight;
							}
						}
					}
				}

				return null;
			}

			/// <summary>
			/// Returns v when exp is v.HasValue or (&amp;v).HasValue and v's type, looked up
			/// against the containing type, is Nullable&lt;T&gt;. Any other shape gives null.
			/// </summary>
			private IVariableReferenceExpression GetNullableHasValueTarget(IExpression exp) {
				var expPropRef = exp as IPropertyReferenceExpression;
				if (expPropRef != null) {
					var target = expPropRef.Target as IVariableReferenceExpression;
					if (target == null)
						if (expPropRef.Target is IAddressOfExpression)
							target = ((IAddressOfExpression)expPropRef.Target).Expression as IVariableReferenceExpression;
					if (target != null && TranslateHelper.IsNullableType(TranslateHelper.GetExpressionType(target, GetContainingType())) && TranslateHelper.IsPropertyOf(expPropRef.Property, "System", "Nullable", 1, "HasValue", "System", "Boolean"))
						return target;
				}
				return null;
			}

			/// <summary>
			/// Returns v when exp is a parameterless v.GetValueOrDefault() or
			/// (&amp;v).GetValueOrDefault() call on Nullable&lt;T&gt;, otherwise null. Unlike the
			/// HasValue check, the variable's own type is not looked up here.
			/// </summary>
			private IVariableReferenceExpression GetNullableValueTarget(IExpression exp) {
				var outerMethodInvoke = exp as IMethodInvokeExpression;
				if (outerMethodInvoke != null && outerMethodInvoke.Arguments.Count == 0) {
					var innerMethodInvoke = outerMethodInvoke.Method as IMethodReferenceExpression;
					if (innerMethodInvoke != null) {
						var target = innerMethodInvoke.Target as IVariableReferenceExpression;
						if (target == null)
							if (innerMethodInvoke.Target is IAddressOfExpression)
								target = ((IAddressOfExpression)innerMethodInvoke.Target).Expression as IVariableReferenceExpression;
						if (target != null && TranslateHelper.IsMethodOf(innerMethodInvoke.Method, "System", "Nullable", 1, "GetValueOrDefault", 0))
							return target;
					}
				}
				return null;
			}

			/// <summary>
			/// Returns the binary argument of a one-argument Nullable&lt;T&gt; constructor call, or
			/// null.
			/// </summary>
			private IBinaryExpression GetNullableWrappedBinary(IExpression exp) {
				var expObjCreate = exp as IObjectCreateExpression;
				if (expObjCreate != null && expObjCreate.Arguments.Count == 1 && TranslateHelper.IsNullableType(expObjCreate.Constructor.DeclaringType)) {
					var binExp = expObjCreate.Arguments[0] as IBinaryExpression;
					if (binExp != null)
						return binExp;
				}
				return null;
			}

			/// <summary>
			/// Takes the assignments to the given variables from the statements directly before
			/// currentIndex in currentBlock and returns their right-hand sides in the same order.
			/// varref[i] must be assigned by statement currentIndex - varref.Length + i. With two
			/// variables and currentIndex 5, statements 3 and 4 must assign varref[0] and
			/// varref[1].
			/// </summary>
			private IExpression[] TakePrecedingAssignments(IVariableReferenceExpression[] varref, IExpression rightSide) {
				// The rightSide checks if the IVariableReferenceExpressions contained in those expressions aren't used in an illegal context
				var result = new IExpression[varref.Length];
				// if there ins't enough space left for all iterations, there can't be a match and we dont have to check
				var currentMethod = (IMethodDeclaration)GetCurrentMember();
				// Nothing is removed until every statement has matched. Any mismatch, or
				// VariableUsageChecker reporting the variable as used in rightSide, returns null
				// with the block untouched.
				if (varref.Length <= currentIndex) {
					for(int i = varref.Length-1; i >= 0; i--) {
						var assign = TranslateHelper.GetAssignExp(currentBlock.Statements[currentIndex - varref.Length + i]);
						if (assign != null && assign.Target.Equals(varref[i]) && !VariableUsageChecker.IsVariableUsedIn(varref[i].Variable.Resolve(), rightSide, currentMethod)) {
							result[i] = assign.Expression;
						} else {
							return null;
						}
					}
					// Removing at currentIndex-1 while decrementing deletes the matched statements
					// from last to first. In the example above, statements 4 then 3 go and
					// currentIndex ends at 3, still pointing at the statement being rewritten.
					for(int i = 0; i < varref.Length; i++) {
						currentBlock.Statements.RemoveAt(currentIndex-1);
						currentIndex--;
					}
					return result;
				} else
					return null;
			}

			/// <summary>
			/// Collects the arguments that are variable references, keeping their order. An
			/// argument that is not one is left out, and two non-variables give an empty array.
			/// </summary>
			private IVariableReferenceExpression[] MakeVariableArray(IExpression expLeft, IExpression expRight) {
				var first = expLeft as IVariableReferenceExpression;
				var second = expRight as IVariableReferenceExpression;
				if (first != null && second != null)
					return new[] { first, second };
				if (first != null)
					return new[] { first };
				if (second != null)
					return new[] { second };
				return new IVariableReferenceExpression[0];
			}
		}

		private partial class LiteralSwitchStatementOptimizer : CodeRewriterBase {
			/// <summary>
			/// Runs the normal rewrite first, then hands the result to a new GreaterThanPattern
			/// visitor, so that pattern sees the already rewritten method.
			/// </summary>
			public override IMethodDeclaration VisitMethodDeclaration(IMethodDeclaration method) {
				method = base.VisitMethodDeclaration(method);
				return new GreaterThanPattern().VisitMethodDeclaration(method);
			}
		}
	}
}
