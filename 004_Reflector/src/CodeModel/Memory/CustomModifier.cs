/*
 * Base for modifier types: a subclass passes its keyword to the constructor, and ElementType and
 * Modifier are set afterwards. Both must be non-null before comparing, hashing or printing.
 */
using System;
using Reflector.Comparison;

namespace Reflector.CodeModel.Memory
{
    /// <summary>
    /// Shared part of OptionalModifier and RequiredModifier: an element type with a custom
    /// modifier, printed as "keyword(Modifier) ElementType".
    /// </summary>
    public abstract class CustomModifier
    {
        private IType elementType;
        private ITypeReference modifier;
        private string keyword;

        protected CustomModifier(string keyword)
        {
            this.keyword = keyword;
        }

        /// <summary>
        /// Orders by element type, then by modifier.
        /// </summary>
        protected int CompareTo(IType elementType, ITypeReference modifier)
        {
            // Element types decide first; only when they compare equal (0) does the modifier
            // comparison give the result.
            int result = this.elementType.CompareTo(elementType);
            return (result != 0) ? result : this.modifier.CompareTo(modifier);
        }

        public override bool Equals(object obj)
        {
            IType type = obj as IType;
            // Casting this to IType requires the concrete subclass to implement IType; otherwise
            // the cast throws.
            return ((type != null) && TypeEquivalence.AreTypesEquivalent((IType)this, type));
        }

        public override int GetHashCode()
        {
            // Only the element type is hashed, so wrappers of the same element type share a
            // bucket.
            return this.elementType.GetHashCode();
        }

        public override string ToString()
        {
            return this.keyword + "(" + this.modifier.ToString() + ") " + this.elementType.ToString();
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
