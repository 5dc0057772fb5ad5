/*
 * Turns a range of IL instructions into code-model statements for the method being translated.
 * ParseStatement advances the shared cursor _Insts and builds expressions on _ExpStack until one
 * instruction produces a statement, handing patterns and branches to helpers in this class.
 * GetStackDepthDelta simulates the net stack change of a range and puts the cursor back
 * afterwards, so callers can use it as a lookahead. After a dup, TranslateNextExpression tries its
 * pattern recognizers in a fixed order; a recognizer that fails rewinds the cursor to the offset
 * it saved. Temporaries made for a duplicated value or a using pattern are declared by inserting a
 * declaration at the start of the method body.
 */
using System;
using System.Collections;
using Reflector;
using Reflector.Cloning;
using Reflector.CodeModel;
using Reflector.CodeModel.Memory;

namespace Reflector.Translation
{
	internal sealed partial class Translater
	{
		/// <summary>
		/// Reads instructions until one yields a statement or the cursor reaches end. It returns
		/// null at end, at endfinally, at a nop with an empty stack, after a pop of a plain
		/// reference or literal, and at a branch to the next instruction. Instructions that only
		/// produce values either push through a helper and continue, or fall to GetExp(num) at the
		/// bottom of the loop.
		/// </summary>
		private IStatement ParseStatement(int end)
		{
			while (this._Insts.Offset < end)
			{
				// num is the offset of the instruction about to be read. Handlers use it to rewind
				// the cursor or to tag the statement they build.
				int num = this._Insts.Offset;
				IInstruction instruction = this._Insts.MoveNext();
				switch (instruction.Code)
				{
					case Code.Nop:
						// A nop while expressions are pending is skipped so the pending values are
						// kept; with an empty stack it ends the call.
						if (this._ExpStack.Count != 0)
						{
							continue;
						}
						return null;
					case Code.Break:
						return new DebugBreakStatement();
					case Code.Ldloc_0:
					case Code.Ldloc_1:
					case Code.Ldloc_2:
					case Code.Ldloc_3:
					case Code.Ldloc_S:
					case Code.Ldloc:
						// Only when MatchStringDataOffset matches is the load turned into a
						// variable-reference assignment expression; otherwise GetExp handles it
						// from num.
						if (this.MatchStringDataOffset())
						{
							this.PushExpression(this.CreateVarRefAssignExp(instruction));
							continue;
						}
						this.GetExp(num);
						continue;
					case Code.Stloc_0:
					case Code.Stloc_1:
					case Code.Stloc_2:
					case Code.Stloc_3:
					case Code.Stloc_S:
					case Code.Stloc:
						return this.ParseExpStatement(instruction);
					case Code.Starg_S:
						return this.CreateRefAssignStatement(instruction);
					// Ldc_I4_4 may open a placement-new sequence; when ParsePlacementNew returns
					// null, the break sends the instruction to GetExp(num) below.
					case Code.Ldc_I4_4:
						{
							IStatement placementNew = this.ParsePlacementNew();
							if (placementNew != null)
							{
								return placementNew;
							}
							break;
						}
					case Code.Dup:
						// The result goes straight back to the caller, so when a recognizer only
						// pushed an expression, this call still returns null and leaves that
						// expression on the stack for the next call.
						return this.TranslateNextExpression(end, num);
					case Code.Pop:
						{
							// _Insts.Current() is the instruction after the pop. A pop, then br.s
							// with values still on the stack, is rebuilt as a condition on
							// "expression || true" against a null literal, using the br.s target.
							IExpression expression = this.PopExpression();
							if (this._Insts.Current().Code == Code.Br_S && this._ExpStack.Count != 0)
							{
								this.PushExpression(TranslateHelper.CreateBinaryExp(BinaryOperator.BooleanOr, expression, TranslateHelper.CreateLitExp(true)));
								num = this._Insts.Offset;
								instruction = this._Insts.MoveNext();
								this.PushExpression(TranslateHelper.CreateLitExp(null));
								return this.ParseConditionStatement(BinaryOperator.IdentityInequality, (int)instruction.Value, num);
							}
							// Plain variable, argument and literal references are dropped with no
							// statement; any other popped expression becomes an expression
							// statement.
							if (expression is IVariableReferenceExpression || expression is IArgumentReferenceExpression || expression is ILiteralExpression)
							{
								return null;
							}
							return this.ExpressionToStatement(expression);
						}
					case Code.Jmp:
					case Code.Call:
					case Code.Callvirt:
						{
							// A call that TryCreateObjectFromStatement can turn into an object
							// expression is pushed back and reading goes on. When no statement
							// comes out, the cursor goes back to num so GetExp re-reads the call
							// as an expression.
							IStatement statement = this.TranslateCallStatement(instruction);
							if (statement != null)
							{
								IExpression expression = this.TryCreateObjectFromStatement(statement);
								if (expression == null)
								{
									return statement;
								}
								this.PushExpression(expression);
								continue;
							}
							this._Insts.Offset = num;
							this.PushExpression(this.GetExp());
							continue;
						}
					// Same fallback as Call, but without the object-expression conversion.
					case Code.Calli:
						{
							IStatement statement2 = this.TranslateCalliStatement(instruction);
							if (statement2 != null)
							{
								return statement2;
							}
							this._Insts.Offset = num;
							this.PushExpression(this.GetExp());
							continue;
						}
					case Code.Ret:
						return this.CreateReturn(num);
					case Code.Br_S:
					case Code.Br:
						{
							// A branch whose target is the very next instruction does nothing and
							// ends the statement with null.
							int target = (int)instruction.Value;
							if (this._Insts.Offset == target)
							{
								return null;
							}
							// Values on the stack, a target that is not a switch target, and a
							// nonzero depth change up to the target are read as a conditional
							// expression whose arms push values. Any nonzero result takes this
							// path, including int.MinValue for an unsimulated range. Otherwise the
							// branch becomes a goto.
							if (this._ExpStack.Count != 0 && !this._Lables.IsSwitchTarget(this._Insts.Offset) && this.GetStackDepthDelta(this._Insts.Offset, target) != 0)
							{
								return this.ParseConditionExpression(target);
							}
							return this.ParseLabeledGotoStatement(target, instruction.Offset);
						}
					case Code.Brfalse_S:
					case Code.Brfalse:
						// The null literal pushed here is the second operand for
						// ParseConditionStatement. brfalse pairs it with IdentityEquality and
						// offset -2; brtrue pairs it with IdentityInequality.
						this.PushExpression(TranslateHelper.CreateLitExp(null, -2));
						return this.ParseConditionStatement(BinaryOperator.IdentityEquality, (int)instruction.Value, num);
					case Code.Brtrue_S:
					case Code.Brtrue:
						this.PushExpression(TranslateHelper.CreateLitExp(null));
						return this.ParseConditionStatement(BinaryOperator.IdentityInequality, (int)instruction.Value, num);
					case Code.Beq_S:
					case Code.Beq:
						return this.ParseConditionStatement(BinaryOperator.IdentityEquality, (int)instruction.Value, num);
					case Code.Bne_Un_S:
					case Code.Bne_Un:
						return this.ParseConditionStatement(BinaryOperator.IdentityInequality, (int)instruction.Value, num);
					// Signed and unsigned forms map to the same operator, so the unsigned
					// comparison is not kept in the result.
					case Code.Bge_S:
					case Code.Bge_Un_S:
					case Code.Bge:
					case Code.Bge_Un:
						return this.ParseConditionStatement(BinaryOperator.GreaterThanOrEqual, (int)instruction.Value, num);
					case Code.Bgt_S:
					case Code.Bgt_Un_S:
					case Code.Bgt:
					case Code.Bgt_Un:
						return this.ParseConditionStatement(BinaryOperator.GreaterThan, (int)instruction.Value, num);
					case Code.Ble_S:
					case Code.Ble_Un_S:
					case Code.Ble:
					case Code.Ble_Un:
						return this.ParseConditionStatement(BinaryOperator.LessThanOrEqual, (int)instruction.Value, num);
					case Code.Blt_S:
					case Code.Blt_Un_S:
					case Code.Blt:
					case Code.Blt_Un:
						return this.ParseConditionStatement(BinaryOperator.LessThan, (int)instruction.Value, num);
					case Code.Switch:
						return this.CreateSwitchStatement((int[])instruction.Value);
					case Code.Stind_Ref:
					case Code.Stind_I1:
					case Code.Stind_I2:
					case Code.Stind_I4:
					case Code.Stind_I8:
					case Code.Stind_R4:
					case Code.Stind_R8:
					case Code.Stind_I:
					case Code.Stfld:
					case Code.Stsfld:
					case Code.Stobj:
						return this.CreateAssignStatement(instruction);
					case Code.Cpobj:
						return this.CreateAssignFromStack(instruction.Offset);
					case Code.Throw:
						return this.CreateThrowExceptionStatement(instruction.Offset);
					case Code.Stelem_I:
					case Code.Stelem_I1:
					case Code.Stelem_I2:
					case Code.Stelem_I4:
					case Code.Stelem_I8:
					case Code.Stelem_R4:
					case Code.Stelem_R8:
					case Code.Stelem_Ref:
					case Code.Stelem_Any:
						{
							// The stored value is on top of the stack, so it must be popped before
							// CreateArrayIndexer builds the indexer from the entries below it.
							IExpression value = this.PopExpression();
							IExpression indexer = this.CreateArrayIndexer(instruction.Offset);
							return this.CreateAssignStatement(indexer, value, -2);
						}
					case Code.Ldtoken:
						{
							// An ldtoken that TranslateRunClassConstructor matches becomes a
							// statement; otherwise the token becomes an expression and reading
							// goes on.
							IStatement statement3 = this.TranslateRunClassConstructor(instruction);
							if (statement3 != null)
							{
								return statement3;
							}
							this.PushExpression(this.TranslateLdtokenExpression(instruction));
							continue;
						}
					case Code.Endfinally:
						return null;
					case Code.Leave:
					case Code.Leave_S:
						// Leave parses the statements from here up to the leave target, with num
						// as the start offset.
						return this.ParseStatementRange((int)instruction.Value, num);
					case Code.Starg:
						// Long-form starg assigns the popped value to the argument; starg.s goes
						// through CreateRefAssignStatement instead.
						return this.CreateAssignStatement(this.CreateRefExp((int)instruction.Value, -2), this.PopExpression(), num);
					case Code.Initobj:
						return this.CreateDefaultAssignStatement((IType)instruction.Value, num);
					case Code.Cpblk:
						return this.CreateMemoryCopyStatement(instruction.Offset);
					case Code.Initblk:
						return this.CreateMemoryInitializeStatement(instruction.Offset);
					case Code.Rethrow:
						{
							// A rethrow becomes a throw statement with no exception expression.
							ThrowExceptionStatement throwExceptionStatement = new ThrowExceptionStatement();
							throwExceptionStatement.IlOffset = instruction.Offset;
							return throwExceptionStatement;
						}
					default:
						break;
				}
				this.GetExp(num);
			}
			return null;
		}

