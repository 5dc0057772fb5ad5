/*
 * Query from clause that binds a range variable to a source expression.
 */
namespace Reflector.CodeModel
{
    public interface IFromClause : IQueryClause
    {
        IExpression Expression { get; set; }

        IVariableDeclaration Variable { get; set; }
    }

}
