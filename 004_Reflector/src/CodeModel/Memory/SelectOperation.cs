/*
 * A query select operation over one expression; equality and hash both come from that expression,
 * and ToString puts select and a space before it.
 */
namespace Reflector.CodeModel.Memory {
	using System;

	public class SelectOperation : ISelectOperation {
		private IExpression expression;

		public override bool Equals(object obj) {
			if (this == obj) {
				return true;
			}
			ISelectOperation other = obj as ISelectOperation;
			if (other != null) {
				if (!this.Expression.Equals(other.Expression)) {
					return false;
				}
				return true;
			}
			return false;
		}

		public override int GetHashCode() {
			return this.Expression.GetHashCode();
		}

		public override string ToString() {
			return ("select " + this.Expression.ToString());
		}

		public IExpression Expression {
			get {
				return expression;
			}
			set {
				expression = value;
			}
		}
	}
}
