/*
 * Rewrites method bodies in place, turning goto-and-label patterns and single-use boolean
 * temporaries into structured if, if/else and combined && conditions. Each nested rewriter derives
 * from CodeRewriterBase and overrides VisitBlockStatement (one also overrides
 * VisitMethodDeclaration) to run a fixed series of passes over one block's statement list, then
 * calls the base visit so nested blocks get the same treatment. Most passes negate a condition
 * with TranslateHelper.GetNegatedCondition and leave the statements as they are when it returns
 * null. Statements move between a block and a condition's Then or Else by inserting at the front
 * in reverse index order, which keeps their original order. Two of the rewriters keep per-instance
 * fields across visits; none shares state with another.
 */
namespace Reflector.Translation
{
    using System;
    using Reflector.Cloning;
    using Reflector.CodeModel;
    using Reflector.CodeModel.Memory;

    internal partial class OptimizerPipeline : CodeModelRewriter
    {
        private partial class LiteralSwitchStatementOptimizer : CodeRewriterBase
        {
            private partial class GreaterThanPattern : CodeRewriterBase
            {
                /// <summary>
                /// Returns true only for `variable &gt; operand`, where the left side equals the
                /// given variable reference and TranslateHelper.IsConstantOrStaticField accepts the
                /// right side. For variable x, `x &gt; 5` passes, while `5 &lt; x`, `x &gt;= 5` and
                /// `y &gt; 5` fail, and a non-binary or null expression gives false.
                /// </summary>
                private static bool IsVariableGreaterThan(IExpression expression, IVariableReferenceExpression variable)
                {
                    IBinaryExpression binary = expression as IBinaryExpression;
                    return ((binary != null) && ((binary.Operator == BinaryOperator.GreaterThan) && (binary.Left.Equals(variable) && TranslateHelper.IsConstantOrStaticField(binary.Right))));
                }
            }
        }

        /// <summary>
        /// Removes a boolean temporary that is assigned and then tested: `flag = a &gt; b; if
        /// (!flag) {...}` becomes `if (!(a &gt; b)) {...}`. VisitBlockStatement finds a candidate
        /// and records it in the pending fields. The two visitor overrides count later reads and
        /// watch for reassignment while the rest of the body is walked. VisitMethodDeclaration
        /// applies the rewrite only when the pass ends with the candidate still recorded and the
        /// read count back at zero.
        /// </summary>
        private class AssignConditionStatementOptimizer : CodeRewriterBase
        {
            /// <summary>
            /// The variable that the recorded assignment writes. VisitAssignExpression sets it back
            /// to null when the variable is assigned before any further read, which blocks the
            /// rewrite for this pass.
            /// </summary>
            private IVariableDeclaration pendingVariable;
            /// <summary>
            /// The block holding the candidate; pendingIndex is the assignment's index in it, and
            /// the condition sits at pendingIndex + 1.
            /// </summary>
            private IBlockStatement pendingBlock;
            private int pendingIndex;
            /// <summary>
            /// References to pendingVariable seen since recording, minus the one in the condition
            /// itself. Any value other than zero at the end of a pass means the variable is used
            /// elsewhere, and the pair is kept.
            /// </summary>
            private int pendingReads;

            /// <summary>
            /// Runs whole-body passes until one ends without an applicable candidate. Each pass
            /// rewrites at most one assignment/condition pair, and the next pass starts from the
            /// changed body, so later pairs and pairs exposed by the rewrite are found. A method
            /// without a body is returned unchanged.
            /// </summary>
            public override IMethodDeclaration VisitMethodDeclaration(IMethodDeclaration method)
            {
                if (method.Body == null)
                {
                    return method;
                }
                while (true)
                {
                    method.Body = (IBlockStatement) this.VisitBlockStatement((IBlockStatement) method.Body);
                    // The pair is applied only if a candidate was recorded, no assignment cleared
                    // it, and the reads counted after the condition cancel out to zero.
                    if ((this.pendingBlock == null) || (this.pendingVariable == null) || (this.pendingReads != 0))
                    {
                        return method;
                    }
                    // VisitBlockStatement recorded this index only after seeing an assignment at
                    // pendingIndex and a condition at pendingIndex + 1, so both lookups find them.
                    IAssignExpression assign = TranslateHelper.GetAssignExp(TranslateHelper.GetLabeledTrueStatement(this.pendingBlock, this.pendingIndex));
                    IConditionStatement condition = this.pendingBlock.Statements[this.pendingIndex + 1] as IConditionStatement;
                    // For `if (!flag)` the negation stays and only its operand becomes the
                    // assigned value; otherwise the condition is the bare variable and is replaced
                    // whole.
                    IUnaryExpression unary = condition.Condition as IUnaryExpression;
                    if (unary != null)
                    {
                        unary.Expression = assign.Expression;
                    }
                    else
                    {
                        condition.Condition = assign.Expression;
                    }
                    // When the assignment carried a label, the condition goes inside that label,
                    // so jumps to it still land on the same spot. In both branches the condition
                    // object now sits at pendingIndex, so removing pendingIndex + 1 drops its old
                    // slot.
                    ILabeledStatement labeled = this.pendingBlock.Statements[this.pendingIndex] as ILabeledStatement;
                    if (labeled != null)
                    {
                        labeled.Statement = condition;
                        this.pendingBlock.Statements.RemoveAt(this.pendingIndex + 1);
                    }
                    else
                    {
                        this.pendingBlock.Statements[this.pendingIndex] = condition;
                        this.pendingBlock.Statements.RemoveAt(this.pendingIndex + 1);
                    }
                    // Clearing all four fields lets the next pass record a fresh candidate.
                    this.pendingVariable = null;
                    this.pendingBlock = null;
                    this.pendingIndex = 0;
                    this.pendingReads = 0;
                }
            }

