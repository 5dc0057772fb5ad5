/*
 * Builds small code-model trees by hand and checks two tree walkers on them. MemoryModelCloner
 * must return a tree that compares equal to its source but shares none of its statement or
 * expression nodes, and it must bind copied variable references to the copied declarations. A
 * CodeModelRewriter subclass must replace only the node kind it overrides and store each result
 * into the existing parent. Every helper builds new nodes on each call, while p and count are
 * single objects that all of a test's trees point at.
 */
using Reflector.Cloning;
using Reflector.CodeModel;
using Reflector.CodeModel.Memory;
using Xunit;

namespace Reflector.Tests
{
    public class CloningTests
    {
        /// <summary>
        /// Every P() refers to this one declaration, so trees from separate Body() calls name the
        /// very same parameter and field objects.
        /// </summary>
        private readonly ParameterDeclaration p = new ParameterDeclaration { Name = "p" };
        private readonly FieldReference count = new FieldReference { Name = "count" };

        private static LiteralExpression Literal(object value) => new LiteralExpression { Value = value };

        private static BinaryExpression Binary(IExpression left, BinaryOperator op, IExpression right) =>
            new BinaryExpression { Left = left, Operator = op, Right = right };

        private IExpression P() => new ArgumentReferenceExpression { Parameter = this.p };

        private IExpression Count() => new FieldReferenceExpression { Field = this.count, Target = new ThisReferenceExpression() };

        private static BlockStatement Block(params IStatement[] statements)
        {
            BlockStatement block = new BlockStatement();
            block.Statements.AddRange(statements);
            return block;
        }

        // { while (p < 10) { if (p == 5) { break; } this.count = this.count + p; } return this.count; }
        private BlockStatement Body()
        {
            ConditionStatement test = new ConditionStatement { Condition = Binary(P(), BinaryOperator.ValueEquality, Literal(5)), Then = Block(new BreakStatement()), Else = Block() };
            ExpressionStatement add = new ExpressionStatement { Expression = new AssignExpression { Target = Count(), Expression = Binary(Count(), BinaryOperator.Add, P()) } };
            WhileStatement loop = new WhileStatement { Condition = Binary(P(), BinaryOperator.LessThan, Literal(10)), Body = Block(test, add) };
            // Only the return statement carries an IlOffset, 12; the clone test reads it from the
            // copy to show that this property is carried over.
            return Block(loop, new MethodReturnStatement { Expression = Count(), IlOffset = 12 });
        }

        [Fact]
        public void ClonerCopiesBodyIntoEqualSeparateNodes()
        {
            BlockStatement body = this.Body();
            IBlockStatement copy = (IBlockStatement) new MemoryModelCloner().VisitStatement(body);

            // Equal compares the trees by content, so it holds even though the NotSame checks
            // below show that the nodes are distinct objects.
            Assert.Equal(body, copy);
            Assert.Equal(12, copy.Statements[1].IlOffset);
            IWhileStatement loop = (IWhileStatement) body.Statements[0];
            IWhileStatement loopCopy = (IWhileStatement) copy.Statements[0];
            Assert.NotSame(loop, loopCopy);
            Assert.NotSame(loop.Body, loopCopy.Body);
            IAssignExpression add = (IAssignExpression) ((IExpressionStatement) loop.Body.Statements[1]).Expression;
            IAssignExpression addCopy = (IAssignExpression) ((IExpressionStatement) loopCopy.Body.Statements[1]).Expression;
            Assert.NotSame(add.Target, addCopy.Target);
            Assert.NotSame(((IFieldReferenceExpression) add.Target).Target, ((IFieldReferenceExpression) addCopy.Target).Target);

            // Changing the copy leaves the source as it was.
            ((ILiteralExpression) ((IBinaryExpression) loopCopy.Condition).Right).Value = 20;
            // After the copy's loop bound was set to 20, the source still holds 10 and the trees
            // no longer compare equal, so equality does look at literal values.
            Assert.Equal(10, ((ILiteralExpression) ((IBinaryExpression) loop.Condition).Right).Value);
            Assert.NotEqual(body, copy);
        }

        [Fact]
        public void ClonerPointsLocalsAtTheirCopiedDeclaration()
        {
            // { x = p; return x; } with x declared in the body and used through a reference
            VariableDeclaration x = new VariableDeclaration { Name = "x" };
            // The declaration expression and the reference both point at x; the copy must keep
            // that link, but to a declaration of its own.
            BlockStatement body = Block(
                new ExpressionStatement { Expression = new AssignExpression { Target = new VariableDeclarationExpression { Variable = x }, Expression = P() } },
                new MethodReturnStatement { Expression = new VariableReferenceExpression { Variable = new VariableReference(x) } });

            IBlockStatement copy = (IBlockStatement) new MemoryModelCloner().VisitStatement(body);

            IVariableDeclaration declared = ((IVariableDeclarationExpression) ((IAssignExpression) ((IExpressionStatement) copy.Statements[0]).Expression).Target).Variable;
            IVariableReferenceExpression used = (IVariableReferenceExpression) ((IMethodReturnStatement) copy.Statements[1]).Expression;
            Assert.NotSame(x, declared);
            Assert.Equal("x", declared.Name);
            // Resolve on the copied reference returns the copied declaration, not x, so a local in
            // the copy is bound inside the copy.
            Assert.Same(declared, used.Variable.Resolve());
        }

        /// <summary>
        /// Overrides only literal visits, and the base rewriter walks every other node. The (int)
        /// cast needs each literal to hold a boxed int, which Body() meets with 5 and 10.
        /// </summary>
        private class LiteralDoubler : CodeModelRewriter
        {
            public override IExpression VisitLiteralExpression(ILiteralExpression value) => Literal((int) value.Value * 2);
        }

        [Fact]
        public void RewriterReplacesOnlyTheNodesOfItsKind()
        {
            BlockStatement body = this.Body();
            IWhileStatement loop = (IWhileStatement) body.Statements[0];
            IBinaryExpression condition = (IBinaryExpression) loop.Condition;
            IExpression left = condition.Left;
            IConditionStatement test = (IConditionStatement) loop.Body.Statements[0];
            IStatement add = loop.Body.Statements[1];

            // The rewriter returns the block it was given and changes it in place: each new
            // literal is stored into its existing parent, and the loop, its condition, the
            // condition's left side and both inner statements stay the same objects.
            Assert.Same(body, new LiteralDoubler().VisitStatement(body));

            Assert.Same(loop, body.Statements[0]);
            Assert.Same(condition, loop.Condition);
            Assert.Same(left, condition.Left);
            Assert.Same(test, loop.Body.Statements[0]);
            Assert.Same(add, loop.Body.Statements[1]);
            // Each literal is doubled once: the loop bound 10 becomes 20, and the if test's 5
            // becomes 10.
            Assert.Equal(20, ((ILiteralExpression) condition.Right).Value);
            Assert.Equal(10, ((ILiteralExpression) ((IBinaryExpression) test.Condition).Right).Value);
            // The return holds no literal, so it still equals the return of a fresh Body(), which
            // uses the same count field.
            Assert.Equal(this.Body().Statements[1], body.Statements[1]);
        }
    }
}