		/// <summary>
		/// Estimates the net stack change from start to end. Unconditional branches are followed,
		/// and for conditional branches only the taken path is followed. It returns int.MinValue
		/// for a vararg call or any opcode not listed. Every exit puts the cursor back to where it
		/// was. Example: ldloc.0, ldc.i4.1, add, stloc.1 gives +1 +1 -1 -1 = 0.
		/// </summary>
		private int GetStackDepthDelta(int start, int end)
		{
			// Holds the offsets of branches already followed, so a loop back to one of them can be
			// detected.
			Hashtable hashtable = new Hashtable();
			int num = 0;
			int offset = this._Insts.Offset;
			this._Insts.Offset = start;
			while (this._Insts.Offset < end)
			{
				IInstruction instruction = this._Insts.MoveNext();
				if (hashtable.Contains(instruction.Offset))
				{
					// On a loop the result is collapsed to 0 if balanced and -1 otherwise, not the
					// running count.
					this._Insts.Offset = offset;
					if (num != 0)
					{
						return -1;
					}
					return 0;
				}
				switch (instruction.Code)
				{
					case Code.Ldarg_0:
					case Code.Ldarg_1:
					case Code.Ldarg_2:
					case Code.Ldarg_3:
					case Code.Ldloc_0:
					case Code.Ldloc_1:
					case Code.Ldloc_2:
					case Code.Ldloc_3:
					case Code.Ldarg_S:
					case Code.Ldarga_S:
					case Code.Ldloc_S:
					case Code.Ldloca_S:
					case Code.Ldloc:
						num++;
						continue;
					case Code.Stloc_0:
					case Code.Stloc_1:
					case Code.Stloc_2:
					case Code.Stloc_3:
					case Code.Starg_S:
					case Code.Stloc_S:
					case Code.Stloc:
						num--;
						continue;
					case Code.Ldnull:
					case Code.Ldc_I4_M1:
					case Code.Ldc_I4_0:
					case Code.Ldc_I4_1:
					case Code.Ldc_I4_2:
					case Code.Ldc_I4_3:
					case Code.Ldc_I4_4:
					case Code.Ldc_I4_5:
					case Code.Ldc_I4_6:
					case Code.Ldc_I4_7:
					case Code.Ldc_I4_8:
					case Code.Ldc_I4_S:
					case Code.Ldc_I4:
					case Code.Ldc_I8:
					case Code.Ldc_R4:
					case Code.Ldc_R8:
						num++;
						continue;
					case Code.Dup:
						num++;
						continue;
					case Code.Pop:
						num--;
						continue;
					case Code.Call:
					case Code.Callvirt:
						{
							// Pops the instance if HasThis and one slot per parameter, then pushes
							// the result unless it is void. Example: an instance method with two
							// parameters returning int gives -1 - 2 + 1 = -2.
							IMethodReference methodReference = (IMethodReference)instruction.Value;
							if (methodReference.CallingConvention == MethodCallingConvention.VariableArguments)
							{
								this._Insts.Offset = offset;
								return int.MinValue;
							}
							if (methodReference.HasThis)
							{
								num--;
							}
							num -= methodReference.Parameters.Count;
							if (!TranslateHelper.IsVoidType(methodReference.ReturnType.Type))
							{
								num++;
							}
							continue;
						}
					case Code.Calli:
						{
							IFunctionPointer functionPointer = (IFunctionPointer)instruction.Value;
							if (functionPointer.CallingConvention == MethodCallingConvention.VariableArguments)
							{
								this._Insts.Offset = offset;
								return int.MinValue;
							}
							// calli also pops the function pointer itself, hence one more
							// decrement than Call.
							num--;
							if (functionPointer.HasThis)
							{
								num--;
							}
							num -= functionPointer.Parameters.Count;
							if (!TranslateHelper.IsVoidType(functionPointer.ReturnType.Type))
							{
								num++;
							}
							continue;
						}
					case Code.Ret:
						// Ret pops the return value only when the translated method is non-void,
						// then stops the scan.
						if (!TranslateHelper.IsVoidType(this._Method.ReturnType.Type))
						{
							num--;
						}
						this._Insts.Offset = offset;
						return num;
					case Code.Br_S:
					case Code.Br:
						// Jumps to the target; the branch's own offset is recorded for loop
						// detection.
						this._Insts.Offset = (int)instruction.Value;
						hashtable.Add(instruction.Offset, true);
						continue;
					case Code.Brfalse_S:
					case Code.Brtrue_S:
					case Code.Brfalse:
					case Code.Brtrue:
						// Pops the condition. If a leave.s follows, the scan stops here; otherwise
						// only the taken target is followed.
						num--;
						if (this._Insts.Current().Code == Code.Leave_S)
						{
							this._Insts.Offset = offset;
							return num;
						}
						this._Insts.Offset = (int)instruction.Value;
						hashtable.Add(instruction.Offset, true);
						continue;
					case Code.Beq_S:
					case Code.Bge_S:
					case Code.Bgt_S:
					case Code.Ble_S:
					case Code.Blt_S:
					case Code.Bne_Un_S:
					case Code.Bge_Un_S:
					case Code.Bgt_Un_S:
					case Code.Ble_Un_S:
					case Code.Blt_Un_S:
					case Code.Beq:
					case Code.Bge:
					case Code.Bgt:
					case Code.Ble:
					case Code.Blt:
					case Code.Bne_Un:
					case Code.Bge_Un:
					case Code.Bgt_Un:
					case Code.Ble_Un:
					case Code.Blt_Un:
						// Compare-and-branch forms pop both operands.
						num -= 2;
						if (this._Insts.Current().Code == Code.Leave_S)
						{
							this._Insts.Offset = offset;
							return num;
						}
						this._Insts.Offset = (int)instruction.Value;
						hashtable.Add(instruction.Offset, true);
						continue;
					case Code.Switch:
						// A switch pops its selector and stops, because there is no single target
						// to follow.
						num--;
						this._Insts.Offset = offset;
						return num;
					case Code.Stind_Ref:
					case Code.Stind_I1:
					case Code.Stind_I2:
					case Code.Stind_I4:
					case Code.Stind_I8:
					case Code.Stind_R4:
					case Code.Stind_R8:
					case Code.Stind_I:
						num -= 2;
						continue;
					case Code.Add:
					case Code.Sub:
					case Code.Mul:
					case Code.Div:
					case Code.Div_Un:
					case Code.Rem:
					case Code.Rem_Un:
					case Code.And:
					case Code.Or:
					case Code.Xor:
					case Code.Shl:
					case Code.Shr:
					case Code.Shr_Un:
					case Code.Ceq:
					case Code.Cgt:
					case Code.Cgt_Un:
					case Code.Clt:
					case Code.Clt_Un:
						num--;
						continue;
					case Code.Ldstr:
						num++;
						continue;
					case Code.Newobj:
						{
							IMethodReference constructor = (IMethodReference)instruction.Value;
							// newobj pops only the constructor arguments, not an instance, and
							// pushes the new object.
							num -= constructor.Parameters.Count;
							num++;
							continue;
						}
					case Code.Throw:
						// throw pops the exception and stops, since control does not continue past
						// it.
						num--;
						this._Insts.Offset = offset;
						return num;
					case Code.Stfld:
						num -= 2;
						continue;
					case Code.Ldsfld:
					case Code.Ldsflda:
						num++;
						continue;
					// ldelema and the ldelem forms pop array and index and push one result: net
					// -1.
					case Code.Ldelema:
						num--;
						continue;
					case Code.Ldelem_I1:
					case Code.Ldelem_U1:
					case Code.Ldelem_I2:
					case Code.Ldelem_U2:
					case Code.Ldelem_I4:
					case Code.Ldelem_U4:
					case Code.Ldelem_I8:
					case Code.Ldelem_I:
					case Code.Ldelem_R4:
					case Code.Ldelem_R8:
					case Code.Ldelem_Ref:
						num--;
						continue;
					case Code.Stelem_I:
					case Code.Stelem_I1:
					case Code.Stelem_I2:
					case Code.Stelem_I4:
					case Code.Stelem_I8:
					case Code.Stelem_R4:
					case Code.Stelem_R8:
					case Code.Stelem_Ref:
					case Code.Stelem_Any:
						// stelem pops array, index and value.
						num -= 3;
						continue;
					case Code.Ldtoken:
						num++;
						continue;
					case Code.Leave:
					case Code.Leave_S:
						this._Insts.Offset = offset;
						return num;
					case Code.Arglist:
						num++;
						continue;
					case Code.Ldftn:
						num++;
						continue;
					case Code.Initobj:
						num--;
						continue;
					case Code.Initblk:
						num -= 3;
						continue;
					// These are counted as leaving the depth unchanged: one value in and one out,
					// or no stack effect.
					case Code.Nop:
					case Code.Ldind_I1:
					case Code.Ldind_U1:
					case Code.Ldind_I2:
					case Code.Ldind_U2:
					case Code.Ldind_I4:
					case Code.Ldind_U4:
					case Code.Ldind_I8:
					case Code.Ldind_I:
					case Code.Ldind_R4:
					case Code.Ldind_R8:
					case Code.Neg:
					case Code.Not:
					case Code.Conv_I1:
					case Code.Conv_I2:
					case Code.Conv_I4:
					case Code.Conv_I8:
					case Code.Conv_R4:
					case Code.Conv_R8:
					case Code.Conv_U4:
					case Code.Conv_U8:
					case Code.Ldobj:
					case Code.Castclass:
					case Code.Isinst:
					case Code.Ldfld:
					case Code.Ldflda:
					case Code.Box:
					case Code.Newarr:
					case Code.Ldlen:
					case Code.Unbox_Any:
					case Code.Conv_U2:
					case Code.Conv_U1:
					case Code.Conv_I:
					case Code.Conv_Ovf_I:
					case Code.Conv_Ovf_U:
					case Code.Conv_U:
					case Code.Ldvirtftn:
					case Code.Constrained:
					case Code.Rethrow:
						continue;
					default:
						// Any opcode not listed makes the range impossible to simulate.
						this._Insts.Offset = offset;
						return int.MinValue;
				}
			}
			this._Insts.Offset = offset;
			return num;
		}

