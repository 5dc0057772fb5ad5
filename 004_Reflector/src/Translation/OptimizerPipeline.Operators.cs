/*
 * Rewriters that each walk a code-model tree and replace nodes in place or return substitute
 * nodes. The address rewriters turn dereferences of addresses, pointer sums and named locations
 * into plain expressions or array indexers, and mark arguments bound to by-ref parameters as
 * reference or out arguments. The unary, binary and boolean rewriters make expressions shorter:
 * pre-increments become post-increments, redundant masks and literal operands are removed, and
 * negations are pushed into comparisons. BaseConditionSimplifier carries an expected target type
 * down the tree in a field that is saved and restored around each nested visit, so that subclasses
 * can read it through TargetType. Each class keeps its state only in its own instance fields.
 */
using Reflector.CodeModel;
using Reflector.CodeModel.Memory;
using Reflector.Cloning;
using System;
namespace Reflector.Translation
{
	internal partial class OptimizerPipeline : CodeModelRewriter
	{
		private partial class AddressDereferenceExpressionOptimizer : OptimizerPipeline.CodeRewriterBase
		{
			/// <summary>
			/// Picks a replacement by the operand's shape, tested in this order: address-of, a
			/// by-ref typed operand, a pointer sum, a named location, this. Only the last fallback
			/// visits the children through the base rewriter; every earlier case returns without
			/// visiting the new node's children.
			/// </summary>
			public override IExpression VisitAddressDereferenceExpression(IAddressDereferenceExpression p0)
			{
				IAddressOfExpression addressOfExpression = p0.Expression as IAddressOfExpression;
				IExpression result;
				if (addressOfExpression != null)
				{
					// For *&x the dereference and the address-of cancel, so x is returned as it
					// is.
					result = addressOfExpression.Expression;
				}
				else
				{
					// When the operand's own type is a by-ref type, it is returned undereferenced.
					// The containing type is passed so that member types can be resolved in
					// context.
					if (TranslateHelper.GetExpressionType(p0.Expression, this.GetContainingType()) is IReferenceType)
					{
						result = p0.Expression;
					}
					else
					{
						IBinaryExpression binaryExpression = p0.Expression as IBinaryExpression;
						IArrayIndexerExpression arrayIndexerExpression;
						// Only Add is matched, so *(buf + n) becomes buf[n], while *(buf - n) goes
						// on to the later checks.
						if (binaryExpression != null && binaryExpression.Operator == BinaryOperator.Add)
						{
							arrayIndexerExpression = new ArrayIndexerExpression();
							arrayIndexerExpression.Target = binaryExpression.Left;
							arrayIndexerExpression.Indices.Add(binaryExpression.Right);
							// The new indexer copies the operand's IL offset, so the result still
							// maps to the same position as the original pointer expression.
							arrayIndexerExpression.IlOffset = p0.Expression.IlOffset;
							result = arrayIndexerExpression;
						}
						else
						{
							IArrayIndexerExpression arrayIndexerExpression2;
							// Dereferencing a field, property, local or argument with no
							// arithmetic becomes an index of zero, for example *p becomes p[0].
							if (p0.Expression is IFieldReferenceExpression || p0.Expression is IPropertyReferenceExpression || p0.Expression is IVariableReferenceExpression || p0.Expression is IArgumentReferenceExpression)
							{
								arrayIndexerExpression2 = new ArrayIndexerExpression();
								arrayIndexerExpression2.Target = p0.Expression;
								arrayIndexerExpression2.Indices.Add(TranslateHelper.CreateLitExp(0, -2));
								arrayIndexerExpression2.IlOffset = p0.Expression.IlOffset;
								result = arrayIndexerExpression2;
							}
							else
							{
								// A dereference of this is shown as this alone.
								IThisReferenceExpression thisReferenceExpression = p0.Expression as IThisReferenceExpression;
								if (thisReferenceExpression != null)
								{
									result = thisReferenceExpression;
								}
								else
								{
									result = base.VisitAddressDereferenceExpression(p0);
								}
							}
						}
					}
				}
				return result;
			}
		}
		/// <summary>
		/// Wherever a value flows into a slot of known type (attribute and call arguments, returns,
		/// assignments, switch cases, initializers, array elements, binary operands), an address-of
		/// is rewritten as an address-reference when that slot's type is a reference type.
		/// </summary>
		private class AddressReferenceExpressionOptimizer : OptimizerPipeline.CodeRewriterBase
		{
			public override ICustomAttribute VisitCustomAttribute(ICustomAttribute p0)
			{
				IMethodReference constructor = p0.Constructor;
				// Arguments are paired with parameters by position, and only when there are at
				// least as many arguments as parameters. Any extra arguments are left untouched.
				if (constructor.Parameters.Count <= p0.Arguments.Count)
				{
					for (int i = 0; i < constructor.Parameters.Count; i++)
					{
						p0.Arguments[i] = this.WrapReferenceArgument(p0.Arguments[i], constructor.Parameters[i].ParameterType);
					}
				}
				return base.VisitCustomAttribute(p0);
			}
			public override IStatement VisitMethodReturnStatement(IMethodReturnStatement p0)
			{
				// The cast assumes the member being visited is a method. The returned value is
				// checked against the declared return type.
				IMethodDeclaration methodDeclaration = (IMethodDeclaration)this.GetCurrentMember();
				p0.Expression = this.WrapReferenceArgument(p0.Expression, methodDeclaration.ReturnType.Type);
				return base.VisitMethodReturnStatement(p0);
			}
			public override IExpression VisitAssignExpression(IAssignExpression p0)
			{
				// When the assignment target is itself by-ref, the value stored has the element
				// type. So for a target of type int&, the wrap is decided against int.
				IType iType = TranslateHelper.GetExpressionType(p0.Target, this.GetContainingType());
				IReferenceType referenceType = iType as IReferenceType;
				if (referenceType != null)
				{
					iType = referenceType.ElementType;
				}
				p0.Expression = this.WrapReferenceArgument(p0.Expression, iType);
				return base.VisitAssignExpression(p0);
			}
			public override IStatement VisitSwitchStatement(ISwitchStatement p0)
			{
				// The switch expression's type is used as the slot type for every case value.
				IType iType = TranslateHelper.GetExpressionType(p0.Expression, this.GetContainingType());
				for (int i = 0; i < p0.Cases.Count; i++)
				{
					IConditionCase conditionCase = p0.Cases[i] as IConditionCase;
					if (conditionCase != null)
					{
						IExpression iExpression = conditionCase.Condition;
						// The loop walks a condition chain down its Right side and wraps each Left
						// operand. When it reaches a non-binary node, it passes the whole case
						// condition to WrapReferenceArgument, which changes it only if the
						// condition itself is an address-of.
						while (iExpression != null)
						{
							IBinaryExpression binaryExpression = iExpression as IBinaryExpression;
							if (binaryExpression != null)
							{
								binaryExpression.Left = this.WrapReferenceArgument(binaryExpression.Left, iType);
								iExpression = binaryExpression.Right;
							}
							else
							{
								conditionCase.Condition = this.WrapReferenceArgument(conditionCase.Condition, iType);
								iExpression = null;
							}
						}
					}
				}
				return base.VisitSwitchStatement(p0);
			}
			public override IExpression VisitMemberInitializerExpression(IMemberInitializerExpression p0)
			{
				// A member is either a field or a property, so at most one of the two checks
				// rewrites the value.
				IFieldReference fieldReference = p0.Member as IFieldReference;
				if (fieldReference != null)
				{
					p0.Value = this.WrapReferenceArgument(p0.Value, fieldReference.FieldType);
				}
				IPropertyReference propertyReference = p0.Member as IPropertyReference;
				if (propertyReference != null)
				{
					p0.Value = this.WrapReferenceArgument(p0.Value, propertyReference.PropertyType);
				}
				return base.VisitMemberInitializerExpression(p0);
			}
			public override IExpression VisitArrayCreateExpression(IArrayCreateExpression p0)
			{
				// Initializer elements are checked against the expression's Type, and only for
				// arrays with at most one dimension. Multi-dimensional creations are passed
				// straight to the base visit.
				if (p0.Dimensions.Count <= 1)
				{
					IType type = p0.Type;
					IBlockExpression initializer = p0.Initializer;
					if (initializer != null)
					{
						for (int i = 0; i < initializer.Expressions.Count; i++)
						{
							initializer.Expressions[i] = this.WrapReferenceArgument(initializer.Expressions[i], type);
						}
					}
				}
				return base.VisitArrayCreateExpression(p0);
			}
			public override IExpression VisitMethodInvokeExpression(IMethodInvokeExpression p0)
			{
				IMethodReferenceExpression methodReferenceExpression = p0.Method as IMethodReferenceExpression;
				if (methodReferenceExpression != null)
				{
					IMethodReference method = methodReferenceExpression.Method;
					// Only direct method references whose argument count equals the parameter
					// count are handled. Other calls go to the base visit unchanged.
					if (p0.Arguments.Count == method.Parameters.Count)
					{
						for (int i = 0; i < p0.Arguments.Count; i++)
						{
							// Order matters: wrapping first turns &x into an address-reference,
							// which MarkOutArgument can then change into an out argument.
							p0.Arguments[i] = this.WrapReferenceArgument(p0.Arguments[i], method.Parameters[i].ParameterType);
							p0.Arguments[i] = this.MarkOutArgument(p0.Arguments[i], method, i);
						}
					}
				}
				return base.VisitMethodInvokeExpression(p0);
			}
			public override IExpression VisitObjectCreateExpression(IObjectCreateExpression p0)
			{
				// Calls with no arguments are skipped, and so are calls whose argument count
				// differs from the constructor's parameter count. Matching arguments get the same
				// wrap-then-mark treatment as method calls.
				if (p0.Arguments.Count > 0)
				{
					IMethodReference constructor = p0.Constructor;
					if (p0.Arguments.Count == constructor.Parameters.Count)
					{
						for (int i = 0; i < p0.Arguments.Count; i++)
						{
							p0.Arguments[i] = this.WrapReferenceArgument(p0.Arguments[i], constructor.Parameters[i].ParameterType);
							p0.Arguments[i] = this.MarkOutArgument(p0.Arguments[i], constructor, i);
						}
					}
				}
				return base.VisitObjectCreateExpression(p0);
			}
			/// <summary>
			/// Returns a new address-reference node that holds the address-of's inner expression,
			/// but only when the slot is a reference type and the value is an address-of. Every
			/// other combination returns the input unchanged.
			/// </summary>
			private IExpression WrapReferenceArgument(IExpression p0, IType p1)
			{
				IExpression result;
				if (p1 is IReferenceType)
				{
					IAddressOfExpression addressOfExpression = p0 as IAddressOfExpression;
					if (addressOfExpression != null)
					{
						IAddressReferenceExpression addressReferenceExpression = new AddressReferenceExpression();
						addressReferenceExpression.Expression = addressOfExpression.Expression;
						addressReferenceExpression.IlOffset = -2;
						result = addressReferenceExpression;
						return result;
					}
				}
				result = p0;
				return result;
			}
			/// <summary>
			/// Decides how the argument at position p2 is shown. For a parameter that is not
			/// by-ref, and for an argument already written as out or address-of, the argument is
			/// returned unchanged. Any other expression is wrapped in a new address-reference that
			/// keeps its IL offset. An existing address-reference becomes out only if the resolved
			/// parameter carries OutAttribute and not InAttribute.
			/// </summary>
			private IExpression MarkOutArgument(IExpression p0, IMethodReference p1, int p2)
			{
				IExpression result;
				if (!(p1.Parameters[p2].ParameterType is IReferenceType))
				{
					result = p0;
				}
				else
				{
					IAddressOutExpression addressOutExpression = p0 as IAddressOutExpression;
					if (addressOutExpression != null)
					{
						result = addressOutExpression;
					}
					else
					{
						IAddressOfExpression addressOfExpression = p0 as IAddressOfExpression;
						if (addressOfExpression != null)
						{
							result = addressOfExpression;
						}
						else
						{
							IAddressReferenceExpression addressReferenceExpression = p0 as IAddressReferenceExpression;
							if (addressReferenceExpression == null)
							{
								addressReferenceExpression = new AddressReferenceExpression();
								addressReferenceExpression.Expression = p0;
								addressReferenceExpression.IlOffset = p0.IlOffset;
								result = addressReferenceExpression;
							}
							else
							{
								IMethodDeclaration iMethodDeclaration = p1.Resolve();
								// If the method cannot be resolved, its parameter attributes are
								// unknown, so the argument stays a plain reference.
								if (iMethodDeclaration == null)
								{
									result = p0;
								}
								else
								{
									bool flag = false;
									ICustomAttributeCollection attributes = iMethodDeclaration.Parameters[p2].Attributes;
									// OutAttribute sets the flag; InAttribute clears it and ends
									// the scan, so In always wins. For example, [Out, In] gives
									// false, [In, Out] stops at In and gives false, and [Out]
									// alone gives true.
									for (int i = 0; i < attributes.Count; i++)
									{
										if (TranslateHelper.IsType(attributes[i].Constructor.DeclaringType, "System.Runtime.InteropServices", "OutAttribute"))
										{
											flag = true;
										}
										if (TranslateHelper.IsType(attributes[i].Constructor.DeclaringType, "System.Runtime.InteropServices", "InAttribute"))
										{
											flag = false;
											break;
										}
									}
									if (!flag)
									{
										result = p0;
									}
									else
									{
										// The out node takes the reference's inner expression, so
										// the old address-reference wrapper is dropped rather than
										// nested.
										IAddressOutExpression addressOutExpression2 = new AddressOutExpression();
										addressOutExpression2.Expression = addressReferenceExpression.Expression;
										addressOutExpression2.IlOffset = -2;
										result = addressOutExpression2;
									}
								}
							}
						}
					}
				}
				return result;
			}
			/// <summary>
			/// Each side is checked against the other side's type. Right is checked against the
			/// type of the already rewritten Left, so the left-to-right order is part of the
			/// result.
			/// </summary>
			public override IExpression VisitBinaryExpression(IBinaryExpression p0)
			{
				p0.Left = this.WrapReferenceArgument(p0.Left, TranslateHelper.GetExpressionType(p0.Right, this.GetContainingType()));
				p0.Right = this.WrapReferenceArgument(p0.Right, TranslateHelper.GetExpressionType(p0.Left, this.GetContainingType()));
				return base.VisitBinaryExpression(p0);
			}
		}
		/// <summary>
		/// Applies only when a unary expression is the entire statement, so its value is discarded
		/// and ++i; can become i++; with the same effect. Increments nested inside larger
		/// expressions are not touched.
		/// </summary>
		private class UnaryExpressionOptimizer : OptimizerPipeline.CodeRewriterBase
		{
			public override IStatement VisitExpressionStatement(IExpressionStatement p0)
			{
				IUnaryExpression unaryExpression = p0.Expression as IUnaryExpression;
				if (unaryExpression != null)
				{
					if (unaryExpression.Operator == UnaryOperator.PreIncrement)
					{
						unaryExpression.Operator = UnaryOperator.PostIncrement;
					}
					if (unaryExpression.Operator == UnaryOperator.PreDecrement)
					{
						unaryExpression.Operator = UnaryOperator.PostDecrement;
					}
				}
				return base.VisitExpressionStatement(p0);
			}
		}
		/// <summary>
		/// The checks run in sequence, and the first one can replace p0, so later checks look at
		/// the replaced expression. The literal shortcuts return the visited operand directly
		/// instead of visiting the whole expression.
		/// </summary>
		private class BinaryExpressionOptimizer : OptimizerPipeline.CodeRewriterBase
		{
			public override IExpression VisitBinaryExpression(IBinaryExpression p0)
			{
				if (p0.Operator == BinaryOperator.BitwiseAnd)
				{
					IBinaryExpression binaryExpression = p0.Left as IBinaryExpression;
					// (x & m) & m collapses to x & m when both literals are equal by Equals. The
					// inner node then goes through the remaining checks and the base visit.
					if (binaryExpression != null && binaryExpression.Operator == BinaryOperator.BitwiseAnd)
					{
						ILiteralExpression literalExpression = p0.Right as ILiteralExpression;
						ILiteralExpression literalExpression2 = binaryExpression.Right as ILiteralExpression;
						if (literalExpression != null && literalExpression2 != null && literalExpression.Equals(literalExpression2))
						{
							p0 = binaryExpression;
						}
					}
				}
				if (p0.Operator == BinaryOperator.IdentityEquality || p0.Operator == BinaryOperator.IdentityInequality)
				{
					// Identity comparison becomes value comparison only when both operand types
					// are value types. If either side is not a type reference, the cast yields
					// null and is passed to IsValueType.
					if (TranslateHelper.IsValueType(TranslateHelper.GetExpressionType(p0.Left, this.GetContainingType()) as ITypeReference) && TranslateHelper.IsValueType(TranslateHelper.GetExpressionType(p0.Right, this.GetContainingType()) as ITypeReference))
					{
						if (p0.Operator == BinaryOperator.IdentityEquality)
						{
							p0.Operator = BinaryOperator.ValueEquality;
						}
						if (p0.Operator == BinaryOperator.IdentityInequality)
						{
							p0.Operator = BinaryOperator.ValueInequality;
						}
					}
				}
				if (p0.Operator == BinaryOperator.BitwiseOr)
				{
					ILiteralExpression literalExpression3 = p0.Left as ILiteralExpression;
					// false | b reduces to b only when the literal false is on the left and b is
					// typed System.Boolean. A literal on the right is not matched.
					if (literalExpression3 != null && literalExpression3.Value is bool && literalExpression3.Value.Equals(false) && TranslateHelper.IsType(TranslateHelper.GetExpressionType(p0.Right, this.GetContainingType()), "System", "Boolean"))
					{
						return this.VisitExpression(p0.Right);
					}
				}
				if (p0.Operator == BinaryOperator.BooleanAnd)
				{
					// true && b and b && true both reduce to b. The left literal is tested first.
					if (TranslateHelper.IsLiteralEqualTo(p0.Left, true))
					{
						return this.VisitExpression(p0.Right);
					}
					if (TranslateHelper.IsLiteralEqualTo(p0.Right, true))
					{
						return this.VisitExpression(p0.Left);
					}
				}
				if (p0.Operator == BinaryOperator.BooleanOr)
				{
					// false || b and b || false both reduce to b.
					if (TranslateHelper.IsLiteralEqualTo(p0.Left, false))
					{
						return this.VisitExpression(p0.Right);
					}
					if (TranslateHelper.IsLiteralEqualTo(p0.Right, false))
					{
						return this.VisitExpression(p0.Left);
					}
				}
				return base.VisitBinaryExpression(p0);
			}
		}
		/// <summary>
		/// Simplifies boolean expressions after their children have been rewritten by the base
		/// visit, so simplification works bottom-up.
		/// </summary>
		private class BooleanExpressionOptimizer : OptimizerPipeline.CodeRewriterBase
		{
			/// <summary>
			/// Inside a two-parameter method named op_Inequality, a negated binary whose operand
			/// types equal the parameter types exactly is kept as it is. Only its two operands are
			/// visited, so a body such as return !(a == b); is not turned into a != b.
			/// </summary>
			public override IExpression VisitUnaryExpression(IUnaryExpression p0)
			{
				// The cast assumes that every unary expression this rewriter meets lies inside a
				// method.
				IMethodDeclaration iMethodDeclaration = (IMethodDeclaration)this.GetCurrentMember();
				if (iMethodDeclaration.Name == "op_Inequality" && iMethodDeclaration.Parameters.Count == 2)
				{
					IBinaryExpression binaryExpression = p0.Expression as IBinaryExpression;
					if (binaryExpression != null)
					{
						IType type = TranslateHelper.GetExpressionType(binaryExpression.Left, this.GetContainingType());
						IType type2 = TranslateHelper.GetExpressionType(binaryExpression.Right, this.GetContainingType());
						if (iMethodDeclaration.Parameters[0].ParameterType.Equals(type) && iMethodDeclaration.Parameters[1].ParameterType.Equals(type2))
						{
							binaryExpression.Left = this.VisitExpression(binaryExpression.Left);
							binaryExpression.Right = this.VisitExpression(binaryExpression.Right);
							return p0;
						}
					}
				}
				IExpression expression = base.VisitUnaryExpression(p0);
				return this.SimplifyBooleanExpression(expression);
			}
			public override IExpression VisitBinaryExpression(IBinaryExpression p0)
			{
				IExpression expression = base.VisitBinaryExpression(p0);
				return this.SimplifyBooleanExpression(expression);
			}
			/// <summary>
			/// Literal comparisons are removed first, then the negation is pushed inward. For
			/// example, (x &lt; y) == false first becomes !(x &lt; y) and then x &gt;= y.
			/// </summary>
			private IExpression SimplifyBooleanExpression(IExpression p0)
			{
				p0 = this.RemoveComparisonToLiteral(p0);
				p0 = this.PushNegationInward(p0);
				return p0;
			}
			private IExpression RemoveComparisonToLiteral(IExpression p0)
			{
				IBinaryExpression binaryExpression = p0 as IBinaryExpression;
				// Applies only to a binary whose Right is a bool literal and whose Left is not
				// nullable. A nullable bool compared with true is not the same as the operand
				// itself.
				if (binaryExpression != null && !TranslateHelper.IsNullableType(TranslateHelper.GetExpressionType(binaryExpression.Left, this.GetContainingType())))
				{
					ILiteralExpression literalExpression = binaryExpression.Right as ILiteralExpression;
					if (literalExpression != null && literalExpression.Value is bool)
					{
						bool flag = (bool)literalExpression.Value;
						switch (binaryExpression.Operator)
						{
						case BinaryOperator.IdentityEquality:
						case BinaryOperator.ValueEquality:
						{
							if (!flag)
							{
								if (flag)
								{
									return p0;
								}
							}
							else
							{
								// x == true reduces to x.
								return binaryExpression.Left;
							}
							// x == false becomes !x. The recursive call returns the new unary
							// unchanged, because only binary nodes are rewritten here.
							IUnaryExpression unaryExpression = new UnaryExpression();
							unaryExpression.Operator = UnaryOperator.BooleanNot;
							unaryExpression.Expression = binaryExpression.Left;
							unaryExpression.IlOffset = -2;
							return this.RemoveComparisonToLiteral(unaryExpression);
						}
						case BinaryOperator.IdentityInequality:
						case BinaryOperator.ValueInequality:
							if (flag)
							{
								if (flag)
								{
									// x != true becomes !x.
									IUnaryExpression unaryExpression2 = new UnaryExpression();
									unaryExpression2.Operator = UnaryOperator.BooleanNot;
									unaryExpression2.Expression = binaryExpression.Left;
									unaryExpression2.IlOffset = -2;
									return this.RemoveComparisonToLiteral(unaryExpression2);
								}
								return p0;
							}
							else
							{
								// x != false reduces to x.
								return binaryExpression.Left;
							}
						}
					}
				}
				return p0;
			}
			/// <summary>
			/// Acts only on a BooleanNot. It turns !false into true, removes a double negation,
			/// flips negated equality and ordering comparisons, and applies De Morgan to &amp;&amp;
			/// and ||. Any other operand returns the original negation.
			/// </summary>
			private IExpression PushNegationInward(IExpression p0)
			{
				IUnaryExpression unaryExpression = p0 as IUnaryExpression;
				if (unaryExpression != null && unaryExpression.Operator == UnaryOperator.BooleanNot)
				{
					if (unaryExpression.Operator == UnaryOperator.BooleanNot)
					{
						ILiteralExpression literalExpression = unaryExpression.Expression as ILiteralExpression;
						if (literalExpression != null && literalExpression.Value != null && literalExpression.Value is bool && !(bool)literalExpression.Value)
						{
							// The existing literal node is changed in place and returned, so no
							// new node is created. The node !true is left as it is.
							literalExpression.Value = true;
							return literalExpression;
						}
					}
					IUnaryExpression unaryExpression2 = unaryExpression.Expression as IUnaryExpression;
					if (unaryExpression2 != null && unaryExpression2.Operator == UnaryOperator.BooleanNot)
					{
						// !!e becomes e. The inner operand is returned without being visited
						// again.
						return unaryExpression2.Expression;
					}
					IBinaryExpression binaryExpression = unaryExpression.Expression as IBinaryExpression;
					if (binaryExpression != null)
					{
						switch (binaryExpression.Operator)
						{
						case BinaryOperator.IdentityEquality:
							// Equality comparisons are flipped only when IsUserEqualityOperator
							// reports no user-defined operator for the operands. Otherwise the
							// negation is kept.
							if (OptimizerPipeline.IsUserEqualityOperator(binaryExpression, this.GetContainingType()))
							{
								return p0;
							}
							binaryExpression.Operator = BinaryOperator.IdentityInequality;
							return binaryExpression;
						case BinaryOperator.IdentityInequality:
							if (OptimizerPipeline.IsUserEqualityOperator(binaryExpression, this.GetContainingType()))
							{
								return p0;
							}
							binaryExpression.Operator = BinaryOperator.IdentityEquality;
							return binaryExpression;
						case BinaryOperator.ValueEquality:
							if (OptimizerPipeline.IsUserEqualityOperator(binaryExpression, this.GetContainingType()))
							{
								return p0;
							}
							binaryExpression.Operator = BinaryOperator.ValueInequality;
							return binaryExpression;
						case BinaryOperator.ValueInequality:
							if (OptimizerPipeline.IsUserEqualityOperator(binaryExpression, this.GetContainingType()))
							{
								return p0;
							}
							binaryExpression.Operator = BinaryOperator.ValueEquality;
							return binaryExpression;
						case BinaryOperator.BooleanOr:
							// De Morgan is applied only when both sides pass IsBooleanCondition.
							// For example, !(a || b) becomes !a && !b, with each side negated
							// through GetNegatedCondition.
							if (!TranslateHelper.IsBooleanCondition(binaryExpression.Left) || !TranslateHelper.IsBooleanCondition(binaryExpression.Right))
							{
								return p0;
							}
							binaryExpression.Operator = BinaryOperator.BooleanAnd;
							binaryExpression.Left = TranslateHelper.GetNegatedCondition(binaryExpression.Left);
							binaryExpression.Right = TranslateHelper.GetNegatedCondition(binaryExpression.Right);
							return binaryExpression;
						case BinaryOperator.BooleanAnd:
							if (!TranslateHelper.IsBooleanCondition(binaryExpression.Left) || !TranslateHelper.IsBooleanCondition(binaryExpression.Right))
							{
								return p0;
							}
							binaryExpression.Operator = BinaryOperator.BooleanOr;
							binaryExpression.Left = TranslateHelper.GetNegatedCondition(binaryExpression.Left);
							binaryExpression.Right = TranslateHelper.GetNegatedCondition(binaryExpression.Right);
							return binaryExpression;
						case BinaryOperator.LessThan:
							// Ordering comparisons are flipped with no user-operator check, for
							// example !(a < b) becomes a >= b.
							binaryExpression.Operator = BinaryOperator.GreaterThanOrEqual;
							return binaryExpression;
						case BinaryOperator.LessThanOrEqual:
							binaryExpression.Operator = BinaryOperator.GreaterThan;
							return binaryExpression;
						case BinaryOperator.GreaterThan:
							binaryExpression.Operator = BinaryOperator.LessThanOrEqual;
							return binaryExpression;
						case BinaryOperator.GreaterThanOrEqual:
							binaryExpression.Operator = BinaryOperator.LessThan;
							return binaryExpression;
						}
					}
				}
				return p0;
			}
		}
		/// <summary>
		/// Each override works out the type that its context expects for a subexpression, and
		/// visits that subexpression through RewriteWithTargetType, where null means no
		/// expectation. Most overrides return p0 without calling the base visit, so they alone
		/// decide which children are visited and with what expected type.
		/// </summary>
		private class BaseConditionSimplifier : OptimizerPipeline.CodeRewriterBase
		{
			/// <summary>
			/// The type expected for the expression being visited right now. It is set and restored
			/// only by RewriteWithTargetType.
			/// </summary>
			private IType pendingTargetType;
			/// <summary>
			/// Set by VisitArrayCreateExpression when there is no containing type, and read by
			/// CreateTypeReference in its place. It stays on the instance after that visit.
			/// </summary>
			private ITypeDeclaration fallbackTypeDeclaration;
			/// <summary>
			/// The return type of the innermost anonymous method being visited, or null outside any
			/// of them.
			/// </summary>
			private IType anonymousReturnType;
			protected IType TargetType
			{
				get
				{
					return this.pendingTargetType;
				}
			}
			public override ICustomAttribute VisitCustomAttribute(ICustomAttribute p0)
			{
				IMethodReference constructor = p0.Constructor;
				for (int i = 0; i < p0.Arguments.Count; i++)
				{
					// Arguments past the constructor's parameter count are visited with no
					// expected type.
					IType iType = (i >= constructor.Parameters.Count) ? null : constructor.Parameters[i].ParameterType;
					p0.Arguments[i] = this.RewriteWithTargetType(p0.Arguments[i], iType);
				}
				return p0;
			}
			public override IStatement VisitMethodReturnStatement(IMethodReturnStatement p0)
			{
				// Inside an anonymous method a return is checked against that method's return
				// type, not the enclosing method's.
				IType iType = this.ResolveTargetReturnType();
				p0.Expression = this.RewriteWithTargetType(p0.Expression, iType);
				return p0;
			}
			public override IExpression VisitAssignExpression(IAssignExpression p0)
			{
				// The target's type is read before the target is rewritten. The target is visited
				// with no expectation, and the value is visited expecting that type.
				IType type = TranslateHelper.GetExpressionType(p0.Target, this.GetContainingType());
				p0.Target = this.RewriteWithTargetType(p0.Target, null);
				p0.Expression = this.RewriteWithTargetType(p0.Expression, type);
				return p0;
			}
			public override IStatement VisitSwitchStatement(ISwitchStatement p0)
			{
				// The type is read before the switch expression is rewritten. Every case body is
				// visited, including cases that have no condition.
				IType type = TranslateHelper.GetExpressionType(p0.Expression, this.GetContainingType());
				p0.Expression = this.RewriteWithTargetType(p0.Expression, null);
				for (int i = 0; i < p0.Cases.Count; i++)
				{
					IConditionCase conditionCase = p0.Cases[i] as IConditionCase;
					if (conditionCase != null)
					{
						conditionCase.Condition = this.ApplyConditionTypes(conditionCase.Condition, type);
					}
					p0.Cases[i].Body = (IBlockStatement)this.VisitBlockStatement(p0.Cases[i].Body);
				}
				return p0;
			}
			/// <summary>
			/// Saving and restoring the previous type gives nested scoping. For example, visiting
			/// f(a &amp;&amp; b) sets the parameter type, then Boolean for a and for b, and the
			/// parameter type is back in place once the &amp;&amp; node returns.
			/// </summary>
			protected IExpression RewriteWithTargetType(IExpression p0, IType p1)
			{
				IType previousTargetType = this.pendingTargetType;
				this.pendingTargetType = p1;
				p0 = this.VisitExpression(p0);
				this.pendingTargetType = previousTargetType;
				return p0;
			}
			public override IExpression VisitMemberInitializerExpression(IMemberInitializerExpression p0)
			{
				IFieldReference fieldReference = p0.Member as IFieldReference;
				if (fieldReference != null)
				{
					IType fieldType = fieldReference.FieldType;
					// The value is visited expecting the field or property type before the base
					// visit runs.
					p0.Value = this.RewriteWithTargetType(p0.Value, fieldType);
				}
				IPropertyReference propertyReference = p0.Member as IPropertyReference;
				if (propertyReference != null)
				{
					IType propertyType = propertyReference.PropertyType;
					p0.Value = this.RewriteWithTargetType(p0.Value, propertyType);
				}
				return base.VisitMemberInitializerExpression(p0);
			}
			public override IExpression VisitArrayCreateExpression(IArrayCreateExpression p0)
			{
				IType type = p0.Type;
				// With no containing type, the array's element type declaration becomes the
				// fallback for later CreateTypeReference calls.
				if (this.GetContainingType() == null)
				{
					ITypeReference typeReference = type as ITypeReference;
					if (typeReference != null)
					{
						this.fallbackTypeDeclaration = typeReference.Resolve();
					}
				}
				for (int i = 0; i < p0.Dimensions.Count; i++)
				{
					// Dimension sizes are expected to be Int32, and the initializer is expected to
					// have the expression's Type.
					p0.Dimensions[i] = this.RewriteWithTargetType(p0.Dimensions[i], this.CreateTypeReference("System", "Int32"));
				}
				if (p0.Initializer != null)
				{
					p0.Initializer = (IBlockExpression)this.RewriteWithTargetType(p0.Initializer, type);
				}
				return p0;
			}
			public override IExpression VisitNullCoalescingExpression(INullCoalescingExpression p0)
			{
				// The condition is expected to be Boolean. The other operand is visited without a
				// new expectation, so it inherits whatever target type is already pending.
				p0.Condition = this.RewriteWithTargetType(p0.Condition, this.CreateTypeReference("System", "Boolean"));
				p0.Expression = this.VisitExpression(p0.Expression);
				return p0;
			}
			public override IExpression VisitAnonymousMethodExpression(IAnonymousMethodExpression p0)
			{
				// The previous return type is saved and restored so that a nested anonymous method
				// does not leave its type behind for the outer one.
				IType previousReturnType = this.anonymousReturnType;
				this.anonymousReturnType = p0.ReturnType.Type;
				IExpression result = base.VisitAnonymousMethodExpression(p0);
				this.anonymousReturnType = previousReturnType;
				return result;
			}
			public override IExpression VisitPropertyIndexerExpression(IPropertyIndexerExpression p0)
			{
				for (int i = 0; i < p0.Indices.Count; i++)
				{
					// Indices are paired with the indexed property's parameters by position. This
					// relies on there being no more indices than parameters.
					IType iType = p0.Target.Property.Parameters[i].ParameterType;
					p0.Indices[i] = this.RewriteWithTargetType(p0.Indices[i], iType);
				}
				return p0;
			}
			public override IExpression VisitArrayIndexerExpression(IArrayIndexerExpression p0)
			{
				for (int i = 0; i < p0.Indices.Count; i++)
				{
					// Array indices are expected to be Int32, and the array target has no
					// expectation.
					p0.Indices[i] = this.RewriteWithTargetType(p0.Indices[i], this.CreateTypeReference("System", "Int32"));
				}
				p0.Target = this.RewriteWithTargetType(p0.Target, null);
				return p0;
			}
			public override IExpression VisitMethodInvokeExpression(IMethodInvokeExpression p0)
			{
				IMethodReferenceExpression methodReferenceExpression = p0.Method as IMethodReferenceExpression;
				if (methodReferenceExpression != null)
				{
					IMethodReference method = methodReferenceExpression.Method;
					// Arguments are given parameter types only when the counts match. Otherwise
					// they are not visited at all, though the call target still is.
					if (p0.Arguments.Count == method.Parameters.Count)
					{
						for (int i = 0; i < p0.Arguments.Count; i++)
						{
							IType iType = method.Parameters[i].ParameterType;
							p0.Arguments[i] = this.RewriteWithTargetType(p0.Arguments[i], iType);
						}
					}
					methodReferenceExpression.Target = this.RewriteWithTargetType(methodReferenceExpression.Target, null);
				}
				else
				{
					// A callee that is not a direct method reference, such as a delegate
					// expression, is visited with no expectation.
					p0.Method = this.RewriteWithTargetType(p0.Method, null);
				}
				return p0;
			}
			public override IExpression VisitObjectCreateExpression(IObjectCreateExpression p0)
			{
				if (p0.Arguments.Count > 0)
				{
					IMethodReference constructor = p0.Constructor;
					// On a count mismatch the expression is returned without visiting any
					// argument.
					if (p0.Arguments.Count != constructor.Parameters.Count)
					{
						return p0;
					}
					for (int i = 0; i < p0.Arguments.Count; i++)
					{
						IType iType = constructor.Parameters[i].ParameterType;
						p0.Arguments[i] = this.RewriteWithTargetType(p0.Arguments[i], iType);
					}
				}
				return p0;
			}
			public override IExpression VisitAddressDereferenceExpression(IAddressDereferenceExpression p0)
			{
				// When the context expects T, the operand is expected to be a new pointer to T.
				// With no expectation, the operand is not visited.
				if (this.TargetType != null)
				{
					IPointerType pointerType = new PointerType();
					pointerType.ElementType = this.TargetType;
					p0.Expression = this.RewriteWithTargetType(p0.Expression, pointerType);
				}
				return p0;
			}
			public override IExpression VisitUnaryExpression(IUnaryExpression p0)
			{
				// A logical not expects a Boolean operand. Every other unary operator passes no
				// expectation down.
				if (p0.Operator == UnaryOperator.BooleanNot)
				{
					p0.Expression = this.RewriteWithTargetType(p0.Expression, this.CreateTypeReference("System", "Boolean"));
				}
				else
				{
					p0.Expression = this.RewriteWithTargetType(p0.Expression, null);
				}
				return p0;
			}
			public override IExpression VisitBinaryExpression(IBinaryExpression p0)
			{
				switch (p0.Operator)
				{
				// Only && and || pass Boolean to their operands. Every other operator, comparisons
				// included, visits both sides with no expectation.
				case BinaryOperator.BooleanOr:
				case BinaryOperator.BooleanAnd:
					p0.Left = this.RewriteWithTargetType(p0.Left, this.CreateTypeReference("System", "Boolean"));
					p0.Right = this.RewriteWithTargetType(p0.Right, this.CreateTypeReference("System", "Boolean"));
					break;
				default:
					p0.Left = this.RewriteWithTargetType(p0.Left, null);
					p0.Right = this.RewriteWithTargetType(p0.Right, null);
					break;
				}
				return p0;
			}
			/// <summary>
			/// Recurses through nested || nodes so that each leaf of a case condition is visited
			/// expecting the switch type. The || nodes themselves are not visited.
			/// </summary>
			private IExpression ApplyConditionTypes(IExpression p0, IType p1)
			{
				IBinaryExpression binaryExpression = p0 as IBinaryExpression;
				if (binaryExpression != null && binaryExpression.Operator == BinaryOperator.BooleanOr)
				{
					binaryExpression.Left = this.ApplyConditionTypes(binaryExpression.Left, p1);
					binaryExpression.Right = this.ApplyConditionTypes(binaryExpression.Right, p1);
					return binaryExpression;
				}
				return this.RewriteWithTargetType(p0, p1);
			}
			/// <summary>
			/// Builds a reference to the named system type relative to the containing type, or to
			/// the fallback declaration when there is none.
			/// </summary>
			protected ITypeReference CreateTypeReference(string p0, string p1)
			{
				ITypeDeclaration iTypeDeclaration = this.GetContainingType();
				if (iTypeDeclaration == null)
				{
					iTypeDeclaration = this.fallbackTypeDeclaration;
				}
				return TranslateHelper.CreateSystemTypeReference(iTypeDeclaration, p0, p1);
			}
			/// <summary>
			/// The innermost anonymous method's return type takes precedence. Otherwise the cast
			/// assumes the current member is a method, and its declared return type is used.
			/// </summary>
			private IType ResolveTargetReturnType()
			{
				if (this.anonymousReturnType != null)
				{
					return this.anonymousReturnType;
				}
				IMethodDeclaration iMethodDeclaration = (IMethodDeclaration)this.GetCurrentMember();
				return iMethodDeclaration.ReturnType.Type;
			}
		}
		private partial class ConditionExpressionOptimizer : OptimizerPipeline.BaseConditionSimplifier
		{
			/// <summary>
			/// A null literal has no type of its own, so the default p2 is returned. Otherwise the
			/// expression's type is returned, with any by-ref layer stripped, so int&amp; yields
			/// int.
			/// </summary>
			private static IType ResolveTypeOrDefault(IExpression p0, ITypeDeclaration p1, IType p2)
			{
				if (TranslateHelper.IsLiteralEqualTo(p0, null))
				{
					return p2;
				}
				IType iType = TranslateHelper.GetExpressionType(p0, p1);
				IReferenceType referenceType = iType as IReferenceType;
				if (referenceType != null)
				{
					iType = referenceType.ElementType;
				}
				return iType;
			}
		}
	}
}
