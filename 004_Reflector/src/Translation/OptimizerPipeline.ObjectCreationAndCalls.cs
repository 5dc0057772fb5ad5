/*
 * Rewrites method bodies in the code model into higher-level source forms: compound array
 * assignments, constructor initializers, early-return chains, string literals stored as byte
 * arrays, object and collection initializers, operator and property-getter calls, and string
 * comparison and concatenation calls. Each nested class is a CodeRewriterBase that overrides one
 * or two visit methods, matches a narrow statement or expression shape, and edits the tree in
 * place. Most overrides then pass the node to the base visitor so nested nodes are also visited,
 * but some return directly, which limits how deep they reach. GetCurrentMember and
 * GetContainingType supply the enclosing member and type. Nodes built here get an IlOffset of -2
 * unless they copy one from the node they replace.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Reflector.CodeModel;
using Reflector.CodeModel.Memory;
using Reflector.Cloning;
using Reflector;

namespace Reflector.Translation
{
    partial class OptimizerPipeline : CodeModelRewriter
    {
        /// <summary>
        /// Collapses a statement of the shape (v = X)[i] = v[i] op R, where v is a temporary
        /// holding the array, back into X[i] = X[i] op R. When the index goes through a native-int
        /// temporary t, as in (int)(t = (IntPtr)k) on the write side and (int)t on the read side,
        /// it also replaces both indices with k.
        /// </summary>
        class ArrayIndexerExpressionOptimizer : CodeRewriterBase
        {
            /// <summary>
            /// Scans each statement of the block in order and rewrites only statements that match
            /// every nested condition. Nothing is removed from the block, so the loop index stays
            /// valid. The base visitor runs last, so nested blocks are processed after this block's
            /// rewrites.
            /// </summary>
            public override IStatement VisitBlockStatement(IBlockStatement value)
            {
                // The cast throws if the current member is not a method declaration. The method is
                // needed later to check whether a temporary is used outside the statement.
                IMethodDeclaration methodDeclaration = (IMethodDeclaration)GetCurrentMember();
                for (int i = 0; i < value.Statements.Count; i++)
                {
                    // TranslateHelper.GetLabeledTrueStatement supplies the statement to inspect at
                    // position i, so a statement carrying a label can still be matched.
                    IExpressionStatement expressionStatement = TranslateHelper.GetLabeledTrueStatement(value, i) as IExpressionStatement;
                    if (expressionStatement != null)
                    {
                        IAssignExpression assignExpression = expressionStatement.Expression as IAssignExpression;
                        if (assignExpression != null)
                        {
                            IArrayIndexerExpression targetIndexer = assignExpression.Target as IArrayIndexerExpression;
                            IBinaryExpression binaryExpression = assignExpression.Expression as IBinaryExpression;
                            // Both the written element and the read element must use exactly one
                            // index, because only Indices[0] is compared and replaced below.
                            if ((targetIndexer != null) && (targetIndexer.Indices.Count == 1) && (binaryExpression != null))
                            {
                                IArrayIndexerExpression sourceIndexer = binaryExpression.Left as IArrayIndexerExpression;
                                // R must pass IsPureOperand, so it contains no calls, assignments
                                // or casts. That keeps the rewrite limited to plain references,
                                // literals and arithmetic on them.
                                if ((sourceIndexer != null) && (sourceIndexer.Indices.Count == 1) && IsPureOperand(binaryExpression.Right))
                                {
                                    // The array part of the write side must itself be an
                                    // assignment v = X. X must be a variable, argument or field
                                    // reference, so copying it into two places reads the same
                                    // array twice.
                                    IAssignExpression arrayAssignExpression = targetIndexer.Target as IAssignExpression;
                                    if ((arrayAssignExpression != null) && IsSimpleReference(arrayAssignExpression.Expression))
                                    {
                                        IVariableReferenceExpression arrayVariable = arrayAssignExpression.Target as IVariableReferenceExpression;
                                        // The read side must index the same temporary v that the
                                        // write side assigned. Otherwise the two element accesses
                                        // could refer to different arrays.
                                        if ((arrayVariable != null) && arrayVariable.Equals(sourceIndexer.Target))
                                        {
                                            // Exactly two references to v are expected in the
                                            // statement: the assignment target and the read-side
                                            // indexer target. A third reference, or any use that
                                            // VariableUsageChecker reports, means v is still
                                            // needed and the statement is left unchanged.
                                            VariableUsageCounter arrayCounter = new VariableUsageCounter();
                                            arrayCounter.VisitStatement(expressionStatement);
                                            if ((arrayCounter.GetReferenceCount(arrayVariable.Variable.Resolve()) == 2) && !VariableUsageChecker.IsVariableUsedIn(arrayVariable.Variable.Resolve(), expressionStatement, methodDeclaration))
                                            {
                                                // Both indexers now use X directly, which drops the
                                                // temporary v. For (v = arr)[j] = v[j] + 1 this
                                                // gives arr[j] = arr[j] + 1.
                                                targetIndexer.Target = arrayAssignExpression.Expression;
                                                sourceIndexer.Target = arrayAssignExpression.Expression;

                                                // The write-side index is either the assignment t =
                                                // (IntPtr)k itself or that assignment wrapped in a
                                                // cast to Int32. Both forms lead to the same
                                                // indexAssignExpression.
                                                IAssignExpression indexAssignExpression = targetIndexer.Indices[0] as IAssignExpression;
                                                if (indexAssignExpression == null)
                                                {
                                                    ICastExpression targetIndexCast = targetIndexer.Indices[0] as ICastExpression;
                                                    if ((targetIndexCast != null) && TranslateHelper.IsType(targetIndexCast.TargetType, "System", "Int32"))
                                                    {
                                                        indexAssignExpression = targetIndexCast.Expression as IAssignExpression;
                                                    }
                                                }

                                                // The read-side index must be a cast to Int32 of the
                                                // same variable t. t must be declared as IntPtr, and
                                                // the value assigned to it must be an IntPtr cast of
                                                // a simple Int32 reference k.
                                                ICastExpression sourceIndexCast = sourceIndexer.Indices[0] as ICastExpression;
                                                if ((sourceIndexCast != null) && (indexAssignExpression != null) && TranslateHelper.IsType(sourceIndexCast.TargetType, "System", "Int32"))
                                                {
                                                    IVariableReferenceExpression indexVariable = indexAssignExpression.Target as IVariableReferenceExpression;
                                                    if ((indexVariable != null) && TranslateHelper.IsType(indexVariable.Variable.Resolve().VariableType, "System", "IntPtr") && indexVariable.Equals(sourceIndexCast.Expression))
                                                    {
                                                        ICastExpression indexValueCast = indexAssignExpression.Expression as ICastExpression;
                                                        if ((indexValueCast != null) && TranslateHelper.IsType(indexValueCast.TargetType, "System", "IntPtr") && TranslateHelper.IsType(TranslateHelper.GetExpressionType(indexValueCast.Expression, GetContainingType()), "System", "Int32") && IsSimpleReference(indexValueCast.Expression))
                                                        {
                                                            // Counted on the statement after the array rewrite.
                                                            // t must appear exactly twice (its assignment and
                                                            // the read-side cast), and VariableUsageChecker must
                                                            // report no further use, or the native-int indices
                                                            // stay.
                                                            VariableUsageCounter indexCounter = new VariableUsageCounter();
                                                            indexCounter.VisitStatement(expressionStatement);
                                                            if ((indexCounter.GetReferenceCount(indexVariable.Variable.Resolve()) == 2) && !VariableUsageChecker.IsVariableUsedIn(indexVariable.Variable.Resolve(), expressionStatement, methodDeclaration))
                                                            {
                                                                // Both indices become k. For example, arr[(int)(t =
                                                                // (IntPtr)k)] = arr[(int)t] * 2 becomes arr[k] =
                                                                // arr[k] * 2.
                                                                targetIndexer.Indices[0] = indexValueCast.Expression;
                                                                sourceIndexer.Indices[0] = indexValueCast.Expression;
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
                }

                return base.VisitBlockStatement(value);
            }

            /// <summary>
            /// A simple reference is a local variable, a parameter or a field. Evaluating one has
            /// no side effect visible in the expression tree.
            /// </summary>
            private static bool IsSimpleReference(IExpression value)
            {
                return (value is IVariableReferenceExpression) || (value is IArgumentReferenceExpression) || (value is IFieldReferenceExpression);
            }

            /// <summary>
            /// Returns true recursively for references, literals, binary expressions of pure
            /// operands, and array indexers whose target and every index are pure. Any other node,
            /// such as a call, cast, assignment or object creation, makes the whole operand impure.
            /// </summary>
            private static bool IsPureOperand(IExpression value)
            {
                if (IsSimpleReference(value))
                {
                    return true;
                }

                if (value is ILiteralExpression)
                {
                    return true;
                }

                IBinaryExpression binaryExpression = value as IBinaryExpression;
                if ((binaryExpression != null) && IsPureOperand(binaryExpression.Left) && IsPureOperand(binaryExpression.Right))
                {
                    return true;
                }

                IArrayIndexerExpression arrayIndexerExpression = value as IArrayIndexerExpression;
                if ((arrayIndexerExpression != null) && IsPureOperand(arrayIndexerExpression.Target))
                {
                    for (int i = 0; i < arrayIndexerExpression.Indices.Count; i++)
                    {
                        if (!IsPureOperand(arrayIndexerExpression.Indices[i]))
                        {
                            return false;
                        }
                    }

                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Moves an explicit base(...) or this(...) constructor call out of a constructor body and
        /// into the constructor's Initializer. The override returns without calling the base
        /// visitor, so it inspects only the statements of each block it is handed, not blocks
        /// nested inside them.
        /// </summary>
        class ConstructorInitializerOptimizer : CodeRewriterBase
        {
            /// <summary>
            /// Only constructors are affected. For any other member, or when no matching call is
            /// found, the block is returned unchanged.
            /// </summary>
            public override IStatement VisitBlockStatement(IBlockStatement value)
            {
                IConstructorDeclaration current = GetCurrentMember() as IConstructorDeclaration;
                if (current != null)
                {
                    // Only the first matching statement is moved, because the method returns right
                    // after removing it. Later constructor calls in the same block stay in place.
                    for (int i = 0; i < value.Statements.Count; i++)
                    {
                        IExpressionStatement expressionStatement = value.Statements[i] as IExpressionStatement;
                        if (expressionStatement != null)
                        {
                            IMethodInvokeExpression methodInvokeExpression = expressionStatement.Expression as IMethodInvokeExpression;
                            if (methodInvokeExpression != null)
                            {
                                IMethodReferenceExpression methodReferenceExpression = methodInvokeExpression.Method as IMethodReferenceExpression;
                                if (methodReferenceExpression != null)
                                {
                                    // A call counts only when the referenced method is named
                                    // ".ctor" and is invoked on base or this. A .ctor call on any
                                    // other target is left as a statement.
                                    if (methodReferenceExpression.Method.Name == ".ctor")
                                    {
                                        if (methodReferenceExpression.Target is IBaseReferenceExpression)
                                        {
                                            // The invoke expression itself becomes the
                                            // initializer, and its statement is deleted, so the
                                            // call appears once, in the header.
                                            current.Initializer = methodInvokeExpression;
                                            value.Statements.RemoveAt(i);
                                            return value;
                                        }
                                        else if (methodReferenceExpression.Target is IThisReferenceExpression)
                                        {
                                            current.Initializer = methodInvokeExpression;
                                            value.Statements.RemoveAt(i);
                                            return value;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // Non-constructor members reach this line without any change.
                return value;
            }
        }

        class EmptyReturnStatementOptimizer : CodeRewriterBase
        {
            /// <summary>
            /// Removes redundant empty returns and turns if (c) return; patterns into nested
            /// conditionals at the tail of a block. It then recurses only into the block's last
            /// statement when that is an if, try, lock or using. The base visitor is not called, so
            /// other nested blocks are not visited here.
            /// </summary>
            public override IStatement VisitBlockStatement(IBlockStatement value)
            {
                // A trailing return with no value at the very end of the block is dropped, since
                // control would leave the block there anyway.
                if (value.Statements.Count > 0)
                {
                    IStatement last = value.Statements[value.Statements.Count - 1];

                    IMethodReturnStatement methodReturnStatement = last as IMethodReturnStatement;
                    if (methodReturnStatement != null)
                    {
                        if (methodReturnStatement.Expression == null)
                        {
                            value.Statements.RemoveAt(value.Statements.Count - 1);
                        }
                    }
                }

                // Scans backwards for an if whose Then has more than one statement, ends in an
                // empty return, and has an empty Else. That return is removed, and every statement
                // after the if moves into Else, keeping its order. Only the first such if from the
                // end is rewritten. The scan also stops after handling the first labeled statement
                // it meets, so statements before a label are never moved.
                for (int i = value.Statements.Count - 1; i >= 0; i--)
                {
                    IConditionStatement conditionStatement = TranslateHelper.GetLabeledTrueStatement(value, i) as IConditionStatement;
                    if (conditionStatement != null)
                    {
                        if ((conditionStatement.Then.Statements.Count > 1) && (conditionStatement.Else.Statements.Count == 0))
                        {
                            IMethodReturnStatement methodReturnStatement = conditionStatement.Then.Statements[conditionStatement.Then.Statements.Count - 1] as IMethodReturnStatement;
                            if (methodReturnStatement != null)
                            {
                                if (methodReturnStatement.Expression == null)
                                {
                                    conditionStatement.Then.Statements.RemoveAt(conditionStatement.Then.Statements.Count - 1);
                                    // Taking statements from the last one down and inserting each
                                    // at index 0 keeps their original order. For [if (c) { A;
                                    // return; } B; C] the result is [if (c) { A; } else { B; C;
                                    // }].
                                    for (int j = value.Statements.Count - 1; j > i; j--)
                                    {
                                        conditionStatement.Else.Statements.Insert(0, value.Statements[j]);
                                        value.Statements.RemoveAt(j);
                                    }
                                    break;
                                }
                            }
                        }
                    }

                    // The label check comes after the rewrite attempt, so a labeled if can still
                    // be handled before the scan stops.
                    if (value.Statements[i] is ILabeledStatement)
                    {
                        break;
                    }
                }

                // Second backward scan, stopping before any labeled statement. An if whose only
                // Then statement is an empty return and whose Else is empty is inverted, and all
                // statements after it become its Then. For [A; if (c) return; B; C] the result is
                // [A; if (!c) { B; C; }]. The scan does not break, so earlier ifs can wrap the
                // result again.
                for (int i = value.Statements.Count - 1; i >= 0; i--)
                {
                    if (value.Statements[i] is ILabeledStatement)
                    {
                        break;
                    }

                    IConditionStatement conditionStatement = value.Statements[i] as IConditionStatement;
                    if (conditionStatement != null)
                    {
                        if ((conditionStatement.Then.Statements.Count == 1) && (conditionStatement.Else.Statements.Count == 0))
                        {
                            IMethodReturnStatement methodReturnStatement = conditionStatement.Then.Statements[0] as IMethodReturnStatement;
                            if (methodReturnStatement != null)
                            {
                                if (methodReturnStatement.Expression == null)
                                {
                                    // TranslateHelper.GetNegatedCondition may return null. In that
                                    // case the if is kept as it is and nothing is moved.
                                    IExpression condition = TranslateHelper.GetNegatedCondition(conditionStatement.Condition);
                                    if (condition != null)
                                    {
                                        conditionStatement.Condition = condition;
                                        conditionStatement.Then.Statements.Clear();
                                        for (int j = value.Statements.Count - 1; j > i; j--)
                                        {
                                            conditionStatement.Then.Statements.Insert(0, value.Statements[j]);
                                            value.Statements.RemoveAt(j);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // Only the last statement is revisited, because only its nested blocks also end
                // where the enclosing block ends. A nested trailing empty return therefore gets
                // the same treatment.
                if (value.Statements.Count > 0)
                {
                    IConditionStatement conditionStatement = value.Statements[value.Statements.Count - 1] as IConditionStatement;
                    if (conditionStatement != null)
                    {
                        conditionStatement.Then = (IBlockStatement)VisitBlockStatement(conditionStatement.Then);
                        conditionStatement.Else = (IBlockStatement)VisitBlockStatement(conditionStatement.Else);
                    }

                    ITryCatchFinallyStatement tryCatchFinallyStatement = value.Statements[value.Statements.Count - 1] as ITryCatchFinallyStatement;
                    if (tryCatchFinallyStatement != null)
                    {
                        // Only the Try, Finally and Fault blocks of a try statement are passed
                        // back through this method.
                        tryCatchFinallyStatement.Try = (IBlockStatement)VisitBlockStatement(tryCatchFinallyStatement.Try);
                        tryCatchFinallyStatement.Finally = (IBlockStatement)VisitBlockStatement(tryCatchFinallyStatement.Finally);
                        tryCatchFinallyStatement.Fault = (IBlockStatement)VisitBlockStatement(tryCatchFinallyStatement.Fault);
                    }

                    ILockStatement lockStatement = value.Statements[value.Statements.Count - 1] as ILockStatement;
                    if (lockStatement != null)
                    {
                        lockStatement.Body = (IBlockStatement)VisitBlockStatement(lockStatement.Body);
                    }

                    IUsingStatement usingStatement = value.Statements[value.Statements.Count - 1] as IUsingStatement;
                    if (usingStatement != null)
                    {
                        usingStatement.Body = (IBlockStatement)VisitBlockStatement(usingStatement.Body);
                    }
                }

                return value;
            }
        }

        class StringObjectCreateExpressionOptimizer : CodeRewriterBase
        {
            /// <summary>
            /// Replaces new string(&amp;field), where the field's initializer is a literal byte
            /// array ending in a zero byte, with a string literal decoded from those bytes. Any
            /// other object creation goes to the base visitor.
            /// </summary>
            public override IExpression VisitObjectCreateExpression(IObjectCreateExpression value)
            {
                if (value.Arguments.Count == 1)
                {
                    if (TranslateHelper.IsType(value.Constructor.DeclaringType, "System", "String"))
                    {
                        if (value.Constructor.Name == ".ctor")
                        {
                            IAddressOfExpression addressOfExpression = value.Arguments[0] as IAddressOfExpression;
                            if (addressOfExpression != null)
                            {
                                IFieldReferenceExpression fieldReferenceExpression = addressOfExpression.Expression as IFieldReferenceExpression;
                                if (fieldReferenceExpression != null)
                                {
                                    IFieldDeclaration fieldDeclaration = fieldReferenceExpression.Field.Resolve();
                                    if (fieldDeclaration != null)
                                    {
                                        ILiteralExpression literalExpression = fieldDeclaration.Initializer as ILiteralExpression;
                                        if (literalExpression != null)
                                        {
                                            // The field must resolve to a declaration whose
                                            // initializer is a literal holding a non-empty byte[].
                                            // Otherwise the creation expression is kept.
                                            if (literalExpression.Value is byte[])
                                            {
                                                byte[] buffer = (byte[])literalExpression.Value;
                                                if (buffer.Length > 0)
                                                {
                                                    // A final zero byte marks the end of the text.
                                                    // Arrays without it are not converted.
                                                    if (buffer[buffer.Length - 1] == 0)
                                                    {
                                                        string value2 = null;
                                                        // Two final zero bytes select UTF-16 little-endian
                                                        // decoding of everything except those two bytes. For
                                                        // a 6-byte array, the first 4 bytes are decoded into
                                                        // 2 characters.
                                                        if ((buffer.Length > 1) && (buffer[buffer.Length - 2] == 0))
                                                        {
                                                            value2 = System.Text.Encoding.Unicode.GetString(buffer, 0, buffer.Length - 2);
                                                        }
                                                        else
                                                        {
                                                            // With a single final zero byte, everything before
                                                            // it is decoded as UTF-8. A 5-byte array decodes its
                                                            // first 4 bytes. A 1-byte array holding only the
                                                            // zero gives an empty string.
                                                            value2 = System.Text.Encoding.UTF8.GetString(buffer, 0, buffer.Length - 1);
                                                        }

                                                        // The literal replaces the whole creation expression
                                                        // and is not passed to the base visitor.
                                                        return TranslateHelper.CreateLitExp(value2);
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

                return base.VisitObjectCreateExpression(value);
            }
        }

        class ObjectCreateInitializerExpressionOptimizer : CodeRewriterBase
        {
            /// <summary>
            /// Turns v = new T(...) followed by assignments or Add calls on v into object or
            /// collection initializer syntax. It works in two passes over the block and then hands
            /// the rewritten block to the base visitor.
            /// </summary>
            public override IStatement VisitBlockStatement(IBlockStatement value)
            {
                for (int i = 0; i < value.Statements.Count; i++)
                {
                    IExpressionStatement expressionStatement = value.Statements[i] as IExpressionStatement;
                    if (expressionStatement != null)
                    {
                        IAssignExpression assignExpression = expressionStatement.Expression as IAssignExpression;
                        if (assignExpression != null)
                        {
                            IVariableReferenceExpression var = assignExpression.Target as IVariableReferenceExpression;
                            IObjectCreateExpression objectCreateExpression = assignExpression.Expression as IObjectCreateExpression;
                            if ((var != null) && (objectCreateExpression != null))
                            {
                                // First pass: every v = new T(...) statement gets an empty
                                // initializer block if it has none, even when no member assignment
                                // follows it.
                                if (objectCreateExpression.Initializer == null)
                                {
                                    objectCreateExpression.Initializer = new BlockExpression();
                                    objectCreateExpression.Initializer.IlOffset = -2;
                                }

                                // Consumes the run of statements right after the creation. Each
                                // consumed statement is removed, and j is decremented so the next
                                // statement, shifted into slot j, is checked. The run ends at the
                                // first statement that is not a qualifying assignment.
                                for (int j = i + 1; j < value.Statements.Count; j++)
                                {
                                    bool found = false;

                                    IExpressionStatement expressionStatement2 = value.Statements[j] as IExpressionStatement;
                                    if (expressionStatement2 != null)
                                    {
                                        IAssignExpression assignExpression2 = expressionStatement2.Expression as IAssignExpression;
                                        if (assignExpression2 != null)
                                        {
                                            IPropertyReferenceExpression propertyReferenceExpression = assignExpression2.Target as IPropertyReferenceExpression;
                                            // Only property or field assignments whose target
                                            // equals v, of a value that does not read v, qualify;
                                            // any other assignment ends the run.
                                            if ((propertyReferenceExpression != null) && (var.Equals(propertyReferenceExpression.Target)) && !TranslateHelper.IsVariableUsedIn(var.Variable.Resolve(), assignExpression2.Expression))
                                            {
                                                // v.P = e becomes the member initializer P = e
                                                // inside the creation. For v = new T(); v.A = 1; v.B
                                                // = x; Foo(); the result is v = new T() { A = 1, B =
                                                // x }; Foo();.
                                                IMemberInitializerExpression memberInitializerExpression = new MemberInitializerExpression();
                                                memberInitializerExpression.Member = propertyReferenceExpression.Property;
                                                memberInitializerExpression.Value = assignExpression2.Expression;
                                                memberInitializerExpression.IlOffset = -2;
                                                objectCreateExpression.Initializer.Expressions.Add(memberInitializerExpression);
                                                value.Statements.RemoveAt(j);
                                                j--;
                                                found = true;
                                            }
                                            else
                                            {
                                                // Field assignments are handled the same way as
                                                // property assignments. The value may not read v,
                                                // because inside an initializer v is not yet
                                                // assigned.
                                                IFieldReferenceExpression fieldReferenceExpression = assignExpression2.Target as IFieldReferenceExpression;
                                                if ((fieldReferenceExpression != null) && (var.Equals(fieldReferenceExpression.Target)) && !TranslateHelper.IsVariableUsedIn(var.Variable.Resolve(), assignExpression2.Expression))
                                                {
                                                    IMemberInitializerExpression memberInitializerExpression = new MemberInitializerExpression();
                                                    memberInitializerExpression.Member = fieldReferenceExpression.Field;
                                                    memberInitializerExpression.Value = assignExpression2.Expression;
                                                    memberInitializerExpression.IlOffset = -2;
                                                    objectCreateExpression.Initializer.Expressions.Add(memberInitializerExpression);
                                                    value.Statements.RemoveAt(j);
                                                    j--;
                                                    found = true;
                                                }
                                            }
                                        }
                                    }

                                    // The first non-matching statement stops the scan, so member
                                    // assignments separated from the creation by other code are
                                    // left in place.
                                    if (!found)
                                    {
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }

                // Second pass: the bound is Count - 1 because a creation needs at least one
                // following statement. The pass uses the statements that remain after the first
                // pass removed member assignments.
                for (int i = 0; i < value.Statements.Count - 1; i++)
                {
                    IExpressionStatement expressionStatement = value.Statements[i] as IExpressionStatement;
                    if (expressionStatement != null)
                    {
                        IAssignExpression assignExpression = expressionStatement.Expression as IAssignExpression;
                        if (assignExpression != null)
                        {
                            IVariableReferenceExpression var = assignExpression.Target as IVariableReferenceExpression;
                            IObjectCreateExpression objectCreateExpression = assignExpression.Expression as IObjectCreateExpression;
                            if ((var != null) && (objectCreateExpression != null))
                            {
                                for (int j = i + 1; j < value.Statements.Count; j++)
                                {
                                    bool found = false;

                                    IExpressionStatement expressionStatement2 = value.Statements[j] as IExpressionStatement;
                                    if (expressionStatement2 != null)
                                    {
                                        IMethodInvokeExpression methodInvokeExpression = expressionStatement2.Expression as IMethodInvokeExpression;
                                        if (methodInvokeExpression != null)
                                        {
                                            if (methodInvokeExpression.Arguments.Count == 1)
                                            {
                                                IMethodReferenceExpression methodReferenceExpression = methodInvokeExpression.Method as IMethodReferenceExpression;
                                                if (methodReferenceExpression != null)
                                                {
                                                    // A candidate is a single-argument call named Add on
                                                    // v whose argument does not read v. The name is
                                                    // matched as text only, so the check on v's type
                                                    // below decides whether it is a collection.
                                                    if ((methodReferenceExpression.Method.Name == "Add") && var.Equals(methodReferenceExpression.Target) && !TranslateHelper.IsVariableUsedIn(var.Variable.Resolve(), methodInvokeExpression.Arguments[0]))
                                                    {
                                                        // The declared type of v must be a type reference
                                                        // whose generic type passes
                                                        // TranslateHelper.ImplementsICollection. Calls on
                                                        // other types stay as statements.
                                                        ITypeReference tr = var.Variable.Resolve().VariableType as ITypeReference;
                                                        if (tr != null)
                                                        {
                                                            if (TranslateHelper.ImplementsICollection(tr.GenericType))
                                                            {
                                                                // Items are appended to the same initializer block
                                                                // as any member initializers from the first pass.
                                                                // For v = new List<int>(); v.Add(1); v.Add(2); the
                                                                // result is v = new List<int>() { 1, 2 };.
                                                                if (objectCreateExpression.Initializer == null)
                                                                {
                                                                    objectCreateExpression.Initializer = new BlockExpression();
                                                                    objectCreateExpression.Initializer.IlOffset = -2;
                                                                }

                                                                objectCreateExpression.Initializer.Expressions.Add(methodInvokeExpression.Arguments[0]);
                                                                value.Statements.RemoveAt(j);
                                                                j--;
                                                                found = true;
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }

                                    if (!found)
                                    {
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }

                // Nested blocks are visited afterwards, so inner creations get the same rewrite.
                return base.VisitBlockStatement(value);
            }
        }

        class MethodInvokeExpressionOptimizer : CodeRewriterBase
        {
            /// <summary>
            /// Rewrites one method call. Nested two-argument string Concat calls are merged into
            /// one three-argument call. Two-argument operator methods become binary expressions,
            /// op_Implicit calls become their operand, and special-name get_ calls become property
            /// or indexer references. A call that matches none of these goes to the base visitor.
            /// </summary>
            public override IExpression VisitMethodInvokeExpression(IMethodInvokeExpression value)
            {
                IMethodReferenceExpression methodReferenceExpression = value.Method as IMethodReferenceExpression;
                if (methodReferenceExpression != null)
                {
                    IMethodReference methodReference = methodReferenceExpression.Method;

                    // Only a static two-parameter String.Concat whose first argument is itself
                    // such a call is flattened, and only by one level. Concat(Concat(Concat(a, b),
                    // c), d) becomes Concat(Concat(a, b), c, d). The new reference has three
                    // parameters, so IsStringConcat no longer matches it.
                    if (IsStringConcat(value))
                    {
                        if (IsStringConcat(value.Arguments[0]))
                        {
                            // Replace Concat(Concat(A, B), C) with Concat(A, B, C).
                            IType declaringType = methodReference.DeclaringType;
                            // All three new parameters take the type of the original first
                            // parameter. The name, declaring type, return type and token are
                            // copied from the original reference.
                            IType parameterType = methodReference.Parameters[0].ParameterType;

                            CodeModel.Memory.MethodReference newMethodReference = new CodeModel.Memory.MethodReference();
                            newMethodReference.DeclaringType = declaringType;
                            newMethodReference.HasThis = false;
                            newMethodReference.Name = methodReference.Name;
                            newMethodReference.ReturnType = methodReference.ReturnType;
                            newMethodReference.Token = methodReference.Token;

                            for (int i = 0; i < 3; i++)
                            {
                                IParameterDeclaration parameterDeclaration = new ParameterDeclaration();
                                parameterDeclaration.ParameterType = parameterType;
                                newMethodReference.Parameters.Add(parameterDeclaration);
                            }

                            methodReferenceExpression.Method = newMethodReference;

                            // The inner call is removed from slot 0, and its two arguments are
                            // inserted at slots 0 and 1 ahead of the remaining argument, giving A,
                            // B, C.
                            IMethodInvokeExpression methodInvokeExpression = (IMethodInvokeExpression)value.Arguments[0];
                            value.Arguments.RemoveAt(0);
                            value.Arguments.Insert(0, methodInvokeExpression.Arguments[0]);
                            value.Arguments.Insert(1, methodInvokeExpression.Arguments[1]);
                        }
                    }

                    // A flattened Concat now has three arguments, so it skips this operator
                    // mapping. Operator methods are matched by name and argument count alone,
                    // without checking the declaring type.
                    if (value.Arguments.Count == 2)
                    {
                        switch (methodReference.Name)
                        {
                            // op_Equality and op_Inequality map to the identity comparison
                            // operators, not the value comparison ones.
                            case "op_Equality":
                                return MakeBinary(BinaryOperator.IdentityEquality, value.Arguments);

                            case "op_Inequality":
                                return MakeBinary(BinaryOperator.IdentityInequality, value.Arguments);

                            case "op_Addition":
                                return MakeBinary(BinaryOperator.Add, value.Arguments);

                            case "op_Subtraction":
                                return MakeBinary(BinaryOperator.Subtract, value.Arguments);

                            case "op_Multiply":
                                return MakeBinary(BinaryOperator.Multiply, value.Arguments);

                            case "op_Division":
                                return MakeBinary(BinaryOperator.Divide, value.Arguments);

                            case "op_LessThan":
                                return MakeBinary(BinaryOperator.LessThan, value.Arguments);

                            case "op_GreaterThan":
                                return MakeBinary(BinaryOperator.GreaterThan, value.Arguments);

                            case "op_GreaterThanOrEqual":
                                return MakeBinary(BinaryOperator.GreaterThanOrEqual, value.Arguments);

                            case "op_LessThanOrEqual":
                                return MakeBinary(BinaryOperator.LessThanOrEqual, value.Arguments);

                            case "op_BitwiseOr":
                                return MakeBinary(BinaryOperator.BitwiseOr, value.Arguments);

                            case "op_BitwiseAnd":
                                return MakeBinary(BinaryOperator.BitwiseAnd, value.Arguments);

                            case "op_BitwiseExclusiveOr":
                                return MakeBinary(BinaryOperator.BitwiseExclusiveOr, value.Arguments);

                            case "op_BooleanAnd":
                                return MakeBinary(BinaryOperator.BooleanAnd, value.Arguments);

                            case "op_BooleanOr":
                                return MakeBinary(BinaryOperator.BooleanOr, value.Arguments);
                        }
                    }
                    else if (value.Arguments.Count == 1)
                    {
                        switch (methodReference.Name)
                        {
                            // An implicit conversion call is replaced by its visited single
                            // argument, so the conversion disappears from the output.
                            case "op_Implicit":
                                return base.VisitExpression(value.Arguments[0]);
                        }
                    }

                    // Post process method references. Removing get_ method invoke
                    // expressions and replacing them with property reference
                    // expressions
                    if (methodReference.Name.StartsWith("get_"))
                    {
                        IMethodDeclaration methodDeclaration = methodReference.Resolve();
                        if (methodDeclaration != null)
                        {
                            if (methodDeclaration.SpecialName)
                            {
                                // The property name is the method name without its four-character
                                // get_ prefix. For get_Count it is Count. The property is found by
                                // that name and the getter's parameter types.
                                string propertyName = methodReference.Name.Substring(4);

                                IParameterDeclarationCollection pdc = methodReference.Parameters;
                                IType[] parameterTypes = TranslateHelper.GetParameterTypes(pdc);

                                IPropertyDeclaration pd = TranslateHelper.FindPropertyDeclaration(methodReference.DeclaringType as ITypeReference, propertyName, parameterTypes);
                                if (pd != null)
                                {
                                    // A getter with parameters becomes target[args] only when the
                                    // property is the type's default member. Otherwise execution
                                    // falls through and the call is kept as a method call.
                                    if (pdc.Count > 0)
                                    {
                                        // The indexer keeps the call's IlOffset, and its inner
                                        // property reference keeps the method reference's
                                        // IlOffset.
                                        if (TranslateHelper.IsDefaultMemberProperty(pd))
                                        {
                                            IPropertyIndexerExpression pie = new PropertyIndexerExpression();
                                            pie.Indices.AddRange(value.Arguments);
                                            pie.IlOffset = value.IlOffset;

                                            IPropertyReferenceExpression pre = new PropertyReferenceExpression();
                                            pre.Property = pd;
                                            pre.Target = methodReferenceExpression.Target;
                                            pre.IlOffset = methodReferenceExpression.IlOffset;

                                            pie.Target = pre;
                                            return base.VisitExpression(pie);
                                        }
                                    }
                                    else
                                    {
                                        // A parameterless getter becomes target.Property. It is
                                        // returned without passing through the base visitor, so
                                        // its target is not visited again here.
                                        IPropertyReferenceExpression pre = new PropertyReferenceExpression();
                                        pre.Property = pd;
                                        pre.Target = methodReferenceExpression.Target;
                                        pre.IlOffset = methodReferenceExpression.IlOffset;
                                        return pre;
                                    }
                                }
                            }
                        }
                    }
                }

                return base.VisitMethodInvokeExpression(value);
            }

            public override IExpression VisitBinaryExpression(IBinaryExpression value)
            {
                // Rewrites CompareString(a, b, false) == 0 or != 0 into a direct comparison of a
                // and b, keeping the original value-equality operator. The result then goes
                // through the base visitor.
                if ((value.Operator == BinaryOperator.ValueEquality) || (value.Operator == BinaryOperator.ValueInequality))
                {
                    if (TranslateHelper.IsLiteralEqualTo(value.Right, 0))
                    {
                        IMethodInvokeExpression methodInvokeExpression = value.Left as IMethodInvokeExpression;
                        if (methodInvokeExpression != null)
                        {
                            // The left side must be accepted by
                            // TranslateHelper.IsGenericMethodCall as the
                            // Microsoft.VisualBasic.CompilerServices Operators.CompareString call,
                            // and its third argument must be the literal false. Otherwise the
                            // comparison with 0 stays.
                            if (TranslateHelper.IsGenericMethodCall(methodInvokeExpression, "Microsoft.VisualBasic.CompilerServices", "Operators", 0, "CompareString", 0, 3))
                            {
                                if (TranslateHelper.IsLiteralEqualTo(methodInvokeExpression.Arguments[2], false))
                                {
                                    // Operands a and b move up into the binary expression, which
                                    // drops the call and the 0 literal. For CompareString(s, t,
                                    // false) == 0 the result is s == t.
                                    value.Left = methodInvokeExpression.Arguments[0];
                                    value.Right = methodInvokeExpression.Arguments[1];
                                }
                            }
                        }
                    }
                }

                return base.VisitBinaryExpression(value);
            }

            /// <summary>
            /// Only the first two arguments are used, which callers guarantee by checking for
            /// exactly two. The new node goes back through the base visitor, so its operands are
            /// rewritten as well.
            /// </summary>
            private IExpression MakeBinary(BinaryOperator type, IExpressionCollection arguments)
            {
                IBinaryExpression binaryExpression = new BinaryExpression();
                binaryExpression.Operator = type;
                binaryExpression.Left = arguments[0];
                binaryExpression.Right = arguments[1];
                binaryExpression.IlOffset = -2;
                return base.VisitExpression(binaryExpression);
            }

            /// <summary>
            /// Matches a static method named Concat declared on System.String whose reference has
            /// exactly two parameters. The parameter count is checked, not the number of arguments
            /// at the call.
            /// </summary>
            private static bool IsStringConcat(IExpression value)
            {
                IMethodInvokeExpression methodInvokeExpression = value as IMethodInvokeExpression;
                if (methodInvokeExpression != null)
                {
                    IMethodReferenceExpression methodReferenceExpression = methodInvokeExpression.Method as IMethodReferenceExpression;
                    if (methodReferenceExpression != null)
                    {
                        IMethodReference methodReference = methodReferenceExpression.Method;
                        if ((methodReference.Name == "Concat") && TranslateHelper.IsType(methodReference.DeclaringType, "System", "String") && (methodReference.HasThis == false))
                        {
                            if (methodReference.Parameters.Count == 2)
                            {
                                return true;
                            }
                        }
                    }
                }

                return false;
            }
        }

        partial class MethodReturnStatementOptimizer : CodeRewriterBase
        {
            /// <summary>
            /// For methods returning void, scans the body backwards and turns each if (c) return;
            /// whose Else is empty into if (!c) { remaining statements }. The scan stops at the
            /// first labeled statement from the end, and only top-level statements of the body are
            /// rewritten. A method without a body gives null from the cast and goes straight to the
            /// base visitor.
            /// </summary>
            public override IMethodDeclaration VisitMethodDeclaration(IMethodDeclaration value)
            {
                IBlockStatement stb = (IBlockStatement)value.Body;
                if (stb != null)
                {
                    // The scan continues after a rewrite. For [if (a) return; X; if (b) return; Y]
                    // the later if becomes if (!b) { Y } first, and then the earlier one wraps it:
                    // if (!a) { X; if (!b) { Y } }.
                    for (int i = stb.Statements.Count - 1; i >= 0; i--)
                    {
                        if (stb.Statements[i] is ILabeledStatement)
                        {
                            break;
                        }

                        IConditionStatement conditionStatement = TranslateHelper.GetLabeledTrueStatement(stb, i) as IConditionStatement;
                        if (conditionStatement != null)
                        {
                            if ((conditionStatement.Then.Statements.Count == 1) && (conditionStatement.Else.Statements.Count == 0))
                            {
                                IMethodReturnStatement methodReturnStatement = conditionStatement.Then.Statements[0] as IMethodReturnStatement;
                                if (methodReturnStatement != null)
                                {
                                    if (methodReturnStatement.Expression == null)
                                    {
                                        // Only void methods qualify, so a bare return in a method
                                        // with a result type is never rewritten.
                                        if (TranslateHelper.IsVoidType(value.ReturnType.Type))
                                        {
                                            // If TranslateHelper.GetNegatedCondition cannot negate
                                            // the condition and returns null, the early return is
                                            // left in place.
                                            IExpression condition = TranslateHelper.GetNegatedCondition(conditionStatement.Condition);
                                            if (condition != null)
                                            {
                                                conditionStatement.Condition = condition;
                                                conditionStatement.Then.Statements.Clear();
                                                // Statements after position i move into Then, each
                                                // inserted at index 0, so their order is preserved.
                                                for (int j = stb.Statements.Count - 1; j > i; j--)
                                                {
                                                    conditionStatement.Then.Statements.Insert(0, stb.Statements[j]);
                                                    stb.Statements.RemoveAt(j);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // The base visitor then walks the rewritten method, including the blocks just
                // built.
                return base.VisitMethodDeclaration(value);
            }
        }
    }
}