            /// <summary>
            /// Visits each statement first, so nested blocks are scanned before this block looks
            /// for a pair at i and i + 1. A new pair is recorded only while nothing is pending and
            /// no reads are outstanding, and only when i is not the last statement. The condition
            /// must be exactly the assignment target or `!target`.
            /// </summary>
            public override IStatement VisitBlockStatement(IBlockStatement block)
            {
                for (int i = 0; i < block.Statements.Count; i++)
                {
                    block.Statements[i] = this.VisitStatement(block.Statements[i]);
                    if (((this.pendingVariable == null) && (this.pendingReads == 0)) && (i <= (block.Statements.Count - 2)))
                    {
                        IAssignExpression assignExp = TranslateHelper.GetAssignExp(TranslateHelper.GetLabeledTrueStatement(block, i));
                        IConditionStatement next = block.Statements[i + 1] as IConditionStatement;
                        if (((assignExp != null) && (next != null)) && (next.Condition.Equals(assignExp.Target) || (((next.Condition as IUnaryExpression) != null) && (((IUnaryExpression) next.Condition).Operator == UnaryOperator.BooleanNot)) && ((IUnaryExpression) next.Condition).Expression.Equals(assignExp.Target)))
                        {
                            // Only variable-reference targets qualify; an assignment to any other
                            // kind of target leaves the pair alone.
                            IVariableReferenceExpression target = assignExp.Target as IVariableReferenceExpression;
                            if (target != null)
                            {
                                this.pendingVariable = target.Variable.Resolve();
                                this.pendingBlock = block;
                                this.pendingIndex = i;
                                this.pendingReads = 0;
                                // The condition is visited with the variable pending, so its own
                                // reference is counted and then subtracted. `if (!flag)` adds 1
                                // and the decrement brings the count to 0, while `if (flag) {
                                // use(flag); }` ends at 1 and blocks the rewrite. i++ skips the
                                // condition so the loop does not visit it again.
                                block.Statements[i + 1] = this.VisitStatement(block.Statements[i + 1]);
                                this.pendingReads--;
                                i++;
                            }
                        }
                    }
                }
                return block;
            }

            /// <summary>
            /// An assignment to the pending variable before any further read clears
            /// pendingVariable, so VisitMethodDeclaration will not rewrite the pair at the end of
            /// this pass. Once a read has been counted, later assignments leave the candidate as it
            /// is.
            /// </summary>
            public override IExpression VisitAssignExpression(IAssignExpression expression)
            {
                if ((this.pendingVariable != null) && (this.pendingReads == 0))
                {
                    IVariableReferenceExpression target = expression.Target as IVariableReferenceExpression;
                    if ((target != null) && target.Variable.Equals(this.pendingVariable))
                    {
                        this.pendingVariable = null;
                    }
                }
                return base.VisitAssignExpression(expression);
            }

            /// <summary>
            /// Counts every reference that compares equal to the pending variable, including the
            /// one inside the recorded condition, which VisitBlockStatement then subtracts.
            /// </summary>
            public override IVariableReference VisitVariableReference(IVariableReference variable)
            {
                if ((this.pendingVariable != null) && variable.Equals(this.pendingVariable))
                {
                    this.pendingReads++;
                }
                return base.VisitVariableReference(variable);
            }
        }

        /// <summary>
        /// Runs Translater.SimplifyConditions on each block before the base visit descends into
        /// nested blocks, so outer conditions are simplified first. The current member is cast to
        /// IMethodDeclaration, so this rewriter expects to run inside a method.
        /// </summary>
        private class IfStatementOptimizer : CodeRewriterBase
        {
            public override IStatement VisitBlockStatement(IBlockStatement block)
            {
                Translater.SimplifyConditions(block, (IMethodDeclaration) this.GetCurrentMember());
                return base.VisitBlockStatement(block);
            }
        }

