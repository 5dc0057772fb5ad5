/*
 * Models an unmanaged pointer by its element type alone. Ordering, hashing and printing all defer
 * to ElementType, which must be set first or they throw, while equality goes through
 * TypeEquivalence.
 */
using System;
using Reflector.Comparison;

namespace Reflector.CodeModel.Memory
{
    /// <summary>
    /// An unmanaged pointer type, printed as the element type followed by "*".
    /// </summary>
    public class PointerType : IPointerType
    {
        private IType elementType;

        public int CompareTo(object obj)
        {
            IPointerType type = obj as IPointerType;
            if (type != null)
            {
                return this.elementType.CompareTo(type.ElementType);
            }
            // Any object that is not a pointer type sorts after this one; between pointers, int*
            // and long* order the way int and long do.
            return -1;
        }

        public override bool Equals(object obj)
        {
            IType type = obj as IType;
            return ((type != null) && TypeEquivalence.AreTypesEquivalent(this, type));
        }

        public override int GetHashCode()
        {
            return this.elementType.GetHashCode();
        }

        public override string ToString()
        {
            return (this.elementType.ToString() + "*");
        }

        public IType ElementType
        {
            get { return this.elementType; }
            set { this.elementType = value; }
        }
    }
}
