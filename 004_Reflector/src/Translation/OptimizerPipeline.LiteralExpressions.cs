/*
 * Rewrites code-model expression trees so that literals and operators read as typed source.
 * LiteralExpressionOptimizer does most of the work. It brings the two operands of a binary
 * operator to a common type and adds enum casts, and it reinterprets raw literal values against
 * the expected type held in expectedType. That turns them into booleans, chars, unsigned values,
 * named constants, enum members or flag combinations. ObjectCreateExpressionOptimizer folds
 * decimal constructor calls with literal arguments into decimal literals. The two address
 * optimizers drop address-of wrappers and turn pointer-plus-offset member targets into indexers.
 * Most visitors change the node in place and return either that node or a newly built replacement.
 */
namespace Reflector.Translation
{
	using Reflector;
	using Reflector.CodeModel;
	using Reflector.CodeModel.Memory;
	using System;
	using System.IO;
	using System.Collections;
	using Reflector.Cloning;

	internal partial class OptimizerPipeline : CodeModelRewriter
	{
		private partial class LiteralExpressionOptimizer : CodeModelRewriter
		{
			/// <summary>
			/// Works in two passes over the same operator. The first pass rewrites each operand
			/// against the type of the other, or against Boolean for the logical operators. The
			/// second pass adds casts where enums meet other types, or strips shift-count masks.
			/// The order matters because the second pass reads types after the first pass has
			/// rewritten the operands.
			/// </summary>
			public override IExpression VisitBinaryExpression(IBinaryExpression expression)
			{
				switch (expression.Operator)
				{
					case BinaryOperator.BooleanOr:
					case BinaryOperator.BooleanAnd:
					{
						expression.Left = this.RewriteExpressionAs(expression.Left, this.GetTypeReference("System", "Boolean"));
						expression.Right = this.RewriteExpressionAs(expression.Right, this.GetTypeReference("System", "Boolean"));
						break;
					}
					case BinaryOperator.Add:
					case BinaryOperator.Subtract:
					{
						IType rightType;
						IType leftType;

						rightType = TranslateHelper.GetExpressionType(expression.Right, this.GetCurrentTypeDeclaration());
						// Left is rewritten against Right's type except when Left is a constant or
						// static field and Right has an enum type. In that case Left is kept as
						// written instead of being reinterpreted as a member of the enum.
						if ((!TranslateHelper.IsConstantOrStaticField(expression.Left) || !TranslateHelper.IsEnumType(rightType)))
						{
							expression.Left = this.RewriteExpressionAs(expression.Left, rightType);
						}
						// Read after Left may have been rewritten, so Right is measured against
						// Left's updated type rather than its original one.
						leftType = TranslateHelper.GetExpressionType(expression.Left, this.GetCurrentTypeDeclaration());
						if ((!TranslateHelper.IsConstantOrStaticField(expression.Right) || !TranslateHelper.IsEnumType(leftType)))
						{
							expression.Right = this.RewriteExpressionAs(expression.Right, leftType);
						}
						break;
					}
					case BinaryOperator.Multiply:
					case BinaryOperator.Divide:
					case BinaryOperator.Modulus:
					case BinaryOperator.IdentityEquality:
					case BinaryOperator.IdentityInequality:
					case BinaryOperator.ValueEquality:
					case BinaryOperator.ValueInequality:
					case BinaryOperator.BitwiseOr:
					case BinaryOperator.BitwiseAnd:
					case BinaryOperator.BitwiseExclusiveOr:
					case BinaryOperator.LessThan:
					case BinaryOperator.LessThanOrEqual:
					case BinaryOperator.GreaterThan:
					case BinaryOperator.GreaterThanOrEqual:
					{
						IType rightType;
						IType leftType;

						// Same left-then-right order as the add/subtract case, but without the
						// enum exception.
						rightType = TranslateHelper.GetExpressionType(expression.Right, this.GetCurrentTypeDeclaration());
						expression.Left = this.RewriteExpressionAs(expression.Left, rightType);
						leftType = TranslateHelper.GetExpressionType(expression.Left, this.GetCurrentTypeDeclaration());
						expression.Right = this.RewriteExpressionAs(expression.Right, leftType);
						break;
					}
				}
				switch (expression.Operator)
				{
					case BinaryOperator.Add:
					case BinaryOperator.Subtract:
					case BinaryOperator.Multiply:
					case BinaryOperator.Divide:
					case BinaryOperator.Modulus:
					case BinaryOperator.IdentityEquality:
					case BinaryOperator.IdentityInequality:
					case BinaryOperator.ValueEquality:
					case BinaryOperator.ValueInequality:
					case BinaryOperator.BitwiseOr:
					case BinaryOperator.BitwiseAnd:
					case BinaryOperator.BitwiseExclusiveOr:
					case BinaryOperator.BooleanOr:
					case BinaryOperator.BooleanAnd:
					case BinaryOperator.LessThan:
					case BinaryOperator.LessThanOrEqual:
					case BinaryOperator.GreaterThan:
					case BinaryOperator.GreaterThanOrEqual:
					{
						IType leftType;
						IType rightType;

						// By-reference types are unwrapped one level, so a ref to an enum is still
						// recognised as that enum.
						leftType = DereferenceType(TranslateHelper.GetExpressionType(expression.Left, this.GetCurrentTypeDeclaration()));
						rightType = DereferenceType(TranslateHelper.GetExpressionType(expression.Right, this.GetCurrentTypeDeclaration()));
						// If either operand's type cannot be determined, no casts are added.
						if ((leftType != null && rightType != null))
						{
							bool leftIsEnum;
							bool rightIsEnum;

							leftIsEnum = TranslateHelper.IsEnumType((leftType as ITypeReference));
							rightIsEnum = TranslateHelper.IsEnumType((rightType as ITypeReference));
							if (leftIsEnum)
							{
								// Two different enum types: Right is first cast to its own backing
								// type and then to Left's enum. For example, with enums A and B
								// backed by Int32, Right becomes (A)(int)Right.
								if ((rightIsEnum && !leftType.Equals(rightType)))
								{
									expression.Right = TranslateHelper.CreateCastExp(GetEnumBackingType(rightType), expression.Right);
									expression.Right = TranslateHelper.CreateCastExp(leftType, expression.Right);
								}
							}
							// Enum on the left and a non-enum on the right. No cast is added when
							// Right already has the enum's backing type. Otherwise, if
							// IsAssignableTo(rightType, backing) holds, Left is cast to Right's
							// type; if it does not, Right is cast to the enum.
							if ((leftIsEnum && !rightIsEnum))
							{
								IType leftBackingType;

								leftBackingType = GetEnumBackingType(leftType);
								if (!leftBackingType.Equals(rightType))
								{
									if (TranslateHelper.IsAssignableTo(rightType, leftBackingType))
									{
										expression.Left = TranslateHelper.CreateCastExp(rightType, expression.Left);
									}
									else
									{
										expression.Right = TranslateHelper.CreateCastExp(leftType, expression.Right);
									}
								}
							}
							// Mirror of the case above with the roles of Left and Right swapped.
							if ((!leftIsEnum && rightIsEnum))
							{
								IType rightBackingType;

								rightBackingType = GetEnumBackingType(rightType);
								if (!rightBackingType.Equals(leftType))
								{
									if (TranslateHelper.IsAssignableTo(leftType, rightBackingType))
									{
										expression.Right = TranslateHelper.CreateCastExp(leftType, expression.Right);
									}
									else
									{
										expression.Left = TranslateHelper.CreateCastExp(rightType, expression.Left);
									}
								}
							}
						}
						break;
					}
					case BinaryOperator.ShiftLeft:
					case BinaryOperator.ShiftRight:
					{
						IBinaryExpression maskExpression;

						// Handles a shift whose count is masked, such as x << (n & 31). The mask
						// is dropped only when it matches the width of the result: 31 for Int32
						// and UInt32 results, 63 for Int64 and UInt64 results. Left is also cast
						// to the result type unless it is already a cast.
						maskExpression = (expression.Right as IBinaryExpression);
						if ((maskExpression != null && maskExpression.Operator == BinaryOperator.BitwiseAnd))
						{
							IType resultType;

							resultType = TranslateHelper.GetExpressionType(expression, this.GetCurrentTypeDeclaration());
							if ((TranslateHelper.IsType(resultType, "System", "Int32") || TranslateHelper.IsType(resultType, "System", "UInt32")))
							{
								if (TranslateHelper.IsLiteralEqualTo(maskExpression.Right, 31))
								{
									expression.Right = maskExpression.Left;
									if ((expression.Left is ICastExpression) == false)
									{
										expression.Left = TranslateHelper.CreateCastExp(resultType, expression.Left);
									}
								}
							}
							// Any result type that is not 64-bit returns here, including 32-bit
							// results that were just handled. That is why an Int32 shift masked
							// with 63 is left unchanged.
							if (!TranslateHelper.IsType(resultType, "System", "Int64") && !TranslateHelper.IsType(resultType, "System", "UInt64"))
							{
								return expression;
							}
							if (TranslateHelper.IsLiteralEqualTo(maskExpression.Right, 63))
							{
								expression.Right = maskExpression.Left;
								if ((expression.Left is ICastExpression) == false)
								{
									expression.Left = TranslateHelper.CreateCastExp(resultType, expression.Left);
								}
							}
						}
						return expression;
					}
				}
				return expression;
			}

