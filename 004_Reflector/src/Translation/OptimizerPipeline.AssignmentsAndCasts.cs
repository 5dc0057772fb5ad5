/*
 * Rewrites a method's code model tree in place with five nested visitor passes. One merges a
 * chained assignment through a temporary into the statement after it. One adds casts wherever a
 * value's type can't be assigned to where it goes, and turns `x = x + 1` into `++x`. One drops
 * casts whose inner type already fits, and one reshapes casts around null, enum, pointer, shift,
 * stackalloc and conditional expressions and turns `as` tests against null into `is` tests. The
 * last two turn direct constructor calls into `new` assignments and hand blocks to
 * `Translater.ParseArrayAssign`. The only per-pass state is `AssignStatementOptimizer.returnType`,
 * which must be set before the return statements it coerces are visited.
 */
using System;

using Reflector.CodeModel;
using Reflector.Cloning;

namespace Reflector.Translation
{
    internal partial class OptimizerPipeline : CodeModelRewriter
    {
        /// <summary>
        /// Merges `a = (t = expr); b = t;` into `b = (a = expr);` and removes the second statement.
        /// This happens only when the second statement reads exactly the variable the inner
        /// assignment wrote, and the checker reports that variable as unused in it for the current
        /// method.
        /// </summary>
        private class AssignExpressionOptimizer : CodeRewriterBase
        {
            public override IStatement VisitBlockStatement(IBlockStatement exp)
            {
                IMethodDeclaration decl = (IMethodDeclaration) this.GetCurrentMember();
                // The bound `Count - 1` keeps `i + 1` in range and is re-read after each
                // `RemoveAt`, so an empty or single-statement block skips the loop. After a merge
                // `i` still advances, so the merged statement is not paired again with the
                // statement that moved up behind it.
                for (int i = 0; i < exp.Statements.Count - 1; i++)
                {
                    // A null result means the statement is not an assignment this pass can use;
                    // both neighbours must yield one.
                    IAssignExpression assign = TranslateHelper.GetAssignExp(exp.Statements[i]);
                    IAssignExpression next = TranslateHelper.GetAssignExp(exp.Statements[i + 1]);
                    if ((next != null) && (assign != null))
                    {
                        IAssignExpression assignTemp = assign.Expression as IAssignExpression;

                        if (assignTemp != null)
                        {
                            IVariableReferenceExpression refTemp = assignTemp.Target as IVariableReferenceExpression;
                            if (refTemp != null)
                            {
                                // Example: `a = (t = f()); b = t;` passes when `t = f()` is the
                                // nested assignment, `t` is a variable reference and `b = t` reads
                                // that same `t`.
                                if ((assignTemp.Target.Equals(next.Expression)) && !VariableUsageChecker.IsVariableUsedIn(refTemp.Variable.Resolve(), (IExpression) next, decl))
                                {
                                    // The order matters: the inner target must take `a` before the
                                    // outer target is overwritten with `b`, or `a` would be lost.
                                    // The result is `b = (a = f())`.
                                    assignTemp.Target = assign.Target;
                                    assign.Target = next.Target;
                                    exp.Statements.RemoveAt(i + 1);
                                }
                            }
                        }
                    }
                }
                // The base visit runs after the merge, so nested blocks are processed too.
                return base.VisitBlockStatement(exp);
            }
        }

        /// <summary>
        /// Inserts casts so that values fit their destination: return values, assignment right-hand
        /// sides, property and array indices, call and constructor arguments. It also shortens
        /// add/subtract-by-one assignments to pre-increment or pre-decrement.
        /// </summary>
        private class AssignStatementOptimizer : CodeRewriterBase
        {
            /// <summary>
            /// Return type of the method or anonymous method being visited. Return statements
            /// coerce to it, so it must be set before their bodies are walked.
            /// </summary>
            private IType returnType;

            public override IMethodDeclaration VisitMethodDeclaration(IMethodDeclaration methodDecl)
            {
                // This is set before the base visit because the return statements inside are
                // reached during that visit.
                this.returnType = methodDecl.ReturnType.Type;
                return base.VisitMethodDeclaration(methodDecl);
            }

            public override IStatement VisitMethodReturnStatement(IMethodReturnStatement returnStmt)
            {
                IMethodDeclaration method = (IMethodDeclaration) this.GetCurrentMember();
                // The returned expression is wrapped in a cast only when `CoerceExpression` finds
                // its type is not assignable to the current return type.
                returnStmt.Expression = this.CoerceExpression(returnStmt.Expression, this.returnType);
                return base.VisitMethodReturnStatement(returnStmt);
            }

