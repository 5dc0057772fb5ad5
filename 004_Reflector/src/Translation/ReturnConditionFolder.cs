/*
 * Rewriter that folds a trailing run of single-return if statements, together with the block's
 * final return, into one return of nested conditional expressions.
 */
using Reflector.CodeModel;
using Reflector.CodeModel.Memory;

namespace Reflector.Translation {    
	internal class ReturnConditionFolder : Reflector.Cloning.CodeModelRewriter {
		public override IStatement VisitBlockStatement(IBlockStatement blockStatement) {
			IStatement result = base.VisitBlockStatement(blockStatement);
			// Blocks with fewer than two statements, or that do not end in a return, come back as
			// the base visitor produced them.
			if (blockStatement.Statements.Count > 1) {			
				int lastIndex = blockStatement.Statements.Count - 1;  

				IMethodReturnStatement lastReturn = blockStatement.Statements[lastIndex] as IMethodReturnStatement;
				if (lastReturn == null) {
					return result;
				}
				
				// Each start position is tried from the front. The first start from which every
				// statement before the last is an if with no else and exactly one return in its
				// then branch is used, and if none qualifies the base result is returned.
				int start = 0;					
				bool foldable = false;
				while ((start < (blockStatement.Statements.Count - 1)) && !foldable) {
					foldable = true;
					for (int j = start; j < lastIndex && foldable != false; j++) {
						IConditionStatement condition = blockStatement.Statements[j] as IConditionStatement;
						if (condition == null) {
							foldable = false;
						}
						if (foldable && (condition.Else.Statements.Count != 0)) {
							foldable = false;
						}
						if (foldable && (condition.Then.Statements.Count != 1)) {
							foldable = false;
						}
						if (foldable && !(condition.Then.Statements[0] is IMethodReturnStatement)) {
							foldable = false;
						}
					}
					if (!foldable) {
						start++;
					}
				}
				if (foldable) {
					IExpression expression = lastReturn.Expression;
					// The expression is built from the inside out. For [s0, if (a) return x;, if
					// (b) return y;, return z], start is 1 and the result is return a ? x : (b ? y
					// : z), with s0 kept before it.
					for (int index = lastIndex - 1; index >= start; index--) {
						IConditionExpression conditional = new ConditionExpression();
						IConditionStatement conditionStatement = blockStatement.Statements[index] as IConditionStatement;
						conditional.Condition = conditionStatement.Condition;
						conditional.Then = ((IMethodReturnStatement)conditionStatement.Then.Statements[0]).Expression;
						conditional.Else = expression;
						expression = conditional;
					}
					IMethodReturnStatement returnStatement = new MethodReturnStatement();
					returnStatement.Expression = expression;
					IBlockStatement newBlock = new BlockStatement();
					// Statements before start are copied as the base visitor rewrote them in place.
					for (int k = 0; k < start; k++) {
						newBlock.Statements.Add(blockStatement.Statements[k]);
					}
					newBlock.Statements.Add(returnStatement);
					return newBlock;
				}
			}
			return result;
		}
	}
}