			/// <summary>
			/// Reinterprets a literal according to the expected type in TargetType, after resolving
			/// a generic argument to its actual type. For an expected type T, a null literal
			/// becomes that type's default value. A non-null value is passed to the converter for
			/// T, or for T inside Nullable&lt;T&gt;. Literals of any other type are returned
			/// unchanged.
			/// </summary>
			public override IExpression VisitLiteralExpression(ILiteralExpression literal)
			{
				IType targetType;
				IGenericArgument genericArgument;

				targetType = this.TargetType;
				genericArgument = (targetType as IGenericArgument);
				if (genericArgument != null)
				{
					targetType = genericArgument.Resolve();
				}
				// An int 0 aimed at a pointer becomes null, so int* p = 0 reads as a null pointer.
				// It then goes through the null handling below, which leaves it null because a
				// pointer is neither Nullable nor a value type.
				if (((targetType is IPointerType) && (literal.Value is int) && literal.Value.Equals(0)))
				{
					literal.Value = null;
				}
				if (literal.Value == null)
				{
					ITypeReference typeReference;

					// Null stays null for Nullable targets, because null is a valid value there.
					if (TranslateHelper.IsNullableType(targetType))
					{
						return literal;
					}
					if (IsNamedReferenceType(targetType, "System", "Boolean"))
					{
						literal.Value = false;
						return literal;
					}
					if (IsNamedReferenceType(targetType, "System", "Byte"))
					{
						literal.Value = (byte) 0;
						return literal;
					}
					if (IsNamedReferenceType(targetType, "System", "Int32"))
					{
						literal.Value = 0;
						return literal;
					}
					// Enums and other resolvable value types cannot hold null, so they get 0. For
					// an enum the 0 is passed on to ConvertToNamedType, which may turn it into a
					// member with value 0 or a cast.
					typeReference = (DereferenceType(targetType) as ITypeReference);
					if (typeReference != null)
					{
						if (((typeReference.Resolve() != null) && TranslateHelper.IsEnumType(typeReference)))
						{
							literal.Value = 0;
							return this.ConvertToNamedType(literal, typeReference);
						}
						if (((typeReference.Resolve() != null) && TranslateHelper.IsValueType(typeReference)))
						{
							literal.Value = 0;
							return literal;
						}
					}
				}
				if (literal.Value != null)
				{
					if ((IsNamedReferenceType(targetType, "System", "Boolean") || IsNullableOfType(targetType, "System", "Boolean")))
					{
						return this.ConvertToBoolean(literal);
					}
					if ((IsNamedReferenceType(targetType, "System", "Char") || IsNullableOfType(targetType, "System", "Char")))
					{
						return this.ConvertToChar(literal);
					}
					if ((IsNamedReferenceType(targetType, "System", "UInt32") || IsNullableOfType(targetType, "System", "UInt32")))
					{
						return this.ConvertToUInt32(literal);
					}
					if ((IsNamedReferenceType(targetType, "System", "UInt64") || IsNullableOfType(targetType, "System", "UInt64")))
					{
						return this.ConvertToUInt64(literal);
					}
					if ((IsNamedReferenceType(targetType, "System", "Single") || IsNullableOfType(targetType, "System", "Single")))
					{
						return this.ConvertSingleSpecialValue(literal);
					}
					if ((IsNamedReferenceType(targetType, "System", "Double") || IsNullableOfType(targetType, "System", "Double")))
					{
						return this.ConvertDoubleSpecialValue(literal);
					}
					if ((IsNamedReferenceType(targetType, "System", "IntPtr") || IsNullableOfType(targetType, "System", "IntPtr")))
					{
						return this.ConvertToIntPtr(literal);
					}
					ITypeReference typeReference;

					typeReference = (DereferenceType(targetType) as ITypeReference);
					// String is excluded explicitly before the enum test. Only resolvable enum
					// types are converted to members, flag combinations or casts.
					if (((typeReference != null) && !TranslateHelper.IsType(typeReference, "System", "String") && typeReference.Resolve() != null && TranslateHelper.IsEnumType(typeReference)))
					{
						return this.ConvertToNamedType(literal, typeReference);
					}
				}
				return literal;
			}

