/*
 * Models an expression that indexes a target expression with a list of index expressions and
 * records an IL offset.
 */
namespace Reflector.CodeModel
{
    public interface IArrayIndexerExpression : IExpression, IHasIlOffset
    {
        IExpressionCollection Indices { get; }

        IExpression Target { get; set; }
    }
}
