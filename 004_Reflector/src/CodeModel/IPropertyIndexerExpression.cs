/*
 * Models indexing a property reference expression with a list of index expressions.
 */
namespace Reflector.CodeModel
{
    public interface IPropertyIndexerExpression : IExpression, IHasIlOffset
    {
        IExpressionCollection Indices { get; }

        IPropertyReferenceExpression Target { get; set; }
    }
}