			/// <summary>
			/// True when the type is Nullable&lt;T&gt; and its first generic argument is the named
			/// type; for example, Nullable&lt;Boolean&gt; matches System.Boolean.
			/// </summary>
			private static bool IsNullableOfType(IType type, string namespaceName, string name)
			{
				if (TranslateHelper.IsNullableType(type))
				{
					ITypeReference typeReference;

					typeReference = (ITypeReference) type;
					if (LiteralExpressionOptimizer.IsNamedReferenceType(typeReference.GenericArguments[0], namespaceName, name))
					{
						return true;
					}
				}
				return false;
			}

			/// <summary>
			/// Only int 0 and 1 become false and true. Any other int, such as 2, stays a numeric
			/// literal.
			/// </summary>
			private IExpression ConvertToBoolean(ILiteralExpression literal)
			{
				if ((literal.Value is int))
				{
					switch ((int) literal.Value)
					{
						case 0:
						{
							literal.Value = false;
							return literal;
						}
						case 1:
						{
							literal.Value = true;
							return literal;
						}
					}
				}
				return literal;
			}

			/// <summary>
			/// Replaces special float values with the matching Single field. NaN and the infinities
			/// have no C# literal form. NaN is detected with IsNaN because NaN == NaN is false, so
			/// an equality test would never match it. Other values are returned unchanged.
			/// </summary>
			private IExpression ConvertSingleSpecialValue(ILiteralExpression literal)
			{
				if ((literal.Value is float))
				{
					float value;

					value = (float) literal.Value;
					if (float.IsNegativeInfinity(value))
					{
						return this.CreateStaticFieldReference("System", "Single", "NegativeInfinity");
					}
					if (float.IsNaN(value))
					{
						return this.CreateStaticFieldReference("System", "Single", "NaN");
					}
					if (float.IsPositiveInfinity(value))
					{
						return this.CreateStaticFieldReference("System", "Single", "PositiveInfinity");
					}
					if (value == float.MaxValue)
					{
						return this.CreateStaticFieldReference("System", "Single", "MaxValue");
					}
					if (value == float.MinValue)
					{
						return this.CreateStaticFieldReference("System", "Single", "MinValue");
					}
					if (value == float.Epsilon)
					{
						return this.CreateStaticFieldReference("System", "Single", "Epsilon");
					}
				}
				return literal;
			}