		/// <summary>
		/// Finds the property behind a setter. The name must start with "set_", the method must
		/// resolve to a special-name declaration, and the property name is the rest of the name.
		/// All parameters but the last are index types. Example: set_Item(int, string) looks up
		/// "Item" with index types [int]. A setter with no parameters gives null.
		/// </summary>
		private IPropertyDeclaration ResolvePropertyForSetter(IMethodReference setter)
		{
			if (!setter.Name.StartsWith("set_"))
			{
				return null;
			}
			IMethodDeclaration methodDeclaration = setter.Resolve();
			if (methodDeclaration == null)
			{
				return null;
			}
			if (!methodDeclaration.SpecialName)
			{
				return null;
			}
			string name = setter.Name.Substring(4);
			IParameterDeclarationCollection parameters = setter.Parameters;
			if (parameters.Count <= 0)
			{
				return null;
			}
			// With one parameter the array is empty, which asks for a non-indexed property.
			IType[] array = new IType[parameters.Count - 1];
			if (parameters.Count > 1)
			{
				for (int i = 0; i < parameters.Count - 1; i++)
				{
					array[i] = parameters[i].ParameterType;
				}
			}
			// If the declaring type is not an ITypeReference, the as-cast passes null to the
			// lookup.
			return TranslateHelper.FindPropertyDeclaration(setter.DeclaringType as ITypeReference, name, array);
		}

