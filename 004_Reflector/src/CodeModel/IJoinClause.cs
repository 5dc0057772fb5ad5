/*
 * Query join clause. It binds a variable over an In source, matched through On and Equality
 * expressions, with an optional Into variable.
 */
namespace Reflector.CodeModel
{
    public interface IJoinClause : IQueryClause
    {
        IExpression Equality { get; set; }

        IExpression In { get; set; }

        IVariableDeclaration Into { get; set; }

        IExpression On { get; set; }

        IVariableDeclaration Variable { get; set; }
    }
}