			/// <summary>
			/// Same as the Single version, applied to double values and the Double fields.
			/// </summary>
			private IExpression ConvertDoubleSpecialValue(ILiteralExpression literal)
			{
				if ((literal.Value is double))
				{
					double value;

					value = (double) literal.Value;
					if (double.IsNegativeInfinity(value))
					{
						return this.CreateStaticFieldReference("System", "Double", "NegativeInfinity");
					}
					if (double.IsNaN(value))
					{
						return this.CreateStaticFieldReference("System", "Double", "NaN");
					}
					if (double.IsPositiveInfinity(value))
					{
						return this.CreateStaticFieldReference("System", "Double", "PositiveInfinity");
					}
					if (value == double.MaxValue)
					{
						return this.CreateStaticFieldReference("System", "Double", "MaxValue");
					}
					if (value == double.MinValue)
					{
						return this.CreateStaticFieldReference("System", "Double", "MinValue");
					}
					if (value == double.Epsilon)
					{
						return this.CreateStaticFieldReference("System", "Double", "Epsilon");
					}
				}
				return literal;
			}

			/// <summary>
			/// An int is reinterpreted bit for bit as a uint, so -1 becomes 4294967295. That value
			/// then matches uint.MaxValue and is emitted as UInt32.MaxValue.
			/// </summary>
			private IExpression ConvertToUInt32(ILiteralExpression literal)
			{
				if ((literal.Value is int))
				{
					literal.Value = (uint) ((int) literal.Value);
				}
				if ((literal.Value is uint))
				{
					uint value;

					value = (uint) literal.Value;
					if (value == uint.MaxValue)
					{
						return this.CreateStaticFieldReference("System", "UInt32", "MaxValue");
					}
				}
				return literal;
			}

			/// <summary>
			/// Only negative int and long values are converted, because non-negative ones already
			/// read correctly. -1 sign-extends to 18446744073709551615, which is emitted as
			/// UInt64.MaxValue, while -2 becomes 18446744073709551614. A positive int such as 5
			/// stays an int literal.
			/// </summary>
			private IExpression ConvertToUInt64(ILiteralExpression literal)
			{
				int intValue;
				long longValue;

				if ((literal.Value is int))
				{
					intValue = (int) literal.Value;
					if (intValue < 0)
					{
						literal.Value = (ulong) intValue;
					}
				}
				if ((literal.Value is long))
				{
					longValue = (long) literal.Value;
					if (longValue < 0)
					{
						literal.Value = (ulong) longValue;
					}
				}
				if ((literal.Value is ulong))
				{
					ulong value;

					value = (ulong) literal.Value;
					if (value == ulong.MaxValue)
					{
						return this.CreateStaticFieldReference("System", "UInt64", "MaxValue");
					}
				}
				return literal;
			}

			private IExpression ConvertToIntPtr(ILiteralExpression literal)
			{
				// Only an int 0 becomes IntPtr.Zero; any other value is left as it is.
				if ((literal.Value is int) && ((int) literal.Value == 0))
				{
					return this.CreateStaticFieldReference("System", "IntPtr", "Zero");
				}
				return literal;
			}

			/// <summary>
			/// Small integral values become chars; for example, 65 becomes 'A'. Values of 32768 or
			/// more, such as 40000, keep their numeric form.
			/// </summary>
			private IExpression ConvertToChar(ILiteralExpression literal)
			{
				if (((literal.Value is int) || (literal.Value is short) || (literal.Value is sbyte) || (literal.Value is byte)))
				{
					int value;

					value = Convert.ToInt32(literal.Value);
					if (value < 32768)
					{
						literal.Value = (char) value;
					}
				}
				return literal;
			}

			/// <summary>
			/// Turns a literal aimed at a named enum type into a member reference, a flag
			/// combination or a cast. If the type cannot be resolved, the result is a plain cast
			/// such as (E)5.
			/// </summary>
			private IExpression ConvertToNamedType(ILiteralExpression literal, ITypeReference type)
			{
				ITypeDeclaration typeDeclaration;
				IExpression expression;

				typeDeclaration = type.Resolve();
				if (typeDeclaration != null)
				{
					// A byte[] value is decoded by reading one value of the enum's backing type
					// from the bytes. If that read yields nothing, the byte[] literal is kept.
					if ((((literal.Value != null) && (literal.Value is byte[]))))
					{
						byte[] data;
						IType backingType;
						ILiteralExpression readLiteral;

						data = (byte[]) literal.Value;
						backingType = GetEnumBackingType(typeDeclaration);
						if ((backingType != null))
						{
							using (BinaryReader reader = new BinaryReader(new MemoryStream(data)))
							{
								readLiteral = TranslateHelper.ReadLiteralOfType(reader, backingType);
								if ((readLiteral != null))
								{
									literal = readLiteral;
								}
							}
						}
					}
					// For a flags enum, the result of CreateFlagsExpression is returned as it is.
					// That is the bare literal when no combination matches, so the cast fallback
					// below is reached only for non-flags enums or when the single-member and flag
					// searches both fail.
					if (IsFlagsEnum(typeDeclaration))
					{
						return CreateFlagsExpression(literal, typeDeclaration);
					}
					else
					{
						expression = CreateEnumFieldReference(literal, typeDeclaration);
						if ((expression != literal))
						{
							return expression;
						}
						expression = CreateFlagsExpression(literal, typeDeclaration);
						if ((expression != literal))
						{
							return expression;
						}
					}
				}
				return TranslateHelper.CreateCastExp(type, literal);
			}