            public override IExpression VisitAssignExpression(IAssignExpression assignExp)
            {
                // When the assignment writes through a dereference, the right-hand side is not
                // coerced. For every other target, the value is coerced to the target's type.
                if (!(assignExp.Target is IAddressDereferenceExpression))
                {
                    IType targetType = TranslateHelper.GetExpressionType(assignExp.Target, this.GetContainingType());
                    assignExp.Expression = this.CoerceExpression(assignExp.Expression, targetType);
                }

                // This check runs after coercion. If coercion wrapped the value in a cast, it is
                // no longer a binary expression and no increment rewrite happens.
                IBinaryExpression binopExp = assignExp.Expression as IBinaryExpression;
                if (binopExp != null)
                {
                    // Only `x = x + lit` or `x = x - lit` qualifies, with the target equal to the
                    // left operand, not the right.
                    if (((binopExp.Operator == BinaryOperator.Add) || (binopExp.Operator == BinaryOperator.Subtract)) && assignExp.Target.Equals(binopExp.Left))
                    {
                        ILiteralExpression oneExp = binopExp.Right as ILiteralExpression;
                        if (oneExp != null)
                        {
                            if (oneExp.Value != null)
                            {
                                if (oneExp.Value.Equals((Int32) 1) || oneExp.Value.Equals((Int32) 1) ||
                                    oneExp.Value.Equals((Single) 1) || oneExp.Value.Equals((Double) 1) || oneExp.Value.Equals('\u0001'))
                                {
                                    // The new unary node reuses the left operand node and keeps
                                    // the binary node's offset.
                                    IUnaryExpression newExp = new Reflector.CodeModel.Memory.UnaryExpression();
                                    newExp.Expression = binopExp.Left;
                                    newExp.IlOffset = binopExp.IlOffset;
                                    switch (binopExp.Operator)
                                    {
                                        case BinaryOperator.Add:
                                            newExp.Operator = UnaryOperator.PreIncrement;
                                            break;
                                        case BinaryOperator.Subtract:
                                            newExp.Operator = UnaryOperator.PreDecrement;
                                            break;
                                    }
                                    // The unary form is returned only for numeric, char or pointer
                                    // targets and is not visited further. Otherwise the original
                                    // assignment goes to the base visit.
                                    if (this.CanApplyUnary(newExp.Expression, newExp.Operator))
                                        return newExp;
                                }
                            }
                        }
                    }
                }

                return base.VisitAssignExpression(assignExp);
            }

            /// <summary>
            /// Returns `exp` unchanged, `exp` with its dereferenced address recast, or `exp`
            /// wrapped in a new cast to `targetType`. A null expression, a null target type or a
            /// literal is returned unchanged.
            /// </summary>
            private IExpression CoerceExpression(IExpression exp, IType targetType)
            {
                if ((exp != null) && (targetType != null))
                {
                    if (exp is ILiteralExpression)
                        return exp;

                    IAddressDereferenceExpression addressDerefExp = exp as IAddressDereferenceExpression;
                    // For a dereference such as `*p`, the address is retyped rather than the value
                    // cast. Example: when the dereferenced type is not assignable to `int`, `*p`
                    // becomes `*(int*)p`, reusing an existing cast on `p` if there is one.
                    if (addressDerefExp != null)
                    {
                        IType addressType = TranslateHelper.GetExpressionType(exp, this.GetContainingType());
                        if (this.IsFullyResolvable(addressType) && !TranslateHelper.IsAssignableTo(targetType, addressType))
                        {
                            ICastExpression cast = addressDerefExp.Expression as ICastExpression;
                            // When the address already has a cast, only its target type is
                            // replaced, so no second cast is stacked.
                            if (cast == null)
                            {
                                cast = new Reflector.CodeModel.Memory.CastExpression();
                                cast.Expression = addressDerefExp.Expression;
                                cast.IlOffset = -2;
                                addressDerefExp.Expression = cast;
                            }
                            IPointerType newAddress = new Reflector.CodeModel.Memory.PointerType();
                            newAddress.ElementType = targetType;

                            cast.TargetType = newAddress;

                            // The dereference node is mutated in place and returned as is.
                            return exp;
                        }
                    }

                    // By-reference types are compared by their element type, so a `ref int`
                    // destination is treated as `int`.
                    IReferenceType refType = targetType as IReferenceType;
                    if (refType != null)
                        targetType = refType.ElementType;

                    // A void destination gets no cast.
                    if (!TranslateHelper.IsVoidType(targetType))
                    {
                        IType expType = TranslateHelper.GetExpressionType(exp, this.GetContainingType());
                        refType = expType as IReferenceType;
                        if (refType != null)
                            expType = refType.ElementType;

                        // `targetType` is checked again because an element type can be null. A
                        // cast is added only when the value's type fully resolves and is not
                        // assignable to the destination.
                        if ((targetType != null) && this.IsFullyResolvable(expType) && !TranslateHelper.IsAssignableTo(targetType, expType))
                        {
                            return TranslateHelper.CreateCastExp(targetType, exp);
                        }
                    }
                }
                return exp;
            }

