/*
 * Base for expression nodes: IlOffset starts at -1 until set, and StartIlOffset returns it unless
 * overridden.
 */
namespace Reflector.CodeModel.Memory {
	using System;

	public abstract class Expression : IExpression {
		private int ilOffset = -1;

		protected Expression() {
		}

		public virtual int IlOffset {
			get {
				return ilOffset;
			}
			set {
				ilOffset = value;
			}
		}

		public virtual int StartIlOffset {
			get {
				return IlOffset;
			}
		}
	}
}