			/// <summary>
			/// First looks for a member equal to the value. Failing that, for an integral value it
			/// looks for a member equal to the bitwise complement. For example, with a member X =
			/// 1, the value -2 gives ~(-2) = 1, so the result is ~X. If neither is found, the
			/// literal itself is returned, which callers detect by reference comparison.
			/// </summary>
			private static IExpression CreateEnumFieldReference(ILiteralExpression literal, ITypeDeclaration declaringType)
			{
				IFieldDeclaration field;

				field = LiteralExpressionOptimizer.FindEnumFieldByValue(declaringType, literal.Value);
				if (field != null)
				{
					return LiteralExpressionOptimizer.CreateFieldReference(declaringType, field, literal.IlOffset);
				}
				if (LiteralExpressionOptimizer.IsIntegerValue(literal.Value))
				{
					long invertedValue;
					IUnaryExpression notExpression;

					invertedValue = ~LiteralExpressionOptimizer.ToInt64Value(literal.Value);
					field = LiteralExpressionOptimizer.FindEnumFieldByValue(declaringType, invertedValue);
					if (field != null)
					{
						notExpression = new UnaryExpression();
						notExpression.Operator = UnaryOperator.BitwiseNot;
						notExpression.Expression = LiteralExpressionOptimizer.CreateFieldReference(declaringType, field, literal.IlOffset);
						// The created ~ node is marked -2 while the field inside it keeps the
						// literal's offset, following the same pattern as the other built nodes.
						notExpression.IlOffset = -2;
						return notExpression;
					}
				}
				return literal;
			}

			/// <summary>
			/// Tries to express the value as an OR of members. If that fails, it tries the
			/// complement of the value wrapped in ~. For example, with A = 1 and B = 2, the value
			/// -4 complements to 3 and becomes ~(B | A).
			/// </summary>
			private static IExpression CreateFlagsExpression(ILiteralExpression literal, ITypeDeclaration declaringType)
			{
				if (LiteralExpressionOptimizer.IsIntegerValue(literal.Value))
				{
					long value;
					IExpression flags;

					value = LiteralExpressionOptimizer.ToInt64Value(literal.Value);
					flags = LiteralExpressionOptimizer.ComposeFlagsExpression(value, declaringType, literal.IlOffset);
					if (flags != null)
					{
						return flags;
					}
					value = ~value;
					flags = LiteralExpressionOptimizer.ComposeFlagsExpression(value, declaringType, literal.IlOffset);
					if (flags != null)
					{
						IUnaryExpression notExpression;

						notExpression = new UnaryExpression();
						notExpression.Operator = UnaryOperator.BitwiseNot;
						notExpression.Expression = flags;
						notExpression.IlOffset = -2;
						return notExpression;
					}
				}
				return literal;
			}

			/// <summary>
			/// Greedy decomposition. Members are visited from the largest value down, and each
			/// member whose bits are all still present is taken and its bits removed with XOR. With
			/// Read = 1, Write = 2 and All = 3, the value 3 yields All alone. The value 7 takes
			/// All, leaves 4 that no member covers, and so returns null.
			/// </summary>
			private static IExpression ComposeFlagsExpression(long value, ITypeDeclaration declaringType, int ilOffset)
			{
				ArrayList parts;

				parts = new ArrayList();
				IFieldDeclarationCollection fields;
				IFieldDeclaration[] sortedFields;

				fields = declaringType.Fields;
				sortedFields = new IFieldDeclaration[fields.Count];
				fields.CopyTo(sortedFields, 0);
				// FieldValueComparer ranks members only by Int32 initializers. Members with other
				// literal types count as 0 for this ordering.
				Array.Sort(sortedFields, OptimizerPipeline.LiteralExpressionOptimizer.FieldValueComparer.Comparer);
				for (int i = 0; i < sortedFields.Length; i++)
				{
					IFieldDeclaration field;

					field = sortedFields[i];
					if ((field.Static && field.FieldType.Equals(declaringType)))
					{
						ILiteralExpression initializer;
						long fieldValue;

						initializer = (field.Initializer as ILiteralExpression);
						if (((initializer != null) && LiteralExpressionOptimizer.IsIntegerValue(initializer.Value)))
						{
							fieldValue = LiteralExpressionOptimizer.ToInt64Value(initializer.Value);
							// A zero-valued member is taken only while nothing has been taken yet,
							// because value & 0 == 0 would otherwise always match. This lets the
							// value 0 come out as a single None-style member.
							if (((fieldValue != 0) || (parts.Count == 0)))
							{
								if ((((value & fieldValue) == fieldValue) == true))
								{
									parts.Add(LiteralExpressionOptimizer.CreateFieldReference(declaringType, field, ilOffset));
									value = (value ^ fieldValue);
								}
							}
						}
					}
				}
				// Succeeds only when every bit has been consumed by at least one member; partial
				// coverage returns null.
				if ((value == 0) && (parts.Count > 0))
				{
					IExpression result;

					// Builds a right-nested chain with the largest member first. Parts [C, B, A]
					// become C | (B | A). Inner OR nodes are marked -2 and the outermost node
					// takes the literal's offset.
					result = (IExpression) parts[parts.Count - 1];
					for (int i = (parts.Count - 2); i >= 0; i--)
					{
						IBinaryExpression orExpression;

						orExpression = new BinaryExpression();
						orExpression.Operator = BinaryOperator.BitwiseOr;
						orExpression.Left = (IExpression) parts[i];
						orExpression.Right = result;
						orExpression.IlOffset = -2;
						result = orExpression;
					}
					result.IlOffset = ilOffset;
					return result;
				}
				return null;
			}

