/*
 * Models a yield return statement that yields one expression.
 */
namespace Reflector.CodeModel
{
    public interface IMethodYieldReturnStatement : IStatement, IHasIlOffset
    {
        IExpression Expression { get; set; }
    }

}
