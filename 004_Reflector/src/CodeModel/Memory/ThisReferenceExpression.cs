/*
 * The this reference: any two IThisReferenceExpression objects are equal, so the hash is a
 * constant 0.
 */
namespace Reflector.CodeModel.Memory {
	using System;

	public class ThisReferenceExpression : Expression, IThisReferenceExpression {
		public override bool Equals(object obj) {
			return ((this == obj) || (obj is IThisReferenceExpression));
		}
		
		public override int GetHashCode() {
			return 0;
		}

		public override string ToString() {
			return "this";
		}
	}
}
