/*
 * Models indexing a dynamic property reference with a list of index expressions.
 */
namespace Reflector.CodeModel
{
    public interface IDynamicPropertyIndexerExpression : IExpression, IHasIlOffset
    {
        IExpressionCollection Indices { get; }

        IDynamicPropertyReferenceExpression Target { get; set; }
    }
}