		/// <summary>
		/// Walks from type up the base-type chain and returns the first event whose name matches
		/// exactly. It stops with null when a type cannot be resolved or the chain ends.
		/// </summary>
		private IEventDeclaration FindEventDeclaration(ITypeReference type, string name)
		{
			while (type != null)
			{
				ITypeDeclaration typeDeclaration = type.Resolve();
				if (typeDeclaration == null)
				{
					break;
				}
				IEventDeclarationCollection events = typeDeclaration.Events;
				for (int i = 0; i < events.Count; i++)
				{
					if (name == events[i].Name)
					{
						return events[i];
					}
				}
				type = typeDeclaration.BaseType;
			}
			return null;
		}

		private IExpression CreateAssignExp(IExpression target, IExpression value, int offset)
		{
			return new AssignExpression
			{
				Target = target,
				Expression = value,
				IlOffset = offset
			};
		}

		private IStatement CreateAssignStatement(IExpression target, IExpression value, int offset)
		{
			return TranslateHelper.CreateExpStatement(this.CreateAssignExp(target, value, offset));
		}

		private IStatement CreateReturn(int offset)
		{
			IMethodReturnStatement methodReturnStatement = new MethodReturnStatement();
			methodReturnStatement.IlOffset = offset;
			// A void method gets a bare return and its stack is left alone; otherwise the top
			// expression becomes the returned value.
			if (!TranslateHelper.IsVoidType(this._Method.ReturnType.Type))
			{
				methodReturnStatement.Expression = this.PopExpression();
			}
			return methodReturnStatement;
		}

