/*
 * Writes a query expression as one line of keywords through an IFormatter, taking the
 * language-specific pieces from its constructor: a callback for every nested expression, the
 * assignment token of let and the words for ordering. WriteQuery writes the first from source,
 * then WriteQueryBody writes each clause, the closing select or group, and recurses into an into
 * continuation, so one call renders the whole chain.
 */
using System;
using Reflector.CodeModel;

namespace Reflector.NS048 {
	/// <summary>
	/// Writes a query expression in query keywords (from, where, let, join, orderby, select,
	/// group, into) for languages that have no query syntax of their own: the keywords are how
	/// a reader knows the expression. The language's writer gives its expression writer, its
	/// assignment and its ordering words.
	/// </summary>
	internal class QueryWriter {
		public QueryWriter(IFormatter formatter, Action<IExpression> writeExpression, string assign, string orderBy, string descending) {
			this.formatter = formatter;
			this.writeExpression = writeExpression;
			this.assign = assign;
			this.orderBy = orderBy;
			this.descending = descending;
		}

		private readonly IFormatter formatter;
		/// <summary>
		/// Every sub-expression goes through this callback, so the host writer decides its
		/// precedence, literals and references; this class writes only the keywords between them.
		/// </summary>
		private readonly Action<IExpression> writeExpression;
		private readonly string assign;
		private readonly string orderBy;
		private readonly string descending;

		private void WriteKeywordSpace(string keyword) {
			formatter.WriteKeyword(keyword);
			formatter.Write(" ");
		}

		/// <summary>
		/// "keyword variable in expression", as from and join begin.
		/// </summary>
		private void WriteSource(string keyword, IVariableDeclaration variable, IExpression expression) {
			WriteKeywordSpace(keyword);
			formatter.WriteDeclaration(variable.Name);
			formatter.Write(" ");
			WriteKeywordSpace("in");
			writeExpression(expression);
		}

		public void WriteQuery(IQueryExpression value) {
			WriteSource("from", value.From.Variable, value.From.Expression);
			WriteQueryBody(value.Body);
		}

		private void WriteQueryBody(IQueryBody body) {
			foreach (IQueryClause clause in body.Clauses) {
				// Each clause starts with a space, so the output reads as one line: from x in xs
				// where x > 0 select x.
				formatter.Write(" ");
				if (clause is IWhereClause) {
					WriteKeywordSpace("where");
					writeExpression(((IWhereClause) clause).Expression);
				} else if (clause is ILetClause) {
					WriteKeywordSpace("let");
					formatter.WriteDeclaration(((ILetClause) clause).Variable.Name);
					// The host's assignment token sits between name and value, e.g. "let y = x *
					// 2" when assign is "=".
					formatter.Write(" " + assign + " ");
					writeExpression(((ILetClause) clause).Expression);
				} else if (clause is IFromClause) {
					WriteSource("from", ((IFromClause) clause).Variable, ((IFromClause) clause).Expression);
				} else if (clause is IJoinClause) {
					IJoinClause jc = (IJoinClause) clause;
					WriteSource("join", jc.Variable, jc.In);
					formatter.Write(" ");
					WriteKeywordSpace("on");
					writeExpression(jc.On);
					formatter.Write(" ");
					WriteKeywordSpace("equals");
					writeExpression(jc.Equality);
					if (jc.Into != null) {
						formatter.Write(" ");
						WriteKeywordSpace("into");
						formatter.WriteDeclaration(jc.Into.Name);
					}
				} else if (clause is IOrderClause) {
					IOrderClause oc = (IOrderClause) clause;
					WriteKeywordSpace(orderBy);
					writeExpression(oc.Expression);
					// Ascending order writes no word; only Descending appends the descending text
					// after the key.
					if (oc.Direction == OrderDirection.Descending) {
						formatter.Write(" ");
						formatter.WriteKeyword(descending);
					}
				}
			}
			formatter.Write(" ");
			if (body.Operation is ISelectOperation) {
				WriteKeywordSpace("select");
				writeExpression(((ISelectOperation) body.Operation).Expression);
			} else if (body.Operation is IGroupOperation) {
				IGroupOperation go = (IGroupOperation) body.Operation;
				WriteKeywordSpace("group");
				writeExpression(go.Item);
				formatter.Write(" ");
				WriteKeywordSpace("by");
				writeExpression(go.Key);
			}
			// A continuation names the result with into and then writes its own body by recursion,
			// which again ends in select or group.
			if (body.Continuation != null) {
				formatter.Write(" ");
				WriteKeywordSpace("into");
				formatter.WriteDeclaration(body.Continuation.Variable.Name);
				WriteQueryBody(body.Continuation.Body);
			}
		}
	}
}
