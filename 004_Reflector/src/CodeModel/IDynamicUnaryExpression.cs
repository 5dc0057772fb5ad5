/*
 * Models a unary operator applied to a dynamic operand, with an integer array of compile-time type
 * positions.
 */
namespace Reflector.CodeModel
{
    public interface IDynamicUnaryExpression : IExpression, IHasIlOffset
    {
        int[] CompileTimeTypePositions { get; set; }
        IExpression Expression { get; set; }

        UnaryOperator Operator { get; set; }
    }
}