			/// <summary>
			/// Builds a Type.Field expression where the field's type is the declaring type, which
			/// holds for each of the Single, Double, UInt32, UInt64 and IntPtr fields requested in
			/// this class.
			/// </summary>
			private IExpression CreateStaticFieldReference(string namespaceName, string typeName, string fieldName)
			{
				ITypeReference typeReference;
				IFieldReference fieldReference;
				ITypeReferenceExpression typeExpression;
				IFieldReferenceExpression fieldExpression;

				typeReference = this.GetTypeReference(namespaceName, typeName);
				fieldReference = new FieldReference();
				fieldReference.DeclaringType = typeReference;
				fieldReference.FieldType = typeReference;
				fieldReference.Name = fieldName;
				typeExpression = new TypeReferenceExpression();
				typeExpression.Type = typeReference;
				fieldExpression = new FieldReferenceExpression();
				fieldExpression.Field = fieldReference;
				fieldExpression.Target = typeExpression;
				fieldExpression.IlOffset = -2;
				return fieldExpression;
			}

			/// <summary>
			/// Unwraps a single reference level; any other type is returned unchanged.
			/// </summary>
			private static IType DereferenceType(IType type)
			{
				IReferenceType referenceType;

				referenceType = (type as IReferenceType);
				if ((referenceType != null))
				{
					return referenceType.ElementType;
				}
				return type;
			}

			/// <summary>
			/// Recognised by the declaring type of each attribute's constructor, comparing its
			/// namespace and name.
			/// </summary>
			private static bool IsFlagsEnum(ITypeDeclaration typeDeclaration)
			{
				ITypeReference attributeType;

				foreach (ICustomAttribute attribute in typeDeclaration.Attributes)
				{
					attributeType = (attribute.Constructor.DeclaringType as ITypeReference);
					if (((attributeType.Name == "FlagsAttribute") && (attributeType.Namespace == "System")))
					{
						return true;
					}
				}
				return false;
			}

			/// <summary>
			/// Returns the first static field whose type is the enum itself and whose literal
			/// initializer prints the same as the value. Comparing the ToString output lets an int
			/// 3 match a member stored as byte 3.
			/// </summary>
			private static IFieldDeclaration FindEnumFieldByValue(ITypeDeclaration typeDeclaration, object value)
			{
				for (int i = 0; (i < typeDeclaration.Fields.Count); i++)
				{
					IFieldDeclaration field;

					field = typeDeclaration.Fields[i];
					if ((field.Static && field.FieldType.Equals(typeDeclaration)))
					{
						ILiteralExpression initializer;

						initializer = (field.Initializer as ILiteralExpression);
						if (((initializer != null) && (initializer.Value != null) && (value.ToString() == initializer.Value.ToString())))
						{
							return field;
						}
					}
				}
				return null;
			}

			private static bool IsIntegerValue(object value)
			{
				// Only the eight integral CLR types count. Char and bool do not, so they are never
				// decomposed into flags.
				return ((((value is byte) || (value is sbyte)) || (value is short)) || (value is ushort)) || (value is int) || (value is uint) || (value is long) || (value is ulong);
			}

			/// <summary>
			/// Widens any integral value to long. A ulong above long.MaxValue wraps, so
			/// ulong.MaxValue becomes -1. Any non-integral value gives 0.
			/// </summary>
			private static long ToInt64Value(object value)
			{
				if ((value is byte))
				{
					return (byte) value;
				}
				if ((value is sbyte))
				{
					return (sbyte) value;
				}
				if ((value is short))
				{
					return (short) value;
				}
				if ((value is ushort))
				{
					return (ushort) value;
				}
				if ((value is int))
				{
					return (int) value;
				}
				if ((value is uint))
				{
					return (uint) value;
				}
				if ((value is long))
				{
					return (long) value;
				}
				if ((value is ulong))
				{
					return (long) (ulong) value;
				}
				return 0;
			}

			/// <summary>
			/// Finds the enum's underlying type through its first special-name field that is not of
			/// the enum's own type. Returns null for non-references, unresolvable types and
			/// non-enums.
			/// </summary>
			private static IType GetEnumBackingType(IType type)
			{
				ITypeReference typeReference;
				ITypeDeclaration typeDeclaration;
				IFieldDeclarationCollection fields;

				typeReference = (type as ITypeReference);
				if ((typeReference != null))
				{
					typeDeclaration = typeReference.Resolve();
					if (((typeDeclaration != null) && TranslateHelper.IsEnumType(typeDeclaration)))
					{
						fields = typeDeclaration.Fields;
						for (int i = 0; (i < fields.Count); i++)
						{
							if (((fields[i].SpecialName == true) && (fields[i].FieldType.Equals(typeDeclaration) == false)))
							{
								return fields[i].FieldType;
							}
						}
					}
				}
				return null;
			}

