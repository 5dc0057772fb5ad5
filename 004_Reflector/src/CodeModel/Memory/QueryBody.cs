/*
 * Models a query body as ordered clauses, one final operation and an optional continuation. Equals
 * compares the operation, then the clauses pairwise in order, then the continuation, where two
 * missing continuations count as equal. GetHashCode uses only the operation, which equal bodies
 * always share.
 */
namespace Reflector.CodeModel.Memory {
	using System;
	using System.Globalization;
	using System.IO;

	public class QueryBody : IQueryBody {
		private IQueryClauseCollection clauses;
		private IQueryOperation operation;
		private IQueryContinuation continuation;

		public override bool Equals(object obj) {
			if (this == obj) {
				return true;
			}
			IQueryBody other = obj as IQueryBody;
			if (other != null) {
				if (!this.Operation.Equals(other.Operation)) {
					return false;
				}
				if (this.Clauses.Count != other.Clauses.Count) {
					return false;
				}
				for (int i = 0; i < this.Clauses.Count; i++) {
					if (!this.Clauses[i].Equals(other.Clauses[i])) {
						return false;
					}
				}
				if ((this.Continuation == null) != (other.Continuation == null)) {
					return false;
				}
				if ((this.Continuation != null) && !this.Continuation.Equals(other.Continuation)) {
					return false;
				}
				return true;
			}
			return false;
		}

		public override int GetHashCode() {
			return this.Operation.GetHashCode();
		}

		/// <summary>
		/// Joins the parts with spaces: clauses printing A and B, an operation printing select x
		/// and a continuation C give A B select x C.
		/// </summary>
		public override string ToString() {
			using (StringWriter writer = new StringWriter(CultureInfo.InvariantCulture)) {
				for (int i = 0; i < Clauses.Count; i++) {
					writer.Write(Clauses[i].ToString());
					writer.Write(" ");
				}
				writer.Write(Operation.ToString());
				if (Continuation != null) {
					writer.Write(" ");
					writer.Write(Continuation.ToString());
				}
				return writer.ToString();
			}
		}

		/// <summary>
		/// Created on first read, so Clauses is never null and a new body has zero clauses.
		/// </summary>
		public IQueryClauseCollection Clauses {
			get {
				if (clauses == null) {
					clauses = new QueryClauseCollection();
				}
				return clauses;
			}
		}

		public IQueryContinuation Continuation {
			get {
				return continuation;
			}
			set {
				continuation = value;
			}
		}

		public IQueryOperation Operation {
			get {
				return operation;
			}
			set {
				operation = value;
			}
		}
	}
}
