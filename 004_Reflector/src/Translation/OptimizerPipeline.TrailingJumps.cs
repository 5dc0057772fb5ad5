using Reflector.CodeModel;
using Reflector.Cloning;

namespace Reflector.Translation
{
	internal partial class OptimizerPipeline : CodeModelRewriter
	{
		/// <summary>
		/// A plain nested block (as the iterator rewriting leaves one) that ends in "goto L",
		/// followed by the label L or by another "goto L", reaches L anyway when it falls
		/// through, so that goto is dropped. Blocks nested in the block's last statement are
		/// searched too.
		/// </summary>
		private class CallingFromPreviousBlockToNextLabelOptimizer : CodeModelRewriter
		{
			public override IStatement VisitBlockStatement(IBlockStatement value)
			{
				for (int i = value.Statements.Count - 1; i >= 1; i--)
				{
					IBlockStatement previous = value.Statements[i - 1] as IBlockStatement;
					if (previous != null)
					{
						ILabeledStatement labeled = value.Statements[i] as ILabeledStatement;
						IGotoStatement gotoStatement = value.Statements[i] as IGotoStatement;
						string name = (labeled != null) ? labeled.Name : ((gotoStatement != null) ? gotoStatement.Name : null);
						if (name != null)
						{
							RemoveTrailingGoto(previous, name);
						}
					}
				}
				return base.VisitBlockStatement(value);
			}

			private static void RemoveTrailingGoto(IBlockStatement block, string name)
			{
				int last = block.Statements.Count - 1;
				if (last >= 0)
				{
					IGotoStatement gotoStatement = block.Statements[last] as IGotoStatement;
					if ((gotoStatement != null) && (gotoStatement.Name == name))
					{
						block.Statements.RemoveAt(last);
						return;
					}
					IBlockStatement nested = block.Statements[last] as IBlockStatement;
					if (nested != null)
					{
						RemoveTrailingGoto(nested, name);
					}
				}
			}
		}

		/// <summary>
		/// A "yield break" that is the last statement of an iterator's body, or of a plain block
		/// that ends the body, only states what falling off the end does, so it is dropped.
		/// </summary>
		private class KillTrailingYieldBreakOptimizer : CodeModelRewriter
		{
			public override IMethodDeclaration VisitMethodDeclaration(IMethodDeclaration value)
			{
				IBlockStatement block = value.Body as IBlockStatement;
				while ((block != null) && (block.Statements.Count > 0))
				{
					int last = block.Statements.Count - 1;
					if (block.Statements[last] is IMethodYieldBreakStatement)
					{
						block.Statements.RemoveAt(last);
						break;
					}
					block = block.Statements[last] as IBlockStatement;
				}
				return value;
			}
		}
	}
}
