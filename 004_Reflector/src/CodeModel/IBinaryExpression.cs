/*
 * Models a binary operation as left and right operands joined by a BinaryOperator.
 */
namespace Reflector.CodeModel
{
    public interface IBinaryExpression : IExpression, IHasIlOffset
    {
        IExpression Left { get; set; }

        BinaryOperator Operator { get; set; }

        IExpression Right { get; set; }
    }
}
