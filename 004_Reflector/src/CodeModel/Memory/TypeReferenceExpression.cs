/*
 * Models an expression that names a type. It is equal to any ITypeReferenceExpression with an
 * equal Type and is printed as the type's Name.
 */
namespace Reflector.CodeModel.Memory
{
    using Reflector.CodeModel;
    using System;

    public class TypeReferenceExpression : Expression, ITypeReferenceExpression, IExpression, IHasIlOffset
    {
        private ITypeReference type;

        /// <summary>
        /// The same instance returns true before Type is consulted.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (this == obj)
            {
                return true;
            }
            ITypeReferenceExpression expression = obj as ITypeReferenceExpression;
            return ((expression != null) && this.Type.Equals(expression.Type));
        }

        /// <summary>
        /// A null Type hashes to 0 instead of calling into it.
        /// </summary>
        public override int GetHashCode()
        {
            if (this.Type != null)
            {
                return this.Type.GetHashCode();
            }
            return 0;
        }

        public override string ToString() =>
            this.Type.Name;

        public ITypeReference Type
        {
            get => 
                this.type;
            set
            {
                if (this.type != value)
                {
                    this.type = value;
                }
            }
        }
    }
}
