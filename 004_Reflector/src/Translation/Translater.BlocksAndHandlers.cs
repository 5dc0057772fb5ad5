/*
 * Rebuilds source-level expressions and statements from a method's IL using a shared instruction
 * cursor, _Insts, and a shared expression stack. ParseBlockStatement drives the work: at each
 * offset it asks ParseExceptionHandler for a protected region starting there and hands it to
 * ParseTryCatchFinally, which parses each region by calling ParseBlockStatement again; otherwise
 * it parses one statement and attaches the pending branch-target labels. Lookahead helpers save
 * _Insts.Offset and then either keep the advance or set it back. CanTreatLocalAsInline walks
 * control flow forward to decide whether a local is read again, and that answer gates each folding
 * pattern. SimplifyConditions separately merges goto-based conditions into && and || forms.
 */
namespace  Reflector.Translation {
    internal sealed partial class Translater {
        /// <summary>
        /// A method without HasThis has no receiver on the stack, so nothing is popped and the type
        /// expression names the declaring type, as in Math.Max(a, b). Its Type is null when
        /// DeclaringType is not an ITypeReference. Instance methods pop their receiver through
        /// GetMemberTarget.
        /// </summary>
        private Reflector.CodeModel.IExpression GetCallTarget(Reflector.CodeModel.IInstruction instruction) {
            Reflector.CodeModel.IMethodReference method = (Reflector.CodeModel.IMethodReference)instruction.Value;
            if (!method.HasThis) {
                Reflector.CodeModel.ITypeReferenceExpression typeExpression = new Reflector.CodeModel.Memory.TypeReferenceExpression();
                typeExpression.Type = method.DeclaringType as Reflector.CodeModel.ITypeReference;
                typeExpression.IlOffset = instruction.Offset;
                return typeExpression;
            }
            return GetMemberTarget(instruction);
        }

        /// <summary>
        /// Uses the same split as GetCallTarget, but decides by opcode instead of HasThis. Every
        /// other field opcode, such as Code.Ldfld or Code.Stfld, pops its object through
        /// GetMemberTarget.
        /// </summary>
        private Reflector.CodeModel.IExpression GetFieldTarget(Reflector.CodeModel.IInstruction instruction) {
            Reflector.CodeModel.IFieldReference field = (Reflector.CodeModel.IFieldReference)instruction.Value;
            // Code.Ldsfld, Code.Ldsflda and Code.Stsfld take no receiver from the stack, so the
            // declaring type is used as the target instead.
            if (instruction.Code == Code.Ldsfld || instruction.Code == Code.Ldsflda || instruction.Code == Code.Stsfld) {
                Reflector.CodeModel.ITypeReferenceExpression typeExpression = new Reflector.CodeModel.Memory.TypeReferenceExpression();
                typeExpression.Type = field.DeclaringType as Reflector.CodeModel.ITypeReference;
                return typeExpression;
            }
            return GetMemberTarget(instruction);
        }

        /// <summary>
        /// Pops the receiver. A cast of a dereference of this is reduced to plain this. For
        /// Code.Call, Code.Ldfld and Code.Stfld on this, a member whose declaring type is neither
        /// the current type nor one of its interfaces is shown as base. The generic definitions are
        /// used for the comparison, so a member of a constructed generic type still matches its own
        /// declaration, also in a lambda's method, whose declaring type is the generic type's own
        /// instance.
        /// </summary>
        private Reflector.CodeModel.IExpression GetMemberTarget(Reflector.CodeModel.IInstruction instruction) {
            Reflector.CodeModel.IMemberReference member = (Reflector.CodeModel.IMemberReference)instruction.Value;
            // Only one value is popped, the receiver, so the receiver must be on top of the
            // expression stack when this is called.
            Reflector.CodeModel.IExpression target = PopExpression();
            Reflector.CodeModel.ICastExpression cast = target as Reflector.CodeModel.ICastExpression;
            if (cast != null) {
                Reflector.CodeModel.IAddressDereferenceExpression dereference = cast.Expression as Reflector.CodeModel.IAddressDereferenceExpression;
                if (dereference != null) {
                    Reflector.CodeModel.IThisReferenceExpression thisInCast = dereference.Expression as Reflector.CodeModel.IThisReferenceExpression;
                    if (thisInCast != null) {
                        target = thisInCast;
                    }
                }
            }
            Reflector.CodeModel.IThisReferenceExpression thisReference = target as Reflector.CodeModel.IThisReferenceExpression;
            if (thisReference != null) {
                // Code.Callvirt is not in this list, so a virtual call through this keeps showing
                // this; only the nonvirtual forms can name an inherited member as base. Example:
                // in class D : B, a Code.Call to B.M on this compares D with B, finds no match and
                // no interface B, and yields base.M().
                if (instruction.Code == Code.Call || instruction.Code == Code.Ldfld || instruction.Code == Code.Stfld) {
                    Reflector.CodeModel.ITypeDeclaration declaringType = DeclaringType();
                    Reflector.CodeModel.ITypeReference memberType = member.DeclaringType as Reflector.CodeModel.ITypeReference;
                    if (memberType != null) {
                        // A member of List<T> seen through a constructed instance is reduced to
                        // its generic definition, so it can equal a current type that is itself
                        // generic.
                        if (memberType.GenericType != null) {
                            memberType = memberType.GenericType;
                        }
                        if (!(declaringType.GenericType ?? declaringType).Equals(memberType) && !declaringType.Interfaces.Contains(memberType)) {
                            Reflector.CodeModel.IExpression baseReference = new Reflector.CodeModel.Memory.BaseReferenceExpression();
                            baseReference.IlOffset = thisReference.IlOffset;
                            return baseReference;
                        }
                    }
                }
            }
            return target;
        }

