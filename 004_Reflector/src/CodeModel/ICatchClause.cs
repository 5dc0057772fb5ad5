/*
 * Models a catch clause as a caught variable, an optional condition expression and a block body.
 */
namespace Reflector.CodeModel
{
    public interface ICatchClause
    {
        IBlockStatement Body { get; set; }

        IExpression Condition { get; set; }

        IVariableDeclaration Variable { get; set; }
    }
}
