/*
 * Models a fixed statement: a declared variable, the expression it is bound to, and a body block.
 */
namespace Reflector.CodeModel
{
    public interface IFixedStatement : IStatement, IHasIlOffset
    {
        IBlockStatement Body { get; set; }

        IExpression Expression { get; set; }

        IVariableDeclaration Variable { get; set; }
    }
}