        /// <summary>
        /// Two passes, both driven by conditions built only from negated can-cast tests. The first
        /// flips an if whose body ends in a jump and is followed by another jump. The second swaps
        /// the branches of an if/else. Both replace the condition with its negation.
        /// </summary>
        private class DeMorganConditionStatementOptimizer : CodeRewriterBase
        {
            public override IStatement VisitBlockStatement(IBlockStatement block)
            {
                // Pass 1: `if (N) { body; return; } goto L;` becomes `if (N') { goto L; } body;
                // return;`, where N is a negated can-cast chain and N' is what GetNegatedCondition
                // returns for it. Both the following statement and the last Then statement must be
                // ones TranslateHelper.IsJumpStatement accepts, and the Else must be empty.
                for (int i = 0; i < (block.Statements.Count - 1); i++)
                {
                    IConditionStatement current = block.Statements[i] as IConditionStatement;
                    if (((current != null) && (current.Then.Statements.Count > 0)) && (current.Else.Statements.Count == 0))
                    {
                        IStatement next = block.Statements[i + 1];
                        IStatement last = current.Then.Statements[current.Then.Statements.Count - 1];
                        if ((TranslateHelper.IsJumpStatement(next) && TranslateHelper.IsJumpStatement(last)) && IsNegatedCastChain(current.Condition))
                        {
                            IExpression condition = TranslateHelper.GetNegatedCondition(current.Condition);
                            if (condition != null)
                            {
                                current.Condition = condition;
                                // The following jump is removed first, so inserting the Then
                                // statements at i + 1 in reverse order places them right after the
                                // condition in their original order. The scan then continues over
                                // the moved statements.
                                block.Statements.RemoveAt(i + 1);
                                for (int j = current.Then.Statements.Count - 1; j >= 0; j--)
                                {
                                    block.Statements.Insert(i + 1, current.Then.Statements[j]);
                                }
                                current.Then.Statements.Clear();
                                current.Then.Statements.Add(next);
                            }
                        }
                    }
                }
                // Pass 2: an if/else with both branches non-empty and a negated can-cast chain as
                // condition gets the negated condition and swapped branches. `if (N) X else Y`
                // becomes `if (N') Y else X`.
                for (int k = 0; k < (block.Statements.Count - 1); k++)
                {
                    IConditionStatement outer2 = block.Statements[k] as IConditionStatement;
                    if ((((outer2 != null) && (outer2.Then.Statements.Count > 0)) && (outer2.Else.Statements.Count > 0)) && IsNegatedCastChain(outer2.Condition))
                    {
                        IExpression exp2 = TranslateHelper.GetNegatedCondition(outer2.Condition);
                        if (exp2 != null)
                        {
                            outer2.Condition = exp2;
                            IBlockStatement tmp = outer2.Then;
                            outer2.Then = outer2.Else;
                            outer2.Else = tmp;
                        }
                    }
                }
                return base.VisitBlockStatement(block);
            }

            /// <summary>
            /// Recursively checks the shape: true for `!e` where e is an ICanCastExpression, or for
            /// `&amp;&amp;` whose two sides are both such chains. `!t1 &amp;&amp; (!t2 &amp;&amp;
            /// !t3)` qualifies when t1..t3 are can-cast tests. Any `||`, a test without negation,
            /// any other operand, or null gives false.
            /// </summary>
            private static bool IsNegatedCastChain(IExpression expression)
            {
                IUnaryExpression unary = expression as IUnaryExpression;
                if ((unary != null) && ((unary.Operator == UnaryOperator.BooleanNot) && (unary.Expression is ICanCastExpression)))
                {
                    return true;
                }
                IBinaryExpression binary = expression as IBinaryExpression;
                return ((binary != null) && ((binary.Operator == BinaryOperator.BooleanAnd) && (IsNegatedCastChain(binary.Left) && IsNegatedCastChain(binary.Right))));
            }
        }

        /// <summary>
        /// Turns gotos that skip forward, or jump back to a loop label, into if-then blocks by
        /// negating the guarding condition and moving the skipped statements inside it.
        /// VisitBlockStatement applies a fixed series of passes to one block's statement list, then
        /// lets the base visit repeat them on nested blocks. Later passes see the results of
        /// earlier ones.
        /// </summary>
        private class IfThenStatementOptimizer : CodeRewriterBase
        {
            /// <summary>
            /// Incremented on entry to VisitBlockStatement and decremented before the base visit. A
            /// value above 1 is passed to MoveFollowingIntoThen as its nested flag.
            /// </summary>
            private int nestingDepth;

