using System;
using Reflector.CodeModel;

namespace Reflector.NS048 {
	/// <summary>
	/// The counting shape of a for loop, "i = start; i &lt; limit; i += step" with a constant
	/// step, which Visual Basic and Oxygene write as their own counted For loop. The last value
	/// the loop reaches is Limit + Offset: Offset is -1 for &lt;, +1 for &gt; and 0 for the
	/// inclusive tests.
	/// </summary>
	internal sealed class CountingLoop {
		public IVariableDeclaration Variable { get; private set; }
		// The initializer declares the variable, not just assigns it.
		public bool Declares { get; private set; }
		public IExpression Start { get; private set; }
		public IExpression Limit { get; private set; }
		public int Offset { get; private set; }
		public int Step { get; private set; }

		/// <summary>
		/// Null unless the loop counts its variable toward the limit: the test must compare the
		/// variable on its left, and an upward test needs a positive step.
		/// </summary>
		public static CountingLoop Match(IForStatement value) {
			IExpressionStatement initializer = value.Initializer as IExpressionStatement;
			IAssignExpression start = (initializer != null) ? initializer.Expression as IAssignExpression : null;
			IVariableDeclaration variable = (start != null) ? LoopVariable(start.Target) : null;
			IBinaryExpression condition = value.Condition as IBinaryExpression;
			int step = (variable != null) ? LoopStep(value.Increment, variable) : 0;
			if ((step == 0) || (condition == null) || (LoopVariable(condition.Left) != variable)) {
				return null;
			}
			int offset;
			switch (condition.Operator) {
				case BinaryOperator.LessThan: offset = -1; break;
				case BinaryOperator.GreaterThan: offset = 1; break;
				case BinaryOperator.LessThanOrEqual:
				case BinaryOperator.GreaterThanOrEqual: offset = 0; break;
				default: return null;
			}
			bool upward = (condition.Operator == BinaryOperator.LessThan) || (condition.Operator == BinaryOperator.LessThanOrEqual);
			if (upward != (step > 0)) {
				return null;
			}
			CountingLoop loop = new CountingLoop();
			loop.Variable = variable;
			loop.Declares = start.Target is IVariableDeclarationExpression;
			loop.Start = start.Expression;
			loop.Limit = condition.Right;
			loop.Offset = offset;
			loop.Step = step;
			return loop;
		}

		private static IVariableDeclaration LoopVariable(IExpression value) {
			if (value is IVariableDeclarationExpression) {
				return ((IVariableDeclarationExpression) value).Variable;
			}
			if (value is IVariableReferenceExpression) {
				return ((IVariableReferenceExpression) value).Variable.Resolve();
			}
			return null;
		}

		/// <summary>
		/// Step of "i += k", "i = i + k", "i++" or "i--" on the loop variable, 0 when the increment
		/// has another shape.
		/// </summary>
		private static int LoopStep(IStatement increment, IVariableDeclaration variable) {
			IExpressionStatement statement = increment as IExpressionStatement;
			if (statement == null) {
				return 0;
			}
			IUnaryExpression unary = statement.Expression as IUnaryExpression;
			if ((unary != null) && (LoopVariable(unary.Expression) == variable)) {
				switch (unary.Operator) {
					case UnaryOperator.PreIncrement:
					case UnaryOperator.PostIncrement: return 1;
					case UnaryOperator.PreDecrement:
					case UnaryOperator.PostDecrement: return -1;
				}
				return 0;
			}
			IAssignExpression assign = statement.Expression as IAssignExpression;
			IBinaryExpression binary = (assign != null) ? assign.Expression as IBinaryExpression : null;
			if ((binary == null) || (LoopVariable(assign.Target) != variable) || (LoopVariable(binary.Left) != variable) || !(binary.Right is ILiteralExpression)) {
				return 0;
			}
			object step = ((ILiteralExpression) binary.Right).Value;
			if (!(step is int)) {
				return 0;
			}
			return (binary.Operator == BinaryOperator.Add) ? (int) step : (binary.Operator == BinaryOperator.Subtract) ? -(int) step : 0;
		}
	}
}