            /// <summary>
            /// The outer return type is saved and restored, so returns inside the anonymous method
            /// coerce to its own return type. Returns later in the enclosing method still use the
            /// method's type.
            /// </summary>
            public override IExpression VisitAnonymousMethodExpression(IAnonymousMethodExpression anonymousExp)
            {
                IType oldTarget = this.returnType;
                this.returnType = anonymousExp.ReturnType.Type;
                IExpression exp = base.VisitAnonymousMethodExpression(anonymousExp);
                this.returnType = oldTarget;
                return exp;
            }

            public override IExpression VisitPropertyIndexerExpression(IPropertyIndexerExpression indexerExp)
            {
                IParameterDeclarationCollection paramDecls = indexerExp.Target.Property.Parameters;
                // Indices are coerced only when their count matches the indexer's parameter count;
                // otherwise they are left as they are.
                if ((indexerExp.Indices.Count == paramDecls.Count))
                {
                    for (int i = 0; i < indexerExp.Indices.Count; i++)
                    {
                        indexerExp.Indices[i] = this.CoerceExpression(indexerExp.Indices[i], paramDecls[i].ParameterType);
                    }
                }
                return base.VisitPropertyIndexerExpression(indexerExp);
            }

            /// <summary>
            /// Each array index is made an Int32 or UInt32 expression. A cast to IntPtr is looked
            /// through first. Example: `arr[(IntPtr)i]` with Int32 `i` becomes `arr[i]`, because
            /// `indexValue` is the unwrapped `i`.
            /// </summary>
            public override IExpression VisitArrayIndexerExpression(IArrayIndexerExpression indexerExp)
            {
                for (int i = 0; i < indexerExp.Indices.Count; i++)
                {
                    IExpression exp = indexerExp.Indices[i];
                    IType indexType = TranslateHelper.GetExpressionType(exp, this.GetContainingType());
                    IExpression indexValue = exp;
                    ICastExpression castExp = exp as ICastExpression;
                    if ((castExp != null) && TranslateHelper.IsType(castExp.TargetType, "System", "IntPtr"))
                    {
                        indexType = TranslateHelper.GetExpressionType(castExp.Expression, this.GetContainingType());
                        indexValue = castExp.Expression;
                    }
                    // A by-reference index type is compared by its element type.
                    IReferenceType refType = indexType as IReferenceType;
                    if (refType != null)
                        indexType = refType.ElementType;

                    if (!TranslateHelper.IsType(indexType, "System", TypeCode.Int32.ToString()) &&
                        !TranslateHelper.IsType(indexType, "System", TypeCode.UInt32.ToString()))
                    {
                        // Coercion to Int32 is applied to the original index `exp`, including any
                        // IntPtr cast, not to the unwrapped value.
                        indexValue = this.CoerceExpression(exp, TranslateHelper.CreateSystemTypeReference(this.GetContainingType(), "System", "Int32"));
                    }
                    indexerExp.Indices[i] = indexValue;
                }

                return base.VisitArrayIndexerExpression(indexerExp);
            }

            public override IExpression VisitMethodInvokeExpression(IMethodInvokeExpression invokeExp)
            {
                // Only calls through a method reference are coerced; other callee forms keep their
                // arguments.
                IMethodReferenceExpression methodExp = invokeExp.Method as IMethodReferenceExpression;
                if (methodExp != null)
                {
                    IMethodReference method = methodExp.Method;

                    // Arguments are coerced position by position only when their count equals the
                    // parameter count.
                    if ((invokeExp.Arguments.Count == method.Parameters.Count))
                    {
                        for (int i = 0; i < invokeExp.Arguments.Count; i++)
                        {
                            invokeExp.Arguments[i] = this.CoerceExpression(invokeExp.Arguments[i], method.Parameters[i].ParameterType);
                        }
                    }
                }

                return base.VisitMethodInvokeExpression(invokeExp);
            }

            public override IExpression VisitObjectCreateExpression(IObjectCreateExpression createExp)
            {
                // A parameterless construction is skipped before the constructor's parameters are
                // read.
                if (createExp.Arguments.Count > 0)
                {
                    IParameterDeclarationCollection paramDecls = createExp.Constructor.Parameters;

                    if (createExp.Arguments.Count == paramDecls.Count)
                    {
                        for (int i = 0; i < createExp.Arguments.Count; i++)
                        {
                            createExp.Arguments[i] = this.CoerceExpression(createExp.Arguments[i], paramDecls[i].ParameterType);
                        }
                    }
                }

                return base.VisitObjectCreateExpression(createExp);
            }

