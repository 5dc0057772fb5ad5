/*
 * Rebuilds ordinary code-model expressions from trees of calls to the expression-tree factory
 * methods (Constant, Property, Call, Lambda and so on). RebuildExpression looks at one node and
 * matches it against each factory name and shape through TranslateHelper.IsExpressionFactoryCall.
 * It rebuilds operands by calling itself and returns a plain node such as a binary, cast, member
 * reference, method call or lambda. A null result means the pattern could not be rebuilt, and that
 * null travels upward through each enclosing case. Variable references and assignments are mapped
 * through lambdaVariables, which the Lambda case registers before rebuilding a body and
 * unregisters afterwards. The nextVariableId field carries a naming counter from one lambda to the
 * next.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Reflector;
using Reflector.CodeModel;
using Reflector.CodeModel.Memory;

namespace Reflector.Translation
{
	partial class OptimizerPipeline
	{
		partial class LambdaExpressionOptimizer : CodeRewriterBase
		{
			private IExpression RebuildExpression(IExpression p0)
			{
				// The cast assumes the current member is a method declaration and throws
				// otherwise. The value is only used by the Lambda case, to seed nextVariableId.
				IMethodDeclaration parent = (IMethodDeclaration)this.GetCurrentMember();
				
				IVariableReferenceExpression variableRef = p0 as IVariableReferenceExpression;
				// Inside a lambda body being rebuilt, lambdaVariables is non-null and variable
				// references are resolved through it. Outside a lambda, a variable reference
				// matches no case below and the method returns null.
				if (variableRef != null && this.lambdaVariables != null)
				{
					return ResolveCapturedVariable(variableRef, this.lambdaVariables);
				}
				
				// Assignments are resolved through the same lambda variable map, and only while a
				// lambda body is being rebuilt.
				IAssignExpression assignmentExpression = p0 as IAssignExpression;
				if (assignmentExpression != null && this.lambdaVariables != null)
				{
					return ResolveAssignedVariable(assignmentExpression, this.lambdaVariables);
				}
				
				IMethodInvokeExpression invoke = p0 as IMethodInvokeExpression;
				if (invoke != null)
				{
					// One-argument Constant: the value operand is returned as it stands and is not
					// rebuilt.
					if (TranslateHelper.IsExpressionFactoryCall(invoke, "Expression", 0, "Constant", 0, 1))
					{
						return invoke.Arguments[0];
					}
					else if (TranslateHelper.IsExpressionFactoryCall(invoke, "Expression", 0, "Constant", 0, 2))
					{
						// Two-argument Constant: a cast of the value to a nullable type is removed
						// and its inner expression is returned. Any other first argument is
						// returned unchanged, and the second argument is ignored.
						ICastExpression cast = invoke.Arguments[0] as ICastExpression;
						if (cast != null && TranslateHelper.IsNullableType(cast.TargetType))
						{
							return cast.Expression;
						}
						
						return invoke.Arguments[0];
					}
					else if (TranslateHelper.IsExpressionFactoryCall(invoke, "Expression", 0, "Property", 0, 2))
					{
						// Property is rebuilt only when the second argument is a cast to
						// MethodInfo that wraps a methodof. GetPropertyForAccessor maps that
						// accessor back to its property declaration.
						ICastExpression cast = invoke.Arguments[1] as ICastExpression;
						if (cast != null && TranslateHelper.IsType(cast.TargetType, "System.Reflection", "MethodInfo"))
						{
							IMethodOfExpression methodOf = cast.Expression as IMethodOfExpression;
							if (methodOf != null)
							{
								IPropertyDeclaration property = TranslateHelper.GetPropertyForAccessor(methodOf.Method);
								if (property != null)
								{
									IPropertyReferenceExpression propertyRef = new PropertyReferenceExpression();
									// The owner operand is resolved by ResolveOperandOrType, which
									// is also given the property's declaring type. Unlike most
									// nodes built here, this one keeps the IL offset of the
									// factory call.
									propertyRef.Target = this.ResolveOperandOrType(invoke.Arguments[0], property.DeclaringType);
									propertyRef.Property = property;
									propertyRef.IlOffset = invoke.IlOffset;
									
									// A null target means the owner operand could not be rebuilt,
									// so the whole property access fails.
									if(propertyRef.Target == null)
										return null;
									
									return propertyRef;
								}
							}
						}
					}
					else if (TranslateHelper.IsExpressionFactoryCall(invoke, "Expression", 0, "Condition", 0, 3))
					{
						// All three operands are rebuilt before any of them is checked.
						IExpression condition = this.RebuildExpression(invoke.Arguments[0]);
						IExpression trueValue = this.RebuildExpression(invoke.Arguments[1]);
						IExpression falseValue = this.RebuildExpression(invoke.Arguments[2]);
						
						// Unlike the other cases, a failed operand here throws
						// NotSupportedException instead of returning null, so the failure reaches
						// the caller as an exception.
						if (condition == null || trueValue == null || falseValue == null)
						{
							throw new NotSupportedException("Unable to optimize expression tree condition.");
						}
						else
						{
							IConditionExpression conditionExp = new ConditionExpression();
							conditionExp.Condition = condition;
							conditionExp.Then = trueValue;
							conditionExp.Else = falseValue;
							// Synthesized nodes in this method take IlOffset -2 unless a case
							// copies an offset from the source call.
							conditionExp.IlOffset = -2;
							return conditionExp;
						}
					}
					else if (TranslateHelper.IsExpressionFactoryCall(invoke, "Expression", 0, "Bind", 0, 2))
					{
						// The bound value is rebuilt first. If it fails, neither Bind form is
						// tried and the call falls through to null.
						IExpression target = this.RebuildExpression(invoke.Arguments[1]);
						if (target != null)
						{
							// static MemberAssignment Bind  ( MethodInfo setter,  Expression expression );
							ICastExpression setterCast = invoke.Arguments[0] as ICastExpression;
							// This is the setter form: a MethodInfo cast around a methodof of an
							// accessor is turned back into its property, and the result is a
							// property member initializer.
							if (setterCast != null && TranslateHelper.IsType(setterCast.TargetType, "System.Reflection", "MethodInfo"))
							{
								IMethodOfExpression setter = setterCast.Expression as IMethodOfExpression;
								if (setter != null)
								{
									IPropertyDeclaration property = TranslateHelper.GetPropertyForAccessor(setter.Method);
									if (property != null)
									{
										IMemberInitializerExpression initializedMember = new MemberInitializerExpression();
										initializedMember.Member = property;
										initializedMember.Value = target;
										initializedMember.IlOffset = -2;
										return initializedMember;
									}
								}
							}
							
							// static MemberAssignment Bind  ( MemberInfo member,  Expression expression );
							IFieldOfExpression fieldOf = invoke.Arguments[0] as IFieldOfExpression;
							// This is the member form: a fieldof operand gives a field member
							// initializer. If both forms fail, the result is null.
							if (fieldOf != null)
							{
								IMemberInitializerExpression initializedMember = new MemberInitializerExpression();
								initializedMember.Member = fieldOf.Field;
								initializedMember.Value = target;
								initializedMember.IlOffset = -2;
								return initializedMember;
							}
						}
					}
					else if (TranslateHelper.IsExpressionFactoryCall(invoke, "Expression", 0, "MemberInit", 0, 2))
					{
						// MemberInit needs the first operand to rebuild into an object creation.
						// The second operand must be a one-dimensional array with an initializer
						// whose element type is Binding or MemberBinding.
						IObjectCreateExpression create = this.RebuildExpression(invoke.Arguments[0]) as IObjectCreateExpression;
						IArrayCreateExpression bindings = invoke.Arguments[1] as IArrayCreateExpression;
						if (create != null && bindings != null && bindings.Dimensions.Count == 1 && bindings.Initializer != null)
						{
							if (TranslateHelper.IsExpressionType(bindings.Type, "Binding", 0) || TranslateHelper.IsExpressionType(bindings.Type, "MemberBinding", 0))
							{
								// This flag stays true only while every binding element rebuilds.
								// The first null stops the loop and abandons the case.
								bool visited = true;
								IBlockExpression initializer = bindings.Initializer;
								IBlockExpression bindingSequence = new BlockExpression();
								bindingSequence.IlOffset = -2;
								// Each element is normally a Bind call, so it comes back as a
								// member initializer. For example, two Bind elements become a
								// block of two initializers on the creation.
								foreach (IExpression expression in initializer.Expressions)
								{
									IExpression expressionValue = this.RebuildExpression(expression);
									if (expressionValue == null)
									{
										visited = false;
										break;
									}
									else
									{
										bindingSequence.Expressions.Add(expressionValue);
									}
								}
								
								if (visited)
								{
									// The initializer block is attached to the rebuilt creation
									// node itself, and that node is returned.
									create.Initializer = bindingSequence;
									return create;
								}
							}
						}
					}
					else if (TranslateHelper.IsExpressionFactoryCall(invoke, "Expression", 0, "Field", 0, 2))
					{
						// Field needs a fieldof as the second operand. The owner is resolved from
						// the first operand together with the field's declaring type, and a null
						// owner fails the case.
						IFieldOfExpression fieldOf = invoke.Arguments[1] as IFieldOfExpression;
						if (fieldOf != null)
						{
							IFieldReferenceExpression fieldRef = new FieldReferenceExpression();
							fieldRef.Target = this.ResolveOperandOrType(invoke.Arguments[0], fieldOf.Field.DeclaringType);
							fieldRef.Field = fieldOf.Field;
							fieldRef.IlOffset = -2;
							
							if(fieldRef.Target == null)
								return null;
							
							return fieldRef;
						}
					}
					else if (TranslateHelper.IsExpressionFactoryCall(invoke, "Expression", 0, "Call", 0, 3) 	|| TranslateHelper.IsExpressionFactoryCall(invoke, "Expression", 0, "CallVirtual", 0, 3) || TranslateHelper.IsExpressionFactoryCall(invoke, "Expression", 0, "CallVirtual", 0, 2))
					{
						// static Expression Call  ( Expression instance,  MethodInfo method,  Expression arguments );
						// static Expression Call ( MethodInfo method,  Expression arguments );
						
						int instanceIndex = 0;
						// These are the default operand positions. argumentsIndex selects the
						// operand that holds the MethodInfo cast, and instanceIndex selects the
						// instance operand.
						int argumentsIndex = 1;
						
						// The cast assumes the invoked method is a method reference and throws
						// otherwise.
						IMethodReferenceExpression methodRef2 = (IMethodReferenceExpression)invoke.Method;
						// When the factory is declared on System.Expressions.Expression, the two
						// positions are swapped: the MethodInfo is read from operand 0 and the
						// instance from operand 1. Call arguments are always read from operand 2.
						if (TranslateHelper.IsType(methodRef2.Method.DeclaringType, "System.Expressions", "Expression"))
						{
							instanceIndex = 1;
							argumentsIndex = 0;
						}
						
						// When the MethodInfo operand is not a direct cast, it is rebuilt. This
						// lets a MakeGenericMethod call, which the cases below turn back into its
						// MethodInfo cast, be used here.
						ICastExpression methodInfoCast = invoke.Arguments[argumentsIndex] as ICastExpression;
						if (methodInfoCast == null)
						{
							methodInfoCast = this.RebuildExpression(invoke.Arguments[argumentsIndex]) as ICastExpression;
						}
						
						if (methodInfoCast != null && TranslateHelper.IsType(methodInfoCast.TargetType, "System.Reflection", "MethodInfo"))
						{
							IMethodOfExpression methodOf = methodInfoCast.Expression as IMethodOfExpression;
							if (methodOf != null)
							{
								IMethodReferenceExpression methodRef = new MethodReferenceExpression();
								methodRef.Method = methodOf.Method;
								// The method reference keeps the cast's IL offset, while the
								// invocation built below takes the offset of p0.
								methodRef.IlOffset = methodInfoCast.IlOffset;
								
								// A literal null instance marks a static call, so the target
								// becomes a type reference to the method's declaring type.
								if (TranslateHelper.IsLiteralEqualTo(invoke.Arguments[instanceIndex], null))
								{
									methodRef.Target = TranslateHelper.CreateTypeRefExp((ITypeReference)methodOf.Method.DeclaringType);
								}
								else
								{
									// For an instance call the receiver is rebuilt, and if that
									// fails the whole call fails.
									methodRef.Target = this.RebuildExpression(invoke.Arguments[instanceIndex]);
									if (methodRef.Target == null)
										return null;
								}
								
								// With only two operands the call gets no arguments. A third
								// operand is turned into an array by ToExpressionArray, and a null
								// result from it makes the case fall through to null.
								IExpression[] methodArgs = new IExpression[0];
								if (invoke.Arguments.Count > 2)
								{
									methodArgs = this.ToExpressionArray(invoke.Arguments[2]);
								}
								
								if (methodArgs != null)
								{
									IMethodInvokeExpression methodInvoke = new MethodInvokeExpression();
									methodInvoke.Method = methodRef;
									methodInvoke.Arguments.AddRange(methodArgs);
									methodInvoke.IlOffset = p0.IlOffset;
									return methodInvoke;
								}
							}
						}
					}
					else if (TranslateHelper.IsExpressionFactoryCall(invoke, "Expression", 0, "MakeGenericMethod", 1, 1))
					{
						// static MethodInfo MakeGenericMethod  ( MethodInfo method,  Type type );
						
						ICastExpression methodInfoCast = invoke.Arguments[0] as ICastExpression;
						// Only a MethodInfo cast that wraps a methodof is accepted. The cast is
						// returned as it stands, so the type-argument operands do not appear in
						// the result.
						if (methodInfoCast != null && TranslateHelper.IsType(methodInfoCast.TargetType, "System.Reflection", "MethodInfo") && methodInfoCast.Expression is IMethodOfExpression)
						{
							return methodInfoCast;
						}
					}
					else if (TranslateHelper.IsExpressionFactoryCall(invoke, "Expression", 0, "MakeGenericMethod", 2, 1))
					{
						// static MethodInfo MakeGenericMethod  ( MethodInfo method,  Type type0,  Type type1 );
						
						ICastExpression methodInfoCast = invoke.Arguments[0] as ICastExpression;
						// This is the two-type-argument form. It is handled like the one-type
						// form, and the type operands are not carried into the result.
						if (methodInfoCast != null && TranslateHelper.IsType(methodInfoCast.TargetType, "System.Reflection", "MethodInfo") && methodInfoCast.Expression is IMethodOfExpression)
						{
							return methodInfoCast;
						}
					}
					else if (TranslateHelper.IsExpressionFactoryCall(invoke, "Expression", 0, "MakeGenericMethod", 0, 2))
					{
						// static MethodInfo MakeGenericMethod  ( MethodInfo method,  Type[] types );
						
						ICastExpression methodInfoCast = invoke.Arguments[0] as ICastExpression;
						// This is the type-array form. It is also reduced to the MethodInfo cast
						// alone.
						if (methodInfoCast != null && TranslateHelper.IsType(methodInfoCast.TargetType, "System.Reflection", "MethodInfo") && methodInfoCast.Expression is IMethodOfExpression)
						{
							return methodInfoCast;
						}
					}
					else if (TranslateHelper.IsExpressionFactoryCall(invoke, "Expression", 0, "Not", 0, 1) || TranslateHelper.IsExpressionFactoryCall(invoke, "Expression", 0, "Not", 0, 2))
					{
						// Both Not forms rebuild only operand 0 into a boolean-not unary; any
						// second operand is not used.
						IExpression argumentExpression = this.RebuildExpression(invoke.Arguments[0]);
						if (argumentExpression != null)
						{
							IUnaryExpression unaryExpression = new UnaryExpression();
							unaryExpression.Expression = argumentExpression;
							unaryExpression.Operator = UnaryOperator.BooleanNot;
							unaryExpression.IlOffset = -2;
							return unaryExpression;
						}
					}
					else if (TranslateHelper.IsExpressionFactoryCall(invoke, "Expression", 0, "Equal", 0, 4) || TranslateHelper.IsExpressionFactoryCall(invoke, "Expression", 0, "EQ", 0, 2) || TranslateHelper.IsExpressionFactoryCall(invoke, "Expression", 0, "Equal", 0, 2))
					{
						// Every equality form rebuilds only operands 0 and 1 into an
						// identity-equality binary. Operands past the first two in the longer
						// forms are not carried over.
						IExpression left = this.RebuildExpression(invoke.Arguments[0]);
						IExpression right = this.RebuildExpression(invoke.Arguments[1]);
						if (left != null && right != null)
						{
							IBinaryExpression binaryExp = new BinaryExpression();
							binaryExp.Operator = BinaryOperator.IdentityEquality;
							binaryExp.Left = left;
							binaryExp.Right = right;
							binaryExp.IlOffset = -2;
							return binaryExp;
						}
					}
					else if (TranslateHelper.IsExpressionFactoryCall(invoke, "Expression", 0, "NE", 0, 2) || TranslateHelper.IsExpressionFactoryCall(invoke, "Expression", 0, "NotEqual", 0, 2) || TranslateHelper.IsExpressionFactoryCall(invoke, "Expression", 0, "NotEqual", 0, 4))
					{
						// The inequality forms follow the same pattern and produce an
						// identity-inequality binary from operands 0 and 1.
						IExpression left = this.RebuildExpression(invoke.Arguments[0]);
						IExpression right = this.RebuildExpression(invoke.Arguments[1]);
						if (left != null && right != null)
						{
							IBinaryExpression binaryExp = new BinaryExpression();
							binaryExp.Operator = BinaryOperator.IdentityInequality;
							binaryExp.Left = left;
							binaryExp.Right = right;
							binaryExp.IlOffset = -2;
							return binaryExp;
						}
					}
					else if (TranslateHelper.IsExpressionFactoryCall(invoke, "Expression", 0, "GE", 0, 2) || TranslateHelper.IsExpressionFactoryCall(invoke, "Expression", 0, "GreaterThanOrEqual", 0, 4) || TranslateHelper.IsExpressionFactoryCall(invoke, "Expression", 0, "GreaterThanOrEqual", 0, 2))
					{
						// The greater-or-equal forms rebuild operands 0 and 1. A failure of either
						// leaves the result null.
						IExpression left = this.RebuildExpression(invoke.Arguments[0]);
						IExpression right = this.RebuildExpression(invoke.Arguments[1]);
						if (left != null && right != null)
						{
							IBinaryExpression binaryExp = new BinaryExpression();
							binaryExp.Operator = BinaryOperator.GreaterThanOrEqual;
							binaryExp.Left = left;
							binaryExp.Right = right;
							binaryExp.IlOffset = -2;
							return binaryExp;
						}
					}
					else if (TranslateHelper.IsExpressionFactoryCall(invoke, "Expression", 0, "GT", 0, 2) || TranslateHelper.IsExpressionFactoryCall(invoke, "Expression", 0, "GreaterThan", 0, 2) || TranslateHelper.IsExpressionFactoryCall(invoke, "Expression", 0, "GreaterThan", 0, 4))
					{
						// The greater-than forms produce a GreaterThan binary from the first two
						// operands.
						IExpression left = this.RebuildExpression(invoke.Arguments[0]);
						IExpression right = this.RebuildExpression(invoke.Arguments[1]);
						if (left != null && right != null)
						{
							IBinaryExpression binaryExp = new BinaryExpression();
							binaryExp.Operator = BinaryOperator.GreaterThan;
							binaryExp.Left = left;
							binaryExp.Right = right;
							binaryExp.IlOffset = -2;
							return binaryExp;
						}
					}
					else if (TranslateHelper.IsExpressionFactoryCall(invoke, "Expression", 0, "LE", 0, 2) || TranslateHelper.IsExpressionFactoryCall(invoke, "Expression", 0, "LessThanOrEqual", 0, 2) || TranslateHelper.IsExpressionFactoryCall(invoke, "Expression", 0, "LessThanOrEqual", 0, 4))
					{
						// The less-or-equal forms produce a LessThanOrEqual binary from the first
						// two operands.
						IExpression left = this.RebuildExpression(invoke.Arguments[0]);
						IExpression right = this.RebuildExpression(invoke.Arguments[1]);
						if (left != null && right != null)
						{
							IBinaryExpression binaryExp = new BinaryExpression();
							binaryExp.Operator = BinaryOperator.LessThanOrEqual;
							binaryExp.Left = left;
							binaryExp.Right = right;
							binaryExp.IlOffset = -2;
							return binaryExp;
						}
					}
					else if (TranslateHelper.IsExpressionFactoryCall(invoke, "Expression", 0, "LT", 0, 2) || TranslateHelper.IsExpressionFactoryCall(invoke, "Expression", 0, "LessThan", 0, 2) || TranslateHelper.IsExpressionFactoryCall(invoke, "Expression", 0, "LessThan", 0, 4))
					{
						// The less-than forms produce a LessThan binary from the first two
						// operands.
						IExpression left = this.RebuildExpression(invoke.Arguments[0]);
						IExpression right = this.RebuildExpression(invoke.Arguments[1]);
						if (left != null && right != null)
						{
							IBinaryExpression binaryExp = new BinaryExpression();
							binaryExp.Operator = BinaryOperator.LessThan;
							binaryExp.Left = left;
							binaryExp.Right = right;
							binaryExp.IlOffset = -2;
							return binaryExp;
						}
					}
					else if (TranslateHelper.IsExpressionFactoryCall(invoke, "Expression", 0, "OrElse", 0, 2) || TranslateHelper.IsExpressionFactoryCall(invoke, "Expression", 0, "OrElse", 0, 3))
					{
						// Unlike the comparisons, OrElse passes the whole operand list to
						// TranslateBinaryOperation. A null from it falls through to the null at
						// the end of the method.
						IExpression booleanExp = this.TranslateBinaryOperation(BinaryOperator.BooleanOr, invoke.Arguments);
						if (booleanExp != null)
						{
							return booleanExp;
						}
					}
					else if (TranslateHelper.IsExpressionFactoryCall(invoke, "Expression", 0, "AndAlso", 0, 2) || TranslateHelper.IsExpressionFactoryCall(invoke, "Expression", 0, "AndAlso", 0, 3))
					{
						// AndAlso uses the same helper with the BooleanAnd operator.
						IExpression booleanExp = this.TranslateBinaryOperation(BinaryOperator.BooleanAnd, invoke.Arguments);
						if (booleanExp != null)
						{
							return booleanExp;
						}
					}
					else if (TranslateHelper.IsExpressionFactoryCall(invoke, "Expression", 0, "Divide", 0, 2) || TranslateHelper.IsExpressionFactoryCall(invoke, "Expression", 0, "Divide", 0, 3))
					{
						// Divide uses the shared binary helper. Its two- and three-operand forms
						// are matched in the same way.
						IExpression booleanExp = this.TranslateBinaryOperation(BinaryOperator.Divide, invoke.Arguments);
						if (booleanExp != null)
						{
							return booleanExp;
						}
					}
					else if (TranslateHelper.IsExpressionFactoryCall(invoke, "Expression", 0, "Add", 0, 2) || TranslateHelper.IsExpressionFactoryCall(invoke, "Expression", 0, "Add", 0, 3))
					{
						// Add uses the shared binary helper with the Add operator.
						IExpression booleanExp = this.TranslateBinaryOperation(BinaryOperator.Add, invoke.Arguments);
						if (booleanExp != null)
						{
							return booleanExp;
						}
					}
					else if (TranslateHelper.IsExpressionFactoryCall(invoke, "Expression", 0, "Subtract", 0, 2) || TranslateHelper.IsExpressionFactoryCall(invoke, "Expression", 0, "Subtract", 0, 3))
					{
						// Subtract uses the shared binary helper with the Subtract operator.
						IExpression booleanExp = this.TranslateBinaryOperation(BinaryOperator.Subtract, invoke.Arguments);
						if (booleanExp != null)
						{
							return booleanExp;
						}
					}
					else if (TranslateHelper.IsExpressionFactoryCall(invoke, "Expression", 0, "Modulo", 0, 2) || TranslateHelper.IsExpressionFactoryCall(invoke, "Expression", 0, "Modulo", 0, 3))
					{
						// Modulo maps onto the Modulus operator through the same helper.
						IExpression booleanExp = this.TranslateBinaryOperation(BinaryOperator.Modulus, invoke.Arguments);
						if (booleanExp != null)
						{
							return booleanExp;
						}
					}
					else if (TranslateHelper.IsExpressionFactoryCall(invoke, "Expression", 0, "Cast", 0, 2) || TranslateHelper.IsExpressionFactoryCall(invoke, "Expression", 0, "Convert", 0, 2))
					{
						// Cast and Convert need a rebuilt operand and a typeof target. Otherwise
						// the case falls through to null.
						IExpression argumentExpression = this.RebuildExpression(invoke.Arguments[0]);
						ITypeOfExpression typeOfExpression = invoke.Arguments[1] as ITypeOfExpression;
						if (argumentExpression != null && typeOfExpression != null)
						{
							// Remove unnecessary casts to type Object.
							if (!TranslateHelper.IsType(typeOfExpression.Type, "System", "Object"))
							{
								
								// The operand's static type is computed relative to the containing
								// type. A cast node is emitted only when IsAssignableTo, given the
								// target type and that type, returns false.
								IType typeRef = TranslateHelper.GetExpressionType(argumentExpression, this.GetContainingType());
								if (!TranslateHelper.IsAssignableTo(typeOfExpression.Type, typeRef))
								{
									return TranslateHelper.CreateCastExp(typeOfExpression.Type, argumentExpression);
								}
							}
							// A cast to Object, or one that IsAssignableTo reports as assignable,
							// is dropped and the bare operand is returned.
							return argumentExpression;
						}
					}
					else if (TranslateHelper.IsExpressionFactoryCall(invoke, "Expression", 0, "As", 0, 2))
					{
						IExpression argumentExpression = this.RebuildExpression(invoke.Arguments[0]);
						ITypeOfExpression typeOfExpression = invoke.Arguments[1] as ITypeOfExpression;
						// As becomes a try-cast. A target of Object is not handled and makes the
						// case return null.
						if (argumentExpression != null && typeOfExpression != null && !TranslateHelper.IsType(typeOfExpression.Type, "System", "Object"))
						{
							ITryCastExpression tryCastExpression = new TryCastExpression();
							tryCastExpression.TargetType = typeOfExpression.Type;
							tryCastExpression.Expression = argumentExpression;
							tryCastExpression.IlOffset = -2;
							return tryCastExpression;
						}
					}
					else if (TranslateHelper.IsExpressionFactoryCall(invoke, "Expression", 0, "Is", 0, 2))
					{
						IExpression argumentExpression = this.RebuildExpression(invoke.Arguments[0]);
						ITypeOfExpression typeOfExpression = invoke.Arguments[1] as ITypeOfExpression;
						// Is becomes a can-cast test, with the same rule for a target of Object.
						if (argumentExpression != null && typeOfExpression != null && !TranslateHelper.IsType(typeOfExpression.Type, "System", "Object"))
						{
							ICanCastExpression canCastExpression = new CanCastExpression();
							canCastExpression.TargetType = typeOfExpression.Type;
							canCastExpression.Expression = argumentExpression;
							canCastExpression.IlOffset = -2;
							return canCastExpression;
						}
					}
					else if (TranslateHelper.IsExpressionFactoryCall(invoke, "Expression", 0, "New", 0, 1))
					{
						// One-operand New is turned directly into an object creation by
						// TranslateConstructorCall.
						IObjectCreateExpression objectExp = this.TranslateConstructorCall(invoke);
						if (objectExp != null)
						{
							return objectExp;
						}
					}
					else if (TranslateHelper.IsExpressionFactoryCall(invoke, "Expression", 0, "New", 0, 2))
					{
						// Two-operand New is translated only when its argument array is
						// one-dimensional and its size is an int literal.
						IArrayCreateExpression argsArray = invoke.Arguments[1] as IArrayCreateExpression;
						if (argsArray != null && argsArray.Dimensions.Count == 1)
						{
							ILiteralExpression dim = argsArray.Dimensions[0] as ILiteralExpression;
							if (dim != null && dim.Value is int)
							{
								IObjectCreateExpression objectExp = this.TranslateConstructorCall(invoke);
								if (objectExp != null)
								{
									return objectExp;
								}
							}
						}
					}
					else if (TranslateHelper.IsExpressionFactoryCall(invoke, "Expression", 0, "New", 0, 3))
					{
						// Three-operand New needs one-dimensional member and argument arrays with
						// non-empty initializers of equal length. For example, two members need
						// exactly two arguments.
						IArrayCreateExpression membersArray = invoke.Arguments[1] as IArrayCreateExpression;
						IArrayCreateExpression argsArray = invoke.Arguments[2] as IArrayCreateExpression;
						if (membersArray != null && argsArray != null && membersArray.Dimensions.Count == 1 && argsArray.Dimensions.Count == 1 
							&& membersArray.Initializer != null && argsArray.Initializer != null && membersArray.Initializer.Expressions.Count > 0 
							&& membersArray.Initializer.Expressions.Count == argsArray.Initializer.Expressions.Count)
						{
							IObjectCreateExpression objectExp = this.TranslateConstructorCall(invoke);
							if (objectExp != null)
							{
								return objectExp;
							}
						}
					}
					else if (TranslateHelper.IsExpressionFactoryCall(invoke, "Expression", 0, "NewArrayInit", 0, 2))
					{
						// NewArrayInit needs a typeof as the element type. Its elements come from
						// ToExpressionArray, and a null from that abandons the case.
						ITypeOfExpression typeOfExpression = invoke.Arguments[0] as ITypeOfExpression;
						if (typeOfExpression != null)
						{
							IExpression[] arrayExpressions = this.ToExpressionArray(invoke.Arguments[1]);
							if (arrayExpressions != null)
							{
								IArrayCreateExpression arrayCreateExpression = new ArrayCreateExpression();
								arrayCreateExpression.Type = typeOfExpression.Type;
								arrayCreateExpression.Initializer = new BlockExpression();
								arrayCreateExpression.Initializer.Expressions.AddRange(arrayExpressions);
								arrayCreateExpression.Initializer.IlOffset = -2;
								// The new array creation and its initializer block both take the
								// synthesized offset.
								arrayCreateExpression.IlOffset = -2;
								return arrayCreateExpression;
							}
						}
					}
					else if (TranslateHelper.IsExpressionFactoryCall(invoke, "Expression", 0, "Index", 0, 2))
					{
						// Index rebuilds the array and a single index into an array indexer.
						// Either failing gives null.
						IExpression argumentExpression = this.RebuildExpression(invoke.Arguments[0]);
						IExpression indexExpression = this.RebuildExpression(invoke.Arguments[1]);
						if (argumentExpression != null && indexExpression != null)
						{
							IArrayIndexerExpression arrayIndexExpression = new ArrayIndexerExpression();
							arrayIndexExpression.Target = argumentExpression;
							arrayIndexExpression.Indices.Add(indexExpression);
							arrayIndexExpression.IlOffset = -2;
							return arrayIndexExpression;
						}
					}
					else if (TranslateHelper.IsExpressionFactoryCall(invoke, "Expression", 0, "Quote", 0, 1))
					{
						// Quote only wraps a nested tree, so the rebuilt inner expression is
						// returned in its place.
						IExpression argumentExpression = this.RebuildExpression(invoke.Arguments[0]);
						if (argumentExpression != null)
						{
							return argumentExpression;
						}
					}
					else if (TranslateHelper.IsExpressionFactoryCall(invoke, "Expression", 0, "Lambda", 1, 2))
					{
						// Lambda needs its parameter operand to convert into variable references.
						// A null here abandons the lambda.
						IVariableReferenceExpression[] parameters = ToVariableReferences(invoke.Arguments[1]);
						if (parameters != null)
						{
							// Create new parameters with different names than previous anonymous method parameter names.
							if (this.nextVariableId == -1)
							{
								this.nextVariableId = TranslateHelper.GetNextVariableIdentifier(parent);
							}
							
							// The scope visits both the body and the parameter operand. Its
							// counter is then written back, so each later lambda in the same
							// member keeps counting from where this one stopped.
							LambdaScope parameterTranslator = new LambdaScope(parameters);
							parameterTranslator.SetDeclarationCounter(this.nextVariableId);
							parameterTranslator.VisitExpression(invoke.Arguments[0]);
							parameterTranslator.VisitExpression(invoke.Arguments[1]);
							this.nextVariableId = parameterTranslator.GetDeclarationCounter();
							
							IVariableDeclarationCollection methodParameters = parameterTranslator.GetVariableDeclarations();
							if (methodParameters != null)
							{
								IDictionary methodLocals = parameterTranslator.GetVariableReplacements();
								// The replacement map is registered before the body is rebuilt, so
								// variable references inside it are resolved by the first cases of
								// this method. A false result abandons the lambda.
								if (this.RegisterLambdaVariables(methodLocals))
								{
									IExpression lambdaBody = this.RebuildExpression(invoke.Arguments[0]);
									// The map is unregistered right after rebuilding, before the
									// body is checked for null, so a failed body still restores
									// the previous mapping.
									this.UnregisterLambdaVariables(methodLocals);
									
									if (lambdaBody != null)
									{
										ILambdaExpression lambdaMethod = new LambdaExpression();
										lambdaMethod.Body = lambdaBody;
										lambdaMethod.Parameters.AddRange(methodParameters);
										lambdaMethod.IlOffset = -2;
										return lambdaMethod;
									}
								}
							}
						}
					}
				}
				
				// This is reached when no factory pattern matches or a matched case fails its
				// checks; the caller treats null as not rebuildable.
				return null;
			}
		}
	}
}