			/// <summary>
			/// The type prefix is marked -2 and the field access itself takes the given offset.
			/// </summary>
			private static IFieldReferenceExpression CreateFieldReference(ITypeDeclaration declaringType, IFieldDeclaration field, int ilOffset)
			{
				ITypeReferenceExpression typeExpression;
				IFieldReferenceExpression fieldExpression;

				typeExpression = new TypeReferenceExpression();
				typeExpression.Type = declaringType;
				typeExpression.IlOffset = -2;
				fieldExpression = new FieldReferenceExpression();
				fieldExpression.Field = field;
				fieldExpression.Target = typeExpression;
				fieldExpression.IlOffset = ilOffset;
				return fieldExpression;
			}

			/// <summary>
			/// Walks down a chain of BooleanOr nodes and rewrites each leaf against the given type,
			/// so a || b || c is rewritten as three separate leaves.
			/// </summary>
			private IExpression ApplyCastToOrOperands(IExpression expression, IType type)
			{
				IBinaryExpression binaryExpression;

				binaryExpression = (expression as IBinaryExpression);
				if ((binaryExpression != null) && binaryExpression.Operator == BinaryOperator.BooleanOr)
				{
					binaryExpression.Left = this.ApplyCastToOrOperands(binaryExpression.Left, type);
					binaryExpression.Right = this.ApplyCastToOrOperands(binaryExpression.Right, type);
					return binaryExpression;
				}
				return this.RewriteExpressionAs(expression, type);
			}

			/// <summary>
			/// Falls back to arrayElementDeclaration when no type declaration is currently being
			/// visited, so system type references can still be created.
			/// </summary>
			protected ITypeReference GetTypeReference(string namespaceName, string name)
			{
				ITypeDeclaration typeDeclaration;

				typeDeclaration = this.GetCurrentTypeDeclaration();
				if ((typeDeclaration == null))
				{
					typeDeclaration = arrayElementDeclaration;
				}
				return TranslateHelper.CreateSystemTypeReference(typeDeclaration, namespaceName, name);
			}

			/// <summary>
			/// The expected type that VisitLiteralExpression uses to reinterpret literals.
			/// </summary>
			private IType TargetType
			{
				get
				{
					return expectedType;
				}
			}

			/// <summary>
			/// Orders enum members by descending Int32 initializer value; for example, values 4, 1
			/// and 2 sort as 4, 2, 1. Only int initializers are read and every other member ranks
			/// as 0.
			/// </summary>
			private class FieldValueComparer : IComparer
			{
				#region IComparer Members

				public int Compare(object x, object y)
				{
					return FieldValueComparer.GetLiteralIntValue(y).CompareTo(FieldValueComparer.GetLiteralIntValue(x));
				}
				#endregion

				private static int GetLiteralIntValue(object value)
				{
					IFieldDeclaration field;

					field = (IFieldDeclaration) value;
					if ((field.Initializer != null))
					{
						ILiteralExpression initializer;

						initializer = (field.Initializer as ILiteralExpression);
						if ((initializer != null) && (initializer.Value != null) && (initializer.Value is int))
						{
							return (int) initializer.Value;
						}
					}
					return 0;
				}

				public static IComparer Comparer
				{
					get
					{
						return defaultComparer;
					}
				}

				/// <summary>
				/// One shared stateless instance used by every sort.
				/// </summary>
				private static readonly IComparer defaultComparer = new OptimizerPipeline.LiteralExpressionOptimizer.FieldValueComparer();
			}
		}

		private class ObjectCreateExpressionOptimizer : OptimizerPipeline.CodeRewriterBase
		{
			/// <summary>
			/// Folds new decimal(...) calls whose arguments are all literals into a single decimal
			/// literal. The five-argument form takes the low, mid and high bits, a sign and a
			/// scale; for example, (15, 0, 0, false, 1) becomes 1.5m. The one-argument form accepts
			/// int, uint, long, ulong, float or double. Any other shape is visited normally.
			/// </summary>
			public override IExpression VisitObjectCreateExpression(IObjectCreateExpression expression)
			{
				if ((TranslateHelper.IsType(expression.Type, "System", "Decimal") && (expression.Initializer == null)))
				{
					if ((expression.Arguments.Count == 5))
					{
						ILiteralExpression lowLiteral;
						ILiteralExpression midLiteral;
						ILiteralExpression highLiteral;
						ILiteralExpression signLiteral;
						ILiteralExpression scaleLiteral;

						lowLiteral = (expression.Arguments[0] as ILiteralExpression);
						midLiteral = (expression.Arguments[1] as ILiteralExpression);
						highLiteral = (expression.Arguments[2] as ILiteralExpression);
						signLiteral = (expression.Arguments[3] as ILiteralExpression);
						scaleLiteral = (expression.Arguments[4] as ILiteralExpression);
						if ((lowLiteral != null) && (midLiteral != null) && (highLiteral != null) && (signLiteral != null) && (scaleLiteral != null) && (lowLiteral.Value is int) && (midLiteral.Value is int) && (highLiteral.Value is int) && (scaleLiteral.Value is int))
						{
							int low;
							int mid;
							int high;
							byte scale;
							bool isNegative;

							low = (int) lowLiteral.Value;
							mid = (int) midLiteral.Value;
							high = (int) highLiteral.Value;
							scale = (byte) ((int) scaleLiteral.Value);
							isNegative = false;
							// The sign may appear as a bool or as an int, where any non-zero int
							// means negative.
							if ((signLiteral.Value is bool))
							{
								isNegative = (bool) signLiteral.Value;
							}
							if (((signLiteral.Value is int) && signLiteral.Value.Equals(0) == false))
							{
								isNegative = true;
							}
							return TranslateHelper.CreateLitExp(new decimal(low, mid, high, isNegative, scale));
						}
					}
					if ((expression.Arguments.Count == 1))
					{
						ILiteralExpression argument;

						argument = (expression.Arguments[0] as ILiteralExpression);
						if ((argument != null) && (argument.Value != null))
						{
							if ((argument.Value is int))
							{
								return TranslateHelper.CreateLitExp(new decimal((int) argument.Value), expression.StartIlOffset);
							}
							if ((argument.Value is uint))
							{
								return TranslateHelper.CreateLitExp(new decimal((uint) argument.Value), expression.StartIlOffset);
							}
							if ((argument.Value is long))
							{
								return TranslateHelper.CreateLitExp(new decimal((long) argument.Value), expression.StartIlOffset);
							}
							if ((argument.Value is ulong))
							{
								return TranslateHelper.CreateLitExp(new decimal((ulong) argument.Value), expression.StartIlOffset);
							}
							if ((argument.Value is float))
							{
								return TranslateHelper.CreateLitExp(new decimal((float) argument.Value), expression.StartIlOffset);
							}
							if ((argument.Value is double))
							{
								return TranslateHelper.CreateLitExp(new decimal((double) argument.Value), expression.StartIlOffset);
							}
						}
					}
				}
				return base.VisitObjectCreateExpression(expression);
			}
		}

