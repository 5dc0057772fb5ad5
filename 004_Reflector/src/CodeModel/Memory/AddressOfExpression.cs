/*
 * Models taking the address of an inner expression, printed as "&(inner)". Equality and hash both
 * defer to the inner expression, and the start offset prefers the inner expression's own.
 */
namespace Reflector.CodeModel.Memory
{
    using Reflector.CodeModel;
    using System;

    public class AddressOfExpression : Expression, IAddressOfExpression, IExpression, IHasIlOffset
    {
        private IExpression expression;

        /// <summary>
        /// The same instance is equal; otherwise any IAddressOfExpression whose inner expression
        /// equals this one's is equal, whatever its concrete class.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (this != obj)
            {
                IAddressOfExpression expression = obj as IAddressOfExpression;
                return ((expression != null) && this.Expression.Equals(expression.Expression));
            }
            return true;
        }

        public override int GetHashCode() =>
            this.Expression.GetHashCode();

        public override string ToString() =>
            ("&(" + this.Expression.ToString() + ")");

        public IExpression Expression
        {
            get => 
                this.expression;
            set
            {
                if (this.expression != value)
                {
                    this.expression = value;
                }
            }
        }

        public override int StartIlOffset
        {
            get
            {
                // A negative offset means unknown, so an inner start such as 12 is returned as is,
                // and only a negative one such as -1 falls back to the base value.
                int startIlOffset = this.expression.StartIlOffset;
                if (startIlOffset >= 0)
                {
                    return startIlOffset;
                }
                return base.StartIlOffset;
            }
        }
    }
}