            public override IStatement VisitBlockStatement(IBlockStatement block)
            {
                this.nestingDepth++;
                // Pass 1: `if (c) goto L; a; b; L: x;` becomes `if (!c) { a; b; } L: x;`, using
                // the negation from GetNegatedCondition. Only the first label after i is compared;
                // if it has another name, the goto is kept. The condition at i may be wrapped in a
                // label, and GetLabeledTrueStatement yields the statement to test.
                for (int i = 0; i < block.Statements.Count; i++)
                {
                    IStatement labeledTrueStatement = TranslateHelper.GetLabeledTrueStatement(block, i);
                    ConditionStatement current = labeledTrueStatement as ConditionStatement;
                    if (((current != null) && (current.Then.Statements.Count == 1)) && (current.Else.Statements.Count == 0))
                    {
                        GotoStatement then = current.Then.Statements[0] as GotoStatement;
                        if (then != null)
                        {
                            int index = TranslateHelper.FindNextLabelIndex(block, i + 1);
                            if (index != -1)
                            {
                                ILabeledStatement other = (ILabeledStatement) block.Statements[index];
                                if ((other != null) && (other.Name == then.Name))
                                {
                                    IExpression expression = TranslateHelper.GetNegatedCondition(current.Condition);
                                    if (expression != null)
                                    {
                                        current.Condition = expression;
                                        current.Then.Statements.Remove(then);
                                        // Walking from the label back toward i and inserting at
                                        // position 0 keeps the moved statements in their original
                                        // order, and removing from the high end keeps lower
                                        // indices valid.
                                        for (int m = index - 1; m > i; m--)
                                        {
                                            current.Then.Statements.Insert(0, block.Statements[m]);
                                            block.Statements.RemoveAt(m);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                // Pass 2: for each labeled while loop with a non-empty body,
                // MoveTailIntoConditional turns gotos to the loop's own label inside the body into
                // conditional tails.
                for (int j = 0; j < block.Statements.Count; j++)
                {
                    ILabeledStatement outer = block.Statements[j] as ILabeledStatement;
                    if (outer != null)
                    {
                        IWhileStatement statement = outer.Statement as IWhileStatement;
                        if ((statement != null) && (statement.Body.Statements.Count > 0))
                        {
                            MoveTailIntoConditional(statement.Body, outer);
                        }
                    }
                }
                // Pass 3: `if (c) { if (d) goto L; rest; } L:` becomes `if (c && !d) { rest; }
                // L:`, because the jump only skips rest and lands right after the outer if. The
                // inner if must hold a single statement and have no else, and the outer if must
                // have no else.
                for (int k = 0; k < (block.Statements.Count - 1); k++)
                {
                    ConditionStatement next = TranslateHelper.GetLabeledTrueStatement(block, k) as ConditionStatement;
                    LabeledStatement after = block.Statements[k + 1] as LabeledStatement;
                    if (((next != null) && (next.Else.Statements.Count == 0)) && ((next.Then.Statements.Count > 0) && (after != null)))
                    {
                        ConditionStatement inner = next.Then.Statements[0] as ConditionStatement;
                        if (((inner != null) && (inner.Else.Statements.Count == 0)) && (inner.Then.Statements.Count == 1))
                        {
                            GotoStatement innerGoto = inner.Then.Statements[0] as GotoStatement;
                            if ((innerGoto != null) && (after.Name == innerGoto.Name))
                            {
                                IExpression condition = TranslateHelper.GetNegatedCondition(inner.Condition);
                                if (condition != null)
                                {
                                    BinaryExpression combined = new BinaryExpression {
                                        Operator = BinaryOperator.BooleanAnd,
                                        Left = next.Condition,
                                        Right = condition,
                                        IlOffset = -2
                                    };
                                    next.Condition = combined;
                                    next.Then.Statements.RemoveAt(0);
                                }
                            }
                        }
                    }
                }
                // Pass 4: inside `if (c) { a; if (d) goto L; b; e; } L:`, the inner goto becomes
                // `if (!d) { b; e; }`. The scan starts at the second-to-last Then statement, moves
                // upward, and stops at the first labeled statement, so no label is pulled into a
                // new nested Then.
                for (int m = 0; m < (block.Statements.Count - 1); m++)
                {
                    ConditionStatement s = TranslateHelper.GetLabeledTrueStatement(block, m) as ConditionStatement;
                    LabeledStatement ns = block.Statements[m + 1] as LabeledStatement;
                    if (((s != null) && (s.Else.Statements.Count == 0)) && (ns != null))
                    {
                        for (int n = s.Then.Statements.Count - 2; n >= 0; n--)
                        {
                            if (s.Then.Statements[n] as LabeledStatement != null)
                            {
                                break;
                            }
                            ConditionStatement t = s.Then.Statements[n] as ConditionStatement;
                            if (((t != null) && (t.Then.Statements.Count == 1)) && (t.Else.Statements.Count == 0))
                            {
                                GotoStatement gotoStatement = t.Then.Statements[0] as GotoStatement;
                                if ((gotoStatement != null) && (ns.Name == gotoStatement.Name))
                                {
                                    IExpression condition = TranslateHelper.GetNegatedCondition(t.Condition);
                                    if (condition != null)
                                    {
                                        t.Condition = condition;
                                        t.Then.Statements.Clear();
                                        // Statements after n move into t's Then in their original
                                        // order. After the move t is the last statement of s.Then,
                                        // so a match further up can wrap it in turn.
                                        for (int moveIndex = s.Then.Statements.Count - 1; moveIndex > n; moveIndex--)
                                        {
                                            t.Then.Statements.Insert(0, s.Then.Statements[moveIndex]);
                                            s.Then.Statements.RemoveAt(moveIndex);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                // MoveFollowingIntoThen runs on this block, then on the Then of every if here with
                // two or more statements and no else; for those Then lists the nested flag is
                // always true.
                MoveFollowingIntoThen(block, this.nestingDepth > 1);
                for (int p = 0; p < (block.Statements.Count - 1); p++)
                {
                    IConditionStatement condition = TranslateHelper.GetLabeledTrueStatement(block, p) as IConditionStatement;
                    if (((condition != null) && (condition.Then.Statements.Count >= 2)) && (condition.Else.Statements.Count == 0))
                    {
                        MoveFollowingIntoThen(condition.Then, true);
                    }
                }
                // Pass 5: an if whose only statement is a break, goto or return, followed later by
                // the same jump with no label in between, absorbs the statements in between. `if
                // (c) return; a; b; return;` becomes `if (!c) { a; b; } return;`. Gotos must
                // compare equal, and returns match when neither has a value or their values
                // compare equal. The scan stops at a label or at the first other goto, break,
                // continue or return.
                for (int q = 0; q < (block.Statements.Count - 2); q++)
                {
                    IConditionStatement condition = TranslateHelper.GetLabeledTrueStatement(block, q) as IConditionStatement;
                    if (((condition != null) && (condition.Then.Statements.Count == 1)) && (condition.Else.Statements.Count == 0))
                    {
                        IBreakStatement breakStatement = condition.Then.Statements[0] as IBreakStatement;
                        IGotoStatement gotoStatement = condition.Then.Statements[0] as IGotoStatement;
                        IMethodReturnStatement returnStatement = condition.Then.Statements[0] as IMethodReturnStatement;
                        if ((breakStatement != null) || ((gotoStatement != null) || (returnStatement != null)))
                        {
                            for (int r = q + 1; r < block.Statements.Count; r++)
                            {
                                if (block.Statements[r] as ILabeledStatement != null)
                                {
                                    break;
                                }
                                IBreakStatement breakStatement2 = block.Statements[r] as IBreakStatement;
                                IGotoStatement gotoStatement2 = block.Statements[r] as IGotoStatement;
                                IMethodReturnStatement returnStatement2 = block.Statements[r] as IMethodReturnStatement;
                                IExpression exp;
                                int index;
                                if (((breakStatement != null) && (breakStatement2 != null)) || (((gotoStatement != null) && (gotoStatement2 != null)) && gotoStatement.Equals(gotoStatement2)) || (((returnStatement != null) && (returnStatement2 != null)) && (((returnStatement.Expression == null) && (returnStatement2.Expression == null)) || returnStatement.Expression.Equals(returnStatement2.Expression))))
                                {
                                    exp = TranslateHelper.GetNegatedCondition(condition.Condition);
                                    if (exp != null)
                                    {
                                        // The original jump can be dropped because the matching
                                        // one at r still runs after the new Then. The statements
                                        // between q and r are moved from the top index down.
                                        condition.Then.Statements.Clear();
                                        condition.Condition = exp;
                                        for (index = r - 1; index > q; index--)
                                        {
                                            condition.Then.Statements.Insert(0, block.Statements[index]);
                                            block.Statements.RemoveAt(index);
                                        }
                                        break;
                                    }
                                }
                                bool isGoto = block.Statements[r] as IGotoStatement != null;
                                bool isBreak = block.Statements[r] as IBreakStatement != null;
                                bool isContinue = block.Statements[r] as IContinueStatement != null;
                                bool isReturn = block.Statements[r] as IMethodReturnStatement != null;
                                if ((((isGoto || isBreak) || isContinue) || isReturn))
                                {
                                    break;
                                }
                            }
                        }
                    }
                }
                // Pass 6: in `if (c) { ...; if (d) goto L; return; }` the last two jumps trade
                // places, giving `if (c) { ...; if (!d) return; goto L; }`. A trailing break is
                // handled the same way as a trailing return.
                for (int u = 0; u < (block.Statements.Count - 1); u++)
                {
                    IConditionStatement condition = TranslateHelper.GetLabeledTrueStatement(block, u) as IConditionStatement;
                    if (((condition != null) && (condition.Then.Statements.Count >= 2)) && (condition.Else.Statements.Count == 0))
                    {
                        int count = condition.Then.Statements.Count - 1;
                        IConditionStatement next = condition.Then.Statements[count - 1] as IConditionStatement;
                        if (((next != null) && (next.Then.Statements.Count == 1)) && (next.Else.Statements.Count == 0))
                        {
                            IStatement s = condition.Then.Statements[count];
                            IStatement t = next.Then.Statements[0];
                            if (t as IGotoStatement != null)
                            {
                                if ((s as IBreakStatement != null) || (s as IMethodReturnStatement != null))
                                {
                                    IExpression exp = TranslateHelper.GetNegatedCondition(next.Condition);
                                    if (exp != null)
                                    {
                                        next.Condition = exp;
                                        next.Then.Statements[0] = s;
                                        condition.Then.Statements[count] = t;
                                    }
                                }
                            }
                        }
                    }
                }
                this.nestingDepth--;
                return base.VisitBlockStatement(block);
            }

            /// <summary>
            /// For a loop labeled L, `if (c) goto L;` with no later label in the block gets the
            /// negated condition, and every statement after it moves into its Then. For example,
            /// body `a; if (c) goto L; b;` becomes `a; if (!c) { b; }`. The method then recurses
            /// into the block's last statement if it is an if with a non-empty Then and no else,
            /// which is where moved code ends up. The block must be non-empty, and both callers
            /// check this.
            /// </summary>
            private static void MoveTailIntoConditional(IBlockStatement block, ILabeledStatement label)
            {
                int i;
                IConditionStatement current;
                IGotoStatement gotoStatement;
                IExpression expression;
                int m;
                for (i = 0; i < block.Statements.Count; i++)
                {
                    IStatement labeledTrueStatement = TranslateHelper.GetLabeledTrueStatement(block, i);
                    current = labeledTrueStatement as ConditionStatement;
                    if (((current != null) && (current.Then.Statements.Count == 1)) && (current.Else.Statements.Count == 0))
                    {
                        gotoStatement = current.Then.Statements[0] as GotoStatement;
                        // Requiring no later label in this block means no jump target is pulled
                        // inside the new Then.
                        if ((gotoStatement != null) && (gotoStatement.Name.Equals(label.Name) && (TranslateHelper.FindNextLabelIndex(block, i + 1) == -1)))
                        {
                            expression = TranslateHelper.GetNegatedCondition(current.Condition);
                            if (expression != null)
                            {
                                current.Condition = expression;
                                current.Then.Statements.Remove(gotoStatement);
                                for (m = block.Statements.Count - 1; m > i; m--)
                                {
                                    current.Then.Statements.Insert(0, block.Statements[m]);
                                    block.Statements.RemoveAt(m);
                                }
                            }
                        }
                    }
                }
                IConditionStatement last = block.Statements[block.Statements.Count - 1] as IConditionStatement;
                if ((last != null) && (last.Then.Statements.Count > 0) && (last.Else.Statements.Count == 0))
                {
                    MoveTailIntoConditional(last.Then, label);
                }
            }

            /// <summary>
            /// Turns a trailing exit into the Then of an earlier if. With B the block's last
            /// statement and T the last statement of the if's Then, it accepts three cases: B
            /// return and T goto when nested; B throw and T goto; B throw and T return when the if
            /// is second to last. `if (c) { a; goto X; } b; throw e;` becomes `if (!c) { b; throw
            /// e; } a; goto X;`, and both paths end in the same jumps as before. No label may
            /// follow the if in the block or appear in its Then.
            /// </summary>
            private static void MoveFollowingIntoThen(IBlockStatement block, bool nested)
            {
                IStatement statement = TranslateHelper.GetLastStatement(block);
                bool isReturn = statement as IMethodReturnStatement != null;
                bool isThrow = statement as IThrowExceptionStatement != null;
                for (int i = 0; i < (block.Statements.Count - 1); i++)
                {
                    IConditionStatement labeledTrueStatement = TranslateHelper.GetLabeledTrueStatement(block, i) as IConditionStatement;
                    if (((labeledTrueStatement != null) && (labeledTrueStatement.Then.Statements.Count > 0)) && (labeledTrueStatement.Else.Statements.Count == 0))
                    {
                        IStatement last = TranslateHelper.GetLastStatement(labeledTrueStatement.Then);
                        bool lastIsReturn = last as IMethodReturnStatement != null;
                        bool lastIsGoto = last as IGotoStatement != null;
                        if ((((isReturn && lastIsGoto) && nested) || (isThrow && lastIsGoto)) || ((isThrow && lastIsReturn) && ((i + 1) == (block.Statements.Count - 1))))
                        {
                            if ((TranslateHelper.FindNextLabelIndex(block, i + 1) == -1) && (TranslateHelper.FindNextLabelIndex(labeledTrueStatement.Then, 0) == -1))
                            {
                                IExpression negated = TranslateHelper.GetNegatedCondition(labeledTrueStatement.Condition);
                                if (negated != null)
                                {
                                    labeledTrueStatement.Condition = negated;
                                    // The old Then statements are saved before clearing and
                                    // appended after the condition once the tail has moved in, so
                                    // they run only when the original condition held.
                                    System.Collections.ArrayList list = new System.Collections.ArrayList();
                                    list.AddRange(labeledTrueStatement.Then.Statements);
                                    labeledTrueStatement.Then.Statements.Clear();
                                    for (int j = block.Statements.Count - 1; j > i; j--)
                                    {
                                        labeledTrueStatement.Then.Statements.Insert(0, block.Statements[j]);
                                        block.Statements.RemoveAt(j);
                                    }
                                    block.Statements.AddRange(list);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds if/else from gotos and reshapes conditions. Goto-over-else patterns become Else
        /// branches, empty Then branches are flipped, nested ifs merge with &amp;&amp;, and an else
        /// that only throws becomes a guard. The passes run in sequence on one block, then the base
        /// visit repeats them on nested blocks.
        /// </summary>
        private class IfElseStatementOptimizer : CodeRewriterBase
        {
            public override IStatement VisitBlockStatement(IBlockStatement block)
            {
                // Pass 1: `if (c) { a; goto L; } b; L: x;` becomes `if (c) { a; } else { b; } L:
                // x;`, with the condition unchanged. The goto may also end a try that has no catch
                // clauses, an empty fault block and a non-empty body, placed at the end of the
                // Then; FindTrailingGoto and RemoveTrailingGoto descend into it the same way. Only
                // the first label after i is compared.
                for (int i = 0; i < block.Statements.Count; i++)
                {
                    IStatement labeledTrueStatement = TranslateHelper.GetLabeledTrueStatement(block, i);
                    ConditionStatement statement = labeledTrueStatement as ConditionStatement;
                    if (((statement != null) && (statement.Else.Statements.Count == 0)) && (statement.Then.Statements.Count > 1))
                    {
                        IGotoStatement gotoStatement = this.FindTrailingGoto(statement.Then);
                        if (gotoStatement != null)
                        {
                            int index = TranslateHelper.FindNextLabelIndex(block, i + 1);
                            if (index != -1)
                            {
                                ILabeledStatement next = (ILabeledStatement) block.Statements[index];
                                if (next.Name == gotoStatement.Name)
                                {
                                    this.RemoveTrailingGoto(statement.Then, gotoStatement);
                                    for (int k = index - 1; k > i; k--)
                                    {
                                        statement.Else.Statements.Insert(0, block.Statements[k]);
                                        block.Statements.RemoveAt(k);
                                    }
                                }
                            }
                        }
                    }
                }
                // Pass 2: for each labeled while loop with a non-empty body, the Else-building
                // MoveTailIntoConditional below turns trailing gotos back to the loop label into
                // if/else branches.
                for (int j = 0; j < block.Statements.Count; j++)
                {
                    ILabeledStatement outer = block.Statements[j] as ILabeledStatement;
                    if (outer != null)
                    {
                        IWhileStatement statement = outer.Statement as IWhileStatement;
                        if ((statement != null) && (statement.Body.Statements.Count > 0))
                        {
                            this.MoveTailIntoConditional(statement.Body, outer);
                        }
                    }
                }
                // Pass 3: `if (c) { if (d) { a; goto L; } b; } L:` becomes `if (c) { if (d) { a; }
                // else { b; } } L:`. The outer if's Else is not checked, and the statements after
                // the inner if move, in order, into the inner Else.
                for (int k = 0; k < (block.Statements.Count - 1); k++)
                {
                    ConditionStatement next = TranslateHelper.GetLabeledTrueStatement(block, k) as ConditionStatement;
                    LabeledStatement after = block.Statements[k + 1] as LabeledStatement;
                    if (((next != null) && (after != null)) && (next.Then.Statements.Count > 0))
                    {
                        ConditionStatement statement2 = next.Then.Statements[0] as ConditionStatement;
                        if (((statement2 != null) && (statement2.Else.Statements.Count == 0)) && (statement2.Then.Statements.Count > 0))
                        {
                            IGotoStatement gotoStatement = statement2.Then.Statements[statement2.Then.Statements.Count - 1] as GotoStatement;
                            if ((gotoStatement != null) && (after.Name == gotoStatement.Name))
                            {
                                statement2.Then.Statements.RemoveAt(statement2.Then.Statements.Count - 1);
                                for (int m = next.Then.Statements.Count - 1; m > 0; m--)
                                {
                                    statement2.Else.Statements.Insert(0, next.Then.Statements[m]);
                                    next.Then.Statements.RemoveAt(m);
                                }
                            }
                        }
                    }
                }
                // Pass 4: `if (c) { } else { x; }` becomes `if (!c) { x; }`, with a new empty
                // Else.
                for (int k = 0; k < block.Statements.Count; k++)
                {
                    IConditionStatement condition = TranslateHelper.GetLabeledTrueStatement(block, k) as IConditionStatement;
                    if (((condition != null) && (condition.Then.Statements.Count == 0)) && (condition.Else.Statements.Count != 0))
                    {
                        IExpression negated = TranslateHelper.GetNegatedCondition(condition.Condition);
                        if (negated != null)
                        {
                            condition.Condition = negated;
                            condition.Then = condition.Else;
                            condition.Else = new BlockStatement();
                        }
                    }
                }
                // Pass 5 looks only at conditions placed directly in the block, not ones wrapped
                // in a label. `if (a) { if (b) { x; } }` becomes `if (a && b) { x; }`; the outer
                // if keeps its empty Else, and the inner Then's statements take the place of the
                // inner if.
                for (int k = 0; k < block.Statements.Count; k++)
                {
                    IConditionStatement condition2 = block.Statements[k] as IConditionStatement;
                    // Combine nested conditions
                    if (condition2 != null && condition2.Then.Statements.Count == 1 && condition2.Else.Statements.Count == 0)
                    {
                        IConditionStatement next = condition2.Then.Statements[0] as IConditionStatement;
                        if (next != null && next.Else.Statements.Count == 0) 
                        {
                            IBinaryExpression c = new BinaryExpression();
                            c.Operator = BinaryOperator.BooleanAnd;
                            c.Left = condition2.Condition;
                            c.Right = next.Condition;
                            c.IlOffset = -2;
                            condition2.Condition = c;
                            condition2.Then.Statements.Clear();
                            condition2.Then.Statements.AddRange(next.Then.Statements);
                        }
                    }
                }
                // Pass 6: `if (c) { a; b; } else { throw e; }` becomes `if (!c) { throw e; } a;
                // b;`. The Then statements are inserted after the condition in reverse order to
                // keep their order, and the throw is read from the Else before the Else is
                // cleared.
                for (int k = 0; k < block.Statements.Count; k++)
                {
                    IConditionStatement m = block.Statements[k] as IConditionStatement;
                    if (m != null && m.Then.Statements.Count > 0 && m.Else.Statements.Count == 1 && m.Else.Statements[0] is IThrowExceptionStatement)
                    {
                        IExpression exp = TranslateHelper.GetNegatedCondition(m.Condition);
                        if (exp != null)
                        {
                            m.Condition = exp;
                            for (int n = m.Then.Statements.Count - 1; n >= 0; n--)
                            {
                                block.Statements.Insert(k + 1, m.Then.Statements[n]);
                                m.Then.Statements.RemoveAt(n);
                            }
                            m.Then.Statements.Add(m.Else.Statements[0]);
                            m.Else.Statements.Clear();
                        }
                    }
                }
                // Pass 7: `if (c) { a; goto L; } b; goto L;` becomes `if (c) { a; } else { b; }
                // goto L;`. The forward scan checks for the matching goto first, then stops at a
                // label, any statement IsJumpStatement accepts, a break or a continue. Removal
                // always happens at start, because each removal shifts the next statement into
                // that slot.
                for (int k = 0; k < (block.Statements.Count - 1); k++)
                {
                    IConditionStatement outer3 = TranslateHelper.GetLabeledTrueStatement(block, k) as IConditionStatement;
                    if (((outer3 != null) && (outer3.Then.Statements.Count > 0)) && (outer3.Else.Statements.Count == 0))
                    {
                        IGotoStatement p = TranslateHelper.GetLastStatement(outer3.Then) as IGotoStatement;
                        if (p != null)
                        {
                            for (int q = k + 1; q < block.Statements.Count; q++)
                            {
                                IGotoStatement gotoStatement = block.Statements[q] as IGotoStatement;
                                if ((gotoStatement != null) && (gotoStatement.Name == p.Name))
                                {
                                    outer3.Then.Statements.RemoveAt(outer3.Then.Statements.Count - 1);
                                    int start = k + 1;
                                    for (int r = start; r < q; r++)
                                    {
                                        outer3.Else.Statements.Add(block.Statements[start]);
                                        block.Statements.RemoveAt(start);
                                    }
                                    break;
                                }
                                if (((((block.Statements[q] as ILabeledStatement != null) || TranslateHelper.IsJumpStatement(block.Statements[q])) || (block.Statements[q] as IBreakStatement != null)) || (block.Statements[q] as IContinueStatement != null)))
                                {
                                    break;
                                }
                            }
                        }
                    }
                }
                return base.VisitBlockStatement(block);
            }

            /// <summary>
            /// Else-branch form of the IfThen helper. An if with no else, whose Then has more than
            /// one statement and ends in a goto to the loop label, with no later label, loses the
            /// goto and receives all following statements as its Else. For example, body `if (c) {
            /// a; goto L; } b;` becomes `if (c) { a; } else { b; }`, with no negation. It recurses
            /// into a trailing if with no else, as above.
            /// </summary>
            private void MoveTailIntoConditional(IBlockStatement block, ILabeledStatement label)
            {
                int i;
                IConditionStatement current;
                IGotoStatement gotoStatement;
                int m;
                for (i = 0; i < block.Statements.Count; i++)
                {
                    IStatement labeledTrueStatement = TranslateHelper.GetLabeledTrueStatement(block, i);
                    current = labeledTrueStatement as ConditionStatement;
                    if (((current != null) && (current.Else.Statements.Count == 0)) && (current.Then.Statements.Count > 1))
                    {
                        gotoStatement = current.Then.Statements[current.Then.Statements.Count - 1] as GotoStatement;
                        if ((gotoStatement != null) && (gotoStatement.Name.Equals(label.Name) && (TranslateHelper.FindNextLabelIndex(block, i + 1) == -1)))
                        {
                            current.Then.Statements.RemoveAt(current.Then.Statements.Count - 1);
                            for (m = block.Statements.Count - 1; m > i; m--)
                            {
                                current.Else.Statements.Insert(0, block.Statements[m]);
                                block.Statements.RemoveAt(m);
                            }
                        }
                    }
                }
                IConditionStatement outer = block.Statements[block.Statements.Count - 1] as IConditionStatement;
                if (outer != null && outer.Then.Statements.Count > 0 && outer.Else.Statements.Count == 0)
                {
                    this.MoveTailIntoConditional(outer.Then, label);
                }
            }

            /// <summary>
            /// Returns the block's last statement if it is a goto. If that statement is a try with
            /// no catch clauses, an empty fault block and a non-empty try body, it searches the end
            /// of that try body recursively. In every other case, including an empty block, it
            /// returns null.
            /// </summary>
            private IGotoStatement FindTrailingGoto(IBlockStatement block)
            {
                if (block.Statements.Count > 0)
                {
                    int i = block.Statements.Count - 1;
                    IGotoStatement gotoStatement = block.Statements[i] as IGotoStatement;
                    if (gotoStatement != null)
                    {
                        return gotoStatement;
                    }
                    ITryCatchFinallyStatement tryStatement = block.Statements[i] as ITryCatchFinallyStatement;
                    if ((tryStatement != null) && (tryStatement.CatchClauses.Count == 0))
                    {
                        IBlockStatement fault = tryStatement.Fault;
                        if ((fault.Statements.Count == 0) && (tryStatement.Try.Statements.Count > 0))
                        {
                            return this.FindTrailingGoto(tryStatement.Try);
                        }
                    }
                }
                return null;
            }

            /// <summary>
            /// Follows the same path as FindTrailingGoto and removes the goto only when it is the
            /// same object as target. It expects a non-empty block, which its caller ensures by
            /// requiring more than one Then statement.
            /// </summary>
            private void RemoveTrailingGoto(IBlockStatement block, IGotoStatement target)
            {
                int index = block.Statements.Count - 1;
                IGotoStatement gotoStatement = block.Statements[index] as IGotoStatement;
                if ((gotoStatement != null) && (gotoStatement == target))
                {
                    block.Statements.RemoveAt(index);
                }
                else
                {
                    ITryCatchFinallyStatement tryStatement = block.Statements[index] as ITryCatchFinallyStatement;
                    if ((tryStatement != null) && (tryStatement.CatchClauses.Count == 0))
                    {
                        IBlockStatement fault = tryStatement.Fault;
                        if ((fault.Statements.Count == 0) && (tryStatement.Try.Statements.Count > 0))
                        {
                            this.RemoveTrailingGoto(tryStatement.Try, target);
                        }
                    }
                }
            }
        }
    }
}