		private class AddressOfExpressionOptimizer : OptimizerPipeline.CodeRewriterBase
		{
			/// <summary>
			/// An assignment to a pointer from &amp;arr[0] becomes an assignment from arr, so p =
			/// &amp;a[0] reads as p = a.
			/// </summary>
			public override IExpression VisitAssignExpression(IAssignExpression expression)
			{
				if ((TranslateHelper.GetExpressionType(expression.Target, this.GetContainingType()) is IPointerType))
				{
					IAddressOfExpression addressOf;

					addressOf = (expression.Expression as IAddressOfExpression);
					if ((addressOf != null))
					{
						IArrayIndexerExpression indexer;

						indexer = (addressOf.Expression as IArrayIndexerExpression);
						if (((indexer != null) && (indexer.Indices.Count == 1)))
						{
							ILiteralExpression index;

							index = (indexer.Indices[0] as ILiteralExpression);
							if (((index != null) && (index.Value is int) && index.Value.Equals(0)))
							{
								expression.Expression = indexer.Target;
							}
						}
					}
				}
				return base.VisitAssignExpression(expression);
			}

			public override IExpression VisitFieldReferenceExpression(IFieldReferenceExpression expression)
			{
				expression.Target = this.StripAddressOfTarget(expression.Target);
				return base.VisitFieldReferenceExpression(expression);
			}

			public override IExpression VisitMethodReferenceExpression(IMethodReferenceExpression expression)
			{
				expression.Target = this.StripAddressOfTarget(expression.Target);
				return base.VisitMethodReferenceExpression(expression);
			}

			public override IExpression VisitEventReferenceExpression(IEventReferenceExpression expression)
			{
				expression.Target = this.StripAddressOfTarget(expression.Target);
				return base.VisitEventReferenceExpression(expression);
			}

			public override IExpression VisitPropertyReferenceExpression(IPropertyReferenceExpression expression)
			{
				expression.Target = this.StripAddressOfTarget(expression.Target);
				return base.VisitPropertyReferenceExpression(expression);
			}

			/// <summary>
			/// Removes an address-of wrapper from a member target, so (&amp;x).Field becomes
			/// x.Field. The inner expression takes the wrapper's offset so that its position is
			/// kept. The offset is copied only when both nodes are concrete Expression instances.
			/// </summary>
			private IExpression StripAddressOfTarget(IExpression target)
			{
				IAddressOfExpression addressOf;

				addressOf = (target as IAddressOfExpression);
				if ((addressOf != null))
				{
					IExpression inner;
					Expression innerExpression;
					Expression outerExpression;

					inner = addressOf.Expression;
					innerExpression = (inner as Expression);
					outerExpression = (addressOf as Expression);
					if (((innerExpression != null) && (outerExpression != null)))
					{
						innerExpression.IlOffset = outerExpression.IlOffset;
					}
					return inner;
				}
				return target;
			}
		}

		private partial class AddressDereferenceExpressionOptimizer : OptimizerPipeline.CodeRewriterBase
		{
			/// <summary>
			/// A member access through pointer arithmetic, (p + n).Field, becomes p[n].Field. This
			/// applies only to Add when the left operand has a pointer type, and the new indexer is
			/// marked -2.
			/// </summary>
			public override IExpression VisitFieldReferenceExpression(IFieldReferenceExpression expression)
			{
				IBinaryExpression binaryExpression;

				binaryExpression = (expression.Target as IBinaryExpression);
				if ((binaryExpression != null) && (binaryExpression.Operator == (BinaryOperator.Add)) && (TranslateHelper.GetExpressionType(binaryExpression.Left, this.GetContainingType()) is IPointerType))
				{
					IArrayIndexerExpression indexer;

					indexer = new ArrayIndexerExpression();
					indexer.Target = binaryExpression.Left;
					indexer.Indices.Add(binaryExpression.Right);
					indexer.IlOffset = -2;
					expression.Target = indexer;
				}
				return base.VisitFieldReferenceExpression(expression);
			}
		}
	}
}
