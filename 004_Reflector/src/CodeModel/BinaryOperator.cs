/*
 * Names each operator a binary expression node can carry.
 */
namespace Reflector.CodeModel
{
    public enum BinaryOperator
    {
        /// <summary>
        /// BinaryExpression prints a node by indexing its Operators table with this value cast to
        /// int, so this order must match that table.
        /// </summary>
        Add,
        Subtract,
        Multiply,
        Divide,
        Modulus,
        ShiftLeft,
        ShiftRight,
        IdentityEquality,
        IdentityInequality,
        ValueEquality,
        ValueInequality,
        BitwiseOr,
        BitwiseAnd,
        BitwiseExclusiveOr,
        BooleanOr,
        BooleanAnd,
        LessThan,
        LessThanOrEqual,
        GreaterThan,
        GreaterThanOrEqual
    }
}
