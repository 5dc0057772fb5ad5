/*
 * Recognizes short, fixed runs of IL instructions and rebuilds them as higher-level expressions
 * and statements: casts around Activator.CreateInstance, post/pre increments and decrements,
 * conditional and null-coalescing expressions, null-check returns, and property and field
 * assignments. It also provides small builders for argument, variable, array, sizeof,
 * typed-reference and stackalloc nodes. Each pattern method saves _Insts.Offset, reads ahead with
 * MoveNext and checks each opcode and operand in turn. When the match succeeds, it builds a node
 * from values taken off the shared expression stack through PopExpression and PeekExpression. On a
 * mismatch, most paths restore the saved offset and return null or false so the caller can try
 * another pattern. A few partial matches throw NotSupportedException or InvalidOperationException
 * instead. Operands of different instructions are checked against each other with Equals, for
 * example a branch target against a later instruction's offset.
 */
using System;
using System.Collections.Generic;
using Reflector.CodeModel;
using Reflector.CodeModel.Memory;
using Reflector.Cloning;

namespace Reflector.Translation {
	internal sealed partial class Translater {
		/// <summary>
		/// Tries two instruction shapes that both end in an unbox and an ldobj of one type, and
		/// returns a cast of the popped expression to that type. The cast's IlOffset is the
		/// brtrue.s offset. The first shape is brtrue.s, pop, ldtoken T, a call to
		/// Type.GetTypeFromHandle, a call to Activator.CreateInstance, then unbox T and ldobj T.
		/// </summary>
		private IExpression TranslateActivatorCreateCast() {
			int index = this._Insts.Offset;

			IInstruction branch = this._Insts.MoveNext();
			if (branch.Code == Code.Brtrue_S && this._Insts.MoveNext().Code == Code.Pop) {
				IInstruction token = this._Insts.MoveNext();
				if (token.Code == Code.Ldtoken) {
					IInstruction typeCall = this._Insts.MoveNext();
					if (typeCall.Code == Code.Call) {
						IMethodReference typeMethod = (IMethodReference)typeCall.Value;
						if (TranslateHelper.IsType(typeMethod.DeclaringType, "System", "Type") && typeMethod.Name == "GetTypeFromHandle") {
							IInstruction createCall = this._Insts.MoveNext();
							if (createCall.Code == Code.Call) {
								IMethodReference createMethod = (IMethodReference)createCall.Value;
								if (TranslateHelper.IsType(createMethod.DeclaringType, "System", "Activator") && createMethod.Name == "CreateInstance") {
									IInstruction unbox = this._Insts.MoveNext();
									// The unbox must sit exactly at the brtrue.s target and carry
									// the ldtoken operand, so the path with a non-null value and
									// the path that creates an instance meet at the same unbox.
									if (unbox.Code == Code.Unbox && unbox.Offset.Equals(branch.Value) && unbox.Value.Equals(token.Value)) {
										IInstruction load = this._Insts.MoveNext();
										if (load.Code == Code.Ldobj && load.Value.Equals(token.Value)) {
											ICastExpression cast = new CastExpression();
											cast.TargetType = (IType)token.Value;
											cast.Expression = PopExpression();
											cast.IlOffset = branch.Offset;
											return cast;
										}
									}
								}
							}
						}
					}
				}
			}
			// Rewind, so the second shape is matched from the same starting instruction.
			this._Insts.Offset = index;

			// The second shape is brtrue.s, pop, any ldloc form, br.s, then unbox and ldobj of the
			// same type. The br.s target must equal the offset that Current() reports after the
			// ldobj has been read.
			IInstruction secondBranch = this._Insts.MoveNext();
			if (secondBranch.Code == Code.Brtrue_S && this._Insts.MoveNext().Code == Code.Pop) {
				int loadCode = this._Insts.MoveNext().Code;
				if (loadCode == Code.Ldloc_0 || loadCode == Code.Ldloc_1 || loadCode == Code.Ldloc_2 || loadCode == Code.Ldloc_3 || loadCode == Code.Ldloc_S || loadCode == Code.Ldloc) {
					IInstruction jump = this._Insts.MoveNext();
					if (jump.Code == Code.Br_S) {
						IInstruction unbox = this._Insts.MoveNext();
						if (unbox.Offset.Equals(secondBranch.Value) && unbox.Code == Code.Unbox && unbox.Offset.Equals(branch.Value)) {
							IInstruction load = this._Insts.MoveNext();
							if (load.Code == Code.Ldobj && load.Value.Equals(unbox.Value) && this._Insts.Current().Offset.Equals(jump.Value)) {
								ICastExpression cast = new CastExpression();
								cast.TargetType = (IType)unbox.Value;
								cast.Expression = PopExpression();
								cast.IlOffset = secondBranch.Offset;
								return cast;
							}
						}
					}
				}
			}
			this._Insts.Offset = index;
			return null;
		}
		/// <summary>
		/// Tries three shapes in order and returns a post-increment or post-decrement expression,
		/// or null with the cursor restored. The first shape is ldc.i4.1, add or sub, then any
		/// store instruction, applied to the popped expression.
		/// </summary>
		private IExpression TranslatePostIncrement(int offset) {
			int index = this._Insts.Offset;

			if (this._Insts.MoveNext().Code == Code.Ldc_I4_1) {
				IInstruction storeInstruction = this._Insts.MoveNext();
				if (storeInstruction.Code == Code.Add || storeInstruction.Code == Code.Sub) {
					if (IsStoreInstruction(this._Insts.MoveNext()))
					{
						return CreatePostIncrement(storeInstruction, PopExpression());
					}
				}
			}
			// The second shape starts with an instruction that parses as an assignment statement,
			// followed by ldc.i4.1, add or sub, a store instruction and a local load. The value
			// that GetValueExp reads for the store must match the assignment's right side, either
			// directly or through UnwrapCommonPointerExpression. The local load must match the
			// assignment's target.
			this._Insts.Offset = index;

			IExpressionStatement expStatement = ParseExpStatement(this._Insts.MoveNext()) as IExpressionStatement;
			if (expStatement != null) {
				IAssignExpression assignExp = expStatement.Expression as IAssignExpression;
				if (assignExp != null) {
					if (this._Insts.MoveNext().Code == Code.Ldc_I4_1) {
						IInstruction addSub = this._Insts.MoveNext();
						if (addSub.Code == Code.Add || addSub.Code == Code.Sub) {
							IInstruction popInst = this._Insts.MoveNext();
							IInstruction valueInst = this._Insts.MoveNext();
							if (GetLoadLocalIndex(valueInst) != -1) {
								// GetValueExp returns null for any opcode that is not a store, so
								// this check also confirms that popInst is a store.
								IExpression valueExp = GetValueExp(popInst);
								if (valueExp != null) {
									valueExp = UnwrapCommonPointerExpression(valueExp, assignExp.Expression);
									if (valueExp == null) {
										// After this much of the shape has matched, a mismatch is
										// treated as an error rather than a reason to fall back to
										// the next shape.
										throw new NotSupportedException("Unknown error during post increment/decrement translation.");
									}
									if (!CreateVarRefAssignExp(valueInst).Equals(assignExp.Target)) {
										throw new NotSupportedException("Unknown error during post increment/decrement translation.");
									}
									return CreatePostIncrement(addSub, valueExp);
								}
							}
						}
					}
					// The tail of the shape did not match, so the assignment's value is pushed
					// onto the expression stack before the cursor is rewound.
					PushExpression(assignExp.Expression);
				}
			}
			this._Insts.Offset = index;

			// The third shape is ldobj T, dup, an instruction GetInstValue maps to a local,
			// ldc.i4.1, add or sub, stobj T, then a reload of that same local. The result is
			// produced only when that local can be inlined and the popped expression is an array
			// element, with any address-of removed first.
			IInstruction inst = this._Insts.MoveNext();
			if (inst.Code == Code.Ldobj && inst.Value != null && this._Insts.MoveNext().Code == Code.Dup) {
				int localIndex = GetInstValue(this._Insts.MoveNext());
				if (localIndex != -1 && this._Insts.MoveNext().Code == Code.Ldc_I4_1) {
					IInstruction instType = this._Insts.MoveNext();
					if (instType.Code == Code.Add || instType.Code == Code.Sub) {
						IInstruction instStoreLocal = this._Insts.MoveNext();
						if (instStoreLocal.Code == Code.Stobj && instStoreLocal.Value.Equals(inst.Value)) {
							if (localIndex == GetLoadLocalIndex(this._Insts.MoveNext())) {
								if (CanTreatLocalAsInline(localIndex)) {
									IExpression temp = PopExpression();
									IAddressOfExpression address = temp as IAddressOfExpression;
									if (address != null) {
										temp = address.Expression;
									}
									if (temp is IArrayIndexerExpression) {
										return CreatePostIncrement(instType, temp);
									}
									// The expression is pushed back in its original form,
									// address-of included, so the stack is as it was before the
									// pop when the cursor rewinds.
									PushExpression(address != null ? (IExpression)address : temp);
								}
							}
						}
					}
				}
			}
			this._Insts.Offset = index;

			return null;
		}
		/// <summary>
		/// Maps add to PostIncrement and sub to PostDecrement; any other opcode throws, so callers
		/// pass the add or sub instruction itself. The result takes its IlOffset from that
		/// instruction. TranslateIncrementStatement uses it as well.
		/// </summary>
		private IExpression CreatePostIncrement(IInstruction inst, IExpression exp) {
			IUnaryExpression result = new UnaryExpression();
			switch (inst.Code) {
				case Code.Add:
					result.Operator = UnaryOperator.PostIncrement;
					break;
				case Code.Sub:
					result.Operator = UnaryOperator.PostDecrement;
					break;
				default:
					throw new NotSupportedException("Unknown operator during post/pre increment translation.");
			}
			result.Expression = exp;
			result.IlOffset = inst.Offset;
			return result;
		}
		/// <summary>
		/// Matches ldind.u4, ldc.i4.1, add or sub, dup, a store to a local, stind.i4, a reload of
		/// the same inlinable local, then conv.u. Returns PreIncrement or PreDecrement of the
		/// popped expression, or null with the cursor restored.
		/// </summary>
		private IExpression TranslatePreIncrement() {
			int index = this._Insts.Offset;

			if (this._Insts.MoveNext().Code == Code.Ldind_U4 && this._Insts.MoveNext().Code == Code.Ldc_I4_1) {
				IInstruction inst = this._Insts.MoveNext();
				if (inst.Code == Code.Add || inst.Code == Code.Sub) {
					IInstruction load = this._Insts.MoveNext();
					if (load.Code == Code.Dup) {

						int localIndex = GetInstValue(this._Insts.MoveNext());
						if (localIndex != -1) {
							IInstruction store = this._Insts.MoveNext();
							if (store.Code == Code.Stind_I4) {
								if (localIndex == GetLoadLocalIndex(this._Insts.MoveNext())) {
									if (CanTreatLocalAsInline(localIndex) && this._Insts.MoveNext().Code == Code.Conv_U) {
										IUnaryExpression exp = new UnaryExpression();
										exp.Expression = PopExpression();
										exp.IlOffset = -2;
										switch (inst.Code) {
											case Code.Add:
												exp.Operator = UnaryOperator.PreIncrement;
												return exp;
											case Code.Sub:
												exp.Operator = UnaryOperator.PreDecrement;
												return exp;
											default:
												return exp;
										}
									}
								}
							}
						}
					}
				}
			}

			this._Insts.Offset = index;
			return null;
		}
		/// <summary>
		/// Produces a statement rather than an expression, for the case where the updated value is
		/// not used afterward. The first shape is ldind.i4, ldc.i4.1, add or sub, stind.i4, which
		/// gives x++ or x-- on the popped expression.
		/// </summary>
		private IStatement TranslateIncrementStatement() {
			int index = this._Insts.Offset;

			IInstruction inst = null;
			if (this._Insts.MoveNext().Code == Code.Ldind_I4) {
				if (this._Insts.MoveNext().Code == Code.Ldc_I4_1) {
					inst = this._Insts.MoveNext();
					if (inst.Code == Code.Add || inst.Code == Code.Sub) {
						if (this._Insts.MoveNext().Code == Code.Stind_I4) {
							return TranslateHelper.CreateExpStatement(CreatePostIncrement(inst, PopExpression()));
						}
					}
				}
			}

			this._Insts.Offset = index;

			// The second shape is ldobj T, ldc.i4.1, add or sub, stobj T, and yields the same
			// post-increment statement. The else branch below covers the third shape, which starts
			// with the same ldobj T.
			IInstruction load = this._Insts.MoveNext();
			if (load.Code == Code.Ldobj && load.Value != null) {
				IInstruction ldInst = this._Insts.MoveNext();
				if (ldInst.Code == Code.Ldc_I4_1) {
					inst = this._Insts.MoveNext();
					if (inst.Code == Code.Add || inst.Code == Code.Sub) {
						IInstruction storeInst = this._Insts.MoveNext();
						if (storeInst.Code == Code.Stobj && load.Value.Equals(storeInst.Value)) {
							return TranslateHelper.CreateExpStatement(CreatePostIncrement(inst, PopExpression()));
						}
					}
				} else {
					// The third shape is ldobj T, then a local or argument load instead of the
					// constant 1, add or sub, stobj T. It becomes an element update only when the
					// top of the stack is an array indexer. For example, with n in an argument it
					// gives a[i] = a[i] + n, where the right operand comes from
					// LoadArgumentExpression.
					int localIndex = GetLoadLocalIndex(ldInst);
					int argIndex = GetLoadArgIndex(ldInst);
					if (localIndex != -1 || argIndex != -1) {
						inst = this._Insts.MoveNext();
						if (inst.Code == Code.Add || inst.Code == Code.Sub) {
							IInstruction store = this._Insts.MoveNext();
							if (store.Code == Code.Stobj && load.Value.Equals(store.Value)) {
								if (PeekExpression() is IArrayIndexerExpression) {
									IArrayIndexerExpression indexExp = (IArrayIndexerExpression)PopExpression();
									IBinaryExpression binExp = new BinaryExpression();
									binExp.IlOffset = indexExp.IlOffset;
									binExp.Left = indexExp;
									if (argIndex != -1) {
										binExp.Right = LoadArgumentExpression(ldInst);
									} else if (localIndex != -1) {
										binExp.Right = CreateVarRefAssignExp(ldInst);
									}
									switch (inst.Code) {
										case Code.Add:
											binExp.Operator = BinaryOperator.Add;
											break;
										case Code.Sub:
											binExp.Operator = BinaryOperator.Subtract;
											break;
									}
									IAssignExpression assignExp = new AssignExpression();
									assignExp.Expression = binExp;
									assignExp.IlOffset = binExp.IlOffset;
									// The target is a copy made by MemoryModelCloner, so the
									// assignment's target and the binary expression's left operand
									// are separate node objects.
									assignExp.Target = new MemoryModelCloner().VisitArrayIndexerExpression(indexExp);
									assignExp.IlOffset = -2;
									return TranslateHelper.CreateExpStatement(assignExp);
								}
							}
						}
					}
				}
			}

			this._Insts.Offset = index;
			return null;
		}
		/// <summary>
		/// If both inputs dereference a cast to some pointer type, and the inner expressions are
		/// equal, returns that shared inner expression. Only pointer-ness is checked, so *(int*)p
		/// and *(long*)p both give p. Otherwise returns the first input when the two are equal, and
		/// null when they differ.
		/// </summary>
		private IExpression UnwrapCommonPointerExpression(IExpression firstValueExp, IExpression secondValueExp) {
			// Can return null.

			IAddressDereferenceExpression firstAddressDereference = firstValueExp as IAddressDereferenceExpression;
			IAddressDereferenceExpression secondAddressDereference = secondValueExp as IAddressDereferenceExpression;
			if (firstAddressDereference != null && secondAddressDereference != null) {
				ICastExpression firstCast = firstAddressDereference.Expression as ICastExpression;
				ICastExpression secondCast = secondAddressDereference.Expression as ICastExpression;
				if (firstCast != null && secondCast != null) {
					IPointerType firstPointer = firstCast.TargetType as IPointerType;
					IPointerType secondPointer = secondCast.TargetType as IPointerType;
					if (firstPointer != null && secondPointer != null && firstCast.Expression.Equals(secondCast.Expression)) {
						return firstCast.Expression;
					}
				}
			}

			if (!firstValueExp.Equals(secondValueExp)) {
				return null;
			}
			return firstValueExp;
		}
		/// <summary>
		/// Matches conv.i, dup, brfalse.s, a call to RuntimeHelpers.get_OffsetToStringData, add,
		/// then an instruction GetInstValue accepts that sits at the brfalse.s target. It builds no
		/// expression. On success the cursor is placed at that final instruction, so the matched
		/// run is consumed and that instruction is the next one read.
		/// </summary>
		private bool MatchStringDataOffset() {
			int index = this._Insts.Offset;
			IInstruction inst = this._Insts.MoveNext();
			if (inst != null && inst.Code == Code.Conv_I) {
				inst = this._Insts.MoveNext();
				if (inst != null && inst.Code == Code.Dup) {
					IInstruction instBranch = this._Insts.MoveNext();
					if (instBranch.Code == Code.Brfalse_S) {
						IInstruction instGet = this._Insts.MoveNext();
						if (instGet.Code == Code.Call && this._Insts.MoveNext().Code == Code.Add) {
							IInstruction instLoad = this._Insts.MoveNext();
							if (GetInstValue(instLoad) != -1) {
								if (instLoad.Offset.Equals(instBranch.Value)) {
									IMethodReference methodRef = (IMethodReference)instGet.Value;
									if (TranslateHelper.IsType(methodRef.DeclaringType, "System.Runtime.CompilerServices", "RuntimeHelpers") && methodRef.Name == "get_OffsetToStringData") {
										this._Insts.Offset = instLoad.Offset;
										return true;
									}
								}
							}
						}
					}
				}
			}
			this._Insts.Offset = index;
			return false;
		}
		/// <summary>
		/// Tries two shapes. The first is brtrue.s, pop, ldnull, br or br.s, where the brtrue.s
		/// target is the very next instruction. It builds value == null ? null : other, where value
		/// is a copy of the stack top, which is only peeked.
		/// </summary>
		private IExpression TranslateConditionalExpression() {
			int index = this._Insts.Offset;

			IInstruction inst = this._Insts.MoveNext();
			if (inst.Code == Code.Brtrue_S && this._Insts.MoveNext().Code == Code.Pop) {
				IInstruction instNull = this._Insts.MoveNext();
				if (instNull.Code == Code.Ldnull) {
					IInstruction instBranch = this._Insts.MoveNext();
					if (instBranch.Code == Code.Br_S || instBranch.Code == Code.Br) {
						if (this._Insts.Offset == ((int)inst.Value)) {
							int gotoInstruction = ((int)instBranch.Value);
							ILiteralExpression literal = new LiteralExpression();
							literal.Value = null;
							literal.IlOffset = instNull.Offset;

							IBinaryExpression condition = new BinaryExpression();
							condition.Operator = BinaryOperator.IdentityEquality;

							condition.Left = new MemoryModelCloner().VisitExpression(PeekExpression());
							condition.Right = literal;
							condition.IlOffset = instBranch.Offset;

							IConditionExpression conditionExp = new ConditionExpression();
							conditionExp.Condition = condition;
							conditionExp.IlOffset = condition.IlOffset;
							conditionExp.Then = new MemoryModelCloner().VisitExpression(literal);
							conditionExp.IlOffset = -2;

							// ParseStatement runs up to the br target. The conditional is built
							// only if that produces no statement, and the expression then on top
							// of the stack becomes the Else branch.
							if (ParseStatement(gotoInstruction) is null) {
								conditionExp.Else = PopExpression();
								return conditionExp;
							}
						}
					}
				}
			}

			// The second shape is ldc.i4.0, bge.s, pop, ldc.i4.0, with the bge.s target right
			// after the second constant, applied to a variable on the stack. It builds v < 0 ? 0 :
			// v: when v is at least 0 the branch keeps v, and otherwise v is dropped and 0 is
			// loaded.
			this._Insts.Offset = index;

			if (this._Insts.MoveNext().Code == Code.Ldc_I4_0) {
				IInstruction instCompare = this._Insts.MoveNext();
				if (instCompare.Code == Code.Bge_S && this._Insts.MoveNext().Code == Code.Pop &&
					this._Insts.MoveNext().Code == Code.Ldc_I4_0 && ((int)instCompare.Value) == this._Insts.Offset)
				{
					if (PeekExpression() is IVariableReferenceExpression) {
						IConditionExpression conditionExp = new ConditionExpression();
						IBinaryExpression binExp = new BinaryExpression();
						binExp.Operator = BinaryOperator.LessThan;
						binExp.Left = PopExpression();
						binExp.Right = TranslateHelper.CreateLitExp(0);
						binExp.IlOffset = -2;
						conditionExp.Condition = binExp;

						conditionExp.Then = TranslateHelper.CreateLitExp(0);
						conditionExp.Else = new MemoryModelCloner().VisitExpression(binExp.Left);
						conditionExp.IlOffset = -2;
						return conditionExp;
					}
				}
			}

			this._Insts.Offset = index;
			return null;
		}
		/// <summary>
		/// Matches brtrue.s then pop, where the code between the pop and the branch target must net
		/// push exactly one value. Parsing that region must also add exactly one entry to the
		/// expression stack, or this throws. For a ?? b, the stack goes from [a] to [a, b]; b is
		/// popped as Expression and a as Condition.
		/// </summary>
		private IExpression TranslateNullCoalescing() {
			int index = this._Insts.Offset;

			IInstruction inst = this._Insts.MoveNext();
			if (inst.Code == Code.Brtrue_S && this._Insts.MoveNext().Code == Code.Pop) {
				int instTarget = (int)inst.Value;
				int statementCount = _ExpStack.Count;

				if (GetStackDepthDelta(this._Insts.Offset, instTarget) == 1) {
					IBlockStatement block = ParseBlockStatement(this._Insts.Offset, instTarget);

					if (_ExpStack.Count != (statementCount + 1)) {
						throw new InvalidOperationException("Invalid expression stack size during null coalescing expression translation.");
					}

					// The parsed block may be empty. Otherwise it must be a single goto to the
					// instruction after the target, and that instruction must be a static
					// op_Implicit call or a castclass; any other statement throws.
					if (block.Statements.Count != 0) {
						bool result = true;
						if (block.Statements.Count == 1 && instTarget == this._Insts.Offset) {
							IGotoStatement gotoStatement = block.Statements[0] as IGotoStatement;
							if (gotoStatement != null) {
								IInstruction instCall = this._Insts.MoveNext();
								if (instCall.Code == Code.Call) {
									IMethodReference methodRef = instCall.Value as IMethodReference;
									if (methodRef != null && !methodRef.HasThis && methodRef.Name == "op_Implicit" && gotoStatement.Equals(TranslateHelper.CreateGoto(this._Insts.Offset))) {
										result = false;
									}
								} else if (instCall.Code == Code.Castclass && gotoStatement.Equals(TranslateHelper.CreateGoto(this._Insts.Offset))) {
									result = false;
									// With castclass, the fallback value is replaced by a cast to
									// the castclass type before the two pops below.
									_ExpStack.Push(CreateCast((IType)instCall.Value, PopExpression()));
								}
							}
						}

						if (result) {
							throw new InvalidOperationException("Invalid statements during null coalescing expression translation.");
						}
					}

					INullCoalescingExpression coalescingExp = new NullCoalescingExpression();
					coalescingExp.Expression = PopExpression();
					coalescingExp.Condition = PopExpression();
					coalescingExp.IlOffset = index;
					return coalescingExp;
				}
			}

			this._Insts.Offset = index;
			return null;
		}
		/// <summary>
		/// Matches brfalse (long form), ret, then pop at the brfalse target. It builds if (x !=
		/// null) { return copy; } else { }, with an empty else block. If CopyReferenceExpression
		/// yields null, the popped expression is pushed back and the cursor is restored.
		/// </summary>
		private IStatement TranslateNullCheckReturn() {
			int index = this._Insts.Offset;

			IInstruction inst = this._Insts.MoveNext();
			if (inst.Code == Code.Brfalse && this._Insts.MoveNext().Code == Code.Ret) {
				IInstruction instOffset = this._Insts.MoveNext();
				if (instOffset.Code == Code.Pop && inst.Value.Equals(instOffset.Offset)) {
					IExpression exp = PopExpression();
					IExpression temp = CopyReferenceExpression(exp);
					if (temp != null) {
						IMethodReturnStatement ret = new MethodReturnStatement();
						ret.Expression = temp;
						ret.IlOffset = temp.IlOffset;

						IConditionStatement condition = new ConditionStatement();
						condition.IlOffset = inst.Offset;
						condition.Condition = TranslateHelper.CreateBinaryExp(BinaryOperator.IdentityInequality, exp, TranslateHelper.CreateLitExp(null));
						condition.Then = new BlockStatement();
						condition.Then.Statements.Add(ret);
						condition.Else = new BlockStatement();
						return condition;
					}
					PushExpression(exp);
				}
			}
			this._Insts.Offset = index;
			return null;
		}
		/// <summary>
		/// Tries three assignment shapes in order. The first is a store to a local, a callvirt of a
		/// one-parameter method that ResolvePropertyForSetter maps to a property, any number of
		/// nops, then a reload of the same inlinable local. It builds target.Property = value,
		/// popping the value first and the target object second.
		/// </summary>
		private IExpression TranslateAssignment() {
			int index;

			index = this._Insts.Offset;
			int localInst = GetInstValue(this._Insts.MoveNext());
			if (localInst != -1) {
				IInstruction instSetItem = this._Insts.MoveNext();
				if (instSetItem.Code == Code.Callvirt) {
					IMethodReference methodRef = instSetItem.Value as IMethodReference;
					if (methodRef != null && methodRef.Parameters.Count == 1) {
						IPropertyDeclaration property = ResolvePropertyForSetter(methodRef);
						if (property != null) {
							IInstruction instLoadArg = this._Insts.MoveNext();
							while (instLoadArg.Code == Code.Nop) {
								instLoadArg = this._Insts.MoveNext();
							}
							if (localInst == GetLoadLocalIndex(instLoadArg) && CanTreatLocalAsInline(localInst)) {
								IAssignExpression assignExp = new AssignExpression();
								assignExp.Expression = PopExpression();
								assignExp.IlOffset = -2;

								IPropertyReferenceExpression propRef = new PropertyReferenceExpression();
								propRef.Property = property;
								propRef.Target = PopExpression();
								propRef.IlOffset = propRef.IlOffset;

								assignExp.Target = propRef;
								return assignExp;
							}
						}
					}
				}
			}
			this._Insts.Offset = index;

			// The second shape is a store to a local, stfld, then a reload of the same local,
			// which gives field = value.
			localInst = GetInstValue(this._Insts.MoveNext());
			if (localInst != -1) {
				IInstruction instBr = this._Insts.MoveNext();
				if (instBr.Code == Code.Stfld) {
					IInstruction target = this._Insts.MoveNext();
					// The reload must not be a label. If it were a branch target, another path
					// could reach it without the store, so the local could not be folded away.
					if (localInst == GetLoadLocalIndex(target) && !_Lables.Contains(target.Offset) && CanTreatLocalAsInline(localInst)) {
						IAssignExpression assElementign = new AssignExpression();
						assElementign.Expression = PopExpression();
						assElementign.Target = GetValueExp(instBr);
						assElementign.IlOffset = -2;
						return assElementign;
					}
				}
			}
			this._Insts.Offset = index;

			// Assignment
			IInstruction inst = this._Insts.MoveNext();
			// The third shape is a single stsfld, which becomes an assignment to the static field
			// using the popped value.
			if (inst.Code == Code.Stsfld) {
				IFieldReference fieldRef = (IFieldReference)inst.Value;
				IExpression temp = CreateStaticFieldReference(fieldRef);
				return CreateAssignExp(temp, PopExpression(), inst.Offset);
			}

			this._Insts.Offset = index;
			return null;
		}
		/// <summary>
		/// Throws when the instruction is not an argument load. TryTranslateLiftedOperatorCall gets
		/// the first chance at the argument index, and CreateRefExp is used only when it returns
		/// null.
		/// </summary>
		private IExpression LoadArgumentExpression(IInstruction inst) {
			int argIndex = GetLoadArgIndex(inst);
			if (argIndex == -1) {
				throw new NotSupportedException("Unknown load argument instruction.");
			}

			IExpression exp = TryTranslateLiftedOperatorCall(argIndex);
			if (exp != null) {
				return exp;
			}

			return CreateRefExp(argIndex, inst.Offset);
		}
		/// <summary>
		/// In an instance method IL argument 0 is this, so index 0 becomes a this reference and
		/// other indexes shift down by one. For example, ldarg.2 maps to Parameters[1], while in a
		/// static method it maps to Parameters[2]. A parameter with no name gets one from GetName
		/// and keeps it on its declaration, so later references use the same name.
		/// </summary>
		private IExpression CreateRefExp(int index, int offset) {
			if (!this._Method.Static) {
				if (index == 0) {
					ThisReferenceExpression th = new ThisReferenceExpression();
					th.IlOffset = offset;
					return th;
				}
				index--;
			}
			IParameterDeclaration param = this._Method.Parameters[index];
			if (param.Name is null || param.Name.Length == 0) {
				param.Name = GetName(param.ParameterType);
			}
			IArgumentReferenceExpression argRef = new ArgumentReferenceExpression();
			argRef.Parameter = param;
			argRef.IlOffset = offset;
			return argRef;
		}
		/// <summary>
		/// Maps each ldloc form to a varDeclars entry; ldloc.s and ldloc use their operand as the
		/// index. If _VarRefAssignExps holds a pending value for this reference, the entry is
		/// removed and var = value is returned instead, so each pending value is emitted only once.
		/// </summary>
		private IExpression CreateVarRefAssignExp(IInstruction inst) {
			IExpression exp = null;
			switch (inst.Code) {
				case Code.Ldloc_0:
					exp = CreateVarRefExp(this.varDeclars[0], inst.Offset);
					break;
				case Code.Ldloc_1:
					exp = CreateVarRefExp(this.varDeclars[1], inst.Offset);
					break;
				case Code.Ldloc_2:
					exp = CreateVarRefExp(this.varDeclars[2], inst.Offset);
					break;
				case Code.Ldloc_3:
					exp = CreateVarRefExp(this.varDeclars[3], inst.Offset);
					break;
				case Code.Ldloc_S:
					exp = CreateVarRefExp(this.varDeclars[(int)inst.Value], inst.Offset);
					break;
				case Code.Ldloc:
					exp = CreateVarRefExp(this.varDeclars[(int)inst.Value], inst.Offset);
					break;
			}
			if (_VarRefAssignExps.ContainsKey(exp)) {
				IExpression temp = (IExpression)_VarRefAssignExps[exp];
				_VarRefAssignExps.Remove(exp);
				return CreateAssignExp(exp, temp, -2);
			}
			return exp;
		}
		private IExpression CreateVarRefExp(IVariableDeclaration var, int offset) {
			IVariableReferenceExpression varRef = new VariableReferenceExpression();
			varRef.Variable = new VariableReference(var);
			varRef.IlOffset = offset;
			return varRef;
		}
		/// <summary>
		/// The identifier comes from localVariableCount, which is then incremented, so successive
		/// declarations get increasing identifiers.
		/// </summary>
		private IVariableDeclaration CreateVariableDeclaration(IType type) {
			IVariableDeclaration var = new VariableDeclaration();
			var.VariableType = type;
			var.Name = GetName(type);
			var.Identifier = (this.localVariableCount++);
			var.Symbol = false;
			return var;
		}
		/// <summary>
		/// Maps a store opcode to the expression for its destination. The stind forms pop the
		/// address and pass a type that matches the opcode's width, for example stind.i1 to SByte
		/// and stind.i to IntPtr. Stind.ref and stobj pass a null type, field stores go to
		/// TranslateFieldLoad, and other opcodes return null.
		/// </summary>
		private IExpression GetValueExp(IInstruction inst) {
			switch (inst.Code) {
				case Code.Stind_Ref:
					return GetValueExp(null, PopExpression(), inst.Offset);
				case Code.Stind_I1:
					return GetValueExp(GetTypeRef("System", "SByte"), PopExpression(), inst.Offset);
				case Code.Stind_I2:
					return GetValueExp(GetTypeRef("System", "Int16"), PopExpression(), inst.Offset);
				case Code.Stind_I4:
					return GetValueExp(GetTypeRef("System", "Int32"), PopExpression(), inst.Offset);
				case Code.Stind_I8:
					return GetValueExp(GetTypeRef("System", "Int64"), PopExpression(), inst.Offset);
				case Code.Stind_R4:
					return GetValueExp(GetTypeRef("System", "Single"), PopExpression(), inst.Offset);
				case Code.Stind_R8:
					return GetValueExp(GetTypeRef("System", "Double"), PopExpression(), inst.Offset);
				case Code.Stfld:
				case Code.Stsfld:
					return TranslateFieldLoad(inst);
				case Code.Stobj:
					return GetValueExp(null, PopExpression(), inst.Offset);
				case Code.Stind_I:
					return GetValueExp(GetTypeRef("System", "IntPtr"), PopExpression(), inst.Offset);
				default:
					return null;
			}
		}
		/// <summary>
		/// The stored value lies on top of the destination operands, so it is popped before
		/// GetValueExp pops the address.
		/// </summary>
		private IStatement CreateAssignStatement(IInstruction inst) {
			IExpression value = PopExpression();
			IExpression target = GetValueExp(inst);
			return CreateAssignStatement(target, value, -2);
		}
		/// <summary>
		/// Builds a single-dimension array whose one length is popped from the stack, with no
		/// initializer.
		/// </summary>
		private IExpression CreateArrayCreate(IType arrayType, int offset) {
			IArrayCreateExpression createArray = new ArrayCreateExpression();
			createArray.Type = arrayType;
			createArray.Dimensions.Add(PopExpression());
			createArray.Initializer = null;
			createArray.IlOffset = offset;
			return createArray;
		}
		/// <summary>
		/// The index is on top of the stack and the array is below it, so the index is popped
		/// first.
		/// </summary>
		private IExpression CreateArrayIndexer(int offset) {
			IArrayIndexerExpression arrayIndexer = new ArrayIndexerExpression();
			arrayIndexer.Indices.Add(PopExpression());
			arrayIndexer.Target = PopExpression();
			arrayIndexer.IlOffset = offset;
			return arrayIndexer;
		}
		/// <summary>
		/// Pops one index per method parameter and inserts each at the front, so the indices end up
		/// in source order. For a two-index call, j is popped first, then i is inserted before it
		/// to give [i, j]; the target is popped last.
		/// </summary>
		private IExpression CreateArrayIndexer(IMethodReference methodRef, int offset) {
			IArrayIndexerExpression arrayIndexer = new ArrayIndexerExpression();
			IParameterDeclarationCollection parameters = methodRef.Parameters;
			for (int i = 0; i < parameters.Count; i++) {
				arrayIndexer.Indices.Insert(0, PopExpression());
			}
			arrayIndexer.Target = PopExpression();
			arrayIndexer.IlOffset = offset;
			return arrayIndexer;
		}
		private IExpression CreateSizeOf(IType type, int offset) {
			ISizeOfExpression sizeOf = new SizeOfExpression();
			sizeOf.Type = type;
			sizeOf.IlOffset = offset;
			return sizeOf;
		}
		/// <summary>
		/// An address-of is removed so the typed reference wraps the variable itself rather than
		/// its address.
		/// </summary>
		private IExpression CreateTypedReference(int offset) {
			IExpression exp = PopExpression();
			IAddressOfExpression addressOfExpression = exp as IAddressOfExpression;
			if (addressOfExpression != null) {
				exp = addressOfExpression.Expression;
			}
			ITypedReferenceCreateExpression typedRef = new TypedReferenceCreateExpression();
			typedRef.Expression = exp;
			typedRef.IlOffset = offset;
			return typedRef;
		}
		private IExpression CreateValueOfTypedReference(IInstruction inst) {
			IValueOfTypedReferenceExpression valueOf = new ValueOfTypedReferenceExpression();
			valueOf.Expression = PopExpression();
			valueOf.TargetType = (IType)inst.Value;
			valueOf.IlOffset = inst.Offset;
			return valueOf;
		}
		/// <summary>
		/// The element type is always Byte; exp supplies the size.
		/// </summary>
		private IExpression CreateStackAllocate(IExpression exp, int offset) {
			IStackAllocateExpression stackAlloc = new StackAllocateExpression();
			stackAlloc.Expression = exp;
			stackAlloc.Type = this.GetTypeRef("System", "Byte");
			stackAlloc.IlOffset = offset;
			return stackAlloc;
		}
	}
}