		/// <summary>
		/// Handles the value copied by a dup. Recognizers run in a fixed order and the first match
		/// wins, so moving one changes which pattern claims a sequence. An expression result is
		/// pushed and null returned; a statement result is returned.
		/// TryCreateDuplicatedValueStatement is the fallback.
		/// </summary>
		private IStatement TranslateNextExpression(int end, int offset)
		{
			IExpression postIncrement = this.TranslatePostIncrement(end);
			if (postIncrement != null)
			{
				this.PushExpression(postIncrement);
				return null;
			}
			IExpression activatorCast = this.TranslateActivatorCreateCast();
			if (activatorCast != null)
			{
				this.PushExpression(activatorCast);
				return null;
			}
			IExpression conditional = this.TranslateConditionalExpression();
			if (conditional != null)
			{
				this.PushExpression(conditional);
				return null;
			}
			IStatement statement = this.TryCreateUsingStatement();
			if (statement != null)
			{
				return statement;
			}
			IExpression nullCoalescing = this.TranslateNullCoalescing();
			if (nullCoalescing != null)
			{
				this.PushExpression(nullCoalescing);
				return null;
			}
			IStatement statement2 = this.TranslateNullCheckReturn();
			if (statement2 != null)
			{
				return statement2;
			}
			IExpression assignment = this.TranslateAssignment();
			if (assignment != null)
			{
				this.PushExpression(assignment);
				return null;
			}
			IExpression assignExpression = this.TryCreateAssignmentExpression();
			if (assignExpression != null)
			{
				this.PushExpression(assignExpression);
				return null;
			}
			IStatement statement3 = this.TryCreateVarAssignStatement();
			if (statement3 != null)
			{
				return statement3;
			}
			if (this._Insts.Current().Code == Code.Ldtoken)
			{
				// Before ldtoken the duplicate is the same expression object pushed a second time,
				// not a copy.
				this.PushExpression(this.PeekExpression());
				return null;
			}
			IThisReferenceExpression thisReferenceExpression = this.PeekExpression() as IThisReferenceExpression;
			if (thisReferenceExpression != null)
			{
				// A this-reference is cloned so the two stack entries are separate nodes; the
				// clone carries the dup's offset.
				IExpression expr = new MemoryModelCloner().VisitThisReferenceExpression(thisReferenceExpression);
				expr.IlOffset = offset;
				this.PushExpression(expr);
				return null;
			}
			IExpression preIncrement = this.TranslatePreIncrement();
			if (preIncrement != null)
			{
				this.PushExpression(preIncrement);
				return null;
			}
			IExpression copy = this.CopyReferenceExpression(this.PeekExpression());
			if (copy != null)
			{
				// ExpressionScanner visits the original before the copy, tagged with the dup's
				// offset, is pushed as the duplicate.
				new Translater.ExpressionScanner().VisitExpression(this.PeekExpression());
				copy.IlOffset = offset;
				this.PushExpression(copy);
				return null;
			}
			ILiteralExpression literalExpression = this.PeekExpression() as ILiteralExpression;
			if (literalExpression != null)
			{
				// A literal is duplicated as a new literal with the same value.
				this.PushExpression(TranslateHelper.CreateLitExp(literalExpression.Value));
				return null;
			}
			IStatement statement4 = this.TranslateIncrementStatement();
			if (statement4 != null)
			{
				return statement4;
			}
			IStatement statement5 = this.TryCreateDuplicatedValueStatement();
			if (statement5 != null)
			{
				return statement5;
			}
			return null;
		}