            /// <summary>
            /// True when the target's type, with any by-reference wrapper removed, is one of the
            /// eleven numeric or char System types listed, or a pointer. `unaryOp` does not affect
            /// the answer.
            /// </summary>
            private bool CanApplyUnary(IExpression targetAccessExp, UnaryOperator unaryOp)
            {
                IType type = TranslateHelper.GetExpressionType(targetAccessExp, this.GetContainingType());

                IReferenceType refType = type as IReferenceType;
                if (refType != null)
                    type = refType.ElementType;

                return (TranslateHelper.IsType(type, "System", "SByte"))
                       || (TranslateHelper.IsType(type, "System", "Byte"))
                       || (TranslateHelper.IsType(type, "System", "Int16"))
                       || (TranslateHelper.IsType(type, "System", "UInt16"))
                       || (TranslateHelper.IsType(type, "System", "Int32"))
                       || (TranslateHelper.IsType(type, "System", "UInt32"))
                       || (TranslateHelper.IsType(type, "System", "Int64"))
                       || (TranslateHelper.IsType(type, "System", "UInt64"))
                       || (TranslateHelper.IsType(type, "System", "Single"))
                       || (TranslateHelper.IsType(type, "System", "Double"))
                       || (TranslateHelper.IsType(type, "System", "Char"))
                       || (type is IPointerType);
            }

            /// <summary>
            /// A type counts as resolvable when it is a type reference that resolves to a
            /// declaration whose base type and interfaces all resolve too, checked recursively. A
            /// pointer is resolvable when its element type is. Anything else returns false, so
            /// `CoerceExpression` adds no cast for it.
            /// </summary>
            private bool IsFullyResolvable(IType type)
            {
                ITypeReference typeRef = type as ITypeReference;
                if (typeRef != null)
                {
                    ITypeDeclaration resolved = typeRef.Resolve();
                    if (resolved != null)
                    {
                        ITypeReference baseRef = resolved.BaseType;
                        // A null base type ends the base-type chain and does not fail the check.
                        if ((baseRef != null) && !this.IsFullyResolvable(baseRef))
                            return false;
                        foreach (ITypeReference typeIt in resolved.Interfaces)
                        {
                            if (!this.IsFullyResolvable(typeIt))
                                return false;
                        }
                        return true;
                    }
                }

                IPointerType ptrType = type as IPointerType;
                if (ptrType != null)
                {
                    return this.IsFullyResolvable(ptrType.ElementType);
                }
                return false;
            }
        }

        /// <summary>
        /// Removes a cast when the type of the cast operand is already assignable to the cast's
        /// target type. This applies on assignment right-hand sides, inside other casts, and on
        /// binary operands.
        /// </summary>
        private class RemoveCastExpressionOptimizer : CodeRewriterBase
        {
            public override IExpression VisitAssignExpression(IAssignExpression assignExp)
            {
                // Example: `x = (long)i` with Int32 `i` becomes `x = i`, since Int32 is assignable
                // to Int64.
                assignExp.Expression = this.StripRedundantCast(assignExp.Expression);
                return base.VisitAssignExpression(assignExp);
            }

            public override IExpression VisitCastExpression(ICastExpression castExp)
            {
                castExp.Expression = this.StripRedundantCast(castExp.Expression);

                // Inside a pointer cast, an inner cast to `void*` or to IntPtr is skipped.
                // Example: `(int*)(void*)p` and `(int*)(IntPtr)p` both become `(int*)p`.
                if (castExp.TargetType is IPointerType)
                {
                    ICastExpression cast = castExp.Expression as ICastExpression;
                    if (cast != null)
                    {
                        IPointerType type = cast.TargetType as IPointerType;
                        if ((type != null) && TranslateHelper.IsVoidType(type.ElementType))
                        {
                            castExp.Expression = cast.Expression;
                        }
                        // `cast` still refers to the inner cast read before the previous step, so
                        // this test looks at that same node.
                        if (TranslateHelper.IsType(cast.TargetType, "System", "IntPtr"))
                        {
                            // (int*) (IntPtr) ptr;
                            castExp.Expression = cast.Expression;
                        }
                    }
                }
                return base.VisitCastExpression(castExp);
            }

            /// <summary>
            /// For shifts, a cast on the left operand is kept when it wraps a constant or static
            /// field; any other qualifying cast on a shift operand is removed.
            /// </summary>
            public override IExpression VisitBinaryExpression(IBinaryExpression binaryExp)
            {
                switch (binaryExp.Operator)
                {
                    case BinaryOperator.ShiftLeft:
                    case BinaryOperator.ShiftRight:
                        ICastExpression castLeft = binaryExp.Left as ICastExpression;
                        if ((castLeft != null) && (!TranslateHelper.IsConstantOrStaticField(castLeft.Expression)))
                        {
                            binaryExp.Left = this.StripRedundantCast(binaryExp.Left);
                        }
                        binaryExp.Right = this.StripRedundantCast(binaryExp.Right);
                        break;
                    // Division and modulus keep their operand casts. Stripping `(double)a` from
                    // `(double)a / b` with Int32 `a` and `b` would turn floating-point division
                    // into integer division.
                    case BinaryOperator.Divide:
                    case BinaryOperator.Modulus:
                        break;
                    default:
                        binaryExp.Left = this.StripRedundantCast(binaryExp.Left);
                        binaryExp.Right = this.StripRedundantCast(binaryExp.Right);
                        break;
                }
                return base.VisitBinaryExpression(binaryExp);
            }

