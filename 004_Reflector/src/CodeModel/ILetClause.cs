/*
 * Query let clause that binds a variable to an expression.
 */
namespace Reflector.CodeModel
{
    public interface ILetClause : IQueryClause
    {
        IExpression Expression { get; set; }

        IVariableDeclaration Variable { get; set; }
    }
}