		/// <summary>
		/// Only tried when the cursor is not a label target. If the next instruction gives a local
		/// index through GetInstValue, it is parsed as an assignment expression; an argument store
		/// becomes a reference assignment. On no match the cursor returns to the saved offset.
		/// </summary>
		private IExpression TryCreateAssignmentExpression()
		{
			int offset = this._Insts.Offset;
			if (!this._Lables.Contains(this._Insts.Offset))
			{
				IInstruction instruction = this._Insts.Current();
				if (this.GetInstValue(instruction) != -1)
				{
					this._Insts.MoveNext();
					IAssignExpression assignExpression = (IAssignExpression)this.ParseAssignExpression(instruction);
					if (assignExpression != null)
					{
						return assignExpression;
					}
				}
				if (this.GetStoreArgIndex(instruction) != -1)
				{
					this._Insts.MoveNext();
					return this.CreateRefAssignExp(instruction);
				}
			}
			this._Insts.Offset = offset;
			return null;
		}

		/// <summary>
		/// Matches dup; stloc n; ldloc n on the same local. Example: dup, stloc.2, ldloc.2 gives
		/// the statement V_2 = value. The original value is popped and two references to V_2 are
		/// pushed, the depth the three instructions would leave.
		/// </summary>
		private IStatement TryCreateVarAssignStatement()
		{
			int offset = this._Insts.Offset;
			if (!this._Lables.Contains(this._Insts.Offset))
			{
				IInstruction instruction = this._Insts.Current();
				int instValue = this.GetInstValue(instruction);
				if (instValue != -1)
				{
					this._Insts.MoveNext();
					if (instValue == this.GetLoadLocalIndex(this._Insts.Current()))
					{
						this._Insts.MoveNext();
						IExpression target = this.CreateVarRefExp(this.varDeclars[instValue], -1);
						IExpression value = this.PopExpression();
						IStatement result = this.CreateAssignStatement(target, value, -2);
						this.PushExpression(this.CreateVarRefExp(this.varDeclars[instValue], -1));
						this.PushExpression(this.CreateVarRefExp(this.varDeclars[instValue], -1));
						return result;
					}
				}
			}
			this._Insts.Offset = offset;
			return null;
		}