            /// <summary>
            /// Example: `(long)i` with Int32 `i` returns `i`. When the operand's type is not
            /// assignable to the cast type, the cast stays.
            /// </summary>
            private IExpression StripRedundantCast(IExpression exp)
            {
                ICastExpression cast = exp as ICastExpression;
                if (cast != null)
                {
                    IType type = TranslateHelper.GetExpressionType(cast.Expression, this.GetContainingType());
                    if (TranslateHelper.IsAssignableTo(cast.TargetType, type))
                    {
                        return cast.Expression;
                    }
                }
                return exp;
            }
        }

        /// <summary>
        /// Reshapes casts and the expressions under them so that the needed conversion sits on the
        /// operands instead of the whole expression. It also turns `as` comparisons against null or
        /// 0 into `is` tests and casts long/ulong mixes to one type.
        /// </summary>
        private class CastExpressionOptimizer : CodeRewriterBase
        {
            public override IExpression VisitAssignExpression(IAssignExpression assignExp)
            {
                // Example: `o = c ? null : 5` with an `object` target becomes `o = c ? null :
                // (object)5`, giving the conditional a branch type that null converts to.
                IConditionExpression conditionExpression = assignExp.Expression as IConditionExpression;
                if (conditionExpression != null)
                {
                    ILiteralExpression thenLiteral = conditionExpression.Then as ILiteralExpression;
                    // Only a `then` branch holding the null literal is handled; a null in the
                    // `else` branch is not matched.
                    if ((thenLiteral != null) && (thenLiteral.Value == null))
                    {
                        IType targetType = TranslateHelper.GetExpressionType(assignExp.Target, this.GetContainingType());
                        if (TranslateHelper.IsType(targetType, "System", TypeCode.Object.ToString()) &&
                            TranslateHelper.IsValueType(TranslateHelper.GetExpressionType(conditionExpression.Else, this.GetContainingType()) as ITypeReference))
                        {
                            conditionExpression.Else = TranslateHelper.CreateCastExp(targetType, conditionExpression.Else);
                        }
                    }
                }
                return base.VisitAssignExpression(assignExp);
            }

            public override IExpression VisitArrayCreateExpression(IArrayCreateExpression arrayCreateExp)
            {
                // Array dimensions get the same Int32/UInt32/IntPtr cast stripping as indices.
                this.StripIntegerCasts(arrayCreateExp.Dimensions);
                return base.VisitArrayCreateExpression(arrayCreateExp);
            }