        /// <summary>
        /// Tries to rebuild one of three forms. With Code.Initobj on a generic argument, which the
        /// local then reloads, it becomes a generic default value. With the longer box, branch,
        /// second Code.Initobj, call sequence whose call is a one-argument generic CreateInstance
        /// returning that same argument, it becomes a generic object creation. The shorter variants
        /// become an object creation with no constructor. If nothing matches, the cursor goes back
        /// to startOffset and the result is the address of the local variable.
        /// </summary>
        private Reflector.CodeModel.IExpression ParseNewObjectOrVarRef(Reflector.CodeModel.IInstruction instruction) {
            // Saved so that a failed match can rewind to where parsing of this instruction began.
            int startOffset = _Insts.Offset;
            Reflector.CodeModel.IInstruction initInstruction = _Insts.MoveNext();
            // A label on the Code.Initobj instruction or on the one after it means something else
            // jumps into the middle of the sequence, so it cannot be merged into one expression.
            if (initInstruction.Code == Code.Initobj && !_Lables.Contains(initInstruction.Offset) && !_Lables.Contains(_Insts.Offset)) {
                // Shape matched first: ldloca x; initobj T; ldloc x. The local index comes from
                // this instruction and must equal the index of the local that is reloaded.
                int local = GetLoadLocalAddressIndex(instruction);
                Reflector.CodeModel.IInstruction loadInstruction = _Insts.MoveNext();
                if (local == GetLoadLocalIndex(loadInstruction)) {
                    int afterLoadOffset = _Insts.Offset;
                    Reflector.CodeModel.IGenericArgument genericArgument = initInstruction.Value as Reflector.CodeModel.IGenericArgument;
                    if (genericArgument != null) {
                        // When x is not read on any later path, default(T) replaces the local
                        // entirely. Otherwise the longer shape is tried, with inlining judged
                        // again further on.
                        if (CanTreatLocalAsInline(local)) {
                            Reflector.CodeModel.IGenericDefaultExpression defaultExpression = new Reflector.CodeModel.Memory.GenericDefaultExpression();
                            defaultExpression.GenericArgument = genericArgument;
                            defaultExpression.IlOffset = initInstruction.Offset;
                            return defaultExpression;
                        }
                        // Full shape from here: box T; brfalse.s L; ldloca x; initobj T; ldloc x;
                        // br.s M; L: call Activator.CreateInstance<T>(); M:. The brfalse.s target
                        // must be the call, and the br.s target must be the offset right after it.
                        Reflector.CodeModel.IInstruction boxInstruction = _Insts.MoveNext();
                        if (boxInstruction.Code == Code.Box && genericArgument.Equals(boxInstruction.Value)) {
                            int afterBoxOffset = _Insts.Offset;
                            Reflector.CodeModel.IInstruction branchInstruction = _Insts.MoveNext();
                            if (branchInstruction.Code == Code.Brfalse_S) {
                                Reflector.CodeModel.IInstruction addressInstruction = _Insts.MoveNext();
                                if (local == GetLoadLocalAddressIndex(addressInstruction)) {
                                    Reflector.CodeModel.IInstruction secondInitInstruction = _Insts.MoveNext();
                                    if (secondInitInstruction.Code == Code.Initobj && genericArgument.Equals(secondInitInstruction.Value)) {
                                        Reflector.CodeModel.IInstruction reloadInstruction = _Insts.MoveNext();
                                        if (local == GetLoadLocalIndex(reloadInstruction)) {
                                            Reflector.CodeModel.IInstruction jumpInstruction = _Insts.MoveNext();
                                            if (jumpInstruction.Code == Code.Br_S) {
                                                Reflector.CodeModel.IInstruction callInstruction = _Insts.MoveNext();
                                                if (callInstruction.Code == Code.Call && branchInstruction.Value.Equals(callInstruction.Offset)) {
                                                    Reflector.CodeModel.IMethodReference method = callInstruction.Value as Reflector.CodeModel.IMethodReference;
                                                    if (method != null && TranslateHelper.IsMethodOf(method, "System", "Activator", 0, "CreateInstance", 0) && genericArgument.Equals(method.ReturnType.Type) && method.GenericArguments.Count == 1 && genericArgument.Equals(method.GenericArguments[0])) {
                                                        // Both arms of the branch pair have been consumed at
                                                        // this point, so inlining is judged from past the
                                                        // call. A match becomes new T() with a null
                                                        // Constructor.
                                                        if (_Insts.Offset.Equals(jumpInstruction.Value) && CanTreatLocalAsInline(local)) {
                                                            Reflector.CodeModel.IObjectCreateExpression genericCreate = new Reflector.CodeModel.Memory.ObjectCreateExpression();
                                                            genericCreate.Type = genericArgument;
                                                            genericCreate.Constructor = null;
                                                            genericCreate.IlOffset = instruction.Offset;
                                                            return genericCreate;
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            // A partial match of the long shape falls back to just after box. The
                            // box is then absorbed into the object creation, and the instructions
                            // after it are parsed normally.
                            _Insts.Offset = afterBoxOffset;
                            if (CanTreatLocalAsInline(local)) {
                                Reflector.CodeModel.IObjectCreateExpression boxedCreate = new Reflector.CodeModel.Memory.ObjectCreateExpression();
                                boxedCreate.Type = (Reflector.CodeModel.IType)initInstruction.Value;
                                boxedCreate.Constructor = null;
                                boxedCreate.IlOffset = instruction.Offset;
                                return boxedCreate;
                            }
                        }
                    }
                    // Shortest shape: the cursor stays right after the reload, and the initobj
                    // type becomes a creation without a constructor, such as new S() for a struct
                    // S.
                    _Insts.Offset = afterLoadOffset;
                    if (CanTreatLocalAsInline(local)) {
                        Reflector.CodeModel.IObjectCreateExpression objectCreate = new Reflector.CodeModel.Memory.ObjectCreateExpression();
                        objectCreate.Type = (Reflector.CodeModel.IType)initInstruction.Value;
                        objectCreate.Constructor = null;
                        objectCreate.IlOffset = instruction.Offset;
                        return objectCreate;
                    }
                }
            }
            // No shape matched, or the local is still read later. The cursor is restored and the
            // result is &x, for the local that the instruction's Value indexes in varDeclars.
            _Insts.Offset = startOffset;
            Reflector.CodeModel.IVariableDeclaration variable = varDeclars[(int)instruction.Value];
            return WrapAddressOf(CreateVarRefExp(variable, instruction.Offset), instruction.Offset);
        }

        private Reflector.CodeModel.IExpression WrapAddressOf(Reflector.CodeModel.IExpression expression, int ilOffset) {
            Reflector.CodeModel.IAddressOfExpression addressOf = new Reflector.CodeModel.Memory.AddressOfExpression();
            addressOf.Expression = expression;
            addressOf.IlOffset = ilOffset;
            return addressOf;
        }

        /// <summary>
        /// Builds the value read through an address whose element type is elementType. A
        /// typed-reference value already is the value, so it is returned as is. Example with
        /// elementType int: (IntPtr)p has its cast target changed in place to int* and yields
        /// *((int*)p). An address that is not a cast is wrapped as (int*)address before the
        /// dereference below.
        /// </summary>
        private Reflector.CodeModel.IExpression GetValueExp(Reflector.CodeModel.IType elementType, Reflector.CodeModel.IExpression address, int ilOffset) {
            if (address is Reflector.CodeModel.IValueOfTypedReferenceExpression) {
                return address;
            }
            if (elementType != null) {
                Reflector.CodeModel.IPointerType pointerType = new Reflector.CodeModel.Memory.PointerType();
                pointerType.ElementType = elementType;
                Reflector.CodeModel.ICastExpression cast = address as Reflector.CodeModel.ICastExpression;
                // A cast to any type other than IntPtr is left as it is and reaches the checks
                // below unchanged.
                if (cast != null) {
                    if (TranslateHelper.IsType(cast.TargetType, "System", "IntPtr")) {
                        // This changes the existing cast node, so the expression the caller passed
                        // in changes too.
                        cast.TargetType = pointerType;
                        Reflector.CodeModel.IAddressDereferenceExpression pointerDereference = new Reflector.CodeModel.Memory.AddressDereferenceExpression();
                        pointerDereference.Expression = address;
                        pointerDereference.IlOffset = ilOffset;
                        return pointerDereference;
                    }
                } else {
                    address = CreateCast(pointerType, address);
                }
            }
            Reflector.CodeModel.ICastExpression valueCast = address as Reflector.CodeModel.ICastExpression;
            if (valueCast != null && TranslateHelper.IsValueType(valueCast.TargetType as Reflector.CodeModel.ITypeReference)) {
                return valueCast;
            }
            Reflector.CodeModel.IAddressDereferenceExpression dereference = new Reflector.CodeModel.Memory.AddressDereferenceExpression();
            dereference.Expression = address;
            dereference.IlOffset = ilOffset;
            return dereference;
        }

        /// <summary>
        /// Parses the instructions from start up to end into one block. While parsing runs, the
        /// block and its pending-label list sit on _BlockSmStack and _OffsetListStack, so nested
        /// calls, including those from ParseTryCatchFinally, see the innermost pair. Both are
        /// popped before returning, which keeps the stacks paired. Each statement parse must move
        /// the cursor forward, or the loop does not end.
        /// </summary>
        private Reflector.CodeModel.IBlockStatement ParseBlockStatement(int start, int end) {
            Reflector.CodeModel.IBlockStatement block = new Reflector.CodeModel.Memory.BlockStatement();
            System.Collections.Generic.List<int> pendingLabels = new System.Collections.Generic.List<int>();
            _BlockSmStack.Push(block);
            _OffsetListStack.Push(pendingLabels);
            _Insts.Offset = start;
            while (_Insts.Offset < end) {
                // Offsets that are branch targets become pending labels, held until the next
                // emitted statement so that each label lands on the statement beginning there.
                if (_Lables.Contains(_Insts.Offset)) {
                    pendingLabels.Add(_Insts.Offset);
                }
                int currentOffset = _Insts.Offset;
                // A Code.Nop instruction that leads into a labeled offset while values remain
                // on the expression stack has that label attached here as well. This keeps the
                // label from being lost when the next statement absorbs the stack.
                if (_Insts.MoveNext().Code == Code.Nop && _Lables.Contains(_Insts.Offset) && _ExpStack.Count != 0) {
                    pendingLabels.Add(_Insts.Offset);
                }
                // The lookahead consumed one instruction, so the cursor goes back and the
                // statement parse starts at the same offset.
                _Insts.Offset = currentOffset;
                Reflector.CodeModel.IStatement statement = null;
                // A try region that starts here and ends before end becomes a whole try statement;
                // otherwise a single statement is parsed, bounded by end.
                Reflector.CodeModel.IExceptionHandler handler = ParseExceptionHandler(_Insts.Offset, end);
                if (handler != null) {
                    statement = ParseTryCatchFinally(handler);
                } else {
                    statement = ParseStatement(end);
                }
                // A null statement leaves parsed empty, so nothing is added this round and the
                // pending labels carry over to the next statement. A block result is flattened
                // into this block.
                Reflector.CodeModel.IBlockStatement parsed = new Reflector.CodeModel.Memory.BlockStatement();
                if (statement != null) {
                    if (statement is Reflector.CodeModel.IBlockStatement) {
                        parsed = (Reflector.CodeModel.IBlockStatement)statement;
                    } else {
                        parsed.Statements.Add(statement);
                    }
                }
                bool added = false;
                for (int i = 0; i < parsed.Statements.Count; i++) {
                    statement = parsed.Statements[i];
                    // Labels are sorted. Every label but the last becomes an empty labeled
                    // statement of its own, and the last one wraps the statement. Example: pending
                    // 0x10 and 0x12 give a bare label for 0x10, then label 0x12 holding the
                    // statement. The list is cleared once the first statement of a flattened block
                    // takes the labels.
                    if (pendingLabels.Count > 0) {
                        pendingLabels.Sort();
                        for (int j = 0; j < pendingLabels.Count; j++) {
                            Reflector.CodeModel.ILabeledStatement label = TranslateHelper.CreateLabel(pendingLabels[j]);
                            if (j == pendingLabels.Count - 1) {
                                label.Statement = statement;
                                statement = label;
                            } else {
                                block.Statements.Add(label);
                            }
                        }
                        pendingLabels.Clear();
                    }
                    block.Statements.Add(statement);
                    added = true;
                }
                if (added) {
                    // After each round, the last statement is examined through any label, to see
                    // whether an earlier statement can fold into it. An array element assignment
                    // is always checked. A property or field assignment and a method call are
                    // checked only when both _Cofig.P6 and _Cofig.P8 are set. A non-null result of
                    // TryInlineLabeledAssign is pushed back on the expression stack.
                    Reflector.CodeModel.IStatement last = TranslateHelper.GetLabeledTrueStatement(block, block.Statements.Count - 1);
                    Reflector.CodeModel.IAssignExpression assign = TranslateHelper.GetAssignExp(last);
                    Reflector.CodeModel.IExpressionStatement expressionStatement = last as Reflector.CodeModel.IExpressionStatement;
                    if (assign != null && assign.Target is Reflector.CodeModel.IArrayIndexerExpression) {
                        int arrayIndex = ParseArrayAssign(block);
                        if (arrayIndex != -1) {
                            Reflector.CodeModel.IExpression arrayExpression = TryInlineLabeledAssign(block, arrayIndex);
                            if (arrayExpression != null) {
                                PushExpression(arrayExpression);
                            }
                        }
                    }
                    if (_Cofig.P6 && _Cofig.P8) {
                        if (assign != null) {
                            if (assign.Target is Reflector.CodeModel.IPropertyReferenceExpression || assign.Target is Reflector.CodeModel.IFieldReferenceExpression) {
                                // varDeclars2 is computed once, on first need, and reused for the
                                // rest of the parse.
                                if (varDeclars2 == null) {
                                    varDeclars2 = CollectVariablesWithMethodCall();
                                }
                                int memberIndex = ParsePropertyFieldRef(block, varDeclars2);
                                if (memberIndex != -1) {
                                    Reflector.CodeModel.IExpression memberExpression = TryInlineLabeledAssign(block, memberIndex);
                                    if (memberExpression != null) {
                                        PushExpression(memberExpression);
                                    }
                                }
                            }
                        }
                        if (expressionStatement != null && expressionStatement.Expression is Reflector.CodeModel.IMethodInvokeExpression) {
                            int invokeIndex = ParseMethodInvoke(block);
                            if (invokeIndex != -1) {
                                Reflector.CodeModel.IExpression invokeExpression = TryInlineLabeledAssign(block, invokeIndex);
                                if (invokeExpression != null) {
                                    PushExpression(invokeExpression);
                                }
                            }
                        }
                    }
                }
            }
            // Labels left after the last statement, such as one at end, are still emitted as bare
            // labels so that gotos to them keep a destination.
            if (pendingLabels.Count > 0) {
                pendingLabels.Sort();
                for (int i = 0; i < pendingLabels.Count; i++) {
                    block.Statements.Add(TranslateHelper.CreateLabel(pendingLabels[i]));
                }
                pendingLabels.Clear();
            }
            _OffsetListStack.Pop();
            _BlockSmStack.Pop();
            return block;
        }

        private Reflector.CodeModel.IBlockStatement RemoveNoneUsedGoto(Reflector.CodeModel.IBlockStatement block, int start) {
            if (block == null || block.Statements == null || block.Statements.Count < 1 || start >= block.Statements.Count) {
                return block;
            }
            Reflector.CodeModel.IGotoStatement gotoStatement = block.Statements[start] as Reflector.CodeModel.IGotoStatement;
            if (gotoStatement == null) {
                return block;
            }
            return block;
        }

        /// <summary>
        /// Builds one try statement for handler. Try, Finally and Fault start as empty blocks, so
        /// they are non-null even when no such handler exists. The try region is parsed first. Each
        /// catch or filter handler in exceptionHandlers with exactly the same try range then adds a
        /// clause, in table order. Finally and fault bodies come from FindHandlerOfType.
        /// </summary>
        private Reflector.CodeModel.ITryCatchFinallyStatement ParseTryCatchFinally(Reflector.CodeModel.IExceptionHandler handler) {
            Reflector.CodeModel.ITryCatchFinallyStatement statement = new Reflector.CodeModel.Memory.TryCatchFinallyStatement();
            statement.Try = new Reflector.CodeModel.Memory.BlockStatement();
            statement.Finally = new Reflector.CodeModel.Memory.BlockStatement();
            statement.Fault = new Reflector.CodeModel.Memory.BlockStatement();
            Reflector.CodeModel.IBlockStatement tryBlock = ParseBlockStatement(handler.TryOffset, handler.TryOffset + handler.TryLength);
            if (tryBlock.Statements.Count > 0) {
                tryBlock.Statements[0] = TranslateHelper.GetLabeledTrueStatement(tryBlock, 0);
            }
            statement.Try.Statements.AddRange(tryBlock.Statements);
            statement.Try.IlOffset = tryBlock.IlOffset;
            foreach (Reflector.CodeModel.IExceptionHandler other in exceptionHandlers) {
                if (other.Type == Reflector.CodeModel.ExceptionHandlerType.Catch && other.TryOffset == handler.TryOffset && other.TryLength == handler.TryLength) {
                    // On entry to a catch handler the runtime pushes the exception object, so a
                    // reference to a variable of the catch type is pushed for the handler's first
                    // instruction to consume.
                    Reflector.CodeModel.IVariableDeclaration catchVariable = CreateVariableDeclaration(other.CatchType);
                    PushExpression(CreateVarRefExp(catchVariable, -1));
                    Reflector.CodeModel.Memory.CatchClause catchClause = new Reflector.CodeModel.Memory.CatchClause();
                    catchClause.IlOffset = _Insts.Offset;
                    catchClause.Variable = catchVariable;
                    // The catch body starts at the cursor where the previous parse stopped, not at
                    // HandlerOffset, and runs to the end of this handler.
                    catchClause.Body = ParseBlockStatement(_Insts.Offset, other.HandlerOffset + other.HandlerLength);
                    statement.CatchClauses.Add(catchClause);
                }
                if (other.Type == Reflector.CodeModel.ExceptionHandlerType.Filter && other.TryOffset == handler.TryOffset && other.TryLength == handler.TryLength) {
                    // A filter handler declares no catch type, so its exception variable is typed
                    // as object. The clause body is parsed from HandlerOffset to the handler's
                    // end.
                    Reflector.CodeModel.IVariableDeclaration filterVariable = CreateVariableDeclaration(GetTypeRef("System", "Object"));
                    Reflector.CodeModel.ISnippetExpression condition = new Reflector.CodeModel.Memory.SnippetExpression();
                    condition.Value = "?";
                    PushExpression(CreateVarRefExp(filterVariable, -1));
                    Reflector.CodeModel.Memory.CatchClause filterClause = new Reflector.CodeModel.Memory.CatchClause();
                    filterClause.Variable = filterVariable;
                    filterClause.IlOffset = other.HandlerOffset;
                    filterClause.Condition = condition;
                    filterClause.Body = ParseBlockStatement(other.HandlerOffset, other.HandlerOffset + other.HandlerLength);
                    statement.CatchClauses.Add(filterClause);
                }
            }
            Reflector.CodeModel.IExceptionHandler finallyHandler = FindHandlerOfType(handler, Reflector.CodeModel.ExceptionHandlerType.Finally);
            if (finallyHandler != null) {
                Reflector.CodeModel.IBlockStatement finallyBlock = ParseBlockStatement(finallyHandler.HandlerOffset, finallyHandler.HandlerOffset + finallyHandler.HandlerLength);
                statement.Finally.Statements.AddRange(finallyBlock.Statements);
                statement.Finally.IlOffset = finallyBlock.IlOffset;
            }
            Reflector.CodeModel.IExceptionHandler faultHandler = FindHandlerOfType(handler, Reflector.CodeModel.ExceptionHandlerType.Fault);
            if (faultHandler != null) {
                Reflector.CodeModel.IBlockStatement faultBlock = ParseBlockStatement(faultHandler.HandlerOffset, faultHandler.HandlerOffset + faultHandler.HandlerLength);
                statement.Fault.Statements.AddRange(faultBlock.Statements);
                statement.Fault.IlOffset = faultBlock.IlOffset;
            }
            return statement;
        }

        /// <summary>
        /// Chooses which protected region starting at offset is parsed first, preferring the one
        /// that encloses the others. Only regions whose try ends strictly before end qualify, so
        /// when ParseTryCatchFinally reparses a try range, the handler for that same range is not
        /// chosen again. Between two finally regions the longer try wins, and between two
        /// non-finally regions the same rule applies.
        /// </summary>
        private Reflector.CodeModel.IExceptionHandler ParseExceptionHandler(int offset, int end) {
            Reflector.CodeModel.IExceptionHandler result = null;
            foreach (Reflector.CodeModel.IExceptionHandler handler in exceptionHandlers) {
                if (handler.TryOffset == offset && handler.TryOffset + handler.TryLength < end) {
                    if (result == null) {
                        result = handler;
                    } else if (handler.Type == Reflector.CodeModel.ExceptionHandlerType.Finally) {
                        if (result.Type == Reflector.CodeModel.ExceptionHandlerType.Finally) {
                            if (handler.TryLength > result.TryLength) {
                                result = handler;
                            }
                        } else {
                            // A finally replaces a chosen catch only when its try runs past the
                            // catch's end, handlers included. Example: try at 0x00 with length
                            // 0x10, catch handlers ending at 0x20, and a finally try of length
                            // 0x20. Since 0x20 is not past 0x20, the catch stays chosen and
                            // FindHandlerOfType later joins the finally to it. With length 0x30,
                            // the finally wins and the try/catch is parsed nested inside it.
                            int resultEnd = GetHandlerEnd(handler.TryOffset, result.TryLength);
                            if (handler.TryOffset + handler.TryLength > resultEnd) {
                                result = handler;
                            }
                        }
                    } else if (result.Type == Reflector.CodeModel.ExceptionHandlerType.Finally) {
                        // The mirror case: a catch or filter replaces a chosen finally only when
                        // its try plus handlers ends past the finally's try.
                        if (GetHandlerEnd(handler.TryOffset, handler.TryLength) > result.TryOffset + result.TryLength) {
                            result = handler;
                        }
                    } else if (handler.TryLength > result.TryLength) {
                        result = handler;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Values left on the expression stack are discarded, so none from earlier code leak into
        /// the statements parsed for this range.
        /// </summary>
        private Reflector.CodeModel.IStatement ParseStatementRange(int start, int end) {
            while (_ExpStack.Count != 0) {
                PopExpression();
            }
            return ParseLabeledGotoStatement(start, end);
        }

        /// <summary>
        /// Returns handler itself when it already has the wanted type. Otherwise it looks for a
        /// region of that type, starting at the same offset, whose try ends exactly where handler's
        /// try and its catch handlers end, which is how a try with both catch and finally clauses
        /// is laid out. Returns null when there is none.
        /// </summary>
        private Reflector.CodeModel.IExceptionHandler FindHandlerOfType(Reflector.CodeModel.IExceptionHandler handler, Reflector.CodeModel.ExceptionHandlerType type) {
            if (handler.Type == type) {
                return handler;
            }
            int end = GetHandlerEnd(handler.TryOffset, handler.TryLength);
            foreach (Reflector.CodeModel.IExceptionHandler other in exceptionHandlers) {
                if (other.Type == type && other.TryOffset == handler.TryOffset && other.TryOffset + other.TryLength == end) {
                    return other;
                }
            }
            return null;
        }

        /// <summary>
        /// Extends a try range over every catch or filter handler that shares exactly that range,
        /// keeping the largest handler end. Example: try at 0x00 with length 0x10 and catch
        /// handlers ending at 0x18 and 0x20 gives 0x20. With no such handlers the result is 0x10.
        /// </summary>
        private int GetHandlerEnd(int tryOffset, int tryLength) {
            int savedOffset = _Insts.Offset;
            int end = tryOffset + tryLength;
            foreach (Reflector.CodeModel.IExceptionHandler handler in exceptionHandlers) {
                if (handler.Type == Reflector.CodeModel.ExceptionHandlerType.Catch || handler.Type == Reflector.CodeModel.ExceptionHandlerType.Filter) {
                    if (handler.TryOffset == tryOffset && handler.TryLength == tryLength && end < handler.HandlerOffset + handler.HandlerLength) {
                        end = handler.HandlerOffset + handler.HandlerLength;
                    }
                }
            }
            _Insts.Offset = savedOffset;
            return end;
        }

        /// <summary>
        /// Passing no label collection skips the final pass, which unwraps labeled statements.
        /// </summary>
        internal static void SimplifyConditions(Reflector.CodeModel.IBlockStatement block, Reflector.CodeModel.IMethodDeclaration method) {
            SimplifyConditions(block, method, null);
        }

        /// <summary>
        /// Repeats four rewrites until a full round changes nothing. The outer loop catches chains
        /// that one round misses after a removal. Example: three adjacent if (a/b/c) goto L;
        /// statements become a || b after the first round and a || b || c after the second.
        /// </summary>
        private static void SimplifyConditions(Reflector.CodeModel.IBlockStatement block, Reflector.CodeModel.IMethodDeclaration method, Translater.LabelCollection labels) {
            bool changed = true;
            while (changed) {
                changed = false;
                // Rewrite one: if (a) goto L; followed by if (b) goto L; becomes if (a || b) goto
                // L;. The first may carry a label, but the second is read without looking through
                // labels, so a labeled second statement does not match and a jump target is not
                // merged away.
                for (int i = 0; i < block.Statements.Count - 1; i++) {
                    Reflector.CodeModel.IConditionStatement first = TranslateHelper.GetLabeledTrueStatement(block, i) as Reflector.CodeModel.Memory.ConditionStatement;
                    Reflector.CodeModel.IConditionStatement second = block.Statements[i + 1] as Reflector.CodeModel.Memory.ConditionStatement;
                    if (first != null && first.Then.Statements.Count == 1 && first.Else.Statements.Count == 0 && second != null && second.Then.Statements.Count == 1 && second.Else.Statements.Count == 0) {
                        Reflector.CodeModel.IGotoStatement firstGoto = first.Then.Statements[0] as Reflector.CodeModel.Memory.GotoStatement;
                        Reflector.CodeModel.IGotoStatement secondGoto = second.Then.Statements[0] as Reflector.CodeModel.Memory.GotoStatement;
                        if (firstGoto != null && secondGoto != null && firstGoto.Name == secondGoto.Name) {
                            Reflector.CodeModel.IBinaryExpression orExpression = new Reflector.CodeModel.Memory.BinaryExpression();
                            orExpression.Left = first.Condition;
                            orExpression.Operator = Reflector.CodeModel.BinaryOperator.BooleanOr;
                            orExpression.Right = second.Condition;
                            orExpression.IlOffset = -2;
                            first.Condition = orExpression;
                            block.Statements.RemoveAt(i + 1);
                            if (labels != null) {
                                labels.Remove(secondGoto.Name);
                            }
                            changed = true;
                        }
                    }
                }
                // Rewrite two: if (a) { if (b) S } becomes if (a && b) S. This applies when the
                // outer then-branch holds only the inner condition and neither has an else.
                for (int i = 0; i < block.Statements.Count; i++) {
                    Reflector.CodeModel.Memory.ConditionStatement outer = TranslateHelper.GetLabeledTrueStatement(block, i) as Reflector.CodeModel.Memory.ConditionStatement;
                    if (outer != null && outer.Then.Statements.Count == 1 && outer.Else.Statements.Count == 0) {
                        Reflector.CodeModel.Memory.ConditionStatement inner = outer.Then.Statements[0] as Reflector.CodeModel.Memory.ConditionStatement;
                        if (inner != null && inner.Else.Statements.Count == 0) {
                            Reflector.CodeModel.IBinaryExpression andExpression = new Reflector.CodeModel.Memory.BinaryExpression();
                            andExpression.Left = outer.Condition;
                            andExpression.Operator = Reflector.CodeModel.BinaryOperator.BooleanAnd;
                            andExpression.Right = inner.Condition;
                            andExpression.IlOffset = -2;
                            outer.Condition = andExpression;
                            outer.Then.Statements.Clear();
                            foreach (Reflector.CodeModel.IStatement innerStatement in inner.Then.Statements) {
                                outer.Then.Statements.Add(innerStatement);
                            }
                            changed = true;
                        }
                    }
                }
                // Rewrite three: if (a) goto L; if (b) S L: ... becomes if (!a && b) S. It
                // requires L to label the statement right after, and GetNegatedCondition must be
                // able to negate a. The dropped goto's name is passed to labels.Remove.
                for (int i = 0; i < block.Statements.Count - 2; i++) {
                    Reflector.CodeModel.Memory.ConditionStatement skipCondition = TranslateHelper.GetLabeledTrueStatement(block, i) as Reflector.CodeModel.Memory.ConditionStatement;
                    Reflector.CodeModel.Memory.ConditionStatement nextCondition = block.Statements[i + 1] as Reflector.CodeModel.Memory.ConditionStatement;
                    Reflector.CodeModel.Memory.LabeledStatement targetLabel = block.Statements[i + 2] as Reflector.CodeModel.Memory.LabeledStatement;
                    if (targetLabel != null && skipCondition != null && skipCondition.Then.Statements.Count == 1 && skipCondition.Else.Statements.Count == 0 && nextCondition != null && nextCondition.Else.Statements.Count == 0) {
                        Reflector.CodeModel.Memory.GotoStatement skipGoto = skipCondition.Then.Statements[0] as Reflector.CodeModel.Memory.GotoStatement;
                        if (skipGoto != null && skipGoto.Name == targetLabel.Name) {
                            Reflector.CodeModel.IExpression negated = TranslateHelper.GetNegatedCondition(skipCondition.Condition);
                            if (negated != null) {
                                skipCondition.Then.Statements.Remove(skipGoto);
                                if (labels != null) {
                                    labels.Remove(skipGoto.Name);
                                }
                                Reflector.CodeModel.IBinaryExpression combined = new Reflector.CodeModel.Memory.BinaryExpression();
                                combined.Left = negated;
                                combined.Operator = Reflector.CodeModel.BinaryOperator.BooleanAnd;
                                combined.Right = nextCondition.Condition;
                                combined.IlOffset = -2;
                                skipCondition.Condition = combined;
                                foreach (Reflector.CodeModel.IStatement nextStatement in nextCondition.Then.Statements) {
                                    skipCondition.Then.Statements.Add(nextStatement);
                                }
                                block.Statements.RemoveAt(i + 1);
                                changed = true;
                            }
                        }
                    }
                }
                // Rewrite four, only with a label collection. It walks backwards so that RemoveAt
                // does not shift statements not yet visited. Each labeled statement whose name
                // labels does not contain is replaced by its inner statement, or removed when it
                // has none.
                if (labels != null) {
                    for (int i = block.Statements.Count - 1; i >= 0; i--) {
                        Reflector.CodeModel.ILabeledStatement labeled = block.Statements[i] as Reflector.CodeModel.ILabeledStatement;
                        if (labeled != null && !labels.Contains(labeled.Name)) {
                            if (labeled.Statement != null) {
                                block.Statements[i] = labeled.Statement;
                            } else {
                                block.Statements.RemoveAt(i);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Passes every name handed out so far as the used list, then records the new name so later
        /// calls see it too.
        /// </summary>
        private string GetName(Reflector.CodeModel.IType type) {
            string[] usedNames = new string[_Names.Count];
            _Names.CopyTo(usedNames, 0);
            string name = NameResolver.GetName(type, usedNames);
            _Names.Add(name);
            return name;
        }

        /// <summary>
        /// Returns the local index written by a store-local opcode, taking the operand for the
        /// short and long forms; the operand must be a boxed int for the cast to succeed. Any other
        /// opcode gives -1, which matches no local. Example: Code.Stloc_S with Value 5 gives 5.
        /// </summary>
        private int GetInstValue(Reflector.CodeModel.IInstruction instruction) {
            switch (instruction.Code) {
                case Code.Stloc_0:
                    return 0;
                case Code.Stloc_1:
                    return 1;
                case Code.Stloc_2:
                    return 2;
                case Code.Stloc_3:
                    return 3;
                case Code.Stloc_S:
                    return (int)instruction.Value;
                case Code.Stloc:
                    return (int)instruction.Value;
                default:
                    return -1;
            }
        }

        /// <summary>
        /// Same mapping for load-local opcodes. The callers compare the result with a local index,
        /// so -1 cannot match a real local.
        /// </summary>
        private int GetLoadLocalIndex(Reflector.CodeModel.IInstruction instruction) {
            switch (instruction.Code) {
                case Code.Ldloc_0:
                    return 0;
                case Code.Ldloc_1:
                    return 1;
                case Code.Ldloc_2:
                    return 2;
                case Code.Ldloc_3:
                    return 3;
                case Code.Ldloc_S:
                    return (int)instruction.Value;
                case Code.Ldloc:
                    return (int)instruction.Value;
                default:
                    return -1;
            }
        }

        /// <summary>
        /// Returns the operand index for the local-address opcodes handled here, and -1 otherwise.
        /// </summary>
        private int GetLoadLocalAddressIndex(Reflector.CodeModel.IInstruction instruction) {
            switch (instruction.Code) {
                case Code.Ldloca_S:
                    return (int)instruction.Value;
                case 65037:
                    return (int)instruction.Value;
                default:
                    return -1;
            }
        }

        /// <summary>
        /// Argument index for load-argument opcodes, -1 otherwise. In an instance method, index 0
        /// is the receiver.
        /// </summary>
        private int GetLoadArgIndex(Reflector.CodeModel.IInstruction instruction) {
            switch (instruction.Code) {
                case Code.Ldarg_0:
                    return 0;
                case Code.Ldarg_1:
                    return 1;
                case Code.Ldarg_2:
                    return 2;
                case Code.Ldarg_3:
                    return 3;
                case Code.Ldarg_S:
                    return (int)instruction.Value;
                case 65033:
                    return (int)instruction.Value;
                default:
                    return -1;
            }
        }

        /// <summary>
        /// Argument index for store-argument opcodes, -1 otherwise.
        /// </summary>
        private int GetStoreArgIndex(Reflector.CodeModel.IInstruction instruction) {
            switch (instruction.Code) {
                case Code.Starg_S:
                    return (int)instruction.Value;
                case Code.Starg:
                    return (int)instruction.Value;
                default:
                    return -1;
            }
        }

        /// <summary>
        /// Tries to consume the instruction at the cursor when it loads local or its address, so
        /// the expression already on the stack is used instead of a reload. It refuses when that
        /// instruction is a branch target, or when MatchStringDataOffset matches from the next
        /// instruction. With addressOnly, only the address form is tried. With requireBranch, the
        /// following instruction must be a branch, otherwise the cursor is restored. Returns true
        /// with the cursor past the consumed instruction.
        /// </summary>
        private bool TryFoldAddressOf(int local, bool requireBranch, bool addressOnly) {
            Reflector.CodeModel.IInstruction current = _Insts.Current();
            if (!_Lables.Contains(current.Offset)) {
                int savedOffset = _Insts.Offset;
                _Insts.MoveNext();
                bool matchesStringData = MatchStringDataOffset();
                _Insts.Offset = savedOffset;
                if (!matchesStringData) {
                    // CanTreatLocalAsInline starts its walk after the instruction at the cursor,
                    // so this load itself does not count as a later read.
                    if (!addressOnly && GetLoadLocalIndex(current) == local && CanTreatLocalAsInline(local)) {
                        _Insts.MoveNext();
                        if (!requireBranch || TranslateHelper.IsBranchOpcode(_Insts.Current().Code)) {
                            return true;
                        }
                        _Insts.Offset = savedOffset;
                    }
                    if (GetLoadLocalAddressIndex(current) == local && CanTreatLocalAsInline(local)) {
                        _Insts.MoveNext();
                        if (!requireBranch || TranslateHelper.IsBranchOpcode(_Insts.Current().Code)) {
                            // For the address form, the popped top value is wrapped as &value and
                            // pushed back, so the stack depth stays the same.
                            Reflector.CodeModel.IAddressOfExpression addressOf = new Reflector.CodeModel.Memory.AddressOfExpression();
                            addressOf.Expression = PopExpression();
                            PushExpression(addressOf);
                            return true;
                        }
                        _Insts.Offset = savedOffset;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Asks whether local is left unread on every path starting after the instruction at the
        /// cursor. The cursor is restored afterwards, and each query gets a fresh visited set.
        /// </summary>
        private bool CanTreatLocalAsInline(int local) {
            int savedOffset = _Insts.Offset;
            _Insts.MoveNext();
            bool result = CanTreatLocalAsInline(local, _Insts.Offset, new System.Collections.Hashtable(), 0);
            _Insts.Offset = savedOffset;
            return result;
        }

        /// <summary>
        /// Walks forward from start along each reachable path, sharing visited so that each offset
        /// is examined once per query; a path that reaches a visited offset stops there and adds
        /// nothing. A path also ends at Code.Ret or Code.Throw, or at a store to local, because the
        /// old value is dead after it. Each call restores the cursor. The depth limit turns very
        /// deep branching into an ApplicationException.
        /// </summary>
        private bool CanTreatLocalAsInline(int local, int start, System.Collections.IDictionary visited, int depth) {
            if (depth > 100000) {
                throw new System.ApplicationException("Method too large");
            }
            int savedOffset = _Insts.Offset;
            _Insts.Offset = start;
            bool result = true;
            while (_Insts.Offset < _Insts.EndOffset) {
                Reflector.CodeModel.IInstruction instruction = _Insts.MoveNext();
                if (visited.Contains(instruction.Offset)) {
                    break;
                }
                visited.Add(instruction.Offset, null);
                int code = instruction.Code;
                if (code == Code.Ret || code == Code.Throw) {
                    break;
                }
                if (local == GetInstValue(instruction)) {
                    break;
                }
                // A read, or taking the address, of the local after the candidate point means its
                // value is still needed, so it cannot be folded into an expression. The one
                // exception is when the next instruction is Code.Initobj and its type is nullable;
                // in that case the walk just stops on this path.
                if (local == GetLoadLocalIndex(instruction) || local == GetLoadLocalAddressIndex(instruction)) {
                    Reflector.CodeModel.IInstruction next = _Insts.Current();
                    Reflector.CodeModel.IType nextType = next.Value as Reflector.CodeModel.IType;
                    if (next.Code == Code.Initobj && TranslateHelper.IsNullableType(nextType)) {
                        break;
                    }
                    result = false;
                    break;
                }
                // While the walk is inside a try region, that region's handlers can also run, so
                // each one is walked from its HandlerOffset as well.
                for (int i = 0; i < exceptionHandlers.Length; i++) {
                    Reflector.CodeModel.IExceptionHandler handler = exceptionHandlers[i];
                    if (_Insts.Offset >= handler.TryOffset && _Insts.Offset < handler.TryOffset + handler.TryLength && !CanTreatLocalAsInline(local, handler.HandlerOffset, visited, depth + 1)) {
                        result = false;
                        break;
                    }
                }
                if (!result) {
                    break;
                }
                // Unconditional branches and leaves move the walk to their target instead of
                // falling through.
                if (code == Code.Br_S || code == Code.Br || code == Code.Leave_S || code == Code.Leave) {
                    _Insts.Offset = (int)instruction.Value;
                    continue;
                }
                // Code.Br_S through Code.Blt_Un are checked on both the target and the fall-through.
                // Code.Br_S was already handled above, so only the remaining codes reach this branch. A
                // failure on either side makes the local not inlinable.
                if (code >= Code.Br_S && code <= Code.Blt_Un) {
                    if (!CanTreatLocalAsInline(local, (int)instruction.Value, visited, depth + 1)) {
                        result = false;
                        break;
                    }
                    // This recursion covers the fall-through and marks it visited, so when the
                    // loop resumes at that same offset it stops at once.
                    if (!CanTreatLocalAsInline(local, _Insts.Offset, visited, depth + 1)) {
                        result = false;
                        break;
                    }
                }
                // Each switch target is walked; execution can also fall through past a switch, and
                // the loop continues into that path.
                if (code == Code.Switch) {
                    int[] targets = (int[])instruction.Value;
                    for (int i = 0; i < targets.Length; i++) {
                        if (!CanTreatLocalAsInline(local, targets[i], visited, depth + 1)) {
                            result = false;
                            break;
                        }
                    }
                }
            }
            _Insts.Offset = savedOffset;
            return result;
        }

        /// <summary>
        /// Unlike GetInstValue, this covers stores to every kind of location listed, including
        /// arguments, fields, indirect targets and array elements, not only locals.
        /// </summary>
        private bool IsStoreInstruction(Reflector.CodeModel.IInstruction instruction) {
            switch (instruction.Code) {
                case Code.Stloc_0:
                case Code.Stloc_1:
                case Code.Stloc_2:
                case Code.Stloc_3:
                case Code.Starg_S:
                case Code.Stloc_S:
                case Code.Stind_Ref:
                case Code.Stind_I1:
                case Code.Stind_I2:
                case Code.Stind_I4:
                case Code.Stind_I8:
                case Code.Stind_R4:
                case Code.Stind_R8:
                case Code.Stfld:
                case Code.Stsfld:
                case Code.Stobj:
                case Code.Stelem_I:
                case Code.Stelem_I1:
                case Code.Stelem_I2:
                case Code.Stelem_I4:
                case Code.Stelem_I8:
                case Code.Stelem_R4:
                case Code.Stelem_R8:
                case Code.Stelem_Ref:
                case Code.Stelem_Any:
                case Code.Stind_I:
                case Code.Starg:
                case Code.Stloc:
                    return true;
                default:
                    return false;
            }
        }
    }
}