		private IStatement TryCreateDuplicatedValueStatement()
		{
			// Spills the duplicated value into a new temporary, declared by inserting a
			// declaration at the start of the method body. The declaration stays whichever result
			// is returned.
			IVariableDeclaration v = this.CreateVariableDeclaration(TranslateHelper.GetExpressionType(this.PeekExpression(), this.DeclaringType()));
			IBlockStatement blockStatement = (IBlockStatement)this._Method.Body;
			blockStatement.Statements.Insert(0, TranslateHelper.CreateExpStatement(TranslateHelper.CreateVarDecExp(v)));
			IExpression expression = this.PopExpression();
			IExpression expr = this.CreateAssignExp(this.CreateVarRefExp(v, -1), expression, -2);
			int offset = this._Insts.Offset;
			IInstruction instruction = this._Insts.MoveNext();
			switch (instruction.Code)
			{
				case Code.Brfalse_S:
				case Code.Brtrue_S:
				case Code.Brfalse:
				case Code.Brtrue:
					int num2 = (int)instruction.Value;
					int count = this._ExpStack.Count;
					// A delta of -1 means the code up to the target consumes the value left by the
					// dup, so a temp reference is pushed in its place. Afterwards the stack must
					// be back at count, or the translation is rejected with an exception.
					if (this.GetStackDepthDelta(this._Insts.Offset, num2) == -1)
					{
						this.PushExpression(this.CreateVarRefExp(v, -1));
						IBlockStatement blockStatement2 = this.ParseBlockStatement(this._Insts.Offset, num2);
						if (this._ExpStack.Count != count)
						{
							throw new InvalidOperationException("Invalid expression stack size during branch after duplicate expression translation.");
						}
						if (blockStatement2.Statements.Count == 1)
						{
							IMethodReturnStatement methodReturnStatement = blockStatement2.Statements[0] as IMethodReturnStatement;
							if (methodReturnStatement != null)
							{
								// brtrue skips the block when the value is non-null, so the block
								// runs on "(temp = value) == null"; brfalse gives the inverse
								// test.
								BinaryOperator binaryOperator = (instruction.Code == Code.Brtrue || instruction.Code == Code.Brtrue_S) ? BinaryOperator.IdentityEquality : BinaryOperator.IdentityInequality;
								IConditionStatement conditionStatement = new ConditionStatement();
								conditionStatement.Condition = TranslateHelper.CreateBinaryExp(binaryOperator, expr, TranslateHelper.CreateLitExp(null));
								conditionStatement.IlOffset = conditionStatement.Condition.IlOffset;
								conditionStatement.Then = new BlockStatement();
								conditionStatement.Then.Statements.Add(methodReturnStatement);
								conditionStatement.Else = new BlockStatement();
								this.PushExpression(this.CreateVarRefExp(v, -1));
								return conditionStatement;
							}
						}
					}
					break;
			}
			// Fallback: the cursor is rewound past any lookahead, the assignment is emitted as a
			// statement, and two temp references stand in for the value and its copy.
			this._Insts.Offset = offset;
			this.PushExpression(this.CreateVarRefExp(v, -1));
			this.PushExpression(this.CreateVarRefExp(v, -1));
			return TranslateHelper.CreateExpStatement(expr);
		}