            public override IExpression VisitCastExpression(ICastExpression castExp)
            {
                // check if it is casting a null literal
                if (TranslateHelper.IsLiteralEqualTo(castExp.Expression, null))
                {
                    return castExp.Expression;
                }

                // remove any cast of same types
                if (TranslateHelper.GetExpressionType(castExp.Expression, this.GetContainingType()).Equals(castExp.TargetType))
                {
                    return this.VisitExpression(castExp.Expression);
                }

                IStackAllocateExpression stackAllocExp;
                IBinaryExpression binExp = castExp.Expression as IBinaryExpression;
                if (binExp != null)
                {
                    switch (binExp.Operator)
                    {
                        case BinaryOperator.BitwiseOr:
                        case BinaryOperator.BitwiseAnd:
                        case BinaryOperator.BitwiseExclusiveOr:
                            // Example: `(E)(a | b)` with enum target `E` becomes `(E)a | (E)b`,
                            // and that binary node is returned in place of the cast.
                            if (TranslateHelper.IsEnumType(castExp.TargetType as ITypeReference))
                            {
                                binExp.Left = TranslateHelper.CreateCastExp(castExp.TargetType, binExp.Left);
                                binExp.Right = TranslateHelper.CreateCastExp(castExp.TargetType, binExp.Right);
                                return this.VisitBinaryExpression(binExp);
                            }
                            break;
                    }

                    // Multiply, divide and modulus fall through unchanged. For the additive and
                    // bitwise operators, a cast is moved onto the operand whose type differs from
                    // the cast target.
                    switch (binExp.Operator)
                    {
                        case BinaryOperator.Multiply:
                        case BinaryOperator.Divide:
                        case BinaryOperator.Modulus:
                            break;
                        case BinaryOperator.Add:
                        case BinaryOperator.Subtract:
                        case BinaryOperator.BitwiseOr:
                        case BinaryOperator.BitwiseAnd:
                        case BinaryOperator.BitwiseExclusiveOr:
                            IType leftType = TranslateHelper.GetExpressionType(binExp.Left, this.GetContainingType());
                            IType rightType = TranslateHelper.GetExpressionType(binExp.Right, this.GetContainingType());
                            bool leftIsPointer = leftType.Equals(castExp.TargetType);
                            bool rightIsPointer = rightType.Equals(castExp.TargetType);
                            // Example: `(T)(a + b)` where `a` already has type `T` becomes `a +
                            // (T)b`. The new node is used only if its computed type equals `T`.
                            if (leftIsPointer || rightIsPointer)
                            {
                                // Building a separate node leaves `binExp` untouched when the type
                                // check rejects the rewrite.
                                IBinaryExpression negExp = new Reflector.CodeModel.Memory.BinaryExpression();
                                negExp.Operator = binExp.Operator;
                                negExp.Left = binExp.Left;
                                negExp.Right = binExp.Right;
                                negExp.IlOffset = -2;
                                if (leftIsPointer)
                                {
                                    negExp.Right = TranslateHelper.CreateCastExp(castExp.TargetType, binExp.Right);
                                }
                                if (rightIsPointer)
                                {
                                    negExp.Left = TranslateHelper.CreateCastExp(castExp.TargetType, binExp.Left);
                                }
                                if (TranslateHelper.GetExpressionType(negExp, this.GetContainingType()).Equals(castExp.TargetType))
                                    return this.VisitBinaryExpression(negExp);
                            }
                            break;
                        case BinaryOperator.ShiftLeft:
                        case BinaryOperator.ShiftRight:
                            // Signed shifts under an unsigned cast move the signedness onto the
                            // left operand's cast. `(ulong)((long)x << n)` becomes `(ulong)x <<
                            // n`, `(uint)((int)x << n)` becomes `(uint)x << n`, and
                            // `(ulong)((int)x << n)` becomes `(uint)x << n`. The outer cast is
                            // dropped in each case.
                            ICastExpression leftCastExp = binExp.Left as ICastExpression;
                            if (leftCastExp != null)
                            {
                                if (TranslateHelper.IsType(castExp.TargetType, "System", "UInt64") && TranslateHelper.IsType(leftCastExp.TargetType, "System", "Int64"))
                                {
                                    leftCastExp.TargetType = castExp.TargetType;
                                    return this.VisitBinaryExpression(binExp);
                                }
                                else if (TranslateHelper.IsType(castExp.TargetType, "System", "UInt32") && TranslateHelper.IsType(leftCastExp.TargetType, "System", "Int32"))
                                {
                                    leftCastExp.TargetType = castExp.TargetType;
                                    return this.VisitBinaryExpression(binExp);
                                }
                                else if (TranslateHelper.IsType(castExp.TargetType, "System", "UInt64") && TranslateHelper.IsType(leftCastExp.TargetType, "System", "Int32"))
                                {
                                    leftCastExp.TargetType = TranslateHelper.CreateSystemTypeReference(this.GetContainingType(), "System", "UInt32");
                                    return this.VisitBinaryExpression(binExp);
                                }
                            }
                            break;
                    }
                }

                stackAllocExp = castExp.Expression as IStackAllocateExpression;
                // Example: `(int*)stackalloc byte[4 * n]` becomes `stackalloc int[n]`. This
                // requires an Int32 literal 4 on the left of the multiply and an Int32 or UInt32
                // element type.
                if (stackAllocExp != null && TranslateHelper.IsType(stackAllocExp.Type, "System", "Byte"))
                {
                    IPointerType castType = castExp.TargetType as IPointerType;
                    if (castType != null)
                    {
                        IBinaryExpression allocExp = stackAllocExp.Expression as IBinaryExpression;
                        if ((allocExp != null) && allocExp.Operator == BinaryOperator.Multiply)
                        {
                            ILiteralExpression left = allocExp.Left as ILiteralExpression;
                            if (left != null)
                            {
                                if (left.Value != null && left.Value is int)
                                {
                                    int size = (int) left.Value;
                                    if (size == 4)
                                    {
                                        if (TranslateHelper.IsType(castType.ElementType, "System", "Int32") || TranslateHelper.IsType(castType.ElementType, "System", "UInt32"))
                                        {
                                            stackAllocExp.Type = castType.ElementType;
                                            stackAllocExp.Expression = allocExp.Right;
                                            return this.VisitStackAllocateExpression(stackAllocExp);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                IConditionExpression conditionExpression = castExp.Expression as IConditionExpression;
                if (conditionExpression != null)
                {
                    // When both branches convert implicitly to the cast's type, the cast is
                    // dropped. Otherwise it is pushed into each branch, as in `(long)(c ? a : b)`
                    // becoming `c ? (long)a : (long)b`.
                    if (TranslateHelper.HasImplicitConversion(castExp.TargetType, TranslateHelper.GetExpressionType(conditionExpression.Then, this.GetContainingType())) &&
                        TranslateHelper.HasImplicitConversion(castExp.TargetType, TranslateHelper.GetExpressionType(conditionExpression.Else, this.GetContainingType())))
                    {
                        return castExp.Expression;
                    }
                    conditionExpression.Then = TranslateHelper.CreateCastExp(castExp.TargetType, conditionExpression.Then);
                    conditionExpression.Else = TranslateHelper.CreateCastExp(castExp.TargetType, conditionExpression.Else);
                    return this.VisitConditionExpression(conditionExpression);
                }

                return base.VisitCastExpression(castExp);
            }

            public override IExpression VisitArrayIndexerExpression(IArrayIndexerExpression indexerExp)
            {
                // Indices keep no Int32/UInt32 cast over an Int32/UInt32 value and no IntPtr cast.
                this.StripIntegerCasts(indexerExp.Indices);
                return base.VisitArrayIndexerExpression(indexerExp);
            }

            public override IExpression VisitBinaryExpression(IBinaryExpression binaryExp)
            {
                // Example: `(x as T) == null` becomes `!(x is T)`, and `(x as T) != null` or `(x
                // as T) > null` becomes `x is T`. A literal 0 is accepted in place of null.
                ITryCastExpression castExp = binaryExp.Left as ITryCastExpression;
                if (castExp != null)
                {
                    ILiteralExpression oneExp = binaryExp.Right as ILiteralExpression;
                    if (oneExp != null)
                    {
                        object value = oneExp.Value;
                        if (value == null || value.Equals(0))
                        {
                            if ((binaryExp.Operator == BinaryOperator.IdentityEquality || binaryExp.Operator == BinaryOperator.ValueEquality))
                            {
                                ICanCastExpression canExp = new Reflector.CodeModel.Memory.CanCastExpression();
                                canExp.TargetType = castExp.TargetType;
                                // The inner operand is visited through the base visitor before
                                // being placed in the new type-test node.
                                canExp.Expression = base.VisitExpression(castExp.Expression);
                                canExp.IlOffset = -2;

                                IUnaryExpression notExp = new Reflector.CodeModel.Memory.UnaryExpression();
                                notExp.Operator = UnaryOperator.BooleanNot;
                                notExp.Expression = canExp;
                                notExp.IlOffset = -2;
                                return notExp;
                            }
                            else if ((binaryExp.Operator == BinaryOperator.IdentityInequality || binaryExp.Operator == BinaryOperator.ValueInequality) ||
                                     (binaryExp.Operator == BinaryOperator.GreaterThan))
                            {
                                ICanCastExpression canExp = new Reflector.CodeModel.Memory.CanCastExpression();
                                canExp.TargetType = castExp.TargetType;
                                canExp.Expression = base.VisitExpression(castExp.Expression);
                                canExp.IlOffset = -2;
                                return canExp;
                            }
                        }
                    }
                }

                // For a shift whose left operand has an enum type, the left operand is cast to the
                // type `GetEnumValueFieldType` returns. A null result leaves it alone.
                if ((binaryExp.Operator == BinaryOperator.ShiftLeft) || (binaryExp.Operator == BinaryOperator.ShiftRight))
                {
                    IType leftType = TranslateHelper.GetExpressionType(binaryExp.Left, this.GetContainingType());
                    IReferenceType refType = leftType as IReferenceType;
                    if (refType != null)
                        leftType = refType.ElementType;

                    IType shiftType = TranslateHelper.GetEnumValueFieldType(leftType);
                    if (shiftType != null)
                        binaryExp.Left = TranslateHelper.CreateCastExp(shiftType, binaryExp.Left);
                }
                // Mixing Int64 and UInt64 in a binary operator has no applicable operator in C#,
                // so the Int64 side is cast to UInt64. Example: `l + u` becomes `(ulong)l + u`.
                switch (binaryExp.Operator)
                {
                    case BinaryOperator.Add:
                    case BinaryOperator.Subtract:
                    case BinaryOperator.Multiply:
                    case BinaryOperator.Divide:
                    case BinaryOperator.Modulus:
                    case BinaryOperator.BitwiseOr:
                    case BinaryOperator.BitwiseAnd:
                    case BinaryOperator.BitwiseExclusiveOr:
                        // Operands that already carry a cast are left alone, even when their types
                        // would mix.
                        if (!(binaryExp.Right is ICastExpression) && !(binaryExp.Left is ICastExpression))
                        {
                            IType left = TranslateHelper.GetExpressionType(binaryExp.Left, this.GetContainingType());
                            IType right = TranslateHelper.GetExpressionType(binaryExp.Right, this.GetContainingType());

                            if (TranslateHelper.IsType(left, "System", "Int64") && TranslateHelper.IsType(right, "System", "UInt64"))
                            {
                                binaryExp.Left = TranslateHelper.CreateCastExp(right, binaryExp.Left);
                            }
                            if (TranslateHelper.IsType(left, "System", "UInt64") && TranslateHelper.IsType(right, "System", "Int64"))
                            {
                                binaryExp.Right = TranslateHelper.CreateCastExp(left, binaryExp.Right);
                            }
                        }
                        break;
                    // For shifts, only the right operand is visited and the node is returned
                    // directly, so the base visit does not walk the left operand again.
                    case BinaryOperator.ShiftLeft:
                    case BinaryOperator.ShiftRight:
                        binaryExp.Right = this.VisitExpression(binaryExp.Right);
                        return binaryExp;
                }
                return base.VisitBinaryExpression(binaryExp);
            }

            /// <summary>
            /// Replaces each index or dimension cast to Int32 or UInt32 whose operand is already
            /// Int32 or UInt32, seen through by-reference types, with that operand. Example:
            /// `(int)u` with UInt32 `u` becomes `u`.
            /// </summary>
            private void StripIntegerCasts(IExpressionCollection indices)
            {
                for (int i = 0; i < indices.Count; i++)
                {
                    ICastExpression refExp = indices[i] as ICastExpression;
                    if (refExp != null)
                    {
                        if (TranslateHelper.IsType(refExp.TargetType, "System", "UInt32") ||
                            TranslateHelper.IsType(refExp.TargetType, "System", "Int32"))
                        {
                            IType variableType = TranslateHelper.GetExpressionType(refExp.Expression, this.GetContainingType());
                            IReferenceType refType = variableType as IReferenceType;
                            if (refType != null)
                                variableType = refType.ElementType;

                            if (TranslateHelper.IsType(variableType, "System", "UInt32") || TranslateHelper.IsType(variableType, "System", "Int32"))
                            {
                                indices[i] = refExp.Expression;
                            }
                        }
                        // A cast to IntPtr is removed whatever its operand's type.
                        if (TranslateHelper.IsType(refExp.TargetType, "System", "IntPtr"))
                        {
                            indices[i] = refExp.Expression;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Rewrites a statement that calls `.ctor` on something other than `this` or `base`, such
        /// as `x..ctor(a)`, into `x = new T(a)`. `T` is the constructor's declaring type. Calls on
        /// `this` or `base` are left as constructor calls.
        /// </summary>
        private class ExpressionStatementOptimizer : CodeModelRewriter
        {
            public override IStatement VisitExpressionStatement(IExpressionStatement statement)
            {
                IMethodInvokeExpression methodInvokeExp = statement.Expression as IMethodInvokeExpression;
                if (methodInvokeExp != null)
                {
                    IMethodReferenceExpression methodRefExp = methodInvokeExp.Method as IMethodReferenceExpression;
                    if (methodRefExp != null)
                    {
                        IThisReferenceExpression targetThis = methodRefExp.Target as IThisReferenceExpression;
                        IBaseReferenceExpression targetBase = methodRefExp.Target as IBaseReferenceExpression;
                        if ((targetThis == null) && (targetBase == null))
                        {
                            // not a .this and .base
                            IMethodReference methodRef = methodRefExp.Method;
                            if (methodRef.Name == ".ctor")
                            {
                                // have a constructor
                                IObjectCreateExpression newObjExp = new Reflector.CodeModel.Memory.ObjectCreateExpression();
                                newObjExp.Type = methodRef.DeclaringType;
                                newObjExp.Constructor = methodRef;
                                // The new node takes the same argument nodes as the call.
                                newObjExp.Arguments.AddRange(methodInvokeExp.Arguments);
                                newObjExp.IlOffset = statement.IlOffset;

                                IAssignExpression assignExp = new Reflector.CodeModel.Memory.AssignExpression();
                                // The call's target becomes the assignment target, so the object
                                // being built is stored where the constructor was invoked.
                                assignExp.Target = methodRefExp.Target;
                                assignExp.Expression = newObjExp;
                                assignExp.IlOffset = -2;

                                IExpressionStatement expStmt = new Reflector.CodeModel.Memory.ExpressionStatement();
                                expStmt.Expression = assignExp;

                                // The replacement statement is visited so that the expressions
                                // under it are rewritten too.
                                return this.VisitStatement(expStmt);
                            }
                        }
                    }
                }
                return base.VisitExpressionStatement(statement);
            }
        }

        /// <summary>
        /// Each block is handed to `Translater.ParseArrayAssign` before the base visit walks its
        /// statements.
        /// </summary>
        private class ArrayCreateInitializerExpressionOptimizer : CodeModelRewriter
        {
            public override IStatement VisitBlockStatement(IBlockStatement exp)
            {
                Translater.ParseArrayAssign(exp);
                return base.VisitBlockStatement(exp);
            }
        }
    }
}
