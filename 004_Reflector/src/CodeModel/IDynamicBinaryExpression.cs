/*
 * Models a binary operation on dynamic values. It holds left and right operands, an operator, and
 * an integer array of compile-time type positions.
 */
namespace Reflector.CodeModel
{
    public interface IDynamicBinaryExpression : IExpression, IHasIlOffset
    {
        int[] CompileTimeTypePositions { get; set; }
        IExpression Left { get; set; }

        BinaryOperator Operator { get; set; }

        IExpression Right { get; set; }
    }
}