		/// <summary>
		/// Matches a finally sequence: an "as IDisposable" cast on the stack, brtrue.s, pop,
		/// endfinally or br, callvirt IDisposable.Dispose at the brtrue.s target, then endfinally;
		/// if br was used, its target must be that endfinally. The result is a block with "temp =
		/// cast; if (temp != null) temp.Dispose();". Any mismatch rewinds the cursor and returns
		/// null.
		/// </summary>
		private IStatement TryCreateUsingStatement()
		{
			int offset = this._Insts.Offset;
			ITryCastExpression tryCastExpression = this.PeekExpression() as ITryCastExpression;
			if (tryCastExpression != null && TranslateHelper.IsType(tryCastExpression.TargetType, "System", "IDisposable"))
			{
				IInstruction instruction = this._Insts.MoveNext();
				if (instruction.Code == Code.Brtrue_S && this._Insts.MoveNext().Code == Code.Pop)
				{
					IInstruction instruction2 = this._Insts.MoveNext();
					if (instruction2.Code == Code.Endfinally || instruction2.Code == Code.Br)
					{
						IInstruction instruction3 = this._Insts.MoveNext();
						if (instruction3.Code == Code.Callvirt)
						{
							IMethodReference methodReference = (IMethodReference)instruction3.Value;
							if (TranslateHelper.IsType(methodReference.DeclaringType, "System", "IDisposable") && methodReference.Name == "Dispose")
							{
								// instruction.Value holds the boxed brtrue.s target, so Equals
								// checks that the Dispose call is where that branch lands.
								if (instruction3.Offset.Equals(instruction.Value))
								{
									IInstruction instruction4 = this._Insts.MoveNext();
									if (instruction4.Code == Code.Endfinally && (instruction2.Code != Code.Br || (int)instruction2.Value == instruction4.Offset))
									{
										IBlockStatement blockStatement = new BlockStatement();
										blockStatement.IlOffset = tryCastExpression.IlOffset;
										IVariableDeclaration variableDeclaration = this.CreateVariableDeclaration(methodReference.DeclaringType);
										IBlockStatement blockStatement2 = (IBlockStatement)this._Method.Body;
										blockStatement2.Statements.Insert(0, TranslateHelper.CreateExpStatement(TranslateHelper.CreateVarDecExp(variableDeclaration)));
										AssignExpression assignExpression = new AssignExpression();
										assignExpression.Target = this.CreateVarRefExp(variableDeclaration, -1);
										assignExpression.Expression = this.PopExpression();
										assignExpression.IlOffset = -2;
										IBinaryExpression condition = TranslateHelper.CreateBinaryExp(BinaryOperator.IdentityInequality, this.CreateVarRefExp(variableDeclaration, -1), TranslateHelper.CreateLitExp(null));
										// Pushed so the Dispose call translated next finds its
										// receiver on the expression stack.
										this.PushExpression(this.CreateVarRefExp(variableDeclaration, -1));
										IStatement trueStatement = this.TranslateCallStatement(instruction3);
										ConditionStatement conditionStatement = new ConditionStatement();
										conditionStatement.Condition = condition;
										conditionStatement.IlOffset = condition.IlOffset;
										conditionStatement.Then = new BlockStatement();
										conditionStatement.Then.Statements.Add(trueStatement);
										conditionStatement.Else = new BlockStatement();
										blockStatement.Statements.Add(TranslateHelper.CreateExpStatement(assignExpression));
										blockStatement.Statements.Add(conditionStatement);
										return blockStatement;
									}
								}
							}
						}
					}
				}
			}
			this._Insts.Offset = offset;
			return null;
		}
	}
}
