using System;
using Reflector.Comparison;

namespace Reflector.CodeModel.Memory
{
    /// <summary>
    /// An element type with a custom required modifier, printed as "modreq(Modifier) ElementType".
    /// </summary>
    public class RequiredModifier : IRequiredModifier
    {
        private IType elementType;
        private ITypeReference modifier;

        /// <summary>
        /// Orders by element type, then by modifier; any other kind of object sorts after this one.
        /// </summary>
        public int CompareTo(object obj)
        {
            IRequiredModifier type = obj as IRequiredModifier;
            if (type == null)
            {
                return -1;
            }
            int result = this.elementType.CompareTo(type.ElementType);
            return (result != 0) ? result : this.modifier.CompareTo(type.Modifier);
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
            return "modreq(" + this.modifier.ToString() + ") " + this.elementType.ToString();
        }

        public IType ElementType
        {
            get { return this.elementType; }
            set { this.elementType = value; }
        }

        public ITypeReference Modifier
        {
            get { return this.modifier; }
            set { this.modifier = value; }
        }
    }
}
