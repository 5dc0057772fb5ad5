/*
 * Turns IL call, calli, field-load and branch instructions into code-model expressions and
 * statements for the partial Translater class. It works on three pieces of shared state: the
 * expression stack reached through PopExpression, PushExpression and _ExpStack, the instruction
 * cursor _Insts, and the label table _Lables. Calls are recognised by name and shape and become
 * array indexers, property reads and assignments, event attach and remove statements, operator
 * expressions, casts or plain invocations, and the statement translators fall back to the
 * expression translator for void calls. The pattern helpers read ahead by moving _Insts and put
 * the cursor back when a pattern does not match. In the call translators, arguments are taken
 * before GetCallTarget runs, matching IL, where the instance is pushed before its arguments.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Reflector.CodeModel;
using Reflector.CodeModel.Memory;

namespace Reflector.Translation
{
    sealed partial class Translater
    {
        /// <summary>
        /// Builds the expression for a call instruction whose Value is a method reference. The
        /// checks run in a fixed order: array accessors, then property getters, then operator
        /// methods by name, and only then a general invocation. A call that an earlier check turns
        /// into an indexer, property or operator never reaches the invocation code at the end.
        /// </summary>
        private IExpression TranslateCallExpression(IInstruction instruction)
        {
            IMethodReference method = (IMethodReference)instruction.Value;
            // Get and Address are the runtime-provided accessors on array types. Both are rendered
            // as element indexing through CreateArrayIndexer, using the instruction offset.
            if (method.Name == "Address" && method.DeclaringType is IArrayType)
            {
                return CreateArrayIndexer(method, instruction.Offset);
            }
            if (method.Name == "Get" && method.DeclaringType is IArrayType)
            {
                return CreateArrayIndexer(method, instruction.Offset);
            }
            // A get_ prefix alone is not enough. The resolved declaration must carry SpecialName,
            // and a property must be found by name and parameter types. Otherwise the call falls
            // through to the operator switch and then to a plain invocation.
            if (method.Name.StartsWith("get_"))
            {
                IMethodDeclaration declaration = method.Resolve();
                if (declaration != null && declaration.SpecialName)
                {
                    // Dropping four characters removes the get_ prefix, so get_Count looks for a
                    // property named Count.
                    string propertyName = method.Name.Substring(4);
                    IParameterDeclarationCollection parameters = method.Parameters;
                    // The parameter types are part of the lookup so that indexers overloaded on
                    // their index types resolve to the right declaration.
                    IType[] parameterTypes = TranslateHelper.GetParameterTypes(parameters);
                    IPropertyDeclaration property = TranslateHelper.FindPropertyDeclaration(method.DeclaringType as ITypeReference, propertyName, parameterTypes);
                    if (property != null)
                    {
                        // A getter with parameters becomes an indexer only for the type's default
                        // member property. Any other indexed getter falls through to a plain
                        // invocation.
                        if (parameters.Count > 0)
                        {
                            if (TranslateHelper.IsDefaultMemberProperty(property))
                            {
                                IPropertyIndexerExpression indexer = new PropertyIndexerExpression();
                                indexer.IlOffset = instruction.Offset;
                                // One index is taken per getter parameter. Inserting each at index
                                // 0 reverses the order they are taken, so for x[a, b], with b
                                // taken first, the list ends as a, b.
                                for (int i = 0; i < parameters.Count; i++)
                                {
                                    indexer.Indices.Insert(0, PopExpression());
                                }
                                IPropertyReferenceExpression propertyReference = new PropertyReferenceExpression();
                                propertyReference.Property = property;
                                // The indices are taken before GetCallTarget runs because the
                                // instance lies beneath the arguments on the IL stack.
                                propertyReference.Target = GetCallTarget(instruction);
                                // Here the indexer carries the instruction offset and the inner
                                // property reference gets -2. In the parameterless case below, the
                                // property reference is the outermost node and gets the
                                // instruction offset itself.
                                propertyReference.IlOffset = -2;
                                indexer.Target = propertyReference;
                                return indexer;
                            }
                        }
                        else
                        {
                            IPropertyReferenceExpression propertyReference = new PropertyReferenceExpression();
                            propertyReference.Property = property;
                            propertyReference.Target = GetCallTarget(instruction);
                            propertyReference.IlOffset = instruction.Offset;
                            return propertyReference;
                        }
                    }
                }
            }
            // Operator methods are recognised by their special names alone. Binary ones go to
            // CreateBinaryExpression and unary ones to CreateUnaryExpression, each with the call's
            // offset.
            switch (method.Name)
            {
                case "op_Equality":
                    {
                        // Only a method that IsNumericPairMethod accepts gives value equality. Any
                        // other op_Equality is shown as identity equality, and op_Inequality below
                        // follows the same rule.
                        return CreateBinaryExpression(TranslateHelper.IsNumericPairMethod(method) ? BinaryOperator.ValueEquality : BinaryOperator.IdentityEquality, instruction.Offset);
                    }
                case "op_Inequality":
                    {
                        return CreateBinaryExpression(TranslateHelper.IsNumericPairMethod(method) ? BinaryOperator.ValueInequality : BinaryOperator.IdentityInequality, instruction.Offset);
                    }
                case "op_Addition":
                    {
                        return CreateBinaryExpression(BinaryOperator.Add, instruction.Offset);
                    }
                case "op_Subtraction":
                    {
                        return CreateBinaryExpression(BinaryOperator.Subtract, instruction.Offset);
                    }
                case "op_Multiply":
                    {
                        return CreateBinaryExpression(BinaryOperator.Multiply, instruction.Offset);
                    }
                case "op_Division":
                    {
                        return CreateBinaryExpression(BinaryOperator.Divide, instruction.Offset);
                    }
                case "op_LessThan":
                    {
                        return CreateBinaryExpression(BinaryOperator.LessThan, instruction.Offset);
                    }
                case "op_GreaterThan":
                    {
                        return CreateBinaryExpression(BinaryOperator.GreaterThan, instruction.Offset);
                    }
                case "op_GreaterThanOrEqual":
                    {
                        return CreateBinaryExpression(BinaryOperator.GreaterThanOrEqual, instruction.Offset);
                    }
                case "op_LessThanOrEqual":
                    {
                        return CreateBinaryExpression(BinaryOperator.LessThanOrEqual, instruction.Offset);
                    }
                case "op_BitwiseOr":
                    {
                        return CreateBinaryExpression(BinaryOperator.BitwiseOr, instruction.Offset);
                    }
                case "op_BitwiseAnd":
                    {
                        return CreateBinaryExpression(BinaryOperator.BitwiseAnd, instruction.Offset);
                    }
                case "op_ExclusiveOr":
                    {
                        return CreateBinaryExpression(BinaryOperator.BitwiseExclusiveOr, instruction.Offset);
                    }
                case "op_BooleanAnd":
                    {
                        return CreateBinaryExpression(BinaryOperator.BooleanAnd, instruction.Offset);
                    }
                case "op_BooleanOr":
                    {
                        return CreateBinaryExpression(BinaryOperator.BooleanOr, instruction.Offset);
                    }
                case "op_Explicit":
                    {
                        // An explicit conversion becomes a cast, to the operator's return type,
                        // around its single operand.
                        return CreateCast(method.ReturnType.Type, PopExpression());
                    }
                case "op_Implicit":
                    {
                        // An implicit conversion adds nothing to the output. Its operand is
                        // returned unchanged as the value of the call.
                        return PopExpression();
                    }
                case "op_RightShift":
                    {
                        return CreateBinaryExpression(BinaryOperator.ShiftRight, instruction.Offset);
                    }
                case "op_LeftShift":
                    {
                        return CreateBinaryExpression(BinaryOperator.ShiftLeft, instruction.Offset);
                    }
                case "op_Modulus":
                    {
                        return CreateBinaryExpression(BinaryOperator.Modulus, instruction.Offset);
                    }
                case "op_UnaryNegation":
                    {
                        return CreateUnaryExpression(UnaryOperator.Negate, instruction.Offset);
                    }
                case "op_OnesComplement":
                    {
                        return CreateUnaryExpression(UnaryOperator.BitwiseNot, instruction.Offset);
                    }
                case "op_LogicalNot":
                    {
                        return CreateUnaryExpression(UnaryOperator.BooleanNot, instruction.Offset);
                    }
            }
            IMethodInvokeExpression invoke = new MethodInvokeExpression();
            invoke.IlOffset = -2;
            // The invocation's offset becomes the smallest non-negative offset among its
            // arguments, or the instruction's own offset if that is smaller, which places the call
            // at the earliest IL that built it. For example, a call at 20 with arguments from
            // offsets 12 and 16 gets 12, while arguments that are all at -2 leave it at 20.
            int firstOffset = instruction.Offset;
            // The parameters declared in the signature are taken first. Each is inserted at index
            // 0, so the list ends in declaration order.
            for (int i = 0; i < method.Parameters.Count; i++)
            {
                IExpression argument = PopExpression();
                invoke.Arguments.Insert(0, argument);
                if (argument.IlOffset >= 0 && argument.IlOffset < firstOffset)
                {
                    firstOffset = argument.IlOffset;
                }
            }
            // The extra arguments of a vararg call are not in the signature, so their count is
            // worked out from the stack depth. It uses GetStackDepthDelta from the cursor to
            // EndOffset. If that delta is Int32.MinValue, at most one extra argument is taken, and
            // only when the stack is not empty.
            if (method.CallingConvention == MethodCallingConvention.VariableArguments)
            {
                int stackDelta = GetStackDepthDelta(_Insts.Offset, _Insts.EndOffset);
                if (stackDelta != Int32.MinValue)
                {
                    // extraCount is the stack count, plus the delta, plus one for a non-void
                    // result, minus one for an instance call. For example, 4 expressions with a
                    // delta of -3 on a non-void instance method give 4 - 3 + 1 - 1 = 1 extra
                    // argument. Values of 0 or -1 take nothing, and anything below -1 throws.
                    int extraCount = _ExpStack.Count + stackDelta;
                    if (!TranslateHelper.IsVoidType(method.ReturnType.Type))
                    {
                        extraCount++;
                    }
                    if (method.HasThis)
                    {
                        extraCount--;
                    }
                    if (extraCount < -1)
                    {
                        throw new NotSupportedException("Variable arguments method call with more then -1 stack depth.");
                    }
                    for (int i = 0; i < extraCount; i++)
                    {
                        IExpression argument = PopExpression();
                        invoke.Arguments.Insert(0, argument);
                        if (argument.IlOffset >= 0 && argument.IlOffset < firstOffset)
                        {
                            firstOffset = argument.IlOffset;
                        }
                    }
                }
                else if (_ExpStack.Count > 0)
                {
                    IExpression argument = PopExpression();
                    invoke.Arguments.Insert(0, argument);
                    if (argument.IlOffset >= 0 && argument.IlOffset < firstOffset)
                    {
                        firstOffset = argument.IlOffset;
                    }
                }
            }
            invoke.IlOffset = firstOffset;
            // The method reference and its target are built only after every argument has been
            // taken. This leaves GetCallTarget to run last.
            IMethodReferenceExpression methodReference = (IMethodReferenceExpression)CreateMethodReferenceExpression(instruction);
            invoke.Method = methodReference;
            return invoke;
        }

        /// <summary>
        /// Builds a statement for a call instruction. It tries, in order, an array Set, an event
        /// add_ or remove_ accessor, a property setter, and finally a void call as an expression
        /// statement. A non-void call that matches none of these yields null.
        /// </summary>
        private IStatement TranslateCallStatement(IInstruction instruction)
        {
            IMethodReference method = (IMethodReference)instruction.Value;
            // Set is the runtime-provided setter on array types, and it becomes an element
            // assignment.
            if (method.Name == "Set" && method.DeclaringType is IArrayType)
            {
                return CreateArraySetStatement(method);
            }
            // An event accessor must resolve to a SpecialName method, and the event must be found
            // on the declaring type. Otherwise the call goes on to the property and void-call
            // checks. Resolve is called up to twice in this test.
            if (method.Name.StartsWith("add_") && method.Resolve() != null && method.Resolve().SpecialName)
            {
                // Strips the "add_" prefix. The "remove_" case below strips its seven characters
                // in the same way.
                string eventName = method.Name.Substring(4);
                IEventDeclaration eventDeclaration = FindEventDeclaration(method.DeclaringType as ITypeReference, eventName);
                if (eventDeclaration != null)
                {
                    IEventReferenceExpression eventReference = new EventReferenceExpression();
                    eventReference.Event = eventDeclaration;
                    eventReference.IlOffset = -2;
                    IAttachEventStatement attach = new AttachEventStatement();
                    // The listener is taken before GetCallTarget runs because the delegate
                    // argument sits above the instance on the IL stack. The target is then set
                    // through attach.Event, which is the eventReference just created.
                    attach.Listener = PopExpression();
                    attach.Event = eventReference;
                    attach.Event.Target = GetCallTarget(instruction);
                    attach.IlOffset = instruction.Offset;
                    return attach;
                }
            }
            if (method.Name.StartsWith("remove_") && method.Resolve() != null && method.Resolve().SpecialName)
            {
                string eventName = method.Name.Substring(7);
                IEventDeclaration eventDeclaration = FindEventDeclaration(method.DeclaringType as ITypeReference, eventName);
                if (eventDeclaration != null)
                {
                    IEventReferenceExpression eventReference = new EventReferenceExpression();
                    eventReference.Event = eventDeclaration;
                    eventReference.IlOffset = -2;
                    IRemoveEventStatement remove = new RemoveEventStatement();
                    remove.Listener = PopExpression();
                    remove.Event = eventReference;
                    remove.Event.Target = GetCallTarget(instruction);
                    remove.IlOffset = instruction.Offset;
                    return remove;
                }
            }
            // Only a property returned by ResolvePropertyForSetter turns the call into an
            // assignment. A null result sends the call straight to the void-call check.
            IPropertyDeclaration property = ResolvePropertyForSetter(method);
            if (property != null)
            {
                IParameterDeclarationCollection parameters = method.Parameters;
                // A setter with at most one parameter, the value, becomes a plain property
                // assignment. The value is taken first, then the target.
                if (parameters.Count <= 1)
                {
                    IAssignExpression assign = new AssignExpression();
                    assign.Expression = PopExpression();
                    assign.IlOffset = -2;
                    IPropertyReferenceExpression propertyReference = new PropertyReferenceExpression();
                    propertyReference.Property = property;
                    propertyReference.Target = GetCallTarget(instruction);
                    propertyReference.IlOffset = instruction.Offset;
                    assign.Target = propertyReference;
                    return TranslateHelper.CreateExpStatement(assign);
                }
                // For a setter with more parameters, only the default member property becomes an
                // indexer assignment; other indexed setters go on to the void-call path. The last
                // parameter is the value, so Count - 1 indices are taken after it. For example,
                // set_Item(i, j, v) takes v, then j, then i, giving the indices i, j.
                if (TranslateHelper.IsDefaultMemberProperty(property))
                {
                    IAssignExpression assign = new AssignExpression();
                    assign.Expression = PopExpression();
                    assign.IlOffset = -2;
                    IPropertyIndexerExpression indexer = new PropertyIndexerExpression();
                    indexer.IlOffset = instruction.Offset;
                    if (parameters.Count > 1)
                    {
                        for (int i = 0; i < parameters.Count - 1; i++)
                        {
                            indexer.Indices.Insert(0, PopExpression());
                        }
                    }
                    IPropertyReferenceExpression propertyReference = new PropertyReferenceExpression();
                    propertyReference.Property = property;
                    propertyReference.Target = GetCallTarget(instruction);
                    propertyReference.IlOffset = -2;
                    indexer.Target = propertyReference;
                    assign.Target = indexer;
                    return TranslateHelper.CreateExpStatement(assign);
                }
            }
            // Only void calls become expression statements here. The expression translator is
            // reused, so a void call that it recognises as an operator or property is wrapped in
            // the same way.
            if (TranslateHelper.IsVoidType(method.ReturnType.Type))
            {
                IExpression expression = TranslateCallExpression(instruction);
                if (expression != null)
                {
                    return TranslateHelper.CreateExpStatement(expression);
                }
            }
            return null;
        }

        /// <summary>
        /// For calli, the function pointer is on top of the IL stack, above the arguments, so it is
        /// taken first as the invoked expression. Then one argument is taken per parameter of the
        /// pointer, and each is inserted in front so the list ends in declaration order. For an
        /// instance signature, one more value is taken and discarded, and the invoked expression is
        /// replaced with a snippet expression. The invocation keeps the instruction's own offset.
        /// </summary>
        private IExpression TranslateCalliExpression(IInstruction instruction)
        {
            IFunctionPointer pointer = (IFunctionPointer)instruction.Value;
            IMethodInvokeExpression invoke = new MethodInvokeExpression();
            invoke.Method = PopExpression();
            invoke.IlOffset = instruction.Offset;
            for (int i = 0; i < pointer.Parameters.Count; i++)
            {
                invoke.Arguments.Insert(0, PopExpression());
            }
            if (pointer.HasThis)
            {
                PopExpression();
                ISnippetExpression snippet = new SnippetExpression();
                snippet.Value = "?";
                invoke.Method = snippet;
            }
            return invoke;
        }

        /// <summary>
        /// Only a calli whose pointer returns void becomes a statement. A non-void one returns
        /// null.
        /// </summary>
        private IStatement TranslateCalliStatement(IInstruction instruction)
        {
            IFunctionPointer pointer = (IFunctionPointer)instruction.Value;
            if (TranslateHelper.IsVoidType(pointer.ReturnType.Type))
            {
                IExpression expression = TranslateCalliExpression(instruction);
                if (expression != null)
                {
                    return TranslateHelper.CreateExpStatement(expression);
                }
            }
            return null;
        }

        /// <summary>
        /// This follows the IL stack order of an array Set call: the value on top, then the indices
        /// from last to first, then the array. The value has to be taken before the indices, so
        /// CreateAssignStatement receives the indexer before its indices and target are set.
        /// Parameters.Count - 1 leaves out the value parameter. For example, a two-dimensional Set
        /// takes the value, then j, then i, then the array.
        /// </summary>
        private IStatement CreateArraySetStatement(IMethodReference method)
        {
            IArrayIndexerExpression indexer = new ArrayIndexerExpression();
            IStatement statement = CreateAssignStatement(indexer, PopExpression(), -2);
            IParameterDeclarationCollection parameters = method.Parameters;
            for (int i = 0; i < parameters.Count - 1; i++)
            {
                indexer.Indices.Insert(0, PopExpression());
            }
            indexer.Target = PopExpression();
            indexer.IlOffset = -2;
            return statement;
        }

        /// <summary>
        /// Wraps a finished expression as a statement. Unary expressions, invocations and object
        /// creations stand on their own, except for calls to String.Concat. Anything else, and
        /// Concat, is assigned to a new variable declared with the expression's type. The
        /// non-short-circuit | operators still give the same result as ||.
        /// </summary>
        private IStatement ExpressionToStatement(IExpression expression)
        {
            bool isStatement = expression is IUnaryExpression | expression is IMethodInvokeExpression | expression is IObjectCreateExpression;
            IMethodInvokeExpression invoke = expression as IMethodInvokeExpression;
            if (invoke != null)
            {
                IMethodReferenceExpression methodReference = invoke.Method as IMethodReferenceExpression;
                if (methodReference != null)
                {
                    IMethodReference method = methodReference.Method;
                    if (method.Name == "Concat" && TranslateHelper.IsType(method.DeclaringType, "System", "String"))
                    {
                        isStatement = false;
                    }
                }
            }
            if (isStatement)
            {
                return TranslateHelper.CreateExpStatement(expression);
            }
            IAssignExpression assign = new AssignExpression();
            assign.Target = TranslateHelper.CreateVarDecExp(CreateVariableDeclaration(TranslateHelper.GetExpressionType(expression, DeclaringType())));
            assign.Expression = expression;
            assign.IlOffset = -2;
            return TranslateHelper.CreateExpStatement(assign);
        }

        /// <summary>
        /// Builds an if-goto statement for a conditional branch and then tries several short folds.
        /// A null result means a conditional expression was pushed onto the expression stack
        /// instead of returning a statement.
        /// </summary>
        private IStatement ParseConditionStatement(BinaryOperator binaryOperator, int branchTarget, int offset)
        {
            int target = branchTarget;
            IInstruction current = _Insts.Current();
            // If the instruction at the cursor is a br.s and the branch target is the offset
            // reached just past it, the two branches are merged. For example, a branch to 0x10
            // followed by br.s at 0x0E to 0x30 negates the operator, aims the goto at 0x30, and
            // consumes the br.s. Otherwise the cursor goes back to savedOffset.
            if (current.Code == Code.Br_S)
            {
                int savedOffset = _Insts.Offset;
                _Insts.MoveNext();
                if (target == _Insts.Offset)
                {
                    binaryOperator = TranslateHelper.GetContraryBinaryOperator(binaryOperator);
                    target = (int)current.Value;
                }
                else
                {
                    _Insts.Offset = savedOffset;
                }
            }
            // One label entry for the original target is removed, and one is added for the target
            // that remains after following chains of unconditional branches.
            _Lables.Remove(branchTarget);
            target = ResolveBranchTarget(target);
            _Lables.Add(target);
            IConditionStatement condition = new ConditionStatement();
            condition.Condition = CreateBinaryExpression(binaryOperator, offset);
            condition.IlOffset = condition.Condition.IlOffset;
            condition.Then = new BlockStatement();
            condition.Then.Statements.Add(ParseLabeledGotoStatement(target, offset));
            condition.Else = new BlockStatement();
            // The folds below apply only when exactly one expression is left on the stack and the
            // next instruction is a pop. resumeOffset remembers where to continue when an attempt
            // fails.
            if (_ExpStack.Count == 1)
            {
                int resumeOffset = _Insts.Offset;
                IInstruction next = _Insts.MoveNext();
                // The first fold: if the target is a ret that is the method's last instruction and
                // the top is a literal or a variable, the then-branch becomes a return built at
                // the ret. The pop is then consumed by resuming after it.
                if (next != null && next.Code == Code.Pop)
                {
                    int afterOffset = _Insts.Offset;
                    _Insts.Offset = target;
                    IInstruction targetInstruction = _Insts.MoveNext();
                    if (targetInstruction.Code == Code.Ret && _Insts.Offset == _Insts.EndOffset)
                    {
                        IExpression top = _ExpStack.Peek();
                        ILiteralExpression literal = top as ILiteralExpression;
                        IVariableReferenceExpression variable = top as IVariableReferenceExpression;
                        if (literal != null || variable != null)
                        {
                            condition.Then.Statements.Clear();
                            condition.Then.Statements.Add(CreateReturn(targetInstruction.Offset));
                            resumeOffset = afterOffset;
                        }
                    }
                    else
                    {
                        _Insts.Offset = afterOffset;
                        // For an identity-inequality branch with a literal on top and a stack
                        // growth of exactly one up to the target, a conditional expression is
                        // built instead. The literal becomes Else. ParseStatement(target) must
                        // yield no statement and leave exactly one expression, which becomes Then,
                        // and any other outcome throws.
                        if (binaryOperator == BinaryOperator.IdentityInequality)
                        {
                            if (_ExpStack.Peek() is ILiteralExpression && GetStackDepthDelta(_Insts.Offset, target) == 1)
                            {
                                IConditionExpression conditionExpression = new ConditionExpression();
                                conditionExpression.Condition = condition.Condition;
                                conditionExpression.Else = PopExpression();
                                conditionExpression.IlOffset = offset;
                                if (ParseStatement(target) != null || _ExpStack.Count != 1)
                                {
                                    throw new NotSupportedException("Failed to handle finalizing statement when translating branch.");
                                }
                                conditionExpression.Then = PopExpression();
                                PushExpression(conditionExpression);
                                return null;
                            }
                            // If a variable is on top and the next instruction is a rethrow ending
                            // exactly at the target, the condition is negated and the then-branch
                            // becomes a throw at the rethrow's offset. If GetNegatedCondition
                            // returns null or the shape differs, the cursor goes back to just
                            // after the pop.
                            if (_ExpStack.Peek() is IVariableReferenceExpression)
                            {
                                IInstruction throwInstruction = _Insts.MoveNext();
                                if (throwInstruction.Code == Code.Rethrow && _Insts.Offset == target)
                                {
                                    IExpression negated = TranslateHelper.GetNegatedCondition(condition.Condition);
                                    if (negated != null)
                                    {
                                        condition.Condition = negated;
                                        condition.Then.Statements.Clear();
                                        Reflector.CodeModel.Memory.ThrowExceptionStatement throwStatement = new Reflector.CodeModel.Memory.ThrowExceptionStatement();
                                        throwStatement.IlOffset = throwInstruction.Offset;
                                        condition.Then.Statements.Add(throwStatement);
                                        return condition;
                                    }
                                }
                                _Insts.Offset = afterOffset;
                            }
                        }
                    }
                }
                // The last fold: a neg or not at resumeOffset whose next instruction starts at the
                // target, with an int literal on top. The literal is removed from the stack and
                // becomes Then, and Else is its negation or complement. For example, 5 with neg
                // gives cond ? 5 : -5, and 5 with not gives cond ? 5 : -6.
                _Insts.Offset = resumeOffset;
                IInstruction negation = _Insts.MoveNext();
                if (negation != null)
                {
                    if (negation.Code == Code.Neg || negation.Code == Code.Not)
                    {
                        IInstruction following = _Insts.Current();
                        if (following != null && following.Offset == target)
                        {
                            ILiteralExpression literalValue = _ExpStack.Peek() as ILiteralExpression;
                            if (literalValue != null && literalValue.Value is int)
                            {
                                _ExpStack.Pop();
                                int value = (int)literalValue.Value;
                                IConditionExpression conditional = new ConditionExpression();
                                conditional.Condition = condition.Condition;
                                conditional.Then = literalValue;
                                conditional.IlOffset = offset;
                                switch (negation.Code)
                                {
                                    case Code.Neg:
                                        {
                                            conditional.Else = TranslateHelper.CreateLitExp(-value);
                                            break;
                                        }
                                    case Code.Not:
                                        {
                                            conditional.Else = TranslateHelper.CreateLitExp(~value);
                                            break;
                                        }
                                }
                                PushExpression(conditional);
                                return null;
                            }
                        }
                    }
                }
                // No fold matched, so the cursor returns to just after the branch and the plain
                // if-goto is returned.
                _Insts.Offset = resumeOffset;
            }
            return condition;
        }

        /// <summary>
        /// Follows a chain of br and br.s instructions to its final destination and always restores
        /// the cursor. For example, 0x10 br.s 0x20 and 0x20 br 0x40, with an ordinary instruction
        /// at 0x40, resolve 0x10 to 0x40. A branch whose target is its own offset stops the
        /// recursion. An offset that does not hold an unconditional branch is returned unchanged.
        /// </summary>
        private int ResolveBranchTarget(int offset)
        {
            int savedOffset = _Insts.Offset;
            _Insts.Offset = offset;
            IInstruction instruction = _Insts.Current();
            if (instruction.Code == Code.Br_S || instruction.Code == Code.Br)
            {
                int target = (int)instruction.Value;
                if (offset != target)
                {
                    target = ResolveBranchTarget(target);
                }
                offset = target;
            }
            _Insts.Offset = savedOffset;
            return offset;
        }

        /// <summary>
        /// An IL switch jumps to targets[i] when the value equals i, so case i gets the literal i
        /// and a goto to that target. For example, targets {0x20, 0x30} give case 0: goto 0x20 and
        /// case 1: goto 0x30. Each case body records its target as its offset.
        /// </summary>
        private IStatement CreateSwitchStatement(int[] targets)
        {
            ISwitchStatement switchStatement = new SwitchStatement();
            switchStatement.Expression = PopExpression();
            for (int i = 0; i < targets.Length; i++)
            {
                ILiteralExpression literal = new LiteralExpression();
                literal.Value = i;
                literal.IlOffset = -2;
                IConditionCase conditionCase = new ConditionCase();
                conditionCase.Condition = literal;
                conditionCase.Body = new BlockStatement();
                conditionCase.Body.IlOffset = targets[i];
                conditionCase.Body.Statements.Add(ParseLabeledGotoStatement(targets[i], -1));
                switchStatement.Cases.Add(conditionCase);
            }
            return switchStatement;
        }

        /// <summary>
        /// Takes one operand from the stack and tags the node with the caller's offset.
        /// </summary>
        private IExpression CreateUnaryExpression(UnaryOperator unaryOperator, int offset)
        {
            IUnaryExpression unary = new UnaryExpression();
            unary.Operator = unaryOperator;
            unary.Expression = PopExpression();
            unary.IlOffset = offset;
            return unary;
        }

        /// <summary>
        /// Used by the general invocation after all arguments have been taken, so GetCallTarget
        /// runs last.
        /// </summary>
        private IExpression CreateMethodReferenceExpression(IInstruction instruction)
        {
            IMethodReferenceExpression reference = new MethodReferenceExpression();
            reference.Method = (IMethodReference)instruction.Value;
            reference.Target = GetCallTarget(instruction);
            reference.IlOffset = instruction.Offset;
            return reference;
        }

        /// <summary>
        /// Builds a method reference without touching the stack: an instance method gets a this
        /// reference, and a static one gets its declaring type. The cached-delegate fold calls it
        /// for an ldftn already checked to be static, so the type branch applies there.
        /// </summary>
        private IExpression CreateMethodReferenceWithTarget(IInstruction instruction)
        {
            IMethodReference method = (IMethodReference)instruction.Value;
            IMethodReferenceExpression reference = new MethodReferenceExpression();
            reference.Method = method;
            reference.IlOffset = instruction.Offset;
            if (method.HasThis)
            {
                reference.Target = new ThisReferenceExpression();
                reference.Target.IlOffset = -2;
                return reference;
            }
            else
            {
                ITypeReferenceExpression typeReference = new TypeReferenceExpression();
                typeReference.Type = (ITypeReference)method.DeclaringType;
                reference.Target = typeReference;
            }
            return reference;
        }

        /// <summary>
        /// The target is taken from the stack only for an instance method. A static method's
        /// reference keeps no target.
        /// </summary>
        private IExpression CreateMethodReferenceFromStack(IInstruction instruction)
        {
            IMethodReference method = (IMethodReference)instruction.Value;
            IMethodReferenceExpression reference = new MethodReferenceExpression();
            reference.Method = method;
            reference.IlOffset = instruction.Offset;
            if (method.HasThis)
            {
                reference.Target = PopExpression();
            }
            return reference;
        }

        private IExpression CreateTypeReferenceExpression(ITypeReference type)
        {
            ITypeReferenceExpression reference = new TypeReferenceExpression();
            reference.Type = type;
            return reference;
        }

        /// <summary>
        /// A static field is referenced through its declaring type. The cached-delegate fold calls
        /// this three times so that each use gets its own node.
        /// </summary>
        private IExpression CreateStaticFieldReference(IFieldReference field)
        {
            IFieldReferenceExpression reference = new FieldReferenceExpression();
            reference.Field = field;
            reference.Target = CreateTypeReferenceExpression((ITypeReference)field.DeclaringType);
            reference.IlOffset = -2;
            return reference;
        }

        /// <summary>
        /// A field load first tries the cached-delegate fold, which can consume several further
        /// instructions. Only if that returns null is a plain field reference built with
        /// GetFieldTarget.
        /// </summary>
        private IExpression TranslateFieldLoad(IInstruction instruction)
        {
            IExpression delegateCreation = TryTranslateDelegateCreation(instruction);
            if (delegateCreation != null)
            {
                return delegateCreation;
            }
            IFieldReference field = (IFieldReference)instruction.Value;
            IExpression target = GetFieldTarget(instruction);
            return CreateFieldReferenceExpression(field, target, instruction.Offset);
        }

        private IExpression CreateFieldReferenceExpression(IFieldReference field, IExpression target, int offset)
        {
            IFieldReferenceExpression reference = new FieldReferenceExpression();
            reference.Field = field;
            reference.Target = target;
            reference.IlOffset = offset;
            return reference;
        }

        /// <summary>
        /// Recognises a lazily cached static delegate built after the given field load of F:
        /// brtrue.s L; ldnull; ldftn M; newobj D::.ctor; stsfld F; br.s L; L: ldsfld F. This
        /// becomes F != null ? F : (F = new D(M)). Any mismatch puts the cursor back and returns
        /// null, so the caller translates the load normally.
        /// </summary>
        private IExpression TryTranslateDelegateCreation(IInstruction instruction)
        {
            int savedOffset = _Insts.Offset;
            IFieldReference field = (IFieldReference)instruction.Value;
            if (TranslateHelper.IsCachedAnonymousDelegateName(field.Name))
            {
                IInstruction branch = _Insts.MoveNext();
                if (branch.Code == Code.Brtrue_S && _Insts.MoveNext().Code == Code.Ldnull)
                {
                    IInstruction loadFunction = _Insts.MoveNext();
                    if (loadFunction.Code == Code.Ldftn)
                    {
                        IMethodReference targetMethod = (IMethodReference)loadFunction.Value;
                        // The loaded method must be static, declared in the current type, and
                        // accepted by MatchesCompilerGeneratedName against the method being
                        // translated.
                        if (!targetMethod.HasThis && targetMethod.DeclaringType.Equals(DeclaringType()) && TranslateHelper.MatchesCompilerGeneratedName(targetMethod, Method))
                        {
                            IInstruction create = _Insts.MoveNext();
                            if (create.Code == Code.Newobj)
                            {
                                IMethodReference constructor = (IMethodReference)create.Value;
                                if (TranslateHelper.IsDelegateConstructor(constructor))
                                {
                                    IInstruction store = _Insts.MoveNext();
                                    if (store.Code == Code.Stsfld && field.Equals(store.Value))
                                    {
                                        IInstruction jump = _Insts.MoveNext();
                                        if (jump.Code == Code.Br_S)
                                        {
                                            int labelOffset = _Insts.Offset;
                                            // Both branches must land on the label right after the
                                            // br.s, and the label table must hold 2 for it,
                                            // matching those two branches. Once the closing ldsfld
                                            // matches, Remove is called once for each of them.
                                            if (labelOffset.Equals(jump.Value) && labelOffset.Equals(branch.Value) && _Lables[labelOffset] == 2)
                                            {
                                                IInstruction load = _Insts.MoveNext();
                                                if (load.Code == Code.Ldsfld && field.Equals(load.Value))
                                                {
                                                    _Lables.Remove(labelOffset);
                                                    _Lables.Remove(labelOffset);
                                                    // The delegate's method, target and offset are
                                                    // copied from the ldftn reference, whose target is a
                                                    // type reference because the method is static.
                                                    IMethodReferenceExpression methodReference = (IMethodReferenceExpression)CreateMethodReferenceWithTarget(loadFunction);
                                                    IDelegateCreateExpression delegateCreate = new DelegateCreateExpression();
                                                    delegateCreate.DelegateType = (ITypeReference)constructor.DeclaringType;
                                                    delegateCreate.Method = methodReference.Method;
                                                    delegateCreate.Target = methodReference.Target;
                                                    delegateCreate.IlOffset = methodReference.IlOffset;
                                                    IAssignExpression assign = new AssignExpression();
                                                    assign.Target = CreateStaticFieldReference(field);
                                                    assign.Expression = delegateCreate;
                                                    assign.IlOffset = -2;
                                                    IBinaryExpression comparison = new BinaryExpression();
                                                    comparison.Operator = BinaryOperator.IdentityInequality;
                                                    comparison.Left = CreateStaticFieldReference(field);
                                                    comparison.Right = TranslateHelper.CreateLitExp(null);
                                                    comparison.IlOffset = -2;
                                                    IConditionExpression conditional = new ConditionExpression();
                                                    conditional.Condition = comparison;
                                                    conditional.Then = CreateStaticFieldReference(field);
                                                    conditional.Else = assign;
                                                    conditional.IlOffset = -2;
                                                    return conditional;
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
            _Insts.Offset = savedOffset;
            return null;
        }

        /// <summary>
        /// Recognises a lifted call to a static two-parameter op_ method on two nullable arguments,
        /// starting after the load of leftArgument. The first local must have its address loaded
        /// before get_HasValue and again before GetValueOrDefault. The second local must be loaded
        /// just before the operator call. A result of -1 from GetInstValue, GetLoadArgIndex or the
        /// local-index helpers ends the match.
        /// </summary>
        private IExpression TryTranslateLiftedOperatorCall(int leftArgument)
        {
            int savedOffset = _Insts.Offset;
            int leftLocal = GetInstValue(_Insts.MoveNext());
            if (leftLocal != -1)
            {
                int rightArgument = GetLoadArgIndex(_Insts.MoveNext());
                if (rightArgument != -1)
                {
                    int rightLocal = GetInstValue(_Insts.MoveNext());
                    if (rightLocal != -1 && leftLocal == GetLoadLocalAddressIndex(_Insts.MoveNext()))
                    {
                        IInstruction hasValueCall = _Insts.MoveNext();
                        if (hasValueCall.Code == Code.Call)
                        {
                            IMethodReference hasValueMethod = (IMethodReference)hasValueCall.Value;
                            if (hasValueMethod.HasThis && hasValueMethod.Name == "get_HasValue" && hasValueMethod.Parameters.Count == 0 && TranslateHelper.IsNullableType(hasValueMethod.DeclaringType))
                            {
                                IInstruction branch = _Insts.MoveNext();
                                // The brtrue.s must skip an ldc.i4.0 and the instruction after it.
                                // That instruction must end exactly at the brtrue.s target, and
                                // its own target must be the offset just past the operator call.
                                // For example, brtrue.s to 0x20, ldc.i4.0 at 0x1D, and br.s at
                                // 0x1E to 0x2C, where the call ends.
                                if (branch.Code == Code.Brtrue_S && _Insts.MoveNext().Code == Code.Ldc_I4_0)
                                {
                                    IInstruction elseInstruction = _Insts.MoveNext();
                                    if (elseInstruction != null && _Insts.Offset == (int)branch.Value && leftLocal == GetLoadLocalAddressIndex(_Insts.MoveNext()))
                                    {
                                        IInstruction valueCall = _Insts.MoveNext();
                                        if (valueCall.Code == Code.Call)
                                        {
                                            IMethodReference valueMethod = (IMethodReference)valueCall.Value;
                                            if (valueMethod.HasThis && valueMethod.Name == "GetValueOrDefault" && hasValueMethod.Parameters.Count == 0 && TranslateHelper.IsNullableType(valueMethod.DeclaringType) && rightLocal == GetLoadLocalIndex(_Insts.MoveNext()))
                                            {
                                                IInstruction operatorCall = _Insts.MoveNext();
                                                if (operatorCall.Code == Code.Call)
                                                {
                                                    IMethodReference operatorMethod = (IMethodReference)operatorCall.Value;
                                                    // Both locals must pass CanTreatLocalAsInline. The
                                                    // result invokes the operator directly on the two
                                                    // argument expressions and uses the operator call's
                                                    // offset.
                                                    if (!operatorMethod.HasThis && operatorMethod.Parameters.Count == 2 && operatorMethod.Name.StartsWith("op_") && _Insts.Offset == (int)elseInstruction.Value && CanTreatLocalAsInline(leftLocal) && CanTreatLocalAsInline(rightLocal))
                                                    {
                                                        IMethodInvokeExpression invoke = new MethodInvokeExpression();
                                                        invoke.Method = CreateMethodReferenceExpression(operatorCall);
                                                        invoke.Arguments.Add(CreateRefExp(leftArgument, -2));
                                                        invoke.Arguments.Add(CreateRefExp(rightArgument, -2));
                                                        invoke.IlOffset = operatorCall.Offset;
                                                        return invoke;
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
            // Any mismatch restores the cursor so the caller can translate these instructions one
            // by one.
            _Insts.Offset = savedOffset;
            return null;
        }
    }
}
