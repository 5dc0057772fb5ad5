/*
 * A by-reference type wrapping an element type; ToString appends an ampersand, so an element
 * printing Int32 gives Int32&.
 */
namespace Reflector.CodeModel.Memory {
	using System;
	using Reflector.Comparison;

	public class ReferenceType : IReferenceType {
		private IType elementType;

		/// <summary>
		/// Ordering follows the element types; anything that is not a reference type returns -1.
		/// </summary>
		public int CompareTo(object obj) {
			IReferenceType type = obj as IReferenceType;
			if (type != null) {
				return elementType.CompareTo(type.ElementType);
			}
			return -1;
		}

		public override bool Equals(object obj) {
			IType t = obj as IType;
			return ((t != null) && TypeEquivalence.AreTypesEquivalent(this, t));
		}
		
		public override int GetHashCode() {
			return elementType.GetHashCode();
		}

		public override string ToString() {
			return (elementType.ToString() + "&");
		}

		public IType ElementType {
			get {
				return elementType;
			}
			set {
				if (elementType != value) {
					elementType = value;
				}
			}
		}
	}
}
