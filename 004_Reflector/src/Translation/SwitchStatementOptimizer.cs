/*
 * Rewrites switch statements in the code model so that nearby if tests, jumps to the same label
 * and single-use temporaries become part of the switches they guard. VisitBlockStatement edits one
 * block's statement list in place through a fixed series of passes. Each pass sees the list as the
 * previous pass left it, so reordering the passes changes which patterns match. The passes also
 * read the current member, the containing type and the fieldSubstitutions table.
 * VisitSwitchStatement separately strips a pointer reinterpretation around an enum switch value.
 * Both methods hand their node to the base rewriter only after their own changes.
 */
namespace Reflector.Translation
{
    using Reflector;
    using Reflector.Cloning;
    using Reflector.CodeModel;
    using Reflector.CodeModel.Memory;
    using System;
    using System.Collections;

    internal partial class OptimizerPipeline : CodeModelRewriter
    {
        private partial class SwitchStatementOptimizer : CodeRewriterBase
        {
            /// <summary>
            /// Runs the passes in order and then calls the base visitor, so nested blocks are
            /// visited only after this block's list has been rewritten. Most passes rewrite a
            /// statement at an index and then continue from the next index. Statements spliced in
            /// or removed therefore shift which statement a later iteration inspects.
            /// </summary>
            public override IStatement VisitBlockStatement(IBlockStatement block)
            {
                // This is a direct cast, so it throws InvalidCastException when the current member
                // is not a method declaration. The method is needed only by the usage check in the
                // temporary-inlining pass.
                IMethodDeclaration method = (IMethodDeclaration)this.GetCurrentMember();
                // Pass: turns `if (v != lit) { switch (v) ... } else { ... }` into a single switch
                // with a new case for lit. The else branch runs exactly when v == lit, so its
                // statements become that case's body.
                for (int index = 0; index < block.Statements.Count; index++)
                {
                    IConditionStatement conditionStatement = block.Statements[index] as IConditionStatement;
                    // Then must hold only the switch. Else must be non-empty, which also keeps the
                    // Count - 1 index used below at zero or more.
                    if (conditionStatement != null && conditionStatement.Then.Statements.Count == 1 && conditionStatement.Else.Statements.Count > 0)
                    {
                        IBinaryExpression binaryExpression = conditionStatement.Condition as IBinaryExpression;
                        if (binaryExpression != null && binaryExpression.Operator == BinaryOperator.ValueInequality)
                        {
                            IVariableReferenceExpression variableReferenceExpression = binaryExpression.Left as IVariableReferenceExpression;
                            ILiteralExpression literalExpression = binaryExpression.Right as ILiteralExpression;
                            if (variableReferenceExpression != null && literalExpression != null)
                            {
                                // The else branch must end in a goto or a statement that always
                                // returns. Otherwise the new case body could fall through into the
                                // cases that follow it.
                                IStatement lastElseStatement = TranslateHelper.GetLabeledTrueStatement(conditionStatement.Else, conditionStatement.Else.Statements.Count - 1);
                                if (lastElseStatement is IGotoStatement || TranslateHelper.AlwaysReturns(lastElseStatement))
                                {
                                    ISwitchStatement switchStatement = conditionStatement.Then.Statements[0] as ISwitchStatement;
                                    // The switch must test the same variable as the comparison,
                                    // and lit must not already be a case. For example, `if (x !=
                                    // 3) switch (x) { case 1: ... } else { A; return; }` becomes
                                    // `switch (x) { case 3: A; return; case 1: ... }`.
                                    if (switchStatement != null && variableReferenceExpression.Equals(switchStatement.Expression) && !TranslateHelper.SwitchHasCaseFor(switchStatement, literalExpression))
                                    {
                                        IConditionCase conditionCase = new ConditionCase();
                                        conditionCase.Condition = literalExpression;
                                        conditionCase.Body = new BlockStatement();
                                        conditionCase.Body.Statements.AddRange(conditionStatement.Else.Statements);
                                        // The else statements now belong to the new case body. The
                                        // emptied condition statement is then replaced in the
                                        // block.
                                        conditionStatement.Else.Statements.Clear();
                                        // Inserting at index 0 puts the new case ahead of the
                                        // existing cases.
                                        switchStatement.Cases.Insert(0, conditionCase);
                                        // The switch replaces the whole if statement in the block.
                                        // Iteration then continues with the next statement.
                                        block.Statements[index] = switchStatement;
                                    }
                                }
                            }
                        }
                    }
                }
                // Pass: inside each switch, merges condition cases whose only statement is a goto
                // to the same label into one case whose condition ORs the values. For example,
                // `case 1: goto L; case 4: goto M; case 7: goto L` becomes `case 1 || 7: goto L;
                // case 4: goto M`.
                int num = 0;
                while (num < block.Statements.Count)
                {
                    ISwitchStatement switchStatement = TranslateHelper.GetLabeledTrueStatement(block, num) as ISwitchStatement;
                    if (switchStatement != null)
                    {
                        int i = 0;
                        while (i < switchStatement.Cases.Count)
                        {
                            // Each case i is compared with every later case j. Case i keeps its
                            // position and absorbs the matches, so further merges nest to the
                            // left, as in ((1 || 7) || 9).
                            int j = i + 1;
                            while (j < switchStatement.Cases.Count)
                            {
                                IConditionCase conditionCase = switchStatement.Cases[i] as IConditionCase;
                                IConditionCase conditionCase2 = switchStatement.Cases[j] as IConditionCase;
                                // Cases that are not IConditionCase, and cases with more than one
                                // statement, never take part in a merge.
                                if (conditionCase != null && conditionCase.Body.Statements.Count == 1 && conditionCase2 != null && conditionCase2.Body.Statements.Count == 1)
                                {
                                    IGotoStatement gotoStatement = conditionCase.Body.Statements[0] as IGotoStatement;
                                    IGotoStatement gotoStatement2 = conditionCase2.Body.Statements[0] as IGotoStatement;
                                    if (gotoStatement != null && gotoStatement2 != null && gotoStatement.Name == gotoStatement2.Name)
                                    {
                                        IBinaryExpression binaryExpression = new BinaryExpression();
                                        binaryExpression.Operator = BinaryOperator.BooleanOr;
                                        binaryExpression.Left = conditionCase.Condition;
                                        binaryExpression.Right = conditionCase2.Condition;
                                        // The synthesized binary and goto nodes in this file all
                                        // get IlOffset -2.
                                        binaryExpression.IlOffset = -2;
                                        conditionCase.Condition = binaryExpression;
                                        // Decrementing j after RemoveAt makes the j++ below land
                                        // on the same index. That index now holds the case that
                                        // followed the removed one, so no case is skipped.
                                        switchStatement.Cases.RemoveAt(j);
                                        j--;
                                    }
                                }
                                j++;
                            }
                            i++;
                        }
                    }
                    num++;
                }
                // Pass: for each fixed statement directly followed by a labeled statement,
                // FoldSwitchCaseJumps runs on the fixed body with that label. The statement at k
                // is read through GetLabeledTrueStatement, while the one at k + 1 must itself be
                // an ILabeledStatement. The loop stops one short of the end so that k + 1 is
                // always a valid index.
                for (int k = 0; k < block.Statements.Count - 1; k++)
                {
                    ILabeledStatement labeledStatement = block.Statements[k + 1] as ILabeledStatement;
                    if (labeledStatement != null)
                    {
                        IFixedStatement fixedStatement = TranslateHelper.GetLabeledTrueStatement(block, k) as IFixedStatement;
                        if (fixedStatement != null)
                        {
                            this.FoldSwitchCaseJumps(fixedStatement.Body, labeledStatement);
                        }
                    }
                }
                // The whole block is then folded with no following label.
                this.FoldSwitchCaseJumps(block, null);
                // Pass: for `switch (e - c)` with an int literal c, drops the subtraction and has
                // AddToIntLiterals offset every case by c. The switch on e alone picks the same
                // case only when every case value moves by c: for example, x - 5 == 0 exactly when
                // x == 5.
                int l = 0;
                while (l < block.Statements.Count)
                {
                    ISwitchStatement switchStatement2 = TranslateHelper.GetLabeledTrueStatement(block, l) as ISwitchStatement;
                    if (switchStatement2 != null)
                    {
                        IBinaryExpression binaryExpression2 = switchStatement2.Expression as IBinaryExpression;
                        if (binaryExpression2 != null && binaryExpression2.Operator == BinaryOperator.Subtract)
                        {
                            ILiteralExpression literalExpression = binaryExpression2.Right as ILiteralExpression;
                            if (literalExpression != null && literalExpression.Value is int)
                            {
                                // Every condition case is checked before any is changed. Then a
                                // switch with one non-literal case, such as a named constant, is
                                // left entirely untouched rather than half rewritten. Cases that
                                // are not IConditionCase are ignored by both the check and the
                                // update.
                                bool flag = true;
                                for (int m = 0; m < switchStatement2.Cases.Count; m++)
                                {
                                    IConditionCase conditionCase3 = switchStatement2.Cases[m] as IConditionCase;
                                    if (conditionCase3 != null && !this.IsIntLiteralOrOr(conditionCase3.Condition))
                                    {
                                        flag = false;
                                        break;
                                    }
                                }
                                if (flag)
                                {
                                    for (int n = 0; n < switchStatement2.Cases.Count; n++)
                                    {
                                        IConditionCase conditionCase4 = switchStatement2.Cases[n] as IConditionCase;
                                        if (conditionCase4 != null)
                                        {
                                            this.AddToIntLiterals(conditionCase4.Condition, (int)literalExpression.Value);
                                        }
                                    }
                                    // The switch is re-pointed at the left operand only after all
                                    // of its cases have been adjusted.
                                    switchStatement2.Expression = binaryExpression2.Left;
                                }
                            }
                        }
                    }
                    l++;
                }
                // Pass: inlines a temporary assigned in the statement just before a switch. For
                // example, `L: t = a + b; switch (t)` becomes `L: switch (a + b)`. The loop stops
                // one short of the end so that num2 + 1 is always a valid index.
                for (int num2 = 0; num2 < block.Statements.Count - 1; num2++)
                {
                    IAssignExpression assignExp = TranslateHelper.GetAssignExp(TranslateHelper.GetLabeledTrueStatement(block, num2));
                    if (assignExp != null)
                    {
                        ISwitchStatement switchStatement3 = block.Statements[num2 + 1] as ISwitchStatement;
                        if (switchStatement3 != null)
                        {
                            // The switch expression must be exactly the assigned target. Only a
                            // variable reference qualifies.
                            if (switchStatement3.Expression.Equals(assignExp.Target))
                            {
                                IVariableReferenceExpression variableReferenceExpression = switchStatement3.Expression as IVariableReferenceExpression;
                                if (variableReferenceExpression != null)
                                {
                                    IVariableReference variable = variableReferenceExpression.Variable;
                                    VariableUsageCounter counter = new VariableUsageCounter();
                                    counter.VisitStatement(switchStatement3);
                                    // The reference count of 1 means the switch expression itself
                                    // is the variable's only occurrence inside the switch.
                                    // VariableUsageChecker must also report that the variable is
                                    // not used, judged against the whole method. If either check
                                    // fails, the assignment stays, because removing it would leave
                                    // another read of t without its value.
                                    if (counter.GetReferenceCount(variable.Resolve()) == 1 && !VariableUsageChecker.IsVariableUsedIn(variable.Resolve(), switchStatement3, method))
                                    {
                                        switchStatement3.Expression = assignExp.Expression;
                                        // When the assignment carries a label, the label is kept
                                        // and made to wrap the switch, and the separate switch
                                        // entry is removed. Otherwise the assignment itself is
                                        // removed, and the switch moves into its index.
                                        ILabeledStatement labeledStatement2 = block.Statements[num2] as ILabeledStatement;
                                        if (labeledStatement2 != null)
                                        {
                                            labeledStatement2.Statement = switchStatement3;
                                            block.Statements.RemoveAt(num2 + 1);
                                        }
                                        else
                                        {
                                            block.Statements.RemoveAt(num2);
                                        }
                                    }
                                }
                            }
                            // Same inlining for `switch (!t)`. Only the operand of the negation is
                            // replaced, so `t = f(); switch (!t)` becomes `switch (!f())`.
                            IUnaryExpression unaryExpression = switchStatement3.Expression as IUnaryExpression;
                            if (unaryExpression != null && unaryExpression.Operator == UnaryOperator.BooleanNot)
                            {
                                IVariableReferenceExpression variableReferenceExpression2 = unaryExpression.Expression as IVariableReferenceExpression;
                                if (variableReferenceExpression2 != null && variableReferenceExpression2.Equals(assignExp.Target))
                                {
                                    IVariableReference variable2 = variableReferenceExpression2.Variable;
                                    VariableUsageCounter counter2 = new VariableUsageCounter();
                                    counter2.VisitStatement(switchStatement3);
                                    if (counter2.GetReferenceCount(variable2.Resolve()) == 1 && !VariableUsageChecker.IsVariableUsedIn(variable2.Resolve(), switchStatement3, method))
                                    {
                                        unaryExpression.Expression = assignExp.Expression;
                                        ILabeledStatement labeledStatement3 = block.Statements[num2] as ILabeledStatement;
                                        if (labeledStatement3 != null)
                                        {
                                            labeledStatement3.Statement = switchStatement3;
                                            block.Statements.RemoveAt(num2 + 1);
                                        }
                                        else
                                        {
                                            block.Statements.RemoveAt(num2);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                // Pass: collapses two null tests that jump to the same label, followed by a
                // switch, into the switch alone. The condition cases are rewritten through a
                // dictionary held in fieldSubstitutions for the field that
                // FindDictionaryLookupField finds. The loop bound requires at least one statement
                // after the switch.
                int num3 = 0;
                while (num3 < block.Statements.Count - 3)
                {
                    IConditionStatement conditionStatement2 = TranslateHelper.GetLabeledTrueStatement(block, num3) as IConditionStatement;
                    IConditionStatement conditionStatement3 = block.Statements[num3 + 1] as IConditionStatement;
                    ISwitchStatement switchStatement4 = block.Statements[num3 + 2] as ISwitchStatement;
                    // Both ifs must be exactly one-statement, else-less tests. Both must be gotos
                    // to the same label, checked just below, and both conditions must be identity
                    // comparisons with a null literal.
                    if (switchStatement4 != null && conditionStatement2 != null && conditionStatement3 != null && conditionStatement2.Then.Statements.Count == 1 && conditionStatement3.Then.Statements.Count == 1 && conditionStatement2.Else.Statements.Count == 0 && conditionStatement3.Else.Statements.Count == 0)
                    {
                        IGotoStatement gotoStatement3 = conditionStatement2.Then.Statements[0] as IGotoStatement;
                        IGotoStatement gotoStatement4 = conditionStatement3.Then.Statements[0] as IGotoStatement;
                        if (gotoStatement3 != null && gotoStatement4 != null && gotoStatement3.Name == gotoStatement4.Name)
                        {
                            IBinaryExpression binaryExpression3 = conditionStatement2.Condition as IBinaryExpression;
                            IBinaryExpression binaryExpression4 = conditionStatement3.Condition as IBinaryExpression;
                            if (binaryExpression3 != null && binaryExpression3.Operator == BinaryOperator.IdentityEquality && binaryExpression4 != null && binaryExpression4.Operator == BinaryOperator.IdentityEquality)
                            {
                                ILiteralExpression literalExpression2 = binaryExpression3.Right as ILiteralExpression;
                                ILiteralExpression literalExpression3 = binaryExpression4.Right as ILiteralExpression;
                                if (literalExpression2 != null && literalExpression2.Value == null && literalExpression3 != null && literalExpression3.Value == null)
                                {
                                    IExpression expression3 = null;
                                    IExpression expression4 = null;
                                    // When the first test has the form (t = e) == null, t is the
                                    // target searched for in the lookup and e becomes the new
                                    // switch value.
                                    IAssignExpression assignExpression = binaryExpression3.Left as IAssignExpression;
                                    if (assignExpression != null)
                                    {
                                        expression3 = assignExpression.Target;
                                        expression4 = assignExpression.Expression;
                                    }
                                    else if (binaryExpression3.Operator == BinaryOperator.IdentityEquality)
                                    {
                                        expression3 = binaryExpression3.Left;
                                        expression4 = binaryExpression3.Left;
                                    }
                                    if (expression3 != null && expression4 != null)
                                    {
                                        IExpression expression5 = switchStatement4.Expression;
                                        // A cast to System.Int32 around the switch value is looked
                                        // through, so that the inner expression is what is matched
                                        // against the lookup.
                                        ICastExpression castExpression = expression5 as ICastExpression;
                                        if (castExpression != null && TranslateHelper.IsType(castExpression.TargetType, "System", "Int32"))
                                        {
                                            expression5 = castExpression.Expression;
                                        }
                                        IFieldReferenceExpression fieldReferenceExpression = this.FindDictionaryLookupField(binaryExpression4.Left, expression3, expression5);
                                        if (fieldReferenceExpression != null)
                                        {
                                            // This is a direct cast of the table entry. If the
                                            // entry is null, the statements are left unchanged.
                                            IDictionary dictionary = (IDictionary)this.fieldSubstitutions[fieldReferenceExpression.Field];
                                            if (dictionary != null)
                                            {
                                                foreach (ISwitchCase current in switchStatement4.Cases)
                                                {
                                                    IConditionCase conditionCase5 = current as IConditionCase;
                                                    if (conditionCase5 != null)
                                                    {
                                                        // Only IConditionCase cases have their conditions
                                                        // mapped, and a default case passes through
                                                        // unchanged.
                                                        conditionCase5.Condition = this.ReplaceMappedConditions(conditionCase5.Condition, dictionary);
                                                    }
                                                }
                                                switchStatement4.Expression = expression4;
                                                // The two RemoveAt calls at the same index drop the
                                                // second if and then the switch, which has shifted
                                                // into that index. For example, [L: if1, if2,
                                                // switch, next] becomes [L: if1, next]. The switch
                                                // is then put in if1's place, inside its label if
                                                // there is one.
                                                block.Statements.RemoveAt(num3 + 1);
                                                block.Statements.RemoveAt(num3 + 1);
                                                ILabeledStatement labeledStatement4 = block.Statements[num3] as ILabeledStatement;
                                                if (labeledStatement4 != null)
                                                {
                                                    labeledStatement4.Statement = switchStatement4;
                                                }
                                                else
                                                {
                                                    block.Statements[num3] = switchStatement4;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    num3++;
                }
                // Pass: handles `if (cond) { switch (s) ...; ... } L:`, where
                // CollectInequalityValues yields values from cond for s. Those values are ORed
                // into the first case whose only statement is `goto L`. The if is then replaced by
                // its own Then statements. The if must have no else, and the labeled statement
                // must directly follow it.
                for (int num4 = 0; num4 < block.Statements.Count - 1; num4++)
                {
                    IConditionStatement conditionStatement4 = block.Statements[num4] as IConditionStatement;
                    if (conditionStatement4 != null && conditionStatement4.Then.Statements.Count > 0 && conditionStatement4.Else.Statements.Count == 0)
                    {
                        ILabeledStatement labeledStatement5 = block.Statements[num4 + 1] as ILabeledStatement;
                        if (labeledStatement5 != null)
                        {
                            ISwitchStatement switchStatement5 = conditionStatement4.Then.Statements[0] as ISwitchStatement;
                            if (switchStatement5 != null)
                            {
                                ICollection collection = this.CollectInequalityValues(conditionStatement4.Condition, switchStatement5.Expression);
                                if (collection.Count != 0)
                                {
                                    for (int num5 = 0; num5 < switchStatement5.Cases.Count; num5++)
                                    {
                                        IConditionCase conditionCase6 = switchStatement5.Cases[num5] as IConditionCase;
                                        if (conditionCase6 != null && conditionCase6.Body.Statements.Count == 1)
                                        {
                                            IGotoStatement gotoStatement5 = conditionCase6.Body.Statements[0] as IGotoStatement;
                                            if (gotoStatement5 != null && gotoStatement5.Name == labeledStatement5.Name)
                                            {
                                                // Each collected value nests to the left. With case
                                                // condition c and values a and b, the result is ((c
                                                // || a) || b).
                                                foreach (IExpression expression6 in collection)
                                                {
                                                    IBinaryExpression binaryExpression5 = new BinaryExpression();
                                                    binaryExpression5.Operator = BinaryOperator.BooleanOr;
                                                    binaryExpression5.Left = conditionCase6.Condition;
                                                    binaryExpression5.Right = expression6;
                                                    binaryExpression5.IlOffset = -2;
                                                    conditionCase6.Condition = binaryExpression5;
                                                }
                                                // The if is removed, and its Then statements are
                                                // inserted from last to first at the same index.
                                                // This keeps their original order in the block.
                                                block.Statements.RemoveAt(num4);
                                                for (int num6 = conditionStatement4.Then.Statements.Count - 1; num6 >= 0; num6--)
                                                {
                                                    block.Statements.Insert(num4, conditionStatement4.Then.Statements[num6]);
                                                }
                                                // The break ends the case search after the first
                                                // matching case. The outer loop then resumes one
                                                // index later, which is the second spliced
                                                // statement.
                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                // Pass: handles a switch with no default, followed by `if (cond) { ...; jump }`
                // and then a labeled statement L, where cond is a null check on the switch
                // variable. The if becomes `if (negated cond) goto L`, and its former body follows
                // it in the block.
                int num7 = 0;
                while (num7 < block.Statements.Count - 2)
                {
                    ISwitchStatement switchStatement6 = block.Statements[num7] as ISwitchStatement;
                    IConditionStatement conditionStatement5 = block.Statements[num7 + 1] as IConditionStatement;
                    ILabeledStatement labeledStatement6 = block.Statements[num7 + 2] as ILabeledStatement;
                    if (switchStatement6 != null && !TranslateHelper.HasDefaultCase(switchStatement6) && conditionStatement5 != null && conditionStatement5.Then.Statements.Count > 0 && conditionStatement5.Else.Statements.Count == 0 && labeledStatement6 != null)
                    {
                        IVariableReferenceExpression variableReferenceExpression3 = switchStatement6.Expression as IVariableReferenceExpression;
                        IStatement iStatement = conditionStatement5.Then.Statements[conditionStatement5.Then.Statements.Count - 1];
                        // The body must end in a jump. Running it after the if, and skipping it
                        // with goto L when cond is false, then keeps the same paths as before:
                        // true runs the body and jumps, false reaches L.
                        if (variableReferenceExpression3 != null && TranslateHelper.IsJumpStatement(iStatement))
                        {
                            IVariableReferenceExpression variableReferenceExpression4 = TranslateHelper.GetNullCheckedVariable(conditionStatement5.Condition, true);
                            if (variableReferenceExpression4 != null && variableReferenceExpression3.Equals(variableReferenceExpression4))
                            {
                                IType variableType = TranslateHelper.GetExpressionType(variableReferenceExpression4, this.GetContainingType());
                                // Only variables of primitive, string or enum type qualify, as
                                // decided by these two TranslateHelper checks.
                                if (TranslateHelper.IsPrimitiveOrString(variableType) || TranslateHelper.IsEnumType(variableType))
                                {
                                    // If no negated form can be built, the statements are left as
                                    // they were.
                                    IExpression expression7 = TranslateHelper.GetNegatedCondition(conditionStatement5.Condition);
                                    if (expression7 != null)
                                    {
                                        conditionStatement5.Condition = expression7;
                                        // The body is inserted from last to first at num7 + 2, so
                                        // it lands in its original order between the if and L.
                                        for (int num8 = conditionStatement5.Then.Statements.Count - 1; num8 >= 0; num8--)
                                        {
                                            block.Statements.Insert(num7 + 2, conditionStatement5.Then.Statements[num8]);
                                        }
                                        conditionStatement5.Then.Statements.Clear();
                                        IGotoStatement gotoStatement6 = new GotoStatement();
                                        gotoStatement6.Name = labeledStatement6.Name;
                                        gotoStatement6.IlOffset = -2;
                                        conditionStatement5.Then.Statements.Add(gotoStatement6);
                                    }
                                }
                            }
                        }
                    }
                    num7++;
                }
                // Pass: absorbs `if (s == k) { ...; jump }` statements that follow a switch on s
                // into new cases for k. The inner while keeps taking the next statement, because
                // each removal shifts the following one into num9 + 1.
                for (int num9 = 0; num9 < block.Statements.Count - 1; num9++)
                {
                    ISwitchStatement switchStatement7 = TranslateHelper.GetLabeledTrueStatement(block, num9) as ISwitchStatement;
                    if (switchStatement7 != null)
                    {
                        while (num9 < block.Statements.Count - 1)
                        {
                            IConditionStatement conditionStatement6 = block.Statements[num9 + 1] as IConditionStatement;
                            // Absorbing stops at the first statement that is not an else-less if
                            // whose Then is non-empty and ends in a jump. The jump keeps the new
                            // case from falling through.
                            if (conditionStatement6 == null || conditionStatement6.Then.Statements.Count <= 0 || conditionStatement6.Else.Statements.Count != 0 || !TranslateHelper.IsJumpStatement(conditionStatement6.Then.Statements[conditionStatement6.Then.Statements.Count - 1]))
                            {
                                break;
                            }
                            IBinaryExpression binaryExpression6 = conditionStatement6.Condition as IBinaryExpression;
                            // The value k must be a constant or static field that is not already a
                            // case, and the switch must have no default. The switch then does
                            // nothing for k, so running the if body as case k gives the same
                            // result. For example, `switch (x) { case 1: ... } if (x == 2) { A;
                            // return; }` gives `case 2: A; return;`.
                            if (binaryExpression6 == null || (binaryExpression6.Operator != BinaryOperator.IdentityEquality && binaryExpression6.Operator != BinaryOperator.ValueEquality) || !switchStatement7.Expression.Equals(binaryExpression6.Left) || !TranslateHelper.IsConstantOrStaticField(binaryExpression6.Right) || TranslateHelper.SwitchHasCaseFor(switchStatement7, binaryExpression6.Right) || TranslateHelper.HasDefaultCase(switchStatement7))
                            {
                                break;
                            }
                            IConditionCase conditionCase7 = new ConditionCase();
                            conditionCase7.Condition = binaryExpression6.Right;
                            conditionCase7.Body = new BlockStatement();
                            conditionCase7.Body.Statements.AddRange(conditionStatement6.Then.Statements);
                            switchStatement7.Cases.Add(conditionCase7);
                            block.Statements.RemoveAt(num9 + 1);
                        }
                    }
                }
                // Pass: the mirror case, `if (s == k) { ...; jump } switch (s)`. The if's body
                // ends in a jump, so for s == k control never reaches the switch. Adding case k at
                // the end of the switch and removing the if keeps that behaviour, under the same
                // checks for no existing case for k and no default.
                for (int num10 = 0; num10 < block.Statements.Count - 1; num10++)
                {
                    ISwitchStatement switchStatement8 = block.Statements[num10 + 1] as ISwitchStatement;
                    if (switchStatement8 != null)
                    {
                        IConditionStatement conditionStatement7 = TranslateHelper.GetLabeledTrueStatement(block, num10) as IConditionStatement;
                        if (conditionStatement7 != null && conditionStatement7.Then.Statements.Count > 0 && conditionStatement7.Else.Statements.Count == 0 && TranslateHelper.IsJumpStatement(conditionStatement7.Then.Statements[conditionStatement7.Then.Statements.Count - 1]))
                        {
                            IBinaryExpression binaryExpression7 = conditionStatement7.Condition as IBinaryExpression;
                            if (binaryExpression7 != null && (binaryExpression7.Operator == BinaryOperator.IdentityEquality || binaryExpression7.Operator == BinaryOperator.ValueEquality))
                            {
                                if (switchStatement8.Expression.Equals(binaryExpression7.Left) && TranslateHelper.IsConstantOrStaticField(binaryExpression7.Right) && !TranslateHelper.SwitchHasCaseFor(switchStatement8, binaryExpression7.Right) && !TranslateHelper.HasDefaultCase(switchStatement8))
                                {
                                    IConditionCase conditionCase8 = new ConditionCase();
                                    conditionCase8.Condition = binaryExpression7.Right;
                                    conditionCase8.Body = new BlockStatement();
                                    conditionCase8.Body.Statements.AddRange(conditionStatement7.Then.Statements);
                                    switchStatement8.Cases.Add(conditionCase8);
                                    // When the if carries a label, the label is re-pointed at the
                                    // switch so that jumps to it still land on the merged code.
                                    // The separate switch entry is then removed.
                                    ILabeledStatement labeledStatement7 = block.Statements[num10] as ILabeledStatement;
                                    if (labeledStatement7 != null)
                                    {
                                        labeledStatement7.Statement = switchStatement8;
                                        block.Statements.RemoveAt(num10 + 1);
                                    }
                                    else
                                    {
                                        block.Statements.RemoveAt(num10);
                                    }
                                }
                            }
                        }
                    }
                }
                // Pass: handles `if (v <= c) { switch (v) A; jump1 } switch (v) B; jump2`. When
                // jump1 and jump2 are equivalent, case set A is appended to switch B and the if is
                // removed. The loop bound keeps num11 + 2, the trailing jump, in range.
                int num11 = 0;
                while (num11 < block.Statements.Count - 2)
                {
                    IConditionStatement conditionStatement8 = block.Statements[num11] as IConditionStatement;
                    if (conditionStatement8 != null && conditionStatement8.Then.Statements.Count == 2 && conditionStatement8.Else.Statements.Count == 0)
                    {
                        ISwitchStatement switchStatement9 = conditionStatement8.Then.Statements[0] as ISwitchStatement;
                        if (switchStatement9 != null && !TranslateHelper.HasDefaultCase(switchStatement9))
                        {
                            IBinaryExpression binaryExpression8 = conditionStatement8.Condition as IBinaryExpression;
                            if (binaryExpression8 != null && binaryExpression8.Operator == BinaryOperator.LessThanOrEqual)
                            {
                                IVariableReferenceExpression variableReferenceExpression5 = binaryExpression8.Left as IVariableReferenceExpression;
                                if (variableReferenceExpression5 != null && TranslateHelper.IsConstantOrStaticField(binaryExpression8.Right))
                                {
                                    IType variableType2 = TranslateHelper.GetExpressionType(variableReferenceExpression5, this.GetContainingType());
                                    if (TranslateHelper.IsPrimitiveOrString(variableType2) || TranslateHelper.IsEnumType(variableType2))
                                    {
                                        // AreCaseValuesOrdered checks switch A's values against c.
                                        // Both switches must also test v itself.
                                        if (AreCaseValuesOrdered(switchStatement9, binaryExpression8.Right) && variableReferenceExpression5.Equals(switchStatement9.Expression))
                                        {
                                            ISwitchStatement switchStatement10 = block.Statements[num11 + 1] as ISwitchStatement;
                                            // Switch B must have no default, and its conditions
                                            // must not overlap A's. Because both paths end in
                                            // equivalent jumps, one switch can dispatch both sets
                                            // of values and then reach jump2.
                                            if (switchStatement10 != null && !HasOverlappingConditions(switchStatement9, switchStatement10) && variableReferenceExpression5.Equals(switchStatement10.Expression) && !TranslateHelper.HasDefaultCase(switchStatement10) && AreEquivalentJumps(conditionStatement8.Then.Statements[1], block.Statements[num11 + 2]))
                                            {
                                                switchStatement10.Cases.AddRange(switchStatement9.Cases);
                                                // jump1 is dropped together with the if. The
                                                // equivalent jump2 after the merged switch takes its
                                                // place.
                                                block.Statements.RemoveAt(num11);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    num11++;
                }
                // Pass: turns `if (v <= c) switch (v) A else switch (v) B` into a single switch.
                // Neither switch may have a default, A must be ordered with respect to c, and the
                // case sets must not overlap. B's cases are appended after A's, and the switch
                // replaces the if.
                for (int num12 = 0; num12 < block.Statements.Count; num12++)
                {
                    IConditionStatement conditionStatement9 = block.Statements[num12] as IConditionStatement;
                    if (conditionStatement9 != null)
                    {
                        if (conditionStatement9.Then.Statements.Count == 1 && conditionStatement9.Else.Statements.Count == 1)
                        {
                            ISwitchStatement switchStatement11 = conditionStatement9.Then.Statements[0] as ISwitchStatement;
                            ISwitchStatement switchStatement12 = conditionStatement9.Else.Statements[0] as ISwitchStatement;
                            if (switchStatement11 != null && switchStatement12 != null)
                            {
                                if (!TranslateHelper.HasDefaultCase(switchStatement11) && !TranslateHelper.HasDefaultCase(switchStatement12))
                                {
                                    IBinaryExpression binaryExpression9 = conditionStatement9.Condition as IBinaryExpression;
                                    if (binaryExpression9 != null && binaryExpression9.Operator == BinaryOperator.LessThanOrEqual)
                                    {
                                        IVariableReferenceExpression variableReferenceExpression6 = binaryExpression9.Left as IVariableReferenceExpression;
                                        if (variableReferenceExpression6 != null && TranslateHelper.IsConstantOrStaticField(binaryExpression9.Right))
                                        {
                                            IType variableType3 = TranslateHelper.GetExpressionType(variableReferenceExpression6, this.GetContainingType());
                                            if (TranslateHelper.IsPrimitiveOrString(variableType3) || TranslateHelper.IsEnumType(variableType3))
                                            {
                                                if (AreCaseValuesOrdered(switchStatement11, binaryExpression9.Right) && variableReferenceExpression6.Equals(switchStatement11.Expression) && variableReferenceExpression6.Equals(switchStatement12.Expression))
                                                {
                                                    if (!HasOverlappingConditions(switchStatement11, switchStatement12))
                                                    {
                                                        switchStatement11.Cases.AddRange(switchStatement12.Cases);
                                                        block.Statements[num12] = switchStatement11;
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
                // Pass: merges two adjacent switches on equal expressions when neither has a
                // default and their conditions do not overlap. The second switch's cases are
                // appended to the first, and the second switch is removed. The first switch is
                // read directly, so a labeled switch does not qualify here.
                for (int num13 = 0; num13 < block.Statements.Count - 1; num13++)
                {
                    ISwitchStatement switchStatement13 = block.Statements[num13] as ISwitchStatement;
                    ISwitchStatement switchStatement14 = block.Statements[num13 + 1] as ISwitchStatement;
                    if (switchStatement13 != null && switchStatement14 != null)
                    {
                        if (switchStatement13.Expression.Equals(switchStatement14.Expression))
                        {
                            if (!TranslateHelper.HasDefaultCase(switchStatement13) && !TranslateHelper.HasDefaultCase(switchStatement14))
                            {
                                if (!HasOverlappingConditions(switchStatement13, switchStatement14))
                                {
                                    switchStatement13.Cases.AddRange(switchStatement14.Cases);
                                    block.Statements.RemoveAt(num13 + 1);
                                }
                            }
                        }
                    }
                }
                // The block is returned from the base visitor, which then walks the rewritten
                // statements.
                return base.VisitBlockStatement(block);
            }

            /// <summary>
            /// Unwraps a switch value of the form `*(T*)&amp;x` to plain x, when T equals the type
            /// GetEnumValueFieldType gives for x's type. For example, `switch (*(int*)&amp;e)`
            /// becomes `switch (e)` when that type for e is int.
            /// </summary>
            public override IStatement VisitSwitchStatement(ISwitchStatement value)
            {
                IAddressDereferenceExpression dereferenceExpression = value.Expression as IAddressDereferenceExpression;
                if (dereferenceExpression != null)
                {
                    ICastExpression castExpression = dereferenceExpression.Expression as ICastExpression;
                    if (castExpression != null)
                    {
                        IPointerType pointerType = castExpression.TargetType as IPointerType;
                        IAddressOfExpression addressOfExpression = castExpression.Expression as IAddressOfExpression;
                        if (pointerType != null && addressOfExpression != null)
                        {
                            IType valueFieldType = TranslateHelper.GetEnumValueFieldType(TranslateHelper.GetExpressionType(addressOfExpression.Expression, this.GetContainingType()));
                            IType elementType = pointerType.ElementType;
                            // When the helper returns null or a different type, the expression is
                            // left unchanged.
                            if (valueFieldType != null && valueFieldType.Equals(elementType))
                            {
                                value.Expression = addressOfExpression.Expression;
                            }
                        }
                    }
                }
                // The base visitor runs after the unwrap, so it visits the simplified expression
                // and the cases.
                return base.VisitSwitchStatement(value);
            }
        }
    }
}
