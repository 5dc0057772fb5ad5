/*
 * Models a return statement with an optional value expression.
 */
namespace Reflector.CodeModel
{
    public interface IMethodReturnStatement : IStatement, IHasIlOffset
    {
        IExpression Expression { get; set; }
    }
}
