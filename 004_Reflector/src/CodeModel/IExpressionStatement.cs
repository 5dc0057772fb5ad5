/*
 * Wraps a single expression so it can be used as a statement.
 */
namespace Reflector.CodeModel
{
    public interface IExpressionStatement : IStatement, IHasIlOffset
    {
        IExpression Expression { get; set; }
    }
}
