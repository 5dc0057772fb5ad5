/*
 * Models an expression made of an ordered collection of sub-expressions.
 */
namespace Reflector.CodeModel
{
    public interface IBlockExpression : IExpression, IHasIlOffset
    {
        IExpressionCollection Expressions { get; }
    }
}
